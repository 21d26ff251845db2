// Stand-in for the game's Spidercrab (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A crab that charges when it attacks.</summary>
public class Spidercrab : Crab
{
    public float _attackMoveSpeed = 4f;
}
