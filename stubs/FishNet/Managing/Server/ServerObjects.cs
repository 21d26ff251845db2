// Stand-in for FishNet.Managing.Server.ServerObjects (FishNet networking; not FishNet's code).
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    /// <summary>
    /// The server's spawned objects. The host's own client shares them; a remote client gets a spawn
    /// message for each object it observes and instantiates the same prefab by its ids.
    /// </summary>
    public sealed class ServerObjects : ManagedObjects
    {
        private int _nextObjectId;

        internal ServerObjects(NetworkManager networkManager)
            : base(networkManager)
        {
        }

        /// <summary>
        /// Re-evaluates whether <paramref name="connection"/> observes <paramref name="networkObject"/>
        /// and sends it a spawn or despawn when that changed. A remote client observes an object once
        /// it is authenticated, has loaded the start scenes and meets every observer condition.
        /// </summary>
        public void RebuildObservers(NetworkObject networkObject, NetworkConnection connection, bool timedOnly)
        {
            if (networkObject == null || connection == null || connection.IsLocalClient || networkObject.Observers == null)
            {
                return;
            }

            bool current = networkObject.Observers.Contains(connection);
            bool observe = connection.IsActive && !connection.Disconnecting && connection.IsAuthenticated &&
                connection.LoadedStartScenes(true) && networkObject.PrefabId != ushort.MaxValue &&
                NetworkManager.ServerManager.Clients.TryGetValue(connection.ClientId, out NetworkConnection known) &&
                ReferenceEquals(known, connection) &&
                NetworkManager.ObserverManager.ConditionsMet(networkObject, connection, current);
            if (observe == current)
            {
                return;
            }

            if (observe)
            {
                networkObject.Observers.Add(connection);
                NetworkManager.ServerManager.Send(connection, SpawnFrame(networkObject));
            }
            else
            {
                networkObject.Observers.Remove(connection);
                NetworkManager.ServerManager.Send(connection, DespawnFrame(networkObject.ObjectId));
            }
        }

        internal void RebuildObservers(NetworkConnection connection)
        {
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                RebuildObservers(networkObject, connection, false);
            }
        }

        internal void Spawn(NetworkObject networkObject, NetworkConnection owner)
        {
            int objectId = _nextObjectId++;
            Spawned[objectId] = networkObject;
            networkObject.InitializeServer(NetworkManager, objectId, owner != null && owner.IsValid ? owner : null);
            if (!networkObject.IsServerInitialized)
            {
                return;
            }

            if (NetworkManager.ClientManager.Started && NetworkManager.ClientManager.IsLocal)
            {
                NetworkManager.ClientManager.Objects.AddShared(networkObject);
            }

            foreach (NetworkConnection connection in NetworkManager.ServerManager.Clients.Values.ToArray())
            {
                RebuildObservers(networkObject, connection, false);
            }
        }

        /// <summary>Despawns for every client, then on the server; <paramref name="destroy"/> also destroys the GameObject.</summary>
        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            int objectId = networkObject.ObjectId;
            if (!networkObject.IsServerInitialized || !Spawned.TryGetValue(objectId, out NetworkObject known) || !ReferenceEquals(known, networkObject))
            {
                return;
            }

            foreach (NetworkConnection observer in networkObject.Observers.ToArray())
            {
                NetworkManager.ServerManager.Send(observer, DespawnFrame(objectId));
            }

            NetworkManager.ClientManager.Objects.Remove(networkObject, false);
            Spawned.Remove(objectId);
            networkObject.DeinitializeServer();
            if (destroy && networkObject.GetDefaultDespawnType() == DespawnType.Destroy)
            {
                UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }

        internal void DespawnAll()
        {
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                Despawn(networkObject, true);
            }

            _nextObjectId = 0;
        }

        /// <summary>Despawns the objects owned by a leaving client and forgets it as an observer.</summary>
        internal void RemoveConnection(NetworkConnection connection)
        {
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                if (ReferenceEquals(networkObject.Owner, connection))
                {
                    Despawn(networkObject, true);
                }
                else
                {
                    networkObject.Observers?.Remove(connection);
                }
            }
        }

        /// <summary>Sends the sync vars changed since the last frame to the clients observing their objects.</summary>
        internal void SendChangedSyncVars()
        {
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                var writer = new Writer();
                writer.WriteUInt8Unpacked((byte)PacketId.SyncVars);
                writer.WriteInt32Unpacked(networkObject.ObjectId);
                bool changed = false;
                List<ISyncVar> syncVars = networkObject.SyncVars();
                for (int index = 0; index < syncVars.Count; index++)
                {
                    if (!syncVars[index].Dirty) continue;
                    syncVars[index].Dirty = false;
                    changed = true;
                    writer.WriteInt32Unpacked(index);
                    syncVars[index].Write(writer);
                }

                if (!changed || networkObject.Observers == null) continue;
                writer.WriteInt32Unpacked(-1);
                byte[] frame = writer.ToArray();
                foreach (NetworkConnection observer in networkObject.Observers.ToArray())
                {
                    NetworkManager.ServerManager.Send(observer, frame);
                }
            }
        }

        private static byte[] SpawnFrame(NetworkObject networkObject)
        {
            var writer = new Writer();
            writer.WriteUInt8Unpacked((byte)PacketId.Spawn);
            writer.WriteInt32Unpacked(networkObject.ObjectId);
            writer.WriteInt32Unpacked(networkObject.SpawnableCollectionId);
            writer.WriteInt32Unpacked(networkObject.PrefabId);
            writer.WriteInt32Unpacked(networkObject.Owner.ClientId);
            Vector3 position = networkObject.transform.position;
            Quaternion rotation = networkObject.transform.rotation;
            writer.WriteSingle(position.x);
            writer.WriteSingle(position.y);
            writer.WriteSingle(position.z);
            writer.WriteSingle(rotation.x);
            writer.WriteSingle(rotation.y);
            writer.WriteSingle(rotation.z);
            writer.WriteSingle(rotation.w);
            foreach (ISyncVar syncVar in networkObject.SyncVars())
            {
                syncVar.Write(writer);
            }

            return writer.ToArray();
        }

        private static byte[] DespawnFrame(int objectId)
        {
            var writer = new Writer();
            writer.WriteUInt8Unpacked((byte)PacketId.Despawn);
            writer.WriteInt32Unpacked(objectId);
            return writer.ToArray();
        }
    }
}
