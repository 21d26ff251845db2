// Stand-in for FishNet.Managing.Server.ServerManager (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Logging;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    /// <summary>
    /// The server of a <see cref="NetworkManager"/>: listens on 127.0.0.1, admits clients (the host's
    /// own client without a socket), spawns objects and exchanges broadcasts with clients. Received
    /// data is handled on the main thread when the NetworkManager updates.
    /// </summary>
    public sealed class ServerManager
    {
        private readonly NetworkManager _networkManager;
        private readonly Dictionary<int, BroadcastHandlers> _broadcastHandlers = new Dictionary<int, BroadcastHandlers>();
        private readonly Dictionary<TcpPeer, NetworkConnection> _remoteConnections = new Dictionary<TcpPeer, NetworkConnection>();
        private readonly Queue<byte[]> _fromLocalClient = new Queue<byte[]>();
        private readonly List<NetworkConnection> _pendingDisconnects = new List<NetworkConnection>();
        private LoopbackTcpTransport _transport;
        private int _nextClientId;

        internal ServerManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
            Objects = new ServerObjects(networkManager);
        }

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>(connection, authenticated). There is no authenticator, so every client passes as it connects.</summary>
        public event Action<NetworkConnection, bool> OnAuthenticationResult;

        /// <summary>Connected clients by client id, the host's own client included.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public ServerObjects Objects { get; }

        internal bool Started { get; private set; }

        /// <summary>Starts the server, listening for clients on 127.0.0.1:<paramref name="port"/>.</summary>
        public bool StartConnection(ushort port)
        {
            if (Started)
            {
                return false;
            }

            var transport = new LoopbackTcpTransport(port);
            try
            {
                transport.Start();
            }
            catch (SocketException error)
            {
                Debug.LogError("The server could not listen on 127.0.0.1:" + port + ": " + error.Message);
                return false;
            }

            _transport = transport;
            _nextClientId = 0;
            Started = true;
            _networkManager.TimeManager.StartSession();
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Started));
            return true;
        }

        /// <summary>Despawns every object, disconnects every client (the host's own too) and stops listening.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StopConnection(bool sendDisconnectMessage)
        {
            // The sendDisconnectMessage argument is ignored in this stub, so remote clients learn
            // of the stop only when their sockets close. FishNet's ServerManager, when it is true,
            // first sends each client a disconnect message.
            if (!Started)
            {
                return false;
            }

            Objects.DespawnAll();
            if (_networkManager.ClientManager.IsLocal)
            {
                _networkManager.ClientManager.StopConnection();
            }

            foreach (NetworkConnection connection in Clients.Values.ToArray())
            {
                RemoveConnection(connection);
            }

            _transport.Stop();
            while (_transport.Events.TryDequeue(out TransportEvent pending))
            {
                // Accepted but never admitted: close it rather than leave its reader waiting.
                pending.Peer.Close();
            }

            _transport = null;
            _fromLocalClient.Clear();
            _pendingDisconnects.Clear();
            Started = false;
            if (!_networkManager.ClientManager.Started)
            {
                _networkManager.TimeManager.StopSession();
            }

            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopped));
            return true;
        }

        /// <summary>Spawns <paramref name="nob"/> for the server and every client observing it.</summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (nob == null)
            {
                throw new ArgumentNullException(nameof(nob));
            }

            if (!Started || nob.IsSpawned)
            {
                Debug.LogWarning("NetworkObject " + nob.name + " was not spawned: " + (Started ? "it is already spawned." : "the server is not started."));
                return;
            }

            // The scene argument is ignored in this stub, so the object stays in whichever scene
            // it already is in. FishNet's ServerManager moves a spawned object into the given
            // scene.
            Objects.Spawn(nob, ownerConnection);
        }

        /// <summary>Despawns <paramref name="networkObject"/> everywhere and destroys it.</summary>
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }

            Objects.Despawn(networkObject, true);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            int key = BroadcastHandlers.KeyOf<T>();
            if (!_broadcastHandlers.TryGetValue(key, out BroadcastHandlers handlers))
            {
                handlers = new ServerBroadcastHandlers<T>();
                _broadcastHandlers.Add(key, handlers);
            }

            ((ServerBroadcastHandlers<T>)handlers).Add(handler, requireAuthentication);
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler)
            where T : struct, IBroadcast
        {
            if (_broadcastHandlers.TryGetValue(BroadcastHandlers.KeyOf<T>(), out BroadcastHandlers handlers))
            {
                ((ServerBroadcastHandlers<T>)handlers).Remove(handler);
            }
        }

        /// <summary>Sends to one client; skipped when it is not active, or not authenticated and <paramref name="requireAuthenticated"/>.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            Broadcast(new[] { connection }, message, requireAuthenticated, channel);
        }

        public void Broadcast<T>(HashSet<NetworkConnection> connections, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            Broadcast((IEnumerable<NetworkConnection>)connections, message, requireAuthenticated, channel);
        }

        /// <summary>Sends to every connected client.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            Broadcast(Clients.Values.ToArray(), message, requireAuthenticated, channel);
        }

        internal void Send(NetworkConnection connection, byte[] frame)
        {
            if (connection.IsLocalClient)
            {
                _networkManager.ClientManager.EnqueueFromServer(frame);
            }
            else
            {
                connection.Peer?.Send(frame);
            }
        }

        internal void EnqueueFromLocalClient(byte[] frame)
        {
            _fromLocalClient.Enqueue(frame);
        }

        internal void QueueDisconnect(NetworkConnection connection)
        {
            _pendingDisconnects.Add(connection);
        }

        /// <summary>Admits a client: it is authenticated at once, and a remote one is told its client id.</summary>
        internal NetworkConnection AddConnection(TcpPeer peer, bool isLocalClient)
        {
            var connection = new NetworkConnection(_networkManager, _nextClientId++, isLocalClient, peer);
            Clients.Add(connection.ClientId, connection);
            if (peer != null)
            {
                _remoteConnections.Add(peer, connection);
            }

            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Started, connection.ClientId));
            connection.IsAuthenticated = true;
            OnAuthenticationResult?.Invoke(connection, true);
            if (!isLocalClient)
            {
                var writer = new Writer();
                writer.WriteUInt8Unpacked((byte)PacketId.Welcome);
                writer.WriteInt32Unpacked(connection.ClientId);
                writer.WriteInt32Unpacked((int)_networkManager.TimeManager.Tick);
                Send(connection, writer.ToArray());
            }

            return connection;
        }

        /// <summary>The client has loaded its start scenes: it starts observing objects.</summary>
        internal void SetLoadedStartScenes(NetworkConnection connection)
        {
            if (connection.LoadedStartScenes(true))
            {
                return;
            }

            connection.SetLoadedStartScenes(true);
            Objects.RebuildObservers(connection);
            _networkManager.SceneManager.RaiseClientLoadedStartScenes(connection, true);
        }

        internal void RemoveConnection(NetworkConnection connection)
        {
            if (!Clients.TryGetValue(connection.ClientId, out NetworkConnection known) || !ReferenceEquals(known, connection))
            {
                return;
            }

            Clients.Remove(connection.ClientId);
            if (connection.Peer != null)
            {
                _remoteConnections.Remove(connection.Peer);
                connection.Peer.Close();
            }

            Objects.RemoveConnection(connection);
            connection.IsActive = false;
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, connection.ClientId));
        }

        internal void Update()
        {
            while (Started && _transport.Events.TryDequeue(out TransportEvent received))
            {
                if (received.Kind == TransportEventKind.Connected)
                {
                    AddConnection(received.Peer, false);
                }
                else if (_remoteConnections.TryGetValue(received.Peer, out NetworkConnection connection))
                {
                    if (received.Kind == TransportEventKind.Data)
                    {
                        HandleFrame(connection, received.Data);
                    }
                    else
                    {
                        RemoveConnection(connection);
                    }
                }
            }

            while (Started && _fromLocalClient.Count > 0)
            {
                byte[] frame = _fromLocalClient.Dequeue();
                NetworkConnection local = _networkManager.ClientManager.Connection;
                if (local != null && local.IsActive)
                {
                    HandleFrame(local, frame);
                }
            }

            if (Started)
            {
                Objects.SendSyncVars();
            }

            foreach (NetworkConnection connection in _pendingDisconnects.ToArray())
            {
                _pendingDisconnects.Remove(connection);
                if (connection.IsLocalClient)
                {
                    _networkManager.ClientManager.StopConnection();
                }
                else
                {
                    RemoveConnection(connection);
                }
            }
        }

        private void Broadcast<T>(IEnumerable<NetworkConnection> connections, T message, bool requireAuthenticated, Channel channel)
            where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("Broadcast " + typeof(T).Name + " was not sent: the server is not started.");
                return;
            }

            byte[] frame = null;
            foreach (NetworkConnection connection in connections)
            {
                if (connection == null || !connection.IsActive || (requireAuthenticated && !connection.IsAuthenticated))
                {
                    continue;
                }

                // The channel is only written into the frame. Every frame travels over TCP or the
                // in-process queue, so Unreliable broadcasts still arrive reliably and in order,
                // unlike on FishNet's UDP-based transports.
                frame ??= BroadcastHandlers.Encode(message, channel);
                Send(connection, frame);
            }
        }

        private void HandleFrame(NetworkConnection connection, byte[] frame)
        {
            if (connection.Disconnecting)
            {
                return;
            }

            if (frame.Length == 1 && frame[0] == (byte)PacketId.ScenesLoaded)
            {
                SetLoadedStartScenes(connection);
                return;
            }

            var reader = new Reader(new ArraySegment<byte>(frame));
            try
            {
                switch ((PacketId)reader.ReadUInt8Unpacked())
                {
                    case PacketId.Ping:
                        var writer = new Writer();
                        writer.WriteUInt8Unpacked((byte)PacketId.Pong);
                        writer.WriteInt32Unpacked(reader.ReadInt32Unpacked());
                        writer.WriteInt32Unpacked((int)_networkManager.TimeManager.Tick);
                        Send(connection, writer.ToArray());
                        return;
                    case PacketId.Broadcast:
                        int key = reader.ReadInt32Unpacked();
                        var channel = (Channel)reader.ReadUInt8Unpacked();
                        if (_broadcastHandlers.TryGetValue(key, out BroadcastHandlers handlers))
                        {
                            // Handler exceptions are logged inside; what escapes is a read failure.
                            handlers.Invoke(connection, reader, channel);
                        }

                        return;
                    default:
                        throw new InvalidOperationException("Unknown packet " + frame[0] + ".");
                }
            }
            catch (Exception error)
            {
                connection.Kick(KickReason.MalformedData, LoggingType.Warning, "Malformed data: " + error.Message);
            }
        }
    }
}
