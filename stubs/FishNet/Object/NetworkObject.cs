// Stand-in for FishNet.Object.NetworkObject (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// Makes a GameObject a network object. A prefab gets its collection and prefab ids when added to
    /// a prefab collection (copied onto its clones); a spawned object gets an object id, an owner and
    /// its manager, the same on the server and on every client that observes it.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField]
        private ushort _prefabId = ushort.MaxValue;

        [SerializeField]
        private ushort _spawnableCollectionId;

        [SerializeField]
        private bool _isSpawnable = true;

        [SerializeField]
        private DespawnType _defaultDespawnType = DespawnType.Destroy;

        [NonSerialized]
        private int _objectId;

        [NonSerialized]
        private NetworkManager _networkManager;

        [NonSerialized]
        private NetworkConnection _owner;

        [NonSerialized]
        private bool _serverInitialized;

        [NonSerialized]
        private bool _clientInitialized;

        [NonSerialized]
        private bool _deinitializing;

        /// <summary>Client connections (other than the host's own) that have a copy of this object.</summary>
        [NonSerialized]
        internal HashSet<NetworkConnection> Observers;

        [NonSerialized]
        private ISyncVar[] _syncVars;

        /// <summary>Server: the SyncVar values last sent to observers, by index in <see cref="SyncVars"/>.</summary>
        [NonSerialized]
        internal double[] SentSyncValues;

        /// <summary>The SyncVars of this object's behaviours, in the same order in every process.</summary>
        internal ISyncVar[] SyncVars => _syncVars ??= GetComponentsInChildren<NetworkBehaviour>(true)
            .Where(behaviour => behaviour.NetworkObject == this)
            .SelectMany(behaviour => SyncVarFields(behaviour.GetType()).Select(syncVar => syncVar.GetValue(behaviour)).OfType<ISyncVar>())
            .ToArray();

        /// <summary>The spawned object's id; -1 while not spawned.</summary>
        public int ObjectId => IsSpawned ? _objectId : -1;

        /// <summary>Index in its prefab collection; ushort.MaxValue when in none.</summary>
        public ushort PrefabId => _prefabId;

        public ushort SpawnableCollectionId => _spawnableCollectionId;

        public bool IsServerInitialized => _serverInitialized;

        public bool IsSpawned => _serverInitialized || _clientInitialized;

        public NetworkManager NetworkManager => _networkManager;

        /// <summary>The owning client; a connection that is not valid when no client owns the object.</summary>
        public NetworkConnection Owner => _owner ?? NetworkConnection.Empty;

        internal bool IsClientInitialized => _clientInitialized;

        /// <summary>True from the start of a despawn until the object is spawned again.</summary>
        internal bool IsDeinitializing => _deinitializing;

        public bool GetIsSpawnable() => _isSpawnable;

        public DespawnType GetDefaultDespawnType() => _defaultDespawnType;

        public void SetDefaultDespawnType(DespawnType despawnType)
        {
            _defaultDespawnType = despawnType;
        }

        internal void SetPrefabIds(ushort collectionId, ushort prefabId)
        {
            _spawnableCollectionId = collectionId;
            _prefabId = prefabId;
        }

        internal void InitializeServer(NetworkManager networkManager, int objectId, NetworkConnection owner)
        {
            _networkManager = networkManager;
            _objectId = objectId;
            _owner = owner;
            _deinitializing = false;
            Observers = new HashSet<NetworkConnection>();
            _serverInitialized = true;
            ForEachBehaviour(behaviour => behaviour.OnStartServer());
        }

        /// <summary>Client side: a host's client shares the server's object, a remote client has its own copy.</summary>
        internal void InitializeClient(NetworkManager networkManager, int objectId, NetworkConnection owner)
        {
            if (!_serverInitialized)
            {
                _networkManager = networkManager;
                _objectId = objectId;
                _owner = owner;
                _deinitializing = false;
            }

            _clientInitialized = true;
            ForEachBehaviour(behaviour => behaviour.OnStartClient());
        }

        internal void DeinitializeClient()
        {
            if (!_clientInitialized)
            {
                return;
            }

            _deinitializing = true;
            ForEachBehaviour(behaviour => behaviour.OnStopClient());
            _clientInitialized = false;
        }

        internal void DeinitializeServer()
        {
            if (!_serverInitialized)
            {
                return;
            }

            _deinitializing = true;
            ForEachBehaviour(behaviour => behaviour.OnStopServer());
            _serverInitialized = false;
            Observers = null;
        }

        private static IEnumerable<FieldInfo> SyncVarFields(Type type)
        {
            for (; type != null && type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(ISyncVar).IsAssignableFrom(field.FieldType))
                    {
                        yield return field;
                    }
                }
            }
        }

        private void ForEachBehaviour(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject != this)
                {
                    continue;
                }

                try
                {
                    callback(behaviour);
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
            }
        }

        /// <summary>An object destroyed while spawned is despawned (server) or forgotten (client).</summary>
        private void OnDestroy()
        {
            if (_networkManager is null)
            {
                return;
            }

            if (_serverInitialized)
            {
                _networkManager.ServerManager.Objects.Despawn(this, false);
            }
            else if (_clientInitialized)
            {
                _networkManager.ClientManager.Objects.Remove(this, false);
            }
        }
    }
}
