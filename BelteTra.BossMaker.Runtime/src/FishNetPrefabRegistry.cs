/*
 * Gives each stable key its own FishNet runtime spawnable collection holding one prefab, and
 * spawns and rolls back instances of such prefabs on the server. TryRegister only proceeds before
 * a server or client starts. It takes an ID from a DeterministicIdentityAllocator seeded with IDs
 * already in use, has FishNet create the collection, adds the prefab as entry 0 and verifies the
 * result. On failure, its finally block removes any collection it created and releases the ID.
 * Rollback undoes a registration by ID. FishNetSpawnAdapter instantiates, configures and spawns a
 * clone; if that fails, it despawns or destroys the clone, but leaves an object that is still
 * spawned alive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>Tracks API-owned FishNet collection identifiers separately from other mods.</summary>
    internal sealed class FishNetPrefabRegistry : INetworkPrefabRegistry
    {
        private readonly NetworkManager _networkManager;
        private readonly DeterministicIdentityAllocator _allocator;
        /// <summary>
        /// Holds only registrations that passed verification, keyed ordinally, and blocks a second
        /// registration for the same key.
        /// </summary>
        private readonly Dictionary<string, ushort> _assigned = new Dictionary<string, ushort>(System.StringComparer.Ordinal);

        internal FishNetPrefabRegistry(NetworkManager networkManager)
        {
            _networkManager = networkManager;
            // The allocator is seeded once here. IDs that other mods occupy later are caught by
            // the ContainsKey check in TryRegister.
            _allocator = new DeterministicIdentityAllocator(GetOccupiedCollectionIds());
        }

        public bool IsSessionStarted { get { return _networkManager.IsServerStarted || _networkManager.IsClientStarted; } }

        public IReadOnlyCollection<ushort> GetOccupiedCollectionIds()
        {
            // Includes the scene-level SpawnablePrefabs collection ID as well as every runtime
            // collection key.
            var ids = new HashSet<ushort> { _networkManager.SpawnablePrefabs.CollectionId };
            foreach (ushort id in _networkManager.RuntimeSpawnablePrefabs.Keys) ids.Add(id);
            return ids;
        }

        public bool TryRegister(string stableKey, NetworkObject prefab, out ushort collectionId, out string error)
        {
            collectionId = 0; error = string.Empty;
            // assignedVisible marks full success so the finally block keeps everything.
            // collectionCreated marks that a FishNet collection may exist and must be removed.
            bool assignedVisible = false; bool collectionCreated = false;
            if (IsSessionStarted) { error = "FishNet session already started; runtime prefabs are locked."; return false; }
            // GetComponent returns the root's NetworkObject, so this comparison requires the
            // prefab reference to be that root component.
            if (prefab == null || prefab.gameObject.GetComponent<NetworkObject>() != prefab)
            {
                error = "The cloned prefab does not have its NetworkObject on the root."; return false;
            }
            if (_assigned.ContainsKey(stableKey))
            {
                error = "A FishNet identity is already assigned to '" + stableKey + "'."; return false;
            }
            try
            {
                collectionId = _allocator.Allocate(stableKey);
                // The ID is taken here, so the finally block releases it. Because
                // collectionCreated is still false, the other mod's collection is left untouched.
                if (_networkManager.RuntimeSpawnablePrefabs.ContainsKey(collectionId))
                {
                    error = "FishNet collection ID " + collectionId + " is owned by another mod.";
                    return false;
                }
                // This is set before the call so that an exception or a null result still triggers
                // removal of the collection in the finally block.
                collectionCreated = true;
                var singlePrefab = _networkManager.GetPrefabObjects<SinglePrefabObjects>(collectionId, true);
                if (singlePrefab == null)
                {
                    error = "FishNet did not create a SinglePrefabObjects collection for ID " + collectionId + ".";
                    return false;
                }
                if (singlePrefab.GetObjectCount() != 0)
                {
                    error = "FishNet collection ID " + collectionId + " was not empty.";
                    return false;
                }

                singlePrefab.AddObject(prefab, true, true);
                // Verifies FishNet's view: the prefab is entry 0, its PrefabId is 0, its
                // collection ID matches, and it is spawnable.
                if (singlePrefab.GetObject(true, 0) != prefab || prefab.PrefabId != 0 ||
                    prefab.SpawnableCollectionId != collectionId || !prefab.GetIsSpawnable())
                {
                    error = "FishNet verification failed for collection " + collectionId + ", prefab 0.";
                    return false;
                }
                _assigned.Add(stableKey, collectionId);
                assignedVisible = true;
                return true;
            }
            catch (System.Exception exception) { error = "FishNet registration failed: " + exception.Message; return false; }
            finally
            {
                // The block is skipped when no ID was taken, because collectionId then stays 0.
                if (!assignedVisible && collectionId != 0)
                {
                    if (collectionCreated)
                    {
                        try { _networkManager.RemoveSpawnableCollection(collectionId); }
                        catch (System.Exception cleanupError) { error += " FishNet cleanup failed: " + cleanupError.Message; }
                    }
                    _allocator.Release(collectionId);
                }
            }
        }

        /// <summary>
        /// Removes the collection, drops every key mapped to it and releases the ID. An ID of 0 is
        /// ignored.
        /// </summary>
        public void Rollback(ushort collectionId)
        {
            if (collectionId == 0) return;
            _networkManager.RemoveSpawnableCollection(collectionId);
            // ToArray snapshots the matches so entries can be removed from _assigned while
            // iterating.
            foreach (var kvp in _assigned.Where((x) => x.Value == collectionId).ToArray()) _assigned.Remove(kvp.Key);
            _allocator.Release(collectionId);
        }

        /// <summary>
        /// Lists the scene collection first, then runtime collections in ascending ID order. A null
        /// entry prints collection 0 and prefab 65535.
        /// </summary>
        public string DumpCollections()
        {
            var builder = new StringBuilder();
            Append(builder, _networkManager.SpawnablePrefabs);
            foreach (var pair in _networkManager.RuntimeSpawnablePrefabs.OrderBy((x) => x.Key)) Append(builder, pair.Value);
            return builder.ToString();
        }

        private static void Append(StringBuilder builder, PrefabObjects collection)
        {
            builder.Append("Collection ").Append(collection.CollectionId).Append(" (count=")
                .Append(collection.GetObjectCount()).AppendLine(")");
            for (ushort i = 0; i < collection.GetObjectCount(); i++)
            {
                NetworkObject prefab = collection.GetObject(true, i);
                builder.Append("  [").Append(i).Append("] ")
                    .Append(prefab == null ? "<null>" : prefab.name)
                    .Append(" collection=")
                    .Append(prefab == null ? 0 : prefab.SpawnableCollectionId)
                    .Append(" prefab=")
                    .Append(prefab == null ? ushort.MaxValue : prefab.PrefabId).AppendLine();
            }
        }
    }

    /// <summary>Spawns registered prefabs through the FishNet server.</summary>
    internal sealed class FishNetSpawnAdapter : INetworkSpawnAdapter
    {
        public bool IsServer { get { return FishNet.InstanceFinder.IsServerStarted; } }

        public bool TrySpawn(UnityEngine.GameObject prefab, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
            System.Action<UnityEngine.GameObject> configureBeforeSpawn,
            out UnityEngine.GameObject instance, out string error)
        {
            instance = null; error = string.Empty;
            if (!IsServer)
            {
                error = "Only an initialized FishNet server may spawn network objects.";
                return false;
            }
            var networkObject = prefab == null ? null : prefab.GetComponent<NetworkObject>();
            // A PrefabId of ushort.MaxValue is treated as unregistered.
            if (networkObject == null || networkObject.PrefabId == ushort.MaxValue || !networkObject.GetIsSpawnable())
            {
                error = "Prefab is not registered as a FishNet spawnable object.";
                return false;
            }

            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                var spawnedObject = instance.GetComponent<NetworkObject>();
                if (spawnedObject == null)
                    return FailSpawn("Spawned clone lost its root NetworkObject.", ref instance, out error);
                // Configuration runs on the clone before Spawn, so the state it sets exists when
                // the object is spawned.
                if (configureBeforeSpawn != null) configureBeforeSpawn(instance);
                FishNet.InstanceFinder.ServerManager.Spawn(spawnedObject);
                // Spawn can return without throwing, so the spawned state is checked explicitly.
                if (!spawnedObject.IsSpawned)
                    return FailSpawn("FishNet ServerManager.Spawn completed without spawning the NetworkObject.", ref instance, out error);
                return true;
            }
            catch (System.Exception exception)
            {
                return FailSpawn(
                    "Network spawn failed: " + exception.GetType().Name + ": " + exception.Message,
                    ref instance,
                    out error);
            }
        }

        /// <summary>
        /// Returns true when nothing is left: a null instance, a successful despawn, or a local
        /// destroy of a clone that was never spawned.
        /// </summary>
        internal static bool TryRollbackSpawn(UnityEngine.GameObject instance, out string error)
        {
            error = string.Empty;
            try
            {
                if (instance == null) return true;
                var networkObject = instance.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned)
                {
                    return TryRollbackNetworkSpawn(networkObject, out error);
                }

                // An unspawned clone is only a local object, so it is destroyed
                // without sending a despawn.
                UnityEngine.Object.Destroy(instance);
                return true;
            }
            catch (System.Exception exception)
            {
                error = "Spawn rollback failed: " + exception.GetType().Name + ": " +
                    exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses the object's own NetworkManager, and refuses without a started server there rather
        /// than destroying a live network object.
        /// </summary>
        private static bool TryRollbackNetworkSpawn(NetworkObject networkObject, out string error)
        {
            error = string.Empty;
            var networkManager = networkObject.NetworkManager;
            if (networkManager == null || !networkManager.IsServerStarted)
            {
                error = "Spawn rollback requires authority from the spawned object's FishNet manager; " +
                    "the live network object was preserved for authoritative cleanup.";
                return false;
            }

            try
            {
                networkManager.ServerManager.Despawn(networkObject);
            }
            catch (System.Exception exception)
            {
                error = "FishNet despawn failed: " + exception.GetType().Name + ": " +
                    exception.Message;
                try
                {
                    // If Despawn threw but the object ended up unspawned anyway, the rollback
                    // counts as a success and the error is cleared.
                    if (networkObject == null || !networkObject.IsSpawned)
                    {
                        error = string.Empty;
                        return true;
                    }
                    // The instance may still be spawned, so it is not destroyed locally.
                    error += " The provisional network object is still spawned.";
                }
                catch (System.Exception stateError)
                {
                    error += " Its rollback state could not be verified: " +
                        stateError.GetType().Name + ": " + stateError.Message;
                }
                return false;
            }

            // Despawn can return normally while the object is still spawned, so the state is
            // checked again.
            if (networkObject != null && networkObject.IsSpawned)
            {
                error = "FishNet despawn returned while the provisional object was still spawned; " +
                    "no local destruction was attempted.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The instance is cleared only when rollback succeeds, so after a failed rollback the
        /// caller still holds the live object and must clean it up.
        /// </summary>
        private static bool FailSpawn(string originalError,
            ref UnityEngine.GameObject instance,
            out string error)
        {
            string rollbackError;
            if (TryRollbackSpawn(instance, out rollbackError))
                instance = null;
            error = rollbackError.Length == 0
                ? originalError
                : originalError + " " + rollbackError;
            return false;
        }
    }
}
