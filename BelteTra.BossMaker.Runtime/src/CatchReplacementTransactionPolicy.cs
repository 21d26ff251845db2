/*
 * Decides each step of a catch transaction, called in order through BeforeSpawn, AfterSpawn and,
 * for replacing catches, AfterCommit. Each decision either continues with a spawn or commit
 * attempt, or ends the transaction by activating, rejecting, or undoing the spawned boss and
 * rejecting. Compensation is chosen only once a boss exists, that is, for an unusable spawn or a
 * failed commit.
 */
namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Pairs the next action with a result code. In the shown policy, the code is null only for the
    /// two continuing actions, AttemptSpawn and AttemptCommit.
    /// </summary>
    internal readonly struct CatchReplacementTransactionDecision
    {
        internal CatchReplacementTransactionDecision(
            CatchReplacementTransactionAction action,
            BossCatchTriggerResultCode? resultCode = null)
        {
            Action = action;
            ResultCode = resultCode;
        }

        internal CatchReplacementTransactionAction Action { get; }
        internal BossCatchTriggerResultCode? ResultCode { get; }
        internal bool ShouldAttemptSpawn => Action == CatchReplacementTransactionAction.AttemptSpawn;
        internal bool ShouldAttemptCommit => Action == CatchReplacementTransactionAction.AttemptCommit;
        internal bool ShouldCompensateBoss => Action == CatchReplacementTransactionAction.CompensateBossAndReject;
        internal bool ConsumeActivation => Action == CatchReplacementTransactionAction.Activate;
        /// <summary>
        /// True for Activate, Reject and CompensateBossAndReject; the caller stops stepping once it
        /// sees one of these.
        /// </summary>
        internal bool IsTerminal => Action == CatchReplacementTransactionAction.Activate ||
            Action == CatchReplacementTransactionAction.Reject ||
            Action == CatchReplacementTransactionAction.CompensateBossAndReject;
    }

    internal static class CatchReplacementTransactionPolicy
    {
        /// <summary>
        /// A non-replacing catch always proceeds to spawn; a replacing catch needs its preflight
        /// first.
        /// </summary>
        internal static CatchReplacementTransactionDecision BeforeSpawn(
            bool replaceCatch,
            bool replacementPreflightReady)
        {
            return replaceCatch && !replacementPreflightReady
                ? new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.Reject,
                    BossCatchTriggerResultCode.CatchReplacementFailed)
                : new CatchReplacementTransactionDecision(CatchReplacementTransactionAction.AttemptSpawn);
        }

        /// <summary>
        /// Spawn failure is checked first because there is nothing to undo yet. An unusable spawned
        /// boss must be compensated. A non-replacing catch then activates directly, and a replacing
        /// one moves on to the commit.
        /// </summary>
        internal static CatchReplacementTransactionDecision AfterSpawn(
            bool replaceCatch,
            bool spawnSucceeded,
            bool spawnedBossUsable)
        {
            if (!spawnSucceeded)
            {
                return new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.Reject,
                    BossCatchTriggerResultCode.SpawnFailed);
            }
            if (!spawnedBossUsable)
            {
                return new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.CompensateBossAndReject,
                    BossCatchTriggerResultCode.SpawnFailed);
            }
            if (!replaceCatch)
            {
                return new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.Activate,
                    BossCatchTriggerResultCode.Activated);
            }
            return new CatchReplacementTransactionDecision(CatchReplacementTransactionAction.AttemptCommit);
        }

        /// <summary>
        /// A failed commit happens after the boss was spawned, so it is compensated rather than
        /// only rejected.
        /// </summary>
        internal static CatchReplacementTransactionDecision AfterCommit(bool replacementCommitted)
        {
            return replacementCommitted
                ? new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.Activate,
                    BossCatchTriggerResultCode.Activated)
                : new CatchReplacementTransactionDecision(
                    CatchReplacementTransactionAction.CompensateBossAndReject,
                    BossCatchTriggerResultCode.CatchReplacementFailed);
        }
    }
}
