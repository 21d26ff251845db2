/*
 * Defines the inputs and outputs of encounter operations: an authority context that is validated
 * when it is built, result types for state-machine mutations and execution claims, and shared
 * checks for keys and numbers. EncounterOperationResult is built only through its three factories,
 * which fix the flag pairs as follows: Applied sets Succeeded and Changed, Unchanged sets only
 * Succeeded, and Failed sets neither. EncounterContractValidation supplies the key rules that the
 * reservation table applies to request keys.
 */
using System;

namespace BelteTra.BossMaker
{
    /// <summary>Immutable metadata supplied by your authoritative server/session layer.</summary>
    /// <remarks>
    /// Runtime wrappers must derive these values from their host/server state,
    /// not from remote client input.
    /// </remarks>
    public sealed class EncounterAuthorityContext
    {
        public EncounterAuthorityContext(
            bool isServer,
            string encounterId,
            int deterministicSeed,
            long sequence,
            long serverTick,
            double serverTime,
            EncounterEntityReference boss,
            EncounterEntityReference target = null)
        {
            // Invalid input throws rather than producing a result, so any instance holds a valid
            // ID, a non-negative sequence and tick, a finite non-negative time and a non-null
            // boss; Target may be null.
            var validation = EncounterIdValidator.Validate(encounterId);
            if (!validation.IsValid)
                throw new ArgumentException(validation.Message, nameof(encounterId));
            if (sequence < 0)
                throw new ArgumentOutOfRangeException(nameof(sequence));
            if (serverTick < 0)
                throw new ArgumentOutOfRangeException(nameof(serverTick));
            // IsFinite has to run first because NaN < 0 is false, so NaN would pass the sign check
            // on its own.
            if (!EncounterContractValidation.IsFinite(serverTime) || serverTime < 0)
                throw new ArgumentOutOfRangeException(nameof(serverTime));

            IsServer = isServer;
            EncounterId = encounterId;
            DeterministicSeed = deterministicSeed;
            Sequence = sequence;
            ServerTick = serverTick;
            ServerTime = serverTime;
            Boss = boss ?? throw new ArgumentNullException(nameof(boss));
            Target = target;
        }

        public bool IsServer { get; }
        public bool IsPresentationOnly => !IsServer;
        public string EncounterId { get; }
        public int DeterministicSeed { get; }
        public long Sequence { get; }
        public long ServerTick { get; }
        public double ServerTime { get; }
        public EncounterEntityReference Boss { get; }
        public EncounterEntityReference Target { get; }
    }

    /// <summary>Result returned after every state-machine mutation attempt.</summary>
    public sealed class EncounterOperationResult
    {
        internal EncounterOperationResult(
            bool succeeded,
            bool changed,
            EncounterOperationCode code,
            string message,
            EncounterStateSnapshot snapshot)
        {
            Succeeded = succeeded;
            Changed = changed;
            Code = code;
            Message = message;
            Snapshot = snapshot;
        }

        public bool Succeeded { get; }
        public bool Changed { get; }
        /// <summary>
        /// Depends only on Code, so it can be true on an Unchanged result regardless of Changed.
        /// </summary>
        public bool IsIdempotentReplay => Code == EncounterOperationCode.IdempotentReplay;
        public EncounterOperationCode Code { get; }
        public string Message { get; }

        /// <summary>Immutable snapshot after the operation. Null when the request failed before an encounter was found.</summary>
        public EncounterStateSnapshot Snapshot { get; }

        /// <summary>
        /// Applied always reports the Succeeded code; Unchanged and Failed take the caller's code.
        /// </summary>
        internal static EncounterOperationResult Applied(string message, EncounterStateSnapshot snapshot)
            => new EncounterOperationResult(true, true, EncounterOperationCode.Succeeded, message, snapshot);

        internal static EncounterOperationResult Unchanged(EncounterOperationCode code, string message, EncounterStateSnapshot snapshot)
            => new EncounterOperationResult(true, false, code, message, snapshot);

        internal static EncounterOperationResult Failed(EncounterOperationCode code, string message, EncounterStateSnapshot snapshot)
            => new EncounterOperationResult(false, false, code, message, snapshot);
    }

    /// <summary>Result of atomically claiming the single "spawn boss now" authority.</summary>
    public sealed class EncounterExecutionClaimResult
    {
        internal EncounterExecutionClaimResult(
            bool granted,
            bool replayed,
            EncounterOperationCode code,
            string message,
            EncounterStateSnapshot snapshot)
        {
            IsGranted = granted;
            IsReplay = replayed;
            Code = code;
            Message = message;
            Snapshot = snapshot;
        }

        /// <summary>True only for the original transition into Executing. It is never true on a replay.</summary>
        public bool IsGranted { get; }

        /// <summary>True when the claim key matched a previous successful grant.</summary>
        public bool IsReplay { get; }
        public EncounterOperationCode Code { get; }
        public string Message { get; }
        public EncounterStateSnapshot Snapshot { get; }
    }

    internal static class EncounterContractValidation
    {
        /// <summary>
        /// Upper bound on key length, in UTF-16 characters, for IsSafeToken callers that pass it.
        /// </summary>
        internal const int MaximumOperationKeyLength = 256;

        internal static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

        internal static bool IsSafeToken(string value, int maximumLength)
        {
            // Rejects null, empty, all-whitespace, overlong and untrimmed values. For example, "
            // key" fails because Trim changes it, while "a b" passes because inner spaces are
            // allowed.
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength
                || !string.Equals(value, value.Trim(), System.StringComparison.Ordinal))
            {
                return false;
            }

            // Rejects control characters anywhere in the value, such as a tab or a newline in the
            // middle.
            for (var i = 0; i < value.Length; i++)
            {
                if (char.IsControl(value[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Throwing form of IsSafeToken; the message states the same rules and the length limit.
        /// </summary>
        internal static void RequireSafeToken(string value, string parameterName, int maximumLength)
        {
            if (!IsSafeToken(value, maximumLength))
                throw new ArgumentException($"{parameterName} must be non-empty, normalized, control-free and no longer than {maximumLength} characters.", parameterName);
        }
    }
}
