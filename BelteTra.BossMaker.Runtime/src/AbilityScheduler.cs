/*
 * Schedules boss abilities deterministically against a server clock. Each slot holds one ability's
 * due time, consumed attempts, exhaustion and reactive arm flag, and each dequeue call emits at
 * most one command, either advancing the active cast through telegraph, resolve, recovery and
 * completion or starting the earliest due slot. Initialize builds the global slots and clears
 * everything else, so it must run before ActivatePhase, which keeps the globals and replaces the
 * phase slots; an active cast must be cancelled or rejected before a phase change. Probability
 * rolls are hashed from seed, phase, ability, activation count and attempt, so identical inputs
 * replay identically, and CaptureCheckpoint/TryRestoreCheckpoint persist that slot state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Immutable timeline snapshot built by ActiveCast.Command; the four times are fixed when the
    /// cast begins, so every command of one cast carries identical times and only Kind differs.
    /// </summary>
    internal sealed class AbilitySchedulerCommand
    {
        internal AbilitySchedulerCommand(AbilitySchedulerCommandKind kind, BossAbilityDefinition ability,
            int attemptOrdinal,
            double telegraphServerTime, double resolveServerTime, double resolveEndServerTime,
            double recoveryEndServerTime)
        {
            Kind = kind;
            Ability = ability ??
                      throw new ArgumentNullException(nameof(ability));
            AttemptOrdinal = attemptOrdinal;
            TelegraphServerTime = telegraphServerTime;
            ResolveServerTime = resolveServerTime;
            ResolveEndServerTime = resolveEndServerTime;
            RecoveryEndServerTime = recoveryEndServerTime;
        }

        internal AbilitySchedulerCommandKind Kind { get; }
        internal BossAbilityDefinition Ability { get; }
        internal int AttemptOrdinal { get; }
        internal double TelegraphServerTime { get; }
        internal double ResolveServerTime { get; }
        internal double ResolveEndServerTime { get; }
        internal double RecoveryEndServerTime { get; }
    }

    internal sealed class DeterministicAbilityScheduler
    {
        /// <summary>
        /// Delay before a due slot that was skipped (ineligible, condition not true, or reactive
        /// and disarmed) is looked at again; no attempt is consumed by such a skip.
        /// </summary>
        internal const double ConditionPollIntervalSeconds = 0.1;
        /// <summary>
        /// Tolerance applied to due checks and to the resolve time only, so a slot due at
        /// 10.0000005 still starts on a poll at 10.0; recovery and completion use exact
        /// comparisons.
        /// </summary>
        private const double TimeEpsilonSeconds = 0.000001;

        private readonly int _encounterSeed;
        private readonly double _minimumTelegraphLeadTime;
        private readonly List<AbilitySlot> _slots = new List<AbilitySlot>();
        private ActiveCast _active;
        /// <summary>
        /// Incremented by every ActivatePhase call and mixed into phase-slot probability samples,
        /// so re-entering the same phase draws a fresh sequence of rolls.
        /// </summary>
        private long _phaseActivationOrdinal;
        /// <summary>
        /// Empty means no phase has been entered; a restored checkpoint then requires an activation
        /// ordinal of zero.
        /// </summary>
        private string _phaseId = string.Empty;

        internal DeterministicAbilityScheduler(int encounterSeed, double minimumTelegraphLeadTime = 0)
        {
            // This value is a floor on every telegraph duration, so it must be a finite
            // nonnegative number.
            if (double.IsNaN(minimumTelegraphLeadTime) || double.IsInfinity(minimumTelegraphLeadTime) ||
                minimumTelegraphLeadTime < 0)
                throw new ArgumentOutOfRangeException(nameof(
                    minimumTelegraphLeadTime));
            _encounterSeed = encounterSeed;
            _minimumTelegraphLeadTime = minimumTelegraphLeadTime;
        }

        internal string ActivePhaseId => _phaseId;
        internal BossAbilityDefinition ActiveAbility => _active?.Slot.Definition;
        /// <summary>
        /// Returns -1 when no cast is running, matching the value recorded in checkpoints for "no
        /// cancelled cast".
        /// </summary>
        internal int ActiveAttemptOrdinal => _active?.AttemptOrdinal ?? -1;
        internal bool HasActiveCast => _active != null;

        /// <summary>
        /// Records every slot plus the active cast's identity; the active cast's timeline itself is
        /// not stored, and the restore side treats it as cancelled.
        /// </summary>
        internal AbilitySchedulerCheckpoint CaptureCheckpoint(double serverTime)
        {
            ValidateTime(serverTime);
            List<AbilitySlotCheckpoint> slots = new List<AbilitySlotCheckpoint>(_slots.Count);
            foreach (AbilitySlot slot in _slots)
            {
                double dueServerTime = slot.DueServerTime;
                bool exhausted = slot.Exhausted;
                // The active slot's AttemptsConsumed was already incremented when the cast began,
                // so AttemptOrdinal equals AttemptsConsumed - 1. With MaxRepeats 2 and attempt 2
                // active, the slot is saved as exhausted, which keeps the restore rule Exhausted
                // == (AttemptsConsumed == MaxRepeats + 1). Otherwise, capturing at 50 with
                // recovery ending at 53 and a cooldown of 4 gives a due time of 57, never earlier
                // than the capture clock.
                if (_active != null && ReferenceEquals(_active.Slot, slot))
                {
                    // An in-flight cast is captured as if it had completed;
                    // its exact timeline state is not restored.
                    exhausted = _active.AttemptOrdinal >= slot.Definition.MaxRepeats;
                    if (!exhausted)
                        dueServerTime = Math.Max(serverTime, _active.RecoveryEndServerTime) +
                                        Math.Max(0.001, slot.Definition.CooldownSeconds);
                }

                slots.Add(new AbilitySlotCheckpoint(slot.Definition.Id, slot.DefinitionOrdinal, slot.IsGlobal,
                    dueServerTime, slot.AttemptsConsumed, exhausted, slot.ReactiveArmed));
            }

            // The active ability ID and attempt become the checkpoint's cancelled-cast metadata,
            // which TryRestoreCheckpoint cross-checks against the matching slot.
            return new AbilitySchedulerCheckpoint(serverTime, _encounterSeed, _phaseId, _phaseActivationOrdinal,
                slots, _active?.Slot.Definition.Id, _active?.AttemptOrdinal ?? -1);
        }

        /// <summary>
        /// Every check runs against local copies, and any exception, including the
        /// ArgumentExceptions thrown here, becomes false plus a message. Scheduler fields are
        /// replaced only after all slots pass, so a rejected checkpoint leaves the current state
        /// untouched.
        /// </summary>
        internal bool TryRestoreCheckpoint(AbilitySchedulerCheckpoint checkpoint,
            IReadOnlyList<BossAbilityDefinition> globalDefinitions, IReadOnlyList<BossPhaseDefinition> phases,
            double serverTime, out string error)
        {
            error = string.Empty;
            try
            {
                if (checkpoint == null || globalDefinitions == null || phases == null)
                    throw new ArgumentException("Checkpoint and committed definitions are required.");
                // The restore clock may not precede the capture clock, since saved due times are
                // interpreted on the same timeline.
                if (!CheckpointCopies.IsTime(serverTime) ||
                    !CheckpointCopies.IsTime(checkpoint.CapturedServerTime) ||
                    serverTime < checkpoint.CapturedServerTime)
                    throw new ArgumentException(
                        "Checkpoint clock must be finite, nonnegative and no later than the restore clock.");
                if (checkpoint.EncounterSeed != _encounterSeed)
                    throw new ArgumentException("Checkpoint encounter seed does not match the scheduler.");
                // Hard limits: at most 4096 saved slots and an activation ordinal from 0 to 32.
                if (checkpoint.Slots.Count > 4096 || checkpoint.PhaseActivationOrdinal < 0 ||
                    checkpoint.PhaseActivationOrdinal > 32)
                    throw new ArgumentException(
                        "Checkpoint schedule or phase activation budget is invalid.");

                // Rebuilds the same filtered lists that Initialize (drops PhaseEnter) and
                // ActivatePhase (drops OnSpawn) create slots from, so saved definition ordinals
                // index these arrays directly.
                BossAbilityDefinition[] globals = globalDefinitions
                    .Where(value => value.Trigger != BossAbilityTrigger.PhaseEnter)
                    .ToArray();
                BossAbilityDefinition[] phaseAbilities;
                if (checkpoint.PhaseId.Length == 0)
                {
                    if (checkpoint.PhaseActivationOrdinal != 0)
                        throw new ArgumentException("An unentered phase must have ordinal zero.");
                    phaseAbilities = Array.Empty<BossAbilityDefinition>();
                }
                else
                {
                    if (!CheckpointCopies.IsToken(checkpoint.PhaseId, BossDefinitionValidator.MaximumPhaseIdLength) ||
                        checkpoint.PhaseActivationOrdinal == 0)
                        throw new ArgumentException("Checkpoint active phase identity is invalid.");
                    BossPhaseDefinition[] phaseMatches = phases
                        .Where(value => string.Equals(value.Id, checkpoint.PhaseId, StringComparison.Ordinal))
                        .ToArray();
                    // Exactly one committed phase may carry the saved ID; zero or several matches
                    // reject the checkpoint.
                    if (phaseMatches.Length != 1)
                        throw new ArgumentException(
                            "Checkpoint phase is missing or ambiguous in the committed definition.");
                    phaseAbilities = phaseMatches[0].Abilities
                        .Where(value => value.Trigger != BossAbilityTrigger.OnSpawn)
                        .ToArray();
                }

                List<AbilitySlot> restored = new List<AbilitySlot>(checkpoint.Slots.Count);
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                int globalOrdinal = 0, phaseOrdinal = 0;
                bool cancelledSeen = false;
                // Global and phase slots may interleave, but within each group ordinals must run
                // 0, 1, 2 in order and may stop early, so saving the first two of three globals is
                // accepted.
                foreach (AbilitySlotCheckpoint saved in checkpoint.Slots)
                {
                    BossAbilityDefinition[] source = saved.IsGlobal ? globals : phaseAbilities;
                    int expectedOrdinal = saved.IsGlobal ? globalOrdinal++ : phaseOrdinal++;
                    if (saved.DefinitionOrdinal != expectedOrdinal ||
                        saved.DefinitionOrdinal >= source.Length ||
                        !CheckpointCopies.IsToken(saved.AbilityId, BossDefinitionValidator.MaximumAbilityIdLength) ||
                        !string.Equals(source[saved.DefinitionOrdinal].Id, saved.AbilityId, StringComparison.Ordinal) ||
                        !seen.Add((saved.IsGlobal ? "global:" : "phase:") + saved.AbilityId))
                        throw new ArgumentException(
                            "Checkpoint ability slots must be unique, ordered committed-definition prefixes.");
                    BossAbilityDefinition ability = source[saved.DefinitionOrdinal];
                    // The due time must be finite, nonnegative and at most 97201 seconds past
                    // capture; attempts must lie in 0..MaxRepeats + 1; Exhausted must hold exactly
                    // when all MaxRepeats + 1 attempts are used; and only reactive
                    // OnConditionFalse abilities, the ones TryDequeueCore disarms, may be saved
                    // disarmed.
                    if (!CheckpointCopies.IsTime(saved.DueServerTime) ||
                        saved.DueServerTime > checkpoint.CapturedServerTime + 86400.0 + 10800.0 + 1.0 ||
                        ability.MaxRepeats < 0 || ability.MaxRepeats > BossDefinitionValidator.MaximumAbilityRepeats ||
                        saved.AttemptsConsumed < 0 || saved.AttemptsConsumed > ability.MaxRepeats + 1 ||
                        saved.Exhausted != (saved.AttemptsConsumed == ability.MaxRepeats + 1) ||
                        (!saved.ReactiveArmed && (ability.Trigger != BossAbilityTrigger.Reactive ||
                                                  ability.ReactiveRearmPolicy !=
                                                  BossReactiveRearmPolicy.OnConditionFalse)))
                        throw new ArgumentException(
                            "Checkpoint ability attempts, flags or due time are invalid.");
                    if (string.Equals(saved.AbilityId, checkpoint.CancelledAbilityId, StringComparison.Ordinal))
                    {
                        // The cancelled attempt must be the slot's last consumed one, and unless
                        // the slot is exhausted its due time must not precede capture, which
                        // CaptureCheckpoint guarantees by pushing it past the later of capture
                        // time and recovery end.
                        if (cancelledSeen || checkpoint.CancelledAttemptOrdinal < 0 ||
                            checkpoint.CancelledAttemptOrdinal != saved.AttemptsConsumed - 1 ||
                            (!saved.Exhausted && saved.DueServerTime < checkpoint.CapturedServerTime))
                            throw new ArgumentException(
                                "Checkpoint cancelled cast does not match its consumed schedule opportunity.");
                        cancelledSeen = true;
                    }

                    restored.Add(new AbilitySlot(ability, saved.DefinitionOrdinal, saved.IsGlobal,
                        saved.DueServerTime)
                    {
                        AttemptsConsumed = saved.AttemptsConsumed, Exhausted = saved.Exhausted,
                        ReactiveArmed = saved.ReactiveArmed
                    });
                }

                // A null cancelled ID must come with ordinal -1; a non-null ID must have matched
                // exactly one slot.
                if (checkpoint.CancelledAbilityId == null
                    ? checkpoint.CancelledAttemptOrdinal != -1
                    : !cancelledSeen)
                    throw new ArgumentException("Checkpoint cancelled ability metadata is inconsistent.");

                _slots.Clear();
                _slots.AddRange(restored);
                // No cast is resumed: the checkpoint already counted the in-flight attempt against
                // its slot.
                _active = null;
                _phaseId = checkpoint.PhaseId;
                _phaseActivationOrdinal = checkpoint.PhaseActivationOrdinal;
                return true;
            }
            catch (Exception exception)
            {
                error = "Scheduler checkpoint rejected: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds only global slots and drops any active cast, leaving the phase ID and
        /// activation ordinal unchanged. A slot's due time is serverTime plus its initial delay
        /// clamped to zero: at time 5 a delay of 3 gives 8 and a delay of -2 gives 5. Its ordinal
        /// is _slots.Count, that is, its index among the kept abilities.
        /// </summary>
        internal void Initialize(IReadOnlyList<BossAbilityDefinition> abilities, double serverTime)
        {
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            ValidateTime(serverTime);
            _active = null;
            _slots.Clear();
            for (int index = 0; index < abilities.Count; index++)
            {
                BossAbilityDefinition ability = abilities[index] ??
                                                throw new ArgumentException(
                                                    "Ability collections cannot contain null.", nameof(abilities));
                // PhaseEnter abilities never get a slot here, and OnSpawn ones never
                // get one in ActivatePhase.
                if (ability.Trigger != BossAbilityTrigger.PhaseEnter)
                    _slots.Add(new AbilitySlot(ability, _slots.Count, true,
                        serverTime + Math.Max(0, ability.InitialDelaySeconds)));
            }
        }

        /// <summary>
        /// Keeps global slots with their state and replaces all phase slots; phase ordinals restart
        /// at 0 and count only the kept (non-OnSpawn) abilities, matching the restore-side
        /// phaseAbilities array.
        /// </summary>
        internal void ActivatePhase(string phaseId, IReadOnlyList<BossAbilityDefinition> abilities, double serverTime,
            bool isInitialSpawn)
        {
            if (string.IsNullOrWhiteSpace(phaseId)) throw new ArgumentException("Phase ID is required.", nameof(phaseId));
            if (abilities == null) throw new ArgumentNullException(nameof(abilities));
            ValidateTime(serverTime);
            _phaseId = phaseId;
            _phaseActivationOrdinal++;
            if (_active != null) throw new InvalidOperationException("An active cast must be cancelled before a phase transition.");
            _slots.RemoveAll(slot => !slot.IsGlobal);
            // Global slots remain first after RemoveAll, so subtracting their count gives each new
            // phase slot its zero-based phase ordinal.
            int globalCount = _slots.Count;
            for (int index = 0; index < abilities.Count; index++)
            {
                BossAbilityDefinition ability = abilities[index] ??
                                                throw new ArgumentException(
                                                    "Ability collections cannot contain null.", nameof(abilities));
                if (ability.Trigger != BossAbilityTrigger.OnSpawn)
                    _slots.Add(new AbilitySlot(ability, _slots.Count - globalCount, false,
                        serverTime + Math.Max(0, ability.InitialDelaySeconds)));
            }
        }

        /// <summary>
        /// By default drops every slot, so nothing dequeues until Initialize or ActivatePhase runs
        /// again, and serverTime is ignored. With clearSchedules false, serverTime is validated and
        /// a cancelled global cast is rescheduled with its attempt counted; a cancelled phase
        /// cast's slot keeps its consumed attempt and its earlier due time. Returns the cancelled
        /// ability or null.
        /// </summary>
        internal BossAbilityDefinition Cancel(bool clearSchedules = true, double serverTime = 0)
        {
            if (!clearSchedules) ValidateTime(serverTime);
            ActiveCast active = _active;
            BossAbilityDefinition cancelled = active?.Slot.Definition;
            _active = null;
            if (clearSchedules)
                _slots.Clear();
            else if (active != null && active.Slot.IsGlobal)
                Reschedule(active.Slot, active.AttemptOrdinal, active.TelegraphServerTime,
                    serverTime);
            return cancelled;
        }

        /// <summary>
        /// Drops the active cast of either slot kind and reschedules its slot, so the attempt stays
        /// consumed and the cooldown counts from the later of telegraph start and now; does nothing
        /// without an active cast.
        /// </summary>
        internal void RejectActive(double serverTime)
        {
            ValidateTime(serverTime);
            ActiveCast active = _active;
            if (active == null) return;
            _active = null;
            Reschedule(active.Slot, active.AttemptOrdinal, active.TelegraphServerTime, serverTime);
        }

        /// <summary>
        /// No evaluators: every conditioned slot reads as Unavailable and keeps being repolled,
        /// while unconditioned slots run normally.
        /// </summary>
        internal bool TryDequeue(double serverTime, out AbilitySchedulerCommand command)
        {
            return TryDequeueCore(serverTime, null, null, out command);
        }

        internal bool TryDequeue(double serverTime, Func<BossConditionDefinition, bool> conditionEvaluator,
            out AbilitySchedulerCommand command)
        {
            // Maps the bool evaluator onto True/False, so Unavailable arises only when the
            // evaluator throws.
            return TryDequeueCore(
                serverTime,
                conditionEvaluator == null
                    ? null
                    : new Func<BossConditionDefinition, BossConditionEvaluationState>(condition =>
                        conditionEvaluator(condition)
                            ? BossConditionEvaluationState.True
                            : BossConditionEvaluationState.False), null, out command);
        }

        internal bool TryDequeueState(double serverTime,
            Func<BossConditionDefinition, BossConditionEvaluationState> conditionEvaluator,
            out AbilitySchedulerCommand command)
        {
            return TryDequeueCore(serverTime, conditionEvaluator, null, out command);
        }

        internal bool TryDequeueState(double serverTime,
            Func<BossConditionDefinition, BossConditionEvaluationState> conditionEvaluator,
            Func<BossAbilityDefinition, bool> abilityEligibility, out AbilitySchedulerCommand command)
        {
            return TryDequeueCore(serverTime, conditionEvaluator, abilityEligibility, out command);
        }

        /// <summary>
        /// Emits at most one command per call, so callers loop until it returns false to catch up.
        /// Order: rearm disarmed reactive slots, then advance the active cast if any, otherwise
        /// start the earliest due eligible slot.
        /// </summary>
        private bool TryDequeueCore(double serverTime,
            Func<BossConditionDefinition, BossConditionEvaluationState> conditionEvaluator,
            Func<BossAbilityDefinition, bool> abilityEligibility, out AbilitySchedulerCommand command)
        {
            ValidateTime(serverTime);
            // A disarmed reactive OnConditionFalse slot rearms only when its condition reads
            // definitely False; Unavailable or True keeps it disarmed. This pass also runs while a
            // cast is active.
            foreach (AbilitySlot armedSlot in _slots)
                if (!armedSlot.Exhausted && armedSlot.Definition.Trigger == BossAbilityTrigger.Reactive &&
                    armedSlot.Definition.ReactiveRearmPolicy == BossReactiveRearmPolicy.OnConditionFalse &&
                    !armedSlot.ReactiveArmed && armedSlot.Definition.Condition != null &&
                    EvaluateCondition(armedSlot.Definition.Condition, conditionEvaluator) ==
                    BossConditionEvaluationState.False)
                    armedSlot.ReactiveArmed = true;
            if (_active != null)
            {
                // Resolve fires within the epsilon, so a resolve time of 2.0 is emitted on a poll
                // at 1.9999995.
                if (!_active.ResolveEmitted && serverTime + TimeEpsilonSeconds >= _active.ResolveServerTime)
                {
                    _active.ResolveEmitted = true;
                    command = _active.Command(AbilitySchedulerCommandKind.Resolve);
                    return true;
                }

                // Recovery and completion wait for the exact times, as the encounter's authority
                // accepts them no earlier.
                if (_active.ResolveEmitted && !_active.RecoveryEmitted &&
                    serverTime >= _active.ResolveEndServerTime)
                {
                    _active.RecoveryEmitted = true;
                    command = _active.Command(AbilitySchedulerCommandKind.BeginRecovery);
                    return true;
                }

                // Completion frees the scheduler and reschedules the slot: telegraph at 10,
                // completion at 13, cooldown 4 gives max(17, 14) = 17.
                if (_active.RecoveryEmitted && serverTime >= _active.RecoveryEndServerTime)
                {
                    ActiveCast completed = _active;
                    _active = null;
                    Reschedule(completed.Slot, completed.AttemptOrdinal, completed.TelegraphServerTime, serverTime);
                    command = completed.Command(AbilitySchedulerCommandKind.Complete);
                    return true;
                }

                // An active cast blocks new casts until it completes, even if other slots are due.
                command = null;
                return false;
            }

            // Each skipped or failed slot is pushed beyond serverTime + epsilon or exhausted, so
            // NextDue cannot return it again in this call, and the loop examines at most
            // _slots.Count candidates.
            for (int attempts = 0; attempts < _slots.Count; attempts++)
            {
                AbilitySlot slot = NextDue(serverTime);
                if (slot == null) break;
                // An ineligible slot only waits one poll interval; its attempt count and arm flag
                // stay unchanged.
                if (!IsEligible(slot.Definition, abilityEligibility))
                {
                    slot.DueServerTime = serverTime + ConditionPollIntervalSeconds;
                    continue;
                }

                // While a condition is not known to be true, keep the slot's
                // schedule place: never consume the opportunity or draw
                // probability against an unknown condition.
                BossConditionDefinition condition = slot.Definition.Condition;
                // Because && binds tighter than ||, this skips when a present condition is not
                // True, or when a reactive slot is disarmed.
                if (condition != null &&
                    EvaluateCondition(condition, conditionEvaluator) != BossConditionEvaluationState.True ||
                    slot.Definition.Trigger == BossAbilityTrigger.Reactive && !slot.ReactiveArmed)
                {
                    slot.DueServerTime = serverTime + ConditionPollIntervalSeconds;
                    continue;
                }

                // The zero-based attempt is consumed before the probability roll, so a failed roll
                // still counts toward MaxRepeats.
                int attemptOrdinal = slot.AttemptsConsumed++;
                // Disarming happens on every consumed attempt, including failed rolls, so the
                // condition must read False again before the next try.
                if (slot.Definition.Trigger == BossAbilityTrigger.Reactive &&
                    slot.Definition.ReactiveRearmPolicy == BossReactiveRearmPolicy.OnConditionFalse)
                    slot.ReactiveArmed = false;
                // A failed roll starts a cooldown measured from the later of the slot's due time
                // and now.
                if (!PassesProbability(slot, attemptOrdinal))
                {
                    Reschedule(slot, attemptOrdinal, slot.DueServerTime, serverTime);
                    continue;
                }

                // Example: lead time 1.5, telegraph 1, resolve 0.5, recovery 2 at time 10 give
                // resolve 11.5, resolve end 12 and recovery end 14; negative durations count as
                // zero.
                double telegraph = serverTime;
                double resolve = telegraph + Math.Max(_minimumTelegraphLeadTime, Math.Max(0,
                    slot.Definition.Timeline.TelegraphDurationSeconds));
                double resolveEnd = resolve + Math.Max(0, slot.Definition.Timeline.ResolveDurationSeconds);
                double recoveryEnd = resolveEnd + Math.Max(0, slot.Definition.Timeline.RecoveryDurationSeconds);
                _active = new ActiveCast(slot, attemptOrdinal, telegraph, resolve, resolveEnd, recoveryEnd);
                command = _active.Command(AbilitySchedulerCommandKind.BeginTelegraph);
                return true;
            }

            command = null;
            return false;
        }

        /// <summary>
        /// Fields are hashed with newline separators so ("a", "bc") and ("ab", "c") hash
        /// differently. The low 24 bits are divided by 2^24, giving a value in [0, 1); for example
        /// low bits 0x800000 give 0.5.
        /// </summary>
        internal static double DeterministicProbabilitySample(int encounterSeed, string phaseId, string abilityId,
            long phaseActivationOrdinal, int attemptOrdinal)
        {
            uint hash = 2166136261;
            Add(ref hash, encounterSeed.ToString(CultureInfo.InvariantCulture));
            Add(ref hash, "\n");
            Add(ref hash, phaseId);
            Add(ref hash, "\n");
            Add(ref hash, abilityId);
            Add(ref hash, "\n");
            Add(ref hash, phaseActivationOrdinal.ToString(CultureInfo.InvariantCulture));
            Add(ref hash, "\n");
            Add(ref hash, attemptOrdinal.ToString(CultureInfo.InvariantCulture));
            return (hash & 0x00FFFFFF) / 16777216.0;
        }

        /// <summary>
        /// Picks the earliest due non-exhausted slot within the epsilon, breaking ties by ordinal
        /// ability ID and then definition ordinal, so the order of the slot list does not affect
        /// which slot runs first.
        /// </summary>
        private AbilitySlot NextDue(double serverTime)
        {
            return _slots.Where(slot => !slot.Exhausted && slot.DueServerTime <= serverTime + TimeEpsilonSeconds)
                .OrderBy(slot => slot.DueServerTime).ThenBy(slot => slot.Definition.Id, StringComparer.Ordinal)
                .ThenBy(slot => slot.DefinitionOrdinal).FirstOrDefault();
        }

        /// <summary>
        /// A probability of 1 or more always passes and 0 or less always fails, without sampling.
        /// Global slots hash a fixed phase label and ordinal 0, so their rolls do not depend on
        /// which phase is active.
        /// </summary>
        private bool PassesProbability(AbilitySlot slot, int attemptOrdinal)
        {
            BossAbilityDefinition ability = slot.Definition;
            if (ability.Probability >= 1f) return true;
            if (ability.Probability <= 0f) return false;
            return DeterministicProbabilitySample(_encounterSeed, slot.IsGlobal ? "<global>" : _phaseId, ability.Id,
                slot.IsGlobal ? 0 : _phaseActivationOrdinal,
                attemptOrdinal) < ability.Probability;
        }

        /// <summary>
        /// A missing condition or evaluator, or an evaluator that throws, yields Unavailable, which
        /// dequeueing treats as "not true" and repolls.
        /// </summary>
        private static BossConditionEvaluationState EvaluateCondition(BossConditionDefinition condition,
            Func<BossConditionDefinition, BossConditionEvaluationState> evaluator)
        {
            if (condition == null || evaluator == null) return BossConditionEvaluationState.Unavailable;
            try
            {
                return evaluator(condition);
            }
            catch
            {
                return BossConditionEvaluationState.Unavailable;
            }
        }

        /// <summary>
        /// No eligibility callback means every ability is eligible; a throwing callback makes the
        /// ability ineligible for this poll only.
        /// </summary>
        private static bool IsEligible(BossAbilityDefinition ability, Func<BossAbilityDefinition, bool> evaluator)
        {
            if (evaluator == null) return true;
            try
            {
                return evaluator(ability);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts are zero-based, so MaxRepeats 2 allows attempts 0, 1 and 2, three in all,
        /// matching the MaxRepeats + 1 budget checked on restore.
        /// </summary>
        private static void Reschedule(AbilitySlot slot, int attemptOrdinal, double previousStart,
            double currentTime)
        {
            if (attemptOrdinal >= slot.Definition.MaxRepeats)
            {
                slot.Exhausted = true;
                return;
            }

            // The next due time is one cooldown after the later of the
            // consumed activation's start and the current time.
            double cooldown = Math.Max(0.001, slot.Definition.CooldownSeconds);
            // The cooldown floor keeps the due time strictly ahead: previous start 10, now 12,
            // cooldown 0 gives 12.001.
            slot.DueServerTime = Math.Max(currentTime + cooldown, previousStart + cooldown);
        }

        /// <summary>
        /// Folds each UTF-16 character into the hash as its low byte then its high byte, each step
        /// an xor followed by a multiply.
        /// </summary>
        private static void Add(ref uint hash, string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                hash ^= (byte)c;
                hash *= 16777619;
                hash ^= (byte)(c >> 8);
                hash *= 16777619;
            }
        }

        /// <summary>
        /// Every public entry point routes its clock through here, rejecting NaN, infinities and
        /// negative times.
        /// </summary>
        private static void ValidateTime(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
        }

        /// <summary>
        /// Mutable per-ability schedule state; ReactiveArmed starts true, so a reactive ability can
        /// fire on its first due time without first seeing its condition False.
        /// </summary>
        private sealed class AbilitySlot
        {
            internal AbilitySlot(BossAbilityDefinition definition, int definitionOrdinal, bool isGlobal,
                double dueServerTime)
            {
                Definition = definition;
                DefinitionOrdinal = definitionOrdinal;
                IsGlobal = isGlobal;
                DueServerTime = dueServerTime;
            }

            internal BossAbilityDefinition Definition { get; }
            internal int DefinitionOrdinal { get; }
            internal bool IsGlobal { get; }
            internal double DueServerTime { get; set; }
            internal int AttemptsConsumed { get; set; }
            internal bool Exhausted { get; set; }
            internal bool ReactiveArmed { get; set; } = true;
        }

        /// <summary>
        /// Tracks one running cast; ResolveEmitted and RecoveryEmitted make Resolve, BeginRecovery
        /// and Complete each fire once and in that order.
        /// </summary>
        private sealed class ActiveCast
        {
            internal ActiveCast(AbilitySlot slot, int attemptOrdinal, double telegraphServerTime,
                double resolveServerTime, double resolveEndServerTime, double recoveryEndServerTime)
            {
                Slot = slot;
                AttemptOrdinal = attemptOrdinal;
                TelegraphServerTime = telegraphServerTime;
                ResolveServerTime = resolveServerTime;
                ResolveEndServerTime = resolveEndServerTime;
                RecoveryEndServerTime = recoveryEndServerTime;
            }

            internal AbilitySlot Slot { get; }
            internal int AttemptOrdinal { get; }
            internal double TelegraphServerTime { get; }
            internal double ResolveServerTime { get; }
            internal double ResolveEndServerTime { get; }
            internal double RecoveryEndServerTime { get; }
            internal bool ResolveEmitted { get; set; }
            internal bool RecoveryEmitted { get; set; }

            internal AbilitySchedulerCommand Command(AbilitySchedulerCommandKind kind)
            {
                return new AbilitySchedulerCommand(kind, Slot.Definition, AttemptOrdinal,
                    TelegraphServerTime, ResolveServerTime, ResolveEndServerTime, RecoveryEndServerTime);
            }
        }
    }
}
