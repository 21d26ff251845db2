// Stand-in for the game's BossType (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>How a creature takes part in the native boss fight; None for an ordinary creature.</summary>
public enum BossType
{
    None,
    Normal,
    Major,
    GreatWhiteShark
}
