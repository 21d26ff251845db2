using System;
using System.IO;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Strict encoding for CombatHitResult. Field order after the protocol version: encounter id,
    /// target object id, attacker object id, previous health, current health, hit point x, y, z,
    /// requested damage, sequence.
    /// </summary>
    internal static class BossCombatHitWire
    {
        /// <summary>
        /// Throws InvalidDataException unless the result could be confirmed by a client: a valid
        /// encounter id, object ids 0 to 65535, previous health above zero, current health from
        /// zero to previous, positive damage, a finite hit point and a positive sequence.
        /// </summary>
        internal static void Validate(BossCombatHitResult result)
        {
            if (result == null ||
                !EncounterIdValidator.Validate(result.EncounterId).IsValid ||
                result.NetworkObjectId < 0 || result.NetworkObjectId > ushort.MaxValue ||
                result.AttackerObjectId < 0 || result.AttackerObjectId > ushort.MaxValue ||
                result.PreviousHealth <= 0 || result.CurrentHealth < 0 || result.CurrentHealth > result.PreviousHealth ||
                result.RequestedDamage <= 0 || !BossCombatFeedbackState.IsFinite(result.HitPoint) || result.Sequence <= 0L)
            {
                throw new InvalidDataException("BossMakerAPI combat hit result is invalid.");
            }
        }

        internal static BossWireBroadcast Encode(BossCombatHitResult result)
        {
            Validate(result);
            return BossWireProtocol.Encode(BossWireMessageKind.CombatHitResult, writer =>
            {
                writer.WriteString(result.EncounterId);
                writer.WriteInt32(result.NetworkObjectId);
                writer.WriteInt32(result.AttackerObjectId);
                writer.WriteInt32(result.PreviousHealth);
                writer.WriteInt32(result.CurrentHealth);
                writer.WriteSingle(result.HitPoint.x);
                writer.WriteSingle(result.HitPoint.y);
                writer.WriteSingle(result.HitPoint.z);
                writer.WriteInt32(result.RequestedDamage);
                writer.WriteInt64(result.Sequence);
            });
        }

        internal static BossCombatHitResult Decode(BossWireBroadcast message)
        {
            if (message.Kind != BossWireMessageKind.CombatHitResult)
                throw new InvalidDataException("Unexpected combat hit message kind.");
            using (BossWireReader reader = BossWireProtocol.Decode(message))
            {
                // Arguments are evaluated left to right, matching the order Encode writes.
                var result = new BossCombatHitResult(
                    reader.ReadString(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    reader.ReadInt32(),
                    reader.ReadInt64());
                Validate(result);
                reader.EnsureComplete();
                return result;
            }
        }

        /// <summary>
        /// True only when the result names this encounter, this target object and the local
        /// attacker.
        /// </summary>
        internal static bool MatchesRecipient(BossCombatHitResult result, string encounterId, int targetObjectId, int localAttackerObjectId)
        {
            return result != null &&
                string.Equals(result.EncounterId, encounterId, StringComparison.Ordinal) &&
                result.NetworkObjectId == targetObjectId &&
                result.AttackerObjectId == localAttackerObjectId;
        }
    }
}
