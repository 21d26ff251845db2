// Stand-in for FishNet.Managing.Observing.ObserverManager (FishNet networking; not FishNet's code).
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Observing;

namespace FishNet.Managing.Observing
{
    /// <summary>Keeps the observer conditions of network prefabs; objects spawned from a prefab use its conditions.</summary>
    public sealed class ObserverManager
    {
        private readonly NetworkManager _networkManager;
        private readonly Dictionary<NetworkObject, NetworkObserver> _observers = new Dictionary<NetworkObject, NetworkObserver>();

        internal ObserverManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// Returns the observer of <paramref name="networkObject"/>, created on first use with the
        /// manager's default conditions (none are configured here).
        /// </summary>
        internal NetworkObserver AddDefaultConditions(NetworkObject networkObject)
        {
            if (!_observers.TryGetValue(networkObject, out NetworkObserver observer))
            {
                observer = new NetworkObserver();
                _observers.Add(networkObject, observer);
            }

            return observer;
        }

        /// <summary>Evaluates the conditions of the object itself, else of the prefab it was spawned from.</summary>
        internal bool ConditionsMet(NetworkObject networkObject, NetworkConnection connection, bool currentlyAdded)
        {
            if (!_observers.TryGetValue(networkObject, out NetworkObserver observer))
            {
                NetworkObject prefab = _networkManager.GetPrefab(networkObject.SpawnableCollectionId, networkObject.PrefabId);
                if (prefab == null || !_observers.TryGetValue(prefab, out observer))
                {
                    return true;
                }
            }

            return observer.ConditionsMet(connection, currentlyAdded);
        }
    }
}
