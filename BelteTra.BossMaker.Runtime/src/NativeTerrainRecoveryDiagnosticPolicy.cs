/*
 * Supports a one-time diagnostic for boss spawns that the native terrain fitting lifts sharply.
 * One check finds definitions whose catch triggers use surface placement with body clearance, and
 * another detects a rise of at least five units. A per-spawn latch lets only the first qualifying
 * move be reported, and a snapshot freezes the item and controller values taken at one moment.
 */
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Native Item terrain fitting has an upward fallback. Boss spawn placement is diagnostic-only and
    /// must not replace that fallback on boss-only catch targets.
    /// </summary>
    internal static class BossNativeTerrainRecoveryDiagnosticPolicy
    {
        internal const float MinimumReportedRise = 5.0f;

        /// <summary>
        /// Null at any level, from definition to placement, counts as no match. The method returns
        /// true at the first trigger with body clearance and Surface mode.
        /// </summary>
        internal static bool HasSurfaceBodyClearance(BossDefinition definition)
        {
            var triggers = definition?.Encounter?.CatchTriggers;
            if (triggers == null)
            {
                return false;
            }

            for (int index = 0; index < triggers.Count; index++)
            {
                var placement = triggers[index]?.Placement;
                if (placement?.UseBossBodyClearance == true &&
                    placement.Mode == BossPlacementMode.Surface)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only vertical rise counts, computed in double. Example: before y 1 and after y 6.5 give
        /// a rise of 5.5, which is true; a rise of 4.9, any fall, or any non-finite coordinate
        /// gives false.
        /// </summary>
        internal static bool IsLargeUpwardMove(Vector3 before, Vector3 after)
        {
            return IsFinite(before.x) && IsFinite(before.y) && IsFinite(before.z) &&
                IsFinite(after.x) && IsFinite(after.y) && IsFinite(after.z) &&
                (double)after.y - before.y >= MinimumReportedRise;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Per-spawn observation latch that reports at most one large upward move when eligible.
    /// </summary>
    internal sealed class BossNativeTerrainRecoveryObservation
    {
        /// <summary>
        /// Eligibility is fixed for the observation's lifetime.
        /// </summary>
        internal BossNativeTerrainRecoveryObservation(bool isEligible) => IsEligible = isEligible;

        internal bool IsEligible { get; }
        internal bool Reported { get; private set; }

        /// <summary>
        /// Reported is set only when true is returned, so every later call for this spawn returns
        /// false.
        /// </summary>
        internal bool TryClaimWarning(Vector3 before, Vector3 after)
        {
            if (!IsEligible || Reported ||
                !BossNativeTerrainRecoveryDiagnosticPolicy.IsLargeUpwardMove(before, after))
            {
                return false;
            }

            Reported = true;
            return true;
        }
    }

    /// <summary>
    /// Position, ModelHeight, ObjectId and EncounterId are read once in the constructor and keep
    /// those values. The item, the controller and its NetworkObject are read at once, so none of
    /// them may be null.
    /// </summary>
    internal readonly struct BossNativeTerrainRecoverySnapshot
    {
        internal BossNativeTerrainRecoverySnapshot(
            global::Item item,
            BossRuntimeController controller,
            BossNativeTerrainRecoveryObservation observation)
        {
            Item = item;
            Controller = controller;
            Observation = observation;
            Position = item.transform.position;
            ModelHeight = item.ModelHeight;
            ObjectId = controller.NetworkObject.ObjectId;
            EncounterId = controller.EncounterId;
        }

        internal global::Item Item { get; }
        internal BossRuntimeController Controller { get; }
        internal BossNativeTerrainRecoveryObservation Observation { get; }
        internal Vector3 Position { get; }
        internal float ModelHeight { get; }
        internal int ObjectId { get; }
        internal string EncounterId { get; }
    }
}
