/*
 * Declares the boss-instance runtime: all handles, lookup by encounter id, the minions an
 * encounter owns, and a despawn request that returns a result.
 */
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    /// <summary>Runtime side of BossInstances, attached by the plug-in.</summary>
    internal interface IBossInstanceRuntime
    {
        IReadOnlyList<BossInstanceHandle> All { get; }

        bool TryGet(string encounterId, out BossInstanceHandle handle);

        IReadOnlyList<BossOwnedMinionSnapshot> GetOwnedMinions(string encounterId);

        BossDespawnResult TryDespawn(BossDespawnRequest request);
    }
}
