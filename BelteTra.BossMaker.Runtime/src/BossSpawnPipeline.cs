/*
 * Plans and checks where a boss body's collision hull can sit under the water surface, and wraps
 * the Unity transform and physics calls used during spawn placement. SurfaceBodyPlacementMath
 * turns a root-space hull and a rotation into a world-axis-aligned box. It derives the vertical
 * position that keeps that box's top a set gap under the water, and supplies the finite, range and
 * containment checks that the rest of the placement code reuses. UnitySpawnPlacementAnchor answers
 * point, direction and socket questions about one root transform. UnitySpawnPlacementWorld samples
 * water, casts for the seafloor and tests sphere clearance, where the only tolerated contact is a
 * given supporting collider touching from below.
 */
namespace BelteTra.BossMaker.Runtime;

internal static class SurfaceBodyPlacementMath
{
    /// <summary>
    /// Largest accepted half-size on any axis; for root-space hulls it is also the largest accepted
    /// center offset from the root.
    /// </summary>
    private const float MaximumHullExtent = 128f;
    /// <summary>
    /// Any position or hull corner beyond this absolute coordinate on any axis is rejected by
    /// IsSafePosition.
    /// </summary>
    private const float MaximumWorldCoordinate = 1_000_000f;

    /// <summary>
    /// Returns false with every output left at default unless all inputs are finite, the gap is at
    /// least 0.25 and the rotated hull is valid. On success the pose puts the hull's top exactly
    /// surfaceGap below the water, and queryCenter/queryExtents describe the world box that hull
    /// occupies, ready for an overlap test.
    /// </summary>
    internal static bool TryPlanSurfacePose(
        UnityEngine.Bounds rootHull,
        UnityEngine.Vector3 horizontalPosition,
        UnityEngine.Quaternion rotation,
        float waterHeight,
        float surfaceGap,
        out SpawnPlacementPose pose,
        out UnityEngine.Vector3 queryCenter,
        out UnityEngine.Vector3 queryExtents)
    {
        pose = default;
        queryCenter = default;
        queryExtents = default;
        if (!IsSafePosition(horizontalPosition) || !IsFinite(waterHeight) || !IsFinite(surfaceGap)
            || surfaceGap < 0.25f
            || !TryRotateHull(rootHull, rotation, out UnityEngine.Bounds hull))
        {
            return false;
        }

        UnityEngine.Vector3 position = horizontalPosition;
        // Offsets the root so the rotated hull's top lands at waterHeight - surfaceGap. Example:
        // water 0, gap 0.5, hull center y 1 and extent y 2 put the top 3 above the root, so
        // position.y is -3.5 and the top sits at -0.5.
        position.y = waterHeight - surfaceGap - (hull.center.y + hull.extents.y);
        queryCenter = position + hull.center;
        queryExtents = hull.extents;
        // The corners of the query box are checked as well, since a safe root position can still
        // carry a hull that crosses the world limit.
        if (!IsSafePosition(position) || !IsSafePosition(queryCenter)
            || !IsSafePosition(queryCenter + queryExtents)
            || !IsSafePosition(queryCenter - queryExtents))
        {
            return false;
        }

        // TryRotateHull already refused a squared length below 0.0000001, so this division cannot
        // be by zero; the pose stores the unit quaternion rather than the caller's raw value.
        float length = (rotation.x * rotation.x) + (rotation.y * rotation.y)
            + (rotation.z * rotation.z) + (rotation.w * rotation.w);
        float inverseLength = 1f / (float)System.Math.Sqrt(length);
        UnityEngine.Quaternion normalized = new(
            rotation.x * inverseLength,
            rotation.y * inverseLength,
            rotation.z * inverseLength,
            rotation.w * inverseLength);
        pose = new SpawnPlacementPose(position, normalized);
        return true;
    }

