// Stand-in for the game's AchievementManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;

/// <summary>The local player's unlocked achievements.</summary>
public static class AchievementManager
{
    private static readonly HashSet<string> Unlocked = new HashSet<string>();

    public static bool IsUnlocked(string id) => Unlocked.Contains(id);

    public static void Unlock(string id) => Unlocked.Add(id);

    public static void CheckFirstCreatureAchievement() => Unlock("FirstCreature");

    public static void CheckDripCreatureAchievement(bool isDrip)
    {
        if (isDrip) Unlock("DripCreature");
    }

    public static void CheckKillscoreMultiplierAchievement(List<Bonus> bonuses)
    {
        if (KillScoreCalculator.GetMultiplier(bonuses) >= 3f) Unlock("KillscoreMultiplier");
    }

    public static void CheckBowAchievement(bool withArrow)
    {
        if (withArrow) Unlock("BowKill");
    }
}
