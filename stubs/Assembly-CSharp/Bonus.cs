// Stand-in for the game's Bonus (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A named kill bonus that multiplies the kill's worth.</summary>
public class Bonus
{
    public Bonus(string name, float multiplier)
    {
        Name = name;
        Multiplier = multiplier;
    }

    public string Name { get; }
    public float Multiplier { get; }
}
