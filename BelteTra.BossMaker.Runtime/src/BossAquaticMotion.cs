/*
 * Plans per-tick velocity that steers a body toward a destination, and tracks how much of the
 * body's velocity that steering put there. Plan and PlanWithGravity both run through PlanCore,
 * which returns a step holding the previous velocity, the velocity to write and whether to write
 * it. BossAquaticRecoveryMotionLease.Record folds each written step into a per-axis owned
 * velocity, and Release later subtracts whatever part of it is still present.
 * BossAquaticRecoveryMath supplies the finiteness checks and the definition validation that the
 * planning methods run before doing any arithmetic.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal static class BossAquaticRecoveryMotionPlanner
{
    internal const float ArrivalTolerance = 0.1f;
    /// <summary>
    /// Longest step allowed. PlanWithGravity rejects longer deltas outright, while Plan lets them
    /// through and PlanCore clamps them to this length.
    /// </summary>
    internal const float MaximumStepSeconds = 0.25f;

    /// <summary>
    /// Steers without gravity, so the whole definition Acceleration becomes the steering budget. A
    /// null definition gives a budget of zero, which PlanCore turns into CannotSteer.
    /// </summary>
    internal static BossAquaticRecoveryMotionStep Plan(
        Vector3 bodyPosition,
        Vector3 currentVelocity,
        Vector3 destination,
        float deltaSeconds,
        BossAquaticRecoveryDefinition definition
    ) => PlanCore(
        bodyPosition,
        currentVelocity,
        destination,
        deltaSeconds,
        definition,
        definition?.Acceleration ?? 0f,
        Vector3.zero
    );

    /// <summary>
    /// Sets aside part of the acceleration budget to cancel gravity. The steering budget becomes
    /// Acceleration minus the magnitude of gravity, so the change actually written per step
    /// (steering plus gravity·dt compensation) stays within Acceleration·dt. For example,
    /// Acceleration 12 with gravity 9.81 leaves 2.19 for steering.
    /// </summary>
    internal static BossAquaticRecoveryMotionStep PlanWithGravity(
        Vector3 bodyPosition,
        Vector3 currentVelocity,
        Vector3 destination,
        float deltaSeconds,
        BossAquaticRecoveryDefinition definition,
        Vector3 gravity
    )
    {
        if (
            !BossAquaticRecoveryMath.Valid(definition)
            || !BossAquaticRecoveryMath.Finite(gravity)
            || !BossAquaticRecoveryMath.Finite(deltaSeconds)
            || deltaSeconds <= 0f
            || deltaSeconds > MaximumStepSeconds
        )
        {
            return CannotSteer(currentVelocity);
        }

        float gravityMagnitude = gravity.magnitude;
        // If gravity is at least as strong as the whole budget, no positive steering acceleration
        // would remain, so the step gives up instead of steering.
        if (
            !BossAquaticRecoveryMath.Finite(gravityMagnitude)
            || gravityMagnitude >= definition.Acceleration
        )
        {
            return CannotSteer(currentVelocity);
        }

        return PlanCore(
            bodyPosition,
            currentVelocity,
            destination,
            deltaSeconds,
            definition,
            definition.Acceleration - gravityMagnitude,
            gravity
        );
    }

    /// <summary>
    /// Any invalid input gives CannotSteer, which writes nothing and echoes the current velocity
    /// back.
    /// </summary>
    private static BossAquaticRecoveryMotionStep PlanCore(
        Vector3 bodyPosition,
        Vector3 currentVelocity,
        Vector3 destination,
        float deltaSeconds,
        BossAquaticRecoveryDefinition definition,
        float steeringAcceleration,
        Vector3 gravity
    )
    {
        if (
            !BossAquaticRecoveryMath.Valid(definition)
            || !BossAquaticRecoveryMath.Finite(bodyPosition)
            || !BossAquaticRecoveryMath.Finite(currentVelocity)
            || !BossAquaticRecoveryMath.Finite(destination)
            || !BossAquaticRecoveryMath.Finite(deltaSeconds)
            || deltaSeconds <= 0f
            || !BossAquaticRecoveryMath.Finite(steeringAcceleration)
            || steeringAcceleration <= 0f
        )
        {
            return CannotSteer(currentVelocity);
        }

        Vector3 displacement = destination - bodyPosition;
        float distance = displacement.magnitude;
        if (!BossAquaticRecoveryMath.Finite(distance))
        {
            return CannotSteer(currentVelocity);
        }

        // Once the body is within ArrivalTolerance, the velocity is left untouched and the step's
        // flag is set to true instead of steering further.
        if (distance <= ArrivalTolerance)
        {
            return new BossAquaticRecoveryMotionStep(
                currentVelocity,
                currentVelocity,
                true
            );
        }

        float constrainedStep = Math.Min(deltaSeconds, MaximumStepSeconds);
        // Despite its name, this value is a change in speed: the most the velocity may move during
        // this step.
        float acceleration = steeringAcceleration * constrainedStep;
        // Highest speed from which the body, after travelling one step and then braking at
        // steeringAcceleration, covers exactly the remaining distance. It solves v²/(2a) + v·dt =
        // d. For example, a=4, dt=0.25, d=2 gives sqrt(1 + 16) − 1 ≈ 3.12.
        float stoppingCapacity = (float)(
            Math.Sqrt(
                acceleration * acceleration
                + (2d * steeringAcceleration * distance)
            )
            - acceleration
        );
        // Takes the lowest of three caps: the definition's top speed, the speed that would reach
        // the destination in a single step (8 in the example above), and the stopping capacity.
        // Near the destination this makes the body slow down instead of overshooting.
        float requestedSpeed = Math.Min(
            definition.MaximumSpeed,
            Math.Min(distance / constrainedStep, stoppingCapacity)
        );
        Vector3 targetSteeringVelocity =
            displacement * (requestedSpeed / distance);
        // Limits the change from the current velocity to this step's speed change, so the steering
        // builds up over several ticks.
        Vector3 desiredVelocity = Vector3.MoveTowards(
            currentVelocity,
            targetSteeringVelocity,
            acceleration
        );
        // Subtracts the gravity that accumulates over the step. As a result, the written velocity
        // plus gravity·dt equals the desired velocity.
        Vector3 writtenVelocity = desiredVelocity - (gravity * constrainedStep);
        return new BossAquaticRecoveryMotionStep(
            currentVelocity,
            writtenVelocity,
            desiredVelocity,
            false,
            true
        );
    }

    /// <summary>
    /// Carries the current velocity in all three slots with both flags false, so the lease ignores
    /// the step.
    /// </summary>
    private static BossAquaticRecoveryMotionStep CannotSteer(Vector3 currentVelocity) =>
        new(currentVelocity, currentVelocity, currentVelocity, false, false);
}

/// <summary>
/// Tracks, per axis, how much of the body's velocity came from recorded steering, so that amount
/// can be withdrawn later without cancelling velocity from other sources. An owned amount only
/// counts while the velocity still points the same way on that axis.
/// </summary>
internal sealed class BossAquaticRecoveryMotionLease
{
    internal Vector3 OwnedVelocity { get; private set; }

    internal void Record(BossAquaticRecoveryMotionStep step)
    {
        // Steps that were not written, or that hold non-finite velocities, leave the owned
        // velocity unchanged.
        if (
            !step.ShouldWriteVelocity
            || !BossAquaticRecoveryMath.Finite(step.PreviousVelocity)
            || !BossAquaticRecoveryMath.Finite(step.Velocity)
        )
        {
            return;
        }

        OwnedVelocity = new Vector3(
            RecordAxis(OwnedVelocity.x, step.PreviousVelocity.x, step.Velocity.x),
            RecordAxis(OwnedVelocity.y, step.PreviousVelocity.y, step.Velocity.y),
            RecordAxis(OwnedVelocity.z, step.PreviousVelocity.z, step.Velocity.z)
        );
    }

    /// <summary>
    /// Clears ownership before anything else, so a non-finite current velocity still ends the
    /// lease. Each axis then loses only the owned part still present. For example, owned x=4 with
    /// current x=3 removes 3, and current x=−2 removes nothing.
    /// </summary>
    internal Vector3 Release(Vector3 currentVelocity)
    {
        Vector3 toRemove = OwnedVelocity;
        Reset();
        if (!BossAquaticRecoveryMath.Finite(currentVelocity))
        {
            return currentVelocity;
        }

        return new Vector3(
            currentVelocity.x - PresentContribution(toRemove.x, currentVelocity.x),
            currentVelocity.y - PresentContribution(toRemove.y, currentVelocity.y),
            currentVelocity.z - PresentContribution(toRemove.z, currentVelocity.z)
        );
    }

    internal void Reset() => OwnedVelocity = Vector3.zero;

    /// <summary>
    /// If the velocity started at zero or changed sign, all of the new velocity counts as owned. If
    /// speed grew, the owned part grows by the change: owned 3, 5→7 gives 5. If speed fell, the
    /// owned part shrinks by the change, but not below zero: owned 2, 5→3 gives 0.
    /// </summary>
    private static float RecordAxis(float previousOwned, float before, float after)
    {
        if (before == 0f || (before > 0f) != (after > 0f))
        {
            return after;
        }

        float presentOwned = PresentContribution(previousOwned, before);
        float delta = after - before;
        if (Math.Abs(after) >= Math.Abs(before))
        {
            return presentOwned + delta;
        }

        float retainedMagnitude = Math.Max(
            0f,
            Math.Abs(presentOwned) - Math.Abs(delta)
        );
        return Math.Sign(presentOwned) * retainedMagnitude;
    }

    /// <summary>
    /// Returns the part of an owned amount that the velocity still contains: zero when either value
    /// is zero or their signs differ, otherwise the owned amount capped at the velocity's
    /// magnitude.
    /// </summary>
    private static float PresentContribution(float owned, float velocity)
    {
        if (owned == 0f || velocity == 0f || (owned > 0f) != (velocity > 0f))
        {
            return 0f;
        }

        return Math.Sign(owned)
            * Math.Min(Math.Abs(owned), Math.Abs(velocity));
    }
}

internal static class BossAquaticRecoveryMath
{
    /// <summary>
    /// The float arguments passed by callers widen to double, so this single overload covers them.
    /// </summary>
    internal static bool Finite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    internal static bool Finite(Vector3 value) =>
        Finite(value.x) && Finite(value.y) && Finite(value.z);

    /// <summary>
    /// Checks each field against BossDefinitionValidator's bounds and then the cross-field rules.
    /// The minimum depth must exceed the surface clearance, and both the stall duration and the
    /// maximum duration must last at least one probe interval.
    /// </summary>
    internal static bool Valid(BossAquaticRecoveryDefinition value) =>
        value is not null
        && value.Enabled
        && InRange(value.MinimumDepth, BossDefinitionValidator.MinimumAquaticRecoveryDepth, BossDefinitionValidator.MaximumAquaticRecoveryDepth)
        && InRange(value.MinimumTargetHeightDifference, BossDefinitionValidator.MinimumAquaticRecoveryTargetHeightDifference, BossDefinitionValidator.MaximumAquaticRecoveryTargetHeightDifference)
        && InRange(value.StallDurationSeconds, BossDefinitionValidator.MinimumAquaticRecoveryStallDuration, BossDefinitionValidator.MaximumAquaticRecoveryStallDuration)
        && InRange(value.MinimumProgressDistance, BossDefinitionValidator.MinimumAquaticRecoveryProgressDistance, BossDefinitionValidator.MaximumAquaticRecoveryProgressDistance)
        && InRange(value.SurfaceClearance, BossDefinitionValidator.MinimumAquaticRecoverySurfaceClearance, BossDefinitionValidator.MaximumAquaticRecoverySurfaceClearance)
        && InRange(value.MaximumSpeed, BossDefinitionValidator.MinimumAquaticRecoverySpeed, BossDefinitionValidator.MaximumAquaticRecoverySpeed)
        && InRange(value.Acceleration, BossDefinitionValidator.MinimumAquaticRecoveryAcceleration, BossDefinitionValidator.MaximumAquaticRecoveryAcceleration)
        && InRange(value.MaximumDurationSeconds, BossDefinitionValidator.MinimumAquaticRecoveryDuration, BossDefinitionValidator.MaximumAquaticRecoveryDuration)
        && InRange(value.RetryCooldownSeconds, BossDefinitionValidator.MinimumAquaticRecoveryRetryCooldown, BossDefinitionValidator.MaximumAquaticRecoveryRetryCooldown)
        && InRange(value.MaximumLateralDistance, BossDefinitionValidator.MinimumAquaticRecoveryLateralDistance, BossDefinitionValidator.MaximumAquaticRecoveryLateralDistance)
        && InRange(value.ProbeIntervalSeconds, BossDefinitionValidator.MinimumAquaticRecoveryProbeInterval, BossDefinitionValidator.MaximumAquaticRecoveryProbeInterval)
        && value.MinimumDepth > value.SurfaceClearance
        && value.StallDurationSeconds >= value.ProbeIntervalSeconds
        && value.MaximumDurationSeconds >= value.ProbeIntervalSeconds;

    private static bool InRange(float value, float minimum, float maximum) =>
        Finite(value) && value >= minimum && value <= maximum;
}
