// Stand-in for the game's CreatureManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Server: makes creatures bite. A cast bait that has been under water for its bait's hook time gets
/// a creature chosen by <see cref="FindFishForBait"/> and hooked by HookItem.
/// </summary>
public class CreatureManager : NetworkBehaviour
{
    public static CreatureManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    private void Update()
    {
        if (!IsServerInitialized) return;
        foreach (Bait bait in Bait.CastBaits.ToArray())
        {
            if (bait != null && bait.Info != null && bait.ServerItemOnBait == null && bait.TimeUnderWater >= bait.Info.HookTime)
            {
                bait.ResetTimeUnderWater();
                FindFishForBait(bait);
            }
        }
    }

    /// <summary>Picks a creature that bites on the bait and hooks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindFishForBait(Bait bait)
    {
        if (bait == null || bait.Info == null || bait.ServerItemOnBait != null || bait.FishingRod == null) return;
        var candidates = new List<Creature>();
        if (bait.Info.Creatures.Count > 0) candidates.AddRange(bait.Info.Creatures);
        else
            foreach (Creature creature in GameInfo.AllCreatures)
                if (creature != null && creature.BossType == BossType.None) candidates.Add(creature);
        candidates.RemoveAll(creature => creature == null);
        if (candidates.Count == 0) return;
        HookItem(candidates[GameRandom.Next(candidates.Count)], bait);
    }

    /// <summary>Spawns <paramref name="item"/> (a prefab) on the bait and attaches it to the bait's rod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HookItem(Item item, Bait bait)
    {
        if (ItemManager.Instance == null) return;
        Item hooked = ItemManager.Instance.SpawnNewItem(item, bait.transform.position, Quaternion.identity);
        if (hooked == null) return;
        bait.AddItemOnBait(hooked, true);
        hooked.SetAttachedRod(bait.FishingRod);
    }
}
