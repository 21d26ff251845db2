/*
 * Turns recovery observation states and blocking conditions into a fixed set of diagnostic reasons
 * and display text, and suppresses repeats so only changes of reason are reported. FromObservation
 * maps a sampled state to a reason. TryEnter decides whether that reason differs from the last one
 * it let through. Describe and FormatSample build the display strings. Only TryEnter touches
 * instance state, so one gate instance tracks one stream of reasons, while the static helpers need
 * no instance.
 */
using System.Globalization;

namespace BelteTra.BossMaker.Runtime {
  internal sealed class BossAquaticRecoveryDiagnosticGate {
    /// <summary>
    /// Last reason TryEnter let through. It starts at the enum's default value and is overwritten
    /// only when a new reason other than None is accepted.
    /// </summary>
    BossAquaticRecoveryDiagnosticReason _last;

    /// <summary>Emits one reason per continuous transition.</summary>
    internal bool TryEnter(BossAquaticRecoveryDiagnosticReason reason) {
      // None is rejected without touching _last, so a None between two equal reasons does not
      // break the run: the sequence A, None, A emits A only once. A repeat of the stored reason is
      // also rejected.
      if (reason == BossAquaticRecoveryDiagnosticReason.None || reason == _last) {
        return false;
      }

      // The reason is recorded before returning true, so the next identical call returns false.
      // The caller must log or show the reason on this true result, or it will not be offered
      // again.
      _last = reason;
      return true;
    }

    /// <summary>Maps non-authoritative observation state to a stable reason.</summary>
    internal static BossAquaticRecoveryDiagnosticReason FromObservation(
        BossAquaticRecoveryObservationState state) {
      // Only five observation states have a dedicated reason, and Ineligible is reported as
      // Cancelled rather than as a reason of its own.
      switch (state) {
        case BossAquaticRecoveryObservationState.InvalidInput:
          return BossAquaticRecoveryDiagnosticReason.InvalidObservation;

        case BossAquaticRecoveryObservationState.Ineligible:
          return BossAquaticRecoveryDiagnosticReason.Cancelled;

        case BossAquaticRecoveryObservationState.TooShallow:
          return BossAquaticRecoveryDiagnosticReason.TooShallow;

        case BossAquaticRecoveryObservationState.TargetNotAbove:
          return BossAquaticRecoveryDiagnosticReason.TargetNotAbove;

        case BossAquaticRecoveryObservationState.CoolingDown:
          return BossAquaticRecoveryDiagnosticReason.CoolingDown;

        // Every observation state without a case above falls through to ObservingStall, so such a
        // state cannot be told apart from a real stall observation.
        default:
          return BossAquaticRecoveryDiagnosticReason.ObservingStall;
      }
    }

    /// <summary>Formats finite diagnostics as unavailable rather than an invalid state.</summary>
    internal static string FormatSample(double? value, string unit) {
      // A missing value and a value that fails the Finite check get the same text, so a broken
      // sample is shown as unavailable instead of as a number.
      if (!value.HasValue || !BossAquaticRecoveryMath.Finite(value.Value)) {
        return "unavailable";
      }

      // The format keeps up to three decimals and drops trailing zeros, and the invariant culture
      // keeps the dot separator whatever the machine locale. For example, 1.23456 with unit "m"
      // gives "1.235m", and 2.0 gives "2m".
      return value.Value.ToString("0.###", CultureInfo.InvariantCulture) + unit;
    }

