/*
 * Stores, per boss, a list of numeric session-setting declarations and a factory that turns
 * setting values into a BossDefinition. Register builds a canonical definition from the defaults
 * and a local one from the local values, checks that both have the same shape, and passes the
 * local one to BossRegistry. Host-supplied values are later checked and rebuilt into effective
 * definitions by TryBuildEffective and TryBuildBoss. TryUpdateLocal rebuilds one boss and hands
 * the complete effective set to the UpdateRuntime callback, committing only if that succeeds. All
 * state lives in Entries, and every member that reads or changes it holds
 * BossSessionRegistrationGuard.Gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteTra.BossMaker
{
    public static class BossSessionSettings
    {
        /// <summary>
        /// Register checks this cap on registered bosses before adding an entry.
        /// </summary>
        internal const int MaximumBosses = 64;
        /// <summary>
        /// Caps both the number of declarations per boss in Register and the number of updates per
        /// call to TryUpdateLocal.
        /// </summary>
        internal const int MaximumSettingsPerBoss = 64;
        /// <summary>
        /// Caps the length of a host value list. With 64 bosses of 64 settings each, the
        /// exact-count check alone would allow 4096 values, so this equals the largest legal total.
        /// </summary>
        internal const int MaximumValues = 4096;

        /// <summary>
        /// Nothing here assigns this callback except ResetForTests, which clears it. TryUpdateLocal
        /// refuses every update while it is null and commits only when it returns true.
        /// </summary>
        internal static ApplyLocalUpdate UpdateRuntime;
        /// <summary>
        /// Keyed by boss ID in ordinal order, so SchemaDigest, SnapshotHostValues and the effective
        /// sets always list bosses in the same order, whatever order they were registered in.
        /// </summary>
        private static readonly SortedDictionary<string, Registration> Entries =
            new SortedDictionary<string, Registration>(StringComparer.Ordinal);

        /// <summary>
        /// Exceptions thrown inside the lock never escape; they become a BossRegistry.Reject
        /// result. Argument-null checks run first and still throw, because they come before the
        /// try.
        /// </summary>
        public static BossRegistrationHandle Register(
            IReadOnlyList<BossSessionSetting> settings,
            Func<BossSessionValues, BossDefinition> factory)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            // Declared outside the try so the catch can use them: canonical names the rejected
            // boss, and entryId removes an entry that was added before a later step threw.
            BossDefinition canonical = null;
            string entryId = null;
            lock (BossSessionRegistrationGuard.Gate)
            {
                try
                {
                    // Registration is refused once the guard is sealed. The thrown exception
                    // reaches the catch below and comes back as a rejection, not as a throw.
                    if (BossSessionRegistrationGuard.IsSealed)
                    {
                        throw new InvalidOperationException("Boss session settings are sealed by the network manifest.");
                    }
                    if (settings.Count == 0 || settings.Count > MaximumSettingsPerBoss)
                    {
                        throw new ArgumentException("Each boss requires 1-64 session settings.", nameof(settings));
                    }
                    // The null-safe key selector lets null declarations sort without throwing, so
                    // the explicit null check below can report them. This ordinal order becomes
                    // the stored order of Registration.Settings and of the digest.
                    var ordered = settings.OrderBy(value => value?.Id, StringComparer.Ordinal).ToArray();
                    if (ordered.Any(value => value == null) ||
                        ordered.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
                    {
                        throw new ArgumentException(
                            "Session setting declarations cannot be null or duplicated.",
                            nameof(settings));
                    }
                    // The canonical build uses empty boss IDs because the ID is only known once
                    // the factory returns a definition. That definition's Id then keys the entry.
                    canonical = Build(
                        factory,
                        ordered.Select(value => value.Value(string.Empty, value.DefaultValue)));
                    // The duplicate check has to wait until after the canonical build, because the
                    // boss ID comes from the built definition.
                    if (Entries.Count >= MaximumBosses || Entries.ContainsKey(canonical.Id))
                    {
                        throw new InvalidOperationException(
                            "Session settings exceed the boss limit or duplicate an existing boss ID.");
                    }
                    // Local values are tagged with the canonical ID, and the result must keep the
                    // canonical shape checked just below.
                    var local = Build(
                        factory,
                        ordered.Select(value => value.Value(canonical.Id, value.LocalValue)));
                    if (!TryValidateShape(canonical, local, out var shapeError))
                    {
                        throw new ArgumentException(shapeError);
                    }
                    var registration = new Registration(ordered, factory, canonical, local);
                    // The entry is added before BossRegistry.Register runs, and entryId is set so
                    // that the catch can undo the entry if Register throws.
                    Entries.Add(canonical.Id, registration);
                    entryId = canonical.Id;
                    var result = BossRegistry.Register(local);
                    // A failed or compatibility-disabled result drops the entry, so the ID can be
                    // registered again and does not feed the digest. Any other state keeps the
                    // entry.
                    if (result.State == BossRegistrationState.Failed ||
                        result.State == BossRegistrationState.DisabledByCompatibilityCheck)
                    {
                        Entries.Remove(canonical.Id);
                    }
                    return result;
                }
                catch (Exception exception)
                {
                    if (entryId != null) Entries.Remove(entryId);
                    // When the factory or validation threw before canonical existed, the rejection
                    // uses a placeholder ID.
                    return BossRegistry.Reject(
                        canonical ?? new BossDefinition { Id = "invalid.session_settings" },
                        "Session settings registration failed safely: " +
                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Builds a canonical text of the boss count, then each boss ID, its setting count and each
        /// setting's ID, kind, default, minimum and maximum, and returns its SHA-256. Because
        /// Entries and each boss's Settings are ordinally sorted, equal declarations give equal
        /// digests whatever order they were registered in.
        /// </summary>
        internal static string SchemaDigest
        {
            get
            {
                lock (BossSessionRegistrationGuard.Gate)
                {
                    var text = new BossCanonicalTextBuilder("bossmaker-session-settings-v1");
                    text.AddInt32(Entries.Count);
                    foreach (var entry in Entries)
                    {
                        text.AddString(entry.Key);
                        text.AddInt32(entry.Value.Settings.Length);
                        foreach (var setting in entry.Value.Settings)
                        {
                            text.AddString(setting.Id);
                            text.AddInt32((int)setting.Kind);
                            // Numbers go through CanonicalNumber, so the text does not depend on
                            // culture or float formatting.
                            text.AddString(CanonicalNumber(setting.Kind, setting.DefaultValue));
                            text.AddString(CanonicalNumber(setting.Kind, setting.Minimum));
                            text.AddString(CanonicalNumber(setting.Kind, setting.Maximum));
                        }
                    }
                    return BossManifestDigest.ComputeSha256(text.ToString());
                }
            }
        }

        /// <summary>
        /// Swaps each definition whose ID is registered here for its canonical, default-valued
        /// definition, passes the rest through unchanged, and runs every result through
        /// BossDefinitionSnapshot.Clone.
        /// </summary>
        internal static IReadOnlyList<BossDefinition> CompatibilityDefinitions(
            IEnumerable<BossDefinition> definitions)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            lock (BossSessionRegistrationGuard.Gate)
            {
                return definitions
                    .Select(value => BossDefinitionSnapshot.Clone(
                        Entries.TryGetValue(value.Id, out var entry) ? entry.Canonical : value))
                    .ToArray();
            }
        }

        /// <summary>
        /// Lists the current local values boss by boss in Entries order, each boss in Settings
        /// order. First always finds a match because LocalValues holds a value for every setting,
        /// both from the constructor and after TryUpdateLocal.
        /// </summary>
        internal static IReadOnlyList<BossSessionSettingValue> SnapshotHostValues()
        {
            lock (BossSessionRegistrationGuard.Gate)
            {
                return Array.AsReadOnly(Entries.SelectMany(pair => pair.Value.Settings.Select(setting =>
                    pair.Value.LocalValues.First(value => value.SettingId == setting.Id))).ToArray());
            }
        }

        /// <summary>
        /// Maps each registered boss ID to a snapshot of its current local definition.
        /// </summary>
        internal static IReadOnlyDictionary<string, BossDefinition> LocalDefinitions()
        {
            lock (BossSessionRegistrationGuard.Gate)
            {
                return new ReadOnlyDictionary<string, BossDefinition>(Entries.ToDictionary(
                    pair => pair.Key,
                    pair => BossDefinitionSnapshot.Clone(pair.Value.Local),
                    StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// Checks a host value list against the declarations and builds one definition per
        /// registered boss. definitions is set to an empty dictionary first, so callers get an
        /// empty map, not null, when the method returns false.
        /// </summary>
        internal static bool TryBuildEffective(
            IReadOnlyList<BossSessionSettingValue> values,
            out IReadOnlyDictionary<string, BossDefinition> definitions,
            out string error)
        {
            definitions = new ReadOnlyDictionary<string, BossDefinition>(
                new Dictionary<string, BossDefinition>());
            lock (BossSessionRegistrationGuard.Gate)
            {
                try
                {
                    // The total must equal the sum of declared settings. For example, bosses with
                    // 3 and 2 settings need exactly 5 values; a null list or 6 values fails here.
                    if (values == null || values.Count > MaximumValues ||
                        values.Count != Entries.Sum(pair => pair.Value.Settings.Length))
                    {
                        throw new ArgumentException(
                            "The host must supply exactly every declared session setting within the bounded budget.");
                    }
                    var grouped = new Dictionary<string, Dictionary<string, BossSessionSettingValue>>(StringComparer.Ordinal);
                    foreach (var value in values)
                    {
                        // Every value must name a registered boss, a non-null setting ID, a
                        // declared setting and a number that its Accepts allows.
                        if (value.BossId == null || !Entries.TryGetValue(value.BossId, out var registration) ||
                            value.SettingId == null)
                        {
                            throw new ArgumentException("The host supplied an unknown boss or setting ID.");
                        }
                        var setting = registration.Settings.FirstOrDefault(candidate => candidate.Id == value.SettingId);
                        if (setting == null || !setting.Accepts(value))
                        {
                            throw new ArgumentException(
                                "Host setting '" + value.BossId + "/" + value.SettingId +
                                "' has an unknown ID, wrong numeric kind or out-of-range value.");
                        }
                        if (!grouped.TryGetValue(value.BossId, out var valuesById))
                        {
                            grouped.Add(
                                value.BossId,
                                valuesById = new Dictionary<string, BossSessionSettingValue>(StringComparer.Ordinal));
                        }
                        // A repeated setting ID for the same boss is rejected. Otherwise a
                        // duplicate could fill a missing setting's slot and still match the total
                        // count.
                        if (valuesById.ContainsKey(value.SettingId))
                        {
                            throw new ArgumentException("The host supplied a duplicate session setting.");
                        }
                        valuesById.Add(value.SettingId, value);
                    }
                    var effective = new Dictionary<string, BossDefinition>(StringComparer.Ordinal);
                    foreach (var entry in Entries)
                    {
                        // Each registered boss needs a group holding all of its settings. A boss
                        // with no values in the list fails here.
                        if (!grouped.TryGetValue(entry.Key, out var valuesById) ||
                            valuesById.Count != entry.Value.Settings.Length)
                        {
                            throw new ArgumentException(
                                "The host supplied an incomplete session setting group.");
                        }
                        var built = Build(entry.Value.Factory, valuesById.Values);
                        // An effective definition may differ from the canonical one only in
                        // gameplay-number fields.
                        if (!TryValidateShape(entry.Value.Canonical, built, out var shapeError))
                        {
                            throw new ArgumentException(shapeError);
                        }
                        effective.Add(entry.Key, built);
                    }
                    definitions = new ReadOnlyDictionary<string, BossDefinition>(effective);
                    error = string.Empty;
                    return true;
                }
                catch (Exception exception)
                {
                    error = "Host session settings were rejected safely: " +
                        exception.GetType().Name + ": " + exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks a complete replacement map. Equal counts plus a lookup for every registered ID
        /// mean that no key is missing or extra, and each entry must carry its own key as its Id
        /// and keep the canonical shape.
        /// </summary>
        internal static bool TryValidateReplacementSet(
            IReadOnlyDictionary<string, BossDefinition> definitions,
            out string error)
        {
            lock (BossSessionRegistrationGuard.Gate)
            {
                if (definitions == null || definitions.Count != Entries.Count)
                {
                    error = "Effective definitions must contain exactly the registered session-setting boss IDs.";
                    return false;
                }
                foreach (var entry in Entries)
                {
                    if (!definitions.TryGetValue(entry.Key, out var replacement) ||
                        replacement == null || replacement.Id != entry.Key)
                    {
                        error = "Effective definitions contain missing or inconsistent boss identities.";
                        return false;
                    }
                    if (!TryValidateShape(entry.Value.Canonical, replacement, out error)) return false;
                }
                error = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Clears every registration and the runtime callback together under the lock.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (BossSessionRegistrationGuard.Gate)
            {
                Entries.Clear();
                UpdateRuntime = null;
            }
        }

        /// <summary>
        /// Runs the factory, rejects a null result, and joins all validator errors into one
        /// exception. It returns a snapshot with phases put in OrderPhases order, so canonical and
        /// candidate definitions are always flattened in the same phase order before
        /// TryValidateShape compares them.
        /// </summary>
        private static BossDefinition Build(
            Func<BossSessionValues, BossDefinition> factory,
            IEnumerable<BossSessionSettingValue> values)
        {
            var definition = factory(new BossSessionValues(values));
            if (definition == null) throw new ArgumentException("A session settings factory returned null.");
            var errors = BossDefinitionValidator.Validate(definition);
            if (errors.Count != 0) throw new ArgumentException(string.Join(" ", errors));
            var snapshot = BossDefinitionSnapshot.Clone(definition);
            snapshot.Phases = BossDefinitionValidator.OrderPhases(snapshot.Phases);
            return snapshot;
        }

        /// <summary>
        /// Flattens both definitions through BossManifestBuilder into ordered fields, then requires
        /// identical asset references, field count, paths and kinds. Values may differ only in
        /// fields that IsGameplayNumber allows. Any exception, including one from the manifest
        /// builder, becomes an error message and a false return.
        /// </summary>
        private static bool TryValidateShape(
            BossDefinition canonical,
            BossDefinition candidate,
            out string error)
        {
            try
            {
                var left = BossManifestBuilder.Build(new[] { canonical }).Definitions[0].Fields;
                var right = BossManifestBuilder.Build(new[] { candidate }).Definitions[0].Fields;
                // Asset references are compared by object identity and position, so swapping in an
                // equal but different prefab or clip object still counts as a replacement.
                if (!AssetReferences(canonical).SequenceEqual(
                    AssetReferences(candidate), ReferenceComparer.Instance))
                {
                    throw new ArgumentException("Session settings cannot replace prefab or audio asset references.");
                }
                if (left.Count != right.Count) throw new ArgumentException("Session settings cannot change definition structure.");
                for (var index = 0; index < left.Count; index++)
                {
                    var expected = left[index];
                    var actual = right[index];
                    // For example, "stats.maxHealth" changing from 100 to 150 passes, while a
                    // change in a field that is not on the gameplay list fails even if its path
                    // and kind match.
                    if (expected.Path != actual.Path || expected.Kind != actual.Kind ||
                        (expected.CanonicalValue != actual.CanonicalValue && !IsGameplayNumber(expected)))
                    {
                        throw new ArgumentException(
                            "Session settings cannot change structural definition field '" + expected.Path + "'.");
                    }
                }
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                error = "Session settings definition is incompatible: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Allows only Int32 or Float32 fields on a fixed list of paths. For example,
        /// "phases[1].abilities[0].damage" starts with "phases[", has no count suffix and ends in
        /// "damage", so it returns true.
        /// </summary>
        private static bool IsGameplayNumber(BossManifestField field)
        {
            if (field.Kind != BossManifestValueKind.Int32 && field.Kind != BossManifestValueKind.Float32) return false;
            var path = field.Path;
            if (path == "stats.maxHealth" || path == "stats.damageMultiplier") return true;
            // Catch-trigger fields allow only probability and cooldown, and the method returns
            // here, so an "encounter.catchTriggers[0].damage" field is false.
            if (path.StartsWith("encounter.catchTriggers[", StringComparison.Ordinal))
            {
                return path.EndsWith(".probability", StringComparison.Ordinal) ||
                    path.EndsWith(".cooldownSeconds", StringComparison.Ordinal);
            }
            if (!path.StartsWith("abilities[", StringComparison.Ordinal) &&
                !path.StartsWith("phases[", StringComparison.Ordinal))
            {
                return false;
            }
            // Action counts are numeric but fix the structure, so "abilities[0].actions.count"
            // stays false even though its last segment is not on the list.
            if (path.EndsWith(".actions.count", StringComparison.Ordinal) ||
                path.EndsWith(".exitActions.count", StringComparison.Ordinal))
            {
                return false;
            }
            switch (path.Substring(path.LastIndexOf('.') + 1))
            {
                case "damage":
                case "cooldownSeconds":
                case "durationSeconds":
                case "initialDelaySeconds":
                case "tickIntervalSeconds":
                case "probability":
                case "maxRepeats":
                case "triggerHealthFraction":
                case "minimumDurationSeconds":
                case "maximumDurationSeconds":
                case "resolveDurationSeconds":
                case "telegraphDurationSeconds":
                case "recoveryDurationSeconds":
                case "maxHitsPerTarget":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The Int32 kind truncates toward zero and prints in invariant culture, so 2.9 gives "2".
        /// Other kinds narrow to float and print the raw IEEE bits as 8 lowercase hex digits, so
        /// 1.0 gives "3f800000".
        /// </summary>
        private static string CanonicalNumber(BossSessionSettingKind kind, double value)
        {
            if (kind == BossSessionSettingKind.Int32)
            {
                return ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0)
                .ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Yields references in a fixed order: the visual prefab, the telegraph clip of each
        /// ability (top-level abilities first, then each phase's), then the prefab or clip of the
        /// matching action types in those abilities, followed by each phase's actions and exit
        /// actions. Null references are yielded too, so a reference added or removed changes the
        /// sequence.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<object> AssetReferences(
            BossDefinition definition)
        {
            yield return definition.Visual.Prefab;
            var abilities = definition.Abilities
                .Concat(definition.Phases.SelectMany(phase => phase.Abilities)).ToArray();
            foreach (var ability in abilities) yield return ability.Telegraph.AudioClip;
            foreach (var action in abilities.SelectMany(ability => ability.Actions)
                .Concat(definition.Phases.SelectMany(phase => phase.Actions.Concat(phase.ExitActions))))
            {
                if (action is SpawnVisualEffectAction visual) yield return visual.Prefab;
                if (action is PlayAudioAction audio) yield return audio.Clip;
            }
        }

        /// <summary>
        /// The == operator on object-typed operands compares references. RuntimeHelpers.GetHashCode
        /// ignores overridden hashing, so the hashes agree with that equality, and null hashes to
        /// 0.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object left, object right) => left == right;
            public int GetHashCode(object value) => value == null ? 0 :
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Starts from the boss's current local values, overlays the updates, rebuilds and
        /// shape-checks the definition, then passes every boss's definition and the full value list
        /// to UpdateRuntime. The registration changes only after that callback succeeds, so a
        /// failure at any step leaves the earlier local state in place.
        /// </summary>
        public static bool TryUpdateLocal(
            string bossId,
            IReadOnlyList<BossSessionSettingUpdate> updates,
            out string message)
        {
            BossDefinition replacement;
            Dictionary<string, BossSessionSettingValue> values;
            lock (BossSessionRegistrationGuard.Gate)
            {
                try
                {
                    if (bossId == null || !Entries.TryGetValue(bossId, out var registration))
                        throw new ArgumentException("The boss has no registered session settings.");
                    if (updates == null || updates.Count == 0 || updates.Count > MaximumSettingsPerBoss)
                        throw new ArgumentException("Supply 1-64 numeric updates.");
                    values = registration.LocalValues.ToDictionary(
                        value => value.SettingId, StringComparer.Ordinal);
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var update in updates)
                    {
                        var value = update.Value;
                        var setting = registration.Settings.FirstOrDefault(
                            entry => entry.Id == value.SettingId);
                        // seen rejects a second update to the same setting within one call, and
                        // Accepts applies the setting's kind and bounds.
                        if (setting == null || !seen.Add(setting.Id) || !setting.Accepts(value))
                            throw new ArgumentException("An update has an unknown/duplicate ID, wrong kind or invalid bounded value.");
                        // Updates are created with an empty boss ID, so each value is rebuilt with
                        // the target boss ID before it replaces the stored one.
                        values[setting.Id] = setting.Value(bossId, value.Number);
                    }
                    replacement = Build(registration.Factory, values.Values);
                    if (!TryValidateShape(registration.Canonical, replacement, out message))
                    {
                        return false;
                    }
                    // Every other boss contributes a snapshot of its current local definition, so
                    // the callback always receives one definition per registered boss.
                    var effective = Entries.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Key == bossId ? replacement : BossDefinitionSnapshot.Clone(pair.Value.Local),
                        StringComparer.Ordinal);
                    var hostValues = Entries.SelectMany(pair => pair.Key == bossId
                        ? values.Values
                        : (IEnumerable<BossSessionSettingValue>)pair.Value.LocalValues).ToArray();
                    // The callback is checked after the rebuild, so a missing runtime is reported
                    // only for updates that are otherwise valid.
                    if (UpdateRuntime == null)
                    {
                        message = "The live settings runtime is not ready; retry after game initialization.";
                        return false;
                    }
                    if (!UpdateRuntime(effective, hostValues, out message)) return false;
                    registration.Local = replacement;
                    // The committed values are re-sorted by setting ID to keep the same order that
                    // the constructor and SnapshotHostValues rely on.
                    registration.LocalValues = values.Values.OrderBy(
                        value => value.SettingId, StringComparer.Ordinal).ToArray();
                    return true;
                }
                catch (Exception exception)
                {
                    message = "Local settings were rejected safely: " + exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds one boss from an exact set of values: the count must equal the declaration count,
        /// every value must carry this boss ID, setting IDs must be distinct and each value must
        /// pass Accepts. A null bossId makes the SortedDictionary lookup throw, which the catch
        /// turns into a false return.
        /// </summary>
        internal static bool TryBuildBoss(
            string bossId,
            IReadOnlyList<BossSessionSettingValue> values,
            out BossDefinition definition,
            out string error)
        {
            definition = null;
            lock (BossSessionRegistrationGuard.Gate)
            {
                try
                {
                    if (!Entries.TryGetValue(bossId, out var registration))
                        throw new ArgumentException("The boss has no session-settings factory.");
                    if (values == null || values.Count != registration.Settings.Length ||
                        values.Any(value => value.BossId != bossId) ||
                        values.Select(value => value.SettingId).Distinct(StringComparer.Ordinal).Count() != values.Count)
                    {
                        throw new ArgumentException("An encounter requires its exact bounded setting set.");
                    }
                    foreach (var value in values)
                    {
                        var setting = registration.Settings.FirstOrDefault(
                            candidate => candidate.Id == value.SettingId);
                        if (setting == null || !setting.Accepts(value))
                        {
                            throw new ArgumentException("Invalid encounter settings.");
                        }
                    }
                    // definition keeps the built snapshot even when the shape check then fails, so
                    // only the return value signals success.
                    definition = Build(registration.Factory, values);
                    return TryValidateShape(registration.Canonical, definition, out error);
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// The callback receives every registered boss's effective definition and the full value
        /// list. Returning false with a message stops TryUpdateLocal from committing.
        /// </summary>
        internal delegate bool ApplyLocalUpdate(
            IReadOnlyDictionary<string, BossDefinition> definitions,
            IReadOnlyList<BossSessionSettingValue> values,
            out string message);

        /// <summary>
        /// Settings and Canonical stay fixed after registration. Only TryUpdateLocal replaces Local
        /// and LocalValues, and only under the lock.
        /// </summary>
        private sealed class Registration
        {
            internal Registration(BossSessionSetting[] settings,
                Func<BossSessionValues, BossDefinition> factory,
                BossDefinition canonical, BossDefinition local)
            {
                Settings = settings;
                Factory = factory;
                Canonical = canonical;
                Local = local;
                // The first local values come from each setting's LocalValue, tagged with the boss
                // ID, in Settings order.
                LocalValues = settings.Select(setting =>
                    setting.Value(local.Id, setting.LocalValue)).ToArray();
            }

            internal BossSessionSetting[] Settings { get; }
            internal Func<BossSessionValues, BossDefinition> Factory { get; }
            internal BossDefinition Canonical { get; }
            internal BossDefinition Local { get; set; }
            internal BossSessionSettingValue[] LocalValues { get; set; }
        }
    }

    /// <summary>
    /// Carries one value with an empty boss ID. TryUpdateLocal reads only its setting ID and number
    /// and re-tags it for the target boss.
    /// </summary>
    public readonly struct BossSessionSettingUpdate
    {
        private BossSessionSettingUpdate(BossSessionSettingValue value) => Value = value;
        internal BossSessionSettingValue Value { get; }
        public static BossSessionSettingUpdate Int32(string id, int value) =>
            new BossSessionSettingUpdate(BossSessionSettingValue.Int32(string.Empty, id, value));
        public static BossSessionSettingUpdate Float32(string id, float value) =>
            new BossSessionSettingUpdate(BossSessionSettingValue.Float32(string.Empty, id, value));
    }
}
