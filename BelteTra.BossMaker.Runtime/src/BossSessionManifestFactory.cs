/*
 * Builds the runtime manifest that describes a session's boss content and the code behind it. It
 * holds one mapping per registered definition in ordinal id order, content plugins found through
 * the BepInEx chainloader, the built-in action and session-settings schema components, and the
 * reward providers. Assembly-based components are identified by a lowercase hex SHA-256 of their
 * file. WithDefinitions rebuilds the content part from a new definition set while keeping the
 * frozen mappings and component lists. A missing entry or an unreadable file throws
 * InvalidOperationException, so no partial manifest is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Managing;
using UnityEngine;
using FishNet.Object;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Carries a nonce, a compatibility digest, an effective digest and the setting values. Nothing
    /// is validated here.
    /// </summary>
    internal sealed class BossSessionSettingsOffer
    {
        internal BossSessionSettingsOffer(string nonce, string compatibilityDigest, string effectiveDigest,
            IReadOnlyList<BossSessionSettingValue> values)
        { Nonce = nonce; CompatibilityDigest = compatibilityDigest; EffectiveDigest = effectiveDigest; Values = values; }
        internal string Nonce { get; }
        internal string CompatibilityDigest { get; }
        internal string EffectiveDigest { get; }
        internal IReadOnlyList<BossSessionSettingValue> Values { get; }
    }

    internal readonly struct BossSessionSettingsAcknowledgement
    {
        internal BossSessionSettingsAcknowledgement(string nonce, string digest) { Nonce = nonce; Digest = digest; }
        internal string Nonce { get; }
        internal string Digest { get; }
    }

    internal static class BossSessionManifestFactory
    {
        /// <summary>
        /// Iterates the registration snapshot sorted ordinally by definition id, so mapping order
        /// does not depend on registration order. Every registered definition must have a content
        /// manifest entry.
        /// </summary>
        internal static BossRuntimeManifestDescriptor Create(Guid gameAssemblyMvid,
            IReadOnlyDictionary<string, PreparedBossPrefab> prepared, IBossLogger log)
        {
            if (prepared == null) throw new ArgumentNullException(nameof(prepared));
            if (log == null) throw new ArgumentNullException(nameof(log));
            BossContentManifest content = BossRegistry.Manifest;
            var mappings = new List<BossRuntimeMappingDescriptor>();
            foreach (var handle in BossRegistry.RegistrationSnapshot.OrderBy(x => x.Definition.Id, StringComparer.Ordinal))
            {
                BossDefinition boss = handle.Definition;
                if (!content.TryGetDefinition(boss.Id, out BossDefinitionManifestEntry definitionEntry))
                    throw new InvalidOperationException($"Definition manifest entry '{boss.Id}' is unavailable.");
                ushort? collectionId = null;
                ushort? prefabId = null;
                // Only Registered bosses get a collection id and prefab id 0, and each must have
                // a prepared prefab. Other states keep both null.
                if (handle.State == BossRegistrationState.Registered)
                {
                    if (!prepared.TryGetValue(boss.Id, out PreparedBossPrefab entry))
                        throw new InvalidOperationException($"Registered boss '{boss.Id}' has no prepared FishNet mapping.");
                    // Registered bosses take the prepared collection id and always prefab id 0.
                    collectionId = entry.CollectionId; prefabId = 0;
                }
                string verifiedDigest = null;
                // The return value is not checked, and whatever the out parameter holds is
                // recorded as the verified digest.
                BossAssetVerification.TryGetVerifiedDigest(boss.Id, out verifiedDigest);
                // The last argument requires asset verification only for Registered bosses whose
                // declared asset digest is non-empty.
                mappings.Add(new BossRuntimeMappingDescriptor(boss.Id, handle.State, collectionId, prefabId,
                    definitionEntry.DefinitionDigest, definitionEntry.DeclaredAssetIdentity,
                    definitionEntry.DeclaredAssetDigest, verifiedDigest,
                    handle.State == BossRegistrationState.Registered && definitionEntry.DeclaredAssetDigest.Length != 0));
            }

            IReadOnlyList<BossManifestComponentDescriptor> contentPlugins = DiscoverContentPlugins(log);
            // The built-in actions are hashed from the assembly containing BossRuntimeServices.
            // The settings schema uses BossSessionSettings.SchemaDigest instead of a file hash.
            BossManifestComponentDescriptor[] actions =
            {
                DescribeAssembly("bossmaker.builtin-actions", "0.10.4", typeof(BossRuntimeServices).Assembly, log),
                new BossManifestComponentDescriptor("bossmaker.session-settings-schema", "1", BossSessionSettings.SchemaDigest)
            };
            IReadOnlyList<BossManifestComponentDescriptor> rewards = DiscoverRewardProviders(log);
            // The MVID is written in "D" format, hyphenated, so the same assembly always yields
            // the same string.
            return BossRuntimeManifestDescriptor.Create(gameAssemblyMvid.ToString("D"), content,
                contentPlugins, actions, rewards, mappings, "0.10.4", 4);
        }

        /// <summary>
        /// Mappings come only from the source, so a definition with no existing mapping is not
        /// added, and a mapped id missing from the new content throws. Registration state, ids and
        /// the verified digest carry over, while definition digests come from the rebuilt content.
        /// </summary>
        internal static BossRuntimeManifestDescriptor WithDefinitions(BossRuntimeManifestDescriptor source,
            IEnumerable<BossDefinition> definitions)
        {
            BossContentManifest content = BossManifestBuilder.Build(definitions);
            var mappings = source.Mappings.Select(mapping =>
            {
                if (!content.TryGetDefinition(mapping.BossId, out BossDefinitionManifestEntry entry))
                    throw new InvalidOperationException("A session definition is missing its frozen mapping.");
                return BossRuntimeMappingDescriptor.FromDefinition(entry, mapping.RegistrationState, mapping.CollectionId,
                    mapping.PrefabId, mapping.VerifiedAssetDigest, mapping.AssetVerificationRequired);
            }).ToArray();
            BossRuntimeManifestDescriptor updated = BossRuntimeManifestDescriptor.Create(source.GameAssemblyMvid, content,
                source.ContentPlugins, source.ActionProviders, source.RewardProviders, mappings,
                source.BossMakerApiVersion, source.ProtocolVersion);
            // Compares the updated manifest with itself, so this only checks that it is consistent
            // by the comparer's own rules.
            BossManifestComparison comparison = BossManifestComparer.Compare(updated, updated);
            if (!comparison.IsCompatible) throw new InvalidOperationException(comparison.Message);
            return updated;
        }

        private static IReadOnlyList<BossManifestComponentDescriptor> DiscoverContentPlugins(IBossLogger log)
        {
            var discovered = new List<BossManifestComponentDescriptor>();
            // Plugins are visited in ordinal GUID order and skipped when they have no instance or
            // do not reference the contracts assembly.
            foreach (var pair in Chainloader.PluginInfos.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                PluginInfo info = pair.Value;
                Assembly assembly = info.Instance == null ? null : info.Instance.GetType().Assembly;
                if (assembly == null || !ReferencesContracts(assembly, info.Metadata.GUID)) continue;
                discovered.Add(new BossManifestComponentDescriptor(info.Metadata.GUID, info.Metadata.Version.ToString(),
                    ComputeFileDigest(info.Location, log)));
            }
            return discovered;
        }

        private static IReadOnlyList<BossManifestComponentDescriptor> DiscoverRewardProviders(IBossLogger log)
        {
            var rewards = new List<BossManifestComponentDescriptor>
            {
                DescribeAssembly("bossmaker.builtin-rewards", "0.10.4", typeof(GameBossRewardSpawner).Assembly, log)
            };
            foreach (BossRewardProviderRegistration provider in BossRewardProviders.Snapshot().OrderBy(x => x.ProviderId, StringComparer.Ordinal))
            {
                Assembly assembly = provider.Provider.GetType().Assembly;
                rewards.Add(DescribeAssembly(provider.ProviderId,
                    assembly.GetName().Version?.ToString() ?? "0.0.0.0", assembly, log));
            }
            return rewards;
        }

        private static BossManifestComponentDescriptor DescribeAssembly(string id, string version,
            Assembly assembly, IBossLogger log)
        {
            return new BossManifestComponentDescriptor(id, version, ComputeFileDigest(assembly.Location, log));
        }

        /// <summary>
        /// The API plugin's own GUID always counts. Otherwise the plugin counts only if it
        /// references an assembly named exactly "BossMakerAPI.Contracts", and failure to list
        /// references counts as false.
        /// </summary>
        private static bool ReferencesContracts(Assembly assembly, string pluginGuid)
        { if (string.Equals(pluginGuid, "com.brarotra.beltetra.bossmakerapi", StringComparison.Ordinal)) return true; try
            {
                return assembly.GetReferencedAssemblies().Any(reference =>
                    string.Equals(reference.Name, "BossMakerAPI.Contracts", StringComparison.Ordinal));
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 64 lowercase hex chars. A missing path throws without logging, while a read or
        /// hash failure is logged and then rethrown wrapped in InvalidOperationException.
        /// </summary>
        private static string ComputeFileDigest(string path, IBossLogger log)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException("Cannot verify manifest component assembly bytes at '" + (path ?? "<null>") + "'.");
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(stream).Select(value => value.ToString("x2")));
            }
            catch (Exception exception)
            {
                log.Error(exception, "Could not hash plugin assembly '" + path + "'.");
                throw new InvalidOperationException("Could not hash manifest component assembly '" + path + "'.", exception);
            }
        }
    }
}
