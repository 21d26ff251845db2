/*
 * Defines hook-stagger tuning, the immutable hook-state snapshot a runtime returns, and the
 * request and result types that BossHookBridge passes between callers and the runtime. The
 * snapshot constructor enforces that state, hook count, primary owner, tension and timestamps
 * agree with one another before any field is set. Results come from this assembly only, through
 * the internal constructor or the Failed factory, which always carries no state and no change.
 */
using System;

namespace BelteTra.BossMaker
{
    public sealed class BossHookStaggerDefinition
    {
        public bool Enabled { get; set; }
        public float MinimumSafeTension { get; set; } = 0.25f;
        public float MaximumSafeTension { get; set; } = 0.8f;
        public float ProgressPerSecond { get; set; } = 0.2f;
        public float DecayPerSecond { get; set; } = 0.1f;
        public float StaggerThreshold { get; set; } = 1f;
        public float StaggerDurationSeconds { get; set; } = 5f;
        public float RecoveryDurationSeconds { get; set; } = 10f;
        /// <summary>
        /// Defaults allow one hook at a time; tension between 0.25 and 0.8 counts as the safe band,
        /// and stagger progress grows at 0.2 and decays at 0.1 per second.
        /// </summary>
        public int MaximumSimultaneousHooks { get; set; } = 1;
        public bool InterruptActiveAbilityOnStagger { get; set; } = true;
    }

    public sealed class BossHookStateSnapshot
    {
        public BossHookStateSnapshot(
            BossHookLifecycleState state,
            float normalizedTension,
            float staggerProgress,
            int activeHookCount,
            double stateEnteredServerTime,
            EncounterEntityReference primaryHookOwner = null,
            double? stateEndsServerTime = null)
        {
            if (!Enum.IsDefined(typeof(BossHookLifecycleState), state))
                throw new ArgumentOutOfRangeException(nameof(state));
            RequireNormalized(normalizedTension, nameof(normalizedTension));
            RequireNormalized(staggerProgress, nameof(staggerProgress));
            // Hook counts range from 0 to 8.
            if (activeHookCount < 0 || activeHookCount > 8)
                throw new ArgumentOutOfRangeException(nameof(activeHookCount));
            // Entry time must be finite and non-negative; an end time, if present, must be finite
            // and no earlier than the entry time, so entering at 10 and ending at 10 is accepted.
            if (!EncounterContractValidation.IsFinite(stateEnteredServerTime) ||
                stateEnteredServerTime < 0d)
                throw new ArgumentOutOfRangeException(nameof(stateEnteredServerTime));
            if (stateEndsServerTime.HasValue &&
                (!EncounterContractValidation.IsFinite(stateEndsServerTime.Value) ||
                 stateEndsServerTime.Value < stateEnteredServerTime))
                throw new ArgumentOutOfRangeException(nameof(stateEndsServerTime));
            // The owner and count rules below amount to this: an owner is present exactly when at
            // least one hook is active, and that owner must carry a network ID.
            if (state == BossHookLifecycleState.Unhooked &&
                (activeHookCount != 0 || primaryHookOwner != null))
                throw new ArgumentException("An unhooked state cannot retain active hooks.", nameof(activeHookCount));
            if (state == BossHookLifecycleState.Hooked &&
                (activeHookCount == 0 || primaryHookOwner == null))
                throw new ArgumentException(
                    "A hooked state requires an authenticated hook owner.",
                    nameof(primaryHookOwner));
            if (primaryHookOwner == null && activeHookCount > 0)
                throw new ArgumentException(
                    "Active hooks require a primary authenticated owner.",
                    nameof(primaryHookOwner));
            if (primaryHookOwner != null && activeHookCount == 0)
                throw new ArgumentException(
                    "A primary hook owner requires at least one active hook.",
                    nameof(primaryHookOwner));
            if (primaryHookOwner != null && !primaryHookOwner.NetworkObjectId.HasValue)
                throw new ArgumentException(
                    "A primary hook owner requires an authenticated network object ID.",
                    nameof(primaryHookOwner));
            // With no hooks, any non-zero tension throws, so an Unhooked snapshot always reports
            // 0.
            if (activeHookCount == 0 && normalizedTension != 0f)
                throw new ArgumentException(
                    "A state without active hooks must report zero tension.",
                    nameof(normalizedTension));

            // Staggered and Recovering must carry an end time and every other state must not:
            // Staggered from 10 to 15 is valid, while Hooked with an end time throws.
            bool timedState = state == BossHookLifecycleState.Staggered ||
                              state == BossHookLifecycleState.Recovering;
            if (timedState != stateEndsServerTime.HasValue)
                throw new ArgumentException(
                    "Only Staggered and Recovering states require a bounded end time.",
                    nameof(stateEndsServerTime));

            State = state;
            NormalizedTension = normalizedTension;
            StaggerProgress = staggerProgress;
            ActiveHookCount = activeHookCount;
            StateEnteredServerTime = stateEnteredServerTime;
            PrimaryHookOwner = primaryHookOwner;
            StateEndsServerTime = stateEndsServerTime;
        }

        public BossHookLifecycleState State { get; }
        public float NormalizedTension { get; }
        public float StaggerProgress { get; }
        public int ActiveHookCount { get; }
        public double StateEnteredServerTime { get; }
        public EncounterEntityReference PrimaryHookOwner { get; }
        public double? StateEndsServerTime { get; }
        /// <summary>
        /// Based on the hook count rather than the state, so a Staggered snapshot with active hooks
        /// still counts as hooked.
        /// </summary>
        public bool IsHooked => ActiveHookCount > 0;
        public bool IsStaggered => State == BossHookLifecycleState.Staggered;

        private static void RequireNormalized(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
                throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    public sealed class BossHookReportRequest
    {
        /// <summary>
        /// The empty default ID and the zero Sequence both fail BossHookBridge validation, so
        /// callers must set them.
        /// </summary>
        public string EncounterId { get; set; } = string.Empty;
        public EncounterEntityReference HookOwner { get; set; }
        public BossHookReportKind Kind { get; set; }
        public long Sequence { get; set; }
        public string IdempotencyKey { get; set; } = string.Empty;
        public float NormalizedTension { get; set; }
    }

    public sealed class BossHookReportResult
    {
        internal BossHookReportResult(
            bool succeeded,
            bool changed,
            BossHookReportResultCode code,
            string message,
            BossHookStateSnapshot state)
        {
            Succeeded = succeeded;
            Changed = changed;
            Code = code;
            Message = message;
            State = state;
        }

        public bool Succeeded { get; }
        public bool Changed { get; }
        /// <summary>
        /// Derived from the code alone and not from Succeeded or Changed.
        /// </summary>
        public bool IsIdempotentReplay =>
            Code == BossHookReportResultCode.IdempotentReplay;
        public BossHookReportResultCode Code { get; }
        public string Message { get; }
        public BossHookStateSnapshot State { get; }

        /// <summary>
        /// Failures are never marked as succeeded or changed and carry no state.
        /// </summary>
        internal static BossHookReportResult Failed(
            BossHookReportResultCode code,
            string message) => new BossHookReportResult(false, false, code, message, null);
    }
}
