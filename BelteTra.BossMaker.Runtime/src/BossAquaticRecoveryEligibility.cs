/*
 * Static rules for aquatic recovery. An ordered chain of gating checks yields the first blocking
 * reason, and CanObserve is its yes/no form. The other helpers compute the water-relative ceiling
 * the body may rise to, the endpoint for the next collision probe, and a horizontal distance limit
 * around an origin.
 */
using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime {
  internal static class BossAquaticRecoveryEligibility {
    /// <summary>
    /// Returns true when sampling and diagnostics are permitted. Normal submergence,
    /// air, default settings and target presence are not negative recovery faults.
    /// </summary>
    internal static bool CanObserve(
        bool enabled,
        bool serverAuthority,
        bool published,
        bool alive,
        bool spawned,
        EncounterLifecycleState? lifecycle,
        bool introductionGrace,
        bool staggered,
        bool usableBody) {
      // Defined as a comparison against GetBlockingReason, so both answers always come from the
      // same check order.
      return GetBlockingReason(
          enabled,
          serverAuthority,
          published,
          alive,
          spawned,
          lifecycle,
          introductionGrace,
          staggered,
          usableBody) == BossAquaticRecoveryDiagnosticReason.None;
    }

    /// <summary>Returns the first unambiguous presentation reason, if any.</summary>
    internal static BossAquaticRecoveryDiagnosticReason GetBlockingReason(
        bool enabled,
        bool serverAuthority,
        bool published,
        bool alive,
        bool spawned,
        EncounterLifecycleState? lifecycle,
        bool introductionGrace,
        bool staggered,
        bool usableBody) {
      // The checks run in a fixed order and the first failure wins, so a boss that is both
      // disabled and dead reports Disabled, not NotAlive.
      if (!enabled) {
        return BossAquaticRecoveryDiagnosticReason.Disabled;
      }

      if (!serverAuthority) {
        return BossAquaticRecoveryDiagnosticReason.AuthorityUnavailable;
      }

      if (!published) {
        return BossAquaticRecoveryDiagnosticReason.AwaitingPublication;
      }

      if (!alive) {
        return BossAquaticRecoveryDiagnosticReason.NotAlive;
      }

      if (!spawned) {
        return BossAquaticRecoveryDiagnosticReason.NotSpawned;
      }

      // A null lifecycle compares unequal to Active, so an unknown lifecycle counts as
      // InactiveEncounter.
      if (lifecycle != EncounterLifecycleState.Active) {
        return BossAquaticRecoveryDiagnosticReason.InactiveEncounter;
      }

      if (introductionGrace) {
        return BossAquaticRecoveryDiagnosticReason.IntroductionGrace;
      }

      if (staggered) {
        return BossAquaticRecoveryDiagnosticReason.Staggered;
      }

      if (!usableBody) {
        return BossAquaticRecoveryDiagnosticReason.BodyUnavailable;
      }

      return BossAquaticRecoveryDiagnosticReason.None;
    }

    /// <summary>Water-relative endpoint bounded by configured clearance and toleranced target.</summary>
    internal static float GetCeiling(
        float waterHeight,
        float surfaceClearance,
        float bodyTopOffset,
        float targetY) {
      // The gap below the water is at least the body top offset plus 0.25, and the result is then
      // capped by the target. For example, water 10, clearance 0.5 and top offset 1 give 10 - 1.25
      // = 8.75, and a target at 5 lowers the ceiling to 5.
      return Math.Min(
          waterHeight - Math.Max(surfaceClearance, bodyTopOffset + 0.25f),
          targetY);
    }

    /// <summary>Full-body capsule query endpoint for the next leg.</summary>
    internal static Vector3 GetProbeEndpoint(Vector3 position, Vector3 nextPosition) {
      Vector3 delta = nextPosition - position;
      // A leg shorter than 0.15 (squared length 0.0225) but not near zero is stretched to 0.15
      // along its direction. Zero-length, NaN and longer legs keep nextPosition, because the
      // negated comparisons are true for NaN.
      if (!(delta.sqrMagnitude > 0.00000001f) || !(delta.sqrMagnitude < 0.0225f)) {
        return nextPosition;
      }

      // A delta of (0, 0.05, 0) has squared length 0.0025, so the probe ends at position + (0,
      // 0.15, 0).
      return position + delta.normalized * 0.15f;
    }

    /// <summary>Returns true inside the finite horizontal capsule around an origin.</summary>
    internal static bool IsWithinLateralLimit(
        Vector3 origin,
        Vector3 position,
        float maximumDistance) {
      // Non-finite inputs or a limit of zero or less always count as outside.
      if (!BossAquaticRecoveryMath.Finite(origin) ||
          !BossAquaticRecoveryMath.Finite(position) ||
          !BossAquaticRecoveryMath.Finite((double)maximumDistance) ||
          maximumDistance <= 0f) {
        return false;
      }

      double dx = (double)position.x - origin.x;
      double dz = (double)position.z - origin.z;
      // Only x and z count, and the squares are computed in double so large coordinates do not
      // overflow float. The boundary is inclusive: origin at 0, position (3, -50, 4) and limit 5
      // give 25 <= 25, which is true.
      return dx * dx + dz * dz <= (double)maximumDistance * maximumDistance;
    }
  }
}
