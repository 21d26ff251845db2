// Stand-in for the game's FishingRodCast (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A casting rod: the bait flies out on a line that is reeled back in.</summary>
public class FishingRodCast : FishingRod
{
    public bool IsCasting { get; private set; }
    public bool IsReeling { get; private set; }

    protected override void Throw(Vector3 target)
    {
        StartCast();
        base.Throw(target);
    }

    protected override void ReelIn()
    {
        StartReel();
        base.ReelIn();
        IsReeling = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void StartCast()
    {
        IsCasting = true;
        IsReeling = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void StartReel()
    {
        IsCasting = false;
        IsReeling = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnPullBackStarted()
    {
        base.OnPullBackStarted();
        IsReeling = false;
    }
}
