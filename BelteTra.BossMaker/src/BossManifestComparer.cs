/*
 * Decides whether two peers' boss manifests agree and reports the first disagreement it finds as
 * one comparison result. That result carries a difference code, a dotted path, both values as
 * invariant-culture text and a message. Both public Compare overloads run a fixed chain of checks
 * and stop at the first non-null result; each private helper returns null when its part agrees.
 * The runtime overload reuses the content checks and then adds component lists, mapping coverage,
 * per-mapping state and asset verification. Coverage validation has to run before the mapping
 * comparison, because that comparison looks up each mapping's definition and throws if it is
 * absent.
 */
using System;
using System.Globalization;

namespace BelteTra.BossMaker
{
    public static class BossManifestComparer
    {
        /// <summary>
        /// Placeholder value shown on the side that lacks an entry, field, ID or digest.
        /// </summary>
        private const string Missing = "<missing>";
        /// <summary>
        /// Placeholder shown in coverage differences for the side that does have a mapping, since
        /// the mapping itself is not rendered.
        /// </summary>
        private const string Present = "<present>";
        /// <summary>
        /// Compares content manifests only, in this order: schema version, each definition, then
        /// the overall canonical digest. A specific definition or field difference is therefore
        /// reported ahead of a bare digest mismatch. Throws ArgumentNullException for either null
        /// argument and returns the shared Compatible instance when everything agrees.
        /// </summary>
        public static BossManifestComparison Compare(BossContentManifest local, BossContentManifest remote)
        {
            if (local == null) { throw new ArgumentNullException("local"); }
            if (remote == null) { throw new ArgumentNullException("remote"); }
            // A schema mismatch returns before any definition is walked, so entries under
            // different schemas are never compared field by field.
            if (local.SchemaVersion != remote.SchemaVersion)
            {
                return Difference(BossManifestDifferenceCode.SchemaVersionMismatch, "schemaVersion", local.SchemaVersion, remote.SchemaVersion);
            }
            var definitions = CompareDefinitions(local.Definitions, remote.Definitions);
            if (definitions != null) { return definitions; }
            // Checked last, so it only surfaces when every definition already matches.
            if (!Equal(local.CanonicalDigest, remote.CanonicalDigest))
            {
                return Difference(BossManifestDifferenceCode.ContentDigestMismatch, "canonicalDigest", local.CanonicalDigest, remote.CanonicalDigest);
            }
            return Compatible;
        }
        /// <summary>
        /// Compares full runtime descriptors in this order: protocol version, schema version, API
        /// version, game assembly MVID, the three component lists, content definitions and content
        /// digest, mapping coverage, per-mapping details, and finally the descriptor-wide canonical
        /// digest. The first differing check decides the reported code, so reordering these steps
        /// changes which problem peers see when several exist at once.
        /// </summary>
        public static BossManifestComparison Compare(BossRuntimeManifestDescriptor local, BossRuntimeManifestDescriptor remote)
        {
            if (local == null) { throw new ArgumentNullException("local"); }
            if (remote == null) { throw new ArgumentNullException("remote"); }
            if (local.ProtocolVersion != remote.ProtocolVersion)
            {
                return Difference(BossManifestDifferenceCode.ProtocolVersionMismatch, "protocolVersion", local.ProtocolVersion, remote.ProtocolVersion);
            }
            if (local.SchemaVersion != remote.SchemaVersion)
            {
                return Difference(BossManifestDifferenceCode.SchemaVersionMismatch, "schemaVersion", local.SchemaVersion, remote.SchemaVersion);
            }
            if (!Equal(local.BossMakerApiVersion, remote.BossMakerApiVersion))
            {
                return Difference(BossManifestDifferenceCode.BossMakerApiVersionMismatch, "bossMakerApiVersion", local.BossMakerApiVersion, remote.BossMakerApiVersion);
            }
            if (!Equal(local.GameAssemblyMvid, remote.GameAssemblyMvid))
            {
                return Difference(BossManifestDifferenceCode.GameAssemblyMvidMismatch, "gameAssemblyMvid", local.GameAssemblyMvid, remote.GameAssemblyMvid);
            }
            // Component lists are compared in a fixed order (content plugins, action providers,
            // reward providers), and each call passes its own path prefix and four difference
            // codes.
            var contentPlugins = CompareComponents(local.ContentPlugins, remote.ContentPlugins, "contentPlugins", BossManifestDifferenceCode.ContentPluginMissingLocally, BossManifestDifferenceCode.ContentPluginMissingRemotely, BossManifestDifferenceCode.ContentPluginVersionMismatch, BossManifestDifferenceCode.ContentPluginDigestMismatch);
            if (contentPlugins != null) { return contentPlugins; }
            var actionProviders = CompareComponents(local.ActionProviders, remote.ActionProviders, "actionProviders", BossManifestDifferenceCode.ActionProviderMissingLocally, BossManifestDifferenceCode.ActionProviderMissingRemotely, BossManifestDifferenceCode.ActionProviderVersionMismatch, BossManifestDifferenceCode.ActionProviderDigestMismatch);
            if (actionProviders != null) { return actionProviders; }
            var rewardProviders = CompareComponents(local.RewardProviders, remote.RewardProviders, "rewardProviders", BossManifestDifferenceCode.RewardProviderMissingLocally, BossManifestDifferenceCode.RewardProviderMissingRemotely, BossManifestDifferenceCode.RewardProviderVersionMismatch, BossManifestDifferenceCode.RewardProviderDigestMismatch);
            if (rewardProviders != null) { return rewardProviders; }
            // Once this walk passes, both peers hold the same boss IDs at the same positions, so
            // the union of IDs built in the coverage step equals either side's set.
            var definitions = CompareDefinitions(local.ContentManifest.Definitions, remote.ContentManifest.Definitions);
            if (definitions != null) { return definitions; }
            if (!Equal(local.ContentManifest.CanonicalDigest, remote.ContentManifest.CanonicalDigest))
            {
                return Difference(BossManifestDifferenceCode.ContentDigestMismatch, "contentManifest.canonicalDigest", local.ContentManifest.CanonicalDigest, remote.ContentManifest.CanonicalDigest);
            }
            // Must precede CompareMappings. It guarantees that each mapping has a definition on
            // its own side, a condition GetDefinition otherwise enforces by throwing.
            var coverage = ValidateMappingCoverage(local, remote);
            if (coverage != null) { return coverage; }
            var mappings = CompareMappings(local, remote);
            if (mappings != null) { return mappings; }
            // Reached only when every finer check agrees, so a difference here means the
            // descriptors differ in a way the preceding checks did not single out.
            if (!Equal(local.CanonicalDigest, remote.CanonicalDigest))
            {
                return Difference(BossManifestDifferenceCode.CanonicalDigestMismatch, "canonicalDigest", local.CanonicalDigest, remote.CanonicalDigest);
            }
            return Compatible;
        }
        /// <summary>
        /// Walks two component lists in step and reports the first entry whose ID, version or
        /// assembly digest differs. The four codes let the same walk serve plugins, action
        /// providers and reward providers. Both indexes advance together and any difference returns
        /// at once, so this is effectively a positional comparison. With lists in ordinal ID order,
        /// the sign of the ID comparison tells which side lacks the entry: for local [a, b] and
        /// remote [b], index 0 compares a with b, gets a negative result and reports path[a] as
        /// missing remotely.
        /// </summary>
        private static BossManifestComparison CompareComponents(System.Collections.Generic.IReadOnlyList<BossManifestComponentDescriptor> local, System.Collections.Generic.IReadOnlyList<BossManifestComponentDescriptor> remote, string path, BossManifestDifferenceCode missingLocally, BossManifestDifferenceCode missingRemotely, BossManifestDifferenceCode versionMismatch, BossManifestDifferenceCode digestMismatch)
        {
            for (int localIndex = 0, remoteIndex = 0; localIndex < local.Count || remoteIndex < remote.Count; localIndex++, remoteIndex++)
            {
                // One list has run out, so the leftover entry on the other side is reported as
                // missing from the shorter side.
                if (localIndex >= local.Count)
                {
                    return Difference(missingLocally, path + "[" + remote[remoteIndex].Id + "]", Missing, remote[remoteIndex].Id);
                }
                if (remoteIndex >= remote.Count)
                {
                    return Difference(missingRemotely, path + "[" + local[localIndex].Id + "]", local[localIndex].Id, Missing);
                }
                var localComponent = local[localIndex];
                var remoteComponent = remote[remoteIndex];
                // Ordinal comparison keeps the ordering independent of culture.
                var comparison = string.CompareOrdinal(localComponent.Id, remoteComponent.Id);
                if (comparison < 0)
                {
                    return Difference(missingRemotely, path + "[" + localComponent.Id + "]", localComponent.Id, Missing);
                }
                if (comparison > 0)
                {
                    return Difference(missingLocally, path + "[" + remoteComponent.Id + "]", Missing, remoteComponent.Id);
                }
                // Versions and digests are compared ordinally, so values differing only in letter
                // case count as a mismatch.
                if (!Equal(localComponent.Version, remoteComponent.Version))
                {
                    return Difference(versionMismatch, path + "[" + localComponent.Id + "].version", localComponent.Version, remoteComponent.Version);
                }
                if (!Equal(localComponent.AssemblyDigest, remoteComponent.AssemblyDigest))
                {
                    return Difference(digestMismatch, path + "[" + localComponent.Id + "].assemblyDigest", localComponent.AssemblyDigest, remoteComponent.AssemblyDigest);
                }
            }
            return null;
        }
        /// <summary>
        /// Uses the same step-by-step walk as CompareComponents, keyed by BossId. A matching ID
        /// then goes through the field-by-field check before the per-definition digest, so a
        /// concrete field path is reported ahead of a digest difference. Returns null only when
        /// both lists have equal length and agree at every position.
        /// </summary>
        private static BossManifestComparison CompareDefinitions(System.Collections.Generic.IReadOnlyList<BossDefinitionManifestEntry> local, System.Collections.Generic.IReadOnlyList<BossDefinitionManifestEntry> remote)
        {
            for (int localIndex = 0, remoteIndex = 0; localIndex < local.Count || remoteIndex < remote.Count; localIndex++, remoteIndex++)
            {
                if (localIndex >= local.Count)
                {
                    return Difference(BossManifestDifferenceCode.DefinitionMissingLocally, "definitions[" + remote[remoteIndex].BossId + "]", Missing, remote[remoteIndex].BossId);
                }
                if (remoteIndex >= remote.Count)
                {
                    return Difference(BossManifestDifferenceCode.DefinitionMissingRemotely, "definitions[" + local[localIndex].BossId + "]", local[localIndex].BossId, Missing);
                }
                var localDefinition = local[localIndex];
                var remoteDefinition = remote[remoteIndex];
                var comparison = string.CompareOrdinal(localDefinition.BossId, remoteDefinition.BossId);
                if (comparison < 0)
                {
                    return Difference(BossManifestDifferenceCode.DefinitionMissingRemotely, "definitions[" + localDefinition.BossId + "]", localDefinition.BossId, Missing);
                }
                if (comparison > 0)
                {
                    return Difference(BossManifestDifferenceCode.DefinitionMissingLocally, "definitions[" + remoteDefinition.BossId + "]", Missing, remoteDefinition.BossId);
                }
                var fields = CompareFields(localDefinition, remoteDefinition);
                if (fields != null) { return fields; }
                if (!Equal(localDefinition.DefinitionDigest, remoteDefinition.DefinitionDigest))
                {
                    return Difference(BossManifestDifferenceCode.DefinitionDigestMismatch, "definitions[" + localDefinition.BossId + "].definitionDigest", localDefinition.DefinitionDigest, remoteDefinition.DefinitionDigest);
                }
            }
            return null;
        }
        /// <summary>
        /// Compares the two definitions' fields by position, up to the longer list's length. A
        /// field absent at some index on one side is treated as null and rendered as the missing
        /// placeholder. A pair matches only if path, kind and canonical value all agree ordinally.
        /// Example: local [stats.hp] and remote [stats.hp, stats.armor] agree at index 0, then
        /// index 1 reports definitions[id].stats.armor as DefinitionStatMismatch with local value
        /// &lt;missing&gt;.
        /// </summary>
        private static BossManifestComparison CompareFields(BossDefinitionManifestEntry local, BossDefinitionManifestEntry remote)
        {
            var count = Math.Max(local.Fields.Count, remote.Fields.Count);
            for (var i = 0; i < count; i++)
            {
                var localField = i < local.Fields.Count ? local.Fields[i] : null;
                var remoteField = i < remote.Fields.Count ? remote.Fields[i] : null;
                if (localField != null && remoteField != null &&
                    Equal(localField.Path, remoteField.Path) &&
                    localField.Kind == remoteField.Kind &&
                    Equal(localField.CanonicalValue, remoteField.CanonicalValue))
                {
                    continue;
                }
                // The reported path comes from the local field, falls back to the remote one, and
                // falls back to fixed text so it is never null.
                var fieldPath = localField?.Path ?? remoteField?.Path ?? "unknown";
                var path = "definitions[" + local.BossId + "]." + fieldPath;
                var localValue = localField == null ? Missing : FormatField(localField);
                var remoteValue = remoteField == null ? Missing : FormatField(remoteField);
                // The difference code is picked from the field path, so a changed stat and a
                // changed phase get different codes.
                return Difference(ClassifyDefinitionField(fieldPath), path, localValue, remoteValue);
            }
            return null;
        }
        /// <summary>
        /// Builds the ordinal-sorted union of boss IDs from both peers' definitions and requires
        /// each ID to have a mapping on both sides. IDs are checked in sorted order, so the
        /// reported ID is the ordinally smallest gap. It then requires each mapping on either side
        /// to have a definition in that side's own content manifest. A repeated BossId within one
        /// peer's mappings throws ArgumentException from MappingDictionary instead of producing a
        /// difference.
        /// </summary>
        private static BossManifestComparison ValidateMappingCoverage(BossRuntimeManifestDescriptor local, BossRuntimeManifestDescriptor remote)
        {
            var ids = new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
            foreach (var definition in local.ContentManifest.Definitions) { ids.Add(definition.BossId); }
            foreach (var definition in remote.ContentManifest.Definitions) { ids.Add(definition.BossId); }
            var localMappings = MappingDictionary(local.Mappings);
            var remoteMappings = MappingDictionary(remote.Mappings);
            foreach (var id in ids)
            {
                var localHas = localMappings.ContainsKey(id);
                var remoteHas = remoteMappings.ContainsKey(id);
                // An ID mapped by neither peer is checked first, so it gets its own code rather
                // than being reported as missing on one side.
                if (!localHas && !remoteHas) { return Difference(BossManifestDifferenceCode.RuntimeMappingMissingOnBothPeers, "mappings[" + id + "]", Missing, Missing); }
                if (!localHas) { return Difference(BossManifestDifferenceCode.RuntimeMappingMissingLocally, "mappings[" + id + "]", Missing, Present); }
                if (!remoteHas) { return Difference(BossManifestDifferenceCode.RuntimeMappingMissingRemotely, "mappings[" + id + "]", Present, Missing); }
            }
            foreach (var mapping in local.Mappings)
            {
                BossDefinitionManifestEntry definition;
                if (!local.ContentManifest.TryGetDefinition(mapping.BossId, out definition))
                {
                    return Difference(BossManifestDifferenceCode.RuntimeMappingWithoutDefinitionLocally, "mappings[" + mapping.BossId + "]", mapping.BossId, Missing);
                }
            }
            foreach (var mapping in remote.Mappings)
            {
                BossDefinitionManifestEntry definition;
                if (!remote.ContentManifest.TryGetDefinition(mapping.BossId, out definition))
                {
                    return Difference(BossManifestDifferenceCode.RuntimeMappingWithoutDefinitionRemotely, "mappings[" + mapping.BossId + "]", Missing, mapping.BossId);
                }
            }
            return null;
        }
        /// <summary>
        /// Compares mappings pairwise by list position, using the local BossId for the path. Per
        /// pair the order is: pending registration, state mismatch, incomplete registered IDs, each
        /// side's mapping digest against its own definition, the cross-peer digest, each side's
        /// asset declaration against its own definition, asset verification, then collection and
        /// prefab IDs.
        /// </summary>
        private static BossManifestComparison CompareMappings(BossRuntimeManifestDescriptor local, BossRuntimeManifestDescriptor remote)
        {
            // Coverage validation leaves each side with one mapping per shared boss ID, so both
            // lists have the same length here and the local count bounds both.
            for (var index = 0; index < local.Mappings.Count; index++)
            {
                var l = local.Mappings[index];
                var r = remote.Mappings[index];
                var path = "mappings[" + l.BossId + "]";
                // Pending is treated as unfinished registration. It is reported before any
                // state mismatch so that a peer still registering is not shown as disagreeing.
                if (l.RegistrationState == BossRegistrationState.Pending && r.RegistrationState == BossRegistrationState.Pending)
                {
                    return Difference(BossManifestDifferenceCode.RegistrationStateNotTerminalOnBothPeers, path + ".registrationState", l.RegistrationState, r.RegistrationState);
                }
                if (l.RegistrationState == BossRegistrationState.Pending)
                {
                    return Difference(BossManifestDifferenceCode.RegistrationStateNotTerminalLocally, path + ".registrationState", l.RegistrationState, r.RegistrationState);
                }
                if (r.RegistrationState == BossRegistrationState.Pending)
                {
                    return Difference(BossManifestDifferenceCode.RegistrationStateNotTerminalRemotely, path + ".registrationState", l.RegistrationState, r.RegistrationState);
                }
                if (l.RegistrationState != r.RegistrationState)
                {
                    return Difference(BossManifestDifferenceCode.RegistrationStateMismatch, path + ".registrationState", l.RegistrationState, r.RegistrationState);
                }
                // A Registered mapping must carry both collection and prefab IDs. Both sides are
                // shown as collection:prefab, for example 12:<missing>.
                if (l.RegistrationState == BossRegistrationState.Registered && (l.CollectionId == null || l.PrefabId == null))
                {
                    return Difference(BossManifestDifferenceCode.RegisteredMappingIncompleteLocally, path, MappingValue(l), MappingValue(r));
                }
                if (r.RegistrationState == BossRegistrationState.Registered && (r.CollectionId == null || r.PrefabId == null))
                {
                    return Difference(BossManifestDifferenceCode.RegisteredMappingIncompleteRemotely, path, MappingValue(l), MappingValue(r));
                }
                // GetDefinition throws if the ID has no definition, a case coverage validation has
                // already ruled out.
                var localDefinition = GetDefinition(local.ContentManifest, l.BossId);
                var remoteDefinition = GetDefinition(remote.ContentManifest, r.BossId);
                // Each side's mapping digest is checked against its own definition first.
                if (!Equal(l.DefinitionDigest, localDefinition.DefinitionDigest))
                {
                    return Difference(BossManifestDifferenceCode.MappingDefinitionDigestMismatchLocally, path + ".definitionDigest", l.DefinitionDigest, localDefinition.DefinitionDigest);
                }
                if (!Equal(r.DefinitionDigest, remoteDefinition.DefinitionDigest))
                {
                    return Difference(BossManifestDifferenceCode.MappingDefinitionDigestMismatchRemotely, path + ".definitionDigest", remoteDefinition.DefinitionDigest, r.DefinitionDigest);
                }
                // The cross-peer digest check runs after both self-consistency checks, so a stale
                // mapping on one side is reported as that side's problem first.
                if (!Equal(l.DefinitionDigest, r.DefinitionDigest))
                {
                    return Difference(BossManifestDifferenceCode.MappingDefinitionDigestMismatch, path + ".definitionDigest", l.DefinitionDigest, r.DefinitionDigest);
                }
                // Identity and digest are checked together and rendered as identity|digest.
                if (!Equal(l.DeclaredAssetIdentity, localDefinition.DeclaredAssetIdentity) || !Equal(l.DeclaredAssetDigest, localDefinition.DeclaredAssetDigest))
                {
                    return Difference(BossManifestDifferenceCode.MappingAssetDeclarationMismatchLocally, path + ".assetDeclaration", AssetDeclaration(l), AssetDeclaration(localDefinition));
                }
                if (!Equal(r.DeclaredAssetIdentity, remoteDefinition.DeclaredAssetIdentity) || !Equal(r.DeclaredAssetDigest, remoteDefinition.DeclaredAssetDigest))
                {
                    return Difference(BossManifestDifferenceCode.MappingAssetDeclarationMismatchRemotely, path + ".assetDeclaration", AssetDeclaration(remoteDefinition), AssetDeclaration(r));
                }
                // Asset verification is checked only after both declarations agree with their
                // definitions.
                var assets = ValidateAsset(l, r, path);
                if (assets != null) { return assets; }
                // Nullable ushort inequality holds when exactly one side is null or the values
                // differ; null renders as the missing placeholder.
                if (l.CollectionId != r.CollectionId) { return Difference(BossManifestDifferenceCode.CollectionIdMismatch, path + ".collectionId", Nullable(l.CollectionId), Nullable(r.CollectionId)); }
                if (l.PrefabId != r.PrefabId) { return Difference(BossManifestDifferenceCode.PrefabIdMismatch, path + ".prefabId", Nullable(l.PrefabId), Nullable(r.PrefabId)); }
            }
            return null;
        }
        /// <summary>
        /// Checks asset verification for one mapping pair, and both sides must agree on whether
        /// verification is required. When it is not required, only the verified digests are
        /// compared. When it is, each side's status is checked in the order not declared, not
        /// verified, digest mismatch (local before remote), then the two verified digests must
        /// match. Example: a local mapping with declared digest D and no verified digest has status
        /// NotVerified and yields AssetDigestNotVerifiedLocally.
        /// </summary>
        private static BossManifestComparison ValidateAsset(BossRuntimeMappingDescriptor local, BossRuntimeMappingDescriptor remote, string path)
        {
            if (local.AssetVerificationRequired != remote.AssetVerificationRequired)
            {
                return Difference(BossManifestDifferenceCode.AssetVerificationRequirementMismatch, path + ".assetVerificationRequired", local.AssetVerificationRequired, remote.AssetVerificationRequired);
            }
            if (!local.AssetVerificationRequired)
            {
                if (!Equal(local.VerifiedAssetDigest, remote.VerifiedAssetDigest))
                {
                    return Difference(BossManifestDifferenceCode.VerifiedAssetDigestMismatch, path + ".verifiedAssetDigest", local.VerifiedAssetDigest, remote.VerifiedAssetDigest);
                }
                return null;
            }
            if (local.AssetVerificationStatus == BossAssetVerificationStatus.NotDeclared) { return Difference(BossManifestDifferenceCode.AssetDigestNotDeclaredLocally, path + ".declaredAssetDigest", Missing, remote.DeclaredAssetDigest); }
            if (remote.AssetVerificationStatus == BossAssetVerificationStatus.NotDeclared) { return Difference(BossManifestDifferenceCode.AssetDigestNotDeclaredRemotely, path + ".declaredAssetDigest", local.DeclaredAssetDigest, Missing); }
            if (local.AssetVerificationStatus == BossAssetVerificationStatus.NotVerified) { return Difference(BossManifestDifferenceCode.AssetDigestNotVerifiedLocally, path + ".verifiedAssetDigest", Missing, remote.VerifiedAssetDigest); }
            if (remote.AssetVerificationStatus == BossAssetVerificationStatus.NotVerified) { return Difference(BossManifestDifferenceCode.AssetDigestNotVerifiedRemotely, path + ".verifiedAssetDigest", local.VerifiedAssetDigest, Missing); }
            // For a failed verification, both shown values come from the same peer (declared, then
            // verified), because the disagreement lies within that peer.
            if (local.AssetVerificationStatus == BossAssetVerificationStatus.DigestMismatch) { return Difference(BossManifestDifferenceCode.AssetDigestVerificationFailedLocally, path + ".verifiedAssetDigest", local.DeclaredAssetDigest, local.VerifiedAssetDigest); }
            if (remote.AssetVerificationStatus == BossAssetVerificationStatus.DigestMismatch) { return Difference(BossManifestDifferenceCode.AssetDigestVerificationFailedRemotely, path + ".verifiedAssetDigest", remote.DeclaredAssetDigest, remote.VerifiedAssetDigest); }
            if (!Equal(local.VerifiedAssetDigest, remote.VerifiedAssetDigest))
            {
                return Difference(BossManifestDifferenceCode.VerifiedAssetDigestMismatch, path + ".verifiedAssetDigest", local.VerifiedAssetDigest, remote.VerifiedAssetDigest);
            }
            return null;
        }
        /// <summary>
        /// Maps a flattened field path to a difference code by prefix, and order matters because
        /// later tests would also match earlier paths. For example, encounter.catchTriggers[0] hits
        /// the catch-trigger rule before the general encounter rule. phases[1].abilities[0] is an
        /// ability mismatch, phases[1].actions[0] an action mismatch and phases[1].name a phase
        /// mismatch. Paths matching nothing fall back to metadata.
        /// </summary>
        private static BossManifestDifferenceCode ClassifyDefinitionField(string path)
        {
            if (path.StartsWith("stats.", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionStatMismatch; }
            // The prefix rewards does not match rewardPolicy, which the next rule handles.
            if (path.StartsWith("rewards", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionRewardMismatch; }
            if (path.StartsWith("rewardPolicy", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionRewardPolicyMismatch; }
            if (path.StartsWith("encounter.catchTriggers", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionCatchTriggerMismatch; }
            if (path.StartsWith("encounter.", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionEncounterMismatch; }
            if (path.StartsWith("abilities", StringComparison.Ordinal) || (path.StartsWith("phases", StringComparison.Ordinal) && path.Contains(".abilities"))) { return BossManifestDifferenceCode.DefinitionAbilityMismatch; }
            if (path.StartsWith("phases", StringComparison.Ordinal) && path.Contains(".actions")) { return BossManifestDifferenceCode.DefinitionActionMismatch; }
            if (path.StartsWith("phases", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionPhaseMismatch; }
            if (path.StartsWith("visual.assetIdentity", StringComparison.Ordinal) || path.StartsWith("visual.declaredAssetDigest", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionAssetDeclarationMismatch; }
            if (path.StartsWith("visual.", StringComparison.Ordinal)) { return BossManifestDifferenceCode.DefinitionVisualMismatch; }
            return BossManifestDifferenceCode.DefinitionMetadataMismatch;
        }
        /// <summary>
        /// Indexes mappings by BossId with ordinal keys; Dictionary.Add throws ArgumentException on
        /// a repeated BossId.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, BossRuntimeMappingDescriptor> MappingDictionary(System.Collections.Generic.IReadOnlyList<BossRuntimeMappingDescriptor> values)
        {
            var result = new System.Collections.Generic.Dictionary<string, BossRuntimeMappingDescriptor>(StringComparer.Ordinal);
            foreach (var value in values) { result.Add(value.BossId, value); }
            return result;
        }
        /// <summary>
        /// Returns the definition for a mapping's boss ID. The throw signals that the coverage step
        /// was skipped or reordered, not a difference between peers.
        /// </summary>
        private static BossDefinitionManifestEntry GetDefinition(BossContentManifest manifest, string id)
        {
            BossDefinitionManifestEntry definition;
            if (manifest.TryGetDefinition(id, out definition)) { return definition; }
            throw new InvalidOperationException("Mapping coverage was not validated.");
        }
        private static string AssetDeclaration(BossRuntimeMappingDescriptor value) { return value.DeclaredAssetIdentity + "|" + value.DeclaredAssetDigest; }
        private static string AssetDeclaration(BossDefinitionManifestEntry value) { return value.DeclaredAssetIdentity + "|" + value.DeclaredAssetDigest; }
        private static string MappingValue(BossRuntimeMappingDescriptor value) { return Nullable(value.CollectionId) + ":" + Nullable(value.PrefabId); }
        /// <summary>
        /// Formats an optional ushort with invariant culture, or returns the missing placeholder
        /// for null.
        /// </summary>
        private static string Nullable(ushort? value) { return value == null ? Missing : value.Value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Renders a field as kind:value so that a kind change and a value change both show in the
        /// reported values.
        /// </summary>
        private static string FormatField(BossManifestField value) { return value.Kind + ":" + value.CanonicalValue; }
        private static bool Equal(string left, string right) { return string.Equals(left, right, StringComparison.Ordinal); }
        /// <summary>
        /// Builds the single reported difference. Values are converted with invariant culture so
        /// enums, booleans and numbers read the same on every machine, and a null value becomes
        /// empty text. Example message: Manifest incompatibility PrefabIdMismatch at
        /// 'mappings[x].prefabId': local='3', remote='4'.
        /// </summary>
        private static BossManifestComparison Difference(BossManifestDifferenceCode code, string path, object local, object remote)
        {
            var l = Convert.ToString(local, CultureInfo.InvariantCulture) ?? string.Empty;
            var r = Convert.ToString(remote, CultureInfo.InvariantCulture) ?? string.Empty;
            return new BossManifestComparison(code, path, l, r, "Manifest incompatibility " + code + " at '" + path + "': local='" + l + "', remote='" + r + "'.");
        }
        /// <summary>
        /// One shared instance, with code None and empty path and values, is returned for every
        /// compatible result.
        /// </summary>
        private static readonly BossManifestComparison Compatible = new BossManifestComparison(BossManifestDifferenceCode.None, string.Empty, string.Empty, string.Empty, "The peer manifests are compatible.");
    }
}
