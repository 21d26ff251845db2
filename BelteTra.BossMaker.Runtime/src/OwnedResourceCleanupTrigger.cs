using System;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Events that end an owned resource. A resource may carry several, and it is collected when
    /// any one of them fires. None means only expiry or an explicit reset removes it.
    /// </summary>
    [Flags]
    internal enum OwnedResourceCleanupTrigger
    {
        None = 0,
        PhaseExit = 1,
        AbilityEnd = 2,
        BossDefeat = 4,
        OwnerDespawn = 8,
        EncounterCleanup = 16,
    }
}
