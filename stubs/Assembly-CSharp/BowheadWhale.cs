// Stand-in for the game's BowheadWhale (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A large fish; drops meat when it dies.</summary>
public class BowheadWhale : Fish
{
}
