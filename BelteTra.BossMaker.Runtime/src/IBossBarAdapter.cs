/*
 * Contract for registering boss controllers with a boss bar, notifying it of damage, and
 * unregistering them.
 */
namespace BelteTra.BossMaker.Runtime;

internal interface IBossBarAdapter
{
    void Register(BossRuntimeController controller);
    void NotifyDamaged(BossRuntimeController controller);
    void Unregister(BossRuntimeController controller);
}