    /// <summary>Returns allocation-free presentation copy for a reason.</summary>
    internal static string Describe(BossAquaticRecoveryDiagnosticReason reason) {
      switch (reason) {
        case BossAquaticRecoveryDiagnosticReason.Disabled:
          return "Recovery is disabled.";

        case BossAquaticRecoveryDiagnosticReason.AuthorityUnavailable:
          return "This object has no active local server authority.";

        case BossAquaticRecoveryDiagnosticReason.AwaitingPublication:
          return "Initial encounter publication is not complete.";

        case BossAquaticRecoveryDiagnosticReason.NotAlive:
          return "A non-living boss cannot acquire recovery motion.";

        case BossAquaticRecoveryDiagnosticReason.NotSpawned:
          return "The boss is not spawned.";

        case BossAquaticRecoveryDiagnosticReason.InactiveEncounter:
          return "The encounter is not in its active lifecycle.";

        case BossAquaticRecoveryDiagnosticReason.IntroductionGrace:
          return "Waiting for introduction grace to end.";

        case BossAquaticRecoveryDiagnosticReason.Staggered:
          return "Motion yields to stagger/suppression.";

        case BossAquaticRecoveryDiagnosticReason.BodyUnavailable:
          return "Requires a dynamic, locally simulated, unheld body outside boat/floating transport.";

        case BossAquaticRecoveryDiagnosticReason.ContextUnavailable:
          return "The runtime context is unavailable.";

        case BossAquaticRecoveryDiagnosticReason.InvalidTime:
          return "The session clock is not usable for this attempt.";

        case BossAquaticRecoveryDiagnosticReason.InvalidObservation:
          return "Depth, position, target identity, time or settings failed observation validation.";

        case BossAquaticRecoveryDiagnosticReason.WorldUnavailable:
          return "The cached physical body or collision-query adapter is unavailable or changed.";

        case BossAquaticRecoveryDiagnosticReason.NoTarget:
          return "No valid living server player with a finite combat anchor is available; water entry is not required.";

        case BossAquaticRecoveryDiagnosticReason.WaterUnavailable:
          return "A finite sampled water height is unavailable.";

        case BossAquaticRecoveryDiagnosticReason.HullUnavailable:
          return "The cached physical hull could not be verified.";

        case BossAquaticRecoveryDiagnosticReason.TooShallow:
          return "Minimum recovery depth has not been reached.";

        case BossAquaticRecoveryDiagnosticReason.TargetNotAbove:
          return "The target or safe water ceiling is not sufficiently above the body.";

        case BossAquaticRecoveryDiagnosticReason.CoolingDown:
          return "Waiting for the bounded retry cooldown; target changes do not bypass it.";

        case BossAquaticRecoveryDiagnosticReason.ObservingStall:
          return "Observing the no-progress window; actual upward progress restarts it.";

        case BossAquaticRecoveryDiagnosticReason.WaitingForAbility:
          return "A stall is pending; waiting for the current ability/dash to finish.";

        case BossAquaticRecoveryDiagnosticReason.SearchingRoute:
          return "A bounded collision-checked route search is in progress.";

        case BossAquaticRecoveryDiagnosticReason.NoClearRoute:
          return "No route was verified within the candidate budget; no teleport or obstacle bypass was attempted.";

        case BossAquaticRecoveryDiagnosticReason.Recovering:
          return "A route was verified and recovery acquired motion; arrival is not yet confirmed.";

        case BossAquaticRecoveryDiagnosticReason.Arrived:
          return "Reached the bounded endpoint/ceiling tolerance, not necessarily the sea surface.";

        case BossAquaticRecoveryDiagnosticReason.TimedOut:
          return "The shared search/movement deadline expired.";

        case BossAquaticRecoveryDiagnosticReason.LateralLimit:
          return "The bounded lateral displacement limit was reached.";

        case BossAquaticRecoveryDiagnosticReason.MotionUnavailable:
          return "The motion planner rejected its current inputs or gravity/acceleration budget.";

        case BossAquaticRecoveryDiagnosticReason.PhysicalStepBlocked:
          return "The next leg or step could not be verified inside collision, water and motion limits.";

        case BossAquaticRecoveryDiagnosticReason.CombatHandoff:
          return "Recovery yields motion to a combat action.";

        case BossAquaticRecoveryDiagnosticReason.Cancelled:
          return "Recovery was cancelled by lifecycle or external handoff.";

        // None and any reason without a case above land here, so such a reason shows this text
        // until it gets its own case.
        default:
          return "No recovery transition.";
      }
    }
  }
}
