/*
 * Computes a world position for a replacement boss. It takes the horizontal direction from rod to
 * hook and extends it past the hook by the midpoint of the allowed distance range. If that
 * direction is too short, it falls back to the rod's flattened forward vector and then to world
 * forward. Non-finite or inverted inputs return false with an error.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Deterministic preflight placement for a replacement boss. The runtime TargetPoint remains the
    /// authoritative spawn origin in runtime space; the planner returns the corresponding world pose.
    /// </summary>
    internal static class CatchReplacementSpawnPlanner
    {
        private const float DirectionEpsilon = 0.0001f;

        internal static bool TryPlan(
            Vector3 hookPosition,
            Vector3 rodPosition,
            Vector3 rodForward,
            float minimumDistance,
            float maximumDistance,
            out Vector3 position,
            out string error)
        {
            position = default;
            if (!IsFinite(hookPosition) || !IsFinite(rodPosition) || !IsFinite(rodForward) ||
                !IsFinite(minimumDistance) || !IsFinite(maximumDistance) || minimumDistance < 0f ||
                maximumDistance < minimumDistance)
            {
                error = "Replacement placement received a non-finite or unordered rod-to-hook pose.";
                return false;
            }

            Vector3 direction = hookPosition - rodPosition;
            direction.y = 0f;
            // The epsilon is compared with the squared length, so horizontal offsets under about
            // 0.01 units count as no direction.
            if (direction.sqrMagnitude <= DirectionEpsilon)
            {
                direction = rodForward;
                direction.y = 0f;
            }
            if (direction.sqrMagnitude <= DirectionEpsilon)
            {
                direction = Vector3.forward;
            }

            float length = (float)Math.Sqrt(direction.sqrMagnitude);
            if (!IsFinite(length) || length <= 0f)
            {
                error = "Replacement placement could not derive a horizontal direction from rod to hook.";
                return false;
            }

            // Example: min 4 and max 10 give 7. With the rod at the origin and the hook at
            // (3,5,4), the direction is (3,0,4) with length 5, so the result is (7.2,5,9.6);
            // height stays at the hook's y.
            float distance = minimumDistance + (maximumDistance - minimumDistance) * 0.5f;
            position = hookPosition + direction * (distance / length);
            if (!IsFinite(position))
            {
                position = default;
                error = "Replacement placement left finite world space.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }
}
