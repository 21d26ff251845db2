/*
 * Keeps one boss encounter's authoritative state as a single immutable snapshot and replaces it
 * only when a requested change passes every rule for identity, lifecycle, phase, ability,
 * modifier, flag and hook progress. Each public Try method checks for null input outside the lock,
 * then takes the lock, checks the caller's authority context, returns a replay or no-change result
 * where the request is already satisfied, and only then checks the revision and clock through
 * ValidateMutation. On success it builds the next snapshot with CopySnapshot at revision + 1. A
 * separate set of execution claims, held under the same lock and carried by checkpoints, lets
 * gameplay, reward, cleanup and phase-action effects run at most once per kind, sequence and key.
 * Failures never change state and return the snapshot current at the time of the call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Deterministically validates encounter factuals and returns immutable snapshots.
    /// It intentionally avoids Netcode and Unity MonoBehaviours so all rules are unit testable.
    /// </summary>
    public sealed class EncounterStateMachine
    {
        /// <summary>
        /// Whole-snapshot reference swapped under _gate. Every method builds a new snapshot rather
        /// than editing this one, so a reader that already holds the old reference keeps a
        /// consistent view.
        /// </summary>
        private EncounterStateSnapshot _snapshot;
        /// <summary>
        /// Single lock that serialises every read and write of _snapshot and _executionClaims, so
        /// each check-then-replace sequence is atomic.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Exactly-once ledger keyed by kind, sequence and operation key. Nothing in this class
        /// removes an entry, so it only grows until MaximumExecutionClaims is reached.
        /// </summary>
        private readonly HashSet<ExecutionIdentity> _executionClaims = new HashSet<ExecutionIdentity>();
        /// <summary>
        /// Cap on _executionClaims. Once 4096 identities are held, TryClaimExecution refuses every
        /// new identity with ExecutionBudgetExceeded, but it still reports replays of identities
        /// already held.
        /// </summary>
        public const int MaximumExecutionClaims = 4096;

        /// <summary>Creates a validated server-owned encounter machine.</summary>
        internal EncounterStateMachine(
            string encounterId,
            string bossId,
            int deterministicSeed,
            int? networkObjectId,
            long serverTick,
            double serverTime)
        {
            // A new encounter always starts in Preparing at revision 1 and sequence 0. It has no
            // phase (index -1, so any phase index of 0 or more counts as an advance), no ability
            // and empty collections, which the snapshot is given as nulls.
            _snapshot = new EncounterStateSnapshot(
                encounterId,
                bossId,
                deterministicSeed,
                networkObjectId,
                EncounterLifecycleState.Preparing,
                revision: 1,
                sequence: 0,
                serverTick,
                serverTime,
                activePhaseId: null,
                activePhaseIndex: -1,
                enteredPhaseIds: null,
                exitedPhaseIds: null,
                activePhaseEnteredServerTime: null,
                persistentFlags: null,
                activeModifiers: null,
                hookState: null,
                activeAbility: null);
        }

        /// <summary>Current immutable snapshot.</summary>
        public EncounterStateSnapshot Snapshot
        {
            // The read is taken under the lock so a caller never observes a reference while
            // another thread is halfway through a Try method on this instance.
            get
            {
                lock (_gate)
                {
                    return _snapshot;
                }
            }
        }

        /// <summary>Creates an immutable parent-domain execution checkpoint.</summary>
        public EncounterCheckpointSnapshot ExportCheckpoint()
        {
            // Snapshot and claims are read under one lock so the checkpoint pairs a revision with
            // exactly the claims that existed at that revision.
            lock (_gate)
            {
                // Claims are copied into a new list of value snapshots, so later claims do not
                // alter an exported checkpoint. The order follows HashSet enumeration and carries
                // no meaning.
                var claims = new List<EncounterExecutionClaimSnapshot>(_executionClaims.Count);
                foreach (ExecutionIdentity claim in _executionClaims)
                {
                    claims.Add(new EncounterExecutionClaimSnapshot(
                        claim.Kind,
                        claim.Sequence,
                        claim.OperationKey));
                }

                return new EncounterCheckpointSnapshot(_snapshot, claims);
            }
        }

        /// <summary>Rebuilds a state machine from one validated checkpoint.</summary>
        internal static EncounterStateMachine RestoreCheckpoint(EncounterCheckpointSnapshot checkpoint)
        {
            // A null checkpoint throws instead of returning a result, unlike the Try methods.
            if (checkpoint == null)
            {
                throw new ArgumentNullException(nameof(checkpoint));
            }

            EncounterStateSnapshot snapshot = checkpoint.Snapshot;
            // The constructor is run with the checkpoint's own identity fields, and then its
            // default Preparing snapshot is overwritten. This restores lifecycle, revision,
            // sequence, phases, modifiers, hook state and ability exactly as they were exported.
            var machine = new EncounterStateMachine(
                snapshot.EncounterId,
                snapshot.BossId,
                snapshot.DeterministicSeed,
                snapshot.NetworkObjectId,
                snapshot.ServerTick,
                snapshot.ServerTime);
            // Writing the field directly skips every progression check. The checkpoint snapshot
            // becomes the new baseline as-is.
            machine._snapshot = snapshot;
            // Claims are re-added as identities. Duplicate entries collapse in the HashSet, so
            // replays that were refused before the checkpoint are refused again afterwards.
            foreach (EncounterExecutionClaimSnapshot claim in checkpoint.ExecutionClaims)
            {
                machine._executionClaims.Add(new ExecutionIdentity(
                    claim.Kind,
                    claim.Sequence,
                    claim.OperationKey));
            }

            return machine;
        }

        /// <summary>
        /// Publishes one already-built immutable server snapshot after proving that it is the
        /// next legal state for the current identity, lifecycle, phase and ability sequence.
        /// </summary>
        public EncounterOperationResult TryAdvance(
            EncounterStateSnapshot next,
            EncounterAuthorityContext authority)
        {
            // Both null checks run before the lock and report through the locking Snapshot
            // property, so a failure result still carries the current state.
            if (next == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidSnapshot,
                    "Next snapshot cannot be null.",
                    Snapshot);
            }

            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                // The required sequence is next.Sequence, so an authority context that opens a new
                // sequence must already carry the incremented value. The clock check is also on,
                // so the authority tick and time cannot be older than the current snapshot.
                EncounterOperationResult failure = ValidateAuthority(authority, next.Sequence, true);
                if (failure != null)
                {
                    return failure;
                }

                // The proposed snapshot must carry the authority's exact tick and time. This ties
                // every published clock value to a server context instead of letting the snapshot
                // choose its own time. double.Equals is used for the time comparison.
                if (next.ServerTick != authority.ServerTick ||
                    !next.ServerTime.Equals(authority.ServerTime))
                {
                    return Failure(
                        EncounterOperationCode.AuthorityContextMismatch,
                        "Next snapshot clock must come from the supplied authority context.");
                }

                // Runs the full set of progression rules against the current snapshot, including
                // the rule that the revision is exactly current + 1. For example, if the current
                // revision is 8, the next snapshot must be revision 9.
                failure = ValidateNextSnapshot(next, requireNextRevision: true);
                if (failure != null)
                {
                    return failure;
                }

                // The caller's snapshot instance is published directly without copying, so it must
                // already be immutable.
                _snapshot = next;
                return EncounterOperationResult.Applied("Encounter snapshot advanced.", _snapshot);
            }
        }

        /// <summary>Moves the lifecycle to a legal server-authoritative state.</summary>
        public EncounterOperationResult TryTransition(
            EncounterLifecycleState nextState,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            // Unlike the other methods, TryTransition does not check for an undefined state value
            // until after authority validation has run inside the lock.
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                // The authority sequence must equal the current sequence. A lifecycle change never
                // opens a new sequence.
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // Rejects integer values cast to the enum that have no named member.
                if (!Enum.IsDefined(typeof(EncounterLifecycleState), nextState))
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Unknown lifecycle state.");
                }

                // Returning NoChange before ValidateMutation means a repeated request succeeds
                // even when its expected revision is stale, for example when a retry follows a
                // transition that already applied.
                if (_snapshot.Lifecycle == nextState)
                {
                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.NoChange,
                        "Encounter is already in the requested lifecycle state.",
                        _snapshot);
                }

                // Revision and clock are checked only after the cheap idempotency exit. With the
                // current revision at 5, expectedRevision must be 5, and the result will be
                // revision 6.
                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                // Legal moves come from IsValidTransition: Preparing to Active or Aborted, Active
                // to Defeated or Aborted, Defeated or Aborted to Rewards, and Rewards to Cleanup.
                if (!IsValidTransition(_snapshot.Lifecycle, nextState))
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        $"Lifecycle cannot transition from {_snapshot.Lifecycle} to {nextState}.");
                }

                // Leaving Active while a phase is still set is refused. TryExitPhase must run
                // first so that phase-exit modifiers are removed and the phase is recorded as
                // exited.
                if (_snapshot.Lifecycle == EncounterLifecycleState.Active &&
                    nextState != EncounterLifecycleState.Active &&
                    _snapshot.ActivePhaseId != null)
                {
                    return Failure(
                        EncounterOperationCode.InvalidPhase,
                        "The active phase must exit before the encounter leaves Active state.");
                }

                // The revision counter is checked against long.MaxValue so that the + 1 below
                // cannot overflow into a negative revision.
                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // An ability that is not terminal cannot survive the encounter leaving Active, so
                // it is moved to Cancelled here rather than blocking the transition.
                EncounterAbilitySnapshot nextAbility = _snapshot.ActiveAbility;
                if (nextAbility != null &&
                    !nextAbility.IsTerminal &&
                    nextState != EncounterLifecycleState.Active)
                {
                    nextAbility = nextAbility.WithState(EncounterAbilityState.Cancelled);
                }

                // Whenever the resulting ability is terminal, whether it was just cancelled or was
                // already finished, the UntilAbilityEnd modifiers tagged with its sequence are
                // dropped. In every other case null keeps the current modifier list.
                _snapshot = CopySnapshot(
                    lifecycle: nextState,
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activeAbility: nextAbility,
                    replaceActiveAbility: true,
                    activeModifiers: nextAbility != null && nextAbility.IsTerminal
                        ? RemoveAbilityEndModifiers(nextAbility.Sequence)
                        : (IReadOnlyList<BossActiveModifierSnapshot>)null);
                return EncounterOperationResult.Applied(
                    $"Encounter entered {nextState}.",
                    _snapshot);
            }
        }

        /// <summary>
        /// Attaches the single host-owned network identity to a preparing encounter.
        /// Only an exact duplicate is accepted as an idempotent replay.
        /// </summary>
        public EncounterOperationResult TrySetNetworkObjectId(
            int networkObjectId,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                // Both the null authority and a negative ID are refused before locking. Zero is
                // accepted as an ID.
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            if (networkObjectId < 0)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Network object ID cannot be negative.",
                    Snapshot);
            }

            lock (_gate)
            {
                // The authority's boss network ID is compared with the current snapshot's ID
                // inside this check, so the context used here must still describe the encounter
                // before attachment.
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // The nullable comparison is true only when the same ID is already attached. That
                // exact replay returns NoChange in any lifecycle state and with any revision.
                if (_snapshot.NetworkObjectId == networkObjectId)
                {
                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.NoChange,
                        "Network object ID is already attached.",
                        _snapshot);
                }

                // Once any ID is attached, a different ID is refused even while Preparing.
                // Attachment happens at most once.
                if (_snapshot.NetworkObjectId.HasValue)
                {
                    return Failure(
                        EncounterOperationCode.InvalidRequest,
                        "Network object ID cannot be replaced once attached.");
                }

                // Lifecycle is checked after the replay and replacement checks. A late duplicate
                // therefore still reports NoChange instead of a state error.
                if (_snapshot.Lifecycle != EncounterLifecycleState.Preparing)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Network object ID may only be attached while preparing.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(
                    expectedRevision,
                    authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // The replace flag is needed because CopySnapshot treats a null networkObjectId as
                // "keep current". Only the flag distinguishes an intended value from an omitted
                // one.
                _snapshot = CopySnapshot(
                    networkObjectId: networkObjectId,
                    replaceNetworkObjectId: true,
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime);
                return EncounterOperationResult.Applied(
                    "Network object ID attached.",
                    _snapshot);
            }
        }

        /// <summary>Enters one ordered active phase exactly once.</summary>
        public EncounterOperationResult TryEnterPhase(
            string phaseId,
            int phaseIndex,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            // The phase ID format and a non-negative index are checked before locking. Bad input
            // fails without touching encounter state.
            if (!EncounterContractValidation.IsSafeToken(phaseId, BossDefinitionValidator.MaximumPhaseIdLength) ||
                phaseIndex < 0)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidPhase,
                    "Phase ID and index are invalid.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // Replay detection searches the whole entered history with ordinal comparison, so
                // a phase ID can be entered only once per encounter. A replay is reported even
                // after the encounter has left Active.
                for (int i = 0; i < _snapshot.EnteredPhaseIds.Count; i++)
                {
                    if (string.Equals(_snapshot.EnteredPhaseIds[i], phaseId, StringComparison.Ordinal))
                    {
                        return EncounterOperationResult.Unchanged(
                            EncounterOperationCode.IdempotentReplay,
                            "Phase was already entered and will not execute again.",
                            _snapshot);
                    }
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Phases may only advance while active.");
                }

                // The index must strictly increase but may skip values. If the active index is 2,
                // index 3 or 7 is accepted and index 2 is refused. Because TryExitPhase leaves the
                // index in place, entering after an exit still has to go above the last phase's
                // index.
                if (phaseIndex <= _snapshot.ActivePhaseIndex)
                {
                    return Failure(
                        EncounterOperationCode.InvalidPhase,
                        "Phase index must advance monotonically.");
                }

                // Caps the number of distinct phases an encounter can ever enter, not the number
                // active at once.
                if (_snapshot.EnteredPhaseIds.Count >= BossDefinitionValidator.MaximumPhases)
                {
                    return Failure(
                        EncounterOperationCode.InvalidPhase,
                        "Encounter phase budget is exhausted.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // Entering a new phase implicitly exits the current one. With active "a" and
                // entered [a], entering "b" produces entered [a, b], exited [a], and drops "a"'s
                // UntilPhaseExit modifiers.
                var entered = new List<string>(_snapshot.EnteredPhaseIds) { phaseId };
                var exited = new List<string>(_snapshot.ExitedPhaseIds);
                if (_snapshot.ActivePhaseId != null)
                {
                    exited.Add(_snapshot.ActivePhaseId);
                }

                // The phase entry time is stamped from the authority clock.
                // IsPhaseTimingProgressionValid later requires that this time stays fixed while
                // the phase remains active.
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activePhaseId: phaseId,
                    replaceActivePhase: true,
                    activePhaseIndex: phaseIndex,
                    activePhaseEnteredServerTime: authority.ServerTime,
                    replaceActivePhaseEnteredServerTime: true,
                    enteredPhaseIds: entered,
                    exitedPhaseIds: exited,
                    activeModifiers: RemovePhaseExitModifiers(_snapshot.ActivePhaseId));
                return EncounterOperationResult.Applied(
                    $"Encounter entered phase '{phaseId}'.",
                    _snapshot);
            }
        }

        /// <summary>Exits the current active phase exactly once after replacement transitions complete.</summary>
        public EncounterOperationResult TryExitPhase(
            string phaseId,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            // Only the format of phaseId is checked before locking. Whether it names the active
            // phase is checked under the lock.
            if (!EncounterContractValidation.IsSafeToken(
                    phaseId,
                    BossDefinitionValidator.MaximumPhaseIdLength))
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidPhase,
                    "Phase ID is invalid.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // With no active phase, the request counts as a replay only if it names the most
                // recently exited phase. Any older exit, or a phase that never ran, is a failure.
                if (_snapshot.ActivePhaseId == null)
                {
                    if (_snapshot.ExitedPhaseIds.Count > 0 &&
                        string.Equals(
                            _snapshot.ExitedPhaseIds[_snapshot.ExitedPhaseIds.Count - 1],
                            phaseId,
                            StringComparison.Ordinal))
                    {
                        return EncounterOperationResult.Unchanged(
                            EncounterOperationCode.IdempotentReplay,
                            "Phase was already exited and will not execute again.",
                            _snapshot);
                    }

                    return Failure(
                        EncounterOperationCode.InvalidPhase,
                        "Encounter has no active phase to exit.");
                }

                // Only the phase that is active right now can exit. Naming another phase fails
                // even if that phase was exited earlier.
                if (!string.Equals(_snapshot.ActivePhaseId, phaseId, StringComparison.Ordinal))
                {
                    return Failure(
                        EncounterOperationCode.InvalidPhase,
                        "Only the current active phase may exit.");
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Phases may only exit while active.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // The active phase and its entry time are cleared, but ActivePhaseIndex is left
                // unchanged (CopySnapshot keeps it when given null). The next TryEnterPhase still
                // has to exceed this index.
                var exited = new List<string>(_snapshot.ExitedPhaseIds) { phaseId };
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activePhaseId: null,
                    replaceActivePhase: true,
                    activePhaseEnteredServerTime: null,
                    replaceActivePhaseEnteredServerTime: true,
                    exitedPhaseIds: exited,
                    activeModifiers: RemovePhaseExitModifiers(phaseId));
                return EncounterOperationResult.Applied(
                    $"Encounter exited phase '{phaseId}'.",
                    _snapshot);
            }
        }

        /// <summary>Stores one bounded encounter-scoped persistent flag.</summary>
        public EncounterOperationResult TrySetPersistentFlag(
            string flagId,
            bool value,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            // Flag IDs are limited to 128 characters by a literal here rather than by a named
            // limit.
            if (!EncounterContractValidation.IsSafeToken(
                    flagId,
                    128))
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Persistent flag ID is invalid.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // When the stored value already matches, the request reports NoChange before the
                // Cleanup seal and revision checks, so a replay is answered even after cleanup.
                if (_snapshot.PersistentFlags.TryGetValue(flagId, out bool current) && current == value)
                {
                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.NoChange,
                        "Persistent flag already has the requested value.",
                        _snapshot);
                }

                // Only Cleanup seals flags. Flags can still be written in Preparing, Active,
                // Defeated, Aborted and Rewards.
                if (_snapshot.Lifecycle == EncounterLifecycleState.Cleanup)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Persistent state is sealed after cleanup.");
                }

                // The budget applies only to new keys. Overwriting an existing flag is allowed
                // even when the dictionary is full.
                if (!_snapshot.PersistentFlags.ContainsKey(flagId) &&
                    _snapshot.PersistentFlags.Count >= EncounterStateSnapshot.MaximumPersistentFlags)
                {
                    return Failure(
                        EncounterOperationCode.InvalidRequest,
                        "Persistent flag budget is exhausted.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // The flags are copied into a fresh dictionary with ordinal keys so the published
                // snapshot's dictionary is never modified. A missing key is added, and an existing
                // key is overwritten by the indexer.
                var flags = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, bool> existing in _snapshot.PersistentFlags)
                {
                    flags.Add(existing.Key, existing.Value);
                }

                flags[flagId] = value;
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    persistentFlags: flags);
                return EncounterOperationResult.Applied(
                    $"Persistent flag '{flagId}' updated.",
                    _snapshot);
            }
        }

        /// <summary>Upserts one stable boss modifier obtained from an immutable curve snapshot.</summary>
        public EncounterOperationResult TryUpsertModifier(
            BossActiveModifierSnapshot modifier,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (modifier == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidModifier,
                    "Modifier cannot be null.",
                    Snapshot);
            }

            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Modifiers may only change while active.");
                }

                // A modifier cannot claim a source sequence the encounter has not reached.
                // Together with the check for new modifiers further down, a new modifier must come
                // from exactly the current sequence.
                if (modifier.SourceSequence > _snapshot.Sequence)
                {
                    return Failure(
                        EncounterOperationCode.SequenceMismatch,
                        "Modifier source sequence is in the future.");
                }

                // An UntilPhaseExit modifier must name the phase active right now, since
                // RemovePhaseExitModifiers drops it by that phase ID on exit or replacement.
                if (modifier.Lifetime == BossModifierLifetime.UntilPhaseExit &&
                    !string.Equals(modifier.PhaseId, _snapshot.ActivePhaseId, StringComparison.Ordinal))
                {
                    return Failure(
                        EncounterOperationCode.InvalidModifier,
                        "Phase modifier does not belong to the active phase.");
                }

                // An UntilAbilityEnd modifier must match the current ability's sequence and ID,
                // and that ability must not be terminal. RemoveAbilityEndModifiers uses the
                // sequence to drop it when the ability ends.
                if (modifier.Lifetime == BossModifierLifetime.UntilAbilityEnd &&
                    (_snapshot.ActiveAbility == null ||
                     modifier.SourceSequence != _snapshot.ActiveAbility.Sequence ||
                     !string.Equals(
                         modifier.AbilityId,
                         _snapshot.ActiveAbility.AbilityId,
                         StringComparison.Ordinal) ||
                     _snapshot.ActiveAbility.IsTerminal))
                {
                    return Failure(
                        EncounterOperationCode.InvalidModifier,
                        "Ability modifier does not belong to the current non-terminal ability.");
                }

                // The expiry must be strictly later than the authority time. For example, at
                // authority time 30.0 an expiry of 30.0 is refused and 30.5 is accepted.
                if (modifier.Lifetime == BossModifierLifetime.Timed &&
                    modifier.ExpiresAtServerTime <= authority.ServerTime)
                {
                    return Failure(
                        EncounterOperationCode.InvalidModifier,
                        "Timed modifier expiry must be later than the authority clock.");
                }

                // Looks for an existing entry with the same ModifierId. At most the first match is
                // considered, because the loop breaks or returns once one is found.
                int replacementIndex = -1;
                for (int i = 0; i < _snapshot.ActiveModifiers.Count; i++)
                {
                    if (!string.Equals(
                            _snapshot.ActiveModifiers[i].ModifierId,
                            modifier.ModifierId,
                            StringComparison.Ordinal))
                    {
                        continue;
                    }

                    replacementIndex = i;
                    // An identical value is a replay. The clock is still checked so that a stale
                    // authority cannot obtain a success, but the revision is not checked, so a
                    // retry after the value applied succeeds.
                    if (SameModifier(_snapshot.ActiveModifiers[i], modifier))
                    {
                        EncounterOperationResult replayFailure = ValidateAuthority(
                            authority,
                            _snapshot.Sequence,
                            requireClock: true);
                        if (replayFailure != null)
                        {
                            return replayFailure;
                        }

                        return EncounterOperationResult.Unchanged(
                            EncounterOperationCode.IdempotentReplay,
                            "Modifier was already applied with the same immutable value.",
                            _snapshot);
                    }

                    // For a changed value with the same ID, the source sequence decides. A lower
                    // sequence is a regression, an equal sequence is an attempt to change an
                    // immutable value, and only a higher sequence replaces the entry.
                    if (modifier.SourceSequence < _snapshot.ActiveModifiers[i].SourceSequence)
                    {
                        return Failure(
                            EncounterOperationCode.SequenceMismatch,
                            "Modifier source sequence cannot regress.");
                    }

                    if (modifier.SourceSequence == _snapshot.ActiveModifiers[i].SourceSequence)
                    {
                        return Failure(
                            EncounterOperationCode.InvalidModifier,
                            "One modifier source sequence cannot change its immutable value.");
                    }

                    break;
                }

                // A first appearance must originate from the current sequence. With the sequence
                // at 5, a new modifier from source 5 is accepted, and one from source 4 is refused
                // here (source 6 was already refused above).
                if (replacementIndex < 0 &&
                    modifier.SourceSequence < _snapshot.Sequence)
                {
                    return Failure(
                        EncounterOperationCode.SequenceMismatch,
                        "A newly observed modifier cannot originate before the current published sequence.");
                }

                // The budget applies only to additions. Replacing an existing ID never fails on
                // the count.
                if (replacementIndex < 0 &&
                    _snapshot.ActiveModifiers.Count >= EncounterStateSnapshot.MaximumActiveModifiers)
                {
                    return Failure(
                        EncounterOperationCode.ExecutionBudgetExceeded,
                        "Active modifier budget is exhausted.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // A copy of the list is edited so the current snapshot's list stays unchanged. A
                // replacement keeps the entry in its original position.
                var modifiers = new List<BossActiveModifierSnapshot>(_snapshot.ActiveModifiers);
                if (replacementIndex < 0)
                {
                    modifiers.Add(modifier);
                }
                else
                {
                    modifiers[replacementIndex] = modifier;
                }

                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activeModifiers: modifiers);
                return EncounterOperationResult.Applied(
                    $"Modifier '{modifier.ModifierId}' applied.",
                    _snapshot);
            }
        }

        /// <summary>Removes one active modifier before its published immutable value can regress.</summary>
        public EncounterOperationResult TryRemoveModifier(
            string modifierId,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            // Unlike the other methods, this one validates the ID format before the null-authority
            // check, so a bad ID is reported even when the authority is also null.
            if (!EncounterContractValidation.IsSafeToken(
                    modifierId,
                    BossDefinitionValidator.MaximumModifierIdLength))
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidModifier,
                    "Modifier ID is invalid.",
                    Snapshot);
            }

            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                // Every entry with a matching ID is filtered out, not just the first one, while
                // the remaining entries keep their order.
                var modifiers = new List<BossActiveModifierSnapshot>(_snapshot.ActiveModifiers.Count);
                bool removed = false;
                foreach (BossActiveModifierSnapshot modifier in _snapshot.ActiveModifiers)
                {
                    if (string.Equals(modifier.ModifierId, modifierId, StringComparison.Ordinal))
                    {
                        removed = true;
                        continue;
                    }

                    modifiers.Add(modifier);
                }

                // Removing an ID that is not present is NoChange. This is checked before the
                // Cleanup seal, so a late removal request still gets a non-failure answer.
                if (!removed)
                {
                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.NoChange,
                        "Modifier is not active.",
                        _snapshot);
                }

                // Modifiers can also be removed outside Active, up to Rewards. Only Cleanup
                // forbids changes.
                if (_snapshot.Lifecycle == EncounterLifecycleState.Cleanup)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Modifier state is sealed after cleanup.");
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activeModifiers: modifiers);
                return EncounterOperationResult.Applied(
                    $"Modifier '{modifierId}' removed.",
                    _snapshot);
            }
        }

        /// <summary>Replaces boss hook/tension/stagger facts generated by the parent-domain gameplay seam.</summary>
        public EncounterOperationResult TryUpdateHookState(
            BossHookStateSnapshot hookState,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (hookState == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidHookState,
                    "Hook state cannot be null.",
                    Snapshot);
            }

            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterOperationResult authorityFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (authorityFailure != null)
                {
                    return authorityFailure;
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Hook state may only change while active.");
                }

                // The entry time of the hook state is bounded by the authority clock and cannot
                // move backwards relative to the stored hook state. Both checks run before the
                // lifecycle reachability check below.
                if (hookState.StateEnteredServerTime > authority.ServerTime)
                {
                    return Failure(
                        EncounterOperationCode.InvalidHookState,
                        "Hook state entry time is in the future.");
                }

                if (_snapshot.HookState != null &&
                    hookState.StateEnteredServerTime < _snapshot.HookState.StateEnteredServerTime)
                {
                    return Failure(
                        EncounterOperationCode.StaleServerClock,
                        "Hook state entry time regressed.");
                }

                // The reachability and epoch rules are checked before the replay test. A replay of
                // the current state passes them, because reaching the same state and keeping the
                // same entry time are both allowed.
                if (!IsHookProgressionValid(_snapshot.HookState, hookState))
                {
                    return Failure(
                        EncounterOperationCode.InvalidHookState,
                        "Hook lifecycle transition is invalid.");
                }

                // An identical hook state is a replay. It gets the clock check but no revision
                // check, mirroring the replay handling for modifiers.
                if (_snapshot.HookState != null && SameHookState(_snapshot.HookState, hookState))
                {
                    EncounterOperationResult replayFailure = ValidateAuthority(
                        authority,
                        _snapshot.Sequence,
                        requireClock: true);
                    if (replayFailure != null)
                    {
                        return replayFailure;
                    }

                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.IdempotentReplay,
                        "Hook state was already applied.",
                        _snapshot);
                }

                EncounterOperationResult mutationFailure = ValidateMutation(expectedRevision, authority);
                if (mutationFailure != null)
                {
                    return mutationFailure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // The replace flag is needed because a null hookState argument means "keep" in
                // CopySnapshot. In this path the value is never null, because the input is checked
                // at the start.
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    hookState: hookState,
                    replaceHookState: true);
                return EncounterOperationResult.Applied(
                    "Authoritative hook state updated.",
                    _snapshot);
            }
        }

        /// <summary>
        /// Advances the ability parent domain. Callers must pass an authority context
        /// whose sequence already matches the next value.
        /// </summary>
        public EncounterOperationResult TryAdvanceSequence(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            lock (_gate)
            {
                // The sequence counter is checked for exhaustion before computing current + 1, so
                // the increment cannot overflow.
                if (_snapshot.Sequence == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.SequenceExhausted,
                        "Encounter sequence is exhausted.");
                }

                long nextSequence = _snapshot.Sequence + 1;
                // The authority must already carry the incremented sequence. If the snapshot is at
                // 4, only an authority whose Sequence is 5 passes.
                EncounterOperationResult checkedSequenceFailure = ValidateAuthority(
                    authority,
                    nextSequence,
                    requireClock: false);
                if (checkedSequenceFailure != null)
                {
                    return checkedSequenceFailure;
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Sequence may only advance while active.");
                }

                // A new sequence may not start while the current ability is still in progress. The
                // caller has to resolve or cancel it first.
                if (_snapshot.ActiveAbility != null && !_snapshot.ActiveAbility.IsTerminal)
                {
                    return Failure(
                        EncounterOperationCode.InvalidAbility,
                        "Current ability must resolve or cancel first.");
                }

                // ValidateMutation is given the same authority, whose sequence is already the next
                // value, and it checks the clock and expected revision.
                EncounterOperationResult failure = ValidateMutation(expectedRevision, authority);
                if (failure != null)
                {
                    return failure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // With replaceActiveAbility true and no ability given, the finished ability is
                // cleared. Its UntilAbilityEnd modifiers are removed using the old sequence,
                // because the removal is computed before _snapshot is replaced.
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    sequence: nextSequence,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    replaceActiveAbility: true,
                    activeModifiers: RemoveAbilityEndModifiers(_snapshot.Sequence));
                return EncounterOperationResult.Applied(
                    "Encounter sequence advanced.",
                    _snapshot);
            }
        }

        /// <summary>Sequenced ability request. Starting an ability advances the encounter sequence.</summary>
        public EncounterOperationResult TryBeginAbility(
            string abilityId,
            double telegraphServerTime,
            double resolveServerTime,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            // The short form sets both the resolve end and the recovery end to the resolve time
            // and passes no geometry. Because the resolve end and recovery end are then equal,
            // TrySetAbilityState allows completing the ability directly from Telegraphing.
            return TryBeginAbility(
                abilityId,
                telegraphServerTime,
                resolveServerTime,
                resolveServerTime,
                resolveServerTime,
                geometry: null,
                origin: null,
                direction: null,
                targetPosition: null,
                expectedRevision: expectedRevision,
                authority: authority);
        }

        /// <summary>Begins an ability with explicit resolution, recovery and world geometry.</summary>
        public EncounterOperationResult TryBeginAbility(
            string abilityId,
            double telegraphServerTime,
            double resolveServerTime,
            double resolveEndServerTime,
            double recoveryEndServerTime,
            EncounterGeometrySnapshot geometry,
            Vector3? origin,
            Vector3? direction,
            Vector3? targetPosition,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            // The timing must be finite and ordered as telegraph ≤ resolve ≤ resolve end ≤
            // recovery end, with telegraph ≥ 0. For example, 10, 12, 13, 15 passes, and 10, 12,
            // 11, 15 fails. Vectors must be finite, and the geometry must be all present or all
            // absent.
            if (!EncounterContractValidation.IsSafeToken(
                    abilityId,
                    BossDefinitionValidator.MaximumAbilityIdLength) ||
                !EncounterContractValidation.IsFinite(telegraphServerTime) ||
                !EncounterContractValidation.IsFinite(resolveServerTime) ||
                !EncounterContractValidation.IsFinite(resolveEndServerTime) ||
                !EncounterContractValidation.IsFinite(recoveryEndServerTime) ||
                telegraphServerTime < 0 ||
                resolveServerTime < telegraphServerTime ||
                resolveEndServerTime < resolveServerTime ||
                recoveryEndServerTime < resolveEndServerTime ||
                !IsFinite(origin) ||
                !IsFinite(direction) ||
                !IsFinite(targetPosition) ||
                !HasCompleteWorldGeometry(geometry, origin, direction, targetPosition))
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidAbility,
                    "Ability identity or timing is invalid.",
                    Snapshot);
            }

            lock (_gate)
            {
                EncounterAbilitySnapshot currentAbility = _snapshot.ActiveAbility;
                // The replay case is matched when the current ability already holds this
                // authority's sequence and every request field, including the target from the
                // authority, is equal. It is checked before the sequence-advance rules because a
                // retry carries the sequence the first call opened.
                if (currentAbility != null &&
                    currentAbility.Sequence == authority.Sequence &&
                    string.Equals(currentAbility.AbilityId, abilityId, StringComparison.Ordinal) &&
                    currentAbility.TelegraphServerTime.Equals(telegraphServerTime) &&
                    currentAbility.ResolveServerTime.Equals(resolveServerTime) &&
                    currentAbility.ResolveEndServerTime.Equals(resolveEndServerTime) &&
                    currentAbility.RecoveryEndServerTime.Equals(recoveryEndServerTime) &&
                    Equals(currentAbility.Geometry, geometry) &&
                    currentAbility.Origin == origin &&
                    currentAbility.Direction == direction &&
                    currentAbility.TargetPosition == targetPosition &&
                    Equals(currentAbility.Target, authority.Target))
                {
                    // A replay still needs the clock check so that a stale authority cannot
                    // confirm the begin, but the expected revision is not compared.
                    EncounterOperationResult replayFailure = ValidateAuthority(
                        authority,
                        currentAbility.Sequence,
                        requireClock: true);
                    if (replayFailure != null)
                    {
                        return replayFailure;
                    }

                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.IdempotentReplay,
                        "Ability sequence was already opened.",
                        _snapshot);
                }

                if (_snapshot.Sequence == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.SequenceExhausted,
                        "Encounter sequence is exhausted.");
                }

                // A fresh begin requires the authority to carry current + 1. If the snapshot is at
                // 4, the authority must be at 5, and the new ability and the snapshot both take
                // sequence 5.
                long nextSequence = _snapshot.Sequence + 1;
                EncounterOperationResult checkedSequenceFailure = ValidateAuthority(
                    authority,
                    nextSequence,
                    requireClock: false);
                if (checkedSequenceFailure != null)
                {
                    return checkedSequenceFailure;
                }

                if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                {
                    return Failure(
                        EncounterOperationCode.InvalidStateTransition,
                        "Abilities may only begin while active.");
                }

                if (currentAbility != null && !currentAbility.IsTerminal)
                {
                    return Failure(
                        EncounterOperationCode.InvalidAbility,
                        "Current ability must resolve or cancel first.");
                }

                // The telegraph may not start earlier than either the last published clock or the
                // authority's clock. Both checks are needed because the authority time may exceed
                // the snapshot time.
                if (telegraphServerTime < _snapshot.ServerTime)
                {
                    return Failure(
                        EncounterOperationCode.StaleServerClock,
                        "Ability telegraph precedes the current snapshot clock.");
                }

                if (telegraphServerTime < authority.ServerTime)
                {
                    return Failure(
                        EncounterOperationCode.StaleServerClock,
                        "Ability telegraph precedes the authority clock.");
                }

                EncounterOperationResult failure = ValidateMutation(expectedRevision, authority);
                if (failure != null)
                {
                    return failure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // The new ability always starts in Telegraphing and takes the target from the
                // authority context, not from a parameter.
                var ability = new EncounterAbilitySnapshot(
                    abilityId,
                    nextSequence,
                    telegraphServerTime,
                    resolveServerTime,
                    resolveEndServerTime,
                    recoveryEndServerTime,
                    EncounterAbilityState.Telegraphing,
                    authority.Target,
                    geometry,
                    origin,
                    direction,
                    targetPosition);

                // Opening the ability and advancing the sequence happen in one revision.
                // TryAdvanceSequence is not called separately.
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    sequence: nextSequence,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activeAbility: ability,
                    replaceActiveAbility: true);
                return EncounterOperationResult.Applied(
                    $"Ability '{abilityId}' began.",
                    _snapshot);
            }
        }

        /// <summary>Moves the current ability into recovery once its synchronized resolution window has ended.</summary>
        public EncounterOperationResult TryBeginRecovery(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            return TrySetAbilityState(
                EncounterAbilityState.Recovering,
                expectedRevision,
                authority);
        }

        /// <summary>Resolves the current ability once its synchronized recovery window has ended.</summary>
        public EncounterOperationResult TryCompleteAbility(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            return TrySetAbilityState(
                EncounterAbilityState.Resolved,
                expectedRevision,
                authority);
        }

        /// <summary>
        /// Alias for TryCompleteAbility with the same checks and result.
        /// </summary>
        public EncounterOperationResult TryResolveAbility(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            return TryCompleteAbility(expectedRevision, authority);
        }

        /// <summary>Cancels the current non-terminal ability; resolved abilities cannot be rewritten.</summary>
        public EncounterOperationResult TryCancelAbility(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            return TrySetAbilityState(
                EncounterAbilityState.Cancelled,
                expectedRevision,
                authority);
        }

        /// <summary>Claims a sequence-scoped execution exactly once.</summary>
        public EncounterExecutionClaimResult TryClaimExecution(
            EncounterExecutionKind kind,
            long sequence,
            string operationKey,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                // Claim results use their own type, so failures go through ClaimFailure, which
                // always reports granted and replayed as false.
                return ClaimFailure(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            if (!Enum.IsDefined(typeof(EncounterExecutionKind), kind))
            {
                return ClaimFailure(
                    EncounterOperationCode.InvalidRequest,
                    "Unknown execution kind.",
                    Snapshot);
            }

            // Negative sequences are refused before locking. Whether the sequence is the current
            // one is checked later in ValidateExecution.
            if (sequence < 0)
            {
                return ClaimFailure(
                    EncounterOperationCode.SequenceMismatch,
                    "Execution sequence cannot be negative.",
                    Snapshot);
            }

            if (!EncounterContractValidation.IsSafeToken(
                    operationKey,
                    EncounterContractValidation.MaximumOperationKeyLength))
            {
                return ClaimFailure(
                    EncounterOperationCode.InvalidIdempotencyKey,
                    "Execution key is invalid.",
                    Snapshot);
            }

            lock (_gate)
            {
                // Only the identity part of the authority checks is reused here, so the sequence
                // and clock rules below can be specific to claims.
                EncounterOperationResult identityFailure = ValidateAuthorityIdentity(authority);
                if (identityFailure != null)
                {
                    return ClaimFailure(identityFailure.Code, identityFailure.Message, _snapshot);
                }

                if (!authority.IsServer)
                {
                    return ClaimFailure(
                        EncounterOperationCode.ServerAuthorityRequired,
                        "Only authoritative server code may claim gameplay execution.",
                        _snapshot);
                }

                // The authority must be working in the same sequence it claims, so one authority
                // context cannot claim executions for another sequence.
                if (authority.Sequence != sequence)
                {
                    return ClaimFailure(
                        EncounterOperationCode.SequenceMismatch,
                        "Authority context does not match the claimed execution sequence.",
                        _snapshot);
                }

                var identity = new ExecutionIdentity(kind, sequence, operationKey);
                // A claim already held is reported as replayed before the clock, lifecycle and
                // budget checks. A duplicate therefore gets a stable "do not run again" answer
                // even after the encounter has moved on or the budget is full.
                if (_executionClaims.Contains(identity))
                {
                    return new EncounterExecutionClaimResult(
                        granted: false,
                        replayed: true,
                        code: EncounterOperationCode.IdempotentReplay,
                        message: "Execution was already claimed and must not run again.",
                        snapshot: _snapshot);
                }

                // The claim may not be made with a clock older than the published snapshot. This
                // is the same rule ValidateAuthority applies when the clock is required.
                if (authority.ServerTick < _snapshot.ServerTick ||
                    authority.ServerTime < _snapshot.ServerTime)
                {
                    return ClaimFailure(
                        EncounterOperationCode.StaleServerClock,
                        "Authority clock is older than the current snapshot.",
                        _snapshot);
                }

                (EncounterOperationCode code, string message)? invalidReason =
                    ValidateExecution(kind, sequence, authority.ServerTime);
                if (invalidReason != null)
                {
                    return ClaimFailure(
                        invalidReason.Value.code,
                        invalidReason.Value.message,
                        _snapshot);
                }

                // The budget is checked only after all validity rules pass, so invalid requests
                // never use up a slot.
                if (_executionClaims.Count >= MaximumExecutionClaims)
                {
                    return ClaimFailure(
                        EncounterOperationCode.ExecutionBudgetExceeded,
                        "Exactly-once execution claim budget is exhausted.",
                        _snapshot);
                }

                // The identity is recorded only now, after every check has passed. A refused claim
                // leaves nothing behind and can be retried.
                _executionClaims.Add(identity);
                return new EncounterExecutionClaimResult(
                    granted: true,
                    replayed: false,
                    code: EncounterOperationCode.Succeeded,
                    message: "Execution claim granted exactly once.",
                    snapshot: _snapshot);
            }
        }

        /// <summary>Changes the current ability without ever rewinding an existing sequence.</summary>
        private EncounterOperationResult TrySetAbilityState(
            EncounterAbilityState state,
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            if (authority == null)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest,
                    "Authority context cannot be null.",
                    Snapshot);
            }

            // Only Recovering, Resolved and Cancelled are accepted as targets. Telegraphing and
            // any other value are refused without locking.
            if (state != EncounterAbilityState.Recovering &&
                state != EncounterAbilityState.Resolved &&
                state != EncounterAbilityState.Cancelled)
            {
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidAbility,
                    "Ability may only enter recovery, resolve or cancel.",
                    Snapshot);
            }

            lock (_gate)
            {
                // The authority must be at the current sequence, which is the ability's own
                // sequence while it is the latest opened.
                EncounterOperationResult sequenceFailure = ValidateAuthority(
                    authority,
                    _snapshot.Sequence,
                    requireClock: false);
                if (sequenceFailure != null)
                {
                    return sequenceFailure;
                }

                EncounterAbilitySnapshot currentAbility = _snapshot.ActiveAbility;
                if (currentAbility == null)
                {
                    return Failure(
                        EncounterOperationCode.InvalidAbility,
                        "Encounter has no current ability.");
                }

                // A request for the state the ability is already in returns IdempotentReplay
                // before the terminal check. For example, cancelling twice replays, but cancelling
                // after Resolved fails.
                if (currentAbility.State == state)
                {
                    return EncounterOperationResult.Unchanged(
                        EncounterOperationCode.IdempotentReplay,
                        "Ability already has the requested terminal state.",
                        _snapshot);
                }

                if (currentAbility.IsTerminal)
                {
                    return Failure(
                        EncounterOperationCode.InvalidAbility,
                        "A terminal ability cannot change outcome.");
                }

                // Recovery may only follow Telegraphing and only once the authority time has
                // reached ResolveEndServerTime. With a resolve end of 13, time 12.9 is refused and
                // 13 is accepted.
                if (state == EncounterAbilityState.Recovering)
                {
                    if (currentAbility.State != EncounterAbilityState.Telegraphing)
                    {
                        return Failure(
                            EncounterOperationCode.InvalidAbility,
                            "Only a telegraphing ability may enter recovery.");
                    }

                    if (authority.ServerTime < currentAbility.ResolveEndServerTime)
                    {
                        return Failure(
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Ability cannot recover before its resolution window ends.");
                    }
                }

                // Completion is normally from Recovering. From Telegraphing it is allowed only
                // when the resolve end equals the recovery end. In both cases the authority time
                // must have reached RecoveryEndServerTime. For example, with a resolve end and
                // recovery end both at 12, the ability resolves straight from Telegraphing at time
                // 12.
                if (state == EncounterAbilityState.Resolved)
                {
                    bool instantaneous = currentAbility.ResolveEndServerTime
                        .Equals(currentAbility.RecoveryEndServerTime);
                    if (currentAbility.State != EncounterAbilityState.Recovering &&
                        (!instantaneous || currentAbility.State != EncounterAbilityState.Telegraphing))
                    {
                        return Failure(
                            EncounterOperationCode.InvalidAbility,
                            "Ability must finish its resolution and recovery before completion.");
                    }

                    if (authority.ServerTime < currentAbility.RecoveryEndServerTime)
                    {
                        return Failure(
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Ability cannot complete before its confirmed recovery end time.");
                    }
                }

                EncounterOperationResult failure = ValidateMutation(expectedRevision, authority);
                if (failure != null)
                {
                    return failure;
                }

                if (_snapshot.Revision == long.MaxValue)
                {
                    return Failure(
                        EncounterOperationCode.RevisionExhausted,
                        "Encounter revision is exhausted.");
                }

                // WithState keeps the ability's identity and timing. Only Resolved and Cancelled
                // remove that sequence's UntilAbilityEnd modifiers, while Recovering keeps them.
                _snapshot = CopySnapshot(
                    revision: _snapshot.Revision + 1,
                    serverTick: authority.ServerTick,
                    serverTime: authority.ServerTime,
                    activeAbility: currentAbility.WithState(state),
                    replaceActiveAbility: true,
                    activeModifiers: state == EncounterAbilityState.Resolved ||
                                     state == EncounterAbilityState.Cancelled
                        ? RemoveAbilityEndModifiers(currentAbility.Sequence)
                        : null);
                return EncounterOperationResult.Applied(
                    $"Ability marked {state}.",
                    _snapshot);
            }
        }

        /// <summary>
        /// Shared final gate for every mutation. It re-checks the authority with the clock
        /// required, then requires that the expected revision equals the current one. Callers run
        /// it after their replay exits so that retries are not refused for a stale revision.
        /// </summary>
        private EncounterOperationResult ValidateMutation(
            long expectedRevision,
            EncounterAuthorityContext authority)
        {
            // The required sequence passed here is the authority's own, so the sequence comparison
            // always passes. This call adds the clock check, on top of identity and server checks
            // that the caller has already run.
            EncounterOperationResult authorityFailure = ValidateAuthority(
                authority,
                authority.Sequence,
                requireClock: true);
            if (authorityFailure != null)
            {
                return authorityFailure;
            }

            if (expectedRevision != _snapshot.Revision)
            {
                return Failure(
                    EncounterOperationCode.RevisionMismatch,
                    $"Expected revision {expectedRevision}, current revision is {_snapshot.Revision}.");
            }

            return null;
        }

        /// <summary>
        /// Checks, in order, that the context matches this encounter, comes from the server, is at
        /// the required sequence, and, when requireClock is true, has a tick and time not older
        /// than the current snapshot.
        /// </summary>
        private EncounterOperationResult ValidateAuthority(
            EncounterAuthorityContext authority,
            long requiredSequence,
            bool requireClock)
        {
            EncounterOperationResult identityFailure = ValidateAuthorityIdentity(authority);
            if (identityFailure != null)
            {
                return identityFailure;
            }

            if (!authority.IsServer)
            {
                return Failure(
                    EncounterOperationCode.ServerAuthorityRequired,
                    "Only authoritative server code may mutate encounter state.");
            }

            if (authority.Sequence != requiredSequence)
            {
                return Failure(
                    EncounterOperationCode.SequenceMismatch,
                    $"Authority sequence {authority.Sequence} does not match required sequence {requiredSequence}.");
            }

            // The tick and the time are checked independently, and the clock is stale if either
            // one is behind the snapshot. Equal values pass.
            if (requireClock &&
                (authority.ServerTick < _snapshot.ServerTick ||
                 authority.ServerTime < _snapshot.ServerTime))
            {
                return Failure(
                    EncounterOperationCode.StaleServerClock,
                    "Authority clock is older than the current snapshot.");
            }

            return null;
        }

        private EncounterOperationResult ValidateAuthorityIdentity(
            EncounterAuthorityContext authority)
        {
            // The encounter ID, seed, the boss's EntityId compared with the encounter ID, and the
            // boss's network ID compared with the snapshot's nullable ID must all match. While no
            // ID is attached, the boss's network ID must also be null.
            if (!string.Equals(
                    authority.EncounterId,
                    _snapshot.EncounterId,
                    StringComparison.Ordinal) ||
                authority.DeterministicSeed != _snapshot.DeterministicSeed ||
                !string.Equals(authority.Boss.EntityId, _snapshot.EncounterId, StringComparison.Ordinal) ||
                authority.Boss.NetworkObjectId != _snapshot.NetworkObjectId)
            {
                return Failure(
                    EncounterOperationCode.AuthorityContextMismatch,
                    "Authority context belongs to another encounter, seed or boss entity.");
            }

            return null;
        }

        /// <summary>
        /// Checks a caller-built snapshot against every rule the individual Try methods enforce. It
        /// covers identity, network ID attachment, revision step, sequence step, clock, lifecycle,
        /// phase history and timing, ability, modifiers and hook state.
        /// </summary>
        private EncounterOperationResult ValidateNextSnapshot(
            EncounterStateSnapshot next,
            bool requireNextRevision)
        {
            if (!SameIdentity(_snapshot, next))
            {
                return Failure(
                    EncounterOperationCode.InvalidSnapshot,
                    "Snapshot identity is immutable.");
            }

            // A network ID can change only from null to a value, and only while Preparing, which
            // matches TrySetNetworkObjectId.
            if (next.NetworkObjectId != _snapshot.NetworkObjectId && _snapshot.NetworkObjectId.HasValue)
            {
                return Failure(
                    EncounterOperationCode.InvalidSnapshot,
                    "Network object ID cannot be replaced or cleared.");
            }

            if (next.NetworkObjectId != _snapshot.NetworkObjectId &&
                _snapshot.Lifecycle != EncounterLifecycleState.Preparing)
            {
                return Failure(
                    EncounterOperationCode.InvalidSnapshot,
                    "Network object ID may only attach while preparing.");
            }

            // When the current revision is long.MaxValue, the code reports RevisionExhausted
            // instead of RevisionMismatch. The short-circuit also stops current + 1 from being
            // computed at that value.
            if (requireNextRevision &&
                (_snapshot.Revision == long.MaxValue || next.Revision != _snapshot.Revision + 1))
            {
                return Failure(
                    _snapshot.Revision == long.MaxValue
                        ? EncounterOperationCode.RevisionExhausted
                        : EncounterOperationCode.RevisionMismatch,
                    "Authoritative snapshots must advance by exactly one revision.");
            }

            // Sequence may stay the same or grow by one. From 7, the next snapshot may be 7 or 8.
            // The MaxValue guard skips the + 1 comparison so it cannot overflow. At that value
            // only equality remains possible, since a long cannot be larger.
            if (next.Sequence < _snapshot.Sequence ||
                (_snapshot.Sequence != long.MaxValue && next.Sequence > _snapshot.Sequence + 1))
            {
                return Failure(
                    EncounterOperationCode.SequenceMismatch,
                    "Sequence must remain equal or advance by exactly one.");
            }

            // A sequence change requires Active both before and after, so a snapshot cannot open a
            // sequence while changing lifecycle.
            if (next.Sequence != _snapshot.Sequence &&
                (_snapshot.Lifecycle != EncounterLifecycleState.Active ||
                 next.Lifecycle != EncounterLifecycleState.Active))
            {
                return Failure(
                    EncounterOperationCode.SequenceMismatch,
                    "Sequence may only advance while the encounter remains active.");
            }

            if (next.ServerTick < _snapshot.ServerTick ||
                next.ServerTime < _snapshot.ServerTime)
            {
                return Failure(
                    EncounterOperationCode.StaleServerClock,
                    "Snapshot server clock moved backwards.");
            }

            // An unchanged lifecycle is allowed without consulting IsValidTransition, since that
            // table has no self-transitions.
            if (next.Lifecycle != _snapshot.Lifecycle &&
                !IsValidTransition(_snapshot.Lifecycle, next.Lifecycle))
            {
                return Failure(
                    EncounterOperationCode.InvalidStateTransition,
                    "Snapshot lifecycle transition is invalid.");
            }

            // The phase histories may only grow by appending, the index may not fall, and the
            // phase entry time must follow IsPhaseTimingProgressionValid.
            if (!IsPhaseHistoryExtension(_snapshot.EnteredPhaseIds, next.EnteredPhaseIds) ||
                !IsPhaseHistoryExtension(_snapshot.ExitedPhaseIds, next.ExitedPhaseIds) ||
                next.ActivePhaseIndex < _snapshot.ActivePhaseIndex ||
                !IsPhaseTimingProgressionValid(_snapshot, next))
            {
                return Failure(
                    EncounterOperationCode.InvalidPhase,
                    "Snapshot phase history is not monotonic.");
            }

            // Any change to the phase lists, the active phase ID or the index is allowed only when
            // the encounter is Active both before and after.
            if ((next.EnteredPhaseIds.Count != _snapshot.EnteredPhaseIds.Count ||
                 next.ExitedPhaseIds.Count != _snapshot.ExitedPhaseIds.Count ||
                 !string.Equals(
                     next.ActivePhaseId,
                     _snapshot.ActivePhaseId,
                     StringComparison.Ordinal) ||
                 next.ActivePhaseIndex != _snapshot.ActivePhaseIndex) &&
                (_snapshot.Lifecycle != EncounterLifecycleState.Active ||
                 next.Lifecycle != EncounterLifecycleState.Active))
            {
                return Failure(
                    EncounterOperationCode.InvalidPhase,
                    "Phases may only change while the encounter remains active.");
            }

            // Passing true requires that an ability introduced with a new sequence starts in
            // Telegraphing, as TryBeginAbility would produce.
            if (!IsAbilityProgressionValid(_snapshot, next, true))
            {
                return Failure(
                    EncounterOperationCode.InvalidAbility,
                    "Snapshot ability state regressed or mismatched its sequence.");
            }

            if (!IsModifierProgressionValid(_snapshot, next))
            {
                return Failure(
                    EncounterOperationCode.InvalidModifier,
                    "Snapshot modifier identity or source sequence regressed.");
            }

            if (!IsHookProgressionValid(_snapshot.HookState, next.HookState))
            {
                return Failure(
                    EncounterOperationCode.InvalidHookState,
                    "Snapshot hook state regressed or used an invalid lifecycle transition.");
            }

            return null;
        }

        /// <summary>
        /// Returns null when the claim is allowed, otherwise a code and message. The sequence must
        /// be the current one for every kind.
        /// </summary>
        private (EncounterOperationCode code, string message)? ValidateExecution(
            EncounterExecutionKind kind,
            long sequence,
            double serverTime)
        {
            if (sequence != _snapshot.Sequence)
            {
                return (
                    EncounterOperationCode.SequenceMismatch,
                    "Execution does not match the current sequence.");
            }

            switch (kind)
            {
                case EncounterExecutionKind.AbilityGameplay:
                    // Ability gameplay needs an Active encounter and the current sequence's
                    // ability in Telegraphing. It may run only while resolve ≤ time ≤ resolve end,
                    // inclusive at both ends. With a window of 12 to 13, times 12 and 13 pass and
                    // 13.1 fails.
                    if (_snapshot.Lifecycle != EncounterLifecycleState.Active ||
                        _snapshot.ActiveAbility == null ||
                        _snapshot.ActiveAbility.Sequence != sequence ||
                        _snapshot.ActiveAbility.State != EncounterAbilityState.Telegraphing)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Ability gameplay requires the current telegraphing ability on an active encounter.");
                    }

                    if (serverTime < _snapshot.ActiveAbility.ResolveServerTime)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Ability gameplay cannot execute before its confirmed resolution time.");
                    }

                    if (serverTime > _snapshot.ActiveAbility.ResolveEndServerTime)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Ability gameplay cannot execute after its confirmed resolution window.");
                    }

                    break;

                // Reward, Cleanup and PhaseAction claims depend only on lifecycle: Rewards,
                // Cleanup and Active respectively.
                case EncounterExecutionKind.Reward:
                    if (_snapshot.Lifecycle != EncounterLifecycleState.Rewards)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Rewards may only execute in Rewards state.");
                    }

                    break;

                case EncounterExecutionKind.Cleanup:
                    if (_snapshot.Lifecycle != EncounterLifecycleState.Cleanup)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Cleanup effects may only execute in Cleanup state.");
                    }

                    break;

                case EncounterExecutionKind.PhaseAction:
                    if (_snapshot.Lifecycle != EncounterLifecycleState.Active)
                    {
                        return (
                            EncounterOperationCode.ExecutionNotAllowed,
                            "Phase actions may only execute while the encounter is active.");
                    }

                    break;
            }

            // Any kind not named in the switch passes with no lifecycle rule. Enum.IsDefined in
            // TryClaimExecution blocks undefined values before this point.
            return null;
        }

        /// <summary>
        /// Builds the next snapshot from the current one. A null argument means "keep". Fields
        /// where null is a real value (network ID, active phase, phase entry time, ability, hook
        /// state) use a matching replace flag, so passing null with the flag set clears them.
        /// Identity fields are always carried over.
        /// </summary>
        private EncounterStateSnapshot CopySnapshot(
            EncounterLifecycleState? lifecycle = null,
            long? revision = null,
            long? sequence = null,
            long? serverTick = null,
            double? serverTime = null,
            int? networkObjectId = null,
            bool replaceNetworkObjectId = false,
            string activePhaseId = null,
            bool replaceActivePhase = false,
            int? activePhaseIndex = null,
            double? activePhaseEnteredServerTime = null,
            bool replaceActivePhaseEnteredServerTime = false,
            IEnumerable<string> enteredPhaseIds = null,
            IEnumerable<string> exitedPhaseIds = null,
            IReadOnlyDictionary<string, bool> persistentFlags = null,
            EncounterAbilitySnapshot activeAbility = null,
            bool replaceActiveAbility = false,
            IEnumerable<BossActiveModifierSnapshot> activeModifiers = null,
            BossHookStateSnapshot hookState = null,
            bool replaceHookState = false)
        {
            return new EncounterStateSnapshot(
                _snapshot.EncounterId,
                _snapshot.BossId,
                _snapshot.DeterministicSeed,
                replaceNetworkObjectId ? networkObjectId : _snapshot.NetworkObjectId,
                lifecycle ?? _snapshot.Lifecycle,
                revision ?? _snapshot.Revision,
                sequence ?? _snapshot.Sequence,
                serverTick ?? _snapshot.ServerTick,
                serverTime ?? _snapshot.ServerTime,
                replaceActivePhase ? activePhaseId : _snapshot.ActivePhaseId,
                activePhaseIndex ?? _snapshot.ActivePhaseIndex,
                enteredPhaseIds ?? _snapshot.EnteredPhaseIds,
                exitedPhaseIds ?? _snapshot.ExitedPhaseIds,
                replaceActivePhaseEnteredServerTime
                    ? activePhaseEnteredServerTime
                    : _snapshot.ActivePhaseEnteredServerTime,
                persistentFlags ?? _snapshot.PersistentFlags,
                replaceActiveAbility ? activeAbility : _snapshot.ActiveAbility,
                activeModifiers ?? _snapshot.ActiveModifiers,
                replaceHookState ? hookState : _snapshot.HookState);
        }

        /// <summary>
        /// With no phase (null), the current list is returned unchanged. Otherwise only
        /// UntilPhaseExit modifiers whose PhaseId matches ordinally are dropped, and the other
        /// modifiers keep their order.
        /// </summary>
        private IReadOnlyList<BossActiveModifierSnapshot> RemovePhaseExitModifiers(string phaseId)
        {
            if (phaseId == null)
            {
                return _snapshot.ActiveModifiers;
            }

            var modifiers = new List<BossActiveModifierSnapshot>(_snapshot.ActiveModifiers.Count);
            foreach (BossActiveModifierSnapshot modifier in _snapshot.ActiveModifiers)
            {
                if (modifier.Lifetime != BossModifierLifetime.UntilPhaseExit ||
                    !string.Equals(modifier.PhaseId, phaseId, StringComparison.Ordinal))
                {
                    modifiers.Add(modifier);
                }
            }

            return modifiers;
        }

        /// <summary>
        /// Drops only UntilAbilityEnd modifiers whose source sequence equals the given one.
        /// Modifiers from other sequences and all other lifetimes are kept. A new list is always
        /// returned.
        /// </summary>
        private IReadOnlyList<BossActiveModifierSnapshot> RemoveAbilityEndModifiers(long sequence)
        {
            var modifiers = new List<BossActiveModifierSnapshot>(_snapshot.ActiveModifiers.Count);
            foreach (BossActiveModifierSnapshot modifier in _snapshot.ActiveModifiers)
            {
                if (modifier.Lifetime != BossModifierLifetime.UntilAbilityEnd ||
                    modifier.SourceSequence != sequence)
                {
                    modifiers.Add(modifier);
                }
            }

            return modifiers;
        }

        /// <summary>
        /// Exact equality on every field that defines a modifier's value, including exact numeric
        /// equality of the multipliers and expiry. Any difference counts as a new value.
        /// </summary>
        private static bool SameModifier(
            BossActiveModifierSnapshot left,
            BossActiveModifierSnapshot right)
        {
            return string.Equals(left.ModifierId, right.ModifierId, StringComparison.Ordinal) &&
                   string.Equals(left.SourceActionId, right.SourceActionId, StringComparison.Ordinal) &&
                   left.SourceSequence == right.SourceSequence &&
                   left.Lifetime == right.Lifetime &&
                   left.DamageMultiplier == right.DamageMultiplier &&
                   left.MovementSpeedMultiplier == right.MovementSpeedMultiplier &&
                   left.AttackCooldownMultiplier == right.AttackCooldownMultiplier &&
                   left.DashForceMultiplier == right.DashForceMultiplier &&
                   left.DashIntervalMultiplier == right.DashIntervalMultiplier &&
                   string.Equals(left.PhaseId, right.PhaseId, StringComparison.Ordinal) &&
                   string.Equals(left.AbilityId, right.AbilityId, StringComparison.Ordinal) &&
                   left.ExpiresAtServerTime == right.ExpiresAtServerTime;
        }

        /// <summary>
        /// Removal of a modifier is always allowed. A new ID must have SourceSequence ≥
        /// current.Sequence, and an existing ID may not lower its source sequence or change its
        /// value while keeping the same one. For example, at sequence 5, a new modifier from 4
        /// fails and one from 5 passes.
        /// </summary>
        internal static bool IsModifierProgressionValid(
            EncounterStateSnapshot current,
            EncounterStateSnapshot next)
        {
            // Dictionary.Add throws ArgumentException if current.ActiveModifiers holds two entries
            // with the same ModifierId.
            var currentModifiers = new Dictionary<string, BossActiveModifierSnapshot>(StringComparer.Ordinal);
            foreach (BossActiveModifierSnapshot currentModifier in current.ActiveModifiers)
            {
                currentModifiers.Add(currentModifier.ModifierId, currentModifier);
            }

            foreach (BossActiveModifierSnapshot nextModifier in next.ActiveModifiers)
            {
                if (!currentModifiers.TryGetValue(nextModifier.ModifierId, out BossActiveModifierSnapshot currentModifier))
                {
                    // For a modifier not in the current snapshot, the source sequence may be the
                    // current sequence or the next one, which fits a snapshot that advances the
                    // sequence by one.
                    if (nextModifier.SourceSequence >= current.Sequence)
                    {
                        continue;
                    }

                    return false;
                }

                if (nextModifier.SourceSequence < currentModifier.SourceSequence)
                {
                    return false;
                }

                if (nextModifier.SourceSequence == currentModifier.SourceSequence &&
                    !SameModifier(currentModifier, nextModifier))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The hook states are equal only if state, tension, stagger, hook count, entry time,
        /// primary owner and nullable end time all match.
        /// </summary>
        private static bool SameHookState(
            BossHookStateSnapshot left,
            BossHookStateSnapshot right)
        {
            return left.State == right.State &&
                   left.NormalizedTension.Equals(right.NormalizedTension) &&
                   left.StaggerProgress.Equals(right.StaggerProgress) &&
                   left.ActiveHookCount == right.ActiveHookCount &&
                   left.StateEnteredServerTime.Equals(right.StateEnteredServerTime) &&
                   Equals(left.PrimaryHookOwner, right.PrimaryHookOwner) &&
                   left.StateEndsServerTime == right.StateEndsServerTime;
        }

        /// <summary>
        /// Wraps the snapshot current at the time of the call. Callers use it while holding _gate,
        /// so the returned state matches the state that was checked.
        /// </summary>
        private EncounterOperationResult Failure(
            EncounterOperationCode code,
            string message)
        {
            return EncounterOperationResult.Failed(code, message, _snapshot);
        }

        /// <summary>
        /// Static so that callers outside the lock pass Snapshot explicitly, while callers inside
        /// the lock pass _snapshot.
        /// </summary>
        private static EncounterExecutionClaimResult ClaimFailure(
            EncounterOperationCode code,
            string message,
            EncounterStateSnapshot snapshot)
        {
            return new EncounterExecutionClaimResult(
                granted: false,
                replayed: false,
                code: code,
                message: message,
                snapshot: snapshot);
        }

        /// <summary>
        /// Forward-only lifecycle table. No state may transition to itself, and Cleanup, plus any
        /// value not listed, has no successor.
        /// </summary>
        internal static bool IsValidTransition(
            EncounterLifecycleState current,
            EncounterLifecycleState next)
        {
            switch (current)
            {
                case EncounterLifecycleState.Preparing:
                    return next == EncounterLifecycleState.Active ||
                           next == EncounterLifecycleState.Aborted;
                case EncounterLifecycleState.Active:
                    return next == EncounterLifecycleState.Defeated ||
                           next == EncounterLifecycleState.Aborted;
                case EncounterLifecycleState.Defeated:
                case EncounterLifecycleState.Aborted:
                    return next == EncounterLifecycleState.Rewards;
                case EncounterLifecycleState.Rewards:
                    return next == EncounterLifecycleState.Cleanup;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Identity is the encounter ID, boss ID and seed. The network ID is left out because it
        /// may attach once while Preparing and is checked separately.
        /// </summary>
        internal static bool SameIdentity(
            EncounterStateSnapshot left,
            EncounterStateSnapshot right)
        {
            return string.Equals(left.EncounterId, right.EncounterId, StringComparison.Ordinal) &&
                   string.Equals(left.BossId, right.BossId, StringComparison.Ordinal) &&
                   left.DeterministicSeed == right.DeterministicSeed;
        }

        /// <summary>
        /// Returns true only when next starts with every element of current in order, using ordinal
        /// comparison. For example, [a, b] to [a, b, c] passes, and [a, b] to [a, c, d] fails.
        /// Equal lists pass.
        /// </summary>
        internal static bool IsPhaseHistoryExtension(
            IReadOnlyList<string> current,
            IReadOnlyList<string> next)
        {
            if (next.Count < current.Count)
            {
                return false;
            }

            for (int i = 0; i < current.Count; i++)
            {
                if (!string.Equals(current[i], next[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// While the active phase ID stays the same, its entry time must not change. Clearing the
        /// phase must clear the time. A new phase needs an entry time no earlier than the current
        /// snapshot's clock.
        /// </summary>
        internal static bool IsPhaseTimingProgressionValid(
            EncounterStateSnapshot current,
            EncounterStateSnapshot next)
        {
            if (string.Equals(
                    current.ActivePhaseId,
                    next.ActivePhaseId,
                    StringComparison.Ordinal))
            {
                return current.ActivePhaseEnteredServerTime ==
                       next.ActivePhaseEnteredServerTime;
            }

            if (next.ActivePhaseId == null)
            {
                return next.ActivePhaseEnteredServerTime == null;
            }

            return next.ActivePhaseEnteredServerTime.HasValue &&
                   next.ActivePhaseEnteredServerTime.Value >= current.ServerTime;
        }

        /// <summary>
        /// A hook state, once present, cannot be removed. The entry time cannot go back, a new
        /// state epoch cannot start before the previous state's end time, and the target state must
        /// be reachable in IsHookStateReachable's graph.
        /// </summary>
        internal static bool IsHookProgressionValid(
            BossHookStateSnapshot current,
            BossHookStateSnapshot next)
        {
            if (current == null)
            {
                // The first hook state may only be Unhooked or Hooked. After that, a hook state can
                // never be removed by setting it to null.
                return next == null ||
                       next.State == BossHookLifecycleState.Unhooked ||
                       next.State == BossHookLifecycleState.Hooked;
            }

            if (next == null)
            {
                return false;
            }

            if (next.StateEnteredServerTime < current.StateEnteredServerTime)
            {
                return false;
            }

            // The end-time rule applies only when the state or its entry time changed. For
            // example, if the current state ends at 20, a new state entering at 18 fails and one
            // entering at 20 passes. A plain value update within the same epoch is not limited by
            // the end time.
            if (HasHookEpochChanged(current, next) &&
                current.StateEndsServerTime.HasValue &&
                next.StateEnteredServerTime < current.StateEndsServerTime.Value)
            {
                return false;
            }

            return IsHookStateReachable(
                current.State,
                next.State);
        }

        /// <summary>
        /// An epoch is identified by the state together with its entry time. Re-entering the same
        /// state at a new time counts as a new epoch.
        /// </summary>
        private static bool HasHookEpochChanged(
            BossHookStateSnapshot current,
            BossHookStateSnapshot next)
        {
            return current.State != next.State ||
                   !current.StateEnteredServerTime.Equals(next.StateEnteredServerTime);
        }

        /// <summary>
        /// Hook state is observable and may be sampled late. Any legal source may
        /// converge to its terminal state, but backward movement is still forbidden.
        /// </summary>
        private static bool IsHookStateReachable(
            BossHookLifecycleState current,
            BossHookLifecycleState target)
        {
            // Each state is treated as a bit at its integer value. The loop grows the set of
            // reachable states, and the edges below are 0→1, 1→0 and 2, 2→3, and 3→1 and 0.
            int reachable = 1 << (int)current;
            int goal = 1 << (int)target;

            // Four passes are enough for the four states in the graph. From state 2 to state 0,
            // the set goes from {2} to {2, 3}, then to {0, 1, 2, 3}, which contains the goal. From
            // state 0 to state 2 it takes two steps, through 1.
            for (int pass = 0; pass < 4; pass++)
            {
                if ((reachable & goal) != 0)
                {
                    return true;
                }

                // The edges are applied from the set as it was at the start of the pass, so each
                // pass extends the paths by exactly one step.
                int previous = reachable;

                if ((reachable & 1) != 0)
                {
                    reachable |= 2;
                }

                if ((previous & 2) != 0)
                {
                    reachable |= 1 | 4;
                }

                if ((previous & 4) != 0)
                {
                    reachable |= 8;
                }

                if ((previous & 8) != 0)
                {
                    reachable |= 2 | 1;
                }
            }

            return (reachable & goal) != 0;
        }

        /// <summary>
        /// A new sequence may carry no ability or only an ability with that sequence. Within the
        /// same sequence, the identity, timing, geometry and target of the ability are frozen, and
        /// its state may only move forward.
        /// </summary>
        internal static bool IsAbilityProgressionValid(
            EncounterStateSnapshot current,
            EncounterStateSnapshot next,
            bool requireTelegraphForNewSequence)
        {
            if (next.Sequence > current.Sequence)
            {
                return next.ActiveAbility == null ||
                       (next.ActiveAbility.Sequence == next.Sequence &&
                        (!requireTelegraphForNewSequence ||
                         next.ActiveAbility.State ==
                             EncounterAbilityState.Telegraphing));
            }

            // An ability can disappear within the same sequence only if it had reached a terminal
            // state.
            if (next.ActiveAbility == null)
            {
                return current.ActiveAbility == null ||
                       current.ActiveAbility.IsTerminal;
            }

            if (current.ActiveAbility == null ||
                next.ActiveAbility.Sequence != current.ActiveAbility.Sequence ||
                !string.Equals(
                    next.ActiveAbility.AbilityId,
                    current.ActiveAbility.AbilityId,
                    StringComparison.Ordinal) ||
                !next.ActiveAbility.TelegraphServerTime.Equals(
                    current.ActiveAbility.TelegraphServerTime) ||
                !next.ActiveAbility.ResolveServerTime
                    .Equals(current.ActiveAbility.ResolveServerTime) ||
                !next.ActiveAbility.ResolveEndServerTime
                    .Equals(current.ActiveAbility.ResolveEndServerTime) ||
                !next.ActiveAbility.RecoveryEndServerTime
                    .Equals(current.ActiveAbility.RecoveryEndServerTime) ||
                !Equals(next.ActiveAbility.Geometry, current.ActiveAbility.Geometry) ||
                next.ActiveAbility.Origin != current.ActiveAbility.Origin ||
                next.ActiveAbility.Direction != current.ActiveAbility.Direction ||
                next.ActiveAbility.TargetPosition != current.ActiveAbility.TargetPosition ||
                !Equals(next.ActiveAbility.Target, current.ActiveAbility.Target))
            {
                return false;
            }

            // A terminal ability must keep its exact state, so Resolved and Cancelled cannot
            // replace each other.
            if (current.ActiveAbility.IsTerminal)
            {
                return next.ActiveAbility.State == current.ActiveAbility.State;
            }

            // From Telegraphing any forward state is accepted, including direct Resolved. The
            // timing rules that TrySetAbilityState applies are not checked here.
            if (current.ActiveAbility.State ==
                    EncounterAbilityState.Telegraphing)
            {
                return next.ActiveAbility.State ==
                           EncounterAbilityState.Telegraphing ||
                       next.ActiveAbility.State ==
                           EncounterAbilityState.Recovering ||
                       next.ActiveAbility.State ==
                           EncounterAbilityState.Resolved ||
                       next.ActiveAbility.State ==
                           EncounterAbilityState.Cancelled;
            }

            if (current.ActiveAbility.State ==
                EncounterAbilityState.Recovering)
            {
                return next.ActiveAbility.State ==
                           EncounterAbilityState.Recovering ||
                       next.ActiveAbility.State ==
                           EncounterAbilityState.Resolved ||
                       next.ActiveAbility.State ==
                           EncounterAbilityState.Cancelled;
            }

            // Any state not handled above may only stay the same.
            return next.ActiveAbility.State == current.ActiveAbility.State;
        }

        /// <summary>
        /// A missing vector counts as finite. Whether it must be present is decided by
        /// HasCompleteWorldGeometry.
        /// </summary>
        private static bool IsFinite(Vector3? value)
        {
            if (!value.HasValue)
            {
                return true;
            }

            Vector3 nonNull = value.Value;
            return EncounterContractValidation.IsFinite(nonNull.x) &&
                   EncounterContractValidation.IsFinite(nonNull.y) &&
                   EncounterContractValidation.IsFinite(nonNull.z);
        }

        /// <summary>
        /// World geometry is all or nothing. A geometry must come with an origin, direction and
        /// target position, and with no geometry all three vectors must be absent.
        /// </summary>
        private static bool HasCompleteWorldGeometry(
            EncounterGeometrySnapshot geometry,
            Vector3? origin,
            Vector3? direction,
            Vector3? targetPosition)
        {
            return (geometry == null && origin == null && direction == null && targetPosition == null) ||
                   (geometry != null && origin.HasValue && direction.HasValue && targetPosition.HasValue);
        }

        /// <summary>
        /// Value key for _executionClaims. The kind, sequence and operation key are all part of the
        /// identity, so the same key may be claimed again under another sequence or kind.
        /// </summary>
        private readonly struct ExecutionIdentity : IEquatable<ExecutionIdentity>
        {
            internal ExecutionIdentity(
                EncounterExecutionKind kind,
                long sequence,
                string operationKey)
            {
                Kind = kind;
                Sequence = sequence;
                OperationKey = operationKey;
            }

            internal EncounterExecutionKind Kind { get; }

            internal long Sequence { get; }

            internal string OperationKey { get; }

            /// <summary>
            /// Compares the operation key ordinally, matching the ordinal hash below, so that equal
            /// identities always hash alike.
            /// </summary>
            public bool Equals(ExecutionIdentity other)
            {
                return Kind == other.Kind &&
                       Sequence == other.Sequence &&
                       string.Equals(OperationKey, other.OperationKey, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is ExecutionIdentity identity && Equals(identity);
            }

            /// <summary>
            /// Mixes the kind and sequence with multiply-by-397 and XOR, then XORs in the ordinal
            /// hash of the key. Overflow wraps silently in the default unchecked context.
            /// </summary>
            public override int GetHashCode()
            {
                return (((int)Kind * 397) ^ Sequence.GetHashCode()) * 397 ^
                       StringComparer.Ordinal.GetHashCode(OperationKey);
            }
        }
    }
}
