// Stand-in for FishNet.Managing.Client.ClientObjects (FishNet networking; not FishNet's code).
using System.Linq;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Managing.Client
{
    /// <summary>The objects this process's client sees: the server's own objects for a host, copies for a remote client.</summary>
    public sealed class ClientObjects : ManagedObjects
    {
        internal ClientObjects(NetworkManager networkManager)
            : base(networkManager)
        {
        }

        /// <summary>Host: the client sees the server's object itself.</summary>
        internal void AddShared(NetworkObject networkObject)
        {
            Spawned[networkObject.ObjectId] = networkObject;
            networkObject.InitializeClient(NetworkManager, networkObject.ObjectId, networkObject.Owner);
        }

        /// <summary>Remote client: instantiates the prefab named by a spawn message and gives it the server's object id.</summary>
        internal void Spawn(Reader reader)
        {
            int objectId = reader.ReadInt32Unpacked();
            var collectionId = (ushort)reader.ReadInt32Unpacked();
            var prefabId = (ushort)reader.ReadInt32Unpacked();
            int ownerId = reader.ReadInt32Unpacked();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            NetworkObject prefab = NetworkManager.GetPrefab(collectionId, prefabId);
            if (prefab == null)
            {
                Debug.LogWarning("Object " + objectId + " was not spawned: no prefab " + prefabId + " in collection " + collectionId + ".");
                return;
            }

            if (Spawned.TryGetValue(objectId, out NetworkObject previous))
            {
                Remove(previous, true);
            }

            NetworkObject networkObject = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation).GetComponent<NetworkObject>();
            Spawned[objectId] = networkObject;
            networkObject.InitializeClient(NetworkManager, objectId, NetworkManager.ClientManager.GetOwner(ownerId));
        }

        /// <summary>Remote client: sets a SyncVar of a spawned copy to the server's value.</summary>
        internal void SetSyncVar(int objectId, int index, double value)
        {
            if (Spawned.TryGetValue(objectId, out NetworkObject networkObject) && networkObject != null &&
                index >= 0 && index < networkObject.SyncVars.Length)
            {
                networkObject.SyncVars[index].Wire = value;
            }
        }

        internal void Despawn(int objectId)
        {
            if (Spawned.TryGetValue(objectId, out NetworkObject networkObject))
            {
                Remove(networkObject, true);
            }
        }

        /// <summary>Takes the object off this client; <paramref name="destroy"/> destroys a remote client's copy.</summary>
        internal void Remove(NetworkObject networkObject, bool destroy)
        {
            int objectId = networkObject.ObjectId;
            if (!networkObject.IsClientInitialized || !Spawned.TryGetValue(objectId, out NetworkObject known) || !ReferenceEquals(known, networkObject))
            {
                return;
            }

            Spawned.Remove(objectId);
            networkObject.DeinitializeClient();
            if (destroy && !networkObject.IsServerInitialized)
            {
                UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }

        internal void Clear(bool destroy)
        {
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                Remove(networkObject, destroy);
            }

            Spawned.Clear();
        }
    }
}
