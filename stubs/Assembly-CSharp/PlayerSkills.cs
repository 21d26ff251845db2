// Stand-in for the game's PlayerSkills (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>The local player's skill progress; kills count toward it.</summary>
public static class PlayerSkills
{
    public static int Kills { get; private set; }

    public static void OnKill(int count)
    {
        Kills += count;
    }
}
