// Stand-in for FishNet's broadcast handler tables (FishNet networking; not FishNet's code).
using System;
using System.Collections.Generic;
using System.Text;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Broadcast
{
    /// <summary>
    /// The handlers registered for one broadcast type. A broadcast frame is the packet id, the type's
    /// key (a hash of its full name, the same in every process), the channel, then the message as
    /// written by <see cref="GenericWriter{T}"/>.
    /// </summary>
    internal abstract class BroadcastHandlers
    {
        /// <summary>Reads one message from <paramref name="reader"/> and passes it to every handler.</summary>
        internal abstract void Invoke(NetworkConnection sender, Reader reader, Channel channel);

        internal static int KeyOf<T>() => Key<T>.Value;

        internal static byte[] Encode<T>(T message, Channel channel)
        {
            Action<Writer, T> write = GenericWriter<T>.Write ??
                throw new InvalidOperationException("No writer is set for broadcast " + typeof(T).FullName + ".");
            var writer = new Writer();
            writer.WriteUInt8Unpacked((byte)PacketId.Broadcast);
            writer.WriteInt32Unpacked(Key<T>.Value);
            writer.WriteUInt8Unpacked((byte)channel);
            write(writer, message);
            return writer.ToArray();
        }

        protected static T Decode<T>(Reader reader)
        {
            Func<Reader, T> read = GenericReader<T>.Read ??
                throw new InvalidOperationException("No reader is set for broadcast " + typeof(T).FullName + ".");
            return read(reader);
        }

        protected static void Run(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
            }
        }

        private static class Key<T>
        {
            internal static readonly int Value = Fnv1a(typeof(T).FullName);

            private static int Fnv1a(string text)
            {
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(text))
                {
                    hash = (hash ^ b) * 16777619;
                }

                return (int)hash;
            }
        }
    }

    /// <summary>Server-side handlers of <typeparamref name="T"/>: (sender, message, channel).</summary>
    internal sealed class ServerBroadcastHandlers<T> : BroadcastHandlers
    {
        private readonly List<(Action<NetworkConnection, T, Channel> Handler, bool RequireAuthentication)> _handlers =
            new List<(Action<NetworkConnection, T, Channel>, bool)>();

        internal void Add(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication) => _handlers.Add((handler, requireAuthentication));

        internal void Remove(Action<NetworkConnection, T, Channel> handler)
        {
            int index = _handlers.FindIndex(entry => entry.Handler.Equals(handler));
            if (index >= 0)
            {
                _handlers.RemoveAt(index);
            }
        }

        internal override void Invoke(NetworkConnection sender, Reader reader, Channel channel)
        {
            T message = Decode<T>(reader);
            foreach (var entry in _handlers.ToArray())
            {
                // Handlers that require authentication never see messages of unauthenticated senders.
                if (!entry.RequireAuthentication || sender.IsAuthenticated)
                {
                    Run(() => entry.Handler(sender, message, channel));
                }
            }
        }
    }

    /// <summary>Client-side handlers of <typeparamref name="T"/>: (message, channel).</summary>
    internal sealed class ClientBroadcastHandlers<T> : BroadcastHandlers
    {
        private readonly List<Action<T, Channel>> _handlers = new List<Action<T, Channel>>();

        internal void Add(Action<T, Channel> handler) => _handlers.Add(handler);

        internal void Remove(Action<T, Channel> handler) => _handlers.Remove(handler);

        internal override void Invoke(NetworkConnection sender, Reader reader, Channel channel)
        {
            T message = Decode<T>(reader);
            foreach (Action<T, Channel> handler in _handlers.ToArray())
            {
                Run(() => handler(message, channel));
            }
        }
    }
}