    /// <summary>
    /// Builds the rotation matrix of the normalized quaternion in the standard unit-quaternion
    /// form, with no translation, and passes it to TryTransformHull, so the result is the
    /// world-axis-aligned box enclosing the rotated hull. Non-finite components or a near-zero
    /// quaternion fail instead of producing NaN.
    /// </summary>
    internal static bool TryRotateHull(
        UnityEngine.Bounds rootHull,
        UnityEngine.Quaternion rotation,
        out UnityEngine.Bounds hull)
    {
        hull = default;
        if (!IsValidHull(rootHull)
            || !IsFinite(rotation.x) || !IsFinite(rotation.y)
            || !IsFinite(rotation.z) || !IsFinite(rotation.w))
        {
            return false;
        }
        float length = (rotation.x * rotation.x) + (rotation.y * rotation.y)
            + (rotation.z * rotation.z) + (rotation.w * rotation.w);
        if (!IsFinite(length) || length < 0.0000001f)
        {
            return false;
        }
        float scale = 1f / (float)System.Math.Sqrt(length);
        float qx = rotation.x * scale;
        float qy = rotation.y * scale;
        float qz = rotation.z * scale;
        float qw = rotation.w * scale;
        UnityEngine.Matrix4x4 matrix = new()
        {
            m00 = 1f - (2f * ((qy * qy) + (qz * qz))),
            m01 = 2f * ((qx * qy) - (qz * qw)),
            m02 = 2f * ((qx * qz) + (qy * qw)),
            m10 = 2f * ((qx * qy) + (qz * qw)),
            m11 = 1f - (2f * ((qx * qx) + (qz * qz))),
            m12 = 2f * ((qy * qz) - (qx * qw)),
            m20 = 2f * ((qx * qz) - (qy * qw)),
            m21 = 2f * ((qy * qz) + (qx * qw)),
            m22 = 1f - (2f * ((qx * qx) + (qy * qy))),
            m33 = 1f
        };
        return TryTransformHull(rootHull, matrix, out hull);
    }

    /// <summary>
    /// Encloses a transformed box without visiting its eight corners: the center goes through the
    /// full matrix, and each new half-size is the old half-sizes weighted by the absolute values of
    /// one row of the 3x3 part. Example: a 90-degree turn about y leaves only e.z in row 0, so
    /// extents (1,2,3) become (3,2,1). The result must still pass IsValidHull, so a center moved
    /// farther than MaximumHullExtent fails.
    /// </summary>
    internal static bool TryTransformHull(
        UnityEngine.Bounds local,
        UnityEngine.Matrix4x4 matrix,
        out UnityEngine.Bounds transformed)
    {
        transformed = default;
        if (!IsValidHull(local))
        {
            return false;
        }
        UnityEngine.Vector3 center = matrix.MultiplyPoint3x4(local.center);
        UnityEngine.Vector3 e = local.extents;
        UnityEngine.Vector3 extents = new(
            System.Math.Abs(matrix.m00) * e.x
                + System.Math.Abs(matrix.m01) * e.y
                + System.Math.Abs(matrix.m02) * e.z,
            System.Math.Abs(matrix.m10) * e.x
                + System.Math.Abs(matrix.m11) * e.y
                + System.Math.Abs(matrix.m12) * e.z,
            System.Math.Abs(matrix.m20) * e.x
                + System.Math.Abs(matrix.m21) * e.y
                + System.Math.Abs(matrix.m22) * e.z);
        transformed = new UnityEngine.Bounds(center, extents * 2f);
        return IsValidHull(transformed);
    }

    /// <summary>
    /// A query counts as clear only when it could have returned hits and returned none; a
    /// zero-capacity buffer never proves clearance.
    /// </summary>
    internal static bool IsClearQuery(int count, int capacity)
    {
        return capacity > 0 && count == 0;
    }

