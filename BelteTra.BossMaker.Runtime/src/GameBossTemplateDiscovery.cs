/*
 * Builds the catalog of creature prefabs that can serve as boss templates. Discover rebuilds the
 * name-to-prefab map from the registry and starts catch-template discovery. It then registers each
 * template name with the catch catalog. It returns one descriptor per prefab, sorted by template
 * name regardless of registry order. Each descriptor records component and network behaviour type
 * names, the network collection id, boss status, vanilla drop names, and capability flags taken
 * from the death and catch adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class GameBossTemplateDiscovery : IBossTemplateDiscovery
{
    private readonly IGameRegistryAdapter _registry;
    private readonly Dictionary<string, Creature> _templates = new(StringComparer.Ordinal);
    internal GameBossTemplateDiscovery(IGameRegistryAdapter registry) { _registry = registry; }
    public IReadOnlyDictionary<string, Creature> Templates => _templates;

    public IReadOnlyList<BossTemplateDescriptor> Discover()
    {
        // Clearing first means Templates holds only the latest discovery.
        _templates.Clear();
        GameCatchTemplateCatalog.BeginDiscovery();
        var descriptors = new List<BossTemplateDescriptor>();
        foreach (Creature prefab in _registry.GetCreaturePrefabs())
        {
            string prefabName = prefab.name;
            string templateName = prefabName;
            int suffix = 2;
            // Duplicate prefab names get a counter starting at 2, so three prefabs named Shark
            // become Shark, Shark#2 and Shark#3.
            while (_templates.ContainsKey(templateName)) { templateName = prefabName + "#" + suffix; suffix++; }
            _templates.Add(templateName, prefab);
            GameCatchTemplateCatalog.Register(prefab, templateName);
            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            NetworkBehaviour[] networkBehaviours = prefab.GetComponentsInChildren<NetworkBehaviour>(true);
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            // Null component entries are listed as <missing-script>. Type-name lists are
            // deduplicated and sorted ordinally. A prefab without a NetworkObject gets a null
            // collection id.
            descriptors.Add(new BossTemplateDescriptor
            {
                TemplateName = templateName, PrefabName = prefab.gameObject.name,
                AiType = prefab.GetType().FullName ?? prefab.GetType().Name,
                HealthComponentType = typeof(Creature).FullName ?? "Creature", OriginalHealth = prefab.MaxHp,
                FishNetComponents = networkBehaviours.Select(x => x.GetType().FullName ?? x.GetType().Name).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                PrefabCollectionId = networkObject == null ? null : (int?)networkObject.SpawnableCollectionId,
                IsBoss = prefab.BossType != BossType.None, ActivatesBossBar = prefab.BossType != BossType.None,
                Components = components.Select(x => x == null ? "<missing-script>" : x.GetType().FullName ?? x.GetType().Name).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                DefaultRewardItemNames = VanillaCreatureDeathAdapter.GetDropNames(prefab),
                SupportsCatchTriggers = GameCatchSourceAdapter.IsEnabled,
                SupportsVanillaRewardPreservation = true,
                SupportsVanillaRewardSuppression = VanillaCreatureDeathAdapter.SupportsDropSuppression(prefab),
                RecommendedEnvironment = prefab is Fish ? "water" : "template-default",
            });
        }
        return descriptors.OrderBy(x => x.TemplateName, StringComparer.Ordinal).ToArray();
    }
}
