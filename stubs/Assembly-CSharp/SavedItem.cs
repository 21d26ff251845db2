// Stand-in for the game's SavedItem (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System;

/// <summary>One item in a world save. Exists is false for an empty slot.</summary>
[Serializable]
public class SavedItem
{
    public bool Exists;
    public byte ItemID;
    /// <summary>Inventory slot the item was saved from (0 outside an inventory).</summary>
    public byte Slot;
    public float BettingMultiplier = 1f;
    /// <summary>A creature saved dead (a catch, a trophy).</summary>
    public bool IsDead;
}
