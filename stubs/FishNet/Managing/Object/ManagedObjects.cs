// Stand-in for FishNet.Managing.Object.ManagedObjects (FishNet networking; not FishNet's code).
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Managing.Object
{
    /// <summary>The spawned objects of a server or a client, by object id.</summary>
    public abstract class ManagedObjects
    {
        protected ManagedObjects(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        internal NetworkManager NetworkManager { get; }
    }
}
