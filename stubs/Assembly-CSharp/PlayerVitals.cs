// Stand-in for the game's player vitals (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System;
using UnityEngine;

/// <summary>A player's health. At 0 the player is no longer alive.</summary>
public sealed class PlayerVitals
{
    private readonly Player _player;

    internal PlayerVitals(Player player)
    {
        _player = player;
    }

    public int MaxHealth { get; set; } = 100;
    public int Health { get; private set; } = 100;
    public bool IsDead => Health <= 0;

    /// <summary>Takes <paramref name="damage"/> off the health; <paramref name="ignoreArmor"/> skips the armor's share.</summary>
    public void TakeDamage(int damage, Vector3 point, Vector3 direction, bool ignoreArmor)
    {
        if (IsDead || damage <= 0) return;
        int taken = ignoreArmor ? damage : Math.Max(1, damage - Armor);
        Health = Math.Max(0, Health - taken);
        if (IsDead) PlayerManager.Remove(_player);
    }

    /// <summary>Damage points each hit loses to armor.</summary>
    public int Armor { get; set; }

    public void Revive()
    {
        Health = MaxHealth;
        PlayerManager.Add(_player);
    }
}
