// Stand-in for the game's PlayerMovement (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

/// <summary>Moves a player; its owner's client simulates the body.</summary>
public class PlayerMovement : NetworkBehaviour
{
    /// <summary>The player's current velocity, integrated into the position each frame on the owner.</summary>
    public Vector3 Velocity;
    /// <summary>How fast a knockback dies away, per second.</summary>
    public float Drag = 4f;

    /// <summary>Client call to <paramref name="conn"/>: pushes its player by <paramref name="impulse"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCKnockback(NetworkConnection conn, Vector3 impulse)
    {
        var writer = new Writer();
        GameRpc.WriteVector3(writer, impulse);
        GameRpc.ToClient(conn, this, GameRpc.Knockback, writer);
    }

    internal void ReadKnockback(PooledReader reader)
    {
        Vector3 impulse = GameRpc.ReadVector3(reader);
        if (Owner != null && Owner.IsLocalClient) Velocity += impulse;
    }

    private void Update()
    {
        if (Velocity == Vector3.zero || Owner == null || !Owner.IsLocalClient) return;
        transform.position += Velocity * Time.deltaTime;
        Velocity = Vector3.MoveTowards(Velocity, Vector3.zero, Drag * Time.deltaTime * Mathf.Max(1f, Velocity.magnitude));
    }
}
