// Stand-in for FishNet.Managing.Server.ServerObjects (FishNet networking; not FishNet's code).
using System;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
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
            // The host's own client is never added to Observers in this stub, because it shares
            // the server's objects through AddShared instead. FishNet counts the host's connection
            // among an object's observers.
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
                for (int index = 0; index < networkObject.SyncVars.Length; index++)
                {
                    NetworkManager.ServerManager.Send(connection, SyncVarFrame(networkObject.ObjectId, index, networkObject.SyncVars[index].Wire));
                }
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
            // Object ids only grow until DespawnAll resets them to 0. FishNet's ServerObjects
            // hands out ids from a cache that reuses the ids of despawned objects.
            int objectId = _nextObjectId++;
            Spawned[objectId] = networkObject;
            networkObject.SentSyncValues = networkObject.SyncVars.Select(syncVar => syncVar.Wire).ToArray();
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
                // An object whose default despawn type is Pool is left in place in this stub. It
                // is neither destroyed nor stored in an object pool, as FishNet would do.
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

        /// <summary>Sends each SyncVar value changed since it was last sent to the observers of its object.</summary>
        internal void SendSyncVars()
        {
            // Every changed value is sent on each NetworkManager update. Unlike FishNet's
            // SyncVars, this stub applies no per-SyncVar send rate, and the channel and tick
            // batching are ignored.
            foreach (NetworkObject networkObject in Spawned.Values.ToArray())
            {
                if (networkObject == null || networkObject.Observers == null)
                {
                    continue;
                }

                for (int index = 0; index < networkObject.SyncVars.Length; index++)
                {
                    double value = networkObject.SyncVars[index].Wire;
                    if (networkObject.SentSyncValues[index].Equals(value))
                    {
                        continue;
                    }

                    networkObject.SentSyncValues[index] = value;
                    foreach (NetworkConnection observer in networkObject.Observers)
                    {
                        NetworkManager.ServerManager.Send(observer, SyncVarFrame(networkObject.ObjectId, index, value));
                    }
                }
            }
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
            return writer.ToArray();
        }

        private static byte[] SyncVarFrame(int objectId, int index, double value)
        {
            var writer = new Writer();
            writer.WriteUInt8Unpacked((byte)PacketId.SyncVar);
            writer.WriteInt32Unpacked(objectId);
            writer.WriteInt32Unpacked(index);
            long bits = BitConverter.DoubleToInt64Bits(value);
            writer.WriteInt32Unpacked((int)bits);
            writer.WriteInt32Unpacked((int)(bits >> 32));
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
