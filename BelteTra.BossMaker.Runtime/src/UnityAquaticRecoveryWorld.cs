/*
 * Answers the recovery logic's world questions for one boss body: whether it may be moved, the
 * water height at a point, how far its top sits above its Rigidbody, and whether its combined
 * collider box can travel a straight segment. TryCreate snapshots the solid colliders and obstacle
 * mask once, and later queries rebuild the hull from that snapshot. IsSegmentClear checks the end
 * box, then the start box, then either a forward sweep or a reverse sweep proving the body leaves
 * an existing contact. Non-finite or oversized values, possibly truncated query results and
 * exceptions all return false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Game-adapter capability boundary for recovering a boss that came to rest while above water.
    /// The bounded clearance test deliberately treats uncertainty as an obstruction so recovery can fail safely.
    /// </summary>
    internal sealed class UnityAquaticRecoveryWorld : IAquaticRecoveryWorld
    {
        private const int QueryCapacity = 32;
        private const int MaximumBodyColliders = 64;
        private const float HullPadding = 0.025f;
        private const float MaximumDepartureContact = 0.075f;
        private const float MaximumHullExtent = 128f;
        private const float MaximumWorldCoordinate = 1000000f;
        private const float PositionEpsilon = 0.0001f;

        private readonly Rigidbody _body;
        private readonly Transform _root;
        /// <summary>
        /// Solid colliders captured at creation; the hull is rebuilt from exactly this set on every
        /// read.
        /// </summary>
        private readonly Collider[] _bodyColliders;
        private readonly int _obstacleLayers;
        /// <summary>
        /// Reusable query buffers shared by all queries on this instance; _overlaps must still hold
        /// the start-box results when the departure check reads it.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[QueryCapacity];
        private readonly RaycastHit[] _hits = new RaycastHit[QueryCapacity];

        private UnityAquaticRecoveryWorld(
            Rigidbody body,
            Transform root,
            Collider[] colliders,
            int obstacleLayers)
        {
            _body = body;
            _root = root;
            _bodyColliders = colliders;
            _obstacleLayers = obstacleLayers;
        }

        internal static bool TryCreate(
            Rigidbody body,
            Transform root,
            out UnityAquaticRecoveryWorld world,
            out string error)
        {
            world = null;
            error = string.Empty;
            try
            {
                // The body must sit on the root or one of its descendants, so the root-based
                // filter in IsBlocking excludes the body's own colliders.
                if (body == null || root == null
                    || (body.transform != root && !body.transform.IsChildOf(root)))
                {
                    error = "Aquatic recovery requires a Rigidbody belonging to the boss root.";
                    return false;
                }
                // Includes inactive children, which the filter below drops, keeping only enabled,
                // solid, active colliders driven by this Rigidbody.
                Collider[] candidates = root.GetComponentsInChildren<Collider>(true);
                var colliders = new List<Collider>();
                foreach (Collider collider in candidates)
                {
                    if (collider == null || !collider.enabled || collider.isTrigger
                        || !collider.gameObject.activeInHierarchy
                        || collider.attachedRigidbody != body) continue;
                    colliders.Add(collider);
                    // Creation fails as soon as a 65th qualifying collider is found.
                    if (colliders.Count > MaximumBodyColliders)
                    {
                        error = $"Aquatic recovery body exceeds the bounded collider budget.";
                        return false;
                    }
                }
                if (colliders.Count == 0)
                {
                    error = "Aquatic recovery found no active, solid collider attached to the boss Rigidbody.";
                    return false;
                }
                // Obstacles are the level and boat layers combined; a zero mask would make every
                // query empty.
                int layers = GameInfo.LevelLayer | GameInfo.BoatLayer;
                if (layers == 0)
                {
                    error = "Aquatic recovery could not resolve the game's level and boat collision layers.";
                    return false;
                }
                var candidateWorld = new UnityAquaticRecoveryWorld(
                    body, root, colliders.ToArray(), layers);
                // The hull is read once here, so a world is handed out only when its body already
                // yields a valid box.
                if (!candidateWorld.TryReadHull(out _))
                {
                    error = "Aquatic recovery could not verify a finite, non-degenerate body hull.";
                    return false;
                }
                world = candidateWorld;
                return true;
            }
            catch (Exception exception)
            {
                error = $"Aquatic recovery body inspection failed: {exception.GetType().Name}: {exception.Message}";
                return false;
            }
        }

        internal static bool CanUseBody(Creature creature, Rigidbody body)
        {
            try
            {
                // Adds a liveness check to the motion rule; any exception from the game objects
                // counts as unusable.
                return creature != null
                    && !creature.IsDead
                    && CanReleaseBodyMotion(creature, body);
            }
            catch { return false; }
        }

        /// <summary>
        /// A body may be moved only while it is the creature's own non-kinematic, unheld Rigidbody that is simulated
        /// locally and is neither on a boat nor floating.
        /// </summary>
        internal static bool CanReleaseBodyMotion(Creature creature, Rigidbody body)
        {
            try
            {
                if (creature == null || body == null || body.isKinematic || creature.Rig != body
                    || creature.HasPlayerHolder || creature.BirdHolder != null) return false;
                RigidbodySync sync = creature.RigidbodySync;
                return sync != null && sync.IsSimulatedLocal && !sync.OnBoat && !sync.IsFloating;
            }
            catch { return false; }
        }

        internal static bool TryGetWaterHeight(Vector3 probe, out float waterHeight)
        {
            waterHeight = 0f;
            if (!IsFinitePosition(probe)) return false;
            try
            {
                // The global water height is checked first, so a non-finite value fails before the
                // per-point lookup, whose result must also lie within the world coordinate bound.
                if (!IsFinite(WaterManager.WaterHeight)) return false;
                float candidate = WaterManager.GetWaterHeight(probe);
                if (!IsFinite(candidate) || Math.Abs(candidate) > MaximumWorldCoordinate) return false;
                waterHeight = candidate;
                return true;
            }
            catch { return false; }
        }

        internal bool TryGetBodyTopOffset(out float topOffset)
        {
            topOffset = 0f;
            try
            {
                if (!TryReadHull(out Bounds hull)) return false;
                // Clamped at zero. Example: a body at y 10 with hull top at 12.5 gives 2.5.
                topOffset = Math.Max(0f, hull.max.y - _body.position.y);
                return IsFinite(topOffset);
            }
            catch { return false; }
        }

        public bool IsSegmentClear(Vector3 startBodyPosition, Vector3 endBodyPosition)
        {
            if (!IsFinitePosition(startBodyPosition) || !IsFinitePosition(endBodyPosition)) return false;
            try
            {
                if (_body == null || _body.isKinematic || !TryReadHull(out Bounds hull)) return false;
                // Offset from the Rigidbody to the hull centre, so each box is placed where the
                // hull would be at that body position.
                var centerOffset = hull.center - _body.position;
                Vector3 start = startBodyPosition + centerOffset;
                Vector3 end = endBodyPosition + centerOffset;
                if (!IsFinitePosition(start) || !IsFinitePosition(end)) return false;
                // Boxes grow by 0.025 on each axis, so near-touching surfaces count as contact.
                var paddedExtents = hull.extents + Vector3.one * HullPadding;
                // The destination must be free before anything else; a blocked end rejects the
                // segment.
                if (!TryOverlap(end, paddedExtents, out int overlapCount)) return false;
                if (HasBlockingOverlap(overlapCount)) return false;
                Vector3 direction = end - start;
                float distance = direction.magnitude;
                if (!IsFinite(distance)) return false;
                // A segment too short to sweep counts as clear once its end is free.
                if (distance <= PositionEpsilon) return true;
                direction /= distance;
                // The start box is queried last so _overlaps holds the start contacts that
                // IsVerifiedContactDeparture compares against.
                if (!TryOverlap(start, paddedExtents, out int startOverlapCount)) return false;
                // With no start contact a forward sweep decides; otherwise the start is embedded
                // and only a verified departure can pass.
                if (!HasBlockingOverlap(startOverlapCount))
                    return IsSweepClear(start, paddedExtents, direction, distance);

                return IsVerifiedContactDeparture(
                    startOverlapCount, end, paddedExtents, direction, distance);
            }
            catch { return false; }
        }

        private bool TryReadHull(out Bounds hull)
        {
            hull = default;
            if (_body == null || _root == null || !IsFinitePosition(_body.position)) return false;
            bool initialized = false;
            foreach (Collider collider in _bodyColliders)
            {
                // A captured collider that is gone, disabled, a trigger, inactive or attached to
                // another Rigidbody fails the read rather than being skipped.
                if (collider == null || !collider.enabled || collider.isTrigger
                    || !collider.gameObject.activeInHierarchy
                    || collider.attachedRigidbody != _body) return false;
                Bounds bounds = collider.bounds;
                if (!IsFinitePosition(bounds.center) || !IsFinite(bounds.extents)) return false;
                if (!initialized)
                {
                    hull = bounds;
                    initialized = true;
                }
                else hull.Encapsulate(bounds);
            }
            Vector3 extents = hull.extents;
            // Each half-extent must lie in (0.0001, 128], which rejects flat and oversized hulls.
            return initialized
                && IsFinitePosition(hull.center) && IsFinite(extents)
                && extents.x > PositionEpsilon && extents.y > PositionEpsilon && extents.z > PositionEpsilon
                && extents.x <= MaximumHullExtent && extents.y <= MaximumHullExtent && extents.z <= MaximumHullExtent;
        }

        private bool TryOverlap(Vector3 center, Vector3 extents, out int count)
        {
            count = Physics.OverlapBoxNonAlloc(
                center,
                extents,
                _overlaps,
                Quaternion.identity,
                _obstacleLayers,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped results, so it counts as incomplete.
            return IsCompleteQueryCount(count, _overlaps.Length);
        }

        private bool HasBlockingOverlap(int count)
        {
            for (int i = 0; i < count; i++)
                if (IsBlocking(_overlaps[i])) return true;
            return false;
        }

        private bool IsSweepClear(Vector3 origin, Vector3 extents, Vector3 direction, float distance)
        {
            int count = Physics.BoxCastNonAlloc(
                origin,
                extents,
                direction,
                _hits,
                Quaternion.identity,
                distance,
                _obstacleLayers,
                QueryTriggerInteraction.Ignore);
            if (!IsCompleteQueryCount(count, _hits.Length)) return false;
            // Any blocking hit along the path fails the sweep; the body's own colliders are
            // ignored by IsBlocking.
            for (int i = 0; i < count; i++)
                if (IsBlocking(_hits[i].collider)) return false;
            return true;
        }

        /// <summary>
        /// Accepts a start interpenetration only when a reverse sweep from the clear endpoint shows a short contact
        /// through which the body can continue away. The hit point is intentionally ignored; position and normal are
        /// enough for linear departure, while endpoint overlap and regular-sweep evidence remain mandatory.
        /// </summary>
        private bool IsVerifiedContactDeparture(
            int startOverlapCount,
            Vector3 clearEnd,
            Vector3 extents,
            Vector3 departureDirection,
            float distance)
        {
            // Casts from the free end back toward the start, so embedded contacts show up as
            // surfaces reached near the end of the reverse path.
            int count = Physics.BoxCastNonAlloc(
                clearEnd,
                extents,
                -departureDirection,
                _hits,
                Quaternion.identity,
                distance,
                _obstacleLayers,
                QueryTriggerInteraction.Ignore);
            // The start was blocked, so a reverse cast that finds nothing contradicts it and
            // fails.
            if (count == 0 || !IsCompleteQueryCount(count, _hits.Length)) return false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                if (!IsBlocking(hit.collider)) continue;
                // Every blocking reverse hit must be a valid shallow contact, not only the ones
                // that overlapped at the start.
                if (!IsDepartureContactValid(
                    distance, hit.distance, hit.normal, departureDirection)) return false;
            }
            // Each blocking start overlap must also appear among the reverse hits; an overlap the
            // reverse cast never reached has no departure evidence.
            for (int i = 0; i < startOverlapCount; i++)
            {
                Collider collider = _overlaps[i];
                if (!IsBlocking(collider)) continue;
                bool exitVerified = false;
                for (int hitIndex = 0; hitIndex < count; hitIndex++)
                    if (_hits[hitIndex].collider == collider)
                    {
                        exitVerified = true;
                        break;
                    }
                if (!exitVerified) return false;
            }
            return true;
        }

        internal static bool IsDepartureContactValid(
            float segmentDistance,
            float reverseHitDistance,
            Vector3 reverseHitNormal,
            Vector3 departureDirection)
        {
            if (!IsFinite(segmentDistance) || segmentDistance <= PositionEpsilon
                || !IsFinite(reverseHitDistance) || reverseHitDistance < 0f
                || !IsFinite(reverseHitNormal) || !IsFinite(departureDirection)) return false;
            float normalLength = reverseHitNormal.magnitude;
            float directionLength = departureDirection.magnitude;
            if (!IsFinite(normalLength) || !IsFinite(directionLength)
                || normalLength <= PositionEpsilon || directionLength <= PositionEpsilon) return false;
            Vector3 normal = reverseHitNormal / normalLength;
            Vector3 direction = departureDirection / directionLength;
            // The hit must lie within the last 0.075 of the reverse path, and the normal must
            // point along the departure. Example: a segment of 1.0 accepts hit distances from
            // 0.925 to 1.0001, while 0.9 means the contact is too deep.
            return reverseHitDistance <= segmentDistance + PositionEpsilon
                && reverseHitDistance + MaximumDepartureContact >= segmentDistance
                && Vector3.Dot(normal, direction) > 0.1f;
        }

        /// <summary>
        /// A count equal to the capacity may be truncated. Example: capacity 32 accepts counts 0 to
        /// 31.
        /// </summary>
        internal static bool IsCompleteQueryCount(int count, int capacity)
            => capacity > 0 && count >= 0 && count < capacity;

        private bool IsBlocking(Collider collider)
        {
            if (collider == null || !collider.enabled || collider.isTrigger) return false;
            Transform transform = collider.transform;
            // Colliders on the root or its descendants belong to the boss and never block; a
            // collider without a transform is treated as blocking.
            return transform == null || (transform != _root && !transform.IsChildOf(_root));
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        /// <summary>
        /// Positions must be finite and within one million units on every axis.
        /// </summary>
        private static bool IsFinitePosition(Vector3 value)
            => IsFinite(value)
            && Math.Abs(value.x) <= MaximumWorldCoordinate
            && Math.Abs(value.y) <= MaximumWorldCoordinate
            && Math.Abs(value.z) <= MaximumWorldCoordinate;
    }
}
