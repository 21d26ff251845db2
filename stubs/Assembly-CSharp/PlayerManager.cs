// Stand-in for the game's PlayerManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;

/// <summary>The players that are spawned and alive.</summary>
public static class PlayerManager
{
    public static List<Player> AlivePlayers { get; } = new List<Player>();

    internal static void Add(Player player)
    {
        if (player != null && !player.Vitals.IsDead && !AlivePlayers.Contains(player)) AlivePlayers.Add(player);
    }

    internal static void Remove(Player player) => AlivePlayers.Remove(player);
}
