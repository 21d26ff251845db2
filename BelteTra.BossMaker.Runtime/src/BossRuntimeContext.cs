/*
 * Holds the currently active runtime services in a single static property.
 */
namespace BelteTra.BossMaker.Runtime;

internal static class BossRuntimeContext
{
    internal static BossRuntimeServices Current { get; set; }
}
