using FishNet.Connection;
using FishNet.Observing;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Observer gate on boss prefabs: a connection observes a boss only after
    /// BossNetworkProtocolService has verified its manifest, settings and authentication. Peers
    /// verified later are admitted when their observers are rebuilt during replay.
    /// </summary>
    internal sealed class BossManifestObserverCondition : ObserverCondition
    {
        /// <summary>
        /// The verification state is read afresh on every check, so a peer that is rejected or
        /// disconnects stops qualifying at the next rebuild.
        /// </summary>
        public override bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed)
        {
            notProcessed = false;
            return BossNetworkProtocolService.IsConnectionVerified(connection);
        }

        /// <summary>
        /// Normal: evaluated when observers are rebuilt, not on a timer.
        /// </summary>
        public override ObserverConditionType GetConditionType() => ObserverConditionType.Normal;
    }
}
