// Stand-in for FishNet.Managing.NetworkManager (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Observing;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>
    /// Holds a server, a client and their helpers, and the spawnable prefab collections. Its
    /// <see cref="Update"/> (run by the frame loop each frame) advances the tick and handles what was
    /// received since the last frame.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        /// <summary>Managers that have woken, in order; <see cref="InstanceFinder"/> uses the first.</summary>
        internal static readonly List<NetworkManager> Instances = new List<NetworkManager>();

        private readonly SinglePrefabObjects _spawnablePrefabs = new SinglePrefabObjects();

        public NetworkManager()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            TimeManager = new TimeManager();
            SceneManager = new SceneManager();
            ObserverManager = new ObserverManager(this);
        }

        public ServerManager ServerManager { get; }

        public ClientManager ClientManager { get; }

        public TimeManager TimeManager { get; }

        public SceneManager SceneManager { get; }

        public ObserverManager ObserverManager { get; }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        /// <summary>The built-in prefab collection, id 0.</summary>
        public PrefabObjects SpawnablePrefabs => _spawnablePrefabs;

        /// <summary>Collections added at run time, by collection id.</summary>
        public Dictionary<ushort, PrefabObjects> RuntimeSpawnablePrefabs { get; } = new Dictionary<ushort, PrefabObjects>();

        /// <summary>The collection with <paramref name="spawnableCollectionId"/>; an empty one is added when missing and asked for.</summary>
        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing)
            where T : PrefabObjects
        {
            if (spawnableCollectionId == 0)
            {
                return SpawnablePrefabs as T;
            }

            if (RuntimeSpawnablePrefabs.TryGetValue(spawnableCollectionId, out PrefabObjects found))
            {
                return found as T;
            }

            if (!createIfMissing)
            {
                return null;
            }

            var created = (T)Activator.CreateInstance(typeof(T));
            created.CollectionId = spawnableCollectionId;
            RuntimeSpawnablePrefabs.Add(spawnableCollectionId, created);
            return created;
        }

        /// <summary>Removes a run-time collection; its prefabs are no longer registered.</summary>
        public bool RemoveSpawnableCollection(ushort spawnableCollectionId)
        {
            if (!RuntimeSpawnablePrefabs.TryGetValue(spawnableCollectionId, out PrefabObjects collection))
            {
                return false;
            }

            RuntimeSpawnablePrefabs.Remove(spawnableCollectionId);
            collection.Clear();
            return true;
        }

        /// <summary>Advances the tick and handles received data: connections, broadcasts, spawns and despawns.</summary>
        public void Update()
        {
            TimeManager.Update();
            ServerManager.Update();
            ClientManager.Update();
        }

        internal NetworkObject GetPrefab(ushort collectionId, ushort prefabId)
        {
            PrefabObjects collection = collectionId == 0 ? SpawnablePrefabs : RuntimeSpawnablePrefabs.TryGetValue(collectionId, out PrefabObjects found) ? found : null;
            return collection?.GetObject(true, prefabId);
        }

        private void Awake()
        {
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        private void OnDestroy()
        {
            ClientManager.StopConnection();
            ServerManager.StopConnection(true);
            Instances.Remove(this);
        }
    }
}
