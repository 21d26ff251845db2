/*
 * Runs timed area-damage and force telegraphs on the server. Begin registers an active action with
 * its geometry, its eligible players and a clamped end time. Tick is called with the current
 * server time and runs each action's due pulses. Before each pulse, an action updates its geometry
 * through an updater or by following its locked target. Each pulse damages or pushes eligible
 * players inside the shape. Finished actions are removed and reported through their completion
 * callback, and each action publishes at most one outcome. CancelAll reports every action as
 * cancelled, while ClearForSessionStop drops them silently.
 */
using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    // Owns every AreaDamageAction and ForceAction telegraph and follows its
    // resolved geometry while it runs.
    internal sealed class ServerCombatActionRunner
    {
        /// <summary>
        /// Pulse spacing for force actions with a positive duration, giving ten pushes per second.
        /// </summary>
        private const double SustainedForceTickSeconds = 0.1;
        private readonly Action<string> _warning;
        /// <summary>
        /// Actions run in registration order of removal. Tick walks this list backwards so that
        /// removing an entry does not skip the next one.
        /// </summary>
        private readonly List<ActiveCombatAction> _active = new List<ActiveCombatAction>();

        internal ServerCombatActionRunner(Action<string> warning)
        {
            _warning = warning ?? throw new ArgumentNullException("warning");
        }
        internal int ActiveCount { get { return _active.Count; } }

        /// <summary>
        /// The callback is optional. Begin calls it immediately only when the server is not
        /// running; otherwise it fires later from Tick, CancelAll or a failure.
        /// </summary>
        internal void Begin(
            BossActionDefinition action,
            ResolvedAbilityGeometry geometry,
            EncounterEntityReference target,
            bool followTarget,
            IReadOnlyCollection<Player> eligiblePlayers,
            Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry> geometryUpdater,
            double resolveServerTime,
            double resolveEndServerTime,
            Action<BossActionRuntimeOutcome> completed = null)
        {
            if (!InstanceFinder.IsServerStarted) {
                if (completed != null) completed(BossActionRuntimeOutcome.Skipped(
                    BossActionResultCode.AuthorityRequired,
                    "Combat action requires active server authority.", 0, 0, 0));
                return;
            }
            AreaDamageAction damage = action as AreaDamageAction;
            if (damage != null) {
                // The end time is the earlier of the requested end and start plus duration, and
                // never earlier than the start. Start 10, requested end 12 and duration 3 give
                // min(12, 13) = 12. A duration of 0 or less gives an end equal to the start.
                _active.Add(new ActiveAreaDamage(damage, geometry, target, followTarget, eligiblePlayers,
                    geometryUpdater, resolveServerTime,
                    Math.Min(Math.Max(resolveServerTime, resolveEndServerTime),
                        Math.Max(resolveServerTime, resolveServerTime + damage.DurationSeconds)), completed));
                return;
            }
            // Action types other than these two return without being registered and without
            // calling completed.
            ForceAction force = action as ForceAction;
            if (force != null) {
                _active.Add(new ActiveForce(force, geometry, target, followTarget, eligiblePlayers,
                    geometryUpdater, resolveServerTime,
                    Math.Min(Math.Max(resolveServerTime, resolveEndServerTime),
                        Math.Max(resolveServerTime, resolveServerTime + force.DurationSeconds)), completed));
            }
        }

        internal void Tick(double serverTime)
        {
            // Once authority is lost, every pending action is reported as cancelled and dropped,
            // without running further pulses.
            if (!InstanceFinder.IsServerStarted) {
                foreach (ActiveCombatAction invalidated in _active)
                    invalidated.PublishCancelled("Combat action lost server authority before completion.");
                _active.Clear();
                return;
            }
            for (int index = _active.Count - 1; index >= 0; index--) {
                ActiveCombatAction action = _active[index];
                try {
                    action.Tick(serverTime, _warning);
                    if (action.IsComplete) {
                        _active.RemoveAt(index);
                        // An action stopped by its catch-up budget is reported as cancelled rather
                        // than completed, even though some pulses already applied.
                        if (action.CatchUpBudgetExceeded)
                            action.PublishCancelled("Combat action exceeded its bounded per-frame catch-up budget.");
                        else
                            action.PublishCompleted();
                    }
                } catch (Exception exception) {
                    // Only this action fails; the other registered combat
                    // actions remain usable.
                    _warning("Combat action was cancelled after an unexpected failure: " + exception.Message);
                    // If the completion callback threw after RemoveAt, the slot may already hold
                    // another action, so only the same instance is removed. PublishFailed is then
                    // a no-op because a result was already published.
                    if (index < _active.Count && ReferenceEquals(_active[index], action)) _active.RemoveAt(index);
                    action.PublishFailed(exception.Message);
                }
            }
        }
        internal void CancelAll()
        {
            foreach (ActiveCombatAction action in _active)
                action.PublishCancelled();
            _active.Clear();
        }
        /// <summary>
        /// Unlike CancelAll, no outcome is published, so pending completion callbacks never fire.
        /// </summary>
        internal void ClearForSessionStop()
        {
            _active.Clear();
        }

        /// <summary>
        /// Shared pulse scheduler. NextTick starts at the resolve time, so the first pulse lands at
        /// the start, and later pulses follow every Interval until EndTime.
        /// </summary>
        private abstract class ActiveCombatAction
        {
            /// <summary>
            /// Guards against publishing a second outcome when cancel, fail and complete paths
            /// overlap.
            /// </summary>
            private bool _resultPublished;
            protected ActiveCombatAction(ResolvedAbilityGeometry geometry, EncounterEntityReference target, bool followTarget,
                IReadOnlyCollection<Player> eligiblePlayers, Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry> geometryUpdater,
                double nextTick, double endTime, double interval, Action<BossActionRuntimeOutcome> completed)
            {
                Geometry = geometry;
                Target = target;
                FollowTarget = followTarget;
                EligiblePlayers = eligiblePlayers ?? throw new ArgumentNullException("eligiblePlayers");
                GeometryUpdater = geometryUpdater;
                NextTick = nextTick;
                EndTime = endTime;
                // A floor of one millisecond keeps the pulse loop advancing even for zero or
                // negative intervals.
                Interval = Math.Max(0.001, interval);
                Completed = completed;
            }
            protected ResolvedAbilityGeometry Geometry { get; private set; }
            private EncounterEntityReference Target { get; }
            private bool FollowTarget { get; }
            protected IReadOnlyCollection<Player> EligiblePlayers { get; }
            private Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry> GeometryUpdater { get; }
            protected double NextTick { get; private set; }
            protected double EndTime { get; }
            protected double Interval { get; }
            /// <summary>
            /// Distinct players affected at least once. This set supplies the affected count in
            /// every published outcome.
            /// </summary>
            private readonly HashSet<Player> _affected = new HashSet<Player>();

            internal bool IsComplete { get; private set; }
            internal bool CatchUpBudgetExceeded { get; private set; }
            private Action<BossActionRuntimeOutcome> Completed { get; }

            /// <summary>
            /// Runs every pulse that is due by serverTime and not after EndTime, with a 1e-6
            /// tolerance. Start 10, interval 0.5, end 12 and serverTime 11.2 run pulses at 10, 10.5
            /// and 11, leaving NextTick at 11.5.
            /// </summary>
            internal void Tick(double serverTime, Action<string> warning)
            {
                if (IsComplete) return;
                // Prevent frame hitches from skipping a sustained pulse while
                // keeping each frame's catch-up bounded and deterministic.
                int executed = 0;
                while (NextTick <= EndTime + 0.000001 && serverTime + 0.000001 >= NextTick) {
                    // An explicit updater takes precedence over target following. Following only
                    // moves the geometry while the locked player is still eligible, was eligible
                    // when the telegraph began, and has a readable position.
                    if (GeometryUpdater != null) {
                        Geometry = GeometryUpdater(Geometry);
                    } else if (FollowTarget && Target != null) {
                        Player target = GameAbilityTargetSource.ResolvePlayer(Target, true);
                        Vector3 targetPosition;
                        // No reacquisition during a telegraph; if the locked
                        // subject leaves or a replacement player joins, the
                        // bounded action remains where it locked.
                        if (GameAbilityTargetSource.IsEligible(target) && WasEligibleAtTelegraph(target)
                            && PlayerCombatAnchorAdapter.TryGetPosition(target, out targetPosition)) Geometry = Geometry.Retarget(targetPosition);
                    }
                    Apply(Geometry, warning); NextTick += Interval;
                    // After 256 pulses in one call, the action is cancelled if another pulse is
                    // still due. For example, a 0.001 second interval after a one second stall
                    // would need about 1000 pulses.
                    if (++executed >= 256 && NextTick <= EndTime + 0.000001 && serverTime + 0.000001 >= NextTick) {
                        warning("A sustained combat action exceeded its per-frame catch-up budget and was cancelled.");
                        CatchUpBudgetExceeded = true;
                        IsComplete = true;
                        return;
                    }
                }
                // Completion waits until the end time has passed and no pulse remains. An instant
                // action, whose end equals its start and whose interval is 1.0, runs exactly one
                // pulse and completes in that same call.
                if (serverTime >= EndTime && NextTick > EndTime) IsComplete = true;
            }

            protected abstract void Apply(ResolvedAbilityGeometry geometry, Action<string> warning);
            protected void MarkAffected(Player player) { _affected.Add(player); }
            internal void PublishCompleted()
            {
                if (_resultPublished) return;
                _resultPublished = true;
                int eligible = EligiblePlayers.Count;
                // When no player was ever affected, the outcome is a skip with NoEligibleTargets
                // rather than an applied result.
                BossActionRuntimeOutcome outcome = _affected.Count == 0
                    ? BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.NoEligibleTargets,
                        "Combat action completed without an eligible target in its geometry.",
                        eligible, 0, 0)
                    : BossActionRuntimeOutcome.Applied(
                        "Combat action completed.", eligible, _affected.Count, 0);
                if (Completed != null) Completed(outcome);
            }
            internal void PublishCancelled(string message = "Combat action was cancelled before completion.")
            {
                if (_resultPublished) return;
                _resultPublished = true;
                if (Completed != null) Completed(BossActionRuntimeOutcome.Skipped(
                    BossActionResultCode.Cancelled, message, EligiblePlayers.Count, _affected.Count, 0));
            }
            internal void PublishFailed(string message)
            {
                if (_resultPublished) return;
                _resultPublished = true;
                if (Completed != null) Completed(BossActionRuntimeOutcome.Failed(
                    BossActionResultCode.ExecutionFailed,
                    "Combat action failed safely: " + message, EligiblePlayers.Count, _affected.Count, 0));
            }
            /// <summary>
            /// Matches by reference against the set captured at Begin, so a different Player
            /// instance for the same person does not qualify.
            /// </summary>
            private bool WasEligibleAtTelegraph(Player target)
            {
                foreach (Player candidate in EligiblePlayers)
                    if (ReferenceEquals(candidate, target)) return true;
                return false;
            }
        }

        private sealed class ActiveAreaDamage : ActiveCombatAction
        {
            private readonly AreaDamageAction _definition;
            /// <summary>
            /// Hits per player across all pulses, capped by MaxHitsPerTarget. A cap of 0 or less
            /// means no damage is dealt.
            /// </summary>
            private readonly Dictionary<Player, int> _hits = new Dictionary<Player, int>();

            internal ActiveAreaDamage(AreaDamageAction definition, ResolvedAbilityGeometry geometry,
                EncounterEntityReference target, bool followTarget, IReadOnlyCollection<Player> eligiblePlayers,
                Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry> geometryUpdater,
                double start, double end, Action<BossActionRuntimeOutcome> completed)
                : base(geometry, target, followTarget, eligiblePlayers, geometryUpdater, start, end,
                    definition.DurationSeconds <= 0F ? 1.0 : Math.Max(0.001, definition.TickIntervalSeconds), completed)
            {
                _definition = definition;
            }

            protected override void Apply(ResolvedAbilityGeometry geometry, Action<string> warning)
            {
                foreach (Player player in EligiblePlayers) {
                    Vector3 position;
                    if (!GameAbilityTargetSource.IsEligible(player)
                        || !PlayerCombatAnchorAdapter.TryGetPosition(player, out position)
                        || !geometry.Contains(position, _definition.VerticalTolerance)) continue;
                    int currentHits;
                    _hits.TryGetValue(player, out currentHits);
                    if (currentHits >= _definition.MaxHitsPerTarget) continue;
                    try {
                        // Attribute the damage to the boss's resolved public
                        // origin and deliberately provide no knockback impulse.
                        player.Vitals.TakeDamage(_definition.Damage, geometry.Origin, Vector3.zero, false);
                        // The count and affected set change only after TakeDamage returns. A
                        // throwing player gets a warning and is not counted, while the other
                        // players still take damage.
                        _hits[player] = currentHits + 1;
                        MarkAffected(player);
                    } catch (Exception exception) {
                        warning("AreaDamage failed for one player: " + exception.Message);
                    }
                }
            }
        }

        private sealed class ActiveForce : ActiveCombatAction
        {
            private readonly ForceAction _definition;
            /// <summary>
            /// Players already pushed by an instant force, so each is pushed at most once per
            /// action.
            /// </summary>
            private readonly HashSet<Player> _instantHits = new HashSet<Player>();

            internal ActiveForce(ForceAction definition, ResolvedAbilityGeometry geometry,
                EncounterEntityReference target, bool followTarget, IReadOnlyCollection<Player> eligiblePlayers,
                Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry> geometryUpdater,
                double start, double end, Action<BossActionRuntimeOutcome> completed)
                : base(geometry, target, followTarget, eligiblePlayers, geometryUpdater, start, end,
                    definition.DurationSeconds <= 0F ? 1.0 : SustainedForceTickSeconds, completed)
            {
                _definition = definition;
            }

            protected override void Apply(ResolvedAbilityGeometry geometry, Action<string> warning)
            {
                foreach (Player player in EligiblePlayers) {
                    Vector3 position;
                    if (!GameAbilityTargetSource.IsEligible(player)
                        || !PlayerCombatAnchorAdapter.TryGetPosition(player, out position)
                        || !geometry.Contains(position, _definition.VerticalTolerance)) continue;
                    if (_definition.DurationSeconds <= 0F && !_instantHits.Add(player)) continue;
                    try {
                        Vector3 direction = DirectionFor(_definition.Mode, geometry, position);
                        if (direction.sqrMagnitude <= 0.000001F) direction = Vector3.up;
                        // Vertical scaling is applied before normalizing. A direction of
                        // (0.6,0.8,0) with multiplier 0 becomes (0.6,0,0) and then (1,0,0).
                        // Straight up with multiplier 0 becomes zero, and that player is skipped.
                        direction.y *= _definition.VerticalMultiplier;
                        if (direction.sqrMagnitude <= 0.000001F) continue;
                        Vector3 impulse = direction.normalized * _definition.Magnitude;
                        // Cap the final velocity change magnitude.
                        if (impulse.sqrMagnitude > _definition.MaximumVelocityChange * _definition.MaximumVelocityChange) {
                            impulse = impulse.normalized * _definition.MaximumVelocityChange;
                        }
                        PlayerMovement movement = player.Movement;
                        FishNet.Connection.NetworkConnection owner = player.Owner;
                        // Players without initialized server movement or an active, valid,
                        // non-disconnecting connection are skipped and not marked affected.
                        if (movement == null || !movement.IsServerInitialized || owner == null || !owner.IsValid
                            || !owner.IsActive || owner.Disconnecting) continue;
                        // The impulse is sent to the player's owning connection, which applies the
                        // knockback.
                        movement.RPCKnockback(owner, impulse);
                        MarkAffected(player);
                    } catch (Exception exception) {
                        warning("Force action failed for one player: " + exception.Message);
                    }
                }
            }

            private static Vector3 DirectionFor(BossForceMode mode, ResolvedAbilityGeometry geometry, Vector3 playerPosition)
            {
                // Push keeps the vertical offset, while Directional is always horizontal.
                Vector3 outward = playerPosition - geometry.Origin;
                // A player standing on the origin gets the geometry's facing as the outward
                // direction.
                if (outward.sqrMagnitude <= 0.000001F) outward = geometry.Direction;
                switch (mode) {
                    case BossForceMode.Push: return outward.normalized;
                    case BossForceMode.Pull: return -outward.normalized;
                    case BossForceMode.Directional: return geometry.Direction;
                    default: throw new ArgumentOutOfRangeException("mode");
                }
            }
        }
    }
}
