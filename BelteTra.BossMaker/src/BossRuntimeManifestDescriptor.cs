/*
 * Builds an immutable runtime manifest that joins a content manifest with the game assembly MVID,
 * an API version, three sorted lists of component descriptors and per-boss runtime mappings.
 * Create validates and normalizes every input, then measures the serialized size with
 * BossRuntimeManifestWireBudget. It refuses the manifest if any string or the whole payload is too
 * large, and otherwise writes each field in a fixed order into a canonical text. The constructor
 * encodes that text as UTF-8 and stores the digest from BossManifestDigest. Descriptors built from
 * the same inputs therefore get the same digest, whatever order the components or mappings arrived
 * in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BelteTra.BossMaker
{
    public sealed class BossRuntimeManifestDescriptor
    {
        /// <summary>
        /// The cap for each of the three component lists: 128 entries are allowed and a 129th is an
        /// error.
        /// </summary>
        private const int MaxManifestComponents = 128;
        /// <summary>
        /// The cap on runtime mappings, one per boss ID.
        /// </summary>
        private const int MaxManifestBosses = 64;

        private readonly ReadOnlyCollection<BossManifestComponentDescriptor> _contentPlugins;
        private readonly ReadOnlyCollection<BossManifestComponentDescriptor> _actionProviders;
        private readonly ReadOnlyCollection<BossManifestComponentDescriptor> _rewardProviders;
        private readonly ReadOnlyCollection<BossRuntimeMappingDescriptor> _mappings;
        /// <summary>
        /// The UTF-8 bytes of CanonicalText and the exact input to CanonicalDigest. Callers only
        /// ever receive a copy.
        /// </summary>
        private readonly byte[] _canonicalData;

        private BossRuntimeManifestDescriptor(
            int protocolVersion,
            string bossMakerApiVersion,
            string gameAssemblyMvid,
            BossContentManifest contentManifest,
            BossManifestComponentDescriptor[] contentPlugins,
            BossManifestComponentDescriptor[] actionProviders,
            BossManifestComponentDescriptor[] rewardProviders,
            BossRuntimeMappingDescriptor[] mappings,
            string canonicalText,
            int estimatedWirePayloadBytes)
        {
            ProtocolVersion = protocolVersion;
            BossMakerApiVersion = bossMakerApiVersion;
            GameAssemblyMvid = gameAssemblyMvid;
            ContentManifest = contentManifest;
            _contentPlugins = Array.AsReadOnly(contentPlugins);
            _actionProviders = Array.AsReadOnly(actionProviders);
            _rewardProviders = Array.AsReadOnly(rewardProviders);
            _mappings = Array.AsReadOnly(mappings);
            CanonicalText = canonicalText;
            _canonicalData = Encoding.UTF8.GetBytes(canonicalText);
            CanonicalDigest = BossManifestDigest.ComputeSha256(_canonicalData);
            EstimatedWirePayloadBytes = estimatedWirePayloadBytes;
        }

        public int ProtocolVersion { get; }
        public int SchemaVersion => ContentManifest.SchemaVersion;
        public string BossMakerApiVersion { get; }
        public string GameAssemblyMvid { get; }
        public BossContentManifest ContentManifest { get; }
        public IReadOnlyList<BossManifestComponentDescriptor> ContentPlugins => _contentPlugins;
        public IReadOnlyList<BossManifestComponentDescriptor> ActionProviders => _actionProviders;
        public IReadOnlyList<BossManifestComponentDescriptor> RewardProviders => _rewardProviders;
        public IReadOnlyList<BossRuntimeMappingDescriptor> Mappings => _mappings;
        public string CanonicalText { get; }
        public string CanonicalDigest { get; }
        public int EstimatedWirePayloadBytes { get; }

        /// <summary>
        /// Returns a new copy on each call, so callers cannot change the stored bytes the digest
        /// was computed from.
        /// </summary>
        public byte[] CanonicalData => (byte[])_canonicalData.Clone();

        /// <summary>
        /// Null component or mapping collections count as empty. A null API version falls back to
        /// the built-in default, but an empty or whitespace one throws. Size limits are checked
        /// before any canonical text is built, and a budget failure is reported as an
        /// ArgumentException on contentManifest.
        /// </summary>
        public static BossRuntimeManifestDescriptor Create(
            string gameAssemblyMvid,
            BossContentManifest contentManifest,
            IEnumerable<BossManifestComponentDescriptor>? contentPlugins = null,
            IEnumerable<BossManifestComponentDescriptor>? actionProviders = null,
            IEnumerable<BossManifestComponentDescriptor>? rewardProviders = null,
            IEnumerable<BossRuntimeMappingDescriptor>? mappings = null,
            string? bossMakerApiVersion = null,
            int protocolVersion = 4)
        {
            if (contentManifest == null) throw new ArgumentNullException(nameof(contentManifest));
            if (protocolVersion <= 0) throw new ArgumentOutOfRangeException(nameof(protocolVersion));

            var mvid = NormalizeMvid(gameAssemblyMvid);
            var apiVersion = bossMakerApiVersion ?? "0.10.4";
            if (string.IsNullOrWhiteSpace(apiVersion)) throw new ArgumentException("An API version is required.", nameof(bossMakerApiVersion));
            var plugins = NormalizeComponents(contentPlugins, nameof(contentPlugins));
            var actions = NormalizeComponents(actionProviders, nameof(actionProviders));
            var rewards = NormalizeComponents(rewardProviders, nameof(rewardProviders));
            var normalizedMappings = NormalizeMappings(mappings);
            if (!BossRuntimeManifestWireBudget.TryMeasure(
                protocolVersion, apiVersion, mvid, contentManifest, plugins, actions, rewards,
                normalizedMappings, out var estimatedWireBytes, out var budgetError))
            {
                throw new ArgumentException(budgetError, nameof(contentManifest));
            }

            // The field order here is part of the digest, so the same inputs written in another
            // order would give a different CanonicalDigest. Each list is preceded by its count so
            // its end is unambiguous.
            var canonical = new BossCanonicalTextBuilder("bossmaker-runtime-manifest");
            canonical.AddInt32(protocolVersion);
            canonical.AddInt32(contentManifest.SchemaVersion);
            canonical.AddString(apiVersion);
            canonical.AddString(mvid);
            AddComponents(canonical, plugins);
            AddComponents(canonical, actions);
            AddComponents(canonical, rewards);
            canonical.AddString(contentManifest.CanonicalText);
            // Each mapping then writes nine fields, with the state enum written as its integer
            // value.
            canonical.AddInt32(normalizedMappings.Length);
            foreach (var mapping in normalizedMappings)
            {
                canonical.AddString(mapping.BossId);
                canonical.AddInt32((int)mapping.RegistrationState);
                canonical.AddNullableUInt16(mapping.CollectionId);
                canonical.AddNullableUInt16(mapping.PrefabId);
                canonical.AddString(mapping.DefinitionDigest);
                canonical.AddString(mapping.DeclaredAssetIdentity);
                canonical.AddString(mapping.DeclaredAssetDigest);
                canonical.AddString(mapping.VerifiedAssetDigest);
                canonical.AddBoolean(mapping.AssetVerificationRequired);
            }

            return new BossRuntimeManifestDescriptor(protocolVersion, apiVersion, mvid, contentManifest,
                plugins, actions, rewards, normalizedMappings, canonical.ToString(), estimatedWireBytes);
        }

        /// <summary>
        /// Reads at most one item past the cap, so a very long or endless sequence is not fully
        /// enumerated before the limit error. Sorting ordinally by ID makes the result independent
        /// of input order and places equal IDs side by side, so one adjacent comparison finds every
        /// duplicate. A null entry throws when the loop reaches it.
        /// </summary>
        private static BossManifestComponentDescriptor[] NormalizeComponents(
            IEnumerable<BossManifestComponentDescriptor>? source, string parameterName)
        {
            var values = (source ?? Array.Empty<BossManifestComponentDescriptor>()).Take(MaxManifestComponents + 1).ToArray();
            if (values.Length > MaxManifestComponents)
            {
                throw new ArgumentException($"A runtime manifest component category may contain at most {MaxManifestComponents} entries.", parameterName);
            }

            values = values.OrderBy(static x => x?.Id, StringComparer.Ordinal).ToArray();
            for (var index = 0; index < values.Length; index++)
            {
                if (values[index] == null) throw new ArgumentException("Component collections cannot contain null entries.", parameterName);
                if (index > 0 && string.Equals(values[index - 1].Id, values[index].Id, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Component ID '" + values[index].Id + "' occurs more than once.", parameterName);
                }
            }

            return values;
        }

        /// <summary>
        /// Follows the same rules as NormalizeComponents, keyed by boss ID with a cap of 64.
        /// </summary>
        private static BossRuntimeMappingDescriptor[] NormalizeMappings(IEnumerable<BossRuntimeMappingDescriptor>? source)
        {
            var values = (source ?? Array.Empty<BossRuntimeMappingDescriptor>()).Take(MaxManifestBosses + 1).ToArray();
            if (values.Length > MaxManifestBosses)
            {
                throw new ArgumentException($"A runtime manifest may contain at most {MaxManifestBosses} mappings.", nameof(source));
            }

            values = values.OrderBy(static x => x?.BossId, StringComparer.Ordinal).ToArray();
            for (var index = 0; index < values.Length; index++)
            {
                if (values[index] == null) throw new ArgumentException("Mappings cannot contain null entries.", nameof(source));
                if (index > 0 && string.Equals(values[index - 1].BossId, values[index].BossId, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Boss mapping '" + values[index].BossId + "' occurs more than once.", nameof(source));
                }
            }

            return values;
        }

        /// <summary>
        /// Writes the count, then the ID, version and assembly digest of each component in sorted
        /// order.
        /// </summary>
        private static void AddComponents(BossCanonicalTextBuilder canonical, BossManifestComponentDescriptor[] values)
        {
            canonical.AddInt32(values.Length);
            foreach (var value in values)
            {
                canonical.AddString(value.Id);
                canonical.AddString(value.Version);
                canonical.AddString(value.AssemblyDigest);
            }
        }

        /// <summary>
        /// Any format Guid.TryParse accepts is turned into the lowercase, hyphenated 8-4-4-4-12
        /// form, so differently written MVIDs for the same GUID give the same canonical text. A
        /// null or unparseable value throws.
        /// </summary>
        private static string NormalizeMvid(string? value)
        {
            if (!Guid.TryParse(value, out var parsedMvid)) throw new ArgumentException("GameAssemblyMvid must be a valid GUID.", nameof(value));
            return parsedMvid.ToString("D").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Estimates the serialized size of a runtime manifest. Each string is a four-byte length
    /// prefix plus its UTF-8 bytes, each count or enum is a four-byte integer, and each flag is one
    /// byte. The running total is a long, so adding many large entries cannot overflow before it is
    /// compared with the message limit.
    /// </summary>
    internal static class BossRuntimeManifestWireBudget
    {
        private const int Int32Bytes = sizeof(int);
        private const int BooleanBytes = sizeof(byte);
        /// <summary>
        /// This limit is in UTF-8 bytes, not characters. For example, a string of 2049 two-byte
        /// characters (4098 bytes) is refused.
        /// </summary>
        private const int MaxManifestStringBytes = 4096;
        /// <summary>
        /// The whole-payload limit, compared against the final total.
        /// </summary>
        private const int MaxMessageBytes = 131072;

        /// <summary>
        /// On failure, returns false with bytes set to zero and error describing the first problem
        /// found. On success, error is empty and bytes holds the total, which fits in an int
        /// because it is at most 131072.
        /// </summary>
        internal static bool TryMeasure(
            int protocolVersion,
            string bossMakerApiVersion,
            string gameAssemblyMvid,
            BossContentManifest contentManifest,
            IReadOnlyList<BossManifestComponentDescriptor> contentPlugins,
            IReadOnlyList<BossManifestComponentDescriptor> actionProviders,
            IReadOnlyList<BossManifestComponentDescriptor> rewardProviders,
            IReadOnlyList<BossRuntimeMappingDescriptor> mappings,
            out int bytes,
            out string? error)
        {
            if (contentManifest == null) throw new ArgumentNullException(nameof(contentManifest));

            // Protocol version and embedded content schema version.
            long total = Int32Bytes + Int32Bytes;

            if (!TryAddString(ref total, bossMakerApiVersion, "BossMakerAPI version", out error)
                || !TryAddString(ref total, gameAssemblyMvid, "game assembly MVID", out error)
                || !TryAddComponents(ref total, contentPlugins, "content plugins", out error)
                || !TryAddComponents(ref total, actionProviders, "action providers", out error)
                || !TryAddComponents(ref total, rewardProviders, "reward providers", out error))
            {
                bytes = 0;
                return false;
            }

            // The content manifest's own estimate is added as given. Only the strings measured
            // here are checked against the per-string limit.
            total += contentManifest.EstimatedDefinitionWireBytes;

            // Four bytes for the mapping count.
            total += Int32Bytes;
            for (var index = 0; index < mappings.Count; index++)
            {
                var mapping = mappings[index];
                if (!TryAddString(ref total, mapping.BossId, string.Format(CultureInfo.InvariantCulture, "runtime mapping {0} boss ID", index), out error))
                {
                    bytes = 0;
                    return false;
                }

                // RegistrationState is serialized as Int32.
                total += Int32Bytes;
                // Each optional ID costs a one-byte presence flag plus four bytes when present.
                // For example, a mapping with ID "boss", both IDs set and four empty strings
                // totals 8 + 4 + 5 + 5 + 16 + 1 = 39 bytes.
                total += BooleanBytes + (mapping.CollectionId == null ? 0 : Int32Bytes);
                total += BooleanBytes + (mapping.PrefabId == null ? 0 : Int32Bytes);
                if (!TryAddString(ref total, mapping.DefinitionDigest, "runtime mapping '" + mapping.BossId + "' definition digest", out error)
                    || !TryAddString(ref total, mapping.DeclaredAssetIdentity, "runtime mapping '" + mapping.BossId + "' asset identity", out error)
                    || !TryAddString(ref total, mapping.DeclaredAssetDigest, "runtime mapping '" + mapping.BossId + "' declared asset digest", out error)
                    || !TryAddString(ref total, mapping.VerifiedAssetDigest, "runtime mapping '" + mapping.BossId + "' verified asset digest", out error))
                {
                    bytes = 0;
                    return false;
                }

                total += BooleanBytes;
            }

            // Only the total is checked here, so a payload of exactly 131072 bytes passes.
            if (total > MaxMessageBytes)
            {
                bytes = 0;
                error = string.Format(
                    CultureInfo.InvariantCulture,
                    "The runtime manifest requires {0} wire bytes; the transport payload limit is {1}.",
                    total, MaxMessageBytes);
                return false;
            }

            bytes = (int)total;
            error = string.Empty;
            return true;
        }

        private static bool TryAddComponents(
            ref long total,
            IReadOnlyList<BossManifestComponentDescriptor> components,
            string category,
            out string? error)
        {
            // Adds the category's count prefix, then three strings for each component. A failing
            // string leaves its error in place for the caller.
            total += Int32Bytes;
            for (var index = 0; index < components.Count; index++)
            {
                var component = components[index];
                if (!TryAddString(ref total, component.Id, string.Format(CultureInfo.InvariantCulture, "{0} component {1} ID", category, index), out error)
                    || !TryAddString(ref total, component.Version, category + " component '" + component.Id + "' version", out error)
                    || !TryAddString(ref total, component.AssemblyDigest, category + " component '" + component.Id + "' assembly digest", out error))
                {
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        private static bool TryAddString(ref long total, string? value, string description, out string? error)
        {
            // Null counts as an empty string and costs only the four-byte prefix. For example,
            // "abc" adds 4 + 3 = 7.
            var length = Encoding.UTF8.GetByteCount(value ?? string.Empty);
            if (length > MaxManifestStringBytes)
            {
                error = string.Format(
                    CultureInfo.InvariantCulture,
                    "The {0} uses {1} UTF-8 bytes; the wire string limit is {2}.",
                    description, length, MaxManifestStringBytes);
                return false;
            }

            total += Int32Bytes + length;
            error = string.Empty;
            return true;
        }
    }
}
