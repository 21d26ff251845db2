// Stand-in for the game's Bait (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Serializing;
using UnityEngine;

/// <summary>
/// The bait at the end of a rod's line. Once cast it counts its time under water; what bites is
/// held in <see cref="ServerItemOnBait"/> on the server and <see cref="ItemOnBait"/> on clients.
/// </summary>
public class Bait : MonoBehaviour
{
    /// <summary>Baits out of their rod, in the water or on their way.</summary>
    public static readonly List<Bait> CastBaits = new List<Bait>();

    public BaitInfo Info;
    [SerializeField] private FishingRod _fishingRod;
    private bool _dragging = true;

    public FishingRod FishingRod => _fishingRod != null ? _fishingRod : _fishingRod = FindRod();
    public Item ItemOnBait { get; private set; }
    public Item ServerItemOnBait { get; private set; }
    public float TimeUnderWater { get; private set; }
    public bool IsCast { get; private set; }
    /// <summary>True while the line drags the bait (and what it holds) along.</summary>
    public bool IsDragging => _dragging;

    public bool IsUnderWater
    {
        get
        {
            float water = WaterManager.GetWaterHeight(transform.position);
            return IsCast && !float.IsNaN(water) && transform.position.y <= water;
        }
    }

    private FishingRod FindRod()
    {
        for (Transform node = transform; node != null; node = node.parent)
        {
            FishingRod rod = node.GetComponent<FishingRod>();
            if (rod != null) return rod;
        }
        return null;
    }

    /// <summary>
    /// Hangs <paramref name="item"/> on the bait (null takes it off). The server sets its slot and
    /// tells the remote clients, which set theirs; a host's own client shares the server's bait.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemOnBait(Item item, bool asServer)
    {
        if (asServer)
        {
            ServerItemOnBait = item;
            if (item != null)
            {
                item.transform.SetParent(transform, true);
                item.transform.localPosition = Vector3.zero;
            }
            if (FishingRod != null && FishingRod.IsServerInitialized)
            {
                var writer = new Writer();
                GameRpc.WriteObject(writer, item);
                GameRpc.ToRemoteClients(FishingRod, GameRpc.ItemOnBait, writer);
            }
            if (!InstanceFinder.IsClientStarted) return;
        }
        ItemOnBait = item;
    }

    internal void ReadItemOnBait(PooledReader reader)
    {
        AddItemOnBait(GameRpc.ReadObject<Item>(reader, false), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTimeUnderWater()
    {
        TimeUnderWater = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleDrag(bool on)
    {
        _dragging = on;
    }

    /// <summary>Throws the bait out of the rod to <paramref name="target"/> (it stays on the rod's line, under the rod).</summary>
    internal void Throw(Vector3 target)
    {
        transform.position = target;
        IsCast = true;
        _dragging = true;
        if (!CastBaits.Contains(this)) CastBaits.Add(this);
    }

    /// <summary>Puts the bait back at the rod's tip.</summary>
    internal void Return(Vector3 tip)
    {
        CastBaits.Remove(this);
        IsCast = false;
        transform.localPosition = tip;
    }

    private void Update()
    {
        if (IsUnderWater) TimeUnderWater += Time.deltaTime;
    }

    private void OnDestroy()
    {
        CastBaits.Remove(this);
    }
}
