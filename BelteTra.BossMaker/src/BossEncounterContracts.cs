/*
 * Validates encounter identifiers into a small result struct and defines a value-style reference
 * to an entity by its ID plus an optional network object ID. Validation stops at the first failing
 * rule and reports it with the InvalidEncounterId code, while the reference compares and hashes
 * both fields ordinally.
 */
using System;

namespace BelteTra.BossMaker
{
    public readonly struct EncounterIdValidationResult
    {
        internal EncounterIdValidationResult(bool isValid, EncounterOperationCode code, string message)
        {
            IsValid = isValid; Code = code; Message = message;
        }

        public bool IsValid { get; }
        public EncounterOperationCode Code { get; }
        public string Message { get; }
    }

    public static class EncounterIdValidator
    {
        public const int MaximumLength = 256;

        public static EncounterIdValidationResult Validate(string encounterId)
        {
            // Rules run in order, so an all-space ID fails here as missing rather than at the trim
            // rule below.
            if (string.IsNullOrWhiteSpace(encounterId))
                return Invalid("EncounterId is required.");
            if (encounterId.Length > MaximumLength)
                return Invalid($"EncounterId cannot exceed {MaximumLength} characters.");
            // An ID equals its trimmed form only when it has no outer whitespace; " boss" or "boss
            // " fails, while inner spaces pass.
            if (!string.Equals(encounterId, encounterId.Trim(), StringComparison.Ordinal))
                return Invalid("EncounterId cannot contain leading or trailing whitespace.");
            for (int index = 0; index < encounterId.Length; index++)
            {
                if (char.IsControl(encounterId[index]))
                    return Invalid("EncounterId cannot contain control characters.");
            }
            return new EncounterIdValidationResult(
                true, EncounterOperationCode.Succeeded, "EncounterId is valid.");
        }

        private static EncounterIdValidationResult Invalid(string message) =>
            new EncounterIdValidationResult(
                false, EncounterOperationCode.InvalidEncounterId, message);
    }

    public sealed class EncounterEntityReference : IEquatable<EncounterEntityReference>
    {
        public EncounterEntityReference(string entityId, int? networkObjectId = null)
        {
            EncounterContractValidation.RequireSafeToken(entityId, nameof(entityId), 256);
            // A null network ID is allowed and 0 is allowed; only negative values are rejected.
            if (networkObjectId.HasValue && networkObjectId.Value < 0)
                throw new ArgumentOutOfRangeException(nameof(networkObjectId));
            EntityId = entityId;
            NetworkObjectId = networkObjectId;
        }

        public string EntityId { get; }
        public int? NetworkObjectId { get; }

        public bool Equals(EncounterEntityReference other)
        {
            return other != null &&
                   string.Equals(EntityId, other.EntityId, StringComparison.Ordinal) &&
                   NetworkObjectId == other.NetworkObjectId;
        }

        public override bool Equals(object obj) => Equals(obj as EncounterEntityReference);
        /// <summary>
        /// Multiplication binds tighter than xor, so this is (key hash * 397) ^ id; a missing
        /// network ID hashes as -1, a value the constructor never accepts for a real ID.
        /// </summary>
        public override int GetHashCode() =>
            StringComparer.Ordinal.GetHashCode(EntityId) * 397 ^ NetworkObjectId.GetValueOrDefault(-1);
        /// <summary>
        /// Gives "entity#5" when a network ID is present and just "entity" when it is absent.
        /// </summary>
        public override string ToString() =>
            NetworkObjectId.HasValue ? EntityId + "#" + NetworkObjectId.Value.ToString() : EntityId;
    }
}