    /// <summary>
    /// Checks that every face of actual lies inside predicted grown by tolerance on all sides. A
    /// non-finite tolerance, or one outside 0 to 0.1, makes the check fail instead of loosening it.
    /// </summary>
    internal static bool IsContainedHull(
        UnityEngine.Bounds predicted,
        UnityEngine.Bounds actual,
        float tolerance)
    {
        if (!IsValidWorldHull(predicted) || !IsValidWorldHull(actual)
            || !IsFinite(tolerance) || tolerance < 0f || tolerance > 0.1f)
        {
            return false;
        }
        UnityEngine.Vector3 min = predicted.min - UnityEngine.Vector3.one * tolerance;
        UnityEngine.Vector3 max = predicted.max + UnityEngine.Vector3.one * tolerance;
        return actual.min.x >= min.x && actual.min.y >= min.y && actual.min.z >= min.z
            && actual.max.x <= max.x && actual.max.y <= max.y && actual.max.z <= max.z;
    }

    /// <summary>
    /// The hull's top must be at least gap below the water, with 0.002 of slack for float rounding
    /// after placement; gaps under 0.25 fail, matching TryPlanSurfacePose.
    /// </summary>
    internal static bool IsSubmergedHull(
        UnityEngine.Bounds hull,
        float waterHeight,
        float gap)
    {
        return IsValidWorldHull(hull)
            && IsFinite(waterHeight) && IsFinite(gap) && gap >= 0.25f
            && hull.max.y <= waterHeight - gap + 0.002f;
    }

    /// <summary>
    /// World hulls are limited by absolute coordinates, unlike IsValidHull, which keeps the center
    /// within MaximumHullExtent because it checks root-relative boxes. Extents must exceed 0.0001
    /// on every axis, so flat or empty bounds are rejected.
    /// </summary>
    internal static bool IsValidWorldHull(UnityEngine.Bounds hull)
    {
        return IsSafePosition(hull.center) && IsSafePosition(hull.min) && IsSafePosition(hull.max)
            && IsFinite(hull.extents) && hull.extents.x > 0.0001f
            && hull.extents.y > 0.0001f && hull.extents.z > 0.0001f
            && hull.extents.x <= MaximumHullExtent && hull.extents.y <= MaximumHullExtent
            && hull.extents.z <= MaximumHullExtent;
    }

    internal static bool IsValidHull(UnityEngine.Bounds hull)
    {
        return IsFinite(hull.center) && IsFinite(hull.extents)
            && System.Math.Abs(hull.center.x) <= MaximumHullExtent
            && System.Math.Abs(hull.center.y) <= MaximumHullExtent
            && System.Math.Abs(hull.center.z) <= MaximumHullExtent
            && hull.extents.x > 0.0001f && hull.extents.y > 0.0001f
            && hull.extents.z > 0.0001f && hull.extents.x <= MaximumHullExtent
            && hull.extents.y <= MaximumHullExtent && hull.extents.z <= MaximumHullExtent;
    }

    internal static bool IsSafePosition(UnityEngine.Vector3 value)
    {
        return IsFinite(value)
            && System.Math.Abs(value.x) <= MaximumWorldCoordinate
            && System.Math.Abs(value.y) <= MaximumWorldCoordinate
            && System.Math.Abs(value.z) <= MaximumWorldCoordinate;
    }

    /// <summary>
    /// Zero, negative values, NaN and infinities all return false.
    /// </summary>
    internal static bool IsPositive(float value)
    {
        return IsFinite(value) && value > 0f;
    }

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool IsFinite(UnityEngine.Vector3 value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }
}

