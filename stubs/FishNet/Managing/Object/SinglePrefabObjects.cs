// Stand-in for FishNet.Managing.Object.SinglePrefabObjects (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Managing.Object
{
    /// <summary>A prefab collection holding one prefab per id, the same for server and client.</summary>
    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        /// <summary>
        /// An id out of range gives null silently in this stub, while FishNet's SinglePrefabObjects
        /// also logs an error before returning null.
        /// </summary>
        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public override int GetObjectCount() => _prefabs.Count;

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }

            if (checkForDuplicates && _prefabs.Contains(networkObject))
            {
                return;
            }

            _prefabs.Add(networkObject);
            if (initializeAdded)
            {
                networkObject.SetPrefabIds(CollectionId, (ushort)(_prefabs.Count - 1));
            }
        }

        internal override void Clear()
        {
            foreach (NetworkObject prefab in _prefabs)
            {
                if (prefab != null && prefab.SpawnableCollectionId == CollectionId)
                {
                    prefab.SetPrefabIds(0, ushort.MaxValue);
                }
            }

            _prefabs.Clear();
        }
    }
}
