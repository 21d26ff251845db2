// Stand-in for the game's DazedUtils (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Shared helpers: hit effects and pulling items out from under the level.</summary>
public static class DazedUtils
{
    /// <summary>Hit effects played so far (nothing is drawn).</summary>
    public static int HitEffectsPlayed { get; private set; }

    public static void PlayCreatureHitEffects(Vector3 point, Vector3 direction, int damage, float bloodSize, bool small,
        bool isDead, int hp, Player player)
    {
        HitEffectsPlayed++;
    }

    /// <summary>
    /// When level ground lies above the item, puts the item back on top of it (its model height above
    /// the ground) and stops it. True when the item was moved.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryMoveItemFromUnderLevel(Item item)
    {
        if (item == null) return false;
        Vector3 position = item.transform.position;
        if (!Physics.Raycast(position + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 100f, GameInfo.LevelLayer) ||
            hit.point.y <= position.y)
            return false;
        item.transform.position = hit.point + Vector3.up * item.ModelHeight;
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.zero;
        return true;
    }
}
