// Stand-in for the game's BaitInfo (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using UnityEngine;

/// <summary>A kind of bait: what bites on it and how long that takes.</summary>
public class BaitInfo : ScriptableObject
{
    /// <summary>Creature templates that bite on this bait; empty means every ordinary (non-boss) creature.</summary>
    public List<Creature> Creatures = new List<Creature>();
    /// <summary>Seconds under water before something bites.</summary>
    public float HookTime = 5f;
}
