// Stand-in for FishNet.Managing.Client.ClientManager (FishNet networking; not FishNet's code).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    /// <summary>
    /// The client of a <see cref="NetworkManager"/>: either the host's own client (server in the
    /// same manager, no socket) or a remote client joined over TCP on 127.0.0.1. Received data is
    /// handled on the main thread when the NetworkManager updates.
    /// </summary>
    public sealed class ClientManager
    {
        private const int PingIntervalMilliseconds = 1000;
        private readonly NetworkManager _networkManager;
        private readonly Dictionary<int, BroadcastHandlers> _broadcastHandlers = new Dictionary<int, BroadcastHandlers>();
        private readonly Dictionary<int, NetworkConnection> _otherOwners = new Dictionary<int, NetworkConnection>();
        private readonly ConcurrentQueue<TransportEvent> _events = new ConcurrentQueue<TransportEvent>();
        private readonly Queue<byte[]> _fromServer = new Queue<byte[]>();
        private TcpPeer _peer;
        private long _nextPing;

        internal ClientManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
            Objects = new ClientObjects(networkManager);
        }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public bool Started { get; private set; }

        public ClientObjects Objects { get; }

        /// <summary>This client's own connection; its client id is known once the server has admitted it.</summary>
        internal NetworkConnection Connection { get; private set; }

        /// <summary>True for the host's own client.</summary>
        internal bool IsLocal { get; private set; }

        /// <summary>Starts the host's own client; the server of this NetworkManager must be started.</summary>
        public bool StartConnection()
        {
            // Unlike FishNet, whose StartConnection() connects through the configured transport
            // whether or not a server runs in this process, this stub only starts the host's own
            // client and fails without a started server.
            if (Started || !_networkManager.IsServerStarted)
            {
                Debug.LogWarning("The local client needs a started server in this process; join another process with StartConnection(port).");
                return false;
            }

            IsLocal = true;
            Started = true;
            Connection = _networkManager.ServerManager.AddConnection(null, true);
            // FishNet reports Starting, then Started once the transport connects; this stub raises
            // only Started.
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started));
            foreach (var networkObject in new List<FishNet.Object.NetworkObject>(_networkManager.ServerManager.Objects.Spawned.Values))
            {
                Objects.AddShared(networkObject);
            }

            _networkManager.ServerManager.SetLoadedStartScenes(Connection);
            Connection.SetLoadedStartScenes(false);
            _networkManager.SceneManager.RaiseClientLoadedStartScenes(Connection, false);
            return true;
        }

        /// <summary>Joins the server on 127.0.0.1:<paramref name="port"/>; with a server in this process, starts the host's client.</summary>
        public bool StartConnection(ushort port)
        {
            if (_networkManager.IsServerStarted)
            {
                return StartConnection();
            }

            if (Started)
            {
                return false;
            }

            try
            {
                _peer = LoopbackTcpTransport.Connect(port, _events);
            }
            catch (SocketException error)
            {
                Debug.LogError("The client could not connect to 127.0.0.1:" + port + ": " + error.Message);
                return false;
            }

            IsLocal = false;
            Started = true;
            Connection = new NetworkConnection(_networkManager, -1, true, null);
            _networkManager.TimeManager.StartSession();
            _nextPing = 0;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started));
            return true;
        }

        /// <summary>Leaves the server; a remote client destroys its copies of the server's objects.</summary>
        public bool StopConnection()
        {
            if (!Started)
            {
                return false;
            }

            Started = false;
            Objects.Clear(!IsLocal);
            if (IsLocal)
            {
                _networkManager.ServerManager.RemoveConnection(Connection);
            }
            else
            {
                _peer.Close();
                _peer = null;
            }

            Connection.IsActive = false;
            IsLocal = false;
            _otherOwners.Clear();
            _fromServer.Clear();
            if (!_networkManager.IsServerStarted)
            {
                _networkManager.TimeManager.StopSession();
            }

            // FishNet reports Stopping before Stopped; this stub raises only Stopped.
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped));
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler)
            where T : struct, IBroadcast
        {
            int key = BroadcastHandlers.KeyOf<T>();
            if (!_broadcastHandlers.TryGetValue(key, out BroadcastHandlers handlers))
            {
                handlers = new ClientBroadcastHandlers<T>();
                _broadcastHandlers.Add(key, handlers);
            }

            ((ClientBroadcastHandlers<T>)handlers).Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler)
            where T : struct, IBroadcast
        {
            if (_broadcastHandlers.TryGetValue(BroadcastHandlers.KeyOf<T>(), out BroadcastHandlers handlers))
            {
                ((ClientBroadcastHandlers<T>)handlers).Remove(handler);
            }
        }

        /// <summary>Sends <paramref name="message"/> to the server.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("Broadcast " + typeof(T).Name + " was not sent: the client is not started.");
                return;
            }

            SendToServer(BroadcastHandlers.Encode(message, channel));
        }

        internal void EnqueueFromServer(byte[] frame)
        {
            if (Started && IsLocal)
            {
                _fromServer.Enqueue(frame);
            }
        }

        /// <summary>The connection standing for the owner with <paramref name="clientId"/>; null for none.</summary>
        internal NetworkConnection GetOwner(int clientId)
        {
            if (clientId < 0)
            {
                return null;
            }

            if (clientId == Connection.ClientId)
            {
                return Connection;
            }

            if (!_otherOwners.TryGetValue(clientId, out NetworkConnection owner))
            {
                owner = new NetworkConnection(_networkManager, clientId, false, null);
                _otherOwners.Add(clientId, owner);
            }

            return owner;
        }

        internal void Update()
        {
            if (IsLocal)
            {
                while (Started && _fromServer.Count > 0)
                {
                    HandleFrame(_fromServer.Dequeue());
                }

                return;
            }

            while (Started && _events.TryDequeue(out TransportEvent received))
            {
                if (received.Peer != _peer)
                {
                    continue;
                }

                if (received.Kind == TransportEventKind.Disconnected)
                {
                    StopConnection();
                }
                else
                {
                    HandleFrame(received.Data);
                }
            }

            long now = _networkManager.TimeManager.ClockMilliseconds;
            if (Started && now >= _nextPing)
            {
                _nextPing = now + PingIntervalMilliseconds;
                var writer = new Writer();
                writer.WriteUInt8Unpacked((byte)PacketId.Ping);
                writer.WriteInt32Unpacked((int)now);
                SendToServer(writer.ToArray());
            }
        }

        private void SendToServer(byte[] frame)
        {
            if (IsLocal)
            {
                _networkManager.ServerManager.EnqueueFromLocalClient(frame);
            }
            else
            {
                _peer?.Send(frame);
            }
        }

        private void HandleFrame(byte[] frame)
        {
            var reader = new Reader(new ArraySegment<byte>(frame));
            try
            {
                switch ((PacketId)reader.ReadUInt8Unpacked())
                {
                    case PacketId.Welcome:
                        Welcome(reader.ReadInt32Unpacked(), (uint)reader.ReadInt32Unpacked());
                        break;
                    case PacketId.Broadcast:
                        int key = reader.ReadInt32Unpacked();
                        var channel = (Channel)reader.ReadUInt8Unpacked();
                        if (_broadcastHandlers.TryGetValue(key, out BroadcastHandlers handlers))
                        {
                            handlers.Invoke(Connection, reader, channel);
                        }

                        break;
                    case PacketId.Spawn:
                        Objects.Spawn(reader);
                        break;
                    case PacketId.Despawn:
                        Objects.Despawn(reader.ReadInt32Unpacked());
                        break;
                    case PacketId.SyncVar:
                        Objects.SetSyncVar(reader.ReadInt32Unpacked(), reader.ReadInt32Unpacked(),
                            BitConverter.Int64BitsToDouble((uint)reader.ReadInt32Unpacked() | ((long)reader.ReadInt32Unpacked() << 32)));
                        break;
                    case PacketId.Pong:
                        long sent = reader.ReadInt32Unpacked();
                        uint serverTick = (uint)reader.ReadInt32Unpacked();
                        _networkManager.TimeManager.SyncToServer(serverTick, Math.Max(0L, _networkManager.TimeManager.ClockMilliseconds - sent));
                        break;
                    default:
                        throw new InvalidOperationException("Unknown packet " + frame[0] + ".");
                }
            }
            catch (Exception error)
            {
                Debug.LogError("Malformed data from the server; disconnecting: " + error.Message);
                StopConnection();
            }
        }

        /// <summary>The server admitted this client: it learns its id, and reports its start scenes loaded (there are none to load).</summary>
        private void Welcome(int clientId, uint serverTick)
        {
            Connection.ClientId = clientId;
            Connection.IsActive = true;
            Connection.IsAuthenticated = true;
            _networkManager.TimeManager.SyncToServer(serverTick, 0);
            SendToServer(new[] { (byte)PacketId.ScenesLoaded });
            Connection.SetLoadedStartScenes(false);
            _networkManager.SceneManager.RaiseClientLoadedStartScenes(Connection, false);
        }
    }
}
