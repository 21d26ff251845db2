/*
 * Holds an immutable snapshot of reactive trigger state taken at a server time. It includes the
 * active phase and when it was entered, damage totals for the encounter and the phase, per-key
 * counters of minion defeats and ability completions at both scopes, and timed sample lists for
 * damage, defeats and completions. It also holds an optional "lost through" server time for each
 * sample stream. The constructor passes every dictionary and list through CheckpointCopies, with
 * the lists limited to BossReactiveConditionRuntime.MaximumTimedSamples, and all properties are
 * get-only.
 */
namespace BelteTra.BossMaker.Runtime;
using System;
using System.Collections.Generic;

/// <summary>Reactive trigger-state checkpoint.</summary>
internal sealed class ReactiveConditionCheckpoint
{
    /// <summary>
    /// Only activePhaseId is null-checked here; the other reference arguments go straight to
    /// CheckpointCopies. The three lost-through times default to null, so callers may omit them.
    /// </summary>
    internal ReactiveConditionCheckpoint(double capturedServerTime,
        string activePhaseId, double? phaseEnteredServerTime,
        long encounterDamage, long phaseDamage,
        IReadOnlyDictionary<string, long> encounterMinionDefeats,
        IReadOnlyDictionary<string, long> phaseMinionDefeats,
        IReadOnlyDictionary<string, long> encounterAbilityCompletions,
        IReadOnlyDictionary<string, long> phaseAbilityCompletions,
        IEnumerable<ReactiveDamageSampleCheckpoint> damageSamples,
        IEnumerable<ReactiveSignalSampleCheckpoint> minionDefeatSamples,
        IEnumerable<ReactiveSignalSampleCheckpoint> abilityCompletionSamples,
        double? damageLostThroughServerTime = null,
        double? minionDefeatsLostThroughServerTime = null,
        double? abilityCompletionsLostThroughServerTime = null)
    {
        CapturedServerTime = capturedServerTime;
        ActivePhaseId = activePhaseId ?? throw new ArgumentNullException(nameof(activePhaseId));
        PhaseEnteredServerTime = phaseEnteredServerTime;
        EncounterDamage = encounterDamage; PhaseDamage = phaseDamage;
        // The four counter maps go through CheckpointCopies.Counters rather than being stored
        // directly.
        EncounterMinionDefeats = CheckpointCopies.Counters(encounterMinionDefeats);
        PhaseMinionDefeats = CheckpointCopies.Counters(phaseMinionDefeats);
        EncounterAbilityCompletions = CheckpointCopies.Counters(encounterAbilityCompletions);
        PhaseAbilityCompletions = CheckpointCopies.Counters(phaseAbilityCompletions);
        // The three sample streams share one limit,
        // BossReactiveConditionRuntime.MaximumTimedSamples.
        DamageSamples = CheckpointCopies.List(damageSamples, BossReactiveConditionRuntime.MaximumTimedSamples);
        MinionDefeatSamples = CheckpointCopies.List(minionDefeatSamples, BossReactiveConditionRuntime.MaximumTimedSamples);
        AbilityCompletionSamples = CheckpointCopies.List(abilityCompletionSamples, BossReactiveConditionRuntime.MaximumTimedSamples);
        DamageLostThroughServerTime = damageLostThroughServerTime;
        MinionDefeatsLostThroughServerTime = minionDefeatsLostThroughServerTime;
        AbilityCompletionsLostThroughServerTime = abilityCompletionsLostThroughServerTime;
    }

    internal double CapturedServerTime { get; }
    internal string ActivePhaseId { get; }
    internal double? PhaseEnteredServerTime { get; }
    internal long EncounterDamage { get; }
    internal long PhaseDamage { get; }
    internal IReadOnlyDictionary<string, long> EncounterMinionDefeats { get; }
    internal IReadOnlyDictionary<string, long> PhaseMinionDefeats { get; }
    internal IReadOnlyDictionary<string, long> EncounterAbilityCompletions { get; }
    internal IReadOnlyDictionary<string, long> PhaseAbilityCompletions { get; }
    internal IReadOnlyList<ReactiveDamageSampleCheckpoint> DamageSamples { get; }
    internal IReadOnlyList<ReactiveSignalSampleCheckpoint> MinionDefeatSamples { get; }
    internal IReadOnlyList<ReactiveSignalSampleCheckpoint> AbilityCompletionSamples { get; }
    internal double? DamageLostThroughServerTime { get; }
    internal double? MinionDefeatsLostThroughServerTime { get; }
    internal double? AbilityCompletionsLostThroughServerTime { get; }
}

/// <summary>
/// One timed damage sample: a server time paired with an integer count.
/// </summary>
internal sealed class ReactiveDamageSampleCheckpoint
{
    internal ReactiveDamageSampleCheckpoint(double serverTime, int count)
    { ServerTime = serverTime; Count = count; }
    internal double ServerTime { get; }
    internal int Count { get; }
}
/// <summary>
/// One timed signal sample, used for both minion defeats and ability completions. It pairs a server
/// time with a key, and a null key throws ArgumentNullException.
/// </summary>
internal sealed class ReactiveSignalSampleCheckpoint
{
    internal ReactiveSignalSampleCheckpoint(double serverTime, string key)
    { ServerTime = serverTime; Key = key ?? throw new ArgumentNullException(nameof(key)); }
    internal double ServerTime { get; }
    internal string Key { get; }
}
