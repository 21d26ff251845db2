// Stand-in for the game's IslandManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using UnityEngine;

/// <summary>
/// The islands of the expanded world. A save written before the islands moved stores positions off
/// by <see cref="GetCurIslandMovedDiff"/>; loading adds it.
/// </summary>
public static class IslandManager
{
    public static Vector3 CurIslandMovedDiff { get; set; }

    public static Vector3 GetCurIslandMovedDiff() => CurIslandMovedDiff;
}
