// Stand-in helper of the game's Assembly-CSharp (BelteTra build 1.1.3; not the game's code): carries the
// game's remote calls, which FishNet's code generator wires for the real game, as one broadcast.
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>One remote call: the target object, which call, and its arguments.</summary>
internal readonly struct GameRpcBroadcast : IBroadcast
{
    internal GameRpcBroadcast(int objectId, byte call, ArraySegment<byte> arguments)
    {
        ObjectId = objectId;
        Call = call;
        Arguments = arguments;
    }

    /// <summary>
    /// The call names its target only by object ID, unlike a FishNet RPC, which also names the
    /// behaviour on that object by its component index; the receivers below run the call on the
    /// first Server, FishingRod or PlayerMovement component found on the object.
    /// </summary>
    internal int ObjectId { get; }
    internal byte Call { get; }
    internal ArraySegment<byte> Arguments { get; }
}

/// <summary>
/// Sends the game's server calls (client to server, with the sender's connection) and client calls
/// (server to one or every client) over <see cref="GameRpcBroadcast"/>, and runs the received ones
/// on the spawned object they name.
/// </summary>
internal static class GameRpc
{
    internal const byte HitCreature = 1;
    internal const byte SetItemMultiplier = 2;
    internal const byte Knockback = 3;
    internal const byte ItemOnBait = 4;
    internal const byte Cast = 5;
    internal const byte Reel = 6;

    static GameRpc()
    {
        GenericWriter<GameRpcBroadcast>.SetWrite((writer, message) =>
        {
            writer.WriteInt32Unpacked(message.ObjectId);
            writer.WriteUInt8Unpacked(message.Call);
            writer.WriteInt32Unpacked(message.Arguments.Count);
            writer.WriteArraySegment(message.Arguments);
        });
        GenericReader<GameRpcBroadcast>.SetRead(reader =>
        {
            int objectId = reader.ReadInt32Unpacked();
            byte call = reader.ReadUInt8Unpacked();
            int count = reader.ReadInt32Unpacked();
            ArraySegment<byte> segment = reader.ReadArraySegment(count);
            // The reader's buffer is reused; the arguments get their own copy.
            var copy = new byte[segment.Count];
            Buffer.BlockCopy(segment.Array, segment.Offset, copy, 0, segment.Count);
            return new GameRpcBroadcast(objectId, call, new ArraySegment<byte>(copy));
        });
    }

    internal static void StartServer(NetworkManager manager) => manager.ServerManager.RegisterBroadcast<GameRpcBroadcast>(OnServer, true);

    internal static void StopServer(NetworkManager manager) => manager.ServerManager.UnregisterBroadcast<GameRpcBroadcast>(OnServer);

    internal static void StartClient(NetworkManager manager) => manager.ClientManager.RegisterBroadcast<GameRpcBroadcast>(OnClient);

    internal static void StopClient(NetworkManager manager) => manager.ClientManager.UnregisterBroadcast<GameRpcBroadcast>(OnClient);

    internal static void ToServer(NetworkBehaviour target, byte call, Writer arguments) =>
        InstanceFinder.ClientManager.Broadcast(new GameRpcBroadcast(target.NetworkObject.ObjectId, call, arguments.GetArraySegment()), Channel.Reliable);

    internal static void ToClient(NetworkConnection connection, NetworkBehaviour target, byte call, Writer arguments) =>
        InstanceFinder.ServerManager.Broadcast(connection, new GameRpcBroadcast(target.NetworkObject.ObjectId, call, arguments.GetArraySegment()), true, Channel.Reliable);

    /// <summary>Sends to every authenticated client but the host's own.</summary>
    internal static void ToRemoteClients(NetworkBehaviour target, byte call, Writer arguments)
    {
        var connections = new HashSet<NetworkConnection>();
        foreach (NetworkConnection connection in InstanceFinder.ServerManager.Clients.Values)
            if (connection.IsAuthenticated && !connection.IsLocalClient) connections.Add(connection);
        if (connections.Count > 0)
            InstanceFinder.ServerManager.Broadcast(connections, new GameRpcBroadcast(target.NetworkObject.ObjectId, call, arguments.GetArraySegment()), true, Channel.Reliable);
    }

    internal static void WriteObject(Writer writer, NetworkBehaviour behaviour) =>
        writer.WriteInt32Unpacked(behaviour == null || behaviour.NetworkObject == null ? -1 : behaviour.NetworkObject.ObjectId);

    internal static T ReadObject<T>(Reader reader, bool asServer) where T : Component
    {
        int id = reader.ReadInt32Unpacked();
        var spawned = asServer ? InstanceFinder.ServerManager.Objects.Spawned : InstanceFinder.ClientManager.Objects.Spawned;
        return id >= 0 && spawned.TryGetValue(id, out NetworkObject networkObject) && networkObject != null
            ? networkObject.GetComponent<T>()
            : null;
    }

    internal static void WriteVector3(Writer writer, Vector3 value)
    {
        writer.WriteInt32Unpacked(BitConverter.SingleToInt32Bits(value.x));
        writer.WriteInt32Unpacked(BitConverter.SingleToInt32Bits(value.y));
        writer.WriteInt32Unpacked(BitConverter.SingleToInt32Bits(value.z));
    }

    internal static Vector3 ReadVector3(Reader reader) => new Vector3(
        BitConverter.Int32BitsToSingle(reader.ReadInt32Unpacked()),
        BitConverter.Int32BitsToSingle(reader.ReadInt32Unpacked()),
        BitConverter.Int32BitsToSingle(reader.ReadInt32Unpacked()));

    private static void OnServer(NetworkConnection sender, GameRpcBroadcast message, Channel channel)
    {
        if (!InstanceFinder.ServerManager.Objects.Spawned.TryGetValue(message.ObjectId, out NetworkObject target) || target == null) return;
        var reader = new PooledReader(message.Arguments);
        switch (message.Call)
        {
            case HitCreature:
            case SetItemMultiplier:
                target.GetComponent<Server>()?.ReadServerCall(message.Call, reader, channel, sender);
                break;
            case Cast:
            case Reel:
                target.GetComponent<FishingRod>()?.ReadServerCall(message.Call, reader, sender);
                break;
        }
    }

    private static void OnClient(GameRpcBroadcast message, Channel channel)
    {
        if (!InstanceFinder.ClientManager.Objects.Spawned.TryGetValue(message.ObjectId, out NetworkObject target) || target == null) return;
        var reader = new PooledReader(message.Arguments);
        switch (message.Call)
        {
            case Knockback:
                target.GetComponent<PlayerMovement>()?.ReadKnockback(reader);
                break;
            case ItemOnBait:
                target.GetComponent<FishingRod>()?.Bait?.ReadItemOnBait(reader);
                break;
        }
    }
}
