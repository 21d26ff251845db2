// Stand-in for FishNet's transport (FishNet networking; not FishNet's code): TCP on 127.0.0.1 with
// length-prefixed frames, read on background threads and handed to the main thread through a queue.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FishNet.Transporting
{
    internal enum TransportEventKind : byte
    {
        Connected,
        Data,
        Disconnected
    }

    internal readonly struct TransportEvent
    {
        internal TransportEvent(TransportEventKind kind, TcpPeer peer, byte[] data)
        {
            Kind = kind;
            Peer = peer;
            Data = data;
        }

        internal TransportEventKind Kind { get; }
        internal TcpPeer Peer { get; }
        internal byte[] Data { get; }
    }

    /// <summary>
    /// One TCP connection carrying frames of a 4-byte little-endian length and that many bytes. A
    /// background thread queues each received frame, then a Disconnected event when the stream ends.
    /// </summary>
    internal sealed class TcpPeer
    {
        private const int MaximumFrameBytes = 1 << 20;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly ConcurrentQueue<TransportEvent> _events;
        private readonly object _sendGate = new object();
        private int _closed;

        internal TcpPeer(TcpClient client, ConcurrentQueue<TransportEvent> events)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _events = events;
        }

        internal void StartReading()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "FishNet TCP reader" }.Start();
        }

        internal void Send(byte[] frame)
        {
            if (Volatile.Read(ref _closed) != 0)
            {
                return;
            }

            var header = new[] { (byte)frame.Length, (byte)(frame.Length >> 8), (byte)(frame.Length >> 16), (byte)(frame.Length >> 24) };
            try
            {
                lock (_sendGate)
                {
                    _stream.Write(header, 0, 4);
                    _stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is SocketException)
            {
                Close();
            }
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            try
            {
                _client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception error) when (error is SocketException || error is ObjectDisposedException)
            {
            }

            _client.Close();
        }

        private void ReadLoop()
        {
            var header = new byte[4];
            try
            {
                while (ReadExactly(header))
                {
                    int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
                    if (length < 0 || length > MaximumFrameBytes)
                    {
                        break;
                    }

                    var frame = new byte[length];
                    if (!ReadExactly(frame))
                    {
                        break;
                    }

                    _events.Enqueue(new TransportEvent(TransportEventKind.Data, this, frame));
                }
            }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is SocketException)
            {
            }

            Close();
            _events.Enqueue(new TransportEvent(TransportEventKind.Disconnected, this, null));
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = _stream.Read(buffer, read, buffer.Length - read);
                if (count <= 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }
    }

    /// <summary>Accepts client connections on 127.0.0.1 and opens client connections to it.</summary>
    internal sealed class LoopbackTcpTransport
    {
        private readonly TcpListener _listener;

        internal LoopbackTcpTransport(ushort port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Connected, Data and Disconnected events of every accepted peer, in arrival order.</summary>
        internal ConcurrentQueue<TransportEvent> Events { get; } = new ConcurrentQueue<TransportEvent>();

        internal ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

        internal void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "FishNet TCP listener" }.Start();
        }

        internal void Stop()
        {
            _listener.Stop();
        }

        /// <summary>Connects to a server of this process or another on 127.0.0.1; throws SocketException when none listens.</summary>
        internal static TcpPeer Connect(ushort port, ConcurrentQueue<TransportEvent> events)
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            // Connecting blocks the calling thread and throws at once when nothing listens.
            // FishNet's transports connect in the background and report the outcome through
            // connection-state events.
            client.Connect(IPAddress.Loopback, port);
            var peer = new TcpPeer(client, events);
            peer.StartReading();
            return peer;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    var peer = new TcpPeer(client, Events);
                    // Queued before the reader starts, so the connection always precedes its frames.
                    Events.Enqueue(new TransportEvent(TransportEventKind.Connected, peer, null));
                    peer.StartReading();
                }
            }
            catch (Exception error) when (error is SocketException || error is ObjectDisposedException || error is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }
    }
}
