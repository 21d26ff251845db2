/*
 * Predicts whether terrain above a surface boss position could trigger the game's under-level
 * teleport by casting a ray straight down from a fixed height to the boss's own height against the
 * level layer. TryVerifyPosition returns true only when that ray reaches the boss height without
 * hitting terrain. An unaudited game build, a position the probe cannot represent, an unresolved
 * layer mask, a hit or any exception each return false with an explanatory message.
 * NativeUnderLevelProbe supplies the ray origin, direction and length.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Diagnostic prediction of the vanilla under-level teleport for terrain above a surface boss position.
    /// It never mutates native verdicts and declines outside audited builds.
    /// </summary>
    internal static class NativeSurfaceRelocationGuard
    {
        /// <summary>
        /// Evaluated once when the class is first used, from the module version id of the assembly
        /// that defines Item; the result then holds for the process lifetime.
        /// </summary>
        private static readonly bool CurrentBuildAudited = IsAuditedGameBuild(typeof(Item).Assembly.ManifestModule.ModuleVersionId);

        internal static bool IsAuditedGameBuild(Guid mvid)
            => GameCompatibilityGuard.IsSupportedModernAdapterBuild(mvid);

        internal static bool TryVerifyPosition(Vector3 rootPosition, out string error)
        {
            error = string.Empty;
            if (!CurrentBuildAudited)
            {
                error = "Native overhead relocation check is unavailable outside the exact audited BelteTra builds. The original catch is preserved.";
                return false;
            }
            if (!NativeUnderLevelProbe.TryCreate(rootPosition, out NativeUnderLevelProbe probe))
            {
                error = "Native overhead relocation check cannot verify a finite position below the audited ray origin.";
                return false;
            }
            try
            {
                int levelLayer = GameInfo.LevelLayer;
                // A zero mask would let the cast hit nothing and turn every position into a pass,
                // so it is reported instead.
                if (levelLayer == 0)
                {
                    error = "Native overhead relocation check cannot resolve the game's terrain layer mask.";
                    return false;
                }
                // The boolean result is unused; the hit is read from the out parameter, whose
                // transform stays null when nothing was struck.
                Physics.Raycast(
                    probe.Origin,
                    probe.Direction,
                    out RaycastHit hit,
                    probe.MaximumDistance,
                    levelLayer,
                    QueryTriggerInteraction.Ignore);
                if (hit.transform != null)
                {
                    error = FormattableString.Invariant($"Native overhead relocation risk: terrain above the surface boss at ({rootPosition.x:0.###}, {rootPosition.y:0.###}, {rootPosition.z:0.###}) may trigger the vanilla under-level teleport during its lifecycle (ray hit height {hit.point.y:0.###}). The original catch is preserved.");
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                error = $"Native overhead relocation check failed safely: {exception.GetType().Name}: {exception.Message}";
                return false;
            }
        }
    }

    internal readonly struct NativeUnderLevelProbe
    {
        /// <summary>
        /// Fixed world height the ray starts from; positions at or above it cannot be probed.
        /// </summary>
        internal const float OriginHeight = 100f;

        private NativeUnderLevelProbe(Vector3 origin, float maximumDistance)
        {
            Origin = origin;
            MaximumDistance = maximumDistance;
        }

        internal Vector3 Origin { get; }
        internal Vector3 Direction => Vector3.down;
        internal float MaximumDistance { get; }

        /// <summary>
        /// Builds the ray from OriginHeight straight down to the root height. Example: a root at
        /// (5, 20, -3) gives origin (5, 100, -3) and length 80, while a root at y = 100 or above
        /// gives a non-positive length and fails.
        /// </summary>
        internal static bool TryCreate(Vector3 rootPosition, out NativeUnderLevelProbe probe)
        {
            probe = default;
            if (!SurfaceBodyPlacementMath.IsSafePosition(rootPosition)) return false;
            float distance = OriginHeight - rootPosition.y;
            if (!SurfaceBodyPlacementMath.IsPositive(distance)) return false;
            probe = new NativeUnderLevelProbe(
                new Vector3(rootPosition.x, OriginHeight, rootPosition.z), distance);
            return true;
        }
    }
}
