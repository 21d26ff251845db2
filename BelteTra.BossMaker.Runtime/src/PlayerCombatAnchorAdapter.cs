using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Centralizes vanilla Player source detection. The anchor is read from the
/// Player transform; callers receive one normalized anchor and retain bounded
/// internal fallbacks.
/// </summary>
internal static class PlayerCombatAnchorAdapter
{
    /// <summary>
    /// Resolves the source transform when it is available.
    /// </summary>
    internal static bool TryGetTransform(
        Player player,
        out Transform? transform)
    {
        // On failure the out value is always null, never a partially resolved transform.
        if (TryResolve(player, out transform, out _)) return true;
        transform = null;
        return false;
    }

    /// <summary>
    /// Resolves a finite position from the player transform source.
    /// </summary>
    internal static bool TryGetPosition(Player player, out Vector3 position)
    {
        if (TryResolve(player, out _, out position)) return true;
        position = default;
        return false;
    }

    /// <summary>
    /// Rejects non-finite anchors before any combat target evaluation.
    /// </summary>
    internal static bool IsFinitePosition(Vector3 position)
        => IsFinite(position.x) && IsFinite(position.y) && IsFinite(position.z);

    private static bool TryResolve(
        Player player,
        out Transform? transform,
        out Vector3 position)
    {
        transform = null;
        position = default;
        // Network references can become missing or fake-null objects.
        if (player is null || player == null) return false;
        // Reading Transform or position from a destroyed object can throw. Any exception is
        // treated as no anchor rather than escaping into combat code.
        try
        {
            var value = player.Transform;
            // is null catches a true null, and == null uses Unity's overloaded equality to catch a
            // destroyed object.
            if (value is null || value == null) return false;
            var valuePosition = value.position;
            // NaN or infinite coordinates are rejected here, so no caller ever receives them.
            if (!IsFinitePosition(valuePosition)) return false;
            transform = value;
            position = valuePosition;
            return true;
        }
        catch (Exception)
        {
            transform = null;
            position = default;
            return false;
        }
    }

    private static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);
}
