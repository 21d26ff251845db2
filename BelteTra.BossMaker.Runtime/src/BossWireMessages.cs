/*
 * Converts boss manifests, manifest verdicts, encounter snapshots and encounter-forget notices to
 * and from byte payloads carried in a FishNet broadcast. Each Encode method passes
 * BossWireProtocol.Encode a message kind and a delegate that writes fields through a
 * BossWireWriter. Each Decode method first checks the kind, reads the same fields in the same
 * order from a BossWireReader, validates them, and calls EnsureComplete after the last field.
 * Fields carry no tags, so every Write helper and its Read twin must keep the same order. Counts
 * are bounded on both sides, enums must be defined values, and required strings must be non-null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Serializing;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Broadcast value that FishNet sends. It pairs a message kind with the encoded payload, and
    /// every decoder here checks the kind before it reads the payload.
    /// </summary>
    internal readonly struct BossWireBroadcast : IBroadcast
    {
        /// <summary>
        /// The payload segment is stored as given. It therefore shares its backing array with the
        /// code that built it.
        /// </summary>
        internal BossWireBroadcast(BossWireMessageKind kind, ArraySegment<byte> payload)
        {
            Kind = kind;
            Payload = payload;
        }

        internal BossWireMessageKind Kind { get; }
        internal ArraySegment<byte> Payload { get; }
    }

    internal static class BossWireMessages
    {
        /// <summary>
        /// These limits are enforced by WriteCount when encoding and by ReadCount when decoding. A
        /// count above its limit is rejected before any array is sized from it, so a declared count
        /// can never make the decoder allocate more than these bounds.
        /// </summary>
        private const int MaximumDefinitions = 64;
        /// <summary>
        /// This limit applies per definition, and field paths within a definition are compacted
        /// relative to the field before them.
        /// </summary>
        private const int MaximumFieldsPerDefinition = 8192;
        private const int MaximumComponents = 128;
        private const int MaximumMappings = 64;

        /// <summary>
        /// Sent with the ManifestHello kind. The byte layout is set entirely by WriteManifest.
        /// </summary>
        internal static BossWireBroadcast EncodeManifest(
            BossRuntimeManifestDescriptor manifest)
        {
            return BossWireProtocol.Encode(
                BossWireMessageKind.ManifestHello,
                writer => WriteManifest(writer, manifest));
        }

        /// <summary>
        /// Accepts only ManifestHello. ReadManifest validates every field and rebuilds the
        /// canonical texts locally, and the completeness check runs only once the whole manifest
        /// has been read.
        /// </summary>
        internal static BossRuntimeManifestDescriptor DecodeManifest(
            BossWireBroadcast message)
        {
            RequireKind(message, BossWireMessageKind.ManifestHello);
            using (var reader = BossWireProtocol.Decode(message))
            {
                BossRuntimeManifestDescriptor value = ReadManifest(reader);
                reader.EnsureComplete();
                return value;
            }
        }

        /// <summary>
        /// Verdict layout: the compatible flag, the difference code as an Int32, then four strings
        /// in this order: path, message, server digest and client digest. DecodeVerdict reads them
        /// back in the same order.
        /// </summary>
        internal static BossWireBroadcast EncodeVerdict(BossManifestVerdict verdict)
        {
            return BossWireProtocol.Encode(
                BossWireMessageKind.ManifestVerdict,
                writer =>
                {
                    writer.WriteBoolean(verdict.Compatible);
                    writer.WriteInt32((int)verdict.Code);
                    writer.WriteString(verdict.Path);
                    writer.WriteString(verdict.Message);
                    writer.WriteString(verdict.ServerDigest);
                    writer.WriteString(verdict.ClientDigest);
                });
        }

        internal static BossManifestVerdict DecodeVerdict(BossWireBroadcast message)
        {
            RequireKind(message, BossWireMessageKind.ManifestVerdict);
            using (var reader = BossWireProtocol.Decode(message))
            {
                bool compatible = reader.ReadBoolean();
                // The code arrives as a raw Int32 and is accepted only if it is a defined
                // BossManifestDifferenceCode value.
                BossManifestDifferenceCode code = ReadEnum<BossManifestDifferenceCode>(
                    reader.ReadInt32(),
                    "manifest difference code");
                // Constructor arguments are evaluated left to right, so the four strings are read
                // in the order they were written. Each must be non-null.
                var verdict = new BossManifestVerdict(
                    compatible,
                    code,
                    Required(reader.ReadString(), "verdict path"),
                    Required(reader.ReadString(), "verdict message"),
                    Required(reader.ReadString(), "server manifest digest"),
                    Required(reader.ReadString(), "client manifest digest"));
                // The flag must agree with the code: compatible exactly when the code is None. For
                // example, compatible=true with any other code, or false with None, throws.
                if (compatible != (code == BossManifestDifferenceCode.None))
                {
                    throw new InvalidDataException(
                        "BossMakerAPI manifest verdict is internally inconsistent.");
                }
                reader.EnsureComplete();
                return verdict;
            }
        }

        /// <summary>
        /// A plain snapshot message is just the WriteSnapshot layout under the EncounterSnapshot
        /// kind.
        /// </summary>
        internal static BossWireBroadcast EncodeSnapshot(
            EncounterStateSnapshot snapshot)
        {
            return BossWireProtocol.Encode(
                BossWireMessageKind.EncounterSnapshot,
                writer => WriteSnapshot(writer, snapshot));
        }

        /// <summary>
        /// Restored layout: the snapshot, then a presence flag and a double for the native
        /// duration, then a presence flag and the marker written by BossPersistentPresentationWire.
        /// The marker defaults to null, and a null marker writes only a false flag.
        /// </summary>
        internal static BossWireBroadcast EncodeRestoredSnapshot(
            EncounterStateSnapshot snapshot,
            double? nativeDuration,
            BossSavedItemMarker marker = null)
        {
            return BossWireProtocol.Encode(
                BossWireMessageKind.RestoredEncounterSnapshot,
                writer =>
                {
                    WriteSnapshot(writer, snapshot);
                    writer.WriteBoolean(nativeDuration.HasValue);
                    if (nativeDuration.HasValue)
                    {
                        writer.WriteDouble(nativeDuration.Value);
                    }
                    writer.WriteBoolean(marker != null);
                    if (marker != null)
                    {
                        BossPersistentPresentationWire.Write(writer, marker);
                    }
                });
        }

        /// <summary>
        /// Overload for callers that do not need the marker. The marker is still read and checked
        /// against the snapshot's boss, then dropped.
        /// </summary>
        internal static EncounterStateSnapshot DecodeRestoredSnapshot(
            BossWireBroadcast message,
            out double? nativeDuration)
        {
            BossSavedItemMarker marker;
            return DecodeRestoredSnapshot(message, out nativeDuration, out marker);
        }

        internal static EncounterStateSnapshot DecodeRestoredSnapshot(
            BossWireBroadcast message,
            out double? nativeDuration,
            out BossSavedItemMarker marker)
        {
            RequireKind(message, BossWireMessageKind.RestoredEncounterSnapshot);
            using (BossWireReader reader = BossWireProtocol.Decode(message))
            {
                EncounterStateSnapshot snapshot = ReadSnapshot(reader);
                // The presence flag decides whether a double follows. A false flag leaves the
                // duration null.
                nativeDuration = reader.ReadBoolean() ? reader.ReadDouble() : (double?)null;
                // A present duration must pass CheckpointCopies.IsTime and be greater than 0 and
                // at most 86400. For example, 0.0 and 86400.5 throw, while 86400.0 passes. An
                // absent duration is not checked.
                if (nativeDuration.HasValue && (
                    !CheckpointCopies.IsTime(nativeDuration.Value) ||
                    nativeDuration.Value <= 0.0 || nativeDuration.Value > 86400.0))
                {
                    throw new InvalidDataException(
                        "Restored native boss duration is invalid.");
                }
                marker = reader.ReadBoolean()
                    ? BossPersistentPresentationWire.Read(reader)
                    : null;
                // A marker must name the same boss as the decoded snapshot, compared with string
                // ==, which is ordinal. A missing marker skips this check.
                if (marker != null && marker.BossId != snapshot.BossId)
                {
                    throw new InvalidDataException(
                        "Restored presentation belongs to a different boss.");
                }
                reader.EnsureComplete();
                return snapshot;
            }
        }

        /// <summary>
        /// The plain and restored snapshot kinds differ in their trailing fields. RequireKind keeps
        /// one from being decoded as the other.
        /// </summary>
        internal static EncounterStateSnapshot DecodeSnapshot(BossWireBroadcast message)
        {
            RequireKind(message, BossWireMessageKind.EncounterSnapshot);
            using (var reader = BossWireProtocol.Decode(message))
            {
                EncounterStateSnapshot value = ReadSnapshot(reader);
                reader.EnsureComplete();
                return value;
            }
        }

        /// <summary>
        /// Forget layout: the encounter ID string followed by the network object ID as an Int32.
        /// </summary>
        internal static BossWireBroadcast EncodeForget(
            string encounterId,
            int networkObjectId)
        {
            return BossWireProtocol.Encode(
                BossWireMessageKind.EncounterForget,
                writer =>
                {
                    writer.WriteString(encounterId);
                    writer.WriteInt32(networkObjectId);
                });
        }

        internal static BossEncounterForget DecodeForget(BossWireBroadcast message)
        {
            RequireKind(message, BossWireMessageKind.EncounterForget);
            using (var reader = BossWireProtocol.Decode(message))
            {
                string encounterId = Required(
                    reader.ReadString(),
                    "forgotten encounter ID");
                int networkObjectId = reader.ReadInt32();
                // Beyond being non-null, the ID must pass EncounterIdValidator and the object ID
                // must be zero or greater. For example, -1 throws and 0 is accepted.
                if (!EncounterIdValidator.Validate(encounterId).IsValid ||
                    networkObjectId < 0)
                {
                    throw new InvalidDataException(
                        "BossMakerAPI encounter-forget identity is invalid.");
                }
                reader.EnsureComplete();
                return new BossEncounterForget(encounterId, networkObjectId);
            }
        }

        /// <summary>
        /// The order of sections is fixed: header values, the three component lists, the
        /// definitions with their compacted fields, then the runtime mappings. ReadManifest
        /// consumes them in exactly this order.
        /// </summary>
        private static void WriteManifest(
            BossWireWriter writer,
            BossRuntimeManifestDescriptor value)
        {
            writer.WriteInt32(value.ProtocolVersion);
            writer.WriteString(value.BossMakerApiVersion);
            writer.WriteString(value.GameAssemblyMvid);
            // Each of the three component lists has its own count prefix, limited by
            // MaximumComponents.
            WriteComponents(writer, value.ContentPlugins);
            WriteComponents(writer, value.ActionProviders);
            WriteComponents(writer, value.RewardProviders);

            // The definition count is written first and checked against MaximumDefinitions before
            // any definition is written.
            WriteCount(writer, value.ContentManifest.Definitions.Count,
                MaximumDefinitions, "definitions");
            foreach (BossDefinitionManifestEntry definition in value.ContentManifest.Definitions)
            {
                writer.WriteString(definition.BossId);
                writer.WriteString(definition.DeclaredAssetIdentity);
                writer.WriteString(definition.DeclaredAssetDigest);
                WriteCount(writer, definition.Fields.Count,
                    MaximumFieldsPerDefinition, "definition fields");
                // Path compaction restarts from an empty previous path for each definition. Each
                // field is encoded relative to the field before it, so changing field order
                // changes the bytes of every later field in that definition.
                string previousPath = string.Empty;
                foreach (BossManifestField field in definition.Fields)
                {
                    // TryEncode turns the full path into a stable ID and a suffix relative to the
                    // previous path. If it fails, encoding throws rather than writing a partial
                    // field.
                    if (!BossManifestPathWireCodec.TryEncode(
                            previousPath,
                            field.Path,
                            out int stableId,
                            out string suffix,
                            out int previousSlot,
                            out int slot,
                            out string error))
                    {
                        throw new InvalidDataException(
                            "Cannot encode manifest field path: " + error);
                    }
                    writer.WriteInt32(stableId);
                    writer.WriteString(suffix);
                    writer.WriteInt32((int)field.Kind);
                    writer.WriteString(field.CanonicalValue);
                    // The previous path advances only after the field is written, so the next
                    // field is compacted against this one.
                    previousPath = field.Path;
                }
            }

            WriteCount(writer, value.Mappings.Count, MaximumMappings, "runtime mappings");
            foreach (BossRuntimeMappingDescriptor mapping in value.Mappings)
            {
                writer.WriteString(mapping.BossId);
                writer.WriteInt32((int)mapping.RegistrationState);
                // Collection and prefab IDs each become a presence flag followed, when present, by
                // an Int32.
                WriteNullableUInt16(writer, mapping.CollectionId);
                WriteNullableUInt16(writer, mapping.PrefabId);
                writer.WriteString(mapping.DefinitionDigest);
                writer.WriteString(mapping.DeclaredAssetIdentity);
                writer.WriteString(mapping.DeclaredAssetDigest);
                writer.WriteString(mapping.VerifiedAssetDigest);
                writer.WriteBoolean(mapping.AssetVerificationRequired);
            }
        }

        /// <summary>
        /// Mirrors WriteManifest field by field. It then rebuilds the canonical texts from the
        /// decoded data instead of reading them from the wire, and passes everything to
        /// BossRuntimeManifestDescriptor.Create.
        /// </summary>
        private static BossRuntimeManifestDescriptor ReadManifest(BossWireReader reader)
        {
            int protocolVersion = reader.ReadInt32();
            // Only a lower bound is checked here: 0 or any negative version throws.
            if (protocolVersion <= 0)
            {
                throw new InvalidDataException(
                    "BossMakerAPI manifest protocol must be positive.");
            }
            string apiVersion = Required(reader.ReadString(), "API version");
            string gameMvid = Required(reader.ReadString(), "game MVID");
            BossManifestComponentDescriptor[] contentPlugins = ReadComponents(reader);
            BossManifestComponentDescriptor[] actionProviders = ReadComponents(reader);
            BossManifestComponentDescriptor[] rewardProviders = ReadComponents(reader);

            // The array is sized from ReadCount, so at most MaximumDefinitions entries are
            // allocated.
            var definitions = new BossDefinitionManifestEntry[
                ReadCount(reader, MaximumDefinitions, "definitions")];
            for (int definitionIndex = 0; definitionIndex < definitions.Length;
                 definitionIndex++)
            {
                string bossId = Required(reader.ReadString(), "definition boss ID");
                string assetIdentity = Required(reader.ReadString(), "asset identity");
                string assetDigest = Required(
                    reader.ReadString(),
                    "declared asset digest");
                var fields = new BossManifestField[
                    ReadCount(reader, MaximumFieldsPerDefinition, "definition fields")];
                // Decoder state resets per definition to an empty path and slot 0 before the first
                // field, matching the encoder's reset.
                string previousPath = string.Empty;
                int previousSlot = 0;
                for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                {
                    int stableId = reader.ReadInt32();
                    string suffix = Required(
                        reader.ReadString(),
                        "manifest field path suffix");
                    // TryDecode rebuilds the full path from the previous path, stable ID, suffix
                    // and previous slot. It also reports the slot that the next field decodes
                    // against.
                    if (!BossManifestPathWireCodec.TryDecode(
                            previousPath,
                            stableId,
                            suffix,
                            previousSlot,
                            out string path,
                            out int slot,
                            out string error))
                    {
                        throw new InvalidDataException(string.Format(
                            "Definition '{0}' manifest field {1} has an invalid compact path: {2}",
                            bossId, fieldIndex, error));
                    }
                    // The field's kind and value are read after its path, matching the write order
                    // of stable ID, suffix, kind, then value.
                    fields[fieldIndex] = new BossManifestField(
                        path,
                        ReadEnum<BossManifestValueKind>(
                            reader.ReadInt32(),
                            "manifest field kind"),
                        Required(reader.ReadString(), "manifest field value"));
                    // Both the path and the slot carry forward; the next field cannot be decoded
                    // without them.
                    previousPath = path;
                    previousSlot = slot;
                }
                // The canonical text for the definition is computed here from the decoded fields,
                // in their received order.
                definitions[definitionIndex] = RebuildDefinition(
                    bossId,
                    assetIdentity,
                    assetDigest,
                    fields);
            }
            // Sorting by ordinal BossId puts duplicates side by side, so checking neighbours finds
            // them all. It also makes the content manifest text independent of wire order.
            // Example: IDs "b","a","b" sort to "a","b","b", and index 2 equals index 1, so
            // decoding throws.
            Array.Sort(definitions, (left, right) =>
                string.CompareOrdinal(left.BossId, right.BossId));
            for (int index = 1; index < definitions.Length; index++)
            {
                if (string.Equals(
                    definitions[index - 1].BossId,
                    definitions[index].BossId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Duplicate manifest definition '" + definitions[index].BossId + "'.");
                }
            }
            // Built only after sorting and the duplicate check, so the content text covers a
            // sorted list of unique definitions.
            BossContentManifest contentManifest = RebuildContentManifest(definitions);

            // Mappings stay in wire order. This method does not sort them or check them for
            // repeated boss IDs.
            var mappings = new BossRuntimeMappingDescriptor[
                ReadCount(reader, MaximumMappings, "runtime mappings")];
            for (int index = 0; index < mappings.Length; index++)
            {
                // Arguments are evaluated left to right, so these reads follow the mapping's write
                // order: boss ID, state, collection ID, prefab ID, four digests and identity
                // strings, then the verification flag.
                mappings[index] = new BossRuntimeMappingDescriptor(
                    Required(reader.ReadString(), "mapping boss ID"),
                    ReadEnum<BossRegistrationState>(
                        reader.ReadInt32(),
                        "registration state"),
                    ReadNullableUInt16(reader),
                    ReadNullableUInt16(reader),
                    Required(reader.ReadString(), "mapping definition digest"),
                    Required(reader.ReadString(), "mapping asset identity"),
                    Required(reader.ReadString(), "mapping declared asset digest"),
                    Required(reader.ReadString(), "mapping verified asset digest"),
                    reader.ReadBoolean());
            }

            return BossRuntimeManifestDescriptor.Create(
                gameMvid,
                contentManifest,
                contentPlugins,
                actionProviders,
                rewardProviders,
                mappings,
                apiVersion,
                protocolVersion);
        }

        /// <summary>
        /// Canonical definition text is built from a fixed tag, a fixed integer 10, the field
        /// count, then each field's path, kind and value in array order. Two definitions with the
        /// same fields in a different order therefore get different texts.
        /// </summary>
        private static BossDefinitionManifestEntry RebuildDefinition(
            string bossId,
            string assetIdentity,
            string assetDigest,
            BossManifestField[] fields)
        {
            var builder = new BossCanonicalTextBuilder("bossmaker-definition-manifest");
            builder.AddInt32(10);
            builder.AddInt32(fields.Length);
            foreach (BossManifestField field in fields)
            {
                builder.AddString(field.Path);
                builder.AddInt32((int)field.Kind);
                builder.AddString(field.CanonicalValue);
            }
            return new BossDefinitionManifestEntry(
                bossId,
                assetIdentity,
                assetDigest,
                fields,
                builder.ToString());
        }

        /// <summary>
        /// Content text is built from its own tag, the same fixed integer, the definition count,
        /// then each definition's canonical text in the order given. ReadManifest passes the
        /// definitions already sorted by BossId.
        /// </summary>
        private static BossContentManifest RebuildContentManifest(
            BossDefinitionManifestEntry[] definitions)
        {
            var builder = new BossCanonicalTextBuilder("bossmaker-content-manifest");
            builder.AddInt32(10);
            builder.AddInt32(definitions.Length);
            foreach (BossDefinitionManifestEntry definition in definitions)
            {
                builder.AddString(definition.CanonicalText);
            }
            return new BossContentManifest(definitions, builder.ToString());
        }

        /// <summary>
        /// Writes a count, then the ID, version and assembly digest of each component.
        /// </summary>
        private static void WriteComponents(
            BossWireWriter writer,
            IReadOnlyList<BossManifestComponentDescriptor> values)
        {
            WriteCount(writer, values.Count, MaximumComponents, "manifest components");
            foreach (BossManifestComponentDescriptor value in values)
            {
                writer.WriteString(value.Id);
                writer.WriteString(value.Version);
                writer.WriteString(value.AssemblyDigest);
            }
        }

        /// <summary>
        /// Reads a count-bounded array. All three strings of each component must be non-null.
        /// </summary>
        private static BossManifestComponentDescriptor[] ReadComponents(
            BossWireReader reader)
        {
            var values = new BossManifestComponentDescriptor[
                ReadCount(reader, MaximumComponents, "manifest components")];
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = new BossManifestComponentDescriptor(
                    Required(reader.ReadString(), "component ID"),
                    Required(reader.ReadString(), "component version"),
                    Required(reader.ReadString(), "component digest"));
            }
            return values;
        }

        /// <summary>
        /// Snapshot order: identity, seed, network object, lifecycle, revision/sequence/tick, time,
        /// active phase, phase entry time, phase lists, flags, optional ability, modifiers, then
        /// optional hook state. ReadSnapshot follows this exactly.
        /// </summary>
        private static void WriteSnapshot(
            BossWireWriter writer,
            EncounterStateSnapshot value)
        {
            writer.WriteString(value.EncounterId);
            writer.WriteString(value.BossId);
            writer.WriteInt32(value.DeterministicSeed);
            WriteNullableInt32(writer, value.NetworkObjectId);
            writer.WriteInt32((int)value.Lifecycle);
            writer.WriteInt64(value.Revision);
            writer.WriteInt64(value.Sequence);
            writer.WriteInt64(value.ServerTick);
            writer.WriteDouble(value.ServerTime);
            writer.WriteString(value.ActivePhaseId);
            writer.WriteInt32(value.ActivePhaseIndex);
            WriteNullableDouble(writer, value.ActivePhaseEnteredServerTime);
            // Both phase lists are limited by BossDefinitionValidator.MaximumPhases and written in
            // their own order.
            WriteCount(writer, value.EnteredPhaseIds.Count, BossDefinitionValidator.MaximumPhases, "entered phases");
            foreach (string phaseId in value.EnteredPhaseIds)
            {
                writer.WriteString(phaseId);
            }
            WriteCount(writer, value.ExitedPhaseIds.Count, BossDefinitionValidator.MaximumPhases, "exited phases");
            foreach (string phaseId in value.ExitedPhaseIds)
            {
                writer.WriteString(phaseId);
            }
            WriteCount(writer, value.PersistentFlags.Count, EncounterStateSnapshot.MaximumPersistentFlags, "persistent flags");
            // Flags are written in ordinal key order, so equal dictionaries produce the same bytes
            // whatever order they enumerate in.
            foreach (KeyValuePair<string, bool> flag in value.PersistentFlags
                .OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.WriteString(flag.Key);
                writer.WriteBoolean(flag.Value);
            }
            // The optional ability and hook state are each written as a presence flag followed,
            // when true, by their fields.
            writer.WriteBoolean(value.ActiveAbility != null);
            if (value.ActiveAbility != null)
            {
                WriteAbility(writer, value.ActiveAbility);
            }
            WriteCount(writer, value.ActiveModifiers.Count, EncounterStateSnapshot.MaximumActiveModifiers, "active modifiers");
            foreach (BossActiveModifierSnapshot modifier in value.ActiveModifiers)
            {
                WriteModifier(writer, modifier);
            }
            writer.WriteBoolean(value.HookState != null);
            if (value.HookState != null)
            {
                WriteHookState(writer, value.HookState);
            }
        }

        /// <summary>
        /// Mirrors WriteSnapshot. The encounter and boss IDs must be non-null, but the active phase
        /// ID is read as-is and may be null.
        /// </summary>
        private static EncounterStateSnapshot ReadSnapshot(BossWireReader reader)
        {
            string encounterId = Required(reader.ReadString(), "encounter ID");
            string bossId = Required(reader.ReadString(), "boss ID");
            int seed = reader.ReadInt32();
            int? networkObjectId = ReadNullableInt32(reader);
            var lifecycle = ReadEnum<EncounterLifecycleState>(
                reader.ReadInt32(),
                "encounter lifecycle");
            long revision = reader.ReadInt64();
            long sequence = reader.ReadInt64();
            long serverTick = reader.ReadInt64();
            double serverTime = reader.ReadDouble();
            string phaseId = reader.ReadString();
            int phaseIndex = reader.ReadInt32();
            // The phase entry time is read before the phase lists, matching the wire order,
            // although the constructor takes it after them.
            double? enteredAt = ReadNullableDouble(reader);
            var entered = new string[ReadCount(reader, BossDefinitionValidator.MaximumPhases, "entered phases")];
            for (int index = 0; index < entered.Length; index++)
            {
                entered[index] = Required(reader.ReadString(), "phase ID");
            }
            var exited = new string[ReadCount(reader, BossDefinitionValidator.MaximumPhases, "exited phases")];
            for (int index = 0; index < exited.Length; index++)
            {
                exited[index] = Required(reader.ReadString(), "exited phase ID");
            }
            int flagCount = ReadCount(reader, EncounterStateSnapshot.MaximumPersistentFlags, "persistent flags");
            // The dictionary uses ordinal keys. A repeated flag ID in the payload makes
            // Dictionary.Add throw ArgumentException.
            var flags = new Dictionary<string, bool>(flagCount, StringComparer.Ordinal);
            for (int index = 0; index < flagCount; index++)
            {
                flags.Add(
                    Required(reader.ReadString(), "persistent flag ID"),
                    reader.ReadBoolean());
            }
            EncounterAbilitySnapshot ability = reader.ReadBoolean()
                ? ReadAbility(reader)
                : null;
            var modifiers = new BossActiveModifierSnapshot[
                ReadCount(reader, EncounterStateSnapshot.MaximumActiveModifiers, "active modifiers")];
            for (int index = 0; index < modifiers.Length; index++)
            {
                modifiers[index] = ReadModifier(reader);
            }
            BossHookStateSnapshot hook = reader.ReadBoolean()
                ? ReadHookState(reader)
                : null;
            // The argument order differs from the wire order around the phase lists and entry
            // time. Keep the locals, not the read sequence, aligned with the constructor.
            return new EncounterStateSnapshot(
                encounterId,
                bossId,
                seed,
                networkObjectId,
                lifecycle,
                revision,
                sequence,
                serverTick,
                serverTime,
                phaseId,
                phaseIndex,
                entered,
                exited,
                enteredAt,
                flags,
                ability,
                modifiers,
                hook);
        }

        /// <summary>
        /// Modifier layout: ID, source action ID, source sequence, lifetime, five optional
        /// multipliers as flag-plus-single, phase ID, ability ID, then optional expiry time.
        /// </summary>
        private static void WriteModifier(
            BossWireWriter writer,
            BossActiveModifierSnapshot value)
        {
            writer.WriteString(value.ModifierId);
            writer.WriteString(value.SourceActionId);
            writer.WriteInt64(value.SourceSequence);
            writer.WriteInt32((int)value.Lifetime);
            WriteNullableSingle(writer, value.DamageMultiplier);
            WriteNullableSingle(writer, value.MovementSpeedMultiplier);
            WriteNullableSingle(writer, value.AttackCooldownMultiplier);
            WriteNullableSingle(writer, value.DashForceMultiplier);
            WriteNullableSingle(writer, value.DashIntervalMultiplier);
            writer.WriteString(value.PhaseId);
            writer.WriteString(value.AbilityId);
            WriteNullableDouble(writer, value.ExpiresAtServerTime);
        }

        private static BossActiveModifierSnapshot ReadModifier(BossWireReader reader)
        {
            // Only the modifier and source action IDs are required. The phase and ability IDs are
            // read without Required, so they may be null.
            return new BossActiveModifierSnapshot(
                Required(reader.ReadString(), "modifier ID"),
                Required(reader.ReadString(), "modifier source action ID"),
                reader.ReadInt64(),
                ReadEnum<BossModifierLifetime>(reader.ReadInt32(), "modifier lifetime"),
                ReadNullableSingle(reader),
                ReadNullableSingle(reader),
                ReadNullableSingle(reader),
                ReadNullableSingle(reader),
                ReadNullableSingle(reader),
                reader.ReadString(),
                reader.ReadString(),
                ReadNullableDouble(reader));
        }

        /// <summary>
        /// Hook layout: state, tension, stagger progress, hook count, entry time, optional primary
        /// owner, then optional end time.
        /// </summary>
        private static void WriteHookState(
            BossWireWriter writer,
            BossHookStateSnapshot value)
        {
            writer.WriteInt32((int)value.State);
            writer.WriteSingle(value.NormalizedTension);
            writer.WriteSingle(value.StaggerProgress);
            writer.WriteInt32(value.ActiveHookCount);
            writer.WriteDouble(value.StateEnteredServerTime);
            WriteEntityReference(writer, value.PrimaryHookOwner);
            WriteNullableDouble(writer, value.StateEndsServerTime);
        }

        private static BossHookStateSnapshot ReadHookState(BossWireReader reader)
        {
            // Reads happen left to right in the order written by WriteHookState. The owner and end
            // time each use their own presence flag.
            return new BossHookStateSnapshot(
                ReadEnum<BossHookLifecycleState>(reader.ReadInt32(), "hook lifecycle"),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadInt32(),
                reader.ReadDouble(),
                ReadEntityReference(reader),
                ReadNullableDouble(reader));
        }

        /// <summary>
        /// Ability layout: ID, sequence, four server times, state, optional target, optional
        /// geometry, then three optional vectors.
        /// </summary>
        private static void WriteAbility(
            BossWireWriter writer,
            EncounterAbilitySnapshot value)
        {
            writer.WriteString(value.AbilityId);
            writer.WriteInt64(value.Sequence);
            writer.WriteDouble(value.TelegraphServerTime);
            writer.WriteDouble(value.ResolveServerTime);
            writer.WriteDouble(value.ResolveEndServerTime);
            writer.WriteDouble(value.RecoveryEndServerTime);
            writer.WriteInt32((int)value.State);
            // The target's presence flag is written inline before WriteEntityReferenceValue,
            // giving the same bytes WriteEntityReference would.
            writer.WriteBoolean(value.Target != null);
            if (value.Target != null)
            {
                WriteEntityReferenceValue(writer, value.Target);
            }
            writer.WriteBoolean(value.Geometry != null);
            if (value.Geometry != null)
            {
                // Geometry is written as a kind followed by six singles in this order, and
                // ReadAbility reads them in the same order.
                writer.WriteInt32((int)value.Geometry.Kind);
                writer.WriteSingle(value.Geometry.Radius);
                writer.WriteSingle(value.Geometry.InnerRadius);
                writer.WriteSingle(value.Geometry.OuterRadius);
                writer.WriteSingle(value.Geometry.Length);
                writer.WriteSingle(value.Geometry.Width);
                writer.WriteSingle(value.Geometry.AngleDegrees);
            }
            WriteNullableVector3(writer, value.Origin);
            WriteNullableVector3(writer, value.Direction);
            WriteNullableVector3(writer, value.TargetPosition);
        }

        private static EncounterAbilitySnapshot ReadAbility(BossWireReader reader)
        {
            string abilityId = Required(reader.ReadString(), "ability ID");
            long sequence = reader.ReadInt64();
            double telegraph = reader.ReadDouble();
            double resolve = reader.ReadDouble();
            double resolveEnd = reader.ReadDouble();
            double recovery = reader.ReadDouble();
            // The state must be a defined EncounterAbilityState value.
            var state = ReadEnum<EncounterAbilityState>(
                reader.ReadInt32(),
                "ability state");
            EncounterEntityReference target = reader.ReadBoolean()
                ? ReadEntityReferenceValue(reader)
                : null;
            // The six singles are passed to the geometry constructor positionally. Their wire
            // order must therefore line up with that constructor's parameter order.
            EncounterGeometrySnapshot geometry = reader.ReadBoolean()
                ? new EncounterGeometrySnapshot(
                    ReadEnum<BossAbilityGeometryKind>(
                        reader.ReadInt32(),
                        "ability geometry"),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle())
                : null;
            Vector3? origin = ReadNullableVector3(reader);
            Vector3? direction = ReadNullableVector3(reader);
            Vector3? targetPosition = ReadNullableVector3(reader);
            return new EncounterAbilitySnapshot(
                abilityId,
                sequence,
                telegraph,
                resolve,
                resolveEnd,
                recovery,
                state,
                target,
                geometry,
                origin,
                direction,
                targetPosition);
        }

        /// <summary>
        /// A presence flag, then x, y and z as singles. A null vector costs only the flag.
        /// </summary>
        private static void WriteNullableVector3(
            BossWireWriter writer,
            Vector3? value)
        {
            writer.WriteBoolean(value.HasValue);
            if (!value.HasValue)
            {
                return;
            }
            writer.WriteSingle(value.Value.x);
            writer.WriteSingle(value.Value.y);
            writer.WriteSingle(value.Value.z);
        }

        private static Vector3? ReadNullableVector3(BossWireReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            return new Vector3(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
        }

        /// <summary>
        /// An optional entity reference written as a presence flag plus the value. Hook state uses
        /// it for the primary owner.
        /// </summary>
        private static void WriteEntityReference(
            BossWireWriter writer,
            EncounterEntityReference value)
        {
            writer.WriteBoolean(value != null);
            if (value != null)
            {
                WriteEntityReferenceValue(writer, value);
            }
        }

        /// <summary>
        /// Writes the value with no presence flag. Callers that allow null must write the flag
        /// first.
        /// </summary>
        private static void WriteEntityReferenceValue(
            BossWireWriter writer,
            EncounterEntityReference value)
        {
            writer.WriteString(value.EntityId);
            WriteNullableInt32(writer, value.NetworkObjectId);
        }

        /// <summary>
        /// Reads the presence flag, then the value only when the flag is true.
        /// </summary>
        private static EncounterEntityReference ReadEntityReference(BossWireReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            return ReadEntityReferenceValue(reader);
        }

        /// <summary>
        /// The entity ID must be non-null. The network object ID is optional.
        /// </summary>
        private static EncounterEntityReference ReadEntityReferenceValue(BossWireReader reader)
        {
            return new EncounterEntityReference(
                Required(reader.ReadString(), "entity reference"),
                ReadNullableInt32(reader));
        }

        /// <summary>
        /// Checking counts on the encode side stops a message from being sent that ReadCount would
        /// reject.
        /// </summary>
        private static void WriteCount(
            BossWireWriter writer,
            int count,
            int maximum,
            string name)
        {
            if (count < 0 || count > maximum)
            {
                throw new InvalidDataException(
                    "BossMakerAPI " + name + " count is invalid.");
            }
            writer.WriteInt32(count);
        }

        /// <summary>
        /// Rejects a negative count or one above the maximum before the caller sizes an array. For
        /// example, a definitions count of 65 throws because the limit is 64.
        /// </summary>
        private static int ReadCount(
            BossWireReader reader,
            int maximum,
            string name)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum)
            {
                throw new InvalidDataException(
                    "BossMakerAPI " + name + " count is invalid.");
            }
            return count;
        }

        /// <summary>
        /// The nullable helpers write a presence boolean, then the value only if present. For
        /// example, null writes one false flag, and 5 writes true followed by Int32 5.
        /// </summary>
        private static void WriteNullableInt32(
            BossWireWriter writer,
            int? value)
        {
            writer.WriteBoolean(value.HasValue);
            if (value.HasValue)
            {
                writer.WriteInt32(value.Value);
            }
        }

        private static int? ReadNullableInt32(BossWireReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadInt32() : (int?)null;
        }

        private static void WriteNullableSingle(
            BossWireWriter writer,
            float? value)
        {
            writer.WriteBoolean(value.HasValue);
            if (value.HasValue)
            {
                writer.WriteSingle(value.Value);
            }
        }

        private static float? ReadNullableSingle(BossWireReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadSingle() : (float?)null;
        }

        private static void WriteNullableDouble(
            BossWireWriter writer,
            double? value)
        {
            writer.WriteBoolean(value.HasValue);
            if (value.HasValue)
            {
                writer.WriteDouble(value.Value);
            }
        }

        private static double? ReadNullableDouble(BossWireReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadDouble() : (double?)null;
        }

        /// <summary>
        /// The ushort is widened and written as an Int32 after its flag. ReadNullableUInt16 narrows
        /// it back.
        /// </summary>
        private static void WriteNullableUInt16(
            BossWireWriter writer,
            ushort? value)
        {
            writer.WriteBoolean(value.HasValue);
            if (value.HasValue)
            {
                writer.WriteInt32(value.Value);
            }
        }

        /// <summary>
        /// A present value must fit 0 to 65535 before it is narrowed. For example, 70000 or -1
        /// throws rather than wrapping.
        /// </summary>
        private static ushort? ReadNullableUInt16(BossWireReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            int value = reader.ReadInt32();
            if (value < 0 || value > ushort.MaxValue)
            {
                throw new InvalidDataException(
                    "BossMakerAPI UInt16 value is outside its valid range.");
            }
            return (ushort)value;
        }

        /// <summary>
        /// Validates the raw integer with Enum.IsDefined before converting it. Any integer that is
        /// not a declared member throws, and the message names the field and value.
        /// </summary>
        private static T ReadEnum<T>(int value, string name) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new InvalidDataException(string.Format(
                    "Unknown BossMakerAPI {0} {1}.", name, value));
            }
            return (T)Enum.ToObject(typeof(T), value);
        }

        /// <summary>
        /// Only null is rejected; any other string is returned unchanged.
        /// </summary>
        private static string Required(string value, string name)
        {
            return value ?? throw new InvalidDataException(
                "BossMakerAPI " + name + " cannot be null.");
        }

        /// <summary>
        /// Runs before any payload bytes are read, so a message of another kind fails with a
        /// descriptive error instead of being misparsed.
        /// </summary>
        private static void RequireKind(
            BossWireBroadcast message,
            BossWireMessageKind expected)
        {
            if (message.Kind != expected)
            {
                throw new InvalidDataException(string.Format(
                    "BossMakerAPI wire message kind {0} cannot be decoded as {1}.",
                    message.Kind,
                    expected));
            }
        }
    }
}
