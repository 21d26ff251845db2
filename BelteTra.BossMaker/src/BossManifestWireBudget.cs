/*
 * Computes the wire size of a content manifest's definition section and checks it against fixed
 * limits. TryValidateDefinitionSection and MeasureDefinitionSection walk the same layout: a 4-byte
 * count, then per definition three length-prefixed strings and a 4-byte slot, then per field a
 * path compressed by BossManifestPathWireCodec, another 4-byte slot and a length-prefixed value.
 * The validator returns its first problem as an error string, while the measurer assumes valid
 * input and throws instead. The previous-path compression state restarts empty for each
 * definition.
 */
namespace BelteTra.BossMaker
{
    /// <summary>
    /// Checks protocol-fixed manifest sections against their finite envelope budgets.
    /// </summary>
    internal static class BossManifestWireBudget
    {
        private const int Int32Bytes = 4;

        /// <summary>
        /// Stops at the first problem: too many fields, a bad or oversized string, an invalid path,
        /// too many expanded path bytes, or a running total over budget. E.g. one definition "boss"
        /// with an empty asset identity, a 64-char digest and fields "stats/hp"="10" then
        /// "stats/mp"="5" costs 4 + 84 + 26 + 19 = 133 bytes.
        /// </summary>
        internal static bool TryValidateDefinitionSection(
            System.Collections.Generic.IReadOnlyList<BossDefinitionManifestEntry> definitions,
            out string error)
        {
            if (definitions == null)
            {
                throw new System.ArgumentNullException("definitions");
            }

            long bytes = Int32Bytes;
            for (int entryIndex = 0; entryIndex < definitions.Count; entryIndex++)
            {
                BossDefinitionManifestEntry entry = definitions[entryIndex];
                if (entry == null)
                {
                    error = "A content manifest cannot contain a null definition entry.";
                    return false;
                }

                if (entry.Fields.Count > BossContentManifest.MaximumFieldsPerDefinition)
                {
                    error = "Definition '" + entry.BossId + "' produces " + entry.Fields.Count +
                            " manifest fields; the wire limit is " + BossContentManifest.MaximumFieldsPerDefinition + ".";
                    return false;
                }

                int fieldBytes;
                if (!TryMeasureString(
                        entry.BossId,
                        "definition '" + entry.BossId + "' boss ID",
                        out fieldBytes,
                        out error))
                {
                    return false;
                }

                bytes += fieldBytes;
                if (!TryMeasureString(
                        entry.DeclaredAssetIdentity,
                        "definition '" + entry.BossId + "' asset identity",
                        out fieldBytes,
                        out error))
                {
                    return false;
                }

                bytes += fieldBytes;
                if (!TryMeasureString(
                        entry.DeclaredAssetDigest,
                        "definition '" + entry.BossId + "' asset digest",
                        out fieldBytes,
                        out error))
                {
                    return false;
                }

                // The added 4 bytes are the per-definition integer slot that follows the three
                // strings.
                bytes += fieldBytes + Int32Bytes;
                // Reset per definition, so each definition's first path is sent whole as its
                // suffix.
                string previousPath = string.Empty;
                int pathResourceBytes = 0;
                for (int fieldIndex = 0; fieldIndex < entry.Fields.Count; fieldIndex++)
                {
                    BossManifestField field = entry.Fields[fieldIndex];
                    int commonPrefixLength;
                    int encodedBytes;
                    int appendedExpandedBytes;
                    string suffix;
                    if (!BossManifestPathWireCodec.TryEncode(
                            previousPath,
                            field.Path,
                            out commonPrefixLength,
                            out suffix,
                            out encodedBytes,
                            out appendedExpandedBytes,
                            out error))
                    {
                        // Prefixes the codec's message with the definition and field index so the
                        // failing field can be located.
                        error = "Definition '" + entry.BossId + "' manifest field " + fieldIndex + " has an invalid path: " + error;
                        return false;
                    }

                    if (!BossManifestPathWireCodec.TryAccumulateExpandedBytes(
                            pathResourceBytes,
                            appendedExpandedBytes,
                            out pathResourceBytes,
                            out error))
                    {
                        error = "Definition '" + entry.BossId + "' manifest paths are invalid: " + error;
                        return false;
                    }

                    // encodedBytes already covers the path; the extra 4 bytes are a per-field
                    // integer slot.
                    bytes += encodedBytes + Int32Bytes;
                    if (!TryMeasureString(
                            field.CanonicalValue,
                            "definition '" + entry.BossId + "' field '" + field.Path + "' value",
                            out fieldBytes,
                            out error))
                    {
                        return false;
                    }

                    bytes += fieldBytes;
                    previousPath = field.Path;
                }

                // Checked after each definition, so validation stops as soon as the running total
                // crosses the budget.
                if (bytes > BossContentManifest.MaximumDefinitionSectionWireBytes)
                {
                    error = "The compact definition section requires " + bytes + " wire bytes; the reserved " +
                            "definition-section wire budget is " + BossContentManifest.MaximumDefinitionSectionWireBytes + ".";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Same arithmetic as TryValidateDefinitionSection without the limits, so valid input gives
        /// the same count. A path the codec rejects throws InvalidOperationException, and an
        /// unpaired surrogate in a string lets the strict encoder's exception through.
        /// </summary>
        internal static int MeasureDefinitionSection(System.Collections.Generic.IReadOnlyList<BossDefinitionManifestEntry> definitions)
        {
            long bytes = Int32Bytes;
            foreach (BossDefinitionManifestEntry entry in definitions)
            {
                bytes += MeasureString(entry.BossId);
                bytes += MeasureString(entry.DeclaredAssetIdentity);
                bytes += MeasureString(entry.DeclaredAssetDigest);
                bytes += Int32Bytes;
                string previousPath = string.Empty;
                foreach (BossManifestField field in entry.Fields)
                {
                    int encodedBytes;
                    string encodeError;
                    int unusedCommonPrefixLength;
                    string unusedSuffix;
                    int unusedExpandedBytes;
                    if (!BossManifestPathWireCodec.TryEncode(
                            previousPath,
                            field.Path,
                            out unusedCommonPrefixLength,
                            out unusedSuffix,
                            out encodedBytes,
                            out unusedExpandedBytes,
                            out encodeError))
                    {
                        throw new System.InvalidOperationException(encodeError);
                    }

                    bytes += encodedBytes + Int32Bytes;
                    bytes += MeasureString(field.CanonicalValue);
                    previousPath = field.Path;
                }
            }

            // Clamps to int.MaxValue instead of wrapping when the 64-bit total does not fit.
            return bytes >= int.MaxValue ? int.MaxValue : (int)bytes;
        }

        /// <summary>
        /// Null counts as an empty string, costing only the 4-byte length. On success bytes is that
        /// length plus the UTF-8 size; on failure it is 0.
        /// </summary>
        private static bool TryMeasureString(string value, string description, out int bytes, out string error)
        {
            int utf8Bytes;
            try
            {
                utf8Bytes = BossManifestPathWireCodec.StrictUtf8.GetByteCount(value ?? string.Empty);
            }
            catch (System.Text.EncoderFallbackException)
            {
                bytes = 0;
                error = "The " + description + " is not valid Unicode.";
                return false;
            }

            if (utf8Bytes > BossContentManifest.MaximumWireStringBytes)
            {
                bytes = 0;
                error = "The " + description + " uses " + utf8Bytes + " UTF-8 bytes; the wire string limit is " +
                        BossContentManifest.MaximumWireStringBytes + ".";
                return false;
            }

            bytes = Int32Bytes + utf8Bytes;
            error = string.Empty;
            return true;
        }

        private static int MeasureString(string value)
        {
            return Int32Bytes + BossManifestPathWireCodec.StrictUtf8.GetByteCount(value ?? string.Empty);
        }
    }
}
