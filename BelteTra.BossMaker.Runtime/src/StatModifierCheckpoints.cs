/*
 * Defines validated, size-bounded save records for a creature's numeric stat fields and the boss's
 * active modifiers, plus binding that maps saved values back onto a live stat shape. Each baseline
 * entry names one field by sibling-index path, component type and ordinal, declaring type and
 * field name, and holds an int, a float or an ordered pair. Both checkpoint types reject null,
 * duplicate or excess items, and store their contents sorted by ordinal key. Export turns a stat
 * state into a checkpoint. TryBind goes the other way and succeeds only when the saved entries
 * match an audited shape one to one by key and kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class CreatureStatBaselineEntry
    {
        public CreatureStatBaselineEntry(string targetPath, string componentType, int componentOrdinal,
            string declaringType, string fieldName, CreatureStatNumericKind kind, int integerValue = 0, float x = 0F, float y = 0F)
        {
            // The path must be "root" followed by up to 32 segments of 1 to 5 digits, for example
            // "root/0/3". "root" alone passes, while "root/a" or a trailing slash fails.
            if (targetPath == null || targetPath.Length > 512 || !Regex.IsMatch(targetPath, @"\Aroot(?:/[0-9]{1,5}){0,32}\z"))
                throw new ArgumentException("A bounded root-relative sibling-index path is required.", "targetPath");
            RequireName(componentType, "componentType", 256); RequireName(declaringType, "declaringType", 256); RequireName(fieldName, "fieldName", 128);
            if (componentOrdinal < 0 || componentOrdinal > 255) throw new ArgumentOutOfRangeException("componentOrdinal");
            if (!Enum.IsDefined(typeof(CreatureStatNumericKind), kind)) throw new ArgumentOutOfRangeException("kind");
            // Int32 entries allow 0 to 1000000 and require x and y to be 0. Float entries require
            // integerValue 0 and safe floats. Float32 also requires y to be 0, and Vector2
            // requires x to be no greater than y.
            if (kind == CreatureStatNumericKind.Int32) {
                if (integerValue < 0 || integerValue > 1000000 || x != 0F || y != 0F) throw new ArgumentOutOfRangeException("integerValue");
            } else {
                if (integerValue != 0 || !SafeFloat(x) || !SafeFloat(y) || (kind == CreatureStatNumericKind.Float32 && y != 0F)) throw new ArgumentOutOfRangeException("x");
                if (kind == CreatureStatNumericKind.Vector2 && x > y) throw new ArgumentException("A saved interval must be ordered.", "y");
            }
            TargetPath = targetPath; ComponentType = componentType; ComponentOrdinal = componentOrdinal;
            DeclaringType = declaringType; FieldName = fieldName; Kind = kind; IntegerValue = integerValue; X = x; Y = y;
        }
        public string TargetPath { get; }
        public string ComponentType { get; }
        public int ComponentOrdinal { get; }
        public string DeclaringType { get; }
        public string FieldName { get; }
        public CreatureStatNumericKind Kind { get; }
        public int IntegerValue { get; }
        public float X { get; }
        public float Y { get; }
        /// <summary>
        /// Neither the path pattern nor the name checks allow whitespace, so the newline separator
        /// cannot occur inside a part and each key identifies exactly one field.
        /// </summary>
        internal string Key { get { return TargetPath + "\n" + ComponentType + "\n" + ComponentOrdinal.ToString(CultureInfo.InvariantCulture) + "\n" + DeclaringType + "\n" + FieldName; } }
        /// <summary>
        /// Returns a boxed int, float or Vector2 according to Kind.
        /// </summary>
        internal object ToValue() { return Kind == CreatureStatNumericKind.Int32 ? IntegerValue : Kind == CreatureStatNumericKind.Float32 ? (object)X : new Vector2(X, Y); }
        /// <summary>
        /// Accepts finite values up to 100000 in magnitude that are either exactly 0 or at least
        /// 0.0001 in magnitude. So 0.00005 is rejected and 0 is accepted.
        /// </summary>
        internal static bool SafeFloat(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 100000f && (value == 0F || Math.Abs(value) >= 0.0001f); }
        /// <summary>
        /// Names must be non-empty, no longer than the given maximum, and free of whitespace and
        /// control characters.
        /// </summary>
        private static void RequireName(string value, string parameter, int maximum)
        { if (string.IsNullOrEmpty(value) || value.Length > maximum || value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))) throw new ArgumentException("A bounded exact binding name is required.", parameter); }
    }

    internal sealed class CreatureStatBaselineCheckpoint
    {
        internal const int MaximumEntries = 256;
        public CreatureStatBaselineCheckpoint(IEnumerable<CreatureStatBaselineEntry> entries)
        {
            if (entries == null) throw new ArgumentNullException("entries");
            SortedDictionary<string, CreatureStatBaselineEntry> map = new SortedDictionary<string, CreatureStatBaselineEntry>(StringComparer.Ordinal);
            // Entries are keyed by ordinal string order. A null, a duplicate key or a 257th entry
            // rejects the whole set.
            foreach (CreatureStatBaselineEntry entry in entries) { if (entry == null || map.Count >= MaximumEntries || map.ContainsKey(entry.Key)) throw new ArgumentException("Baseline entries must be non-null, unique and bounded.", "entries"); map.Add(entry.Key, entry); }
            // For each Fish _minTime entry, the sibling _maxTime key is formed by swapping the
            // final segment. When both exist, the minimum's X must not exceed the maximum's X; a
            // missing _maxTime is allowed.
            foreach (CreatureStatBaselineEntry minimum in map.Values.Where(value => value.DeclaringType == "Fish" && value.FieldName == "_minTime")) { string maximumKey = minimum.Key.Substring(0, minimum.Key.Length - "_minTime".Length) + "_maxTime"; CreatureStatBaselineEntry maximum; if (map.TryGetValue(maximumKey, out maximum) && minimum.X > maximum.X) throw new ArgumentException("Saved Fish movement intervals must be ordered.", "entries"); }
            // Entries are exposed in sorted key order, regardless of input order.
            Entries = new System.Collections.ObjectModel.ReadOnlyCollection<CreatureStatBaselineEntry>(map.Values.ToArray());
        }
        public IReadOnlyList<CreatureStatBaselineEntry> Entries { get; }
    }

    internal sealed class BossStatModifierCheckpoint
    {
        public BossStatModifierCheckpoint(CreatureStatBaselineCheckpoint baseline, IEnumerable<BossActiveModifierSnapshot> activeModifiers)
        {
            Baseline = baseline ?? throw new ArgumentNullException("baseline");
            if (activeModifiers == null) throw new ArgumentNullException("activeModifiers");
            SortedDictionary<string, BossActiveModifierSnapshot> map = new SortedDictionary<string, BossActiveModifierSnapshot>(StringComparer.Ordinal);
            // Snapshots are keyed by ModifierId under ordinal ordering and capped at
            // EncounterStateSnapshot.MaximumActiveModifiers.
            foreach (BossActiveModifierSnapshot snapshot in activeModifiers) { if (snapshot == null || map.Count >= EncounterStateSnapshot.MaximumActiveModifiers || map.ContainsKey(snapshot.ModifierId)) throw new ArgumentException("Active modifier snapshots must be non-null, unique and bounded.", "activeModifiers"); map.Add(snapshot.ModifierId, snapshot); }
            ActiveModifiers = new System.Collections.ObjectModel.ReadOnlyCollection<BossActiveModifierSnapshot>(map.Values.ToArray());
        }
        public CreatureStatBaselineCheckpoint Baseline { get; }
        public IReadOnlyList<BossActiveModifierSnapshot> ActiveModifiers { get; }
    }

    internal static partial class CreatureStatBaselineBinding
    {
        /// <summary>
        /// Each live value is converted with ToEntry, so a state that produces invalid, duplicate
        /// or more than 256 entries throws here.
        /// </summary>
        internal static CreatureStatBaselineCheckpoint Export(CreatureStatState state)
        { return new CreatureStatBaselineCheckpoint(state.Values.Select(ToEntry)); }
        /// <summary>
        /// Any exception, including a null argument, is caught and turned into false with a
        /// message, leaving state null. Because the counts are equal and each audited key must
        /// match once, success means an exact one-to-one pairing.
        /// </summary>
        internal static bool TryBind(CreatureStatBaselineCheckpoint checkpoint, CreatureStatState auditedShape, out CreatureStatState state, out string error)
        {
            state = null; error = string.Empty;
            try {
                if (checkpoint.Entries.Count != auditedShape.Values.Count) throw new ArgumentException("Saved stat baseline does not match the audited component shape.");
                Dictionary<string, CreatureStatBaselineEntry> byKey = checkpoint.Entries.ToDictionary(value => value.Key, StringComparer.Ordinal);
                List<CreatureStatFieldValue> bound = new List<CreatureStatFieldValue>(); HashSet<string> matched = new HashSet<string>(StringComparer.Ordinal);
                foreach (CreatureStatFieldValue value in auditedShape.Values) { CreatureStatBaselineEntry exact = ToEntry(value); CreatureStatBaselineEntry saved; if (!matched.Add(exact.Key) || !byKey.TryGetValue(exact.Key, out saved) || saved.Kind != exact.Kind) throw new ArgumentException("Saved stat field identity or numeric type does not match the audited component shape.");
                    // Target, field, path and ordinal come from the audited shape; only the
                    // numeric value comes from the save.
                    bound.Add(new CreatureStatFieldValue(value.Target, value.Field, saved.ToValue(), value.TargetPath, value.ComponentOrdinal)); }
                state = new CreatureStatState(bound); return true;
            } catch (Exception exception) { error = "Binding saved verified stat baseline failed: " + exception.Message; return false; }
        }
    }
}
