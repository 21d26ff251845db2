/*
 * Detects when a submerged Boss has stopped closing on a target above it, then searches a short
 * ordered list of routes up to a height kept below the water surface. The tracker is fed one
 * observation per tick from a clock that must not go backwards, and it returns true only after no
 * progress has been seen for the stall duration. A route search can then run in one call through
 * the planner, or across several calls through the search object, which keeps its candidate cursor
 * between calls. Calling Complete starts a retry cooldown that the tracker enforces before it
 * observes again; the motion step struct carries one velocity update along a route.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Observable owner state for the adaptive aquatic recovery route. It requests
/// a plan only when its owned target has not become sufficiently closer for the
/// configured stall duration.
/// </summary>
internal sealed class BossAquaticRecoveryTracker
{
    /// <summary>
    /// True while a progress baseline exists for _targetId; a change of target id restarts the
    /// baseline instead of comparing against the old one.
    /// </summary>
    private bool _observing;
    private string _targetId;
    /// <summary>
    /// Body and target positions taken at the last accepted progress; later distance checks measure
    /// against this stored target, not the current one.
    /// </summary>
    private Vector3 _progressBody;
    private Vector3 _progressTarget;
    private double _lastProgressTime;
    private double _cooldownUntil;
    /// <summary>
    /// NaN means no time has been seen yet, so the first call accepts any finite, non-negative
    /// time.
    /// </summary>
    private double _lastNow = double.NaN;

    internal bool Requested { get; private set; }
    internal BossAquaticRecoveryObservationState ObservationState { get; private set; }

    internal bool Observe(
        double now,
        Vector3 bodyPosition,
        Vector3 targetPosition,
        string targetId,
        float waterHeight,
        bool eligible,
        BossAquaticRecoveryDefinition definition)
    {
        // A non-finite, negative or backwards time wipes everything, including the cooldown, so a
        // clock reset cannot leave a stale cooldown or baseline behind.
        if (!BossAquaticRecoveryMath.Finite(now) || now < 0d || (!double.IsNaN(_lastNow) && now < _lastNow))
        {
            Reset();
            ObservationState = BossAquaticRecoveryObservationState.InvalidInput;
            return false;
        }
        // Stored before the geometry checks, so later calls are still held to this time even when
        // the rest of this input is rejected.
        _lastNow = now;
        // Bad geometry, definition or id only drops the current observation; unlike the time
        // checks above, the cooldown survives.
        if (!BossAquaticRecoveryMath.Valid(definition) ||
            !BossAquaticRecoveryMath.Finite(bodyPosition) ||
            !BossAquaticRecoveryMath.Finite(targetPosition) ||
            !BossAquaticRecoveryMath.Finite((double)waterHeight) ||
            string.IsNullOrWhiteSpace(targetId))
        {
            ClearObservation();
            ObservationState = BossAquaticRecoveryObservationState.InvalidInput;
            return false;
        }
        if (!eligible) return StopObserving(BossAquaticRecoveryObservationState.Ineligible);

        if (waterHeight - bodyPosition.y < definition.MinimumDepth)
            return StopObserving(BossAquaticRecoveryObservationState.TooShallow);

        // The goal height is the target's height capped below the surface by SurfaceClearance:
        // water 10, clearance 1 and target y 15 give 9, so a body at y 5 is 4 below it and passes
        // if MinimumTargetHeightDifference is 4 or less.
        float effectiveTargetHeight = Math.Min(waterHeight - definition.SurfaceClearance, targetPosition.y);
        if (effectiveTargetHeight - bodyPosition.y < definition.MinimumTargetHeightDifference)
            return StopObserving(BossAquaticRecoveryObservationState.TargetNotAbove);

        if (now < _cooldownUntil) return StopObserving(BossAquaticRecoveryObservationState.CoolingDown);

        // The first observation of a target only records a baseline; a stall can be requested on
        // the second call at the earliest.
        if (!_observing || !string.Equals(_targetId, targetId, StringComparison.Ordinal))
        {
            _observing = true;
            _targetId = targetId;
            RecordProgress(now, bodyPosition, targetPosition);
            return false;
        }

        // Positive when the body has moved closer to the target position stored at the last
        // progress.
        float distanceImprovement = Vector3.Distance(_progressBody, _progressTarget) -
            Vector3.Distance(bodyPosition, _progressTarget);
        float heightImprovement = bodyPosition.y - _progressBody.y;
        // When IgnoreHorizontalProgress is set, only rising by MinimumProgressDistance counts, so
        // swimming sideways toward the target does not reset the stall timer.
        bool progressed = (!definition.IgnoreHorizontalProgress &&
                distanceImprovement >= definition.MinimumProgressDistance) ||
            heightImprovement >= definition.MinimumProgressDistance;
        if (progressed)
        {
            RecordProgress(now, bodyPosition, targetPosition);
            return false;
        }

        // Stays true on every later call until progress, a stop or Complete clears it; with the
        // last progress at 10 s and a 3 s stall duration, a call at 13.5 s requests.
        Requested = now - _lastProgressTime >= definition.StallDurationSeconds;
        ObservationState = Requested
            ? BossAquaticRecoveryObservationState.Requested
            : BossAquaticRecoveryObservationState.ObservingStall;
        return Requested;
    }

    /// <summary>
    /// Called after a recovery attempt ends; it clears the observation and blocks new observations
    /// until now plus RetryCooldownSeconds.
    /// </summary>
    internal void Complete(double now, BossAquaticRecoveryDefinition definition)
    {
        if (!BossAquaticRecoveryMath.Finite(now) || now < 0d || !BossAquaticRecoveryMath.Valid(definition))
        {
            Reset();
            return;
        }
        ClearObservation();
        // Not checked against the earlier time, so this sets a new lower bound on the clock that
        // later Observe calls must respect.
        _lastNow = now;
        _cooldownUntil = now + definition.RetryCooldownSeconds;
        ObservationState = BossAquaticRecoveryObservationState.CoolingDown;
    }

    internal void Reset()
    {
        ClearObservation();
        _lastNow = double.NaN;
        _cooldownUntil = 0d;
        ObservationState = BossAquaticRecoveryObservationState.Inactive;
    }

    /// <summary>
    /// Drops the baseline but keeps the cooldown and the last time, unlike Reset.
    /// </summary>
    internal void Suspend()
    {
        ClearObservation();
        ObservationState = BossAquaticRecoveryObservationState.Ineligible;
    }

    private bool StopObserving(BossAquaticRecoveryObservationState state)
    {
        ClearObservation();
        ObservationState = state;
        return false;
    }

    private void ClearObservation()
    {
        _observing = false;
        _targetId = null;
        Requested = false;
    }

    private void RecordProgress(double now, Vector3 body, Vector3 target)
    {
        _progressBody = body;
        _progressTarget = target;
        _lastProgressTime = now;
        Requested = false;
        ObservationState = BossAquaticRecoveryObservationState.ObservingStall;
    }
}

/// <summary>Immutable route selected only after the ordered segment queries pass.</summary>
internal readonly struct BossAquaticRecoveryRoute
{
    /// <summary>
    /// A direct route: departure and waypoint are the same point and no separate departure leg is
    /// flagged.
    /// </summary>
    internal BossAquaticRecoveryRoute(Vector3 waypoint, Vector3 arrival, bool hasLateralWaypoint)
        : this(waypoint, waypoint, arrival, false, hasLateralWaypoint)
    {
    }

    internal BossAquaticRecoveryRoute(Vector3 departure, Vector3 waypoint, Vector3 arrival,
        bool hasDepartureWaypoint, bool hasLateralWaypoint)
    {
        Departure = departure;
        Waypoint = waypoint;
        Arrival = arrival;
        HasDepartureWaypoint = hasDepartureWaypoint;
        HasLateralWaypoint = hasLateralWaypoint;
    }

    internal Vector3 Departure { get; }
    internal Vector3 Waypoint { get; }
    internal Vector3 Arrival { get; }
    internal bool HasDepartureWaypoint { get; }
    internal bool HasLateralWaypoint { get; }
}

internal static class BossAquaticRecoveryPlanner
{
    internal const int MaximumSegmentQueries = 38;

    /// <summary>
    /// A fresh search is made for each call and advanced until it either returns a route or reports
    /// that it is complete, so every candidate can be tried in this one call.
    /// </summary>
    internal static bool TryPlanRoute(
        Vector3 bodyPosition,
        Vector3 targetPosition,
        float waterHeight,
        BossAquaticRecoveryDefinition definition,
        IAquaticRecoveryWorld world,
        out BossAquaticRecoveryRoute route)
    {
        var search = new BossAquaticRecoveryRouteSearch();
        while (!search.TryAdvance(bodyPosition, targetPosition, waterHeight, definition, world, out route, out bool complete))
            if (complete) return false;
        return true;
    }
}

/// <summary>
/// Amortizes route geometry across physics frames without weakening the
/// ordered candidate ranking.
/// </summary>
internal sealed class BossAquaticRecoveryRouteSearch
{
    /// <summary>
    /// Limits work per call; the search resumes from _candidateIndex on the next call.
    /// </summary>
    internal const int MaximumCandidatesPerAdvance = 4;
    internal const int MaximumCandidates = 17; // Direct, then 16 lateral candidates.
    /// <summary>
    /// Each lateral candidate costs two segment queries, plus one query per call to check the
    /// departure leg: 4 * 2 + 1 = 9.
    /// </summary>
    internal const int MaximumSegmentQueriesPerAdvance =
        MaximumCandidatesPerAdvance * 2 + 1;
    internal const float DepartureHeight = 0.2f;
    /// <summary>
    /// Scales the sum of two perpendicular unit vectors back to unit length.
    /// </summary>
    private const float Diagonal = 0.70710677f;

    /// <summary>
    /// Next candidate to try: 0 is the direct vertical rise, 1 to 16 are lateral waypoints. It is
    /// set to MaximumCandidates once a route is found or the search gives up, so Reset is needed
    /// before searching again.
    /// </summary>
    private int _candidateIndex;

    internal void Reset()
    {
        _candidateIndex = 0;
    }

    /// <returns>True once a complete route was selected. <paramref name="complete"/> is true both for
    /// success and for an exhausted or rejected plan, matching the full-query planner.</returns>
    internal bool TryAdvance(
        Vector3 bodyPosition,
        Vector3 targetPosition,
        float waterHeight,
        BossAquaticRecoveryDefinition definition,
        IAquaticRecoveryWorld world,
        out BossAquaticRecoveryRoute route,
        out bool complete)
    {
        route = default(BossAquaticRecoveryRoute);
        // A finished search returns complete with no route and makes no queries.
        complete = _candidateIndex >= MaximumCandidates;
        if (complete) return false;
        if (!BossAquaticRecoveryMath.Valid(definition) ||
            world == null ||
            !BossAquaticRecoveryMath.Finite(bodyPosition) ||
            !BossAquaticRecoveryMath.Finite(targetPosition) ||
            !BossAquaticRecoveryMath.Finite((double)waterHeight))
            return Finish(out complete);
        float effectiveTargetHeight = Math.Min(waterHeight - definition.SurfaceClearance, targetPosition.y);
        if (waterHeight - bodyPosition.y < definition.MinimumDepth ||
            effectiveTargetHeight - bodyPosition.y < definition.MinimumTargetHeightDifference)
            return Finish(out complete);

        try
        {
            var toTarget = new Vector3(targetPosition.x - bodyPosition.x, 0f,
                targetPosition.z - bodyPosition.z);
            // Falls back to world forward when the target is almost straight above, so the lateral
            // ring still has a usable heading.
            toTarget = toTarget.sqrMagnitude > 0.000001f ? toTarget.normalized : Vector3.forward;
            // Horizontal perpendicular to toTarget, turned a quarter turn in the XZ plane.
            var right = new Vector3(toTarget.z, 0f, -toTarget.x);
            var departure = bodyPosition + Vector3.up * DepartureHeight;
            // Local to this call, so the departure leg is queried again on each call that reaches
            // lateral candidates.
            bool departureValidated = false;
            for (int processed = 0; processed < MaximumCandidatesPerAdvance && _candidateIndex < MaximumCandidates; processed++)
            {
                int candidateIndex = _candidateIndex++;
                if (candidateIndex == 0)
                {
                    var candidate = new Vector3(bodyPosition.x, effectiveTargetHeight, bodyPosition.z);
                    // The direct rise goes straight up from the body to the goal height; a blocked
                    // segment moves on to the lateral candidates.
                    if (!world.IsSegmentClear(bodyPosition, candidate)) continue;
                    route = new BossAquaticRecoveryRoute(candidate, candidate, hasLateralWaypoint: false);
                }
                else
                {
                    if (!departureValidated)
                    {
                        // The direct vertical path is the preferred candidate. Only spend
                        // queries on lateral waypoints after that ordered attempt fails.
                        if (departure.y > effectiveTargetHeight || !world.IsSegmentClear(bodyPosition, departure))
                            return Finish(out complete);
                        departureValidated = true;
                    }
                    // Candidates 1 to 8 reach half of MaximumLateralDistance and 9 to 16 the full
                    // distance; candidate 10 gives (9 / 8 + 1) * 0.5 = 1.0 times the maximum.
                    float distance = definition.MaximumLateralDistance * ((candidateIndex - 1) / 8 + 1) * 0.5f;
                    // Cycles through eight directions; candidate 10 maps to index 1,
                    // forward-right.
                    Vector3 lateralDirection = Direction((candidateIndex - 1) % 8, toTarget, right);
                    var lateral = departure + lateralDirection * distance;
                    var waypoint = new Vector3(lateral.x, effectiveTargetHeight, lateral.z);
                    // A very large lateral distance can produce non-finite points; the search then
                    // ends instead of querying with them.
                    if (!BossAquaticRecoveryMath.Finite(lateral) || !BossAquaticRecoveryMath.Finite(waypoint))
                        return Finish(out complete);
                    // A lateral route needs the sideways leg at departure height and the vertical
                    // leg up to the goal height both clear.
                    if (!world.IsSegmentClear(departure, lateral) ||
                        !world.IsSegmentClear(lateral, waypoint)) continue;
                    route = new BossAquaticRecoveryRoute(departure, lateral, waypoint,
                        hasDepartureWaypoint: true, hasLateralWaypoint: true);
                }
                // Marks the search finished so later calls return complete without a route.
                _candidateIndex = MaximumCandidates;
                complete = true;
                return true;
            }
        }
        catch
        {
            // Any exception from the world queries ends the search as failed.
            return Finish(out complete);
        }
        // False with complete still false means this call's candidate budget ran out and the next
        // call continues.
        complete = _candidateIndex >= MaximumCandidates;
        return false;
    }

    private bool Finish(out bool complete)
    {
        _candidateIndex = MaximumCandidates;
        complete = true;
        return false;
    }

    /// <summary>
    /// Order sets preference: ahead, the two forward diagonals, the sides, the two rear diagonals,
    /// then straight back.
    /// </summary>
    private static Vector3 Direction(int index, Vector3 forward, Vector3 right)
    {
        switch (index)
        {
            case 0: return forward;
            case 1: return (forward + right) * Diagonal;
            case 2: return (forward - right) * Diagonal;
            case 3: return right;
            case 4: return -right;
            case 5: return (-forward + right) * Diagonal;
            case 6: return (-forward - right) * Diagonal;
            default: return -forward;
        }
    }
}

/// <summary>
/// One velocity step for a Boss steered along a recovery route.
/// </summary>
internal readonly struct BossAquaticRecoveryMotionStep
{
    /// <summary>
    /// Shorthand for a step that can steer and whose predicted velocity equals its new velocity.
    /// </summary>
    internal BossAquaticRecoveryMotionStep(Vector3 previousVelocity, Vector3 velocity, bool arrived)
        : this(previousVelocity, velocity, velocity, arrived, canSteer: true)
    {
    }

    internal BossAquaticRecoveryMotionStep(Vector3 previousVelocity, Vector3 velocity,
        Vector3 predictedVelocity, bool arrived, bool canSteer)
    {
        PreviousVelocity = previousVelocity;
        Velocity = velocity;
        PredictedVelocity = predictedVelocity;
        Arrived = arrived;
        CanSteer = canSteer;
    }

    internal Vector3 PreviousVelocity { get; }
    internal Vector3 Velocity { get; }
    internal Vector3 PredictedVelocity { get; }
    /// <summary>
    /// The change this step applies; compared against a squared threshold of 1e-8, so changes
    /// smaller than 0.0001 in length are not written.
    /// </summary>
    internal Vector3 VelocityChange => Velocity - PreviousVelocity;
    internal bool Arrived { get; }
    internal bool CanSteer { get; }
    /// <summary>True only when explicit velocity authority would materially change.</summary>
    internal bool ShouldWriteVelocity => CanSteer && VelocityChange.sqrMagnitude > 0.00000001f;
}
