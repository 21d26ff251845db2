/*
 * Turns confirmed ability geometry into a dash launch for the boss. The launch velocity combines
 * retained velocity, a horizontal impulse and a vertical impulse, scaled down to the maximum
 * speed. When a maximum travel distance is set, the distance toward the target is split into a
 * constant-speed coast followed by a brake. The helper methods work only in the horizontal plane:
 * they measure forward progress along the dash direction and remove or cap the dash's owned share
 * of planar speed. They return neutral values for non-finite or degenerate input.
 */
using FishNet;
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Result of TryPlan. When Bounded is false, the distance and duration fields are zero and
/// ExitVelocityFraction is 1.
/// </summary>
internal readonly struct BossDashMotionPlan
{
    internal BossDashMotionPlan(
        Vector3 initialVelocity,
        Vector3 planarDirection,
        float ownedPlanarSpeed,
        float maximumTravelDistance,
        float coastTravelDistance,
        float coastDurationSeconds,
        float brakeDurationSeconds,
        float exitVelocityFraction,
        bool bounded)
    {
        InitialVelocity = initialVelocity;
        PlanarDirection = planarDirection;
        OwnedPlanarSpeed = ownedPlanarSpeed;
        MaximumTravelDistance = maximumTravelDistance;
        CoastTravelDistance = coastTravelDistance;
        CoastDurationSeconds = coastDurationSeconds;
        BrakeDurationSeconds = brakeDurationSeconds;
        ExitVelocityFraction = exitVelocityFraction;
        Bounded = bounded;
    }

    internal Vector3 InitialVelocity { get; }
    internal Vector3 PlanarDirection { get; }
    /// <summary>
    /// Forward speed contributed by the impulse, after the same speed clamp as the velocity. The
    /// helpers below remove this share.
    /// </summary>
    internal float OwnedPlanarSpeed { get; }
    internal float MaximumTravelDistance { get; }
    internal float CoastTravelDistance { get; }
    internal float CoastDurationSeconds { get; }
    internal float BrakeDurationSeconds { get; }
    internal float ExitVelocityFraction { get; }
    internal bool Bounded { get; }
}

internal static class BossDashMotionPlanner
{
    /// <summary>
    /// Compared against squared magnitudes, so it rejects directions shorter than about 0.001.
    /// </summary>
    private const float Epsilon = 0.000001f;

    internal static bool TryPlan(
        Vector3 bossPosition,
        Vector3 currentVelocity,
        ResolvedAbilityGeometry geometry,
        DashAction action,
        out BossDashMotionPlan plan,
        out string error)
    {
        plan = default;
        error = string.Empty;
        if (action is null)
        {
            error = "DashAction is required.";
            return false;
        }

        // Only the horizontal part of the geometry direction is used. A vertical-only direction
        // fails.
        Vector3 direction = geometry.Direction;
        direction.y = 0.0f;
        if (!IsFinite(direction) || direction.sqrMagnitude <= Epsilon)
        {
            error = "The confirmed ability geometry has no usable planar dash direction.";
            return false;
        }

        direction.Normalize();
        // Example: velocity (2,0,0), retained fraction 0.5, impulse 10 along +x and vertical
        // impulse 3 gives (11,3,0).
        Vector3 requestedVelocity = currentVelocity * action.RetainedVelocityFraction
            + direction * action.Impulse
            + Vector3.up * action.VerticalImpulse;
        if (!IsFinite(requestedVelocity))
        {
            error = "The requested dash velocity is not finite.";
            return false;
        }

        float clampScale = 1.0f;
        // The whole vector is scaled down, and the owned speed by the same factor. Example:
        // magnitude 20 with a maximum of 15 gives scale 0.75.
        if (requestedVelocity.sqrMagnitude > action.MaximumSpeed * action.MaximumSpeed)
        {
            clampScale = action.MaximumSpeed / requestedVelocity.magnitude;
            requestedVelocity *= clampScale;
        }

        float ownedPlanarSpeed = action.Impulse * clampScale;
        // Zero or negative maximum travel gives an unbounded plan: a launch only, with no coast or
        // brake limits.
        if (action.MaximumTravelDistance <= 0.0f)
        {
            plan = new BossDashMotionPlan(
                requestedVelocity,
                direction,
                ownedPlanarSpeed,
                0.0f,
                0.0f,
                0.0f,
                0.0f,
                1.0f,
                bounded: false);
            return true;
        }

        Vector3 toTarget = geometry.TargetPosition - bossPosition;
        toTarget.y = 0.0f;
        if (!IsFinite(toTarget))
        {
            error = "The confirmed dash target position is not finite.";
            return false;
        }

        // Travel is the target's forward distance minus the stopping distance, capped by the
        // maximum. Example: 12 ahead, stopping 2, maximum 8 gives 8.
        float targetForwardDistance = Vector3.Dot(toTarget, direction);
        float requestedTravel = Mathf.Max(0.0f, targetForwardDistance - action.StoppingDistance);
        float travel = Mathf.Min(action.MaximumTravelDistance, requestedTravel);
        if (travel <= 0.001f)
        {
            error = "The confirmed target is already inside the dash stopping distance.";
            return false;
        }

        float requestedForwardSpeed = Vector3.Dot(new Vector3(requestedVelocity.x, 0.0f, requestedVelocity.z), direction);
        if (!IsFinite(requestedForwardSpeed) || requestedForwardSpeed <= 0.001f)
        {
            error = "The requested dash has no usable forward speed.";
            return false;
        }

        // Braking removes the owned speed down to ExitVelocityFraction of it. Example: forward
        // speed 12, owned 10, fraction 0.2 gives exit 4 and an average of 8.
        float boundedExitSpeed = Mathf.Max(0.0f, requestedForwardSpeed - ownedPlanarSpeed * (1.0f - action.ExitVelocityFraction));
        float averageSpeed = (requestedForwardSpeed + boundedExitSpeed) * 0.5f;
        float requestedBrakeDuration = Mathf.Max(0.0f, action.BrakeDurationSeconds);
        // Brake time is capped so that braking alone cannot pass the travel distance. Example:
        // travel 8, average 8 and a requested 0.5 s give 4 m of brake, 4 m of coast and 4/12 ≈
        // 0.33 s of coast.
        float brakeDuration = averageSpeed <= 0.001f
            ? 0.0f
            : Mathf.Min(requestedBrakeDuration, travel / averageSpeed);
        float brakeTravel = averageSpeed * brakeDuration;
        float coastTravel = Mathf.Max(0.0f, travel - brakeTravel);
        float coastDuration = coastTravel / requestedForwardSpeed;
        plan = new BossDashMotionPlan(
            requestedVelocity,
            direction,
            ownedPlanarSpeed,
            travel,
            coastTravel,
            coastDuration,
            brakeDuration,
            action.ExitVelocityFraction,
            bounded: true);
        return true;
    }

