/*
 * Converts a living boss checkpoint to a JSON-style save object and back, and builds time-shifted
 * copies of it. The checkpoint holds health, pose, encounter state, ability scheduler, reactive
 * conditions, stat modifiers and owned minions. Encode builds the root object from the
 * BossCheckpointJson helpers and the Encode helpers here. TryDecode mirrors it through the
 * matching Decode helpers, which read lists and strings with count and length limits. Any
 * exception raised along the way becomes a false result with a message. Rebase rebuilds the
 * encounter, scheduler, conditions and stat parts with their server times moved through Shift,
 * which throws when a time leaves the allowed range.
 */
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// This class converts a living boss checkpoint to and from its versioned save object. Decoding
/// enforces size budgets, and Rebase shifts every stored server time by the same delta.
/// </summary>
internal static class BossLivingCheckpointCodec
{
    /// <summary>
    /// TryDecode rejects every other value. Any change to the stored layout needs a new number, and
    /// saves written with the old number will then be refused.
    /// </summary>
    internal const int SchemaVersion = 1;

    /// <summary>
    /// Writes one key per checkpoint field. A null OwnedMinions is written as the JSON null
    /// instance, which TryDecode turns back into null. Rotation is written as four numbers in x, y,
    /// z, w order, and TryDecode passes them to the Quaternion constructor in that same order.
    /// </summary>
    internal static BossSaveJsonObject Encode(BossLivingCheckpoint value)
    {
        // A null checkpoint throws here, before any part of the save object is built.
        if (value == null) throw new System.ArgumentNullException(nameof(value));
        // These key names are the stored format. Renaming one makes existing saves fail to decode
        // under the same schema number.
        return BossCheckpointJson.Object(
            ("schema", BossCheckpointJson.Number(SchemaVersion)),
            ("marker", BossSaveDocumentCodec.EncodeMarker(value.Marker)),
            ("nativeItem", BossCheckpointJson.Text(value.NativeSavedItemJson)),
            ("health", BossCheckpointJson.Number(value.CurrentHealth)),
            ("maximumHealth", BossCheckpointJson.Number(value.MaximumHealth)),
            ("position", BossCheckpointJson.Vector(value.Position)),
            ("rotation", BossCheckpointJson.Array([value.Rotation.x, value.Rotation.y,
                value.Rotation.z, value.Rotation.w], component => BossCheckpointJson.Number(component))),
            ("encounter", BossCheckpointJson.EncodeEncounter(value.Encounter)),
            ("scheduler", EncodeScheduler(value.Scheduler)),
            ("conditions", EncodeConditions(value.Conditions)),
            ("completedActionResults", BossCheckpointJson.Array(value.CompletedActionResults,
                BossCheckpointJson.Text)),
            ("completedPhaseAbilities", BossCheckpointJson.Array(value.CompletedPhaseAbilities,
                BossCheckpointJson.Text)),
            ("nativeBossRemaining", BossCheckpointJson.Number(value.VanillaBossRemainingSeconds)),
            ("stats", EncodeStats(value.Stats)),
            ("ownedMinions", value.OwnedMinions ?? (BossSaveJsonValue)BossSaveJsonNull.Instance));
    }

