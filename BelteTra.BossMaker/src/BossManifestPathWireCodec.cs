/*
 * Prefix-compresses manifest field paths against the path before them and checks them in both
 * directions, computes and normalizes SHA-256 digests as lowercase hex, builds length-prefixed
 * escaped canonical text, and carries the result of a manifest comparison. TryEncode and TryDecode
 * mirror each other: both use GetCommonPrefixLength, so an encoder and a decoder walking the same
 * path sequence agree on every split. The decoder rejects any prefix length that is not the
 * maximal one. Both enforce the 4096-byte per-path limit and share StrictUtf8, whose throwing mode
 * turns unpaired surrogates into validation failures. TryAccumulateExpandedBytes keeps a
 * per-definition running total that callers pass through successive calls.
 */
namespace BelteTra.BossMaker
{
    /// <summary>
    /// Shared prefix-compressed manifest path codec.
    /// </summary>
    internal static class BossManifestPathWireCodec
    {
        /// <summary>
        /// No byte-order mark; throwOnInvalidBytes makes GetByteCount throw
        /// EncoderFallbackException on unpaired surrogates, which each caller catches and reports
        /// as invalid Unicode.
        /// </summary>
        internal static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Cap, 1,048,576 bytes, on the summed expanded UTF-8 path bytes within one definition,
        /// enforced by TryAccumulateExpandedBytes.
        /// </summary>
        internal const int MaximumExpandedPathBytesPerDefinition = 1024 * 1024;
        private const int Int32Bytes = 4;

