/*
 * Declares the seams through which boss spawning reaches the game. They cover network spawning of
 * a prefab with a configuration callback and registering prefabs into network collections under a
 * stable key, with rollback and a text dump. They also cover spawning items, reading creature
 * prefabs and spawnable items from the registry, and finding a debug spawn pose at a given
 * distance. Failing calls report through an error out parameter.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal interface INetworkSpawnAdapter
{
    bool IsServer { get; }
    bool TrySpawn(GameObject prefab, Vector3 position, Quaternion rotation, Action<GameObject> configureBeforeSpawn, out GameObject instance, out string error);
}

internal interface INetworkPrefabRegistry
{
    bool IsSessionStarted { get; }
    IReadOnlyCollection<ushort> GetOccupiedCollectionIds();
    bool TryRegister(string stableKey, NetworkObject prefab, out ushort collectionId, out string error);
    void Rollback(ushort collectionId);
    string DumpCollections();
}

internal interface IItemSpawnAdapter
{
    bool TrySpawn(Item prefab, Vector3 position, Quaternion rotation, out Item instance, out string error);
}

internal interface IGameRegistryAdapter
{
    bool IsReady { get; }
    IReadOnlyList<Creature> GetCreaturePrefabs();
    Item GetSpawnableItem(string name);
}

internal interface IPlayerLocator
{
    bool TryGetDebugSpawn(float distance, out Vector3 position, out Quaternion rotation, out string error);
}
