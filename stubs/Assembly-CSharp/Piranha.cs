// Stand-in for the game's Piranha (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A small attacking fish.</summary>
public class Piranha : AttackingFish
{
}
