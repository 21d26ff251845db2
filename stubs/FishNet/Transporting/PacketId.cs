// Stand-in for FishNet's packet ids (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>First byte of every frame between a server and a client.</summary>
    internal enum PacketId : byte
    {
        /// <summary>Server to client after authentication: client id, server tick.</summary>
        Welcome = 1,
        /// <summary>Client to server: the start scenes are loaded.</summary>
        ScenesLoaded = 2,
        /// <summary>Either way: broadcast key, channel, then the message.</summary>
        Broadcast = 3,
        /// <summary>Server to client: object id, collection id, prefab id, owner id, position, rotation.</summary>
        Spawn = 4,
        /// <summary>Server to client: object id.</summary>
        Despawn = 5,
        /// <summary>Client to server: client clock in milliseconds.</summary>
        Ping = 6,
        /// <summary>Server to client: the echoed clock and the server tick.</summary>
        Pong = 7,
        /// <summary>Server to client: object id, SyncVar index, value.</summary>
        SyncVar = 8
    }
}
