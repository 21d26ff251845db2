// Stand-in for FishNet.Managing.Scened.SceneManager (FishNet networking; not FishNet's code).
using System;
using FishNet.Connection;

namespace FishNet.Managing.Scened
{
    /// <summary>
    /// Scene loading for clients. There are no scenes to load here: a client reports its start
    /// scenes loaded as soon as the server has admitted it.
    /// </summary>
    public sealed class SceneManager
    {
        /// <summary>(connection, asServer): raised on the server, and on the client for itself.</summary>
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        internal void RaiseClientLoadedStartScenes(NetworkConnection connection, bool asServer)
        {
            OnClientLoadedStartScenes?.Invoke(connection, asServer);
        }
    }
}
