/*
 * Immutable result of a hook state transition. It carries the new snapshot, whether anything
 * changed, whether the staggered state was entered, a result code and message, and the stagger
 * entries produced. Succeeded treats both Succeeded and IdempotentReplay codes as success.
 */
using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>Result of a pure hook state transition.</summary>
    internal readonly struct BossHookMachineUpdate
    {
        internal BossHookMachineUpdate(
            BossHookStateSnapshot snapshot,
            bool changed,
            bool enteredStaggered,
            BossHookReportResultCode code = BossHookReportResultCode.Succeeded,
            string message = "Hook state updated.",
            IReadOnlyList<BossHookStateSnapshot> staggerEntries = null)
        {
            Snapshot = snapshot;
            Changed = changed;
            EnteredStaggered = enteredStaggered;
            Code = code;
            Message = message;
            // A null list becomes an empty array, so callers can iterate StaggerEntries without
            // null checks.
            StaggerEntries = staggerEntries ?? Array.Empty<BossHookStateSnapshot>();
        }
        internal BossHookStateSnapshot Snapshot { get; }
        internal bool Changed { get; }
        internal bool EnteredStaggered { get; }
        internal IReadOnlyList<BossHookStateSnapshot> StaggerEntries { get; }
        internal BossHookReportResultCode Code { get; }
        internal string Message { get; }
        internal bool Succeeded
        {
            get
            {
                // IdempotentReplay counts as success, so a report that changed nothing is not a failure.
                return Code == BossHookReportResultCode.Succeeded ||
                    Code == BossHookReportResultCode.IdempotentReplay;
            }
        }
    }
}