        /// <summary>
        /// Splits path into its longest shared prefix with previousPath plus the remaining suffix,
        /// and costs it as two 4-byte integers plus the suffix's UTF-8 bytes; e.g. previous
        /// "stats/hp" and path "stats/mp" give prefix 6, suffix "mp" and 10 wire bytes.
        /// expandedPathBytes is the whole path's UTF-8 size, not the suffix's.
        /// </summary>
        internal static bool TryEncode(
            string previousPath,
            string path,
            out int commonPrefixLength,
            out string suffix,
            out int encodedWireBytes,
            out int expandedPathBytes,
            out string error)
        {
            commonPrefixLength = 0;
            suffix = string.Empty;
            encodedWireBytes = 0;
            expandedPathBytes = 0;
            if (previousPath == null)
            {
                error = "The previous manifest field path cannot be null.";
                return false;
            }

            if (!TryValidateExpandedPath(path, out expandedPathBytes, out error))
            {
                return false;
            }

            commonPrefixLength = GetCommonPrefixLength(previousPath, path);
            suffix = path.Substring(commonPrefixLength);
            int suffixBytes;
            try
            {
                suffixBytes = StrictUtf8.GetByteCount(suffix);
            }
            catch (System.Text.EncoderFallbackException)
            {
                error = "The manifest field path suffix is not valid Unicode.";
                return false;
            }

            encodedWireBytes = (Int32Bytes * 2) + suffixBytes;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Rebuilds the path from the first commonPrefixLength chars of previousPath plus suffix,
        /// accepting only the form TryEncode would produce, so each path sequence has one valid
        /// wire form. On any failure path is empty and expandedPathBytes still equals
        /// expandedPathBytesSoFar, so the caller's running total does not advance.
        /// </summary>
        internal static bool TryDecode(
            string previousPath,
            int commonPrefixLength,
            string suffix,
            int expandedPathBytesSoFar,
            out string path,
            out int expandedPathBytes,
            out string error)
        {
            path = string.Empty;
            expandedPathBytes = expandedPathBytesSoFar;
            if (previousPath == null)
            {
                error = "The previous manifest field path cannot be null.";
                return false;
            }

            if (suffix == null)
            {
                error = "The manifest field path suffix cannot be null.";
                return false;
            }

            if (commonPrefixLength < 0 || commonPrefixLength > previousPath.Length)
            {
                error = "The manifest field path prefix length " + commonPrefixLength +
                        " is outside the previous path length " + previousPath.Length + ".";
                return false;
            }

            // Mirrors the encoder's surrogate rule: a prefix ending on a high surrogate would cut
            // a pair in the previous path. A prefix covering the whole previous path is not
            // checked here.
            if (commonPrefixLength > 0 &&
                commonPrefixLength < previousPath.Length &&
                char.IsHighSurrogate(previousPath[commonPrefixLength - 1]))
            {
                error = "The manifest field path prefix splits a Unicode surrogate pair.";
                return false;
            }

            int prefixBytes;
            int suffixBytes;
            try
            {
                prefixBytes = StrictUtf8.GetByteCount(previousPath, 0, commonPrefixLength);
                suffixBytes = StrictUtf8.GetByteCount(suffix);
            }
            catch (System.Text.EncoderFallbackException)
            {
                error = "The manifest field path contains invalid Unicode.";
                return false;
            }

            long reconstructedBytes = (long)prefixBytes + suffixBytes;
            // Zero bytes means an empty path (prefix 0 and empty suffix); the 4096 cap matches
            // TryValidateExpandedPath.
            if (reconstructedBytes <= 0 || reconstructedBytes > 4096)
            {
                error = "The reconstructed manifest field path uses " + reconstructedBytes +
                        " UTF-8 bytes; the path limit is " + 4096 + ".";
                return false;
            }

            path = previousPath.Substring(0, commonPrefixLength) + suffix;
            // A shorter prefix would rebuild the same text, so recomputing the prefix must give
            // back the sent length; e.g. previous "stats/hp" with path "stats/mp" sent as prefix 2
            // and suffix "ats/mp" recomputes 6 and fails.
            if (GetCommonPrefixLength(previousPath, path) != commonPrefixLength)
            {
                path = string.Empty;
                error = "The manifest field path does not use its maximal common prefix.";
                return false;
            }

            // Checked on the joined path because the prefix comes from previousPath, which this
            // method does not otherwise validate.
            if (!IsSafePathText(path))
            {
                path = string.Empty;
                error = "The manifest field path contains control characters.";
                return false;
            }

            if (!TryAccumulateExpandedBytes(expandedPathBytesSoFar, (int)reconstructedBytes, out expandedPathBytes, out error))
            {
                path = string.Empty;
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Sums in 64-bit arithmetic so two large ints cannot wrap before the cap check, and
        /// rejects negative inputs. On failure totalBytes keeps currentBytes; e.g. 1,048,000 plus
        /// 600 is 1,048,600, over 1,048,576, so it returns false with 1,048,000.
        /// </summary>
        internal static bool TryAccumulateExpandedBytes(int currentBytes, int nextPathBytes, out int totalBytes, out string error)
        {
            long total = (long)currentBytes + nextPathBytes;
            if (currentBytes < 0 || nextPathBytes < 0 || total > MaximumExpandedPathBytesPerDefinition)
            {
                totalBytes = currentBytes;
                error = "Expanded manifest field paths exceed " + MaximumExpandedPathBytesPerDefinition +
                        " UTF-8 bytes per definition.";
                return false;
            }

            totalBytes = (int)total;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks in order: non-empty, no control characters, well-formed UTF-16, then at most 4096
        /// UTF-8 bytes. utf8Bytes stays set when only the size check fails.
        /// </summary>
        private static bool TryValidateExpandedPath(string path, out int utf8Bytes, out string error)
        {
            utf8Bytes = 0;
            if (string.IsNullOrEmpty(path))
            {
                error = "A manifest field path cannot be null or empty.";
                return false;
            }

            if (!IsSafePathText(path))
            {
                error = "A manifest field path cannot contain control characters.";
                return false;
            }

            try
            {
                utf8Bytes = StrictUtf8.GetByteCount(path);
            }
            catch (System.Text.EncoderFallbackException)
            {
                error = "The manifest field path is not valid Unicode.";
                return false;
            }

            if (utf8Bytes > 4096)
            {
                error = "The manifest field path uses " + utf8Bytes + " UTF-8 bytes; the path limit is " +
                        4096 + ".";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Counts matching leading UTF-16 code units, then backs off one when the match ends just
        /// after a high surrogate and right continues; e.g. "a" + U+1F600 against "a" + U+1F601
        /// share the high surrogate and match 2, which becomes 1, so the suffix holds the whole new
        /// pair.
        /// </summary>
        private static int GetCommonPrefixLength(string left, string right)
        {
            int limit = System.Math.Min(left.Length, right.Length);
            int index = 0;
            while (index < limit && left[index] == right[index])
            {
                index++;
            }

            // Never emit an unpaired surrogate as a compression boundary.
            if (index > 0 && index < right.Length && char.IsHighSurrogate(right[index - 1]))
            {
                index--;
            }

            return index;
        }

        /// <summary>
        /// char.IsControl covers U+0000 to U+001F and U+007F to U+009F, so tabs and newlines are
        /// rejected too.
        /// </summary>
        private static bool IsSafePathText(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsControl(value[index]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Deterministic SHA-256 helpers over canonical UTF-8 text.
    /// </summary>
    public static class BossManifestDigest
    {
        /// <summary>
        /// Returns 64 lowercase hex characters, the same form TryNormalizeSha256 produces, so
        /// results compare with ordinal equality.
        /// </summary>
        public static string ComputeSha256(string canonicalText)
        {
            if (canonicalText == null)
            {
                throw new System.ArgumentNullException("canonicalText");
            }

            return ComputeSha256(System.Text.Encoding.UTF8.GetBytes(canonicalText));
        }

        public static string ComputeSha256(byte[] data)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return ToLowerHex(sha256.ComputeHash(data));
            }
        }

        /// <summary>
        /// Accepts an optional case-insensitive "sha256:" prefix and exactly 64 hex digits in
        /// either case, returning them lowercased without the prefix, so "SHA256:AB…" and "ab…"
        /// match. Null, empty or any other shape returns false with normalized empty.
        /// </summary>
        public static bool TryNormalizeSha256(string value, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string hex = value.StartsWith("sha256:", System.StringComparison.OrdinalIgnoreCase)
                ? value.Substring("sha256:".Length)
                : value;
            if (hex.Length != 64)
            {
                return false;
            }

            for (int index = 0; index < hex.Length; index++)
            {
                char character = hex[index];
                bool isDigit = character >= '0' && character <= '9';
                bool isLowerHex = character >= 'a' && character <= 'f';
                bool isUpperHex = character >= 'A' && character <= 'F';
                if (!isDigit && !isLowerHex && !isUpperHex)
                {
                    return false;
                }
            }

            normalized = hex.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Null or empty means absent and yields string.Empty; any other value must normalize, or
        /// an ArgumentException names parameterName.
        /// </summary>
        internal static string NormalizeOptionalSha256(string value, string parameterName)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string normalized;
            if (!TryNormalizeSha256(value, out normalized))
            {
                throw new System.ArgumentException(
                    "Expected a 64-character SHA-256 hexadecimal digest, optionally prefixed with 'sha256:'.",
                    parameterName);
            }

            return normalized;
        }

        static string ToLowerHex(byte[] values)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(values.Length * 2);
            foreach (byte value in values)
            {
                result.Append(value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Builds length-prefixed, escaped canonical text that starts with a domain tag.
    /// </summary>
    internal sealed class BossCanonicalTextBuilder
    {
        /// <summary>
        /// Each Add call appends exactly one record, so the order of calls defines the canonical
        /// text.
        /// </summary>
        private readonly System.Text.StringBuilder _builder = new System.Text.StringBuilder();

        /// <summary>
        /// The domain is the first record, so texts for different domains differ even when all
        /// later values match.
        /// </summary>
        internal BossCanonicalTextBuilder(string domain)
        {
            AddString(domain);
        }

        internal void AddInt32(int value)
        {
            AddString(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        internal void AddBoolean(bool value)
        {
            AddString(value ? "1" : "0");
        }

        internal void AddNullableUInt16(ushort? value)
        {
            AddString(value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        }

        internal void AddString(string value)
        {
            if (value == null)
            {
                _builder.Append("-1:\n");
                return;
            }

            string escaped = Escape(value);
            _builder.Append(escaped.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(':').Append(escaped).Append('\n');
        }

        public override string ToString()
        {
            return _builder.ToString();
        }

        static string Escape(string value)
        {
            System.Text.StringBuilder escaped = null;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                bool printableAscii = character >= ' ' && character <= '~' && character != '\\';
                if (printableAscii)
                {
                    if (escaped != null)
                    {
                        escaped.Append(character);
                    }

                    continue;
                }

                if (escaped == null)
                {
                    escaped = new System.Text.StringBuilder(value.Length + 8);
                    escaped.Append(value, 0, index);
                }

                escaped.Append("\\u").Append(((int)character).ToString("x4",
                    System.Globalization.CultureInfo.InvariantCulture));
            }

            return escaped != null ? escaped.ToString() : value;
        }
    }

    /// <summary>
    /// Structured result of comparing remote and local manifests.
    /// </summary>
    public sealed class BossManifestComparison
    {
        internal BossManifestComparison(
            BossManifestDifferenceCode code,
            string path,
            string localValue,
            string remoteValue,
            string message)
        {
            Code = code;
            Path = path;
            LocalValue = localValue;
            RemoteValue = remoteValue;
            Message = message;
        }

        /// <summary>
        /// True only for BossManifestDifferenceCode.None; any other code marks a mismatch.
        /// </summary>
        public bool IsCompatible
        {
            get { return Code == BossManifestDifferenceCode.None; }
        }

        public BossManifestDifferenceCode Code { get; }

        public string Path { get; }

        public string LocalValue { get; }

        public string RemoteValue { get; }

        public string Message { get; }
    }
}
