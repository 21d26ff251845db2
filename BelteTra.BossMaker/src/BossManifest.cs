/*
 * Keeps a process-wide table of verified asset digests keyed by boss ID, and defines the immutable
 * manifest types built from validated host definitions. Digest registration takes the session
 * registration guard's lock before its own lock and is refused once that guard is sealed. A
 * definition entry hashes its canonical text into DefinitionDigest. The content manifest enforces
 * a definition count and a wire-size budget, and hashes the UTF-8 bytes of its canonical text.
 * Lookups by boss ID use a binary search, so definitions must arrive sorted by ordinal BossId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

namespace BelteTra.BossMaker
{
    /// <summary>Verified boss asset digests supplied by a local content catalog or startup validator.</summary>
    public static class BossAssetVerification
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> VerifiedDigests =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public static void RegisterVerifiedDigest(string bossId, string sha256)
        {
            if (!BossDefinitionValidator.IsValidBossId(bossId))
                throw new ArgumentException("BossId must be a normalized namespaced boss ID.", nameof(bossId));
            if (!BossManifestDigest.TryNormalizeSha256(sha256, out string normalized))
                throw new ArgumentException("Sha256 must be a 64-character hexadecimal digest.", nameof(sha256));

            // The guard's lock is taken first and Gate second, so the seal check and the insert
            // happen atomically with respect to sealing; any other code that nests these two locks
            // should keep the same order.
            lock (BossSessionRegistrationGuard.Gate)
            {
                if (BossSessionRegistrationGuard.IsSealed)
                    throw new InvalidOperationException("Asset digest registrations are sealed by the active network manifest.");

                lock (Gate)
                {
                    // Registering the same boss again is a no-op when the normalized digests match
                    // and throws when they differ, so a verified digest can never be silently
                    // replaced.
                    if (VerifiedDigests.TryGetValue(bossId, out string existing))
                    {
                        if (!string.Equals(existing, normalized, StringComparison.Ordinal))
                            throw new InvalidOperationException(
                                $"Boss '{bossId}' already registered a different verified asset digest.");
                        return;
                    }

                    VerifiedDigests.Add(bossId, normalized);
                }
            }
        }

        public static bool TryGetVerifiedDigest(string bossId, out string sha256)
        {
            // A null ID is answered here because Dictionary.TryGetValue throws on a null key; the
            // out value is an empty string rather than null.
            if (bossId == null)
            {
                sha256 = string.Empty;
                return false;
            }

            // Reads take only Gate and not the session guard, so lookups still work after
            // registrations are sealed.
            lock (Gate)
                return VerifiedDigests.TryGetValue(bossId, out sha256);
        }

        /// <summary>
        /// Only the digest table is cleared; the session guard's sealed state is left unchanged.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate)
                VerifiedDigests.Clear();
        }
    }

    /// <summary>One canonical host-definition field. Added optional fields may be ignored by older readers.</summary>
    public sealed class BossManifestField
    {
        /// <summary>
        /// Values are stored as given with no checks; the constructor is internal, so only this
        /// assembly can create fields.
        /// </summary>
        internal BossManifestField(string path, BossManifestValueKind kind, string canonicalValue)
        {
            Path = path;
            Kind = kind;
            CanonicalValue = canonicalValue;
        }

        public string Path { get; }
        public BossManifestValueKind Kind { get; }

        /// <summary>Normalized value. Strings are base64 so arbitrary Unity text cannot corrupt manifest lines.</summary>
        public string CanonicalValue { get; }
    }

    /// <summary>
    /// Immutable manifest entry generated from a validated host definition. It
    /// intentionally includes prefab identity, fishing preset, encounter XP, and
    /// drops because those fields change the authoritative host outcome.
    /// </summary>
    public sealed class BossDefinitionManifestEntry
    {
        private readonly ReadOnlyCollection<BossManifestField> _fields;

        internal BossDefinitionManifestEntry(
            string bossId,
            string declaredAssetIdentity,
            string declaredAssetDigest,
            BossManifestField[] fields,
            string canonicalText)
        {
            BossId = bossId;
            DeclaredAssetIdentity = declaredAssetIdentity;
            DeclaredAssetDigest = declaredAssetDigest;
            // Array.AsReadOnly wraps the caller's array without copying it, so the builder must
            // not change that array after construction.
            _fields = Array.AsReadOnly(fields);
            CanonicalText = canonicalText;
            DefinitionDigest = BossManifestDigest.ComputeSha256(canonicalText);
        }

        public string BossId { get; }
        public string DeclaredAssetIdentity { get; }
        public string DeclaredAssetDigest { get; }
        public IReadOnlyList<BossManifestField> Fields => _fields;

        /// <summary>Canonical bytes whose lowercase SHA-256 equals <see cref="DefinitionDigest"/>.</summary>
        public string CanonicalText { get; }
        public string DefinitionDigest { get; }
    }

    /// <summary>
    /// Canonical, machine-readable host content authority for startup and network
    /// admission. It carries no Unity objects or runtime instance state and is
    /// bounded so a malformed older client rejects the profile cleanly.
    /// </summary>
    public sealed class BossContentManifest
    {
        public const int CurrentSchemaVersion = 10;
        public const int MaximumDefinitions = 64;
        public const int MaximumFieldsPerDefinition = 8192;
        public const int MaximumWireStringBytes = 4096;
        public const int MaximumWirePayloadBytes = 131072;
        public const int MaximumDefinitionSectionWireBytes = 65536;

        private readonly ReadOnlyCollection<BossDefinitionManifestEntry> _definitions;
        private readonly byte[] _canonicalData;

        internal BossContentManifest(BossDefinitionManifestEntry[] definitions, string canonicalText)
        {
            if (definitions == null)
                throw new ArgumentNullException(nameof(definitions));
            // The count limit is checked before the wire-budget check; a budget failure throws
            // with the budget's own rejection reason as the message.
            if (definitions.Length > MaximumDefinitions)
                throw new ArgumentException(
                    $"A content manifest may contain at most {MaximumDefinitions} definitions.",
                    nameof(definitions));
            if (!BossManifestWireBudget.TryValidateDefinitionSection(
                    definitions,
                    out string wireRejectionReason))
                throw new ArgumentException(wireRejectionReason, nameof(definitions));

            _definitions = Array.AsReadOnly(definitions);
            CanonicalText = canonicalText;
            // The digest is computed over this exact byte array, and CanonicalData returns copies
            // of it, so hashing CanonicalData reproduces CanonicalDigest.
            _canonicalData = Encoding.UTF8.GetBytes(canonicalText);
            CanonicalDigest = BossManifestDigest.ComputeSha256(_canonicalData);
            EstimatedDefinitionWireBytes =
                BossManifestWireBudget.MeasureDefinitionSection(definitions);
        }

        public int SchemaVersion => CurrentSchemaVersion;
        public IReadOnlyList<BossDefinitionManifestEntry> Definitions => _definitions;

        /// <summary>UTF-8 no-BOM canonical text with LF line endings; no terminator after the final line.</summary>
        public string CanonicalText { get; }

        /// <summary>Lowercase SHA-256 of the exact UTF-8 bytes returned by <see cref="CanonicalData"/>.</summary>
        public string CanonicalDigest { get; }
        public int EstimatedDefinitionWireBytes { get; }
        /// <summary>
        /// Each call clones the array so callers cannot alter the bytes that the digest covers.
        /// </summary>
        public byte[] CanonicalData => (byte[])_canonicalData.Clone();

        /// <summary>
        /// Binary search by string.CompareOrdinal on BossId, which finds entries only if they are
        /// sorted ascending by that ordering. For three entries the first probe is index 1; if that
        /// ID sorts below the target, low becomes 2 and the next probe is index 2.
        /// </summary>
        public bool TryGetDefinition(string bossId, out BossDefinitionManifestEntry entry)
        {
            if (bossId != null)
            {
                int low = 0;
                // On an empty manifest high is -1, so the loop never runs and the method returns
                // false.
                int high = _definitions.Count - 1;
                while (low <= high)
                {
                    // Computing the midpoint as low plus half the span avoids the int overflow
                    // that low + high could cause.
                    int index = low + ((high - low) / 2);
                    int comparison = string.CompareOrdinal(_definitions[index].BossId, bossId);
                    if (comparison == 0)
                    {
                        entry = _definitions[index];
                        return true;
                    }

                    if (comparison < 0)
                        low = index + 1;
                    else
                        high = index - 1;
                }
            }

            entry = null;
            return false;
        }
    }
}
