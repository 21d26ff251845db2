// Stand-in for the game's Crab (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A creature walking the sea floor and the shore.</summary>
public class Crab : Creature
{
    public float _moveSpeed = 1f;
}
