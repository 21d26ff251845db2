// Stand-in for FishNet.Object.NetworkBehaviour (FishNet networking; not FishNet's code).
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>A behaviour of a network object: the nearest NetworkObject on its GameObject or a parent.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform node = transform; node != null; node = node.parent)
                {
                    NetworkObject found = node.GetComponent<NetworkObject>();
                    if (found != null)
                    {
                        return found;
                    }
                }

                return null;
            }
        }

        public bool IsSpawned => NetworkObject is NetworkObject networkObject && networkObject != null && networkObject.IsSpawned;

        public bool IsServerInitialized => NetworkObject is NetworkObject networkObject && networkObject != null && networkObject.IsServerInitialized;

        public bool IsClientInitialized => NetworkObject is NetworkObject networkObject && networkObject != null && networkObject.IsClientInitialized;

        public bool IsDeinitializing => NetworkObject is NetworkObject networkObject && networkObject != null && networkObject.IsDeinitializing;

        public NetworkManager NetworkManager => NetworkObject is NetworkObject networkObject && networkObject != null ? networkObject.NetworkManager : null;

        public NetworkConnection Owner => NetworkObject is NetworkObject networkObject && networkObject != null ? networkObject.Owner : NetworkConnection.Empty;

        /// <summary>Called when the object is spawned on the server.</summary>
        public virtual void OnStartServer()
        {
        }

        /// <summary>Called when the object is despawned on the server or the server stops.</summary>
        public virtual void OnStopServer()
        {
        }

        /// <summary>Called when the object appears on this process's client.</summary>
        public virtual void OnStartClient()
        {
        }

        /// <summary>Called when the object leaves this process's client.</summary>
        public virtual void OnStopClient()
        {
        }
    }
}