    /// <summary>
    /// Returns true with a checkpoint and an empty error, or false with a null checkpoint and a
    /// prefixed message. The catch takes any exception, so failures in the helpers, in the nested
    /// decoders or in the BossLivingCheckpoint constructor all end as a false result rather than
    /// propagating. Schema, rotation, position and ownedMinions are read before the constructor
    /// call, and the other fields are read as its arguments.
    /// </summary>
    internal static bool TryDecode(BossSaveJsonValue value, out BossLivingCheckpoint checkpoint,
        out string error)
    {
        // Both outputs are set before the try so they are defined on every path.
        checkpoint = null;
        error = string.Empty;
        try
        {
            // A root that is not an object fails here, and the catch below reports it.
            var root = BossCheckpointJson.AsObject(value);
            // The schema is checked before any other field is read, so a record with a different
            // version is rejected without touching the rest of it.
            if (BossCheckpointJson.Int32(BossCheckpointJson.Get(root, "schema")) != SchemaVersion)
                throw new System.FormatException("Living checkpoint uses an unsupported save schema; " +
                    "its data must be retained without restoration.");
            // The list is read with a limit of four. The count check below then rejects anything
            // other than exactly four components.
            var rotation = BossCheckpointJson.List(BossCheckpointJson.Get(root, "rotation"), 4,
                BossCheckpointJson.Single);
            // Each component is read through BossCheckpointJson.Single, so the quaternion gets
            // four floats in the stored x, y, z, w order.
            if (rotation.Count != 4) throw new System.FormatException(
                "Living checkpoint rotation requires exactly four components.");
            // ReadVector gives a nullable result. The next line turns a result without a value
            // into a rejection, because the constructor takes a plain position.
            var position = BossCheckpointJson.ReadVector(BossCheckpointJson.Get(root, "position"));
            if (!position.HasValue) throw new System.FormatException("Living checkpoint position is required.");
            // Only an explicit JSON null means "no minions". Any other non-object value fails in
            // AsObject.
            var ownedValue = BossCheckpointJson.Get(root, "ownedMinions");
            // C# evaluates these arguments left to right, so the first field that fails to read
            // decides the error message. The native item JSON is capped at
            // MaximumNativeItemJsonLength. Each completed list is capped at 4096 entries of at
            // most 1024 per string. nativeBossRemaining is read as a nullable double.
            checkpoint = new BossLivingCheckpoint(
                BossSaveDocumentCodec.DecodeMarker(BossCheckpointJson.Get(root, "marker")),
                BossCheckpointJson.String(BossCheckpointJson.Get(root, "nativeItem"), maximum: BossLivingCheckpoint.MaximumNativeItemJsonLength),
                BossCheckpointJson.Int32(BossCheckpointJson.Get(root, "health")),
                BossCheckpointJson.Int32(BossCheckpointJson.Get(root, "maximumHealth")), position.Value,
                new UnityEngine.Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]),
                BossCheckpointJson.DecodeEncounter(BossCheckpointJson.Get(root, "encounter")),
                DecodeScheduler(BossCheckpointJson.Get(root, "scheduler")),
                DecodeConditions(BossCheckpointJson.Get(root, "conditions")),
                BossCheckpointJson.List(BossCheckpointJson.Get(root, "completedActionResults"), 4096,
                    item => BossCheckpointJson.String(item, maximum: 1024)),
                BossCheckpointJson.List(BossCheckpointJson.Get(root, "completedPhaseAbilities"), 4096,
                    item => BossCheckpointJson.String(item, maximum: 1024)),
                BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(root, "nativeBossRemaining")),
                DecodeStats(BossCheckpointJson.Get(root, "stats")),
                ownedValue is BossSaveJsonNull ? null : BossCheckpointJson.AsObject(ownedValue));
            // Reached only when every read and the constructor have succeeded. The error stays the
            // empty string set above.
            return true;
        }
        catch (System.Exception exception)
        {
            // On every false return the caller sees a null checkpoint, whichever step threw.
            checkpoint = null;
            // The exception message is appended to a fixed prefix. A schema mismatch, for example,
            // reports "Living checkpoint rejected: Living checkpoint uses an unsupported save
            // schema; its data must be retained without restoration."
            error = "Living checkpoint rejected: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Each baseline entry becomes an object with nine keys. The numeric kind is stored as its int
    /// value. Active modifiers are written through BossCheckpointJson.EncodeModifier. DecodeStats
    /// reads back exactly these key names.
    /// </summary>
    internal static BossSaveJsonObject EncodeStats(BossStatModifierCheckpoint value)
    {
        return BossCheckpointJson.Object(
            ("baseline", BossCheckpointJson.Array(value.Baseline.Entries, entry =>
                BossCheckpointJson.Object(
                    ("targetPath", BossCheckpointJson.Text(entry.TargetPath)),
                    ("componentType", BossCheckpointJson.Text(entry.ComponentType)),
                    ("componentOrdinal", BossCheckpointJson.Number(entry.ComponentOrdinal)),
                    ("declaringType", BossCheckpointJson.Text(entry.DeclaringType)),
                    ("field", BossCheckpointJson.Text(entry.FieldName)),
                    ("kind", BossCheckpointJson.Number((int)entry.Kind)),
                    ("integer", BossCheckpointJson.Number(entry.IntegerValue)),
                    ("x", BossCheckpointJson.Number(entry.X)),
                    ("y", BossCheckpointJson.Number(entry.Y))))),
            ("modifiers", BossCheckpointJson.Array(value.ActiveModifiers, BossCheckpointJson.EncodeModifier)));
    }

    /// <summary>
    /// Baseline entries are capped at CreatureStatBaselineCheckpoint.MaximumEntries and modifiers
    /// at EncounterStateSnapshot.MaximumActiveModifiers. Nothing is caught here, so a bad entry
    /// throws out to TryDecode, which rejects the whole checkpoint.
    /// </summary>
    internal static BossStatModifierCheckpoint DecodeStats(BossSaveJsonValue value)
    {
        var root = BossCheckpointJson.AsObject(value);
        return new BossStatModifierCheckpoint(
            new CreatureStatBaselineCheckpoint(BossCheckpointJson.List(BossCheckpointJson.Get(root, "baseline"),
                CreatureStatBaselineCheckpoint.MaximumEntries, item =>
                {
                    // Each baseline item must be an object. Its four text fields are limited to
                    // 1024, and kind is converted back through EnumValue.
                    var entry = BossCheckpointJson.AsObject(item);
                    return new CreatureStatBaselineEntry(
                        BossCheckpointJson.String(BossCheckpointJson.Get(entry, "targetPath"), maximum: 1024),
                        BossCheckpointJson.String(BossCheckpointJson.Get(entry, "componentType"), maximum: 1024),
                        BossCheckpointJson.Int32(BossCheckpointJson.Get(entry, "componentOrdinal")),
                        BossCheckpointJson.String(BossCheckpointJson.Get(entry, "declaringType"), maximum: 1024),
                        BossCheckpointJson.String(BossCheckpointJson.Get(entry, "field"), maximum: 1024),
                        BossCheckpointJson.EnumValue<CreatureStatNumericKind>(BossCheckpointJson.Get(entry, "kind")),
                        BossCheckpointJson.Int32(BossCheckpointJson.Get(entry, "integer")),
                        BossCheckpointJson.Single(BossCheckpointJson.Get(entry, "x")),
                        BossCheckpointJson.Single(BossCheckpointJson.Get(entry, "y")));
                })),
            BossCheckpointJson.List(BossCheckpointJson.Get(root, "modifiers"), EncounterStateSnapshot.MaximumActiveModifiers,
                BossCheckpointJson.DecodeModifier));
    }

    /// <summary>
    /// Builds a new checkpoint in which the listed server times all move by the same delta, so gaps
    /// between them are kept. With delta 30, a ServerTime of 100 becomes 130 and a slot due at 105
    /// becomes 135. The slot is still due 5 after the captured time. Any Shift that throws aborts
    /// the whole call.
    /// </summary>
    internal static BossLivingCheckpoint Rebase(BossLivingCheckpoint value, double delta)
    {
        if (value == null) throw new System.ArgumentNullException(nameof(value));
        // The delta itself must pass IsTime before any part of the checkpoint is rebuilt.
        if (!CheckpointCopies.IsTime(delta)) throw new System.ArgumentOutOfRangeException(nameof(delta));
        // A zero delta returns the same instance rather than a copy, so callers must not rely on
        // getting a distinct object back.
        if (delta == 0) return value;
        // Only server-time fields move by delta. Ids, seed, revision, sequence numbers,
        // ServerTick, counters and damage totals are carried over unchanged.
        var state = value.Encounter.Snapshot;
        // The active ability is rebuilt with its telegraph, resolve, resolve-end and recovery-end
        // times shifted. A null ability stays null, and target, geometry and direction data are
        // copied as they are.
        var ability = state.ActiveAbility is null ? null : new EncounterAbilitySnapshot(
            state.ActiveAbility.AbilityId, state.ActiveAbility.Sequence,
            Shift(state.ActiveAbility.TelegraphServerTime, delta),
            Shift(state.ActiveAbility.ResolveServerTime, delta),
            Shift(state.ActiveAbility.ResolveEndServerTime, delta),
            Shift(state.ActiveAbility.RecoveryEndServerTime, delta), state.ActiveAbility.State,
            state.ActiveAbility.Target, state.ActiveAbility.Geometry, state.ActiveAbility.Origin,
            state.ActiveAbility.Direction, state.ActiveAbility.TargetPosition);
        // The hook state shifts only its entered and ends times. Tension, stagger progress, hook
        // count and owner are copied.
        var hook = state.HookState is null ? null : new BossHookStateSnapshot(state.HookState.State,
            state.HookState.NormalizedTension, state.HookState.StaggerProgress,
            state.HookState.ActiveHookCount,
            Shift(state.HookState.StateEnteredServerTime, delta), state.HookState.PrimaryHookOwner,
            Shift(state.HookState.StateEndsServerTime, delta));
        // The snapshot keeps every identity and counter field and shifts ServerTime and
        // ActivePhaseEnteredServerTime. Active modifiers go through RebaseModifier, so their
        // expiries move with the rest.
        var snapshot = new EncounterStateSnapshot(state.EncounterId, state.BossId, state.DeterministicSeed,
            state.NetworkObjectId, state.Lifecycle, state.Revision, state.Sequence, state.ServerTick,
            Shift(state.ServerTime, delta), state.ActivePhaseId, state.ActivePhaseIndex,
            state.EnteredPhaseIds, state.ExitedPhaseIds, Shift(state.ActivePhaseEnteredServerTime, delta),
            state.PersistentFlags, ability,
            state.ActiveModifiers.Select(modifier => RebaseModifier(modifier, delta)), hook);
        var scheduler = value.Scheduler;
        // Scheduler slots keep their ordinals, attempts and flags. Only each slot's due time and
        // the captured time move. The cancelled ability id and attempt ordinal are copied.
        var rebasedScheduler = new AbilitySchedulerCheckpoint(Shift(scheduler.CapturedServerTime, delta),
            scheduler.EncounterSeed, scheduler.PhaseId, scheduler.PhaseActivationOrdinal,
            scheduler.Slots.Select(slot => new AbilitySlotCheckpoint(slot.AbilityId, slot.DefinitionOrdinal,
                slot.IsGlobal, Shift(slot.DueServerTime, delta), slot.AttemptsConsumed,
                slot.Exhausted, slot.ReactiveArmed)), scheduler.CancelledAbilityId,
            scheduler.CancelledAttemptOrdinal);
        var conditions = value.Conditions;
        // Damage totals and counter maps are copied. The captured time, phase-entered time, every
        // sample time and the three lost-through times shift. Each sample therefore keeps the same
        // distance from CapturedServerTime.
        var rebasedConditions = new ReactiveConditionCheckpoint(Shift(conditions.CapturedServerTime, delta),
            conditions.ActivePhaseId, Shift(conditions.PhaseEnteredServerTime, delta),
            conditions.EncounterDamage, conditions.PhaseDamage, conditions.EncounterMinionDefeats,
            conditions.PhaseMinionDefeats, conditions.EncounterAbilityCompletions,
            conditions.PhaseAbilityCompletions,
            conditions.DamageSamples.Select(sample => new ReactiveDamageSampleCheckpoint(
                Shift(sample.ServerTime, delta), sample.Count)),
            conditions.MinionDefeatSamples.Select(sample => new ReactiveSignalSampleCheckpoint(
                Shift(sample.ServerTime, delta), sample.Key)),
            conditions.AbilityCompletionSamples.Select(sample => new ReactiveSignalSampleCheckpoint(
                Shift(sample.ServerTime, delta), sample.Key)),
            Shift(conditions.DamageLostThroughServerTime, delta),
            Shift(conditions.MinionDefeatsLostThroughServerTime, delta),
            Shift(conditions.AbilityCompletionsLostThroughServerTime, delta));
        // The baseline holds no times, so it is reused as is. Only modifier expiries shift.
        var stats = new BossStatModifierCheckpoint(value.Stats.Baseline,
            value.Stats.ActiveModifiers.Select(modifier => RebaseModifier(modifier, delta)));
        // The marker, native item JSON, VanillaBossRemainingSeconds, completed lists and owned
        // minions pass through without any shift.
        return new BossLivingCheckpoint(value.Marker, value.NativeSavedItemJson, value.CurrentHealth,
            value.MaximumHealth, value.Position, value.Rotation,
            new EncounterCheckpointSnapshot(snapshot, value.Encounter.ExecutionClaims), rebasedScheduler,
            rebasedConditions, value.CompletedActionResults, value.CompletedPhaseAbilities,
            value.VanillaBossRemainingSeconds, stats, value.OwnedMinions);
    }

    /// <summary>
    /// Only the expiry moves. Lifetime and the multipliers are copied as they are.
    /// </summary>
    private static BossActiveModifierSnapshot RebaseModifier(BossActiveModifierSnapshot value, double delta)
    {
        return new BossActiveModifierSnapshot(value.ModifierId, value.SourceActionId, value.SourceSequence,
            value.Lifetime, value.DamageMultiplier, value.MovementSpeedMultiplier,
            value.AttackCooldownMultiplier, value.DashForceMultiplier, value.DashIntervalMultiplier,
            value.PhaseId, value.AbilityId, Shift(value.ExpiresAtServerTime, delta));
    }

    /// <summary>
    /// A missing time stays missing. A null input returns null without the range check.
    /// </summary>
    private static double? Shift(double? value, double delta) =>
        value.HasValue ? Shift(value.Value, delta) : null;

    /// <summary>
    /// The input time is checked as well as the result, so a stored time that already fails IsTime
    /// throws even for a small delta.
    /// </summary>
    private static double Shift(double value, double delta)
    {
        var result = value + delta;
        // Both the stored time and the shifted result must pass IsTime and stay at or below 1e9.
        // For example, 999,999,990 plus a delta of 20 gives 1,000,000,010, which throws, and the
        // whole rebase fails with no partial result.
        if (!CheckpointCopies.IsTime(value) || !CheckpointCopies.IsTime(result) || result > 1000000000d)
            throw new System.ArgumentOutOfRangeException(nameof(delta),
                "Checkpoint rebasing exceeds the supported precise logical-time range.");
        // The shifted time has passed IsTime and is at most 1e9.
        return result;
    }

    /// <summary>
    /// Writes the scheduler under short keys, with each slot as an object of seven keys.
    /// DecodeScheduler reads these same names back.
    /// </summary>
    internal static BossSaveJsonObject EncodeScheduler(AbilitySchedulerCheckpoint value)
    {
        return BossCheckpointJson.Object(
            ("captured", BossCheckpointJson.Number(value.CapturedServerTime)),
            ("seed", BossCheckpointJson.Number(value.EncounterSeed)),
            ("phase", BossCheckpointJson.Text(value.PhaseId)),
            ("phaseActivationOrdinal", BossCheckpointJson.Number(value.PhaseActivationOrdinal)),
            ("cancelledAbility", BossCheckpointJson.Text(value.CancelledAbilityId)),
            ("cancelledAttempt", BossCheckpointJson.Number(value.CancelledAttemptOrdinal)),
            ("slots", BossCheckpointJson.Array(value.Slots, slot =>
                BossCheckpointJson.Object(
                    ("id", BossCheckpointJson.Text(slot.AbilityId)),
                    ("ordinal", BossCheckpointJson.Number(slot.DefinitionOrdinal)),
                    ("global", BossCheckpointJson.Boolean(slot.IsGlobal)),
                    ("due", BossCheckpointJson.Number(slot.DueServerTime)),
                    ("attempts", BossCheckpointJson.Number(slot.AttemptsConsumed)),
                    ("exhausted", BossCheckpointJson.Boolean(slot.Exhausted)),
                    ("armed", BossCheckpointJson.Boolean(slot.ReactiveArmed))))));
    }

    /// <summary>
    /// Slots are capped at 4096. The phase is read as a required string of at most 1024. The
    /// cancelled ability is read as a nullable string, while phaseActivationOrdinal is read through
    /// Integer rather than Int32. Any failure throws out to the caller.
    /// </summary>
    internal static AbilitySchedulerCheckpoint DecodeScheduler(BossSaveJsonValue value)
    {
        var root = BossCheckpointJson.AsObject(value);
        // Argument order here follows the constructor, not the key order written by
        // EncodeScheduler.
        return new AbilitySchedulerCheckpoint(BossCheckpointJson.Double(BossCheckpointJson.Get(root, "captured")),
            BossCheckpointJson.Int32(BossCheckpointJson.Get(root, "seed")),
            BossCheckpointJson.String(BossCheckpointJson.Get(root, "phase"), maximum: 1024),
            BossCheckpointJson.Integer(BossCheckpointJson.Get(root, "phaseActivationOrdinal")),
            BossCheckpointJson.List(BossCheckpointJson.Get(root, "slots"), 4096, item =>
            {
                // A slot that is not an object fails here, and so does the list read.
                var slot = BossCheckpointJson.AsObject(item);
                return new AbilitySlotCheckpoint(BossCheckpointJson.String(BossCheckpointJson.Get(slot, "id"),
                    maximum: 1024), BossCheckpointJson.Int32(BossCheckpointJson.Get(slot, "ordinal")),
                    BossCheckpointJson.Bool(BossCheckpointJson.Get(slot, "global")),
                    BossCheckpointJson.Double(BossCheckpointJson.Get(slot, "due")),
                    BossCheckpointJson.Int32(BossCheckpointJson.Get(slot, "attempts")),
                    BossCheckpointJson.Bool(BossCheckpointJson.Get(slot, "exhausted")),
                    BossCheckpointJson.Bool(BossCheckpointJson.Get(slot, "armed")));
            }), BossCheckpointJson.NullableString(BossCheckpointJson.Get(root, "cancelledAbility")),
            BossCheckpointJson.Int32(BossCheckpointJson.Get(root, "cancelledAttempt")));
    }

    /// <summary>
    /// Counter maps are written through EncodeCounters. Each damage sample becomes a [time, count]
    /// pair and each signal sample a [time, key] pair. The pair elements are already JSON values,
    /// so the identity selector passes them through.
    /// </summary>
    internal static BossSaveJsonObject EncodeConditions(ReactiveConditionCheckpoint value)
    {
        return BossCheckpointJson.Object(
            ("captured", BossCheckpointJson.Number(value.CapturedServerTime)),
            ("phase", BossCheckpointJson.Text(value.ActivePhaseId)),
            ("phaseEntered", BossCheckpointJson.Number(value.PhaseEnteredServerTime)),
            ("encounterDamage", BossCheckpointJson.Number(value.EncounterDamage)),
            ("phaseDamage", BossCheckpointJson.Number(value.PhaseDamage)),
            ("encounterMinionDefeats", EncodeCounters(value.EncounterMinionDefeats)),
            ("phaseMinionDefeats", EncodeCounters(value.PhaseMinionDefeats)),
            ("encounterAbilityCompletions", EncodeCounters(value.EncounterAbilityCompletions)),
            ("phaseAbilityCompletions", EncodeCounters(value.PhaseAbilityCompletions)),
            ("damageSamples", BossCheckpointJson.Array(value.DamageSamples,
                item => BossCheckpointJson.Array([
                    BossCheckpointJson.Number(item.ServerTime), BossCheckpointJson.Number(item.Count)],
                    component => component))),
            ("minionDefeatSamples", EncodeSignalSamples(value.MinionDefeatSamples)),
            ("abilityCompletionSamples", EncodeSignalSamples(value.AbilityCompletionSamples)),
            ("damageLostThrough", BossCheckpointJson.Number(value.DamageLostThroughServerTime)),
            ("minionDefeatsLostThrough", BossCheckpointJson.Number(value.MinionDefeatsLostThroughServerTime)),
            ("abilityCompletionsLostThrough",
                BossCheckpointJson.Number(value.AbilityCompletionsLostThroughServerTime)));
    }

    /// <summary>
    /// Reads the conditions block and then validates it as a whole before returning it. Damage
    /// samples and both signal lists are capped at
    /// BossReactiveConditionRuntime.MaximumTimedSamples.
    /// </summary>
    internal static ReactiveConditionCheckpoint DecodeConditions(BossSaveJsonValue value)
    {
        var root = BossCheckpointJson.AsObject(value);
        // phaseEntered and the three lost-through times are nullable doubles. The two damage
        // totals are read through Integer, and the phase string is limited to 1024.
        var checkpoint = new ReactiveConditionCheckpoint(BossCheckpointJson.Double(
            BossCheckpointJson.Get(root, "captured")), BossCheckpointJson.String(
            BossCheckpointJson.Get(root, "phase"), maximum: 1024),
            BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(root, "phaseEntered")),
            BossCheckpointJson.Integer(BossCheckpointJson.Get(root, "encounterDamage")),
            BossCheckpointJson.Integer(BossCheckpointJson.Get(root, "phaseDamage")),
            DecodeCounters(BossCheckpointJson.Get(root, "encounterMinionDefeats")),
            DecodeCounters(BossCheckpointJson.Get(root, "phaseMinionDefeats")),
            DecodeCounters(BossCheckpointJson.Get(root, "encounterAbilityCompletions")),
            DecodeCounters(BossCheckpointJson.Get(root, "phaseAbilityCompletions")),
            BossCheckpointJson.List(BossCheckpointJson.Get(root, "damageSamples"), BossReactiveConditionRuntime.MaximumTimedSamples, item =>
            {
                // Reading at most two elements bounds the work. The count check then rejects pairs
                // with fewer than two.
                var pair = BossCheckpointJson.List(item, 2, component => component);
                if (pair.Count != 2) throw new System.FormatException(
                    "Checkpoint damage sample must contain a time and count.");
                // The first element is the time as a double, and the second is the count as an
                // Int32.
                return new ReactiveDamageSampleCheckpoint(BossCheckpointJson.Double(pair[0]),
                    BossCheckpointJson.Int32(pair[1]));
            }), DecodeSignalSamples(BossCheckpointJson.Get(root, "minionDefeatSamples")),
            DecodeSignalSamples(BossCheckpointJson.Get(root, "abilityCompletionSamples")),
            BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(root, "damageLostThrough")),
            BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(root, "minionDefeatsLostThrough")),
            BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(root, "abilityCompletionsLostThrough")));
        // Restoring into a throwaway runtime makes the conditions block pass the same consistency
        // rules a live restore would. Its rejection becomes a FormatException, so TryDecode
        // refuses the whole checkpoint rather than just this part.
        if (!new BossReactiveConditionRuntime().TryRestoreCheckpoint(checkpoint, checkpoint.CapturedServerTime,
            out var rejection))
            throw new System.FormatException(rejection);
        // Returned only after the throwaway runtime accepted it. The same object that was
        // validated goes back to the caller.
        return checkpoint;
    }

    /// <summary>
    /// A map {"b": 1, "a": 2} is written with "a" first and then "b", so equal maps always produce
    /// identical save text.
    /// </summary>
    private static BossSaveJsonObject EncodeCounters(System.Collections.Generic.IReadOnlyDictionary<string, long> values)
    {
        // Keys are sorted with ordinal comparison, so equal dictionaries encode to the same output
        // whatever their insertion order.
        return BossCheckpointJson.Object(values.OrderBy(pair => pair.Key, System.StringComparer.Ordinal)
            .Select(pair => (pair.Key, BossCheckpointJson.Number(pair.Value))).ToArray());
    }

    private static System.Collections.Generic.IReadOnlyDictionary<string, long> DecodeCounters(BossSaveJsonValue value)
    {
        // The counter map must be a JSON object whose property names are the keys.
        var obj = BossCheckpointJson.AsObject(value);
        // The 4096-key budget is checked before the dictionary is built. If a key repeats,
        // ToDictionary throws, and TryDecode reports that as a rejection.
        if (obj.Properties.Count > 4096) throw new System.FormatException("Checkpoint counter map exceeds its budget.");
        // The comparer is ordinal, so "A" and "a" count as different keys. Each value is read
        // through Integer into a long.
        return obj.Properties.ToDictionary(pair => pair.Key, pair => BossCheckpointJson.Integer(pair.Value),
            System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Each sample is a two-element array: the time as a number, then the key as text.
    /// DecodeSignalSamples reads it back in that order.
    /// </summary>
    private static BossSaveJsonArray EncodeSignalSamples(
        System.Collections.Generic.IEnumerable<ReactiveSignalSampleCheckpoint> values)
    {
        return BossCheckpointJson.Array(values, item => BossCheckpointJson.Array([
            BossCheckpointJson.Number(item.ServerTime), BossCheckpointJson.Text(item.Key)],
            component => component));
    }

    /// <summary>
    /// Used for both the minion-defeat and ability-completion lists, and each list has its own
    /// MaximumTimedSamples cap.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<ReactiveSignalSampleCheckpoint> DecodeSignalSamples(
        BossSaveJsonValue value)
    {
        return BossCheckpointJson.List(value, BossReactiveConditionRuntime.MaximumTimedSamples, item =>
        {
            // A signal sample is a two-element array of time and key. The key is limited to 1024
            // bytes.
            var pair = BossCheckpointJson.List(item, 2, component => component);
            if (pair.Count != 2) throw new System.FormatException(
                "Checkpoint signal sample must contain a time and key.");
            // The time is read as a double, matching the number written by EncodeSignalSamples.
            return new ReactiveSignalSampleCheckpoint(BossCheckpointJson.Double(pair[0]),
                BossCheckpointJson.String(pair[1], maximum: 1024));
        });
    }
}
