// Stand-in for the game's Albatross (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using UnityEngine;

/// <summary>A bird that pecks players and may carry an item off (<see cref="Item.BirdHolder"/>).</summary>
public class Albatross : Creature
{
    public int _meleeDamage = 5;
    public float _defaultFlySpeed = 6f;
    /// <summary>Shortest and longest seconds between two attacks.</summary>
    public Vector2 _attackIntervalMinMax = new Vector2(3f, 6f);
}
