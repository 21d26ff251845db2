/*
 * Converts boss encounter checkpoints to and from a small JSON value tree (objects, arrays,
 * strings, numbers, booleans, null) and enforces bounds while reading. Encoders build the tree
 * from leaf helpers such as Text, Number, Boolean and Vector, and assemble them with Object and
 * Array. Decoders walk it with AsObject and Get, then turn each leaf back into a typed value
 * through String, Integer, Double, Single, Bool, List and EnumValue. Every read failure surfaces
 * as an exception, mostly FormatException, so a malformed checkpoint is rejected rather than
 * partly restored. Encode and decode pairs must use the same keys, and each decoder passes values
 * in the order its snapshot constructor expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal static class BossCheckpointJson
{
    /// <summary>
    /// Adds properties in argument order, so the written key order is the order the encoder lists
    /// them in.
    /// </summary>
    internal static BossSaveJsonObject Object(params (string Key, BossSaveJsonValue Value)[] properties)
    {
        var result = new BossSaveJsonObject();
        foreach ((string key, BossSaveJsonValue value) in properties)
            result.Properties.Add(key, value);
        return result;
    }

    /// <summary>
    /// Runs the encoder on each element in enumeration order and keeps that order in the resulting
    /// array.
    /// </summary>
    internal static BossSaveJsonArray Array<T>(IEnumerable<T> values, Func<T, BossSaveJsonValue> encode)
    {
        var result = new BossSaveJsonArray();
        foreach (T value in values)
            result.Items.Add(encode(value));
        return result;
    }

    /// <summary>
    /// A null string becomes the shared JSON null, not an empty string, so readers can tell the two
    /// apart.
    /// </summary>
    internal static BossSaveJsonValue Text(string? value) => value is null ? BossSaveJsonNull.Instance : new BossSaveJsonString(value);
    /// <summary>
    /// Int values such as ids, indexes and enum casts also reach this overload through implicit
    /// widening; the invariant culture keeps the minus sign and digits independent of the machine
    /// locale.
    /// </summary>
    internal static BossSaveJsonValue Number(long value) => new BossSaveJsonNumber(value.ToString(CultureInfo.InvariantCulture));
    internal static BossSaveJsonValue Number(double value)
    {
        // JSON has no token for NaN or infinity, so these are refused at write time instead of
        // producing text that Double would later reject.
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new FormatException("Checkpoint numbers must be finite.");
        // The "R" round-trip format keeps enough digits to parse back to the same double. Float
        // fields widened to double also survive: 0.1f is written as 0.10000000149011612 and Single
        // casts it back to exactly 0.1f.
        return new BossSaveJsonNumber(value.ToString("R", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Optional numbers, including float? multipliers widened to double?, write null when absent.
    /// </summary>
    internal static BossSaveJsonValue Number(double? value) => value.HasValue ? Number(value.Value) : BossSaveJsonNull.Instance;
    internal static BossSaveJsonValue Boolean(bool value) => new BossSaveJsonBoolean(value);
    /// <summary>
    /// Used wherever a nested object is required; any other node kind, including JSON null, fails
    /// here.
    /// </summary>
    internal static BossSaveJsonObject AsObject(BossSaveJsonValue value) => value as BossSaveJsonObject ?? throw new FormatException("Checkpoint object is required.");
    /// <summary>
    /// Absence of a key is an error even for optional values, which are always written explicitly
    /// as JSON null and read back through the Nullable helpers.
    /// </summary>
    internal static BossSaveJsonValue Get(BossSaveJsonObject value, string key) => value.Properties.TryGetValue(key, out BossSaveJsonValue result)
        ? result
        : throw new FormatException("Checkpoint field is missing: " + key);
    /// <summary>
    /// The default limit of 1024 characters applies unless a caller passes another bound. A JSON
    /// null fails here, so only NullableString accepts a missing value.
    /// </summary>
    internal static string String(BossSaveJsonValue value, int maximum = 1024) => value is BossSaveJsonString text && text.Value.Length <= maximum
        ? text.Value
        : throw new FormatException("Checkpoint string is missing or exceeds its bounded length.");
    internal static string? NullableString(BossSaveJsonValue value) => value is BossSaveJsonNull ? null : String(value);
    /// <summary>
    /// AllowLeadingSign alone rejects decimal points, exponents and surrounding whitespace: "-5"
    /// parses, while "5.0" and "1e3" fail. Tokens beyond the Int64 range also fail to parse.
    /// </summary>
    internal static long Integer(BossSaveJsonValue value) => value is BossSaveJsonNumber number && long.TryParse(number.Token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long result)
        ? result
        : throw new FormatException("Checkpoint integer is invalid or outside Int64 range.");
    /// <summary>
    /// The checked cast raises an overflow exception when a value outside the Int32 range is
    /// narrowed, for example a seed of 3000000000.
    /// </summary>
    internal static int Int32(BossSaveJsonValue value) => checked((int)Integer(value));
    internal static double Double(BossSaveJsonValue value)
    {
        // NumberStyles.Float accepts decimals and exponents. A token such as "1e400" either fails
        // to parse or becomes infinity, and both cases are rejected so no non-finite time reaches
        // the snapshot.
        if (value is not BossSaveJsonNumber number ||
            !double.TryParse(number.Token, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ||
            double.IsNaN(result) || double.IsInfinity(result))
            throw new FormatException("Checkpoint number is invalid or non-finite.");
        return result;
    }
    internal static double? NullableDouble(BossSaveJsonValue value) => value is BossSaveJsonNull ? null : Double(value);
    internal static float Single(BossSaveJsonValue value)
    {
        // The double is range-checked first; narrowing it to float can still overflow, as with
        // 1e39, which becomes infinity and is caught below.
        float result = (float)Double(value);
        return float.IsNaN(result) || float.IsInfinity(result)
            ? throw new FormatException("Checkpoint number exceeds Float32 range.")
            : result;
    }
    internal static float? NullableSingle(BossSaveJsonValue value) => value is BossSaveJsonNull ? null : Single(value);
    /// <summary>
    /// Only a real JSON boolean is accepted; numbers such as 0 or 1 and strings like "true" fail.
    /// </summary>
    internal static bool Bool(BossSaveJsonValue value) => value is BossSaveJsonBoolean flag
        ? flag.Value
        : throw new FormatException("Checkpoint boolean is required.");

    /// <summary>
    /// The array length is compared with the bound before any element is decoded, so an oversized
    /// array is refused without running the decoder. ToArray decodes eagerly, so an element error
    /// is raised here rather than later during enumeration.
    /// </summary>
    internal static IReadOnlyList<T> List<T>(BossSaveJsonValue value, int maximum, Func<BossSaveJsonValue, T> decode)
    {
        if (value is not BossSaveJsonArray array || array.Items.Count > maximum)
            throw new FormatException("Checkpoint array is invalid or exceeds its bounded capacity.");
        return array.Items.Select(decode).ToArray();
    }

    internal static T EnumValue<T>(BossSaveJsonValue value) where T : struct
    {
        int raw = Int32(value);
        // Only values that match a declared member of T are accepted, so an unknown integer such
        // as 99 fails instead of producing an undeclared enum value.
        return Enum.IsDefined(typeof(T), raw) ? (T)Enum.ToObject(typeof(T), raw) : throw new FormatException("Checkpoint enum value is not supported.");
    }

    /// <summary>
    /// Components are written as an array [x, y, z] through the float-to-double Number path; a
    /// missing vector becomes null.
    /// </summary>
    internal static BossSaveJsonValue Vector(Vector3? value) => value is null
        ? BossSaveJsonNull.Instance
        : Array(new[] { value.Value.x, value.Value.y, value.Value.z }, component => Number(component));
    internal static Vector3? ReadVector(BossSaveJsonValue value)
    {
        if (value is BossSaveJsonNull) return null;
        // The bound of 3 rejects longer arrays first, and the count check below rejects shorter
        // ones, so only exactly three components pass.
        IReadOnlyList<float> components = List(value, 3, Single);
        return components.Count == 3
            ? new Vector3(components[0], components[1], components[2])
            : throw new FormatException("Checkpoint Vector3 requires exactly three components.");
    }

    /// <summary>
    /// A checkpoint is the state snapshot plus its execution claims. Each claim stores its kind as
    /// the enum's integer value, its sequence and its operation key.
    /// </summary>
    internal static BossSaveJsonObject EncodeEncounter(EncounterCheckpointSnapshot checkpoint) => Object(
        ("state", EncodeState(checkpoint.Snapshot)),
        ("claims", Array(checkpoint.ExecutionClaims, value => Object(
            ("kind", Number((int)value.Kind)),
            ("sequence", Number(value.Sequence)),
            ("key", Text(value.OperationKey))))));
    /// <summary>
    /// Claims are capped at EncounterStateMachine.MaximumExecutionClaims, and each claim must carry
    /// a known kind, an Int64 sequence and a non-null key.
    /// </summary>
    internal static EncounterCheckpointSnapshot DecodeEncounter(BossSaveJsonValue value)
    {
        BossSaveJsonObject root = AsObject(value);
        return new EncounterCheckpointSnapshot(
            DecodeState(Get(root, "state")),
            List(Get(root, "claims"), EncounterStateMachine.MaximumExecutionClaims, item =>
            {
                BossSaveJsonObject claim = AsObject(item);
                return new EncounterExecutionClaimSnapshot(
                    EnumValue<EncounterExecutionKind>(Get(claim, "kind")),
                    Integer(Get(claim, "sequence")),
                    String(Get(claim, "key")));
            }));
    }

    /// <summary>
    /// Flags are sorted by ordinal key before writing, so the same flag set always produces the
    /// same property order regardless of dictionary ordering. The ability and hook are written as
    /// null when absent.
    /// </summary>
    internal static BossSaveJsonObject EncodeState(EncounterStateSnapshot value) => Object(
        ("encounterId", Text(value.EncounterId)),
        ("bossId", Text(value.BossId)),
        ("seed", Number(value.DeterministicSeed)),
        ("networkObjectId", value.NetworkObjectId.HasValue ? Number(value.NetworkObjectId.Value) : BossSaveJsonNull.Instance),
        ("lifecycle", Number((int)value.Lifecycle)),
        ("revision", Number(value.Revision)),
        ("sequence", Number(value.Sequence)),
        ("serverTick", Number(value.ServerTick)),
        ("serverTime", Number(value.ServerTime)),
        ("activePhaseId", Text(value.ActivePhaseId)),
        ("activePhaseIndex", Number(value.ActivePhaseIndex)),
        ("phaseEntered", Number(value.ActivePhaseEnteredServerTime)),
        ("enteredPhases", Array(value.EnteredPhaseIds, Text)),
        ("exitedPhases", Array(value.ExitedPhaseIds, Text)),
        ("flags", Object(value.PersistentFlags.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => (pair.Key, Boolean(pair.Value))).ToArray())),
        ("ability", value.ActiveAbility is null ? BossSaveJsonNull.Instance : EncodeAbility(value.ActiveAbility)),
        ("modifiers", Array(value.ActiveModifiers, EncodeModifier)),
        ("hook", value.HookState is null ? BossSaveJsonNull.Instance : EncodeHook(value.HookState)));

    /// <summary>
    /// Keys are looked up by name, so their order in the JSON does not matter. The arguments follow
    /// the constructor's parameter order, which differs from the key order the encoder writes;
    /// phaseEntered, for example, is read after the phase lists.
    /// </summary>
    internal static EncounterStateSnapshot DecodeState(BossSaveJsonValue value)
    {
        BossSaveJsonObject root = AsObject(value);
        BossSaveJsonObject flags = AsObject(Get(root, "flags"));
        // The flag count is checked against EncounterStateSnapshot.MaximumPersistentFlags before
        // any value is converted.
        if (flags.Properties.Count > EncounterStateSnapshot.MaximumPersistentFlags) throw new FormatException("Checkpoint flag budget exceeded.");
        // The rebuilt dictionary uses ordinal comparison, matching the ordinal sort used when
        // flags are written, and every value must be a JSON boolean.
        Dictionary<string, bool> flagValues = flags.Properties.ToDictionary(pair => pair.Key, pair => Bool(pair.Value), StringComparer.Ordinal);
        // These three optional fields are fetched once so they can be tested for JSON null before
        // their decoders run.
        BossSaveJsonValue networkId = Get(root, "networkObjectId");
        BossSaveJsonValue ability = Get(root, "ability");
        BossSaveJsonValue hook = Get(root, "hook");
        // The seed and network object id are narrowed to Int32 here, while revision, sequence and
        // serverTick stay Int64. Both phase lists are capped at
        // BossDefinitionValidator.MaximumPhases entries, and the modifiers at
        // EncounterStateSnapshot.MaximumActiveModifiers.
        return new EncounterStateSnapshot(
            String(Get(root, "encounterId")),
            String(Get(root, "bossId")),
            Int32(Get(root, "seed")),
            networkId is BossSaveJsonNull ? null : Int32(networkId),
            EnumValue<EncounterLifecycleState>(Get(root, "lifecycle")),
            Integer(Get(root, "revision")),
            Integer(Get(root, "sequence")),
            Integer(Get(root, "serverTick")),
            Double(Get(root, "serverTime")),
            NullableString(Get(root, "activePhaseId")),
            Int32(Get(root, "activePhaseIndex")),
            List(Get(root, "enteredPhases"), BossDefinitionValidator.MaximumPhases, item => String(item)),
            List(Get(root, "exitedPhases"), BossDefinitionValidator.MaximumPhases, item => String(item)),
            NullableDouble(Get(root, "phaseEntered")),
            flagValues,
            ability is BossSaveJsonNull ? null : DecodeAbility(ability),
            List(Get(root, "modifiers"), EncounterStateSnapshot.MaximumActiveModifiers, DecodeModifier),
            hook is BossSaveJsonNull ? null : DecodeHook(hook));
    }

    /// <summary>
    /// The five multipliers and the expiry are optional and are written as null when unset, so a
    /// modifier can change only some stats.
    /// </summary>
    internal static BossSaveJsonObject EncodeModifier(BossActiveModifierSnapshot value) => Object(
        ("id", Text(value.ModifierId)),
        ("action", Text(value.SourceActionId)),
        ("sequence", Number(value.SourceSequence)),
        ("lifetime", Number((int)value.Lifetime)),
        ("damage", Number(value.DamageMultiplier)),
        ("movement", Number(value.MovementSpeedMultiplier)),
        ("attackCooldown", Number(value.AttackCooldownMultiplier)),
        ("dashForce", Number(value.DashForceMultiplier)),
        ("dashInterval", Number(value.DashIntervalMultiplier)),
        ("phase", Text(value.PhaseId)),
        ("ability", Text(value.AbilityId)),
        ("expires", Number(value.ExpiresAtServerTime)));
    /// <summary>
    /// The lifetime must be a declared BossModifierLifetime value. The multipliers come back as
    /// float? through Single, so a stored value beyond float range fails instead of becoming
    /// infinity.
    /// </summary>
    internal static BossActiveModifierSnapshot DecodeModifier(BossSaveJsonValue value)
    {
        BossSaveJsonObject source = AsObject(value);
        return new BossActiveModifierSnapshot(
            String(Get(source, "id")),
            String(Get(source, "action")),
            Integer(Get(source, "sequence")),
            EnumValue<BossModifierLifetime>(Get(source, "lifetime")),
            NullableSingle(Get(source, "damage")),
            NullableSingle(Get(source, "movement")),
            NullableSingle(Get(source, "attackCooldown")),
            NullableSingle(Get(source, "dashForce")),
            NullableSingle(Get(source, "dashInterval")),
            NullableString(Get(source, "phase")),
            NullableString(Get(source, "ability")),
            NullableDouble(Get(source, "expires")));
    }

    /// <summary>
    /// An entity reference stores its id and an optional network object id; a missing reference is
    /// written as null.
    /// </summary>
    private static BossSaveJsonValue EncodeEntity(EncounterEntityReference? value) => value is null ? BossSaveJsonNull.Instance : Object(
        ("id", Text(value.EntityId)),
        ("networkObjectId", value.NetworkObjectId.HasValue ? Number(value.NetworkObjectId.Value) : BossSaveJsonNull.Instance));
    private static EncounterEntityReference? DecodeEntity(BossSaveJsonValue value)
    {
        if (value is BossSaveJsonNull) return null;
        BossSaveJsonObject source = AsObject(value);
        // The network id key must be present even when its value is null, and a non-null value
        // must fit Int32.
        BossSaveJsonValue network = Get(source, "networkObjectId");
        return new EncounterEntityReference(String(Get(source, "id")), network is BossSaveJsonNull ? null : Int32(network));
    }

    /// <summary>
    /// Tension and progress are floats written through the double path. The end time is optional,
    /// while the entry time is always written.
    /// </summary>
    private static BossSaveJsonObject EncodeHook(BossHookStateSnapshot value) => Object(
        ("state", Number((int)value.State)),
        ("tension", Number(value.NormalizedTension)),
        ("progress", Number(value.StaggerProgress)),
        ("count", Number(value.ActiveHookCount)),
        ("entered", Number(value.StateEnteredServerTime)),
        ("owner", EncodeEntity(value.PrimaryHookOwner)),
        ("ends", Number(value.StateEndsServerTime)));
    /// <summary>
    /// The owner may be null through DecodeEntity, but the entry time must be a finite number; only
    /// the end time may be null.
    /// </summary>
    private static BossHookStateSnapshot DecodeHook(BossSaveJsonValue value)
    {
        BossSaveJsonObject source = AsObject(value);
        return new BossHookStateSnapshot(
            EnumValue<BossHookLifecycleState>(Get(source, "state")),
            Single(Get(source, "tension")),
            Single(Get(source, "progress")),
            Int32(Get(source, "count")),
            Double(Get(source, "entered")),
            DecodeEntity(Get(source, "owner")),
            NullableDouble(Get(source, "ends")));
    }

    /// <summary>
    /// When geometry is present, all seven dimensions are written whatever the geometry kind. The
    /// three vectors are each written as null or as a three-number array.
    /// </summary>
    private static BossSaveJsonObject EncodeAbility(EncounterAbilitySnapshot value) => Object(
        ("id", Text(value.AbilityId)),
        ("sequence", Number(value.Sequence)),
        ("telegraph", Number(value.TelegraphServerTime)),
        ("resolve", Number(value.ResolveServerTime)),
        ("resolveEnd", Number(value.ResolveEndServerTime)),
        ("recoveryEnd", Number(value.RecoveryEndServerTime)),
        ("state", Number((int)value.State)),
        ("target", EncodeEntity(value.Target)),
        ("geometry", value.Geometry is null ? BossSaveJsonNull.Instance : Object(
            ("kind", Number((int)value.Geometry.Kind)),
            ("radius", Number(value.Geometry.Radius)),
            ("inner", Number(value.Geometry.InnerRadius)),
            ("outer", Number(value.Geometry.OuterRadius)),
            ("length", Number(value.Geometry.Length)),
            ("width", Number(value.Geometry.Width)),
            ("angle", Number(value.Geometry.AngleDegrees)))),
        ("origin", Vector(value.Origin)),
        ("direction", Vector(value.Direction)),
        ("targetPosition", Vector(value.TargetPosition)));
    private static EncounterAbilitySnapshot DecodeAbility(BossSaveJsonValue value)
    {
        BossSaveJsonObject source = AsObject(value);
        BossSaveJsonValue geometryValue = Get(source, "geometry");
        // Geometry stays null when the stored value is JSON null; any other node must be an object
        // carrying all seven fields.
        EncounterGeometrySnapshot? geometry = null;
        if (geometryValue is not BossSaveJsonNull)
        {
            BossSaveJsonObject item = AsObject(geometryValue);
            geometry = new EncounterGeometrySnapshot(
                EnumValue<BossAbilityGeometryKind>(Get(item, "kind")),
                Single(Get(item, "radius")),
                Single(Get(item, "inner")),
                Single(Get(item, "outer")),
                Single(Get(item, "length")),
                Single(Get(item, "width")),
                Single(Get(item, "angle")));
        }
        // The four phase times are required finite doubles, and the target and the three vectors
        // may each be null.
        return new EncounterAbilitySnapshot(
            String(Get(source, "id")),
            Integer(Get(source, "sequence")),
            Double(Get(source, "telegraph")),
            Double(Get(source, "resolve")),
            Double(Get(source, "resolveEnd")),
            Double(Get(source, "recoveryEnd")),
            EnumValue<EncounterAbilityState>(Get(source, "state")),
            DecodeEntity(Get(source, "target")),
            geometry,
            ReadVector(Get(source, "origin")),
            ReadVector(Get(source, "direction")),
            ReadVector(Get(source, "targetPosition")));
    }
}
