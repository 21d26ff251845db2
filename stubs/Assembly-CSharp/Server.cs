// Stand-in for the game's Server (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// The game's network hub. Client hits on creatures travel through it to the server: the sending
/// side (<see cref="HitCreature"/>), the receiving side (RpcReader) and the game logic (RpcLogic)
/// have the names and shapes FishNet's code generator gives a server call.
/// </summary>
public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        GameRpc.StartServer(NetworkManager);
    }

    /// <summary>The world is saved one last time when the server stops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopServer()
    {
        SaveManager.SaveServer(true);
        GameRpc.StopServer(NetworkManager);
        base.OnStopServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        GameRpc.StartClient(NetworkManager);
    }

    public override void OnStopClient()
    {
        GameRpc.StopClient(NetworkManager);
        base.OnStopClient();
    }

    /// <summary>Server call: a player's hit on a creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitCreature(Creature creature, Player player, int damage, Vector3 hitPoint, Vector3 direction)
    {
        var writer = new Writer();
        GameRpc.WriteObject(writer, creature);
        GameRpc.WriteObject(writer, player);
        writer.WriteInt32Unpacked(damage);
        GameRpc.WriteVector3(writer, hitPoint);
        GameRpc.WriteVector3(writer, direction);
        GameRpc.ToServer(this, GameRpc.HitCreature, writer);
    }

    /// <summary>Server side of <see cref="HitCreature"/>: the creature takes the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___HitCreature___215526726(Creature creature, Player player, int damage, Vector3 hitPoint, Vector3 direction)
    {
        if (creature == null || creature.IsDead) return;
        creature.ServerChangeHp(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___HitCreature___215526726(PooledReader reader, Channel channel, NetworkConnection conn)
    {
        Creature creature = GameRpc.ReadObject<Creature>(reader, true);
        Player player = GameRpc.ReadObject<Player>(reader, true);
        int damage = reader.ReadInt32Unpacked();
        Vector3 hitPoint = GameRpc.ReadVector3(reader);
        Vector3 direction = GameRpc.ReadVector3(reader);
        if (!IsServerInitialized) return;
        RpcLogic___HitCreature___215526726(creature, player, damage, hitPoint, direction);
    }

    /// <summary>Server call: multiplies a killed creature's worth by the killer's bonuses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemMultiplier(Creature creature, float multiplier)
    {
        var writer = new Writer();
        GameRpc.WriteObject(writer, creature);
        writer.WriteInt32Unpacked(System.BitConverter.SingleToInt32Bits(multiplier));
        GameRpc.ToServer(this, GameRpc.SetItemMultiplier, writer);
    }

    internal void ReadServerCall(byte call, PooledReader reader, Channel channel, NetworkConnection sender)
    {
        if (call == GameRpc.HitCreature)
        {
            RpcReader___HitCreature___215526726(reader, channel, sender);
            return;
        }
        Creature creature = GameRpc.ReadObject<Creature>(reader, true);
        float multiplier = System.BitConverter.Int32BitsToSingle(reader.ReadInt32Unpacked());
        if (IsServerInitialized && creature != null && multiplier > 0f) creature.AddBetMultiplier(multiplier);
    }
}
