using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// The server's outcome of one hit on a boss creature, sent back to the attacker so it can
    /// confirm its pending local hit.
    /// </summary>
    internal sealed class BossCombatHitResult
    {
        internal BossCombatHitResult(
            string encounterId,
            int networkObjectId,
            int attackerObjectId,
            int previousHealth,
            int currentHealth,
            Vector3 hitPoint,
            int requestedDamage,
            long sequence)
        {
            EncounterId = encounterId;
            NetworkObjectId = networkObjectId;
            AttackerObjectId = attackerObjectId;
            PreviousHealth = previousHealth;
            CurrentHealth = currentHealth;
            HitPoint = hitPoint;
            RequestedDamage = requestedDamage;
            Sequence = sequence;
        }

        internal string EncounterId { get; }
        internal int NetworkObjectId { get; }
        internal int AttackerObjectId { get; }
        internal int PreviousHealth { get; }
        internal int CurrentHealth { get; }
        internal Vector3 HitPoint { get; }
        internal int RequestedDamage { get; }
        internal long Sequence { get; }
    }
}
