/*
 * Turns a saved-item marker into a size-capped, strict UTF-8 JSON blob for wire messages, and
 * turns that blob back into a marker. Write copies only presentation fields into a fresh marker
 * and encodes it. It then adds a sanitized copy of visualNodes taken from the original metadata,
 * serializes, and checks the byte budget. Read applies the same budget, rejects any top-level key
 * outside the allowlist and requires both scale objects to be exactly x, y and z. It then rebuilds
 * visualNodes through the same sanitizer before decoding. Both directions rethrow FormatException
 * and ArgumentException as InvalidDataException, so callers handle one exception type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>Strict-UTF-8 presentation descriptor carried in bounded wire messages.</summary>
    internal static class BossPersistentPresentationWire
    {
        /// <summary>
        /// 64 * 1024 = 65536 bytes. Write checks it before writing and also hands it to WriteBlob,
        /// and Read passes it to ReadBlob, so both sides enforce the same cap.
        /// </summary>
        internal const int MaximumMarkerBytes = 64 * 1024;
        internal const int MaximumVisualNodes = 256;
        /// <summary>
        /// Counted in UTF-16 chars through string.Length, not in UTF-8 bytes.
        /// </summary>
        internal const int MaximumVisualPathLength = 256;
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is true. Invalid input makes the encoder or
        /// decoder throw a fallback exception, which derives from ArgumentException and is caught
        /// in Write and Read.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Ordinal, case-sensitive allowlist of top-level keys. Read rejects a marker carrying any
        /// other key, for example "SpecimenId" with a capital S.
        /// </summary>
        private static readonly HashSet<string> AllowedFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "specimenId", "worldId", "bossId", "contentVersion", "definitionDigest",
            "templateItemId", "rootScale", "visualScale", "visualActive", "visualNodes"
            ,"sessionSettings"
        };

        internal static void Write(BossWireWriter writer, BossSavedItemMarker marker)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            if (marker == null) throw new ArgumentNullException(nameof(marker));
            try
            {
                // Copying the listed fields into a new marker means that other properties of the
                // source, such as OriginalMetadata, never reach the encoder.
                BossSaveJsonObject slim = BossSaveDocumentCodec.EncodeMarker(new BossSavedItemMarker
                {
                    SpecimenId = marker.SpecimenId,
                    WorldId = marker.WorldId,
                    BossId = marker.BossId,
                    ContentVersion = marker.ContentVersion,
                    DefinitionDigest = marker.DefinitionDigest,
                    SessionSettings = marker.SessionSettings,
                    TemplateItemId = marker.TemplateItemId,
                    RootScaleX = marker.RootScaleX,
                    RootScaleY = marker.RootScaleY,
                    RootScaleZ = marker.RootScaleZ,
                    VisualScaleX = marker.VisualScaleX,
                    VisualScaleY = marker.VisualScaleY,
                    VisualScaleZ = marker.VisualScaleZ,
                    VisualActive = marker.VisualActive
                });
                BossSaveJsonValue raw;
                // visualNodes comes from the original metadata rather than from a marker property,
                // and it always goes through CopyVisualNodes, which enforces the count and path
                // rules before anything is serialized.
                if (marker.OriginalMetadata != null && marker.OriginalMetadata.Properties.TryGetValue("visualNodes", out raw))
                    slim.Properties.Add("visualNodes", CopyVisualNodes(raw));
                string text = BossSaveJson.Serialize(slim);
                // Measures the encoded size before allocating the byte array. A 65537-byte result
                // throws here instead of reaching the writer.
                if (StrictUtf8.GetByteCount(text) > MaximumMarkerBytes)
                    throw new InvalidDataException("Persistent presentation exceeds its 64 KiB UTF-8 budget.");
                writer.WriteBlob(StrictUtf8.GetBytes(text), MaximumMarkerBytes);
            }
            catch (FormatException ex) { throw new InvalidDataException("Persistent presentation is malformed.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Persistent presentation contains invalid marker data.", ex); }
        }

        internal static BossSavedItemMarker Read(BossWireReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            try
            {
                BossSaveJsonValue root;
                string error;
                // The strict decode throws on malformed UTF-8. A document that parses but whose
                // root is not an object is rejected by the same branch.
                if (!BossSaveJson.TryParse(StrictUtf8.GetString(reader.ReadBlob(MaximumMarkerBytes)), out root, out error) ||
                    !(root is BossSaveJsonObject marker))
                    throw new InvalidDataException("Persistent presentation JSON is invalid: " + error);
                // The allowlist is checked before any field is interpreted, so unknown keys fail
                // even when every known field is valid.
                foreach (var property in marker.Properties)
                    if (!AllowedFields.Contains(property.Key))
                        throw new InvalidDataException("Persistent presentation contains unsupported save-only metadata.");
                // Both scales are mandatory on read, because RequireExactScaleFields also fails
                // when the key is absent.
                RequireExactScaleFields(marker, "rootScale");
                RequireExactScaleFields(marker, "visualScale");
                BossSaveJsonValue raw;
                // visualNodes is optional, but when present it is replaced with a sanitized copy,
                // so the decoder only ever sees checked paths and boolean values.
                if (marker.Properties.TryGetValue("visualNodes", out raw))
                    marker.Properties["visualNodes"] = CopyVisualNodes(raw);
                return BossSaveDocumentCodec.DecodeMarker(marker);
            }
            catch (FormatException ex) { throw new InvalidDataException("Persistent presentation contains invalid marker fields.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Persistent presentation is not valid strict UTF-8 or marker data.", ex); }
        }

        /// <summary>
        /// Passes only when the named property is an object with exactly the keys x, y and z. For
        /// example, {"x":1,"y":1,"z":1,"w":0} fails on the count of 4. The values themselves are
        /// left to the decoder.
        /// </summary>
        private static void RequireExactScaleFields(BossSaveJsonObject marker, string name)
        {
            BossSaveJsonValue value;
            if (!marker.Properties.TryGetValue(name, out value) ||
                !(value is BossSaveJsonObject scale) || scale.Properties.Count != 3 ||
                !scale.Properties.ContainsKey("x") || !scale.Properties.ContainsKey("y") || !scale.Properties.ContainsKey("z"))
                throw new InvalidDataException("Persistent presentation scale may contain only x, y and z.");
        }

        /// <summary>
        /// Accepts an object with at most 256 entries, each keyed by a safe path and holding a
        /// boolean. It returns a new object built from fresh boolean values, so the result shares
        /// no node values with the input. An empty object yields an empty object.
        /// </summary>
        private static BossSaveJsonObject CopyVisualNodes(BossSaveJsonValue raw)
        {
            if (!(raw is BossSaveJsonObject nodes) || nodes.Properties.Count > MaximumVisualNodes)
                throw new InvalidDataException("Persistent presentation visual-node metadata has an invalid shape or count.");
            BossSaveJsonObject safe = new BossSaveJsonObject();
            foreach (var pair in nodes.Properties)
            {
                if (!IsSafeVisualPath(pair.Key) || !(pair.Value is BossSaveJsonBoolean state))
                    throw new InvalidDataException("Persistent presentation visual nodes require safe relative paths and boolean state.");
                safe.Properties.Add(pair.Key, new BossSaveJsonBoolean(state.Value));
            }
            return safe;
        }

        /// <summary>
        /// Accepts only relative, slash-separated paths of 1 to 256 chars without surrounding
        /// whitespace, backslashes, colons or control characters. "Body/Head" passes and
        /// "Body/./Head" fails on its "." segment. "a..b" also fails, because the ".." test applies
        /// to the whole string rather than to segments.
        /// </summary>
        private static bool IsSafeVisualPath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > MaximumVisualPathLength || value.Trim() != value ||
                value.StartsWith("/", StringComparison.Ordinal) || value.EndsWith("/", StringComparison.Ordinal) ||
                value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0 || value.Contains("..") || value.Contains("//"))
                return false;
            foreach (char ch in value)
                if (char.IsControl(ch)) return false;
            foreach (string segment in value.Split('/'))
                if (segment.Length == 0 || segment == ".") return false;
            return true;
        }
    }
}
