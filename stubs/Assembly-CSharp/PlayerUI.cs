// Stand-in for the game's PlayerUI (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code): UI state only, nothing drawn.
using UnityEngine;

/// <summary>The local player's HUD: the native boss bar and hit markers.</summary>
public static class PlayerUI
{
    public static bool BossUIVisible { get; private set; }
    public static int BossHp { get; private set; }
    public static int HitMarkers { get; private set; }
    public static int KillMarkers { get; private set; }
    public static Vector3 LastHitMarker { get; private set; }

    public static void ToggleBossUI(bool on)
    {
        BossUIVisible = on;
    }

    public static void UpdateBossHp(int hp)
    {
        BossHp = hp;
    }

    public static void AddHitMarker(Vector3 point, bool kill)
    {
        LastHitMarker = point;
        if (kill) KillMarkers++;
        else HitMarkers++;
    }
}
