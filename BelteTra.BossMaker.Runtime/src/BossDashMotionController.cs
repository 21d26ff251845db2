/*
 * Drives a boss dash on a physics body by tracking how much horizontal speed along the dash
 * direction belongs to the dash, then taking that speed back off in stages. Begin applies the
 * plan's initial velocity and, for bounded plans, starts a lease. Each FixedUpdate checks that the
 * lease is still valid, then runs a coast phase, a timed brake toward a fraction of the owned
 * speed, and a settling phase. The lease ends once the travel distance is reached or the owned
 * speed is negligible. Cancel and OnDisable strip whatever owned speed is left, and
 * WithoutOwnedHorizontalVelocity lets other code read the body's velocity without the dash's
 * share.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossDashMotionController : MonoBehaviour
{
    /// <summary>
    /// Once braking has finished, owned speed at or below this ends the lease, so tiny leftovers do
    /// not keep it alive.
    /// </summary>
    private const float MinimumMeaningfulOwnedSpeed = 0.05f;

    private BossRuntimeController? _controller;
    private Rigidbody? _body;
    private Vector3 _startPosition;
    private Vector3 _direction;
    private float _travelDistance;
    private float _coastTravelDistance;
    private float _coastEndTime;
    private float _brakeStartTime;
    private float _brakeEndTime;
    private float _brakeDurationSeconds;
    private float _brakeStartOwnedSpeed;
    /// <summary>
    /// Planar speed along _direction still counted as the dash's own; removals request at most this
    /// amount, so velocity from other sources is not targeted.
    /// </summary>
    private float _remainingOwnedSpeed;
    private float _exitVelocityFraction;
    /// <summary>
    /// Captured at Begin and checked against the encounter's live sequences each tick, so a
    /// different ability ends this lease.
    /// </summary>
    private long _abilitySequence;
    private bool _braking;
    private bool _brakeFinished;

    internal bool IsActive { get; private set; }

    internal void Begin(
        BossRuntimeController controller,
        Rigidbody body,
        BossDashMotionPlan plan,
        long abilitySequence)
    {
        // A running lease is cancelled first, which strips the previous dash's owned speed before
        // the new initial velocity is set.
        if (IsActive)
        {
            Cancel(true);
        }

        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _body = body ?? throw new ArgumentNullException(nameof(body));
        _body.linearVelocity = plan.InitialVelocity;
        // Unbounded plans only set the launch velocity and keep no lease, so FixedUpdate does
        // nothing for them.
        if (!plan.Bounded)
        {
            IsActive = false;
            return;
        }

        _startPosition = body.position;
        _direction = plan.PlanarDirection;
        _travelDistance = plan.MaximumTravelDistance;
        _coastTravelDistance = plan.CoastTravelDistance;
        _coastEndTime = Time.unscaledTime + plan.CoastDurationSeconds;
        _brakeStartTime = 0f;
        _brakeEndTime = 0f;
        _brakeDurationSeconds = plan.BrakeDurationSeconds;
        _brakeStartOwnedSpeed = plan.OwnedPlanarSpeed;
        _remainingOwnedSpeed = plan.OwnedPlanarSpeed;
        _exitVelocityFraction = plan.ExitVelocityFraction;
        _abilitySequence = abilitySequence;
        _braking = false;
        _brakeFinished = false;
        IsActive = true;
    }

    /// <summary>
    /// Returns currentVelocity minus the remaining owned speed along the dash direction, but only
    /// for this lease's own body while it is active; any other body, or an idle controller, gets
    /// the velocity back unchanged.
    /// </summary>
    internal Vector3 WithoutOwnedHorizontalVelocity(Rigidbody body, Vector3 currentVelocity)
    {
        if (!IsActive
            || _body == null
            || !ReferenceEquals(_body, body))
        {
            return currentVelocity;
        }

        return BossDashMotionPlanner.RemoveOwnedPlanarVelocity(
            currentVelocity,
            _direction,
            _remainingOwnedSpeed,
            out _);
    }

    internal void Cancel(bool removeOwnedHorizontalVelocity)
    {
        if (IsActive && removeOwnedHorizontalVelocity)
        {
            RemoveOwnedHorizontalVelocity();
        }

        IsActive = false;
        _braking = false;
        _brakeFinished = false;
        _remainingOwnedSpeed = 0f;
    }

    private void FixedUpdate()
    {
        if (!IsActive)
        {
            return;
        }

        var encounter = _controller?.EncounterState;
        var ability = encounter?.ActiveAbility;
        // Any failed check, such as the server stopping, the boss dying or despawning, the body
        // turning kinematic, or the encounter or ability changing, cancels the lease and removes
        // the owned speed.
        if (!BossDashMotionLease.CanContinue(
            FishNet.InstanceFinder.IsServerStarted,
            _controller != null && _controller.IsAlive,
            _controller != null && _controller.IsSpawned,
            encounter?.Lifecycle,
            encounter?.Sequence,
            ability?.Sequence,
            ability?.State,
            _abilitySequence,
            _body != null && !_body.isKinematic))
        {
            Cancel(true);
            return;
        }

        var body = _body!;
        var now = Time.unscaledTime;
        var distance = BossDashMotionPlanner.ProjectedTravelDistance(
            _startPosition,
            body.position,
            _direction);
        // Reaching the maximum projected distance ends the dash at once, in any phase, removing
        // all remaining owned speed.
        if (distance >= _travelDistance)
        {
            RemoveOwnedHorizontalVelocity();
            CompleteLease();
            return;
        }

        if (!_braking)
        {
            // After braking, owned speed is only reconciled down to the forward speed the body
            // still has, so outside forces can use it up until it reaches the threshold.
            if (_brakeFinished)
            {
                ReconcileRemainingOwnedSpeed(body);
                if (_remainingOwnedSpeed <= MinimumMeaningfulOwnedSpeed)
                {
                    CompleteLease();
                }

                return;
            }

            // Coasting ends when either the time limit or the distance limit is reached, whichever
            // comes first.
            if (now < _coastEndTime && distance < _coastTravelDistance)
            {
                return;
            }

            BeginBraking(now);
        }

        if (_body == null)
        {
            return;
        }

        var brakeDuration = _brakeEndTime - _brakeStartTime;
        // A near-zero brake duration jumps straight to full progress. For example, with a start
        // speed of 10, an exit fraction of 0.3 and a 0.5 s brake, at 0.25 s progress is 0.5 and
        // the desired speed is 6.5, so with 10 remaining, 3.5 is removed.
        var progress = brakeDuration <= 0.0001f
            ? 1f
            : Mathf.Clamp01((now - _brakeStartTime) / brakeDuration);
        var targetOwnedSpeed = _brakeStartOwnedSpeed * _exitVelocityFraction;
        var desiredOwnedSpeed = Mathf.Lerp(
            _brakeStartOwnedSpeed,
            targetOwnedSpeed,
            progress);
        var removal = Mathf.Max(0f, _remainingOwnedSpeed - desiredOwnedSpeed);
        if (removal > 0f)
        {
            _body.linearVelocity = BossDashMotionPlanner.RemoveOwnedPlanarVelocity(
                _body.linearVelocity,
                _direction,
                removal,
                out var removedOwnedSpeed);
            // Subtracts the amount the planner reports it removed, not the amount requested, and
            // never goes below zero.
            _remainingOwnedSpeed = Mathf.Max(
                0f,
                _remainingOwnedSpeed - removedOwnedSpeed);
        }

        if (progress < 1f)
        {
            return;
        }

        // At full progress the controller moves to the settling phase, and the exit fraction of
        // the owned speed stays on the body.
        _braking = false;
        _brakeFinished = true;
        ReconcileRemainingOwnedSpeed(_body);
        if (_remainingOwnedSpeed <= MinimumMeaningfulOwnedSpeed)
        {
            CompleteLease();
        }
    }

    private void BeginBraking(float now)
    {
        if (_body == null)
        {
            IsActive = false;
            return;
        }

        var velocity = _body.linearVelocity;
        // Forward speed is measured on the XZ plane, and backward motion counts as zero.
        var remainingForwardSpeed = Mathf.Max(
            0f,
            Vector3.Dot(new Vector3(velocity.x, 0f, velocity.z), _direction));
        // Owned speed can only shrink here: if the body was slowed while coasting, the brake curve
        // starts from the forward speed it actually still has.
        _remainingOwnedSpeed = Mathf.Min(
            _remainingOwnedSpeed,
            remainingForwardSpeed);
        _brakeStartOwnedSpeed = _remainingOwnedSpeed;
        _brakeStartTime = now;
        _brakeEndTime = now + Mathf.Max(0f, _brakeDurationSeconds);
        _braking = true;
    }

    private void ReconcileRemainingOwnedSpeed(Rigidbody body)
    {
        _remainingOwnedSpeed = BossDashMotionPlanner
            .ClampOwnedPlanarSpeedToAvailableForward(
                body.linearVelocity,
                _direction,
                _remainingOwnedSpeed);
    }

    private void RemoveOwnedHorizontalVelocity()
    {
        if (_body == null || _body.isKinematic)
        {
            return;
        }

        _body.linearVelocity = BossDashMotionPlanner.RemoveOwnedPlanarVelocity(
            _body.linearVelocity,
            _direction,
            _remainingOwnedSpeed,
            out _);
    }

    /// <summary>
    /// Ends the lease without touching velocity, unlike Cancel(true).
    /// </summary>
    private void CompleteLease()
    {
        IsActive = false;
        _braking = false;
        _brakeFinished = false;
        _remainingOwnedSpeed = 0f;
    }

    private void OnDisable()
    {
        Cancel(true);
    }
}

internal static class BossDashMotionLease
{
    /// <summary>
    /// Lifted comparisons with null are false, so a missing encounter, lifecycle or sequence ends
    /// the lease; the encounter sequence must also equal expectedAbilitySequence.
    /// </summary>
    internal static bool CanContinue(
        bool serverStarted,
        bool bossAlive,
        bool bossSpawned,
        EncounterLifecycleState? lifecycle,
        long? encounterSequence,
        long? activeAbilitySequence,
        EncounterAbilityState? activeAbilityState,
        long expectedAbilitySequence,
        bool hasDynamicBody)
    {
        // With no active ability, the state must also be null. Otherwise the ability must match
        // the expected sequence and be telegraphing or recovering.
        return serverStarted
               && bossAlive
               && bossSpawned
               && hasDynamicBody
               && lifecycle == EncounterLifecycleState.Active
               && encounterSequence == expectedAbilitySequence
               && (activeAbilitySequence is null
                   ? activeAbilityState is null
                   : activeAbilitySequence == expectedAbilitySequence
                     && activeAbilityState is EncounterAbilityState.Telegraphing
                         or EncounterAbilityState.Recovering);
    }
}
