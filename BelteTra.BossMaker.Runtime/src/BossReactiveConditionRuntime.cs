/*
 * Tracks damage, minion defeats and ability completions for a boss encounter, and evaluates
 * condition trees against them with a three-valued result: True, False or Unavailable. Each Record
 * method adds to an encounter total, to a phase total while a phase is active, and to a
 * time-stamped sample queue. Each queue is pruned to the last hour and capped in size. Evicting a
 * sample for capacity leaves a loss watermark, which makes rolling windows that reach back past it
 * report Unavailable. EvaluateState prunes to the query time, then walks the condition tree
 * recursively, mixing these counters with per-call frame data. TryRestoreCheckpoint validates
 * every total, sample and timestamp before overwriting any state captured by CaptureCheckpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossReactiveConditionRuntime
{
    /// <summary>
    /// Caps each sample queue: once a queue holds this many, the next Add evicts the oldest sample
    /// and moves the loss watermark. Restore also rejects any checkpoint sample list longer than
    /// this.
    /// </summary>
    internal const int MaximumTimedSamples = 65_536;
    /// <summary>
    /// Retention horizon of 3600 seconds. Prune and CaptureCheckpoint drop samples older than this
    /// before the current time, so a rolling window never sees older samples, whatever its length.
    /// </summary>
    private const double MaximumRollingWindowSeconds = 60.0 * 60.0;
    /// <summary>
    /// One queue per signal kind, kept in server-time order; the lambda tells the buffer which
    /// timestamp to prune and evict by.
    /// </summary>
    private readonly TimedSampleBuffer<TimedCount> _damageSamples = new(value => value.ServerTime);
    private readonly TimedSampleBuffer<TimedSignal> _minionDefeatSamples = new(value => value.ServerTime);
    private readonly TimedSampleBuffer<TimedSignal> _abilityCompletionSamples = new(value => value.ServerTime);

    /// <summary>
    /// Per-key counts, compared ordinally, so IDs that differ only by case are separate keys.
    /// Restore requires each phase count to be at most the encounter count for the same key.
    /// </summary>
    private readonly Dictionary<string, long> _encounterMinionDefeats = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _phaseMinionDefeats = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _encounterAbilityCompletions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _phaseAbilityCompletions = new(StringComparer.Ordinal);

    /// <summary>
    /// Kept between 0 and 1,000,000 by SaturatingAdd; phase damage only grows while a phase is
    /// active.
    /// </summary>
    private long _encounterDamage;
    private long _phaseDamage;
    /// <summary>
    /// Phase state is a pair: an empty ID with a null time means no active phase. Record methods
    /// test the time, not the ID, to decide whether phase counters grow.
    /// </summary>
    private string _activePhaseId = string.Empty;
    private double? _phaseEnteredServerTime;

    /// <summary>
    /// Builds a snapshot at serverTime without changing state. Samples and watermarks older than
    /// one hour are left out with the same 1e-6 tolerance as Prune, so the snapshot matches what
    /// pruning at that time would keep.
    /// </summary>
    internal ReactiveConditionCheckpoint CaptureCheckpoint(double serverTime)
    {
        RequireTime(serverTime);
        // For example, serverTime 5000 gives a cutoff of 1400, and a sample at 1399.9999995 is
        // kept because the tolerance lifts it to the cutoff.
        double cutoff = serverTime - MaximumRollingWindowSeconds;
        return new ReactiveConditionCheckpoint(
            serverTime,
            _activePhaseId,
            _phaseEnteredServerTime,
            _encounterDamage,
            _phaseDamage,
            _encounterMinionDefeats,
            _phaseMinionDefeats,
            _encounterAbilityCompletions,
            _phaseAbilityCompletions,
            _damageSamples.Values.Where(value => value.ServerTime + 0.000001 >= cutoff)
                .Select(value => new ReactiveDamageSampleCheckpoint(value.ServerTime, value.Count)),
            _minionDefeatSamples.Values.Where(value => value.ServerTime + 0.000001 >= cutoff)
                .Select(value => new ReactiveSignalSampleCheckpoint(value.ServerTime, value.Key)),
            _abilityCompletionSamples.Values.Where(value => value.ServerTime + 0.000001 >= cutoff)
                .Select(value => new ReactiveSignalSampleCheckpoint(value.ServerTime, value.Key)),
            KeepLossWatermark(_damageSamples.LostThroughServerTime, cutoff),
            KeepLossWatermark(_minionDefeatSamples.LostThroughServerTime, cutoff),
            KeepLossWatermark(_abilityCompletionSamples.LostThroughServerTime, cutoff));
    }

    /// <summary>
    /// Every check and the conversion to local arrays run before the first field write, so a
    /// rejected checkpoint leaves current state as it was. Any exception becomes false, with its
    /// message in error. serverTime is the restore clock and may be later than the capture time.
    /// </summary>
    internal bool TryRestoreCheckpoint(
        ReactiveConditionCheckpoint checkpoint,
        double serverTime,
        out string error)
    {
        error = string.Empty;
        try
        {
            if (checkpoint is null)
                throw new ArgumentException("Checkpoint is required.");
            // The restore clock must be at or after the capture clock, so no sample, all of which
            // are at or before capture, lies in the future.
            if (!CheckpointCopies.IsTime(serverTime) ||
                !CheckpointCopies.IsTime(checkpoint.CapturedServerTime) ||
                serverTime < checkpoint.CapturedServerTime)
                throw new ArgumentException("Checkpoint clock must be finite, nonnegative and no later than the restore clock.");
            // With no phase ID, an entered time is forbidden; with an ID, the ID must pass IsToken
            // with a limit of 128 and an entered time must be present.
            if (checkpoint.ActivePhaseId.Length == 0
                ? checkpoint.PhaseEnteredServerTime.HasValue
                : !CheckpointCopies.IsToken(checkpoint.ActivePhaseId, 128) ||
                  !checkpoint.PhaseEnteredServerTime.HasValue)
                throw new ArgumentException("Checkpoint active phase identity and timestamp disagree.");
            if (checkpoint.PhaseEnteredServerTime is double enteredTime &&
                (!CheckpointCopies.IsTime(enteredTime) || enteredTime > checkpoint.CapturedServerTime))
                throw new ArgumentException("Checkpoint phase timestamp is invalid.");
            RequireCounter(checkpoint.EncounterDamage);
            RequireCounter(checkpoint.PhaseDamage);
            // Phase damage is part of encounter damage, so it cannot be the larger of the two.
            if (checkpoint.PhaseDamage > checkpoint.EncounterDamage)
                throw new ArgumentException("Phase damage exceeds encounter damage.");
            ValidateCounters(checkpoint.EncounterMinionDefeats, checkpoint.PhaseMinionDefeats);
            ValidateCounters(checkpoint.EncounterAbilityCompletions,
                checkpoint.PhaseAbilityCompletions);
            // Without an active phase, phase-local metrics must be zero or empty, matching what
            // ExitPhase leaves.
            if (checkpoint.PhaseEnteredServerTime is null &&
                (checkpoint.PhaseDamage != 0 ||
                    checkpoint.PhaseMinionDefeats.Count != 0 ||
                    checkpoint.PhaseAbilityCompletions.Count != 0))
                throw new ArgumentException("Inactive phase cannot retain phase-local metrics.");
            // Each sample list must be chronological and lie between its watermark and the capture
            // time, because the queue's Prune only inspects the head.
            ValidateSampleTimes(checkpoint.DamageSamples.Select(value => value.ServerTime),
                checkpoint.DamageLostThroughServerTime,
                checkpoint.CapturedServerTime);
            ValidateSampleTimes(checkpoint.MinionDefeatSamples.Select(value => value.ServerTime),
                checkpoint.MinionDefeatsLostThroughServerTime,
                checkpoint.CapturedServerTime);
            ValidateSampleTimes(checkpoint.AbilityCompletionSamples.Select(value => value.ServerTime),
                checkpoint.AbilityCompletionsLostThroughServerTime,
                checkpoint.CapturedServerTime);
            // The sum saturates, so it tops out at 1,000,000, the same ceiling as the encounter
            // total it is checked against.
            long sampleDamage = 0;
            foreach (ReactiveDamageSampleCheckpoint sample in checkpoint.DamageSamples)
            {
                // RecordDamage never queues nonpositive amounts, so a checkpoint holding one is
                // refused.
                if (sample.Count <= 0)
                    throw new ArgumentException("Damage samples must contain a positive amount.");
                sampleDamage = SaturatingAdd(sampleDamage, sample.Count);
            }
            if (sampleDamage > checkpoint.EncounterDamage)
                throw new ArgumentException("Recorded damage samples exceed the encounter total.");
            // Every recorded signal adds one sample and one count, so per key the retained samples
            // cannot outnumber the encounter count.
            ValidateSignalSamples(checkpoint.MinionDefeatSamples,
                checkpoint.EncounterMinionDefeats);
            ValidateSignalSamples(checkpoint.AbilityCompletionSamples,
                checkpoint.EncounterAbilityCompletions);
            TimedCount[] restoredDamageSamples = checkpoint.DamageSamples
                .Select(value => new TimedCount(value.ServerTime, value.Count))
                .ToArray();
            TimedSignal[] restoredMinionSamples = checkpoint.MinionDefeatSamples
                .Select(value => new TimedSignal(value.ServerTime, value.Key))
                .ToArray();
            TimedSignal[] restoredAbilitySamples = checkpoint.AbilityCompletionSamples
                .Select(value => new TimedSignal(value.ServerTime, value.Key))
                .ToArray();
            _encounterDamage = checkpoint.EncounterDamage;
            _phaseDamage = checkpoint.PhaseDamage;
            _activePhaseId = checkpoint.ActivePhaseId;
            _phaseEnteredServerTime = checkpoint.PhaseEnteredServerTime;
            ReplaceCounters(_encounterMinionDefeats, checkpoint.EncounterMinionDefeats);
            ReplaceCounters(_phaseMinionDefeats, checkpoint.PhaseMinionDefeats);
            ReplaceCounters(_encounterAbilityCompletions, checkpoint.EncounterAbilityCompletions);
            ReplaceCounters(_phaseAbilityCompletions, checkpoint.PhaseAbilityCompletions);
            // Replace also installs the watermark, so restored windows reaching back past a lost
            // stretch stay Unavailable.
            _damageSamples.Replace(restoredDamageSamples, checkpoint.DamageLostThroughServerTime);
            _minionDefeatSamples.Replace(restoredMinionSamples, checkpoint.MinionDefeatsLostThroughServerTime);
            _abilityCompletionSamples.Replace(restoredAbilitySamples, checkpoint.AbilityCompletionsLostThroughServerTime);
            // Trims relative to the restore clock: captured at 1000 and restored at 5000, samples
            // before 1400 are discarded and a watermark older than 1400 is cleared.
            Prune(serverTime);
            return true;
        }
        catch (Exception exception)
        {
            error = "Reactive condition checkpoint rejected: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// An older watermark would already be cleared by pruning at that time, so it is returned as
    /// null.
    /// </summary>
    private static double? KeepLossWatermark(double? value, double cutoff) =>
        value is double time && time + 0.000001 >= cutoff ? value : null;

    /// <summary>
    /// The bounds match SaturatingAdd's ceiling, so any counter this class can produce passes and
    /// nothing larger is accepted.
    /// </summary>
    private static void RequireCounter(long value)
    {
        if (value is < 0 or > 1_000_000)
            throw new ArgumentException("Checkpoint counter is outside its bounded range.");
    }

    /// <summary>
    /// Checks every key and value in both dictionaries, then requires each phase key to exist in
    /// the encounter dictionary with a total at least as large. For example, with encounter {a:3},
    /// a phase of {a:4} or {b:1} is refused.
    /// </summary>
    private static void ValidateCounters(
        IReadOnlyDictionary<string, long> encounter,
        IReadOnlyDictionary<string, long> phase)
    {
        foreach (IReadOnlyDictionary<string, long> values in new[] { encounter, phase })
            foreach (KeyValuePair<string, long> item in values)
            {
                if (!CheckpointCopies.IsToken(item.Key, 128))
                    throw new ArgumentException("Checkpoint counter identity is invalid.");
                RequireCounter(item.Value);
            }

        foreach (KeyValuePair<string, long> item in phase)
            if (!encounter.TryGetValue(item.Key, out long total) || item.Value > total)
                throw new ArgumentException("Phase signal total exceeds its encounter total.");
    }

    /// <summary>
    /// previous starts at the watermark, or 0 when there is none, so no sample may predate the
    /// watermark. Equal consecutive times are allowed; decreasing ones are not. For example, with
    /// watermark 10 and capture 20, the times 10, 12, 12, 15 pass, while 9 or 21 fails.
    /// </summary>
    private static void ValidateSampleTimes(
        IEnumerable<double> times,
        double? lossWatermark,
        double capturedTime)
    {
        double previous = lossWatermark ?? 0;
        if (!CheckpointCopies.IsTime(previous) || previous > capturedTime)
            throw new ArgumentException("Checkpoint sample loss watermark is invalid.");
        int count = 0;
        foreach (double time in times)
        {
            // The count is checked first, so an oversized list is refused at entry 65,537 without
            // reading further.
            if (++count > MaximumTimedSamples ||
                !CheckpointCopies.IsTime(time) ||
                time < previous ||
                time > capturedTime)
                throw new ArgumentException("Checkpoint sample timestamps must be bounded and chronological.");
            previous = time;
        }
    }

    /// <summary>
    /// Tallies samples per key, then compares each tally with the encounter count; a sample key
    /// that is missing from the encounter dictionary is refused.
    /// </summary>
    private static void ValidateSignalSamples(
        IReadOnlyList<ReactiveSignalSampleCheckpoint> samples,
        IReadOnlyDictionary<string, long> encounter)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (ReactiveSignalSampleCheckpoint sample in samples)
        {
            if (!CheckpointCopies.IsToken(sample.Key, 128))
                throw new ArgumentException("Checkpoint sample identity is invalid.");
            Increment(counts, sample.Key);
        }
        foreach (KeyValuePair<string, long> item in counts)
            if (!encounter.TryGetValue(item.Key, out long total) || item.Value > total)
                throw new ArgumentException("Checkpoint signal samples exceed their encounter total.");
    }

    /// <summary>
    /// Clearing and re-adding fills the existing dictionary, which keeps its ordinal comparer.
    /// </summary>
    private static void ReplaceCounters(
        IDictionary<string, long> target,
        IReadOnlyDictionary<string, long> source)
    {
        target.Clear();
        foreach (KeyValuePair<string, long> item in source)
            target.Add(item.Key, item.Value);
    }

    /// <summary>
    /// Starts a fresh phase. Counts from any earlier phase are discarded, even when the same ID is
    /// entered again, and the entry time becomes the base for time-in-phase conditions. A blank ID
    /// throws before anything changes.
    /// </summary>
    internal void EnterPhase(string phaseId, double serverTime)
    {
        if (string.IsNullOrWhiteSpace(phaseId))
            throw new ArgumentException("Phase ID is required.", nameof(phaseId));
        RequireTime(serverTime);
        _activePhaseId = phaseId;
        _phaseEnteredServerTime = serverTime;
        _phaseDamage = 0;
        _phaseMinionDefeats.Clear();
        _phaseAbilityCompletions.Clear();
    }

    /// <summary>
    /// After this, phase-scoped damage reads 0 and time-in-phase conditions are Unavailable.
    /// </summary>
    internal void ExitPhase()
    {
        _activePhaseId = string.Empty;
        _phaseEnteredServerTime = null;
        _phaseDamage = 0;
        _phaseMinionDefeats.Clear();
        _phaseAbilityCompletions.Clear();
    }

    internal void RecordDamage(int amount, double serverTime)
    {
        // Nonpositive amounts return before the time check, so an invalid clock is ignored here
        // rather than thrown.
        if (amount <= 0)
            return;
        RequireTime(serverTime);
        _encounterDamage = SaturatingAdd(_encounterDamage, amount);
        if (_phaseEnteredServerTime.HasValue)
            _phaseDamage = SaturatingAdd(_phaseDamage, amount);
        // The sample is queued before pruning. At capacity, Add evicts the oldest sample and
        // raises the watermark; if the resulting watermark is older than the cutoff, the Prune
        // below clears it again.
        _damageSamples.Add(new TimedCount(serverTime, amount));
        Prune(serverTime);
    }

    /// <summary>
    /// Counts one defeat in the encounter, in the phase when one is active, and as a timed sample;
    /// the group ID is stored as given.
    /// </summary>
    internal void RecordMinionDefeated(string groupId, double serverTime)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            throw new ArgumentException("Group ID is required.", nameof(groupId));
        RequireTime(serverTime);
        Increment(_encounterMinionDefeats, groupId);
        if (_phaseEnteredServerTime.HasValue)
            Increment(_phaseMinionDefeats, groupId);
        _minionDefeatSamples.Add(new TimedSignal(serverTime, groupId));
        Prune(serverTime);
    }

    /// <summary>
    /// Follows the same pattern as RecordMinionDefeated, for ability IDs.
    /// </summary>
    internal void RecordAbilityCompleted(string abilityId, double serverTime)
    {
        if (string.IsNullOrWhiteSpace(abilityId))
            throw new ArgumentException("Ability ID is required.", nameof(abilityId));
        RequireTime(serverTime);
        Increment(_encounterAbilityCompletions, abilityId);
        if (_phaseEnteredServerTime.HasValue)
            Increment(_phaseAbilityCompletions, abilityId);
        _abilityCompletionSamples.Add(new TimedSignal(serverTime, abilityId));
        Prune(serverTime);
    }

    /// <summary>
    /// Only True passes, so Unavailable acts like False here. A null condition passes.
    /// </summary>
    internal bool Evaluate(BossConditionDefinition condition, BossReactiveConditionFrame frame, double serverTime)
    {
        if (condition is null)
            return true;
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));
        RequireTime(serverTime);
        return EvaluateState(condition, frame, serverTime) == BossConditionEvaluationState.True;
    }

    /// <summary>
    /// Pruning to serverTime first drops expired samples and stale watermarks, so rolling windows
    /// reflect the current time.
    /// </summary>
    internal BossConditionEvaluationState EvaluateState(
        BossConditionDefinition condition,
        BossReactiveConditionFrame frame,
        double serverTime)
    {
        if (condition is null)
            return BossConditionEvaluationState.True;
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));
        RequireTime(serverTime);
        Prune(serverTime);
        return EvaluateCore(condition, frame, serverTime, 0);
    }

    /// <summary>
    /// Decides whether satisfying the condition needs the hook in requiredState. An All needs it if
    /// any child does. An Any needs it only if every child does, since one child without the
    /// requirement could satisfy it. For example, Any(Hooked(Unhooked), Health) gives false, while
    /// All of the same children gives true.
    /// </summary>
    internal static bool RequiresHookState(
        BossConditionDefinition condition,
        BossHookLifecycleState requiredState,
        int depth = 0)
    {
        if (condition is null || depth > BossDefinitionValidator.MaximumConditionNestingDepth)
            return false;
        switch (condition)
        {
            case BossHookedConditionDefinition hooked:
                // A hooked condition with no required state never matches, since null equals no
                // state value.
                return hooked.RequiredState == requiredState;
            case BossAllConditionDefinition all:
                {
                    if (all.Conditions is null || all.Conditions.Count == 0)
                        return false;
                    for (int index = 0; index < all.Conditions.Count; index++)
                        if (RequiresHookState(all.Conditions[index], requiredState, depth + 1))
                            return true;
                    return false;
                }
            case BossAnyConditionDefinition any:
                {
                    if (any.Conditions is null || any.Conditions.Count == 0)
                        return false;
                    for (int index = 0; index < any.Conditions.Count; index++)
                        if (!RequiresHookState(any.Conditions[index], requiredState, depth + 1))
                            return false;
                    return true;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// Unavailable means the data needed is missing; it propagates through All, Any and Not instead
    /// of being read as False. Nesting deeper than the validator's maximum yields Unavailable,
    /// which bounds the recursion.
    /// </summary>
    private BossConditionEvaluationState EvaluateCore(BossConditionDefinition condition, BossReactiveConditionFrame frame, double serverTime, int depth)
    {
        if (condition is null || depth > BossDefinitionValidator.MaximumConditionNestingDepth)
            return BossConditionEvaluationState.Unavailable;
        switch (condition)
        {
            case BossHealthConditionDefinition health:
                return FromBoolean(Compare(frame.HealthFraction, health.HealthFraction, health.Comparison));
            case BossDamageTakenConditionDefinition damage:
                // Unavailable when the rolling window reaches a lost stretch or the scope is
                // unknown.
                return TryCountDamage(damage.Scope, damage.WindowSeconds, serverTime, out long take)
                    ? FromBoolean(Compare(take, damage.Damage, damage.Comparison))
                    : BossConditionEvaluationState.Unavailable;
            case BossPlayerDistanceConditionDefinition distance:
                // Passes when at least RequiredPlayerCount distances satisfy the comparison, so a
                // required count of 0 passes even with no players. For example, distances 5, 12
                // and 20 with LessThan 15 and a required count of 2 give 2 matches and True.
                int matches = 0;
                for (int index = 0; index < frame.PlayerDistances.Count; index++)
                    if (Compare(frame.PlayerDistances[index], distance.Distance, distance.Comparison))
                        matches++;
                return FromBoolean(matches >= distance.RequiredPlayerCount);
            case BossMinionCountConditionDefinition minions:
                return FromBoolean(Compare(CountLiveMinions(frame.LiveMinionsByGroup, minions.GroupId), minions.Count, minions.Comparison));
            case BossMinionDefeatedConditionDefinition defeated:
                // A null GroupId counts defeats across all groups.
                return TryCountSignals(defeated.Scope, defeated.WindowSeconds, defeated.GroupId, _encounterMinionDefeats, _phaseMinionDefeats, _minionDefeatSamples, serverTime, out long defeatedCount)
                    ? FromBoolean(Compare(defeatedCount, defeated.Count, defeated.Comparison))
                    : BossConditionEvaluationState.Unavailable;
            case BossAbilityCompletedConditionDefinition ability:
                return TryCountSignals(ability.Scope, ability.WindowSeconds, ability.AbilityId, _encounterAbilityCompletions, _phaseAbilityCompletions, _abilityCompletionSamples, serverTime, out long completed)
                    ? FromBoolean(Compare(completed, ability.Count, ability.Comparison))
                    : BossConditionEvaluationState.Unavailable;
            case BossTimeInPhaseConditionDefinition timeInPhase:
                // For example, a phase entered at 100 and a query at 112.5 give 12.5 seconds,
                // which is compared with Seconds.
                return _phaseEnteredServerTime is { } entered ? FromBoolean(Compare(serverTime - entered, timeInPhase.Seconds, timeInPhase.Comparison)) : BossConditionEvaluationState.Unavailable;
            case BossHookedConditionDefinition hooked:
                // Missing hook data in the frame is Unavailable, not False.
                if (frame.HookState is null)
                    return BossConditionEvaluationState.Unavailable;
                if (hooked.RequiredState is { } requiredState)
                {
                    if (frame.HookState.State != requiredState)
                        return BossConditionEvaluationState.False;
                    // A required Unhooked state passes immediately, without checking the
                    // continuous-hook duration.
                    if (requiredState == BossHookLifecycleState.Unhooked)
                        return BossConditionEvaluationState.True;
                }
                else if (!frame.HookState.IsHooked)
                    return BossConditionEvaluationState.False;
                // A nonpositive minimum passes at once. Otherwise a missing hook start gives
                // False, not Unavailable. For example, hooked since 40 and queried at 45 with a
                // minimum of 5: 5 >= 5, so it passes.
                return hooked.MinimumContinuousSeconds <= 0
                    ? BossConditionEvaluationState.True
                    : FromBoolean(frame.ContinuouslyHookedSinceServerTime is { } since &&
                        serverTime - since >= hooked.MinimumContinuousSeconds);
            case BossAllConditionDefinition all:
                // An empty All is Unavailable rather than vacuously True.
                if (all.Conditions is null || all.Conditions.Count == 0)
                    return BossConditionEvaluationState.Unavailable;
                bool unknown = false;
                // Any False child decides at once, even after an Unavailable one; otherwise one
                // Unavailable child makes the whole All Unavailable. For example, [True,
                // Unavailable, False] gives False, and [True, Unavailable] gives Unavailable.
                for (int index = 0; index < all.Conditions.Count; index++)
                {
                    BossConditionEvaluationState state = EvaluateCore(
                        all.Conditions[index], frame, serverTime, depth + 1);
                    if (state == BossConditionEvaluationState.False)
                        return state;
                    if (state == BossConditionEvaluationState.Unavailable)
                        unknown = true;
                }
                return unknown ? BossConditionEvaluationState.Unavailable : BossConditionEvaluationState.True;
            case BossAnyConditionDefinition any:
                if (any.Conditions is null || any.Conditions.Count == 0)
                    return BossConditionEvaluationState.Unavailable;
                bool unavailable = false;
                // Mirrors All: any True child decides at once, and otherwise Unavailable wins over
                // False. For example, [False, Unavailable] gives Unavailable, and [Unavailable,
                // True] gives True.
                for (int index = 0; index < any.Conditions.Count; index++)
                {
                    BossConditionEvaluationState state = EvaluateCore(
                        any.Conditions[index], frame, serverTime, depth + 1);
                    if (state == BossConditionEvaluationState.True)
                        return state;
                    if (state == BossConditionEvaluationState.Unavailable)
                        unavailable = true;
                }
                return unavailable ? BossConditionEvaluationState.Unavailable : BossConditionEvaluationState.False;
            case BossNotConditionDefinition not:
                if (not.Condition is null)
                    return BossConditionEvaluationState.Unavailable;
                BossConditionEvaluationState inner = EvaluateCore(
                    not.Condition, frame, serverTime, depth + 1);
                // Unavailable is kept, so Not over missing data never becomes True.
                return inner switch
                {
                    BossConditionEvaluationState.True => BossConditionEvaluationState.False,
                    BossConditionEvaluationState.Unavailable => inner,
                    _ => BossConditionEvaluationState.True
                };
            default:
                return BossConditionEvaluationState.Unavailable;
        }
    }

    private static BossConditionEvaluationState FromBoolean(bool value) =>
        value ? BossConditionEvaluationState.True : BossConditionEvaluationState.False;

    /// <summary>
    /// Encounter and ActivePhase read running totals and always succeed. RollingWindow sums samples
    /// and fails when the window is incomplete, and other scopes fail. A false return becomes
    /// Unavailable in EvaluateCore.
    /// </summary>
    private bool TryCountDamage(
        BossConditionScope scope,
        float windowSeconds,
        double serverTime,
        out long result)
    {
        result = 0;
        switch (scope)
        {
            case BossConditionScope.Encounter:
                result = _encounterDamage;
                return true;
            case BossConditionScope.ActivePhase:
                // With no active phase this reads 0, whatever _phaseDamage holds.
                result = _phaseEnteredServerTime is null ? 0 : _phaseDamage;
                return true;
            case BossConditionScope.RollingWindow:
                // Negative windows count as 0, so only samples at serverTime, within tolerance,
                // are summed. For example, now 500 and a window of 30 give a start of 470; a
                // sample at 469.9999995 counts, but one at 469.99 does not.
                double start = serverTime - Math.Max(0, windowSeconds);
                // If capacity evictions removed samples at or after start, the sum would be too
                // low, so the count is refused.
                if (!_damageSamples.IsWindowComplete(start))
                    return false;
                foreach (TimedCount sample in _damageSamples.Values)
                    if (sample.ServerTime + 0.000001 >= start)
                        result = SaturatingAdd(result, sample.Count);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Per key: a null key counts every key, otherwise only exact ordinal matches. ActivePhase
    /// needs no phase check, because ExitPhase empties the phase dictionaries.
    /// </summary>
    private static bool TryCountSignals(
        BossConditionScope scope,
        float windowSeconds,
        string key,
        IReadOnlyDictionary<string, long> encounter,
        IReadOnlyDictionary<string, long> phase,
        TimedSampleBuffer<TimedSignal> samples,
        double serverTime,
        out long result)
    {
        result = 0;
        switch (scope)
        {
            case BossConditionScope.Encounter:
                result = CountDictionary(encounter, key);
                return true;
            case BossConditionScope.ActivePhase:
                result = CountDictionary(phase, key);
                return true;
            case BossConditionScope.RollingWindow:
                double start = serverTime - Math.Max(0, windowSeconds);
                if (!samples.IsWindowComplete(start))
                    return false;
                foreach (TimedSignal sample in samples.Values)
                    if (sample.ServerTime + 0.000001 >= start &&
                        (key is null || string.Equals(sample.Key, key, StringComparison.Ordinal)))
                        result = SaturatingAdd(result, 1);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A missing key reads 0; a null key sums every value with saturation.
    /// </summary>
    private static long CountDictionary(IReadOnlyDictionary<string, long> source, string key)
    {
        if (key is not null)
            return source.TryGetValue(key, out long exact) ? exact : 0;
        long total = 0;
        foreach (long value in source.Values)
            total = SaturatingAdd(total, value);
        return total;
    }

    /// <summary>
    /// With a group ID, the stored count is returned unchanged and a missing group reads 0. Without
    /// one, negative entries count as 0 and the sum saturates at 1,000,000.
    /// </summary>
    private static long CountLiveMinions(
        IReadOnlyDictionary<string, int> source,
        string groupId)
    {
        if (groupId is not null)
            return source.TryGetValue(groupId, out int exact) ? exact : 0;
        long total = 0;
        foreach (int value in source.Values)
            total = SaturatingAdd(total, Math.Max(0, value));
        return total;
    }

    /// <summary>
    /// All three buffers share one cutoff, serverTime minus one hour, which also clears watermarks
    /// that have fallen behind it.
    /// </summary>
    private void Prune(double serverTime)
    {
        double cutoff = serverTime - MaximumRollingWindowSeconds;
        _damageSamples.Prune(cutoff);
        _minionDefeatSamples.Prune(cutoff);
        _abilityCompletionSamples.Prune(cutoff);
    }

    /// <summary>
    /// A missing key starts at 0, the default TryGetValue leaves; the result saturates at
    /// 1,000,000.
    /// </summary>
    private static void Increment(IDictionary<string, long> values, string key)
    {
        values.TryGetValue(key, out long current);
        values[key] = SaturatingAdd(current, 1);
    }

    /// <summary>
    /// The comparison never forms a sum above the ceiling, so long cannot overflow. For example,
    /// 999,990 + 5 gives 999,995, but 999,990 + 50 gives 1,000,000 instead of 1,000,040.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        if (right <= 0)
            return left;
        const long ceiling = 1_000_000;
        return left < ceiling && right < ceiling - left ? left + right : ceiling;
    }

    /// <summary>
    /// Exact comparison for whole counts; an unknown operator yields false.
    /// </summary>
    private static bool Compare(long left, long right, BossNumericComparison comparison) =>
        comparison switch
        {
            BossNumericComparison.LessThan => left < right,
            BossNumericComparison.LessThanOrEqual => left <= right,
            BossNumericComparison.Equal => left == right,
            BossNumericComparison.GreaterThanOrEqual => left >= right,
            BossNumericComparison.GreaterThan => left > right,
            BossNumericComparison.NotEqual => left != right,
            _ => false
        };

    /// <summary>
    /// Values within 0.0001 of each other count as equal for every operator. For example, 0.49995
    /// against 0.5 is Equal, so LessThan fails and LessThanOrEqual passes.
    /// </summary>
    private static bool Compare(double left, double right, BossNumericComparison comparison)
    {
        bool equal = Math.Abs(left - right) <= 0.0001;
        return comparison switch
        {
            BossNumericComparison.LessThan => left < right && !equal,
            BossNumericComparison.LessThanOrEqual => left < right || equal,
            BossNumericComparison.Equal => equal,
            BossNumericComparison.GreaterThanOrEqual => left > right || equal,
            BossNumericComparison.GreaterThan => left > right && !equal,
            BossNumericComparison.NotEqual => !equal,
            _ => false
        };
    }

    /// <summary>
    /// Zero is allowed; NaN, infinities and negative values throw.
    /// </summary>
    private static void RequireTime(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            throw new ArgumentOutOfRangeException(nameof(value));
    }

    private readonly struct TimedCount
    {
        internal TimedCount(double serverTime, int count)
        {
            ServerTime = serverTime;
            Count = count;
        }

        internal double ServerTime { get; }
        internal int Count { get; }
    }

    private readonly struct TimedSignal
    {
        internal TimedSignal(double serverTime, string key)
        {
            ServerTime = serverTime;
            Key = key;
        }

        internal double ServerTime { get; }
        internal string Key { get; }
    }

    /// <summary>
    /// A time-ordered queue with a loss watermark: the latest time of any sample evicted for
    /// capacity. While the watermark is set, windows starting at or before it are incomplete
    /// because samples from that stretch are gone.
    /// </summary>
    private sealed class TimedSampleBuffer<T>
    {
        private readonly Func<T, double> _getTime;
        private readonly Queue<T> _values = new();
        private double? _lostThroughServerTime;

        internal TimedSampleBuffer(Func<T, double> getTime)
        {
            _getTime = getTime ?? throw new ArgumentNullException(nameof(getTime));
        }

        internal IEnumerable<T> Values => _values;
        internal double? LostThroughServerTime => _lostThroughServerTime;

        /// <summary>
        /// Takes values in the given order, so they must be chronological, because Prune only
        /// inspects the head.
        /// </summary>
        internal void Replace(IEnumerable<T> values, double? lostThroughServerTime)
        {
            _values.Clear();
            foreach (T value in values)
                _values.Enqueue(value);
            _lostThroughServerTime = lostThroughServerTime;
        }

        internal void Add(T value)
        {
            if (_values.Count >= MaximumTimedSamples)
            {
                double expiredTime = _getTime(_values.Dequeue());
                // Max keeps the watermark from moving back: with a watermark of 30, evicting a
                // sample stamped 25 leaves it at 30.
                _lostThroughServerTime = _lostThroughServerTime is double previous
                    ? Math.Max(previous, expiredTime)
                    : expiredTime;
            }
            _values.Enqueue(value);
        }

        /// <summary>
        /// Stops at the first sample within tolerance of the cutoff. The watermark is dropped once
        /// it, too, is older than the cutoff, because pruning has removed every sample a window
        /// reaching that far back could count.
        /// </summary>
        internal void Prune(double cutoff)
        {
            while (_values.Count > 0 && _getTime(_values.Peek()) + 0.000001 < cutoff)
                _values.Dequeue();
            if (_lostThroughServerTime is double lostUntil && lostUntil + 0.000001 < cutoff)
                _lostThroughServerTime = null;
        }

        /// <summary>
        /// For example, with a watermark of 100, a start of 100 is incomplete and a start of 100.5
        /// is complete.
        /// </summary>
        internal bool IsWindowComplete(double start) =>
            _lostThroughServerTime is not double lostUntil || start > lostUntil + 0.000001;
    }
}