internal readonly struct SpawnPlacementPose
{
    internal SpawnPlacementPose(UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
    {
        Position = position;
        Rotation = rotation;
    }

    internal UnityEngine.Vector3 Position { get; }

    internal UnityEngine.Quaternion Rotation { get; }
}

/// <summary>
/// A surface point plus the object that identifies the surface; the constructor throws on a null
/// identity, and seafloor hits store the hit collider here.
/// </summary>
internal readonly struct SpawnPlacementSurface
{
    internal SpawnPlacementSurface(UnityEngine.Vector3 point, object identity)
    {
        Point = point;
        Identity = identity ?? throw new System.ArgumentNullException(nameof(identity));
    }

    internal UnityEngine.Vector3 Point { get; }

    internal object Identity { get; }
}

/// <summary>
/// Answers queries about one root transform; ClearanceIdentity returns that transform object
/// itself.
/// </summary>
internal sealed class UnitySpawnPlacementAnchor : ISpawnPlacementAnchor
{
    private readonly UnityEngine.Transform _root;

    internal UnitySpawnPlacementAnchor(UnityEngine.Transform root)
    {
        _root = root ?? throw new System.ArgumentNullException(nameof(root));
    }

    public object ClearanceIdentity => _root;

    public UnityEngine.Vector3 TransformPoint(UnityEngine.Vector3 localPoint)
    {
        return _root.TransformPoint(localPoint);
    }

    public UnityEngine.Vector3 TransformDirection(UnityEngine.Vector3 localDirection)
    {
        return _root.TransformDirection(localDirection);
    }

    /// <summary>
    /// The path is resolved with Transform.Find relative to the root, and the reported pose is in
    /// world space; on a miss the outputs are the zero vector and the identity rotation.
    /// </summary>
    public bool TryGetSocket(
        string path,
        out UnityEngine.Vector3 position,
        out UnityEngine.Quaternion rotation)
    {
        position = default;
        rotation = UnityEngine.Quaternion.identity;
        UnityEngine.Transform target = _root.Find(path);
        if (target == null)
        {
            return false;
        }
        position = target.position;
        rotation = target.rotation;
        return true;
    }
}

/// <summary>
/// HasClearance honours its ignored root only when it is a Transform, and its supporting surface
/// only when it is a Collider.
/// </summary>
internal sealed class UnitySpawnPlacementWorld : ISpawnPlacementWorld
{
    /// <summary>
    /// The probe is not used; every call reports the single global water height, failing only when
    /// that value is NaN or infinite.
    /// </summary>
    public bool TryGetWaterHeight(UnityEngine.Vector3 probe, out float waterHeight)
    {
        waterHeight = global::WaterManager.WaterHeight;
        return IsFinite(waterHeight);
    }

    public bool TryGetSeafloor(
        UnityEngine.Vector3 probe,
        float waterHeight,
        float verticalDistance,
        out SpawnPlacementSurface surface)
    {
        surface = default;
        if (!IsFinite(waterHeight) || !IsFinite(verticalDistance) || verticalDistance <= 0f)
        {
            return false;
        }
        UnityEngine.RaycastHit hit;
        // Casts straight down from 0.25 above the water and lengthens the ray by the same 0.25, so
        // it still reaches verticalDistance below the surface. Only the level layer is hit, and
        // the hit collider becomes the surface identity.
        if (!UnityEngine.Physics.Raycast(
            new UnityEngine.Vector3(probe.x, waterHeight + 0.25f, probe.z),
            UnityEngine.Vector3.down,
            out hit,
            verticalDistance + 0.25f,
            (int)global::GameInfo.LevelLayer))
        {
            return false;
        }
        if (!IsFinite(hit.point) || hit.collider == null)
        {
            return false;
        }
        surface = new SpawnPlacementSurface(hit.point, hit.collider);
        return true;
    }

    /// <summary>
    /// A non-positive radius counts as clear without any query. Colliders in the ignored hierarchy
    /// are skipped; any other hit fails unless it is the supporting collider and that contact
    /// passes the downward test. An exception from the overlap query is reported as blocked.
    /// </summary>
    public bool HasClearance(
        UnityEngine.Vector3 point,
        float radius,
        object ignoredRoot,
        object supportingSurface)
    {
        if (radius <= 0f)
        {
            return true;
        }
        UnityEngine.Collider[] colliders;
        try
        {
            colliders = UnityEngine.Physics.OverlapSphere(
                point,
                radius,
                (int)global::GameInfo.LevelLayer);
        }
        catch
        {
            return false;
        }
        UnityEngine.Transform ignored = ignoredRoot as UnityEngine.Transform;
        foreach (UnityEngine.Collider collider in colliders)
        {
            if (collider == null)
            {
                continue;
            }
            if (ignored != null && collider.transform != null
                && (collider.transform == ignored || collider.transform.IsChildOf(ignored)))
            {
                continue;
            }
            if (supportingSurface is not UnityEngine.Collider support
                || collider != support
                || !IsPermittedSupportContact(collider, point, radius))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts a contact point only if it lies no deeper than the tolerance inside the sphere and
    /// the center sits above it, meaning the unit direction from contact to center has a y of at
    /// least 0.1. The tolerance is 1% of the radius clamped to 0.005..0.05: radius 2 gives 0.02,
    /// radius 0.1 gives 0.005 and radius 10 gives 0.05. A contact at the center itself has no
    /// direction and fails.
    /// </summary>
    internal static bool IsPermittedSupportContact(
        UnityEngine.Vector3 center,
        float radius,
        UnityEngine.Vector3 closestPoint)
    {
        if (!IsFinite(center) || !IsFinite(closestPoint) || !IsFinite(radius) || radius <= 0f)
        {
            return false;
        }
        UnityEngine.Vector3 offset = center - closestPoint;
        float distance = offset.magnitude;
        if (!IsFinite(distance) || distance <= 0f)
        {
            return false;
        }
        float tolerance = System.Math.Min(
            0.05f,
            System.Math.Max(0.005f, radius * 0.01f));
        if (distance + tolerance < radius)
        {
            return false;
        }
        return offset.y / distance >= 0.1f;
    }

    /// <summary>
    /// Adds ray-specific checks to the contact test: the hit must belong to the expected collider,
    /// its normal must point up by at least 0.1, and the hit must not lie closer than radius minus
    /// the tolerance.
    /// </summary>
    internal static bool IsPermittedSupportRay(
        UnityEngine.Vector3 center,
        float radius,
        UnityEngine.Vector3 hitPoint,
        UnityEngine.Vector3 hitNormal,
        float hitDistance,
        bool hitVerifiedCollider)
    {
        if (!hitVerifiedCollider || !IsFinite(hitNormal) || !IsFinite(hitDistance))
        {
            return false;
        }
        float tolerance = System.Math.Min(
            0.05f,
            System.Math.Max(0.005f, radius * 0.01f));
        return hitNormal.y >= 0.1f
            && hitDistance + tolerance >= radius
            && IsPermittedSupportContact(center, radius, hitPoint);
    }

    /// <summary>
    /// Confirms that a supporting collider touches the sphere only from underneath. A downward ray
    /// from the center must hit it within radius plus tolerance. The collider must also be absent
    /// from a level-layer overlap of the sphere shrunk by the tolerance, so an intrusion from the
    /// side or from above fails even when the ray lands. Any exception counts as not permitted.
    /// </summary>
    private static bool IsPermittedSupportContact(
        UnityEngine.Collider collider,
        UnityEngine.Vector3 center,
        float radius)
    {
        try
        {
            float tolerance = System.Math.Min(
                0.05f,
                System.Math.Max(0.005f, radius * 0.01f));
            UnityEngine.Ray ray = new(
                center,
                UnityEngine.Vector3.down);
            UnityEngine.RaycastHit hit;
            if (!collider.Raycast(ray, out hit, radius + tolerance))
            {
                return false;
            }
            // The same collider must not reach inside the sphere shrunk by the tolerance anywhere.
            float innerRadius = radius - tolerance;
            if (innerRadius > 0f)
            {
                foreach (UnityEngine.Collider other in UnityEngine.Physics.OverlapSphere(
                    center,
                    innerRadius,
                    (int)global::GameInfo.LevelLayer))
                {
                    if (other == collider)
                    {
                        return false;
                    }
                }
            }
            return IsPermittedSupportRay(
                center,
                radius,
                hit.point,
                hit.normal,
                hit.distance,
                hit.collider == collider);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static bool IsFinite(UnityEngine.Vector3 value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }
}
