using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Reads and writes this library's boss data under ExtensionProperty. The key is allowed only
    /// on the save root (the envelope) and on recognized native item objects (the markers). Fields
    /// this code does not know are carried over when it rewrites the data.
    /// </summary>
    internal static class BossSaveDocumentCodec
    {
        public const string ExtensionProperty = "__BossMakerAPI";
        public const int SchemaVersion = 1;
        public const int MaxLiveRecords = 128;
        private static readonly HashSet<string> RootKnownFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "worldId", "generation", "liveRecords"
        };
        private static readonly HashSet<string> MarkerKnownFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "specimenId", "worldId", "bossId", "contentVersion", "definitionDigest",
            "templateItemId", "rootScale", "visualScale", "visualActive",
            "sessionSettings"
        };

        internal static BossSaveJsonObject EncodeMarker(BossSavedItemMarker marker)
        {
            ValidateMarker(marker);
            BossSaveJsonObject previous = null;
            if (marker.OriginalMetadata != null)
            {
                previous = CloneObject(marker.OriginalMetadata);
                RequireSameSpecimen(ReadMarker(previous), marker);
            }
            return WriteMarker(marker, previous);
        }

        internal static BossSavedItemMarker DecodeMarker(BossSaveJsonValue value)
            => ReadMarker(RequireObject(CloneValue(value), "An item marker must be an object."));

        internal static bool TryDecodeMarker(
            BossSaveJsonValue value, out BossSavedItemMarker marker, out string error)
        {
            marker = null;
            error = string.Empty;
            try { marker = DecodeMarker(value); return true; }
            catch (FormatException ex) { error = ex.Message; return false; }
            catch (ArgumentException)
            {
                error = "A supplied specimen metadata DOM is malformed.";
                return false;
            }
        }

        public static BossSaveDocumentReadResult Read(string json)
        {
            if (!BossSaveJson.TryParse(json, out BossSaveJsonValue rootValue, out string parseError))
                return new BossSaveDocumentReadResult(BossSaveDocumentStatus.Invalid, json, parseError, null);
            try
            {
                BossSaveJsonObject root = rootValue as BossSaveJsonObject ?? throw Invalid("The native save root must be an object.");
                BossSaveJsonObject metadata = null;
                string worldId = string.Empty;
                string generation = string.Empty;
                BossSaveJsonArray records = new BossSaveJsonArray();
                if (root.Properties.TryGetValue(ExtensionProperty, out BossSaveJsonValue rawMetadata))
                {
                    metadata = RequireObject(rawMetadata, "The root API metadata must be an object.");
                    // The schema is parsed up to int.MaxValue so that a higher number still parses
                    // and is reported as Unsupported rather than Invalid. Any value below
                    // SchemaVersion, such as 0, is Invalid.
                    int schema = RequireInteger(metadata, "schema", int.MaxValue);
                    if (schema > SchemaVersion)
                        return new BossSaveDocumentReadResult(BossSaveDocumentStatus.Unsupported,
                            json, "The save uses an unsupported future BossMakerAPI schema.", null);
                    if (schema != SchemaVersion) throw Invalid("The API schema is invalid.");
                    worldId = RequireCanonicalGuid(RequireString(metadata, "worldId"));
                    generation = RequireCanonicalGuid(RequireString(metadata, "generation"));
                    if (metadata.Properties.TryGetValue("liveRecords", out BossSaveJsonValue rawRecords))
                    {
                        BossSaveJsonArray recordsArray = rawRecords as BossSaveJsonArray ?? throw Invalid("Live records must be an array.");
                        ValidateLiveRecords(recordsArray);
                        records = recordsArray;
                    }
                }
                Dictionary<NativeSavedItemPath, BossSaveJsonObject> itemObjects = CollectNativeItems(root);
                // Runs before any marker is read. A marker key nested anywhere else, such as
                // inside an unrelated object, fails the whole read.
                ValidateExtensionLocations(root, itemObjects);
                List<BossSavedItemBinding> bindings = new List<BossSavedItemBinding>();
                HashSet<string> specimenIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (KeyValuePair<NativeSavedItemPath, BossSaveJsonObject> pair in itemObjects)
                {
                    if (!pair.Value.Properties.TryGetValue(ExtensionProperty, out BossSaveJsonValue rawMarker))
                        continue;
                    // Markers are checked against the envelope's worldId, so a marker without an
                    // envelope has nothing to check against.
                    if (metadata == null) throw Invalid("An item marker has no root API envelope.");
                    BossSavedItemMarker marker = ReadMarker(RequireObject(rawMarker, "An item marker must be an object."));
                    ValidateMarkerAgainstItem(marker, worldId, pair.Value);
                    // Specimen IDs are compared ordinally across every item path, so the same
                    // specimen in two inventory slots is rejected.
                    if (!specimenIds.Add(marker.SpecimenId)) throw Invalid("A specimen ID appears more than once in the save.");
                    bindings.Add(new BossSavedItemBinding(pair.Key, marker));
                }
                BossSaveDocument document = new BossSaveDocument(
                    root, metadata, worldId, generation, bindings, records);
                // A save with no envelope and no markers is still usable, which is what lets
                // TryEmbed add an envelope to it.
                return new BossSaveDocumentReadResult(metadata == null
                    ? BossSaveDocumentStatus.Missing : BossSaveDocumentStatus.Success,
                    json, string.Empty, document);
            }
            catch (FormatException ex) { return new BossSaveDocumentReadResult(BossSaveDocumentStatus.Invalid, json, ex.Message, null); }
        }

        public static bool TryEmbed(
            string originalJson, string worldId, string generation,
            IReadOnlyList<BossSavedItemBinding> bindings,
            BossSaveJsonArray liveRecords, out string updatedJson, out string error,
            BossSaveJsonObject previousMetadata = null)
        {
            // Every failure path returns the input unchanged.
            updatedJson = originalJson;
            error = string.Empty;
            BossSaveDocumentReadResult read = Read(originalJson);
            // Missing is allowed through here. Only unreadable or future-schema saves stop
            // the embed.
            if (read.Status == BossSaveDocumentStatus.Invalid || read.Status == BossSaveDocumentStatus.Unsupported)
            {
                error = read.Error;
                return false;
            }
            try
            {
                RequireCanonicalGuid(worldId);
                RequireCanonicalGuid(generation);
                if (bindings == null) throw Invalid("The marker binding list is null.");
                // Caps the work done per embed. Exactly 200000 bindings is still accepted.
                if (bindings.Count > 200000) throw Invalid("There are too many marker bindings.");
                BossSaveDocument previous = read.Document;
                // Once an envelope exists, the save is tied to its world. Only a save with no
                // envelope yet can take any world.
                if (previous.RootMetadata != null && previous.WorldId != worldId)
                    throw Invalid("The requested world does not match the existing API envelope.");
                // This tree was freshly parsed by Read above, so changing it does not touch the
                // caller's data.
                BossSaveJsonObject root = previous.Root;
                BossSaveJsonObject metadata = previous.RootMetadata;
                if (previousMetadata != null)
                {
                    if (RequireInteger(previousMetadata, "schema", int.MaxValue) != SchemaVersion ||
                        RequireCanonicalGuid(RequireString(previousMetadata, "worldId")) != worldId)
                        throw Invalid("Previous root API metadata is incompatible with the requested world.");
                    RequireCanonicalGuid(RequireString(previousMetadata, "generation"));
                    if (metadata == null)
                    {
                        metadata = CloneObject(previousMetadata);
                        // The records are chosen below from the argument, so stale records in the
                        // old envelope must not come back.
                        metadata.Properties.Remove("liveRecords");
                    }
                    else
                    {
                        // Values already in the save win. Only unknown fields that are missing are
                        // filled in from previousMetadata.
                        MergeUnknown(metadata, previousMetadata, RootKnownFields);
                    }
                }
                if (metadata == null) metadata = new BossSaveJsonObject();
                // The token is digits only, because RequireInteger parses with NumberStyles.None.
                metadata.Properties["schema"] = new BossSaveJsonNumber(((uint)SchemaVersion).ToString(CultureInfo.InvariantCulture));
                metadata.Properties["worldId"] = new BossSaveJsonString(worldId);
                metadata.Properties["generation"] = new BossSaveJsonString(generation);
                // A null liveRecords keeps the save's current records. With no envelope yet, it
                // starts empty.
                BossSaveJsonArray records = liveRecords ?? (previous.RootMetadata == null ? new BossSaveJsonArray() : previous.LiveRecords);
                ValidateLiveRecords(records);
                // The records are cloned so the caller's array never becomes a node of the written
                // tree.
                metadata.Properties["liveRecords"] = CloneValue(records);
                root.Properties[ExtensionProperty] = metadata;

                Dictionary<NativeSavedItemPath, BossSaveJsonObject> items = CollectNativeItems(root);
                HashSet<NativeSavedItemPath> paths = new HashSet<NativeSavedItemPath>();
                foreach (BossSavedItemBinding binding in bindings)
                {
                    // Each native path may be written once. A null binding or a repeated path
                    // aborts the whole embed.
                    if (binding == null || !paths.Add(binding.Path)) throw Invalid("A marker binding is null or a path is repeated.");
                    if (!items.TryGetValue(binding.Path, out BossSaveJsonObject item))
                        throw Invalid("A binding does not identify a recognized native SavedItem record.");
                    ValidateMarkerAgainstItem(binding.Marker, worldId, item);
                    BossSaveJsonObject marker = null;
                    if (item.Properties.TryGetValue(ExtensionProperty, out BossSaveJsonValue rawMarker))
                    {
                        marker = RequireObject(rawMarker, "An existing item marker must be an object.");
                        // An existing marker in the file may be updated but never relabeled as
                        // another specimen, world, boss or template.
                        RequireSameSpecimen(ReadMarker(marker), binding.Marker);
                    }
                    if (binding.Marker.OriginalMetadata != null)
                    {
                        RequireSameSpecimen(ReadMarker(binding.Marker.OriginalMetadata), binding.Marker);
                        if (marker == null) marker = CloneObject(binding.Marker.OriginalMetadata);
                        else MergeUnknown(marker, binding.Marker.OriginalMetadata, MarkerKnownFields);
                    }
                    item.Properties[ExtensionProperty] = WriteMarker(binding.Marker, marker);
                }
                string candidate = BossSaveJson.Serialize(root);
                // The output is re-read with the same rules. Anything short of Success, for
                // example a marker that no longer validates, discards the output.
                BossSaveDocumentReadResult verified = Read(candidate);
                if (verified.Status != BossSaveDocumentStatus.Success) throw Invalid(verified.Error);
                updatedJson = candidate;
                return true;
            }
            catch (FormatException ex) { error = ex.Message; return false; }
            catch (ArgumentException)
            {
                error = "A supplied save metadata DOM is malformed.";
                return false;
            }
        }

        /// <summary>
        /// Throws FormatException on any missing or out-of-range field. OriginalMetadata keeps the
        /// source object so a later write can preserve fields this code does not know.
        /// </summary>
        private static BossSavedItemMarker ReadMarker(BossSaveJsonObject metadata)
        {
            BossSaveJsonObject root = RequirePropertyObject(metadata, "rootScale");
            BossSaveJsonObject visual = RequirePropertyObject(metadata, "visualScale");
            BossSavedItemMarker marker = new BossSavedItemMarker
            {
                SpecimenId = RequireString(metadata, "specimenId"),
                WorldId = RequireString(metadata, "worldId"),
                BossId = RequireString(metadata, "bossId"),
                ContentVersion = RequireString(metadata, "contentVersion"),
                DefinitionDigest = RequireString(metadata, "definitionDigest"),
                TemplateItemId = (byte)RequireInteger(metadata, "templateItemId", byte.MaxValue),
                RootScaleX = RequireScale(root, "x"),
                RootScaleY = RequireScale(root, "y"),
                RootScaleZ = RequireScale(root, "z"),
                VisualScaleX = RequireScale(visual, "x"),
                VisualScaleY = RequireScale(visual, "y"),
                VisualScaleZ = RequireScale(visual, "z"),
                VisualActive = RequireBoolean(metadata, "visualActive"),
                OriginalMetadata = metadata
            };
            // sessionSettings is optional. When present, it is decoded for this marker's BossId.
            if (metadata.Properties.TryGetValue("sessionSettings", out BossSaveJsonValue rawSettings))
                marker.SessionSettings = BossSavedSessionSettings.Decode(rawSettings, marker.BossId);
            ValidateMarker(marker);
            return marker;
        }

        /// <summary>
        /// Shared by the encode and decode paths, so a marker built in code meets the same rules as
        /// one read from a save.
        /// </summary>
        private static void ValidateMarker(BossSavedItemMarker marker)
        {
            if (marker == null) throw Invalid("A specimen marker is null.");
            RequireCanonicalGuid(marker.SpecimenId);
            RequireCanonicalGuid(marker.WorldId);
            if (!BossDefinitionValidator.IsValidBossId(marker.BossId)) throw Invalid("The marker boss ID is invalid.");
            // ContentVersion must be 1 to 128 characters, with no surrounding whitespace and no
            // control characters.
            if (string.IsNullOrWhiteSpace(marker.ContentVersion) || marker.ContentVersion.Length > 128 ||
                marker.ContentVersion.Trim() != marker.ContentVersion)
                throw Invalid("The marker content version is invalid.");
            foreach (char c in marker.ContentVersion)
                if (char.IsControl(c)) throw Invalid("The marker content version contains control characters.");
            // The digest is exactly 64 hex digits. Either letter case is accepted here.
            if (marker.DefinitionDigest == null || marker.DefinitionDigest.Length != 64)
                throw Invalid("The marker definition digest is invalid.");
            foreach (char c in marker.DefinitionDigest)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    throw Invalid("The marker definition digest is invalid.");
            ValidateScale(marker.RootScaleX); ValidateScale(marker.RootScaleY); ValidateScale(marker.RootScaleZ);
            ValidateScale(marker.VisualScaleX); ValidateScale(marker.VisualScaleY); ValidateScale(marker.VisualScaleZ);
            // Encoding and then decoding applies the saved-settings rules, such as the count limit
            // and duplicate IDs, to in-memory values.
            if (marker.SessionSettings.Count != 0)
                BossSavedSessionSettings.Decode(
                    BossSavedSessionSettings.Encode(marker.SessionSettings), marker.BossId);
        }

        /// <summary>
        /// Binds a marker only to a live native item whose ItemID equals the marker's template.
        /// </summary>
        private static void ValidateMarkerAgainstItem(
            BossSavedItemMarker marker, string worldId, BossSaveJsonObject nativeItem)
        {
            ValidateMarker(marker);
            if (marker.WorldId != worldId) throw Invalid("The item marker belongs to another world.");
            if (!RequireBoolean(nativeItem, "Exists")) throw Invalid("A marker cannot bind to a nonexistent native item.");
            if (RequireInteger(nativeItem, "ItemID", byte.MaxValue) != marker.TemplateItemId)
                throw Invalid("The marker template does not match the native ItemID.");
        }

        /// <summary>
        /// Only the identity fields must match. Content version, digest, scales, visibility and
        /// settings may change.
        /// </summary>
        private static void RequireSameSpecimen(BossSavedItemMarker previous, BossSavedItemMarker current)
        {
            if (previous.SpecimenId != current.SpecimenId || previous.WorldId != current.WorldId ||
                previous.BossId != current.BossId || previous.TemplateItemId != current.TemplateItemId)
                throw Invalid("Existing specimen metadata cannot be relabeled as a different specimen or boss.");
        }

        /// <summary>
        /// Mutates and returns previous when it is given, so unknown fields survive. Known fields
        /// are always overwritten.
        /// </summary>
        private static BossSaveJsonObject WriteMarker(
            BossSavedItemMarker marker, BossSaveJsonObject previous)
        {
            BossSaveJsonObject metadata = previous ?? new BossSaveJsonObject();
            metadata.Properties["specimenId"] = new BossSaveJsonString(marker.SpecimenId);
            metadata.Properties["worldId"] = new BossSaveJsonString(marker.WorldId);
            metadata.Properties["bossId"] = new BossSaveJsonString(marker.BossId);
            metadata.Properties["contentVersion"] = new BossSaveJsonString(marker.ContentVersion);
            metadata.Properties["definitionDigest"] = new BossSaveJsonString(marker.DefinitionDigest);
            if (marker.SessionSettings.Count != 0)
                metadata.Properties["sessionSettings"] = BossSavedSessionSettings.Encode(marker.SessionSettings);
            else
                metadata.Properties.Remove("sessionSettings");
            metadata.Properties["templateItemId"] = Number(marker.TemplateItemId);
            metadata.Properties["rootScale"] = WriteScale(metadata, "rootScale", marker.RootScaleX, marker.RootScaleY, marker.RootScaleZ);
            metadata.Properties["visualScale"] = WriteScale(metadata, "visualScale", marker.VisualScaleX, marker.VisualScaleY, marker.VisualScaleZ);
            metadata.Properties["visualActive"] = new BossSaveJsonBoolean(marker.VisualActive);
            return metadata;
        }

        /// <summary>
        /// Reuses an existing scale object so that extra keys beside x, y and z are kept.
        /// </summary>
        private static BossSaveJsonObject WriteScale(
            BossSaveJsonObject parent, string key, double x, double y, double z)
        {
            BossSaveJsonObject scale = parent.Properties.TryGetValue(key, out BossSaveJsonValue value)
                ? RequireObject(value, "A scale must be an object.")
                : new BossSaveJsonObject();
            scale.Properties["x"] = Number(x);
            scale.Properties["y"] = Number(y);
            scale.Properties["z"] = Number(z);
            return scale;
        }

        /// <summary>
        /// Path indices are array positions, so non-object entries are skipped without shifting
        /// later indices. For example, WorldItems[3] stays index 3 even if entry 1 is null.
        /// </summary>
        private static Dictionary<NativeSavedItemPath, BossSaveJsonObject> CollectNativeItems(BossSaveJsonObject root)
        {
            Dictionary<NativeSavedItemPath, BossSaveJsonObject> result = new Dictionary<NativeSavedItemPath, BossSaveJsonObject>();
            BossSaveJsonArray worldItems = OptionalArray(root, "WorldItems");
            if (worldItems != null)
                for (int i = 0; i < worldItems.Items.Count; i++)
                    if (worldItems.Items[i] is BossSaveJsonObject entry && entry.Properties.TryGetValue("Item", out BossSaveJsonValue item) && item is BossSaveJsonObject itemObject)
                        result.Add(NativeSavedItemPath.WorldItem(i), itemObject);
            BossSaveJsonArray players = OptionalArray(root, "Players");
            if (players != null)
                for (int player = 0; player < players.Items.Count; player++)
                {
                    if (!(players.Items[player] is BossSaveJsonObject playerObject)) continue;
                    if (playerObject.Properties.TryGetValue("HeldItem", out BossSaveJsonValue held) && held is BossSaveJsonObject heldObject)
                        result.Add(NativeSavedItemPath.HeldItem(player), heldObject);
                    BossSaveJsonArray inventory = OptionalArray(playerObject, "InventoryItems");
                    if (inventory != null)
                        for (int slot = 0; slot < inventory.Items.Count; slot++)
                            if (inventory.Items[slot] is BossSaveJsonObject slotObject)
                                result.Add(NativeSavedItemPath.InventoryItem(player, slot), slotObject);
                }
            return result;
        }

        /// <summary>
        /// Uses an explicit stack so deeply nested saves cannot exhaust the call stack. Marker
        /// values are not descended into. The allowed set is matched by object identity.
        /// </summary>
        private static void ValidateExtensionLocations(
            BossSaveJsonObject root, Dictionary<NativeSavedItemPath, BossSaveJsonObject> items)
        {
            HashSet<BossSaveJsonObject> allowed = new HashSet<BossSaveJsonObject>(items.Values) { root };
            Stack<BossSaveJsonValue> stack = new Stack<BossSaveJsonValue>();
            stack.Push(root);
            while (stack.Count != 0)
            {
                BossSaveJsonValue value = stack.Pop();
                if (value is BossSaveJsonObject obj)
                {
                    foreach (KeyValuePair<string, BossSaveJsonValue> pair in obj.Properties)
                    {
                        if (pair.Key == ExtensionProperty)
                        {
                            if (!allowed.Contains(obj)) throw Invalid("API metadata appears outside a recognized native save path.");
                        }
                        else stack.Push(pair.Value);
                    }
                }
                else if (value is BossSaveJsonArray array) foreach (BossSaveJsonValue child in array.Items) stack.Push(child);
            }
        }

        private static BossSaveJsonArray OptionalArray(BossSaveJsonObject parent, string key)
        {
            // A missing collection or a JSON null counts as absent. Any other non-array shape is
            // rejected.
            if (!parent.Properties.TryGetValue(key, out BossSaveJsonValue value) || value is BossSaveJsonNull) return null;
            return value as BossSaveJsonArray ?? throw Invalid("A recognized native save collection has an incompatible shape.");
        }

        private static void ValidateLiveRecords(BossSaveJsonArray records)
        {
            // Records are kept opaque. Only the count, at most 128, and the object shape are
            // checked.
            if (records.Items.Count > MaxLiveRecords) throw Invalid("There are too many live encounter records.");
            foreach (BossSaveJsonValue value in records.Items)
                if (!(value is BossSaveJsonObject)) throw Invalid("A live encounter record must be an opaque object.");
        }

        /// <summary>
        /// Deep copy by serializing and parsing again, so the clone shares no nodes with its
        /// source.
        /// </summary>
        private static BossSaveJsonValue CloneValue(BossSaveJsonValue value)
        {
            if (!BossSaveJson.TryParse(BossSaveJson.Serialize(value), out BossSaveJsonValue clone, out string error))
                throw Invalid(error);
            return clone;
        }

        private static BossSaveJsonObject CloneObject(BossSaveJsonObject value)
            => (BossSaveJsonObject)CloneValue(value);

        private static void MergeUnknown(
            BossSaveJsonObject target, BossSaveJsonObject previous, HashSet<string> known)
        {
            // Known fields are never copied. This stops, for example, stale sessionSettings from
            // coming back after they were cleared.
            foreach (KeyValuePair<string, BossSaveJsonValue> pair in previous.Properties)
                if (!known.Contains(pair.Key) && !target.Properties.ContainsKey(pair.Key))
                    target.Properties.Add(pair.Key, CloneValue(pair.Value));
        }

        private static BossSaveJsonNumber Number(double value)
            => new BossSaveJsonNumber(value.ToString("R", CultureInfo.InvariantCulture));

        private static string RequireCanonicalGuid(string value)
        {
            // The round-trip comparison rejects braces, dashes and uppercase hex. The all-zero
            // GUID is rejected as well.
            if (value == null || !Guid.TryParseExact(value, "N", out Guid guid) ||
                guid == Guid.Empty || guid.ToString("N") != value)
                throw Invalid("A save identity must be a nonempty canonical lowercase GUID in N format.");
            return value;
        }
        private static string RequireString(BossSaveJsonObject obj, string key)
            => obj.Properties.TryGetValue(key, out BossSaveJsonValue value) && value is BossSaveJsonString text
                ? text.Value
                : throw Invalid("A required API metadata string is missing or malformed.");
        private static int RequireInteger(BossSaveJsonObject obj, string key, int maximum)
        {
            if (!obj.Properties.TryGetValue(key, out BossSaveJsonValue value) ||
                !(value is BossSaveJsonNumber number) ||
                !int.TryParse(number.Token, NumberStyles.None, CultureInfo.InvariantCulture, out int result) ||
                result < 0 || result > maximum)
                throw Invalid("A required bounded integer is missing or malformed.");
            return result;
        }
        private static bool RequireBoolean(BossSaveJsonObject obj, string key)
            => obj.Properties.TryGetValue(key, out BossSaveJsonValue value) && value is BossSaveJsonBoolean boolean
                ? boolean.Value
                : throw Invalid("A required boolean is missing or malformed.");
        private static BossSaveJsonObject RequirePropertyObject(BossSaveJsonObject obj, string key)
            => obj.Properties.TryGetValue(key, out BossSaveJsonValue value)
                ? RequireObject(value, "A required metadata object is malformed.")
                : throw Invalid("A required metadata object is missing.");
        private static BossSaveJsonObject RequireObject(BossSaveJsonValue value, string error)
            => value as BossSaveJsonObject ?? throw Invalid(error);
        private static double RequireScale(BossSaveJsonObject obj, string key)
        {
            if (!obj.Properties.TryGetValue(key, out BossSaveJsonValue value) ||
                !(value is BossSaveJsonNumber number) ||
                !double.TryParse(number.Token, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                throw Invalid("A scale component is missing or malformed.");
            ValidateScale(result);
            return result;
        }
        private static void ValidateScale(double value)
        {
            // Valid range is (0, 1000]. Zero, negatives, NaN and infinities are rejected.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 || value > 1000.0)
                throw Invalid("A scale component must be finite, positive and at most 1000.");
        }
        private static FormatException Invalid(string error) => new FormatException(error);
    }
}
