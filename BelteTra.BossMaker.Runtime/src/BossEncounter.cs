/*
 * Holds the pure decision logic for a boss encounter, with no shared state. BossPhaseDamageGuard
 * trims incoming damage so phase thresholds and unfinished phase gates are not skipped.
 * BossMovementArbiter decides whether engagement steering or vanilla attack motion may set
 * velocity. BossEngagementPlanner steers the boss back toward its nearest target, keeping motion
 * ownership from the moment the target is too far until it has braked inside a closer release
 * band. When a target is lost, BossOwnedMotionReleasePlanner strips out the velocity that the
 * steering added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal static class BossPhaseDamageGuard
{
    /// <summary>
    /// Passes damage through unchanged for non-positive values, a dead boss, missing phases, phase
    /// lists with no enabled gate, or an active phase ID that matches no phase. Otherwise it caps
    /// damage so that health stops at a threshold.
    /// </summary>
    internal static int LimitIncomingDamage(
        int currentHealth,
        int maximumHealth,
        int requestedDamage,
        IReadOnlyList<BossPhaseDefinition> orderedPhases,
        string activePhaseId,
        double? activePhaseEnteredServerTime,
        double serverTime,
        Func<string, string, bool> hasCompletedAbility
    )
    {
        if (
            requestedDamage <= 0
            || currentHealth <= 0
            || maximumHealth <= 0
            || orderedPhases is null
            || orderedPhases.Count == 0
        )
        {
            return requestedDamage;
        }

        bool hasGuardedPhase = false;
        int activeIndex = -1;
        for (int index = 0; index < orderedPhases.Count; index++)
        {
            BossPhaseDefinition phase = orderedPhases[index];
            // Walks every phase to record both whether any gate is enabled and where the active
            // phase sits. Matching is ordinal, so phase IDs are case-sensitive.
            if (phase?.Gate?.Enabled == true)
            {
                hasGuardedPhase = true;
            }

            if (
                phase is not null
                && string.Equals(phase.Id, activePhaseId, StringComparison.Ordinal)
            )
            {
                activeIndex = index;
            }
        }

        if (!hasGuardedPhase)
        {
            return requestedDamage;
        }

        if (activePhaseId is not null && activeIndex < 0)
        {
            return requestedDamage;
        }

        if (activeIndex >= 0)
        {
            BossPhaseDefinition activePhase = orderedPhases[activeIndex];
            BossPhaseGateDefinition activeGate = activePhase.Gate;
            if (
                activeGate.Enabled
                && !IsOpen(
                    activePhase.Id,
                    activeGate,
                    activePhaseEnteredServerTime,
                    serverTime,
                    hasCompletedAbility
                )
            )
            {
                // While a closed gate has a following phase, health is held strictly above that
                // phase's trigger fraction, so the next phase cannot start early.
                if (activeIndex + 1 < orderedPhases.Count)
                {
                    int preserved = HealthAbovePhaseThreshold(
                        maximumHealth,
                        orderedPhases[activeIndex + 1].TriggerHealthFraction
                    );
                    return ClampDamageAtHealth(currentHealth, requestedDamage, preserved);
                }
                // A closed gate on the last phase only protects from defeat when ProtectFromDefeat
                // is set, keeping a small reserve. Without that flag, the damage passes through
                // unchanged.
                if (activeGate.ProtectFromDefeat)
                {
                    int preserved = FinalPhaseHealthReserve(
                        maximumHealth,
                        activePhase.TriggerHealthFraction
                    );
                    return ClampDamageAtHealth(currentHealth, requestedDamage, preserved);
                }
                return requestedDamage;
            }
        }

        // With an open gate or no active phase (index −1, so the next phase is the first one), one
        // hit still cannot cross the next threshold. For example, max 1000, next trigger 0.5,
        // health 600 and damage 300 give a floor of 500, so only 100 damage is dealt.
        int nextIndex = activeIndex + 1;
        if (nextIndex >= orderedPhases.Count)
        {
            return requestedDamage;
        }

        int minimumHealth = (int)Math.Floor(
            maximumHealth * (double)orderedPhases[nextIndex].TriggerHealthFraction
        );
        if (minimumHealth <= 0)
        {
            return requestedDamage;
        }

        return ClampDamageAtHealth(currentHealth, requestedDamage, minimumHealth);
    }

    /// <summary>
    /// Finds the smallest health in [1, max] whose float ratio to max is strictly above the
    /// threshold. The floor-plus-one guess usually works (max 1000, threshold 0.5 gives 501). A
    /// binary search upward covers cases where float rounding keeps that ratio at or below the
    /// threshold.
    /// </summary>
    private static int HealthAbovePhaseThreshold(int maximumHealth, float threshold)
    {
        int lower = (int)Math.Min(
            maximumHealth,
            Math.Max(1d, Math.Floor(maximumHealth * (double)threshold) + 1d)
        );
        if (lower >= maximumHealth || lower / (float)maximumHealth > threshold)
        {
            return lower;
        }

        int upper = maximumHealth;
        while (lower < upper)
        {
            int sampled = lower + ((upper - lower) / 2);
            if (sampled / (float)maximumHealth > threshold)
            {
                upper = sampled;
            }
            else
            {
                lower = sampled + 1;
            }
        }
        return lower;
    }

    /// <summary>
    /// Reserve is half the entry fraction, capped at 5% of max health, and never less than 1. For
    /// example, max 1000 with fraction 0.2 gives 50, fraction 0.04 gives 20, and max 10 with
    /// fraction 0.2 gives 1.
    /// </summary>
    internal static int FinalPhaseHealthReserve(int maximumHealth, float phaseEntryFraction)
    {
        if (
            maximumHealth <= 0
            || float.IsNaN(phaseEntryFraction)
            || float.IsInfinity(phaseEntryFraction)
            || phaseEntryFraction <= 0f
        )
        {
            return 1;
        }

        double ordinaryReserve = Math.Min(
            0.05,
            Math.Min(1d, phaseEntryFraction) * 0.5
        );
        return Math.Max(1, (int)Math.Floor(maximumHealth * ordinaryReserve));
    }

    /// <summary>
    /// A disabled gate is always open. Missing or non-finite times keep it closed. Reaching the
    /// maximum duration opens it whether or not the ability is complete, and this check runs before
    /// the minimum one. Between the two durations, the gate opens once the required ability, if
    /// any, is reported complete.
    /// </summary>
    internal static bool IsOpen(
        string phaseId,
        BossPhaseGateDefinition gate,
        double? enteredServerTime,
        double serverTime,
        Func<string, string, bool> hasCompletedAbility
    )
    {
        if (!gate.Enabled)
        {
            return true;
        }

        if (
            enteredServerTime is null
            || double.IsNaN(enteredServerTime.Value)
            || double.IsInfinity(enteredServerTime.Value)
            || double.IsNaN(serverTime)
            || double.IsInfinity(serverTime)
        )
        {
            return false;
        }

        // Elapsed time is floored at zero, and the epsilon lets a duration count as reached
        // despite floating-point drift.
        double elapsed = Math.Max(0d, serverTime - enteredServerTime.Value);
        const double epsilon = 0.000_001d;
        if (elapsed + epsilon >= gate.MaximumDurationSeconds)
        {
            return true;
        }
        if (elapsed + epsilon < gate.MinimumDurationSeconds)
        {
            return false;
        }

        return string.IsNullOrEmpty(gate.RequiredAbilityId)
            || hasCompletedAbility(phaseId, gate.RequiredAbilityId);
    }

    private static int ClampDamageAtHealth(
        int currentHealth,
        int requestedDamage,
        int minimumHealth
    )
    {
        // At or below the floor no damage gets through. Otherwise the hit is cut to the health
        // left above the floor.
        if (currentHealth <= minimumHealth)
        {
            return 0;
        }

        int availableDamage = currentHealth - minimumHealth;
        return Math.Min(requestedDamage, availableDamage);
    }
}

internal static class BossMovementArbiter
{
    /// <summary>
    /// Engagement may set velocity only for a living, spawned, Active boss with nothing else
    /// holding motion: no introduction grace, stagger, unfinished ability, dash or aquatic
    /// recovery.
    /// </summary>
    internal static bool CanEngagementOwnMotion(
        bool isAlive,
        bool isSpawned,
        EncounterLifecycleState? lifecycle,
        bool introductionGraceActive,
        bool staggered,
        bool hasNonTerminalAbility,
        bool dashOwnsMotion,
        bool aquaticOwnsMotion = false
    ) => isAlive
        && isSpawned
        && lifecycle == EncounterLifecycleState.Active
        && !introductionGraceActive
        && !staggered
        && !hasNonTerminalAbility
        && !dashOwnsMotion
        && !aquaticOwnsMotion;

    /// <summary>
    /// Vanilla attack motion is suppressed whenever engagement is not allowed to own motion, and
    /// also when engagement already owns it. Vanilla motion therefore runs only when engagement
    /// could own motion but currently does not.
    /// </summary>
    internal static bool ShouldSuppressVanillaAttackMotion(
        bool isAlive,
        bool isSpawned,
        EncounterLifecycleState? lifecycle,
        bool introductionGraceActive,
        bool staggered,
        bool hasNonTerminalAbility,
        bool engagementOwnsMotion,
        bool dashOwnsMotion,
        bool aquaticOwnsMotion = false
    ) => !CanEngagementOwnMotion(
            isAlive,
            isSpawned,
            lifecycle,
            introductionGraceActive,
            staggered,
            hasNonTerminalAbility,
            dashOwnsMotion,
            aquaticOwnsMotion
        )
        || engagementOwnsMotion;
}

internal static class BossOwnedMotionReleasePlanner
{
    private const float Epsilon = 1e-6f;

    /// <summary>
    /// Lethal means the final damage is at least the health remaining. The prepare check also
    /// excludes damage that vanilla immortality rejected.
    /// </summary>
    internal static bool IsLethalDamage(int healthBefore, int finalIncomingDamage) =>
        healthBefore > 0 && finalIncomingDamage >= healthBefore;

    internal static bool ShouldPrepareForLethalDamage(
        int healthBefore,
        int finalIncomingDamage,
        bool rejectedByVanillaImmortality
    ) => !rejectedByVanillaImmortality && IsLethalDamage(healthBefore, finalIncomingDamage);

    /// <summary>
    /// Removes only the forward horizontal component along the flattened owned direction, keeping
    /// vertical and sideways motion. For example, velocity (3,2,4) with direction (1,0,0) becomes
    /// (0,2,4). Returns false and leaves the velocity unchanged for non-finite input, a near-zero
    /// direction, or no forward component.
    /// </summary>
    internal static bool TryRemoveOwnedPlanarVelocity(
        Vector3 currentVelocity,
        Vector3 ownedPlanarDirection,
        out Vector3 releasedVelocity
    )
    {
        releasedVelocity = currentVelocity;
        if (!IsFinite(currentVelocity) || !IsFinite(ownedPlanarDirection))
        {
            return false;
        }

        ownedPlanarDirection.y = 0f;
        if (ownedPlanarDirection.sqrMagnitude <= Epsilon)
        {
            return false;
        }
        ownedPlanarDirection.Normalize();

        var horizontal = new Vector3(currentVelocity.x, 0f, currentVelocity.z);
        float ownedComponent = Vector3.Dot(horizontal, ownedPlanarDirection);
        if (ownedComponent <= Epsilon)
        {
            return false;
        }

        horizontal -= ownedPlanarDirection * ownedComponent;
        releasedVelocity = new Vector3(horizontal.x, currentVelocity.y, horizontal.z);
        return true;
    }

    private static bool IsFinite(Vector3 value) =>
        IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}

internal readonly struct BossEngagementPlan
{
    internal BossEngagementPlan(
        Vector3 velocity,
        bool shouldWriteVelocity,
        bool ownsMotion
    )
    {
        Velocity = velocity;
        ShouldWriteVelocity = shouldWriteVelocity;
        OwnsMotion = ownsMotion;
    }

    internal Vector3 Velocity { get; }
    internal bool ShouldWriteVelocity { get; }
    /// <summary>
    /// True when this tick must prevent vanilla attack motion from choosing its own
    /// velocity, even if the intentional result is to leave the boss braked.
    /// </summary>
    internal bool OwnsMotion { get; }
}

internal static class BossEngagementPlanner
{
    private const float ReleaseDistanceFraction = 0.65f;
    private const float StopSpeed = 0.1f;
    private const float MinimumVelocityStep = 0.25f;

    /// <summary>
    /// Applies hysteresis to the nearest target's horizontal distance. Ownership is taken only once
    /// that distance exceeds MaximumTargetDistance, and it is kept until the boss is inside 65% of
    /// that distance and has braked below StopSpeed. A bad position, no candidates, or no finite
    /// candidate goes to ReleaseLostTarget.
    /// </summary>
    internal static BossEngagementPlan Plan(
        Vector3 bossPosition,
        Vector3 currentVelocity,
        IReadOnlyList<AbilityTargetCandidate> candidates,
        BossEngagementDefinition definition,
        bool alreadyOwnsMotion,
        Vector3 ownedPlanarDirection
    )
    {
        if (!IsFinite(bossPosition))
        {
            return ReleaseLostTarget(
                currentVelocity,
                alreadyOwnsMotion,
                ownedPlanarDirection
            );
        }

        if (candidates is null || candidates.Count == 0)
        {
            return ReleaseLostTarget(
                currentVelocity,
                alreadyOwnsMotion,
                ownedPlanarDirection
            );
        }

        AbilityTargetCandidate nearest = null;
        double nearestDistanceSquared = double.PositiveInfinity;
        // Null or non-finite candidates are skipped, and height differences are ignored when
        // picking the nearest target.
        foreach (AbilityTargetCandidate candidate in candidates)
        {
            if (candidate is null || !IsFinite(candidate.Position))
            {
                continue;
            }

            Vector3 delta = candidate.Position - bossPosition;
            double horizontalDistanceSquared =
                (double)delta.x * delta.x
                + (double)delta.z * delta.z;
            if (horizontalDistanceSquared < nearestDistanceSquared)
            {
                nearest = candidate;
                nearestDistanceSquared = horizontalDistanceSquared;
            }
        }
        if (nearest is null)
        {
            return ReleaseLostTarget(
                currentVelocity,
                alreadyOwnsMotion,
                ownedPlanarDirection
            );
        }

        float maximumDistance = definition.MaximumTargetDistance;
        float releaseDistance = maximumDistance * ReleaseDistanceFraction;
        float distance = (float)Math.Sqrt(nearestDistanceSquared);

        if (!alreadyOwnsMotion && distance <= maximumDistance)
        {
            return NoChange(currentVelocity);
        }

        // Non-finite velocity components are treated as zero, so steering can recover from a
        // corrupt velocity.
        Vector3 currentPlanarVelocity = IsFinite(currentVelocity.x)
            && IsFinite(currentVelocity.z)
            ? new Vector3(currentVelocity.x, 0f, currentVelocity.z)
            : Vector3.zero;
        float verticalVelocity = IsFinite(currentVelocity.y)
            ? currentVelocity.y
            : 0f;
        bool inReleaseBand = distance <= releaseDistance;

        if (inReleaseBand && !alreadyOwnsMotion)
        {
            return NoChange(currentVelocity);
        }

        Vector3 desiredPlanarVelocity;
        if (inReleaseBand)
        {
            desiredPlanarVelocity = Vector3.zero;
        }
        else
        {
            var planarToTarget = new Vector3(
                nearest.Position.x - bossPosition.x,
                0f,
                nearest.Position.z - bossPosition.z
            );
            if (planarToTarget.sqrMagnitude <= 1e-6f)
            {
                return NoChange(currentVelocity);
            }

            // Speed rises along a smoothstep curve across the band between the release and maximum
            // distances. For example, max 20, release 13 and distance 16.5 give ramp 0.5, which
            // smoothstep keeps at 0.5, so the boss moves at half of the lesser of ReengageSpeed
            // and MaximumSpeed.
            float bandWidth = Math.Max(0.0001f, maximumDistance - releaseDistance);
            float ramp = Mathf.Clamp01(
                (distance - releaseDistance) / bandWidth
            );
            float smoothedRamp = ramp * ramp * (3f - (2f * ramp));
            float requestedSpeed = Math.Min(
                definition.ReengageSpeed,
                definition.MaximumSpeed
            ) * smoothedRamp;
            desiredPlanarVelocity = planarToTarget.normalized * requestedSpeed;
        }
        // Allows at least 0.25 of velocity change per tick. For example, ReengageSpeed 5 with poll
        // interval 0.1 allows 1.0.
        float maximumVelocityStep = Math.Max(
            MinimumVelocityStep,
            definition.ReengageSpeed
                * definition.PollIntervalSeconds
                * 2f
        );
        Vector3 steeredPlanarVelocity = Vector3.MoveTowards(
            currentPlanarVelocity,
            desiredPlanarVelocity,
            maximumVelocityStep
        );
        steeredPlanarVelocity = LimitPlanarSpeed(
            steeredPlanarVelocity,
            definition.MaximumSpeed
        );
        // Inside the release band, ownership lasts until the braked speed drops to StopSpeed. At
        // that point the planar velocity snaps to zero and ownership ends, so braking can take
        // several ticks.
        bool keepsMotionOwnership = !inReleaseBand
            || steeredPlanarVelocity.sqrMagnitude
                > (StopSpeed * StopSpeed);
        if (!keepsMotionOwnership)
        {
            steeredPlanarVelocity = Vector3.zero;
        }

        Vector3 desired = new(
            steeredPlanarVelocity.x,
            verticalVelocity,
            steeredPlanarVelocity.z
        );
        // Keeps the vertical velocity and asks for a write only when the result differs from the
        // current velocity by more than 0.001.
        return new BossEngagementPlan(
            desired,
            !Approximately(desired, currentVelocity),
            keepsMotionOwnership
        );
    }

    private static BossEngagementPlan NoChange(Vector3 velocity) =>
        new(velocity, false, false);

    /// <summary>
    /// A boss that was not steering is left alone. An owning boss first tries to remove only its
    /// owned direction. If that is not possible, it brakes horizontally to zero while keeping
    /// vertical velocity. Ownership ends either way.
    /// </summary>
    private static BossEngagementPlan ReleaseLostTarget(
        Vector3 currentVelocity,
        bool alreadyOwnsMotion,
        Vector3 ownedPlanarDirection
    )
    {
        if (!alreadyOwnsMotion)
        {
            return NoChange(currentVelocity);
        }

        if (BossOwnedMotionReleasePlanner.TryRemoveOwnedPlanarVelocity(
                currentVelocity,
                ownedPlanarDirection,
                out var releasedVelocity))
        {
            return new BossEngagementPlan(releasedVelocity, true, false);
        }

        if (!IsFinite(currentVelocity))
        {
            return NoChange(currentVelocity);
        }

        Vector3 braked = new(0f, currentVelocity.y, 0f);
        return new BossEngagementPlan(
            braked,
            !Approximately(braked, currentVelocity),
            false
        );
    }

    /// <summary>
    /// The negated comparison returns a vector with a NaN magnitude as it is, instead of
    /// normalizing it.
    /// </summary>
    private static Vector3 LimitPlanarSpeed(Vector3 velocity, float maximumSpeed) =>
        !(velocity.sqrMagnitude > maximumSpeed * maximumSpeed)
            ? velocity
            : velocity.normalized * maximumSpeed;

    private static bool Approximately(Vector3 left, Vector3 right) =>
        (left - right).sqrMagnitude <= 1e-6f;

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool IsFinite(Vector3 value) =>
        IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
}
