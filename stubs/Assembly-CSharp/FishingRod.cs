// Stand-in for the game's FishingRod (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Serializing;
using UnityEngine;

/// <summary>
/// A rod: pull back, throw the bait (<see cref="Cast"/>), wait for a bite, then <see cref="Reel"/> the
/// bait back with whatever hangs on it. The holder's client calls Cast and Reel; they run on the
/// server as well.
/// </summary>
public class FishingRod : Item
{
    /// <summary>Where the bait hangs when it is not cast, relative to the rod.</summary>
    public Vector3 TipOffset = new Vector3(0f, 1.5f, 1f);
    [SerializeField] private Bait _bait;

    public Bait Bait => _bait != null ? _bait : _bait = gameObject.GetComponentInChildren<Bait>(true);
    public bool IsPullingBack { get; private set; }

    /// <summary>Pulls back and throws the bait to <paramref name="target"/>.</summary>
    public void Cast(Vector3 target)
    {
        OnPullBackStarted();
        ResetPullBack();
        Throw(target);
        if (!IsServerInitialized && IsClientInitialized)
        {
            var writer = new Writer();
            GameRpc.WriteVector3(writer, target);
            GameRpc.ToServer(this, GameRpc.Cast, writer);
        }
    }

    /// <summary>Reels the bait in; what hangs on it is let go at the holder's feet (the holder's client tells the server through ResetBait).</summary>
    public void Reel()
    {
        ReelIn();
    }

    protected virtual void Throw(Vector3 target)
    {
        if (Bait == null) return;
        Bait.ResetTimeUnderWater();
        Bait.Throw(target);
    }

    protected virtual void ReelIn()
    {
        Bait bait = Bait;
        if (bait == null) return;
        Item caught = bait.ServerItemOnBait;
        if (caught != null)
        {
            caught.SetAttachedRod(null);
            caught.RemoveBaitJointOnItemReleased(this);
            bait.AddItemOnBait(null, true);
            Vector3 feet = Holder != null ? Holder.transform.position : transform.position;
            caught.transform.position = feet + Vector3.up * caught.ModelHeight;
        }
        ResetBait();
        bait.ResetTimeUnderWater();
    }

    internal void ReadServerCall(byte call, PooledReader reader, NetworkConnection sender)
    {
        // Only the holder's client may move the rod.
        if (Holder == null || !ReferenceEquals(Holder.Owner, sender)) return;
        if (call == GameRpc.Cast)
        {
            Vector3 target = GameRpc.ReadVector3(reader);
            OnPullBackStarted();
            ResetPullBack();
            Throw(target);
        }
        else
        {
            ReelIn();
        }
    }

    /// <summary>Brings the bait back to the tip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ResetBait()
    {
        Bait?.Return(TipOffset);
        if (Bait != null && Bait.ItemOnBait != null && Bait.ServerItemOnBait == null) Bait.AddItemOnBait(null, false);
        // The holder's client owns its bait: bringing it back there (a reel, or a reset) reels the server's copy in.
        if (!IsServerInitialized && IsClientInitialized && Holder != null && ReferenceEquals(Holder, Player.LocalPlayer))
            GameRpc.ToServer(this, GameRpc.Reel, new Writer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ResetPullBack()
    {
        IsPullingBack = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnPickUp()
    {
        ResetBait();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDrop()
    {
        ResetPullBack();
        ResetBait();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnPullBackStarted()
    {
        IsPullingBack = true;
    }
}
