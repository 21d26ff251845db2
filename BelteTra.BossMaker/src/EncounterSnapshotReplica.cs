/*
 * Holds the latest accepted encounter snapshot on a receiving side and decides whether each
 * incoming snapshot may replace it, without replaying gameplay. The constructor can pin one
 * encounter ID; it is validated up front, so a bad pin fails at construction rather than on every
 * apply. TryApply runs a fixed chain of checks under one lock and returns a result carrying the
 * stored snapshot, whether or not the new one was taken. The first non-null snapshot for the
 * pinned encounter becomes the baseline with no progression checks. Each later snapshot must keep
 * the same identity and move forward in revision, sequence, clock, phase history, lifecycle,
 * ability, modifier and hook state.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker
{
    public sealed class EncounterSnapshotReplica
    {
        private readonly string _expectedEncounterId;
        private EncounterStateSnapshot _snapshot;
        /// <summary>
        /// Taken by both the getter and TryApply so the whole check-then-replace is atomic: two
        /// concurrent applies cannot both pass their checks against the same old snapshot.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// A null ID pins nothing, and snapshots of any encounter ID are accepted.
        /// </summary>
        public EncounterSnapshotReplica(string expectedEncounterId = null)
        {
            if (expectedEncounterId != null)
            {
                var validation = EncounterIdValidator.Validate(expectedEncounterId);
                if (!validation.IsValid)
                {
                    throw new ArgumentException(validation.Message, nameof(expectedEncounterId));
                }
            }

            _expectedEncounterId = expectedEncounterId;
        }

        public EncounterStateSnapshot Snapshot
        {
            get
            {
                lock (_gate)
                {
                    return _snapshot;
                }
            }
        }

        public EncounterOperationResult TryApply(EncounterStateSnapshot snapshot)
        {
            // Rejected before taking the lock; the failure result carries the current stored
            // snapshot, which is still null before any apply.
            if (snapshot == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidSnapshot,
                    "Snapshot cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                // Ordinal comparison, so IDs that differ only in letter case count as different
                // encounters.
                if (_expectedEncounterId != null && !string.Equals(_expectedEncounterId, snapshot.EncounterId, StringComparison.Ordinal))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidSnapshot, "Snapshot belongs to another encounter.", _snapshot);
                }

                // Baseline case: no identity, revision or progression rules apply to the first
                // accepted snapshot.
                if (_snapshot == null)
                {
                    _snapshot = snapshot;
                    return EncounterOperationResult.Applied("Initial snapshot applied without replaying historical gameplay.", _snapshot);
                }

                if (!EncounterStateMachine.SameIdentity(_snapshot, snapshot))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidSnapshot, "Snapshot identity changed.", _snapshot);
                }

                // A stored null network ID may be filled in by a later snapshot, but once set it
                // is fixed: null then 42 passes, 42 then 43 fails.
                if (_snapshot.NetworkObjectId != null
                    && snapshot.NetworkObjectId != _snapshot.NetworkObjectId)
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidSnapshot, "Snapshot network object identity changed.", _snapshot);
                }

                // Checked before the stale test, so an equal revision is reported as Unchanged and
                // not as a failure, whatever its other fields hold.
                if (snapshot.Revision == _snapshot.Revision)
                {
                    return EncounterOperationResult.Unchanged(EncounterOperationCode.DuplicateRevision, "Duplicate snapshot ignored.", _snapshot);
                }

                if (snapshot.Revision < _snapshot.Revision)
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.StaleRevision, "Out-of-order snapshot ignored.", _snapshot);
                }

                // Sequence may stay equal while revision grows; only a decrease is rejected.
                if (snapshot.Sequence < _snapshot.Sequence)
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.SequenceMismatch, "Snapshot sequence regressed.", _snapshot);
                }

                // Tick and time must each be non-decreasing; equal values pass.
                if (snapshot.ServerTick < _snapshot.ServerTick || snapshot.ServerTime < _snapshot.ServerTime)
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.StaleServerClock, "Snapshot server clock regressed.", _snapshot);
                }

                // Phase checks are grouped under one failure code; besides history and timing, the
                // active phase index may never decrease.
                if (!EncounterStateMachine.IsPhaseHistoryExtension(_snapshot.EnteredPhaseIds, snapshot.EnteredPhaseIds)
                    || !EncounterStateMachine.IsPhaseHistoryExtension(_snapshot.ExitedPhaseIds, snapshot.ExitedPhaseIds)
                    || snapshot.ActivePhaseIndex < _snapshot.ActivePhaseIndex
                    || !EncounterStateMachine.IsPhaseTimingProgressionValid(_snapshot, snapshot))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidPhase, "Snapshot phase history regressed.", _snapshot);
                }

                if (!IsLifecycleReachable(_snapshot.Lifecycle, snapshot.Lifecycle))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidStateTransition, "Snapshot lifecycle regressed or changed branches.", _snapshot);
                }

                if (!EncounterStateMachine.IsAbilityProgressionValid(_snapshot, snapshot, false))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidAbility, "Snapshot ability state regressed.", _snapshot);
                }

                if (!EncounterStateMachine.IsModifierProgressionValid(_snapshot, snapshot))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidModifier, "Snapshot modifier identity or source sequence regressed.", _snapshot);
                }

                if (!EncounterStateMachine.IsHookProgressionValid(_snapshot.HookState, snapshot.HookState))
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidHookState, "Snapshot hook state regressed.", _snapshot);
                }

                // Reached only after every check above has passed, so the stored snapshot never
                // moves backward on any of them.
                _snapshot = snapshot;
                return EncounterOperationResult.Applied("Newer snapshot applied without replaying historical gameplay.", _snapshot);
            }
        }

        /// <summary>
        /// Walks the forward chain Preparing, Active, Defeated, Rewards, Cleanup, where Aborted can
        /// be entered from Preparing or Active and then leads to Rewards. Example: Active to
        /// Rewards steps Active to Defeated, then Defeated to Rewards, and returns true. Defeated
        /// to Aborted steps to Rewards, then Cleanup, then hits default and returns false, so the
        /// Defeated and Aborted branches can never swap. The longest path takes four steps, which
        /// fits the five-pass bound. Cleanup and any undefined value fall to default and return
        /// false unless they equal next.
        /// </summary>
        private static bool IsLifecycleReachable(EncounterLifecycleState current, EncounterLifecycleState next)
        {
            if (current == next)
            {
                return true;
            }

            var cursor = current;
            for (var i = 0; i < 5; i++)
            {
                switch (cursor)
                {
                    case EncounterLifecycleState.Preparing:
                        if (next == EncounterLifecycleState.Aborted)
                        {
                            return true;
                        }
                        cursor = EncounterLifecycleState.Active;
                        break;
                    case EncounterLifecycleState.Active:
                        if (next == EncounterLifecycleState.Aborted)
                        {
                            return true;
                        }
                        cursor = EncounterLifecycleState.Defeated;
                        break;
                    case EncounterLifecycleState.Defeated:
                    case EncounterLifecycleState.Aborted:
                        cursor = EncounterLifecycleState.Rewards;
                        break;
                    case EncounterLifecycleState.Rewards:
                        cursor = EncounterLifecycleState.Cleanup;
                        break;
                    default:
                        return false;
                }

                if (cursor == next)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
