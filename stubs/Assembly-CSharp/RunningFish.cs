// Stand-in for the game's RunningFish (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).

/// <summary>A fish that runs on land.</summary>
public class RunningFish : Fish
{
    public float _runSpeed = 3f;
}
