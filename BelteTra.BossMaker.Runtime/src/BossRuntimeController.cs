/*
 * Runs one boss on its GameObject: it binds a definition and health adapter, polls health to drive
 * phase progression and defeat on the server, and applies authoritative or replicated encounter
 * snapshots to raise events and presentation. Each Update first retries initialization, then, once
 * the spawn event is published, runs aquatic recovery probing, the encounter tick, server-side
 * engagement assist and throttled health polling. FixedUpdate steers the rigidbody only while
 * aquatic recovery is active. Engagement assist, dash and aquatic recovery share the rig's
 * velocity, so each one checks the others' state before writing and removes its owned velocity on
 * release. SetInitialDefinition and RestoreControllerState must run before initialization
 * completes or before publication, as their guards enforce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Expects BossMetadata, Creature and NetworkObject on the same GameObject, which InitializeNow
    /// looks up; the aquatic recovery members come first, then lifecycle, health, motion and
    /// snapshot handling.
    /// </summary>
    internal sealed class BossRuntimeController : MonoBehaviour, IBossEncounterRuntimeControllerV4
    {
        /// <summary>
        /// One distance, in world units, is used for three tests: arrival below the ceiling,
        /// whether the target is still above the boss, and whether an intermediate waypoint has
        /// been reached.
        /// </summary>
        private const float AquaticArrivalTolerance = 0.35f;
        /// <summary>
        /// Owned helpers reused across attempts; CancelAquaticRecovery resets the search and motion
        /// lease, and completes, suspends or resets the tracker depending on its flags.
        /// </summary>
        private readonly BossAquaticRecoveryTracker _aquaticTracker = new();
        private readonly BossAquaticRecoveryMotionLease _aquaticMotion = new();
        private readonly BossAquaticRecoveryRouteSearch _aquaticSearch = new();
        private readonly BossAquaticRecoveryDiagnosticGate _aquaticDiagnostics = new();
        /// <summary>
        /// Built by PrepareAquaticRecovery for the rig in _aquaticBody; stays null when creation
        /// failed, which makes both ticks cancel with WorldUnavailable.
        /// </summary>
        private UnityAquaticRecoveryWorld? _aquaticWorld;
        /// <summary>
        /// The rig the world was built for; ticks compare it with _creature.Rig so a swapped rig is
        /// not steered through a stale world.
        /// </summary>
        private Rigidbody? _aquaticBody;
        private Player? _aquaticTarget;
        /// <summary>
        /// Built as "player:" plus the network ObjectId and passed to the tracker; cleared together
        /// with _aquaticTarget on every cancel.
        /// </summary>
        private string _aquaticTargetId = string.Empty;
        /// <summary>
        /// Filled by the route search; Departure, Waypoint and Arrival are the three legs, and the
        /// two flags say which optional legs exist.
        /// </summary>
        private BossAquaticRecoveryRoute _aquaticRoute;
        /// <summary>
        /// Together with _aquaticDeparting this selects the current leg: departing heads to
        /// Departure, else ascending heads to Arrival, else the boss heads to the lateral Waypoint.
        /// </summary>
        private bool _aquaticAscending;
        private bool _aquaticDeparting;
        /// <summary>
        /// True between the first TryAdvance of a search and its completion, so the deadline is set
        /// once per search rather than on every probe.
        /// </summary>
        private bool _aquaticSearching;
        /// <summary>
        /// Position at the moment recovery became active; every lateral-limit check measures from
        /// here.
        /// </summary>
        private Vector3 _aquaticOrigin;
        internal bool IsAquaticRecoveryActive { get; private set; }
        /// <summary>
        /// Also true while the tracker has requested recovery but no route is active yet, so
        /// abilities are held during waiting and searching.
        /// </summary>
        internal bool IsAquaticRecoveryBlockingAbilities => IsAquaticRecoveryActive || _aquaticTracker.Requested;
        /// <summary>
        /// Never cleared in this class, so the unavailable warning is logged at most once per
        /// controller.
        /// </summary>
        private bool _aquaticUnavailableReported;
        private bool _aquaticPreparationAttempted;
        /// <summary>
        /// Server time before which TickAquaticRecovery skips probing; advanced by
        /// ProbeIntervalSeconds on each probe.
        /// </summary>
        private double _nextAquaticProbe;
        /// <summary>
        /// Covers both the route search and the active ascent; set when a search starts and zeroed
        /// by every cancel.
        /// </summary>
        private double _aquaticDeadline;
        /// <summary>
        /// The last three samples are only read by the diagnostic log line; null until the first
        /// probe records them.
        /// </summary>
        private float? _lastAquaticDepth;
        private float? _lastAquaticTargetGap;
        private double? _lastAquaticProbeMilliseconds;
        /// <summary>
        /// Requires both the object to be server-initialized and its NetworkManager to have started
        /// the server; clients never steer recovery.
        /// </summary>
        private bool HasAquaticRecoveryAuthority =>
            _networkObject != null && _networkObject.IsServerInitialized &&
            _networkObject.NetworkManager != null && _networkObject.NetworkManager.IsServerStarted;

        /// <summary>
        /// Builds the world probe once per rig. A repeat call with the same rig returns early,
        /// while a new rig cancels any active recovery and rebuilds.
        /// </summary>
        private void PrepareAquaticRecovery()
        {
            // Without the feature enabled, server authority or a rig there is nothing to prepare,
            // and the prepared flag stays unset so a later call tries again.
            if (_definition?.Encounter.AquaticRecovery.Enabled != true || !HasAquaticRecoveryAuthority ||
                _creature?.Rig == null)
            {
                return;
            }

            var body = _creature.Rig;
            if (_aquaticPreparationAttempted && ReferenceEquals(_aquaticBody, body))
            {
                return;
            }
            // The cancel runs before _aquaticBody is replaced so its velocity release applies to
            // the old rig that recovery was steering.
            if (IsAquaticRecoveryActive && !ReferenceEquals(_aquaticBody, body))
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true,
                    reason: BossAquaticRecoveryDiagnosticReason.Cancelled);
            }

            _aquaticBody = body;
            // Cleared before TryCreate so a failed creation leaves no world from the previous rig.
            _aquaticWorld = null;
            _aquaticPreparationAttempted = true;
            if (UnityAquaticRecoveryWorld.TryCreate(body, transform, out var world, out var reason))
            {
                _aquaticWorld = world;
            }
            else if (!_aquaticUnavailableReported)
            {
                _aquaticWorld = null;
                _aquaticUnavailableReported = true;
                BossRuntimeContext.Current?.Warning(
                    "Aquatic recovery for '" + BossId + "' is unavailable: " + reason);
            }
        }

        /// <summary>
        /// Eligible exactly when the blocking-reason query reports None.
        /// </summary>
        private bool AquaticRecoveryIsEligible(BossRuntimeServices context)
        {
            return GetAquaticRecoveryBlockingReason(context) == BossAquaticRecoveryDiagnosticReason.None;
        }

        private BossAquaticRecoveryDiagnosticReason GetAquaticRecoveryBlockingReason(BossRuntimeServices context)
        {
            // Every gate is passed as a plain value so the static eligibility check can be
            // exercised without a live boss; the last argument also requires the rig to be usable
            // by the world.
            return BossAquaticRecoveryEligibility.GetBlockingReason(
                _definition?.Encounter.AquaticRecovery.Enabled == true,
                HasAquaticRecoveryAuthority,
                _spawnEventPublished,
                IsAlive,
                IsSpawned,
                _encounterState?.Lifecycle,
                IsIntroductionGraceActive,
                context.IsAbilitySuppressed(this),
                _creature != null && _creature.Rig != null &&
                    UnityAquaticRecoveryWorld.CanUseBody(_creature, _creature.Rig));
        }

        /// <summary>
        /// Called from Update before the encounter tick. Cheap checks (eligibility, time, deadline)
        /// run every frame; the probe sequence of world, target, water and hull runs at most once
        /// per probe interval, and then either watches an active ascent or drives the tracker and
        /// incremental route search.
        /// </summary>
        private void TickAquaticRecovery(BossRuntimeServices context)
        {
            if (!AquaticRecoveryIsEligible(context))
            {
                // When recovery was active, retry hands the attempt to tracker.Complete; when it
                // was not, preserveCooldown makes the cancel call tracker.Suspend instead of
                // resetting.
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, IsAquaticRecoveryActive, preserveCooldown: true,
                    GetAquaticRecoveryBlockingReason(context));
                return;
            }

            var definition = _definition!.Encounter.AquaticRecovery;
            var now = BossRuntimeServices.CurrentServerTime;
            // A non-finite server time cancels without retry or cooldown, so the tracker is fully
            // reset.
            if (!IsFiniteAquatic(now))
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, false,
                    reason: BossAquaticRecoveryDiagnosticReason.InvalidTime);
                return;
            }
            // Checked before the probe throttle so a timeout is caught on the first frame past the
            // deadline, not the next probe.
            if ((IsAquaticRecoveryActive || _aquaticSearching) && now >= _aquaticDeadline)
            {
                CancelAquaticRecovery(true, true, reason: BossAquaticRecoveryDiagnosticReason.TimedOut);
                return;
            }
            if (now < _nextAquaticProbe)
            {
                return;
            }
            // Scheduled before any probe step can fail, so a failing probe also waits a full
            // interval before trying again.
            _nextAquaticProbe = now + definition.ProbeIntervalSeconds;
            PrepareAquaticRecovery();
            // After preparation a null world means creation failed; the rig comparison catches a
            // rig that differs from the prepared one.
            if (_aquaticWorld == null || _aquaticBody == null || _creature?.Rig != _aquaticBody)
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.WorldUnavailable);
                return;
            }
            if (!TryCaptureAquaticTarget(out var target))
            {
                CancelAquaticRecovery(true, true, reason: BossAquaticRecoveryDiagnosticReason.NoTarget);
                return;
            }
            if (!UnityAquaticRecoveryWorld.TryGetWaterHeight(_aquaticBody.position, out var waterHeight))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.WaterUnavailable);
                return;
            }
            var currentPosition = _aquaticBody.position;
            // Positive depth means the rig is below the water surface; a positive target gap means
            // the target stands above it.
            _lastAquaticDepth = waterHeight - currentPosition.y;
            _lastAquaticTargetGap = target.y - currentPosition.y;
            if (!_aquaticWorld.TryGetBodyTopOffset(out var bodyTopOffset))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.HullUnavailable);
                return;
            }
            var ceiling = BossAquaticRecoveryEligibility.GetCeiling(
                waterHeight, definition.SurfaceClearance, bodyTopOffset, target.y);
            // While active, FixedUpdate does the steering; this branch only ends the ascent on
            // arrival or when the target is no longer above, and lowers the route.
            if (IsAquaticRecoveryActive)
            {
                // Example: with ceiling 9.5 the boss counts as arrived at y ≥ 9.15. If the target
                // is no longer more than 0.35 above the boss, recovery stops with TargetNotAbove
                // instead.
                if (currentPosition.y >= ceiling - AquaticArrivalTolerance ||
                    target.y <= currentPosition.y + AquaticArrivalTolerance)
                {
                    CancelAquaticRecovery(true, true,
                        reason: currentPosition.y >= ceiling - AquaticArrivalTolerance
                            ? BossAquaticRecoveryDiagnosticReason.Arrived
                            : BossAquaticRecoveryDiagnosticReason.TargetNotAbove);
                    return;
                }
                // Only a lower ceiling is applied, e.g. arrival y 9.5 with a new ceiling of 8.0
                // becomes 8.0; a higher ceiling leaves the route unchanged.
                if (ceiling < _aquaticRoute.Arrival.y)
                {
                    _aquaticRoute = new BossAquaticRecoveryRoute(
                        _aquaticRoute.Departure, _aquaticRoute.Waypoint,
                        new Vector3(_aquaticRoute.Arrival.x, ceiling, _aquaticRoute.Arrival.z),
                        _aquaticRoute.HasDepartureWaypoint, _aquaticRoute.HasLateralWaypoint);
                }
            }
            else
            {
                _aquaticTracker.Observe(now, currentPosition, target, _aquaticTargetId, waterHeight,
                    true, definition);
                // With no request outstanding, any partial search is discarded and the tracker's
                // own observation state is reported.
                if (!_aquaticTracker.Requested)
                {
                    _aquaticSearch.Reset();
                    _aquaticSearching = false;
                    ReportAquaticDiagnostic(
                        BossAquaticRecoveryDiagnosticGate.FromObservation(_aquaticTracker.ObservationState));
                    return;
                }
                // An unfinished ability or active dash owns motion, so the search waits without
                // starting; the request stays open and abilities stay blocked by
                // IsAquaticRecoveryBlockingAbilities.
                if ((_encounterState?.ActiveAbility is not null &&
                     !_encounterState.ActiveAbility.IsTerminal) ||
                    GetComponent<BossDashMotionController>()?.IsActive == true)
                {
                    ReportAquaticDiagnostic(BossAquaticRecoveryDiagnosticReason.WaitingForAbility);
                    return;
                }
                // The deadline starts with the search, so probes spread over several ticks all
                // count against MaximumDurationSeconds.
                if (!_aquaticSearching)
                {
                    _aquaticSearch.Reset();
                    _aquaticSearching = true;
                    _aquaticDeadline = now + definition.MaximumDurationSeconds;
                }
                // The goal is directly above the target horizontally at the ceiling height.
                var arrival = new Vector3(target.x, ceiling, target.z);
                // Times only the TryAdvance call and converts ticks to milliseconds, for the
                // diagnostic log.
                var probeStartTicks = Stopwatch.GetTimestamp();
                // TryAdvance may spread the search over several probes; complete false means call
                // again next probe with the same arrival.
                var planned = _aquaticSearch.TryAdvance(currentPosition, arrival, waterHeight,
                    definition, _aquaticWorld, out _aquaticRoute, out var complete);
                _lastAquaticProbeMilliseconds = (Stopwatch.GetTimestamp() - probeStartTicks) * 1000d /
                                                Stopwatch.Frequency;
                if (!complete)
                {
                    ReportAquaticDiagnostic(BossAquaticRecoveryDiagnosticReason.SearchingRoute);
                    return;
                }

                _aquaticSearching = false;
                // A finished search with no route is treated like a completed attempt, so the
                // tracker applies its completion handling before another request.
                if (!planned)
                {
                    _aquaticTracker.Complete(now, definition);
                    ReportAquaticDiagnostic(BossAquaticRecoveryDiagnosticReason.NoClearRoute);
                    return;
                }
                // Engagement assist's planar push is removed before recovery takes the rig, so it
                // does not carry into the ascent.
                ReleaseEngagementOwnership();
                _aquaticMotion.Reset();
                // A route without a lateral waypoint goes straight to the ascent leg; a departure
                // waypoint, when present, is visited first.
                _aquaticAscending = !_aquaticRoute.HasLateralWaypoint;
                _aquaticDeparting = _aquaticRoute.HasDepartureWaypoint;
                _aquaticOrigin = currentPosition;
                IsAquaticRecoveryActive = true;
                ReportAquaticDiagnostic(BossAquaticRecoveryDiagnosticReason.Recovering);
            }
        }

        /// <summary>
        /// Steers the rig each physics step during an active ascent. Every condition is checked
        /// again here, since abilities, targets, water and the rig can change between Update
        /// probes.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsAquaticRecoveryActive)
            {
                return;
            }
            var context = BossRuntimeContext.Current;
            var now = BossRuntimeServices.CurrentServerTime;
            if (context == null || !AquaticRecoveryIsEligible(context))
            {
                // A missing context or lost eligibility cancels with retry but without preserving
                // cooldown, so the tracker completes the attempt.
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true, false,
                    context == null ? BossAquaticRecoveryDiagnosticReason.ContextUnavailable :
                    GetAquaticRecoveryBlockingReason(context));
                return;
            }
            if (_aquaticBody == null || _aquaticWorld == null || _creature?.Rig != _aquaticBody)
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true,
                    reason: BossAquaticRecoveryDiagnosticReason.WorldUnavailable);
                return;
            }
            if (!IsFiniteAquatic(now) || now >= _aquaticDeadline)
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true,
                    reason: IsFiniteAquatic(now) ? BossAquaticRecoveryDiagnosticReason.TimedOut :
                        BossAquaticRecoveryDiagnosticReason.InvalidTime);
                return;
            }
            // An ability or dash that starts mid-ascent takes over motion; recovery yields with
            // CombatHandoff.
            if ((_encounterState?.ActiveAbility is not null &&
                 !_encounterState.ActiveAbility.IsTerminal) ||
                GetComponent<BossDashMotionController>()?.IsActive == true)
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true,
                    reason: BossAquaticRecoveryDiagnosticReason.CombatHandoff);
                return;
            }
            // The target chosen at start is kept; losing it ends recovery rather than switching to
            // another player.
            if (!GameAbilityTargetSource.IsEligible(_aquaticTarget))
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true,
                    reason: BossAquaticRecoveryDiagnosticReason.NoTarget);
                return;
            }

            var center = _aquaticBody.position;
            if (!PlayerCombatAnchorAdapter.TryGetPosition(_aquaticTarget!, out var target))
            {
                CancelAquaticRecovery(true, true, reason: BossAquaticRecoveryDiagnosticReason.NoTarget);
                return;
            }
            if (!UnityAquaticRecoveryWorld.TryGetWaterHeight(center, out var waterHeight))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.WaterUnavailable);
                return;
            }
            _lastAquaticDepth = waterHeight - center.y;
            _lastAquaticTargetGap = target.y - center.y;
            if (!_aquaticWorld.TryGetBodyTopOffset(out var bodyTopOffset))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.HullUnavailable);
                return;
            }
            var definition = _definition!.Encounter.AquaticRecovery;
            // Measured from _aquaticOrigin, so drift across several legs adds up against
            // MaximumLateralDistance.
            if (!BossAquaticRecoveryEligibility.IsWithinLateralLimit(
                    _aquaticOrigin, center, definition.MaximumLateralDistance))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.LateralLimit);
                return;
            }
            var ceiling = BossAquaticRecoveryEligibility.GetCeiling(
                waterHeight, definition.SurfaceClearance, bodyTopOffset, target.y);
            if (center.y >= ceiling - AquaticArrivalTolerance)
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.Arrived);
                return;
            }
            // Each endpoint is clamped to the current ceiling, so a falling water level also
            // lowers the leg being steered to.
            var endpoint = _aquaticDeparting ? _aquaticRoute.Departure :
                _aquaticAscending ? _aquaticRoute.Arrival : _aquaticRoute.Waypoint;
            endpoint.y = Math.Min(endpoint.y, ceiling);
            // Only departure and waypoint legs advance. Example: with both optional legs, reaching
            // Departure within 0.35 switches to Waypoint if the segment is clear; reaching
            // Waypoint switches to Arrival. A blocked segment keeps steering at the reached point.
            if ((_aquaticDeparting || !_aquaticAscending) &&
                Vector3.Distance(center, endpoint) <= AquaticArrivalTolerance)
            {
                var next = _aquaticDeparting && _aquaticRoute.HasLateralWaypoint
                    ? _aquaticRoute.Waypoint : _aquaticRoute.Arrival;
                next.y = Math.Min(next.y, ceiling);
                if (_aquaticWorld.IsSegmentClear(center, next))
                {
                    if (_aquaticDeparting)
                    {
                        _aquaticDeparting = false;
                    }
                    else
                    {
                        _aquaticAscending = true;
                    }
                    endpoint = next;
                }
            }
            // Gravity is passed to the planner only when the rig uses it, so a gravity-free rig
            // gets no compensation.
            var deltaTime = Time.fixedDeltaTime;
            var effectiveGravity = _aquaticBody.useGravity ? Physics.gravity : Vector3.zero;
            var step = BossAquaticRecoveryMotionPlanner.PlanWithGravity(
                center, _aquaticBody.linearVelocity, endpoint, deltaTime,
                definition, effectiveGravity);
            if (!step.CanSteer)
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.MotionUnavailable);
                return;
            }
            // Planner arrival on an intermediate leg is reported as ClearRoute, on the final leg
            // as Arrived; both end the attempt.
            if (step.Arrived)
            {
                CancelAquaticRecovery(true, true,
                    reason: _aquaticDeparting || !_aquaticAscending
                        ? BossAquaticRecoveryDiagnosticReason.ClearRoute
                        : BossAquaticRecoveryDiagnosticReason.Arrived);
                return;
            }
            // One fixed step ahead is simulated. Recovery stops if the step would not move the rig
            // (squared speed at most 0.000001 with no velocity write), would be non-finite, would
            // rise above the ceiling, would leave the lateral limit or would cross geometry.
            var predictedPosition = center + step.PredictedVelocity * deltaTime;
            if ((!step.ShouldWriteVelocity && step.PredictedVelocity.sqrMagnitude <= 0.000001f) ||
                !BossAquaticRecoveryMath.Finite(predictedPosition) ||
                predictedPosition.y > ceiling ||
                !BossAquaticRecoveryEligibility.IsWithinLateralLimit(
                    _aquaticOrigin, predictedPosition, definition.MaximumLateralDistance) ||
                !_aquaticWorld.IsSegmentClear(
                    center, BossAquaticRecoveryEligibility.GetProbeEndpoint(
                        center, predictedPosition)))
            {
                CancelAquaticRecovery(true, true,
                    reason: BossAquaticRecoveryDiagnosticReason.PhysicalStepBlocked);
                return;
            }
            // The planner may leave the current velocity in place; physics then carries the rig
            // without a write this step.
            if (!step.ShouldWriteVelocity)
            {
                return;
            }
            _aquaticBody.linearVelocity = step.Velocity;
            // Recorded so Release can later take this owned velocity back out when recovery ends.
            _aquaticMotion.Record(step);
        }

        /// <summary>
        /// While recovery is active or requested, the current target is kept; otherwise the nearest
        /// eligible alive player with a known position is chosen. Returns false when an active
        /// recovery lost its target or no candidate exists.
        /// </summary>
        private bool TryCaptureAquaticTarget(out Vector3 position)
        {
            position = default;
            if (IsAquaticRecoveryActive && !GameAbilityTargetSource.IsEligible(_aquaticTarget))
            {
                return false;
            }
            if (IsAquaticRecoveryBlockingAbilities && GameAbilityTargetSource.IsEligible(_aquaticTarget))
            {
                return PlayerCombatAnchorAdapter.TryGetPosition(_aquaticTarget!, out position);
            }
            Player? nearest = null;
            var nearestDistance = float.PositiveInfinity;
            var alivePlayers = PlayerManager.AlivePlayers;
            if (alivePlayers is not null && _aquaticBody != null)
            {
                foreach (var candidate in alivePlayers)
                {
                    if (!GameAbilityTargetSource.IsEligible(candidate) ||
                        !PlayerCombatAnchorAdapter.TryGetPosition(candidate, out var candidatePosition))
                    {
                        continue;
                    }
                    // Squared distance keeps the same ordering as real distance without a square
                    // root; on a tie the first candidate found stays.
                    var distance = (candidatePosition - _aquaticBody.position).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearest = candidate;
                        nearestDistance = distance;
                        position = candidatePosition;
                    }
                }
            }
            if (nearest == null)
            {
                return false;
            }
            // The id is rebuilt only when the target changes, e.g. ObjectId 42 gives "player:42"
            // regardless of culture.
            if (_aquaticTarget != nearest)
            {
                _aquaticTarget = nearest;
                _aquaticTargetId = "player:" +
                    nearest.NetworkObject.ObjectId.ToString(CultureInfo.InvariantCulture);
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless recovery is active; the attempt then completes through retry with
        /// CombatHandoff.
        /// </summary>
        internal void CancelAquaticRecoveryForCombat()
        {
            if (IsAquaticRecoveryActive)
            {
                CancelAquaticRecovery(HasAquaticRecoveryAuthority, true, false,
                    BossAquaticRecoveryDiagnosticReason.CombatHandoff);
            }
        }

        /// <summary>
        /// Runs whether or not recovery is active: an active attempt completes through retry,
        /// otherwise the tracker is suspended so its cooldown survives the stagger.
        /// </summary>
        internal void SuspendAquaticRecoveryForStagger()
        {
            CancelAquaticRecovery(
                HasAquaticRecoveryAuthority, IsAquaticRecoveryActive, preserveCooldown: true,
                BossAquaticRecoveryDiagnosticReason.Staggered);
        }

        /// <summary>
        /// Velocity release and the diagnostic report run in try, so the finally block clears
        /// recovery state even when one of them throws. Tracker handling: retry calls Complete with
        /// the current time, otherwise preserveCooldown calls Suspend, otherwise Reset.
        /// </summary>
        private void CancelAquaticRecovery(bool releaseVelocity, bool retry,
            bool preserveCooldown = false,
            BossAquaticRecoveryDiagnosticReason reason = BossAquaticRecoveryDiagnosticReason.Cancelled)
        {
            try
            {
                ReportAquaticDiagnostic(reason);
                // Only an active recovery owns velocity, and the world helper must allow release
                // for this creature and rig before the recorded motion is removed.
                if (IsAquaticRecoveryActive && releaseVelocity && _aquaticBody != null &&
                    _creature != null &&
                    UnityAquaticRecoveryWorld.CanReleaseBodyMotion(_creature, _aquaticBody))
                {
                    _aquaticBody.linearVelocity = _aquaticMotion.Release(_aquaticBody.linearVelocity);
                }
            }
            finally
            {
                IsAquaticRecoveryActive = false;
                _aquaticSearching = false;
                _aquaticSearch.Reset();
                _aquaticMotion.Reset();
                // Retry needs the definition for its timing settings; without one the cancel falls
                // through to Suspend or Reset.
                if (retry && _definition != null)
                {
                    _aquaticTracker.Complete(
                        BossRuntimeServices.CurrentServerTime,
                        _definition.Encounter.AquaticRecovery);
                }
                else if (preserveCooldown)
                {
                    _aquaticTracker.Suspend();
                }
                else
                {
                    _aquaticTracker.Reset();
                }
                _aquaticTarget = null;
                _aquaticTargetId = string.Empty;
                _aquaticDeadline = 0d;
            }
        }

        /// <summary>
        /// Reported only when the feature is enabled and the diagnostic gate accepts the reason;
        /// the message is written only with debug logging on.
        /// </summary>
        private void ReportAquaticDiagnostic(BossAquaticRecoveryDiagnosticReason reason)
        {
            if (_definition?.Encounter.AquaticRecovery.Enabled != true ||
                !_aquaticDiagnostics.TryEnter(reason))
            {
                return;
            }
            var context = BossRuntimeContext.Current;
            if (context?.Options.EnableDebugLogging != true)
            {
                return;
            }
            try
            {
                var definition = _definition.Encounter.AquaticRecovery;
                // Includes the last probe samples and the timing settings so one line explains why
                // recovery did or did not run.
                context.Debug(FormattableString.Invariant(
                    $"Aquatic recovery for '{BossId}': {reason}; {BossAquaticRecoveryDiagnosticGate.Describe(reason)} Last probe: depth={BossAquaticRecoveryDiagnosticGate.FormatSample(_lastAquaticDepth, "m")}, targetHeightGap={BossAquaticRecoveryDiagnosticGate.FormatSample(_lastAquaticTargetGap, "m")}; last route query={BossAquaticRecoveryDiagnosticGate.FormatSample(_lastAquaticProbeMilliseconds, "ms")}; ignoreHorizontalProgress={definition.IgnoreHorizontalProgress}, stall={definition.StallDurationSeconds:0.###}s, attemptLimit={definition.MaximumDurationSeconds:0.###}s, retryCooldown={definition.RetryCooldownSeconds:0.###}s."));
            }
            catch
            {
                // Diagnostics must never affect recovery.
            }
        }

        /// <summary>
        /// Server time is checked for NaN and both infinities before it is compared with deadlines.
        /// </summary>
        private static bool IsFiniteAquatic(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Set by SetInitialDefinition or bound from the context during InitializeNow; several
        /// paths use it with a null-forgiving operator once eligibility or initialization has
        /// passed.
        /// </summary>
        private BossDefinition? _definition;
        private BossMetadata? _metadata;
        private global::Creature? _creature;
        private FishNet.Object.NetworkObject? _networkObject;
        private ICreatureHealthAdapter? _health;
        private BossPhaseTracker? _phases;
        private BossInstanceHandle? _handle;
        /// <summary>
        /// Unscaled time of the next health poll; see Update.
        /// </summary>
        private float _nextPoll;
        private float _nextEngagementPoll;
        private bool _engagementUnavailableReported;
        /// <summary>
        /// Health at the last poll or observed change, used as the previous value when the next
        /// drop is processed.
        /// </summary>
        private int _lastHealth;
        private bool _initialized;
        private bool _authoritativeGameplayStarted;
        private bool _subscribed;
        private bool _despawned;
        private bool _spawnEventPublished;
        /// <summary>
        /// True while engagement assist is pushing the rig; the stored planar direction lets a
        /// release subtract only that push.
        /// </summary>
        private bool _engagementOwnsMotion;
        private Vector3 _engagementOwnedPlanarDirection;
        private int? _configuredSeed;
        /// <summary>
        /// Server time until which the introduction grace blocks engagement and aquatic recovery;
        /// zero after a session stop.
        /// </summary>
        private double _introductionGraceEndServerTime;
        private EncounterStateSnapshot? _encounterState;
        private string _configuredEncounter = string.Empty;
        private IReadOnlyList<BossPhaseDefinition> _orderedPhases = Array.Empty<BossPhaseDefinition>();
        /// <summary>
        /// Keys built by PhaseAbilityKey; read by the damage guard to see whether a phase's
        /// required abilities have finished.
        /// </summary>
        private readonly HashSet<string> _completedPhaseAbilities = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds "phase:blocked" and "phase:limited" keys so each damage-gate message is logged
        /// once per phase and outcome.
        /// </summary>
        private readonly HashSet<string> _reportedDamageGates = new(StringComparer.Ordinal);
        /// <summary>
        /// Separate one-shot gates: defeat handling, the motion release on defeat, and despawn each
        /// run at most once.
        /// </summary>
        private readonly ExactlyOnceGate _defeatGate = new();
        private readonly ExactlyOnceGate _defeatMotionReleaseGate = new();
        private readonly ExactlyOnceGate _despawnGate = new();
        /// <summary>
        /// Server time captured by ConfigureSpawn; CaptureNativeTimeRemaining measures elapsed
        /// native boss time from here.
        /// </summary>
        private double _nativePersistenceStartTime;
        internal IReadOnlyList<BossSessionSettingValue> SessionSettings { get; private set; }
            = Array.Empty<BossSessionSettingValue>();

        public string BossId => _metadata?.BossId ?? string.Empty;
        public string EncounterId => _metadata?.EncounterId ?? _configuredEncounter;
        public GameObject GameObject => gameObject;
        public int CurrentHealth => _health?.CurrentHealth ?? 0;
        public int MaximumHealth => _health?.MaximumHealth ?? 0;
        /// <summary>
        /// Example: 250 of 1000 gives 0.25; a maximum of zero gives 0 instead of dividing.
        /// </summary>
        public float HealthFraction => MaximumHealth > 0
            ? Mathf.Clamp01((float)CurrentHealth / MaximumHealth) : 0f;
        public EncounterStateSnapshot? EncounterState => _encounterState;
        public IReadOnlyList<BossOwnedMinionSnapshot> OwnedMinions =>
            BossRuntimeContext.Current?.GetOwnedMinions(EncounterId) ??
            Array.Empty<BossOwnedMinionSnapshot>();
        public IReadOnlyList<BossActiveModifierSnapshot> ActiveModifiers =>
            _encounterState?.ActiveModifiers ??
            Array.Empty<BossActiveModifierSnapshot>();
        public BossHookStateSnapshot? HookState => _encounterState?.HookState;
        /// <summary>
        /// False before initialization, after despawn, and whenever the health adapter reports
        /// death.
        /// </summary>
        public bool IsAlive => _initialized && !_despawned && _health != null && !_health.IsDead;
        public bool IsSpawned => !_despawned && _networkObject != null && _networkObject.IsSpawned;
        internal global::Creature? Creature => _creature;
        internal FishNet.Object.NetworkObject? NetworkObject => _networkObject;
        internal BossDefinition? Definition => _definition;

        /// <summary>
        /// Only valid before initialization; afterwards the definition is fixed and a change
        /// throws.
        /// </summary>
        internal void SetInitialDefinition(
            BossDefinition definition, IReadOnlyList<BossSessionSettingValue> values)
        {
            if (_initialized)
            {
                throw new InvalidOperationException("An initialized encounter cannot change its definition.");
            }
            _definition = definition;
            SessionSettings = values;
        }
        internal BossInstanceHandle? Handle => _handle;
        internal Transform? VisualAnchor => transform.Find("VisualAnchor");
        /// <summary>
        /// A configured or snapshot seed wins; otherwise the FNV-1a hash of "BossId:ObjectId" is
        /// cast to int, with ObjectId 0 when no network object is known.
        /// </summary>
        internal int DeterministicSeed => _configuredSeed
            ?? (int)DeterministicIdentityAllocator.Fnv1A(
                BossId + ":" + (_networkObject?.ObjectId ?? 0));
        internal bool IsInitialized => _initialized;
        internal bool SpawnEventPublished => _spawnEventPublished;

        /// <summary>
        /// Grace only applies on a started server; on clients it reads as inactive.
        /// </summary>
        internal bool IsIntroductionGraceActive =>
            InstanceFinder.IsServerStarted &&
            BossRuntimeServices.CurrentServerTime < _introductionGraceEndServerTime;

        internal bool ShouldSuppressVanillaAttackMotion
        {
            get
            {
                // Motion is suppressed for an unfinished ability, native hook recovery, engagement
                // or dash ownership, or an active aquatic ascent, combined with lifecycle and
                // grace by the arbiter.
                var activeAbility = _encounterState?.ActiveAbility is not null &&
                    !_encounterState.ActiveAbility.IsTerminal;
                var withholdForNativeHookRecovery =
                    _initialized &&
                    (BossRuntimeContext.Current?.IsAbilitySuppressed(this) ?? false);
                var dashOwnsMotion =
                    GetComponent<BossDashMotionController>()?.IsActive == true;
                return BossMovementArbiter.ShouldSuppressVanillaAttackMotion(
                    IsAlive,
                    IsSpawned,
                    _encounterState?.Lifecycle,
                    IsIntroductionGraceActive,
                    withholdForNativeHookRecovery,
                    activeAbility,
                    _engagementOwnsMotion,
                    dashOwnsMotion,
                    IsAquaticRecoveryActive);
            }
        }

        /// <summary>
        /// Called before initialization to fix the encounter id, seed and grace; a negative grace
        /// is clamped to zero, e.g. server time 100 with 5 seconds of grace ends at 105.
        /// </summary>
        internal void ConfigureSpawn(
            string encounterId,
            int? deterministicSeed,
            float introductionGraceSeconds = 0f)
        {
            _configuredEncounter = encounterId;
            _configuredSeed = deterministicSeed;
            _nativePersistenceStartTime = BossRuntimeServices.CurrentServerTime;
            _introductionGraceEndServerTime = BossRuntimeServices.CurrentServerTime +
                Math.Max(0d, introductionGraceSeconds);
            if (_metadata != null)
            {
                _metadata.SetEncounterId(encounterId);
            }
        }

        private void Start()
        {
            InitializeNow();
        }

        /// <summary>
        /// Idempotent: returns true once initialized, false after despawn, and false while
        /// components, spawn, definition binding or a positive maximum health are missing, so
        /// Update keeps retrying. Subscription happens before _initialized is set, and aquatic
        /// preparation and registration happen after.
        /// </summary>
        internal bool InitializeNow()
        {
            if (_despawned)
            {
                return false;
            }

            if (_initialized)
            {
                return true;
            }

            _metadata = GetComponent<BossMetadata>();
            _creature = GetComponent<global::Creature>();
            _networkObject = GetComponent<FishNet.Object.NetworkObject>();
            if (_metadata == null || _creature == null || _networkObject == null || !_networkObject.IsSpawned)
            {
                return false;
            }
            if (_definition == null)
            {
                var context = BossRuntimeContext.Current;
                if (context == null || !context.TryBindEncounterDefinition(
                        this, _metadata.BossId, out var bound, out var values))
                {
                    return false;
                }
                _definition = bound;
                SessionSettings = values;
            }

            // A boss spawned without ConfigureSpawn gets "BossId:ObjectId" as its encounter id.
            if (string.IsNullOrEmpty(_metadata.EncounterId))
            {
                var encounterId = string.IsNullOrEmpty(_configuredEncounter)
                    ? _metadata.BossId + ":" + _networkObject.ObjectId
                    : _configuredEncounter;
                _metadata.SetEncounterId(encounterId);
            }

            _health = new CreatureHealthAdapter(_creature);
            // A creature reporting no maximum health leaves the controller uninitialized so the
            // next Update tries again.
            if (_health.MaximumHealth <= 0)
            {
                return false;
            }

            _orderedPhases = BossDefinitionValidator.OrderPhases(_definition.Phases);
            _phases = new BossPhaseTracker(_orderedPhases);
            _lastHealth = _health.CurrentHealth;
            Subscribe();
            _initialized = true;
            NativeBossHealthPresentation.Refresh(this);
            PrepareAquaticRecovery();
            BossRuntimeContext.Current?.RegisterInstance(this);
            return true;
        }

        /// <summary>
        /// Runs once, on the server, after the spawn event, for a live and spawned boss. The first
        /// sample passes equal previous and current health, so no damage event fires, but phases
        /// already crossed still execute with their transient flag off.
        /// </summary>
        internal void BeginAuthoritativeGameplay()
        {
            if (_authoritativeGameplayStarted || !_spawnEventPublished ||
                !InstanceFinder.IsServerStarted || !IsAlive || !IsSpawned)
            {
                return;
            }

            _authoritativeGameplayStarted = true;
            _lastHealth = _health!.CurrentHealth;
            ProcessHealth(_lastHealth, _lastHealth, true);
        }

        /// <summary>
        /// Drives per-frame work; nothing but initialization runs before the spawn event is
        /// published.
        /// </summary>
        private void Update()
        {
            if (!_initialized && !InitializeNow())
            {
                return;
            }

            if (!_spawnEventPublished)
            {
                return;
            }

            var context = BossRuntimeContext.Current;
            if (context == null)
            {
                return;
            }
            // Aquatic recovery ticks before engagement so the arbiter sees a recovery that started
            // this frame.
            TickAquaticRecovery(context);
            context.TickEncounter(this);

            if (InstanceFinder.IsServerStarted)
            {
                TickEngagement(context);
            }

            // Polling uses unscaled time, so time-scale changes do not stall health checks.
            // Clients keep _lastHealth current but never process phases; a remote client only
            // tells its boss bar about the damage.
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }
            // Example: an interval of 0.25 means health is sampled at most four times per unscaled
            // second.
            _nextPoll = Time.unscaledTime + context.Options.PhasePollingInterval;

            var current = _health!.CurrentHealth;
            if (InstanceFinder.IsServerStarted)
            {
                ProcessHealth(_lastHealth, current, false);
            }
            else if (current < _lastHealth)
            {
                context.NotifyBossDamaged(this, _lastHealth - current);
            }
            _lastHealth = current;
        }

        /// <summary>
        /// Engagement assist on the server: the arbiter decides whether it may own motion; if so, a
        /// throttled planner may write the rig's velocity and records the planar direction it owns.
        /// </summary>
        private void TickEngagement(BossRuntimeServices context)
        {
            var definition = _definition!.Encounter.Engagement;
            var activeAbility = _encounterState?.ActiveAbility is not null &&
                !_encounterState.ActiveAbility.IsTerminal;
            var dash = GetComponent<BossDashMotionController>();
            var dashOwnsMotion = dash?.IsActive == true;
            var engagementMayOwnMotion =
                definition.Enabled &&
                BossMovementArbiter.CanEngagementOwnMotion(
                    IsAlive, IsSpawned, _encounterState?.Lifecycle,
                    IsIntroductionGraceActive,
                    context.IsAbilitySuppressed(this), activeAbility, dashOwnsMotion,
                    IsAquaticRecoveryActive);
            if (!engagementMayOwnMotion)
            {
                // When a dash owns motion, the flags are only cleared, leaving the dash's velocity
                // untouched; otherwise the engagement push is subtracted first.
                if (IsAlive)
                {
                    if (dashOwnsMotion)
                    {
                        ClearEngagementOwnership();
                    }
                    else
                    {
                        ReleaseEngagementOwnership();
                    }
                }
                return;
            }

            var body = _creature!.Rig;
            // Engagement needs a dynamic rig; without one ownership is dropped and the warning is
            // logged once.
            if (body == null || body.isKinematic)
            {
                ClearEngagementOwnership();
                if (!_engagementUnavailableReported)
                {
                    _engagementUnavailableReported = true;
                    context.Warning(
                        "Engagement assist for '" + BossId +
                        "' is unavailable because the boss has no dynamic Rigidbody.");
                }
                return;
            }
            if (Time.unscaledTime < _nextEngagementPoll)
            {
                return;
            }
            // Unscaled time, like health polling, so slowed time scale does not stall the poll.
            _nextEngagementPoll = Time.unscaledTime + definition.PollIntervalSeconds;

            var players = GameAbilityTargetSource.CaptureAlivePlayers(context.Warning);
            var plan = BossEngagementPlanner.Plan(
                body.worldCenterOfMass,
                body.linearVelocity,
                players,
                definition,
                _engagementOwnsMotion,
                _engagementOwnedPlanarDirection);
            _engagementOwnsMotion = plan.OwnsMotion;
            if (_engagementOwnsMotion)
            {
                var planarVelocity = new Vector3(plan.Velocity.x, 0f, plan.Velocity.z);
                // A near-zero planar velocity keeps the previously stored direction rather than
                // normalizing a zero vector.
                if (planarVelocity.sqrMagnitude > 0.000001f)
                {
                    _engagementOwnedPlanarDirection = planarVelocity.normalized;
                }
            }
            else
            {
                _engagementOwnedPlanarDirection = Vector3.zero;
            }
            if (plan.ShouldWriteVelocity)
            {
                body.linearVelocity = plan.Velocity;
            }
        }

        /// <summary>
        /// Drops ownership flags without touching the rig's velocity.
        /// </summary>
        private void ClearEngagementOwnership()
        {
            _engagementOwnsMotion = false;
            _engagementOwnedPlanarDirection = Vector3.zero;
        }

        /// <summary>
        /// Subtracts the owned planar push from the rig's velocity when the release planner
        /// succeeds, then drops ownership; with no ownership nothing is subtracted.
        /// </summary>
        private void ReleaseEngagementOwnership()
        {
            if (!_engagementOwnsMotion)
            {
                ClearEngagementOwnership();
                return;
            }

            var body = _creature?.Rig;
            if (body != null && !body.isKinematic &&
                BossOwnedMotionReleasePlanner.TryRemoveOwnedPlanarVelocity(
                    body.linearVelocity, _engagementOwnedPlanarDirection,
                    out var velocity))
            {
                body.linearVelocity = velocity;
            }
            ClearEngagementOwnership();
        }

        /// <summary>
        /// Lets an outside health hook report a change immediately instead of waiting for the next
        /// poll; it is processed only on the server after publication, and clients just keep
        /// _lastHealth current.
        /// </summary>
        internal void ObserveHealthChange(int previous, int current)
        {
            if (!_initialized && !InitializeNow())
            {
                return;
            }

            if (_spawnEventPublished && InstanceFinder.IsServerStarted)
            {
                ProcessHealth(previous, current, false);
            }
            _lastHealth = current;
        }

        /// <summary>
        /// Returns the damage the phase guard allows for the current phase, its entry time and
        /// completed abilities. When damage is reduced, one message per phase and outcome is
        /// logged, keyed as blocked for zero or limited otherwise.
        /// </summary>
        internal int LimitIncomingDamage(int requestedDamage)
        {
            var allowed = BossPhaseDamageGuard.LimitIncomingDamage(
                CurrentHealth,
                MaximumHealth,
                requestedDamage,
                _orderedPhases,
                _encounterState?.ActivePhaseId,
                _encounterState?.ActivePhaseEnteredServerTime,
                BossRuntimeServices.CurrentServerTime,
                HasCompletedPhaseAbility);
            if (allowed < requestedDamage && requestedDamage > 0)
            {
                var phase = _encounterState?.ActivePhaseId ?? "before-first-phase";
                var key = phase + (allowed == 0 ? ":blocked" : ":limited");
                if (_reportedDamageGates.Add(key))
                {
                    BossRuntimeContext.Current?.Info(FormattableString.Invariant(
                        $"Boss '{BossId}' phase '{phase}' damage gate: requested={requestedDamage}, allowed={allowed}, HP={CurrentHealth}/{MaximumHealth}. Prevented damage does not remove health; the phase gate must open before further progress."));
                }
            }
            return allowed;
        }

        /// <summary>
        /// Empty ids are ignored; duplicates collapse in the set.
        /// </summary>
        internal void NotifyAbilityCompleted(string phaseId, string abilityId)
        {
            if (string.IsNullOrEmpty(phaseId) || string.IsNullOrEmpty(abilityId))
            {
                return;
            }
            _completedPhaseAbilities.Add(PhaseAbilityKey(phaseId, abilityId));
        }

        private bool HasCompletedPhaseAbility(string phaseId, string abilityId)
        {
            return _completedPhaseAbilities.Contains(PhaseAbilityKey(phaseId, abilityId));
        }

        /// <summary>
        /// Example: phase "p2" with ability "slam" gives "p2" then a newline then "slam".
        /// </summary>
        private static string PhaseAbilityKey(string phaseId, string abilityId)
        {
            return phaseId + "\n" + abilityId;
        }

        /// <summary>
        /// A non-initial drop raises the damaged event and notifies the context; health at or below
        /// zero goes to defeat; otherwise the fraction, e.g. 600 of 1000 giving 0.6, is fed to the
        /// phase tracker and each phase it yields is executed.
        /// </summary>
        private void ProcessHealth(int previous, int current, bool initialSample)
        {
            var maximum = _health!.MaximumHealth;
            if (!initialSample && current < previous)
            {
                BossEvents.RaiseDamaged(_handle!, previous, current, maximum);
                BossRuntimeContext.Current?.NotifyBossDamaged(this, previous - current);
            }

            if (current <= 0)
            {
                HandleDefeat();
                return;
            }

            var fraction = maximum <= 0 ? 0f : Mathf.Clamp01((float)current / maximum);
            foreach (var phase in _phases!.Advance(fraction))
            {
                BossRuntimeContext.Current?.ExecutePhase(this, phase, !initialSample);
            }
        }

        /// <summary>
        /// Server-only and once per controller. Owned motion is released first; if the context
        /// refuses defeat, the gate reopens so a later call can retry, while the separate motion
        /// gate keeps the release from repeating.
        /// </summary>
        private void HandleDefeat()
        {
            if (!_spawnEventPublished || !InstanceFinder.IsServerStarted)
            {
                return;
            }

            if (!_initialized || !_defeatGate.TryEnter())
            {
                return;
            }

            ReleaseOwnedMotionOnDefeat();
            var context = BossRuntimeContext.Current;
            if (context == null || !context.HandleDefeat(this))
            {
                _defeatGate.ResetForRetry();
                return;
            }

            BossEvents.RaiseDefeated(_handle!);
            context.CompleteDefeatLifecycle(this);
        }

        /// <summary>
        /// Releases any motion this controller owns before lethal damage is applied.
        /// </summary>
        internal void PrepareForLethalDamage()
        {
            if (!InstanceFinder.IsServerStarted || !_initialized)
            {
                return;
            }

            // Run before the killing hit so the rig's velocity no longer carries owned pushes when
            // the creature dies.
            ReleaseCurrentlyOwnedMotion();
        }

        private void ReleaseOwnedMotionOnDefeat()
        {
            if (!_defeatMotionReleaseGate.TryEnter())
            {
                return;
            }
            ReleaseCurrentlyOwnedMotion();
        }

        /// <summary>
        /// Cancels aquatic recovery with a full tracker reset, cancels an active dash removing its
        /// horizontal velocity, then drops engagement ownership.
        /// </summary>
        private void ReleaseCurrentlyOwnedMotion()
        {
            CancelAquaticRecovery(true, false);
            var dash = GetComponent<BossDashMotionController>();
            if (dash?.IsActive == true)
            {
                dash.Cancel(removeOwnedHorizontalVelocity: true);
            }
            ReleaseEngagementOwnership();
        }

        private void OnBossDeath()
        {
            HandleDefeat();
        }

        /// <summary>
        /// While the server runs and the object is still spawned, removal is ignored; otherwise the
        /// boss is despawned.
        /// </summary>
        private void OnBossRemoved()
        {
            var networkObject = _networkObject;
            if (networkObject != null && networkObject.IsServerInitialized &&
                networkObject.IsSpawned)
            {
                var networkManager = networkObject.NetworkManager;
                if (networkManager != null && networkManager.IsServerStarted)
                {
                    // While the server still runs and the object is spawned,
                    // keep the boss registered.
                    return;
                }
            }
            HandleDespawn();
        }

        /// <summary>
        /// OnDisable and OnDestroy can both run; the despawn gate makes the second a no-op.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            if (_initialized)
            {
                HandleDespawn();
            }
        }

        private void OnDestroy()
        {
            Unsubscribe();
            if (_initialized)
            {
                HandleDespawn();
            }
        }

        /// <summary>
        /// Once only: stops recovery, unregisters from the context, marks the controller despawned
        /// and raises the despawn event only if the spawn was published.
        /// </summary>
        private void HandleDespawn()
        {
            if (!_despawnGate.TryEnter())
            {
                return;
            }

            CancelAquaticRecovery(HasAquaticRecoveryAuthority, false);
            BossRuntimeContext.Current?.UnregisterInstance(this);
            _despawned = true;
            if (_spawnEventPublished && _handle != null)
            {
                BossEvents.RaiseDespawned(_handle);
            }
        }

        /// <summary>
        /// Puts the controller into an inert state for a session stop. The handle is returned only
        /// when this call took the despawn gate after publication, so the caller raises its despawn
        /// once. Motion release and unsubscribe failures are logged rather than thrown.
        /// </summary>
        internal BossInstanceHandle? ResetForSessionStop(bool releaseAuthoritativeMotion)
        {
            var despawnedHandle = _despawnGate.TryEnter() && _spawnEventPublished ? _handle : null;
            // With _despawned set, InitializeNow returns false, so Update never revives this
            // controller.
            _despawned = true;
            _initialized = false;
            _authoritativeGameplayStarted = false;
            _spawnEventPublished = false;
            _encounterState = null;
            _completedPhaseAbilities.Clear();
            _introductionGraceEndServerTime = 0d;
            try
            {
                if (releaseAuthoritativeMotion)
                {
                    ReleaseCurrentlyOwnedMotion();
                }
                else
                {
                    CancelAquaticRecovery(false, false);
                    ClearEngagementOwnership();
                }
            }
            catch (Exception ex)
            {
                BossRuntimeContext.Current?.Warning("Session motion release failed: " + ex.Message);
            }
            try
            {
                Unsubscribe();
            }
            catch (Exception ex)
            {
                BossRuntimeContext.Current?.Warning("Session controller unsubscribe failed: " + ex.Message);
            }
            return despawnedHandle;
        }

        /// <summary>
        /// Guarded by _subscribed so repeated initialization does not add the creature handlers
        /// twice.
        /// </summary>
        private void Subscribe()
        {
            if (_subscribed)
            {
                return;
            }
            _creature!.OnBossDeath += OnBossDeath;
            _creature.OnBossRemoved += OnBossRemoved;
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed || _creature == null)
            {
                return;
            }
            _creature.OnBossDeath -= OnBossDeath;
            _creature.OnBossRemoved -= OnBossRemoved;
            _subscribed = false;
        }

        internal void SetHandle(BossInstanceHandle handle)
        {
            _handle = handle;
        }

        internal void MarkSpawnEventPublished()
        {
            _spawnEventPublished = true;
        }

        /// <summary>
        /// Server-side application of a new snapshot. Null throws; identity fields are copied to
        /// metadata and handle; the state-changed event fires only after publication and when the
        /// revision differs from the previous snapshot.
        /// </summary>
        internal void SetAuthoritativeSnapshot(EncounterStateSnapshot snapshot, bool raiseEvent = true)
        {
            var previous = _encounterState;
            _encounterState = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _configuredEncounter = snapshot.EncounterId;
            _configuredSeed = snapshot.DeterministicSeed;
            _metadata?.SetEncounterId(snapshot.EncounterId);
            if (_handle != null)
            {
                _handle.EncounterId = snapshot.EncounterId;
            }
            if (raiseEvent && _spawnEventPublished && _handle != null &&
                (previous is null || previous.Revision != snapshot.Revision))
            {
                BossEvents.RaiseEncounterStateChanged(_handle, snapshot, isAuthoritative: true);
            }
            if (_spawnEventPublished)
            {
                RaiseHookEvents(previous?.HookState, snapshot.HookState, authoritative: true);
            }
            BossRuntimeContext.Current?.ApplyAbilityPresentation(
                this, previous, snapshot, authoritative: true);
        }

        /// <summary>
        /// Client-side application of a replicated snapshot. A snapshot for another boss id or
        /// another network object throws before any state changes.
        /// </summary>
        internal void ApplyReplicatedSnapshot(EncounterStateSnapshot snapshot,
            bool applyPresentationAndEvents = true)
        {
            if (snapshot is null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (!string.Equals(snapshot.BossId, BossId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Encounter snapshot belongs to another boss definition.");
            }
            if (snapshot.NetworkObjectId.HasValue && _networkObject != null &&
                snapshot.NetworkObjectId.Value != _networkObject.ObjectId)
            {
                throw new InvalidOperationException("Encounter snapshot belongs to another FishNet object.");
            }

            var previous = _encounterState;
            _encounterState = snapshot;
            BossRuntimeContext.Current?.ApplyRestoredClientState(this, snapshot.EncounterId);
            _configuredEncounter = snapshot.EncounterId;
            _configuredSeed = snapshot.DeterministicSeed;
            _metadata?.SetEncounterId(snapshot.EncounterId);
            if (_handle != null)
            {
                _handle.EncounterId = snapshot.EncounterId;
            }

            // The previous counts let only newly listed phase entries and exits be replayed.
            var previousPhaseCount = previous?.EnteredPhaseIds.Count ?? 0;
            var previousExitedPhaseCount = previous?.ExitedPhaseIds.Count ?? 0;
            // Transient phase effects play only when exactly one revision arrived, e.g. 7 then 8;
            // a jump from 7 to 9 replays phases without them.
            var singleRevisionAdvance = previous is not null &&
                snapshot.Revision == previous.Revision + 1L;
            if (applyPresentationAndEvents)
            {
                // Encounter resources are cleaned up only on the transition into Cleanup, not on
                // every Cleanup snapshot.
                if (snapshot.Lifecycle == EncounterLifecycleState.Cleanup &&
                    (previous is null || previous.Lifecycle != EncounterLifecycleState.Cleanup))
                {
                    BossRuntimeContext.Current?.CleanupEncounterResources(snapshot.EncounterId);
                }
                ApplyReplicatedPhases(snapshot, previousPhaseCount, previousExitedPhaseCount, allowTransient: singleRevisionAdvance);
                // Resources of the phase that was active before are cleaned up once the active
                // phase changes.
                if (previous?.ActivePhaseId != null && previous.ActivePhaseId != snapshot.ActivePhaseId)
                {
                    BossRuntimeContext.Current?.CleanupPhaseResources(snapshot.EncounterId, previous.ActivePhaseId);
                }
                BossRuntimeContext.Current?.ApplyAbilityPresentation(
                    this, previous, snapshot, authoritative: false);
                BossRuntimeContext.Current?.ApplyRestoredClientState(this, snapshot.EncounterId);
                RaiseHookEvents(previous?.HookState, snapshot.HookState, authoritative: false);
                if (_handle != null)
                {
                    BossEvents.RaiseEncounterStateChanged(_handle, snapshot, isAuthoritative: false);
                }
                RaiseReplicatedDefeat(snapshot);
            }
        }

        /// <summary>
        /// Replays the whole current snapshot from empty, with no transient effects, for a client
        /// that has just received its first state.
        /// </summary>
        internal void ReplayInitialReplicatedPresentation()
        {
            var snapshot = _encounterState;
            if (snapshot is null)
            {
                return;
            }
            ApplyReplicatedPhases(snapshot, 0, 0, allowTransient: false);
            BossRuntimeContext.Current?.ApplyAbilityPresentation(
                this, null, snapshot, authoritative: false);
            BossRuntimeContext.Current?.ApplyRestoredClientState(this, snapshot.EncounterId);
            RaiseHookEvents(null, snapshot.HookState, authoritative: false);
            if (_handle != null)
            {
                BossEvents.RaiseEncounterStateChanged(_handle, snapshot, isAuthoritative: false);
            }
            RaiseReplicatedDefeat(snapshot);
        }

        /// <summary>
        /// Steps whose phase id is not in the definition are skipped.
        /// </summary>
        private void ApplyReplicatedPhases(
            EncounterStateSnapshot snapshot,
            int previousPhaseCount,
            int previousExitedPhaseCount,
            bool allowTransient)
        {
            foreach (var step in PlanReplicatedPhasePresentation(
                snapshot.EnteredPhaseIds, snapshot.ExitedPhaseIds,
                previousPhaseCount, previousExitedPhaseCount))
            {
                var phase = FindPhase(step.PhaseId);
                if (phase == null)
                {
                    continue;
                }
                if (step.Kind == ReplicatedPhasePresentationKind.Enter)
                {
                    BossRuntimeContext.Current?.ExecuteReplicatedPhase(this, phase, allowTransient);
                }
                else
                {
                    BossRuntimeContext.Current?.ExecuteReplicatedPhaseExit(this, phase, allowTransient);
                }
            }
        }

        /// <summary>
        /// Interleaves new enter and exit steps by list index. Example: entered [A,B,C], exited
        /// [A,B], previous counts 1 and 0 give Exit A, Enter B, Exit B, Enter C. Exit entries at
        /// indexes past the entered list's length are not visited.
        /// </summary>
        internal static IReadOnlyList<ReplicatedPhasePresentationStep>
            PlanReplicatedPhasePresentation(
                IReadOnlyList<string> enteredPhaseIds,
                IReadOnlyList<string> exitedPhaseIds,
                int previousPhaseCount,
                int previousExitedPhaseCount)
        {
            if (enteredPhaseIds == null)
            {
                throw new ArgumentNullException(nameof(enteredPhaseIds));
            }
            if (exitedPhaseIds == null)
            {
                throw new ArgumentNullException(nameof(exitedPhaseIds));
            }
            // The unsigned cast also rejects negative counts in a single comparison.
            if ((uint)previousPhaseCount > (uint)enteredPhaseIds.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(previousPhaseCount));
            }
            if ((uint)previousExitedPhaseCount > (uint)exitedPhaseIds.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(previousExitedPhaseCount));
            }

            var steps = new List<ReplicatedPhasePresentationStep>(
                enteredPhaseIds.Count - previousPhaseCount +
                exitedPhaseIds.Count - previousExitedPhaseCount);
            for (var index = 0; index < enteredPhaseIds.Count; index++)
            {
                if (index >= previousPhaseCount)
                {
                    steps.Add(new ReplicatedPhasePresentationStep(
                        ReplicatedPhasePresentationKind.Enter, enteredPhaseIds[index]));
                }
                if (index >= previousExitedPhaseCount && index < exitedPhaseIds.Count)
                {
                    steps.Add(new ReplicatedPhasePresentationStep(
                        ReplicatedPhasePresentationKind.Exit, exitedPhaseIds[index]));
                }
            }
            return steps;
        }

        /// <summary>
        /// Linear ordinal search over the definition's phases; null when the id is unknown.
        /// </summary>
        private BossPhaseDefinition? FindPhase(string phaseId)
        {
            for (var index = 0; index < Definition!.Phases.Count; index++)
            {
                var phase = Definition.Phases[index];
                if (string.Equals(phase.Id, phaseId, StringComparison.Ordinal))
                {
                    return phase;
                }
            }
            return null;
        }
        internal void PublishCurrentHookState(bool authoritative)
        {
            RaiseHookEvents(null, _encounterState?.HookState, authoritative);
        }

        /// <summary>
        /// Skips the event when there is no handle, no current state, or nothing changed. The
        /// stagger event is raised only on the replicated path and only on entry into Staggered.
        /// </summary>
        private void RaiseHookEvents(
            BossHookStateSnapshot? previous,
            BossHookStateSnapshot? current,
            bool authoritative)
        {
            if (_handle == null || current == null || SameHookSnapshot(previous, current))
            {
                return;
            }

            BossEvents.RaiseHookStateChanged(_handle, current, authoritative);
            if (!authoritative &&
                current.State == BossHookLifecycleState.Staggered &&
                previous?.State != BossHookLifecycleState.Staggered)
            {
                BossEvents.RaiseBossStaggered(_handle, current, authoritative);
            }
        }

        private static bool SameHookSnapshot(
            BossHookStateSnapshot? left,
            BossHookStateSnapshot? right)
        {
            // Same reference, including both null, counts as unchanged; float fields use Equals,
            // so two NaN values also compare equal.
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left != null && right != null &&
                   left.State == right.State &&
                   left.NormalizedTension.Equals(right.NormalizedTension) &&
                   left.StaggerProgress.Equals(right.StaggerProgress) &&
                   left.ActiveHookCount == right.ActiveHookCount &&
                   left.StateEnteredServerTime.Equals(right.StateEnteredServerTime) &&
                   left.StateEndsServerTime == right.StateEndsServerTime &&
                   Equals(left.PrimaryHookOwner, right.PrimaryHookOwner);
        }

        private void RaiseReplicatedDefeat(EncounterStateSnapshot snapshot)
        {
            // Shares _defeatGate with server defeat handling, so the defeated event is raised at
            // most once per controller.
            if (snapshot.Lifecycle == EncounterLifecycleState.Defeated &&
                _defeatGate.TryEnter() && _handle != null)
            {
                BossEvents.RaiseDefeated(_handle);
            }
        }

        internal bool IsRestoredEncounter { get; private set; }
        internal double? RestoredNativeDuration { get; private set; }

        internal IReadOnlyList<string> CaptureCompletedPhaseAbilities()
        {
            // Sorted ordinally so checkpoints written from the same set compare equal.
            return _completedPhaseAbilities.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        }

        internal double? CaptureNativeTimeRemaining(double serverTime)
        {
            // Bosses without a native type have no native timer to persist.
            if (_creature == null || _creature.BossType == global::BossType.None)
            {
                return null;
            }
            // Example: 300 seconds of boss time, configured at server time 100 and captured at
            // 150, leaves 250; elapsed and result are both clamped at zero.
            return Math.Max(0d, _creature.BossTimeInSeconds -
                Math.Max(0d, serverTime - _nativePersistenceStartTime));
        }

        internal void MarkRestoredEncounter(double? duration)
        {
            IsRestoredEncounter = true;
            RestoredNativeDuration = duration;
        }

        /// <summary>
        /// Valid only after initialization and before the spawn event. Marking authoritative
        /// gameplay as started keeps BeginAuthoritativeGameplay from replaying the initial health
        /// sample over the restored phases.
        /// </summary>
        internal void RestoreControllerState(BossLivingCheckpoint checkpoint)
        {
            if (!_initialized || _phases is null || _spawnEventPublished)
            {
                throw new InvalidOperationException(
                    "Encounter state must be restored after initialization and before publication.");
            }
            _phases.RestoreEntered(checkpoint.Encounter.Snapshot.EnteredPhaseIds);
            _completedPhaseAbilities.Clear();
            foreach (var ability in checkpoint.CompletedPhaseAbilities)
            {
                _completedPhaseAbilities.Add(ability);
            }
            _lastHealth = checkpoint.CurrentHealth;
            _authoritativeGameplayStarted = true;
        }

        /// <summary>
        /// Replays all entered and exited phases of the current state without transient effects;
        /// does nothing without a snapshot.
        /// </summary>
        internal void ApplyRestoredPhasePresentation()
        {
            if (_encounterState is not null)
            {
                ApplyReplicatedPhases(_encounterState, 0, 0, allowTransient: false);
            }
        }
    }
}
