// Stand-in for FishNet.Connection.NetworkConnection (FishNet networking; not FishNet's code).
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Connection
{
    /// <summary>
    /// A client connection. On the server there is one per client, the host's own client included
    /// (<see cref="IsLocalClient"/>); on a client, its own connection is the local one and owners of
    /// other objects are represented by connections with their client ids.
    /// </summary>
    public sealed class NetworkConnection
    {
        /// <summary>The owner of objects that no client owns: not valid, not active.</summary>
        internal static readonly NetworkConnection Empty = new NetworkConnection(null, -1, false, null);

        private bool _loadedStartScenesAsServer;
        private bool _loadedStartScenesAsClient;

        internal NetworkConnection(NetworkManager networkManager, int clientId, bool isLocalClient, TcpPeer peer)
        {
            NetworkManager = networkManager;
            ClientId = clientId;
            IsLocalClient = isLocalClient;
            Peer = peer;
            IsActive = clientId >= 0;
        }

        public int ClientId { get; internal set; }

        public NetworkManager NetworkManager { get; }

        /// <summary>True for the connection of this process's own client.</summary>
        public bool IsLocalClient { get; }

        /// <summary>True when this stands for a real client (it has a client id).</summary>
        public bool IsValid => ClientId >= 0;

        /// <summary>True from connection until the connection is removed.</summary>
        public bool IsActive { get; internal set; }

        public bool IsAuthenticated { get; internal set; }

        /// <summary>True once a kick has been asked and the removal is pending.</summary>
        public bool Disconnecting { get; internal set; }

        internal TcpPeer Peer { get; }

        /// <summary>True once the client has loaded the start scenes, as known on the server or on the client.</summary>
        public bool LoadedStartScenes(bool asServer) => asServer ? _loadedStartScenesAsServer : _loadedStartScenesAsClient;

        internal void SetLoadedStartScenes(bool asServer)
        {
            if (asServer)
            {
                _loadedStartScenesAsServer = true;
            }
            else
            {
                _loadedStartScenesAsClient = true;
            }
        }

        /// <summary>Disconnects this client from the server; the removal completes on the next network update.</summary>
        public void Kick(KickReason kickReason, LoggingType loggingType, string log)
        {
            if (!IsActive || Disconnecting || NetworkManager == null || !NetworkManager.IsServerStarted)
            {
                return;
            }

            if (loggingType == LoggingType.Warning && !string.IsNullOrEmpty(log))
            {
                Debug.LogWarning("Client " + ClientId + " kicked (" + kickReason + "): " + log);
            }

            Disconnecting = true;
            NetworkManager.ServerManager.QueueDisconnect(this);
        }

        public override string ToString() => "Id [" + ClientId + "]";
    }
}
