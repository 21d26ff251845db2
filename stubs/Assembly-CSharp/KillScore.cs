// Stand-in for the game's kill score (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;
using UnityEngine;

/// <summary>A player's score from kills: each kill's worth times its bonuses.</summary>
public sealed class KillScore
{
    private readonly List<string> _kills = new List<string>();

    public int Total { get; private set; }
    public IReadOnlyList<string> Kills => _kills;

    public void AddKillScore(string name, int worth, List<Bonus> bonuses)
    {
        Total += Mathf.RoundToInt(worth * KillScoreCalculator.GetMultiplier(bonuses));
        _kills.Add(name);
    }
}
