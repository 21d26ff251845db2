/*
 * Turns a boss ability's shape into world space: an origin, a horizontal unit direction, the
 * target point it was aimed at, and two size values whose meaning depends on the shape kind.
 * Create builds one from a geometry definition plus the boss's position and facing, and TryCreate
 * rebuilds one from an encounter snapshot. Retarget produces a copy aimed at a new target point,
 * and Contains tests whether a world position lies inside the shape. Every instance is built
 * through the constructor, which flattens and normalizes the direction, so Contains and Retarget
 * can rely on a unit planar Direction.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Immutable resolved shape. Primary and Secondary mean, per kind: Circle radius and 0, Ring
    /// outer and inner radius, Line length and full width, Cone radius and full opening angle in
    /// degrees.
    /// </summary>
    internal readonly struct ResolvedAbilityGeometry
    {
        internal ResolvedAbilityGeometry(
            BossAbilityGeometryKind kind,
            Vector3 origin,
            Vector3 direction,
            Vector3 targetPosition,
            float primary,
            float secondary)
        {
            Kind = kind;
            Origin = origin;
            // Only the direction is flattened; Origin and TargetPosition keep their height, which
            // Contains uses for its vertical check.
            Direction = NormalizePlanar(direction);
            TargetPosition = targetPosition;
            Primary = primary;
            Secondary = secondary;
        }
        internal BossAbilityGeometryKind Kind { get; }
        internal Vector3 Origin { get; }
        internal Vector3 Direction { get; }
        internal Vector3 TargetPosition { get; }
        internal float Primary { get; }
        internal float Secondary { get; }

        internal static ResolvedAbilityGeometry Create(
            BossAbilityGeometryDefinition definition,
            Transform boss,
            Vector3 targetPosition,
            BossTargetSelectorKind targetKind)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            if (boss == null) throw new ArgumentNullException("boss");
            // Uses the transform's world position and forward vector as the boss origin and
            // facing.
            return Create(definition, boss.position, boss.forward, targetPosition, targetKind);
        }
        internal static ResolvedAbilityGeometry Create(
            BossAbilityGeometryDefinition definition,
            Vector3 bossOrigin,
            Vector3 bossForward,
            Vector3 targetPosition,
            BossTargetSelectorKind targetKind)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            // The boss facing is flattened to the ground plane, so a tilted boss still offsets and
            // aims horizontally.
            Vector3 forward = NormalizePlanar(bossForward);
            // Rotates forward 90 degrees clockwise seen from above: facing (0,0,1) gives right
            // (1,0,0), and facing (1,0,0) gives right (0,0,-1).
            Vector3 right = new Vector3(forward.z, 0F, -forward.x);
            Vector3 offset = definition.LocalOffset;
            // LocalOffset is read as x right, y up, z forward relative to the boss. For a boss at
            // the world origin facing (1,0,0), an offset of (0,0,2) becomes (2,0,0).
            Vector3 offsetWorld = right * offset.x + Vector3.up * offset.y + forward * offset.z;
            Vector3 offsetOrigin = bossOrigin + offsetWorld;
            // A Circle or Ring aimed at any target other than Self is centred on the target,
            // shifted by the same offset. Every other case starts at the offset boss origin.
            Vector3 anchoredTarget = targetKind != BossTargetSelectorKind.Self
                && (definition.Kind == BossAbilityGeometryKind.Circle || definition.Kind == BossAbilityGeometryKind.Ring)
                ? targetPosition + offsetWorld
                : offsetOrigin;
            // Aim runs from the offset origin to the target, ignoring height. If the target is
            // within 0.001 units horizontally, the boss facing is used instead.
            Vector3 direction = targetPosition - offsetOrigin; direction.y = 0F;
            if (direction.sqrMagnitude <= 0.000001F) direction = forward;
            // The kind is taken from the definition, and the sizes from its concrete subclass. A
            // subclass that is not one of these four reaches the throw below.
            CircleGeometryDefinition circle = definition as CircleGeometryDefinition;
            if (circle != null) return new ResolvedAbilityGeometry(definition.Kind, anchoredTarget, direction, targetPosition, circle.Radius, 0F);
            RingGeometryDefinition ring = definition as RingGeometryDefinition;
            if (ring != null) return new ResolvedAbilityGeometry(definition.Kind, anchoredTarget, direction, targetPosition, ring.OuterRadius, ring.InnerRadius);
            LineGeometryDefinition line = definition as LineGeometryDefinition;
            if (line != null) return new ResolvedAbilityGeometry(definition.Kind, anchoredTarget, direction, targetPosition, line.Length, line.Width);
            ConeGeometryDefinition cone = definition as ConeGeometryDefinition;
            if (cone != null) return new ResolvedAbilityGeometry(definition.Kind, anchoredTarget, direction, targetPosition, cone.Radius, cone.AngleDegrees);
            throw new InvalidOperationException("Unsupported ability geometry " + definition.GetType().FullName + ".");
        }
        /// <summary>
        /// Returns false with a default value when the snapshot is null, is not world geometry,
        /// lacks geometry data, lacks any of origin, direction or target, or has an unrecognised
        /// kind. Snapshot values are used as stored, apart from the direction normalization in the
        /// constructor.
        /// </summary>
        internal static bool TryCreate(EncounterAbilitySnapshot snapshot, out ResolvedAbilityGeometry geometry)
        {
            if (snapshot == null || !snapshot.HasWorldGeometry || snapshot.Geometry == null
                || !snapshot.Origin.HasValue || !snapshot.Direction.HasValue || !snapshot.TargetPosition.HasValue) {
                geometry = default(ResolvedAbilityGeometry);
                return false;
            }
            EncounterGeometrySnapshot g = snapshot.Geometry;
            switch (g.Kind) {
                case BossAbilityGeometryKind.Circle:
                    geometry = new ResolvedAbilityGeometry(g.Kind, snapshot.Origin.Value, snapshot.Direction.Value,
                        snapshot.TargetPosition.Value, g.Radius, 0F); return true;
                case BossAbilityGeometryKind.Ring:
                    geometry = new ResolvedAbilityGeometry(g.Kind, snapshot.Origin.Value, snapshot.Direction.Value,
                        snapshot.TargetPosition.Value, g.OuterRadius, g.InnerRadius); return true;
                case BossAbilityGeometryKind.Line:
                    geometry = new ResolvedAbilityGeometry(g.Kind, snapshot.Origin.Value, snapshot.Direction.Value,
                        snapshot.TargetPosition.Value, g.Length, g.Width); return true;
                case BossAbilityGeometryKind.Cone:
                    geometry = new ResolvedAbilityGeometry(g.Kind, snapshot.Origin.Value, snapshot.Direction.Value,
                        snapshot.TargetPosition.Value, g.Radius, g.AngleDegrees); return true;
            }
            geometry = default(ResolvedAbilityGeometry);
            return false;
        }

        /// <summary>
        /// Circle and Ring move with the target and keep the same offset. For example, an origin at
        /// (6,0,5) with a target at (5,0,5) retargeted to (8,0,5) moves to (9,0,5). Line and Cone
        /// keep their origin and only turn to face the new target.
        /// </summary>
        internal ResolvedAbilityGeometry Retarget(Vector3 targetPosition)
        {
            Vector3 origin = Origin;
            if (Kind == BossAbilityGeometryKind.Circle || Kind == BossAbilityGeometryKind.Ring) {
                origin += targetPosition - TargetPosition;
                return new ResolvedAbilityGeometry(Kind, origin, Direction, targetPosition, Primary, Secondary);
            }
            Vector3 direction = targetPosition - origin; direction.y = 0F;
            // A new target sitting on the origin gives no usable aim, so the previous direction is
            // kept.
            if (direction.sqrMagnitude <= 0.000001F) direction = Direction;
            return new ResolvedAbilityGeometry(Kind, origin, direction, targetPosition, Primary, Secondary);
        }

        /// <summary>
        /// The height difference is checked first, and a negative tolerance is treated as 0. The
        /// rest of the test is purely horizontal.
        /// </summary>
        internal bool Contains(Vector3 worldPosition, float verticalTolerance)
        {
            Vector3 delta = worldPosition - Origin;
            if (Mathf.Abs(delta.y) > Math.Max(0F, verticalTolerance)) return false;
            delta.y = 0F;
            switch (Kind) {
                case BossAbilityGeometryKind.Circle:
                    return delta.sqrMagnitude <= Primary * Primary;
                case BossAbilityGeometryKind.Ring:
                    // Both ring edges are inclusive, so points at exactly the inner or outer
                    // radius count as inside.
                    return delta.sqrMagnitude >= Secondary * Secondary && delta.sqrMagnitude <= Primary * Primary;
                case BossAbilityGeometryKind.Line:
                {
                    // For Direction (0,0,1), length 10 and width 4, a delta of (1.5,0,3) gives
                    // along 3, which is inside 0 to 10, and across (1.5,0,0). Its squared length
                    // 2.25 is at most 4, so the point is inside.
                    float along = Vector3.Dot(delta, Direction);
                    if (along < 0F || along > Primary) return false;
                    Vector3 across = delta - Direction * along;
                    float half = Secondary * 0.5F;
                    return across.sqrMagnitude <= half * half;
                }
                case BossAbilityGeometryKind.Cone:
                {
                    if (delta.sqrMagnitude > Primary * Primary) return false;
                    // A point at the apex has no usable direction and always counts as inside.
                    if (delta.sqrMagnitude <= 0.000001F) return true;
                    // Secondary is the full opening angle, so it is halved. A 90 degree cone
                    // accepts directions within 45 degrees of Direction, which means a dot product
                    // of at least about 0.707.
                    float minimumDot = Mathf.Cos(Secondary * 0.5F * Mathf.Deg2Rad);
                    return Vector3.Dot(delta.normalized, Direction) >= minimumDot;
                }
            }
            // Any other kind contains nothing.
            return false;
        }

        private static Vector3 NormalizePlanar(Vector3 value)
        {
            value.y = 0F;
            // Near-zero horizontal input falls back to world forward, so the result is always a
            // unit vector with y equal to 0.
            return value.sqrMagnitude <= 0.000001F ? Vector3.forward : value.normalized;
        }
    }
}
