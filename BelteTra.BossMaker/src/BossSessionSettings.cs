/*
 * Defines numeric session settings with a kind, bounds, a default and a local value, all validated
 * at construction, plus a read-only lookup of resolved values keyed by setting ID. A setting turns
 * a double into a typed value tagged with a boss ID through Value. Accepts checks a value's kind,
 * finiteness and range against the setting. BossSessionValues builds its dictionary from such
 * values and returns each one only when asked for its matching kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteTra.BossMaker;

public sealed class BossSessionSetting
{
    public string Id { get; }
    public BossSessionSettingKind Kind { get; }
    public double LocalValue { get; }
    public double DefaultValue { get; }
    public double Minimum { get; }
    public double Maximum { get; }

    public static BossSessionSetting Int32(string id, int localValue, int defaultValue, int minimum, int maximum) =>
        new(id, BossSessionSettingKind.Int32, localValue, defaultValue, minimum, maximum);

    public static BossSessionSetting Float32(string id, float localValue, float defaultValue, float minimum, float maximum) =>
        new(id, BossSessionSettingKind.Float32, localValue, defaultValue, minimum, maximum);

    private BossSessionSetting(string id, BossSessionSettingKind kind, double localValue, double defaultValue, double minimum, double maximum)
    {
        if (!IsValidId(id))
            throw new ArgumentException("Setting IDs must contain 1-64 lowercase ASCII letters, digits, dots, hyphens or underscores.", nameof(id));
        // All four numbers must be finite and satisfy minimum <= local, default <= maximum; for
        // example, minimum 0, maximum 10 and local 12 throws.
        if (!Finite(localValue) || !Finite(defaultValue) || !Finite(minimum) || !Finite(maximum) ||
            minimum > maximum || localValue < minimum || localValue > maximum || defaultValue < minimum || defaultValue > maximum)
            throw new ArgumentOutOfRangeException(nameof(localValue), "Setting values and bounds must be finite and within the declared range.");
        Id=id;
        Kind=kind;
        LocalValue=localValue;
        DefaultValue=defaultValue;
        Minimum=minimum;
        Maximum=maximum;
    }

    /// <summary>
    /// The double is cast without rounding, so for an Int32 setting 2.9 becomes 2 because the cast
    /// truncates toward zero.
    /// </summary>
    internal BossSessionSettingValue Value(string bossId, double value) => Kind switch
    {
        BossSessionSettingKind.Int32 => BossSessionSettingValue.Int32(bossId, Id, (int)value),
        _ => BossSessionSettingValue.Float32(bossId, Id, (float)value)
    };

    /// <summary>
    /// A value of the other kind is rejected even if its number lies in range.
    /// </summary>
    internal bool Accepts(BossSessionSettingValue value) =>
        value.Kind == Kind &&
        Finite(value.Number) &&
        value.Number >= Minimum &&
        value.Number <= Maximum;

    /// <summary>
    /// IDs of length 1 to 64 pass; "boss.hp_max" passes, while "Boss" fails on the uppercase
    /// letter.
    /// </summary>
    internal static bool IsValidId(string id) =>
        !string.IsNullOrEmpty(id) &&
        id.Length <= 64 &&
        id.All(c =>
            c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.');
    /// <summary>
    /// NaN must be caught here because it compares false against every bound, so the range checks
    /// alone would let it through.
    /// </summary>
    private static bool Finite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}

public sealed class BossSessionValues
{
    private readonly IReadOnlyDictionary<string, BossSessionSettingValue> _values;

    /// <summary>
    /// ToDictionary throws on duplicate SettingIds, even from different bosses, because BossId is
    /// not part of the key; the ordinal comparer makes lookups case-sensitive.
    /// </summary>
    internal BossSessionValues(IEnumerable<BossSessionSettingValue> values) =>
        _values=new ReadOnlyDictionary<string, BossSessionSettingValue>(
            values.ToDictionary(value => value.SettingId, StringComparer.Ordinal));

    public int GetInt32(string id) => Get(id, BossSessionSettingKind.Int32).Int32Value;
    public float GetFloat32(string id) => Get(id, BossSessionSettingKind.Float32).Float32Value;
    private BossSessionSettingValue Get(string id, BossSessionSettingKind kind)
    {
        if (id==null) throw new ArgumentNullException(nameof(id));
        if (!_values.TryGetValue(id, out var value)) throw new KeyNotFoundException($"Unknown session setting '{id}'.");
        if (value.Kind!=kind) throw new InvalidOperationException($"Session setting '{id}' has a different numeric kind.");
        return value;
    }
}

/// <summary>
/// Only the slot matching Kind carries the value; the factories set the other slot to zero.
/// </summary>
internal readonly struct BossSessionSettingValue
{
    private BossSessionSettingValue(string bossId, string settingId, BossSessionSettingKind kind, int integer, float number)
    {
        BossId=bossId; SettingId=settingId; Kind=kind; Int32Value=integer; Float32Value=number;
    }
    internal string BossId { get; }
    internal string SettingId { get; }
    internal BossSessionSettingKind Kind { get; }
    internal int Int32Value { get; }
    internal float Float32Value { get; }
    /// <summary>
    /// Widens whichever slot Kind selects to double, giving Accepts one common number to
    /// range-check.
    /// </summary>
    internal double Number => Kind==BossSessionSettingKind.Int32 ? Int32Value : Float32Value;
    internal static BossSessionSettingValue Int32(string bossId, string settingId, int value) =>
        new(bossId, settingId, BossSessionSettingKind.Int32, value, 0f);
    internal static BossSessionSettingValue Float32(string bossId, string settingId, float value) =>
        new(bossId, settingId, BossSessionSettingKind.Float32, 0, value);
}
