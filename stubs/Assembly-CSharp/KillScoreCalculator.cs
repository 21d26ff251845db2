// Stand-in for the game's KillScoreCalculator (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Works out the bonuses of a kill, from the creature's health just before the killing hit.</summary>
public static class KillScoreCalculator
{
    /// <summary>A kill from at least this far away is a long shot.</summary>
    public const float LongShotDistance = 25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Bonus> GetRangedBonuses(Creature creature, Vector3 point, int damage, bool withArrow, bool isCurrentInspected)
    {
        var bonuses = new List<Bonus>();
        if (CheckOneShotOneKill(creature)) bonuses.Add(new Bonus("One Shot One Kill", 2f));
        if (CheckKillsteal(creature)) bonuses.Add(new Bonus("Killsteal", 1.5f));
        if (damage >= creature.Hp * 2) bonuses.Add(new Bonus("Overkill", 1.25f));
        Player local = Player.LocalPlayer;
        if (local != null && Vector3.Distance(local.transform.position, point) >= LongShotDistance) bonuses.Add(new Bonus("Long Shot", 1.5f));
        if (withArrow) bonuses.Add(new Bonus("Arrow", 1.25f));
        if (isCurrentInspected) bonuses.Add(new Bonus("Inspected", 1.1f));
        return bonuses;
    }

    public static List<Bonus> GetMeleeBonuses(Creature creature)
    {
        var bonuses = new List<Bonus>();
        if (CheckOneShotOneKill(creature)) bonuses.Add(new Bonus("One Shot One Kill", 2f));
        if (CheckKillsteal(creature)) bonuses.Add(new Bonus("Killsteal", 1.5f));
        return bonuses;
    }

    /// <summary>The killing hit was the first: the creature was at full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckOneShotOneKill(Creature creature) => creature.Hp > 0 && creature.Hp >= creature.MaxHp;

    /// <summary>Someone else had hurt the creature and this player had not hit it yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckKillsteal(Creature creature) => creature.Hp < creature.MaxHp && creature.LocalHitsTaken == 0;

    /// <summary>The product of the bonuses' multipliers (1 for none).</summary>
    public static float GetMultiplier(List<Bonus> bonuses)
    {
        float multiplier = 1f;
        if (bonuses != null)
            foreach (Bonus bonus in bonuses) multiplier *= bonus.Multiplier;
        return multiplier;
    }
}
