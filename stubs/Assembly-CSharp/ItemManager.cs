// Stand-in for the game's ItemManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

/// <summary>Server: creates items from prefabs and spawns them on the network.</summary>
public class ItemManager : NetworkBehaviour
{
    public static ItemManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>A spawned copy of <paramref name="prefab"/> at the pose, or null off the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item SpawnNewItem(Item prefab, Vector3 position, Quaternion rotation)
    {
        return SpawnNewItem(prefab, position, rotation, null);
    }

    /// <summary>As <see cref="SpawnNewItem(Item, Vector3, Quaternion)"/>; <paramref name="beforeSpawn"/> sets the copy up first.</summary>
    internal Item SpawnNewItem(Item prefab, Vector3 position, Quaternion rotation, Action<Item> beforeSpawn)
    {
        if (prefab == null || !IsServerInitialized) return null;
        Item item = Instantiate(prefab, position, rotation);
        if (!item.gameObject.activeSelf) item.gameObject.SetActive(true);
        beforeSpawn?.Invoke(item);
        NetworkObject networkObject = item.GetComponent<NetworkObject>();
        if (networkObject == null)
        {
            Destroy(item.gameObject);
            return null;
        }
        NetworkManager.ServerManager.Spawn(networkObject);
        return item;
    }
}
