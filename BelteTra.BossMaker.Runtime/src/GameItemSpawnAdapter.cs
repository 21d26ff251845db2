/*
 * Puts a reward item into the networked world, but only on a running FishNet server. It uses the
 * game's item manager when that manager is initialised on the server; otherwise it instantiates
 * the prefab and spawns its network object directly. Any instance created is destroyed again when
 * a check or the spawn fails.
 */
using FishNet;
using FishNet.Connection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>Executes reward spawning on the authoritative FishNet server.</summary>
internal sealed class GameItemSpawnAdapter : IItemSpawnAdapter
{
    public bool TrySpawn(Item prefab, Vector3 position, Quaternion rotation, out Item instance, out string error)
    {
        instance = null;
        error = string.Empty;
        if (!InstanceFinder.IsServerStarted) { error = "Reward spawning is server-only."; return false; }
        if (prefab == null) { error = "Reward item prefab is null."; return false; }
        try
        {
            if (ItemManager.Instance != null && ItemManager.Instance.IsServerInitialized)
            {
                instance = ItemManager.Instance.SpawnNewItem(prefab, position, rotation);
                if (instance == null) { error = "ItemManager.SpawnNewItem returned null."; return false; }
                return true;
            }
            instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var network = instance.GetComponent<FishNet.Object.NetworkObject>();
            // A PrefabId of ushort.MaxValue means the object has no registered prefab id, so the
            // network could not recreate it on clients.
            if (network == null || network.PrefabId == ushort.MaxValue || !network.GetIsSpawnable())
            {
                UnityEngine.Object.Destroy(instance.gameObject);
                instance = null;
                error = "Vanilla reward is not a registered FishNet prefab.";
                return false;
            }
            // Spawned with no owner connection, so the item belongs to the server.
            InstanceFinder.ServerManager.Spawn(network, null, default);
            if (!network.IsSpawned)
            {
                UnityEngine.Object.Destroy(instance.gameObject);
                instance = null;
                error = "FishNet did not spawn the reward item.";
                return false;
            }
            return true;
        }
        catch (System.Exception exception)
        {
            if (instance != null) UnityEngine.Object.Destroy(instance.gameObject);
            instance = null;
            error = "Reward item spawn failed: " + exception.Message;
            return false;
        }
    }
}
