// Stand-in for the game's Pufferfish (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A fish that hurts a player who touches it.</summary>
public class Pufferfish : Fish
{
    public int _onHitDamage = 5;
    public float _timeBetweenDamage = 1f;
}
