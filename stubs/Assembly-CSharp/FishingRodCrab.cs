// Stand-in for the game's FishingRodCrab (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;

/// <summary>A rod for crabbing: pulling back also lets go of what the bait holds.</summary>
public class FishingRodCrab : FishingRod
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnPullBackStarted()
    {
        base.OnPullBackStarted();
        if (Bait != null && Bait.ServerItemOnBait != null) ReelIn();
    }
}