    /// <summary>
    /// Removes up to the requested speed along the horizontal direction, limited to the current
    /// forward speed so the boss is never pushed backwards. Vertical velocity is left as it is.
    /// Example: forward 6 with a request of 10 removes 6.
    /// </summary>
    internal static Vector3 RemoveOwnedPlanarVelocity(
        Vector3 currentVelocity,
        Vector3 planarDirection,
        float requestedRemoval,
        out float removedSpeed)
    {
        removedSpeed = 0.0f;
        if (!IsFinite(currentVelocity) || !IsFinite(planarDirection) || !IsFinite(requestedRemoval) || requestedRemoval <= 0.0f)
        {
            return currentVelocity;
        }

        planarDirection.y = 0.0f;
        if (planarDirection.sqrMagnitude <= Epsilon)
        {
            return currentVelocity;
        }

        planarDirection.Normalize();
        Vector3 planarVelocity = new(currentVelocity.x, 0.0f, currentVelocity.z);
        float forwardSpeed = Mathf.Max(0.0f, Vector3.Dot(planarVelocity, planarDirection));

        removedSpeed = Mathf.Min(requestedRemoval, forwardSpeed);
        return currentVelocity - planarDirection * removedSpeed;
    }

    /// <summary>
    /// Counts only horizontal progress along the direction. Movement backwards or to the side gives
    /// 0.
    /// </summary>
    internal static float ProjectedTravelDistance(Vector3 startPosition, Vector3 currentPosition, Vector3 planarDirection)
    {
        if (!IsFinite(startPosition) || !IsFinite(currentPosition) || !IsFinite(planarDirection))
        {
            return 0.0f;
        }

        planarDirection.y = 0.0f;
        if (planarDirection.sqrMagnitude <= Epsilon)
        {
            return 0.0f;
        }

        planarDirection.Normalize();
        Vector3 delta = currentPosition - startPosition;
        delta.y = 0.0f;
        return Mathf.Max(0.0f, Vector3.Dot(delta, planarDirection));
    }

    /// <summary>
    /// Gives the amount RemoveOwnedPlanarVelocity would remove, without changing the velocity.
    /// </summary>
    internal static float ClampOwnedPlanarSpeedToAvailableForward(
        Vector3 currentVelocity,
        Vector3 planarDirection,
        float remainingOwnedSpeed)
    {
        if (!IsFinite(currentVelocity) || !IsFinite(planarDirection) || !IsFinite(remainingOwnedSpeed) || remainingOwnedSpeed <= 0.0f)
        {
            return 0.0f;
        }

        planarDirection.y = 0.0f;
        if (planarDirection.sqrMagnitude <= Epsilon)
        {
            return 0.0f;
        }

        planarDirection.Normalize();
        Vector3 planarVelocity = new(currentVelocity.x, 0.0f, currentVelocity.z);
        float availableForwardSpeed = Mathf.Max(0.0f, Vector3.Dot(planarVelocity, planarDirection));
        return Mathf.Min(remainingOwnedSpeed, availableForwardSpeed);
    }

    private static bool IsFinite(Vector3 value) =>
        IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
