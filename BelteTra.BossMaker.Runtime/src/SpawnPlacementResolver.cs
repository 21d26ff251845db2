/*
 * Resolves the spawn pose for a boss from a planned formation point, an optional placement
 * definition, and optional boss and target anchors. Each candidate is checked against world bounds
 * and against the injected world's water, seafloor and clearance queries. The Transform overload
 * wraps Unity transforms and delegates. Candidates are tried up to the attempt budget with a
 * Random seeded by the caller, so the same seed reproduces the same search. The first verified
 * candidate wins. A legacy pose is returned only for legacy definitions or when the failure policy
 * asks for it.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class SpawnPlacementResolver
{
    private const float MaximumWorldCoordinate = 1000000f;
    private readonly ISpawnPlacementWorld _world;

    /// <summary>
    /// A null world throws immediately, because every non-legacy candidate may query it.
    /// </summary>
    internal SpawnPlacementResolver(ISpawnPlacementWorld world) { _world = world ?? throw new ArgumentNullException(nameof(world)); }

    /// <summary>
    /// Null transforms become null anchors, which the modes that need them reject.
    /// </summary>
    internal bool TryResolve(BossPlacementDefinition definition, SpawnFormationPoint planned, Vector3 formationOrigin,
        Transform boss, Transform target, int deterministicSeed, out SpawnPlacementPose pose, out string error)
    {
        return TryResolve(definition, planned, formationOrigin,
            boss == null ? null : new UnitySpawnPlacementAnchor(boss),
            target == null ? null : new UnitySpawnPlacementAnchor(target),
            deterministicSeed, out pose, out error);
    }

    internal bool TryResolve(BossPlacementDefinition definition, SpawnFormationPoint planned, Vector3 formationOrigin,
        ISpawnPlacementAnchor boss, ISpawnPlacementAnchor target, int deterministicSeed,
        out SpawnPlacementPose pose, out string error)
    {
        pose = default;
        BossPlacementDefinition placement = definition;
        // The legacy shortcut needs both a missing or legacy definition and no socket on the
        // planned point. A socket on the point sends even a legacy definition through candidate
        // resolution.
        if (placement == null || placement.Mode == BossPlacementMode.LegacySurface)
        {
            if (string.IsNullOrEmpty(planned.SocketPath)) { return TryLegacy(planned, out pose, out error); }
        }
        placement ??= new BossPlacementDefinition();
        // At least one attempt always runs, so a MaximumAttempts of 0 or less still gives 1.
        int attempts = Math.Max(1, placement.MaximumAttempts);
        // One generator is shared by all attempts. Only attempts that reach the jitter step
        // consume draws, so each jitter depends on the draws made before it.
        var random = new System.Random(deterministicSeed);
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            if (TryCandidate(placement, planned, formationOrigin, boss, target, attempt, random, out pose, out error))
            { return true; }
        }
        // On fallback, the last candidate's error is discarded and replaced by the legacy result.
        if (placement.FailurePolicy == BossPlacementFailurePolicy.LegacySurfaceFallback) { return TryLegacy(planned, out pose, out error); }
        error = "Requested placement could not be verified within its bounded attempt budget.";
        return false;
    }

    private bool TryCandidate(BossPlacementDefinition placement, SpawnFormationPoint planned, Vector3 formationOrigin,
        ISpawnPlacementAnchor boss, ISpawnPlacementAnchor target, int attempt, System.Random random,
        out SpawnPlacementPose pose, out string error)
    {
        pose = default; error = string.Empty;
        Quaternion rotation = planned.Rotation;
        Vector3 anchorVisualPoint;
        object clearanceIdentity = null;
        // A socket on the planned point takes precedence over the definition's socket.
        string socketPath = string.IsNullOrEmpty(planned.SocketPath) ? placement.SocketPath : planned.SocketPath;
        if (!string.IsNullOrEmpty(socketPath))
        {
            Vector3 socketPoint;
            // A found socket also replaces the planned rotation with the socket's rotation.
            if (boss == null || !boss.TryGetSocket(socketPath, out socketPoint, out rotation))
            { error = "Requested transform socket is unavailable."; return false; }
            // LocalOffset is rotated into the socket's frame before it is added.
            if (!IsFinite(socketPoint) || !TryRotate(rotation, placement.LocalOffset, out Vector3 socketOffset))
            { error = "Requested transform socket returned a non-finite pose."; return false; }
            anchorVisualPoint = socketPoint + socketOffset;
        }
        else
        {
            // The planned point's offset from the formation origin keeps the formation's shape
            // when it is re-anchored. With origin (10,0,10) and planned (12,0,10), the offset
            // (2,0,0) is added unrotated to the boss or target point.
            Vector3 canonicalOffset = planned.Position - formationOrigin;
            switch (placement.Mode)
            {
                case BossPlacementMode.BossRelative:
                    if (boss == null) { error = "Boss-relative placement has no boss transform."; return false; }
                    anchorVisualPoint = boss.TransformPoint(placement.LocalOffset) + canonicalOffset; break;
                case BossPlacementMode.TargetRelative:
                    if (target == null) { error = "Target-relative placement has no authenticated target transform."; return false; }
                    anchorVisualPoint = target.TransformPoint(placement.LocalOffset) + canonicalOffset; break;
                case BossPlacementMode.TransformSocket:
                    error = "TransformSocket placement requires SocketPath."; return false;
                // Every other mode, including the surface and vertical-search modes, starts from
                // the planned position. LocalOffset is rotated into the boss's frame, or left as
                // is when there is no boss.
                default: anchorVisualPoint = planned.Position + RotateOffset(placement.LocalOffset, boss); break;
            }
        }
        // Retries scatter the point horizontally, uniformly over a disc; the square root spreads
        // radii evenly by area. Draws of 0.25 and 0.25 give an angle of π/2 and a radius of half
        // the SearchRadius, which moves the point along +z only.
        if (attempt > 0 && placement.SearchRadius > 0f && placement.Mode != BossPlacementMode.TransformSocket)
        {
            double angle = random.NextDouble() * System.Math.PI * 2d;
            double radius = System.Math.Sqrt(random.NextDouble()) * placement.SearchRadius;
            anchorVisualPoint += new Vector3((float)System.Math.Cos(angle) * (float)radius, 0f, (float)System.Math.Sin(angle) * (float)radius);
        }
        switch (placement.Mode)
        {
            case BossPlacementMode.SurfaceClamped:
                if (!_world.TryGetWaterHeight(anchorVisualPoint, out float waterHeight))
                { error = "A finite water surface was unavailable."; return false; }
                // Keeps the point at least max(0.25, ClearanceRadius) below the water. With water
                // at 5 and a clearance of 1, y=6 becomes 4, while y=2 stays at 2.
                anchorVisualPoint.y = Math.Min(anchorVisualPoint.y, waterHeight - Math.Max(0.25f, placement.ClearanceRadius)); break;
            case BossPlacementMode.SurfaceRelative:
                if (!_world.TryGetWaterHeight(anchorVisualPoint, out float waterSurface))
                { error = "A finite water surface was unavailable."; return false; }
                // Replaces any earlier height with the water height plus LocalOffset.y.
                anchorVisualPoint.y = waterSurface + placement.LocalOffset.y; break;
            case BossPlacementMode.VerticalSearch:
            {
                // Takes the seafloor's full position and places the point ClearanceRadius plus
                // LocalOffset.y above it. The seafloor's identity is passed to the clearance query
                // alongside the boss's identity.
                if (!_world.TryGetWaterHeight(anchorVisualPoint, out float waterReference) || !_world.TryGetSeafloor(anchorVisualPoint,
                    waterReference, placement.VerticalSearchDistance, out SpawnPlacementSurface seafloor))
                { error = "No verified seafloor was found beneath the water surface."; return false; }
                anchorVisualPoint = seafloor.Point + Vector3.up * (placement.ClearanceRadius + placement.LocalOffset.y);
                clearanceIdentity = seafloor.Identity;
                break;
            }
        }
        // Every candidate, whatever its mode, must be finite, within the world coordinate limit,
        // and clear of obstruction at ClearanceRadius.
        if (!IsSafe(anchorVisualPoint) || !_world.HasClearance(anchorVisualPoint, placement.ClearanceRadius, boss?.ClearanceIdentity, clearanceIdentity))
        { error = "Placement was non-finite, outside world bounds, or obstructed."; return false; }
        pose = new SpawnPlacementPose(anchorVisualPoint, rotation);
        return true;
    }

    private static Vector3 RotateOffset(Vector3 value, ISpawnPlacementAnchor reference) { return reference == null ? value : reference.TransformDirection(value); }

    /// <summary>
    /// Normalizes the quaternion and rejects non-finite input or a squared length of 1e-7 or less.
    /// It then computes v + w·t + q×t, where t = 2(q×v). A 90° turn about y, (0, 0.7071, 0,
    /// 0.7071), maps (1,0,0) to (0,0,-1), and (0,0,0,2) normalizes to identity.
    /// </summary>
    private static bool TryRotate(Quaternion rotation, Vector3 value, out Vector3 rotated)
    {
        rotated = default;
        if (!IsFinite(rotation) || !IsFinite(value)) { return false; }
        float lengthSquared = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        if (!IsFinite(lengthSquared) || lengthSquared <= 0.0000001f) { return false; }
        float inverseLength = 1f / (float)System.Math.Sqrt(lengthSquared);
        float x = rotation.x * inverseLength, y = rotation.y * inverseLength, z = rotation.z * inverseLength, w = rotation.w * inverseLength;
        float uvX = 2f * (y * value.z - z * value.y), uvY = 2f * (z * value.x - x * value.z), uvZ = 2f * (x * value.y - y * value.x);
        rotated = new Vector3(
            value.x + w * uvX + (y * uvZ - z * uvY),
            value.y + w * uvY + (z * uvX - x * uvZ),
            value.z + w * uvZ + (x * uvY - y * uvX));
        return IsFinite(rotated);
    }

    /// <summary>
    /// Uses the planned pose unchanged, checking only that it is finite and within bounds, with no
    /// water or clearance queries.
    /// </summary>
    private static bool TryLegacy(SpawnFormationPoint planned, out SpawnPlacementPose pose, out string error)
    {
        pose = default;
        if (!IsSafe(planned.Position) || !IsFinite(planned.Rotation)) { error = "Legacy placement left finite safe world bounds."; return false; }
        pose = new SpawnPlacementPose(planned.Position, planned.Rotation); error = string.Empty; return true;
    }

    /// <summary>
    /// Each coordinate must be finite and within ±1,000,000.
    /// </summary>
    private static bool IsSafe(Vector3 value) { return IsFinite(value) && Math.Abs(value.x) <= MaximumWorldCoordinate && Math.Abs(value.y) <= MaximumWorldCoordinate && Math.Abs(value.z) <= MaximumWorldCoordinate; }
    private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private static bool IsFinite(Vector3 value) { return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z); }
    private static bool IsFinite(Quaternion value) { return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w); }
}
