/*
 * Captures the players an ability may target and picks one target by fixed rules.
 * AbilityPlayerCapture holds the eligible candidates in a fixed order, the number of players
 * observed and a count for each ineligibility reason. DeterministicAbilityTargetResolver.TrySelect
 * keeps candidates that have a finite position and lie within planar range of the boss. It then
 * takes the nearest, the farthest or a seeded pick, and locks that candidate's position.
 * DiagnoseFailure turns a capture into a failure kind and message, checking in a fixed order. Both
 * use only their arguments, so equal inputs give equal results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Scene-observed ability target identity at the moment a cast captures its origin.
/// </summary>
internal sealed class AbilityTargetCandidate
{
    internal AbilityTargetCandidate(string entityId, int? networkObjectId, Vector3 position, object? runtimeEntity = null)
    {
        // Blank IDs are rejected because EntityId is the first sort key in captures and selection,
        // and it is the identity matched later by player resolution.
        if (string.IsNullOrWhiteSpace(entityId)) throw new ArgumentException("Entity ID is required.", nameof(entityId));
        EntityId = entityId;
        NetworkObjectId = networkObjectId;
        Position = position;
        RuntimeEntity = runtimeEntity;
    }

    internal string EntityId { get; }
    internal int? NetworkObjectId { get; }
    internal Vector3 Position { get; }
    internal object? RuntimeEntity { get; }
    /// <summary>
    /// Only identity is carried over; Position and RuntimeEntity are dropped from the reference.
    /// </summary>
    internal EncounterEntityReference ToReference() => new(EntityId, NetworkObjectId);
}

internal sealed class AbilityTargetSelection
{
    internal AbilityTargetSelection(AbilityTargetCandidate candidate, Vector3 lockedPosition)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        // TrySelect always passes the chosen candidate's own Position here (the boss's for Self),
        // so this is the position captured at selection time.
        LockedPosition = lockedPosition;
    }

    internal AbilityTargetCandidate Candidate { get; }
    internal Vector3 LockedPosition { get; }
}

/// <summary>Bounded, immutable Player snapshot plus capture-specific eligibility counts.</summary>
internal sealed class AbilityPlayerCapture
{
    internal AbilityPlayerCapture(System.Collections.Generic.IReadOnlyList<AbilityTargetCandidate> eligibleCandidates, int observedPlayerCount, System.Collections.Generic.IReadOnlyDictionary<AbilityPlayerIneligibilityReason, int>? ineligibilityReasons = null, bool captureFailed = false)
    {
        if (eligibleCandidates is null) throw new ArgumentNullException(nameof(eligibleCandidates));
        if (observedPlayerCount < 0) throw new ArgumentOutOfRangeException(nameof(observedPlayerCount));

        // Null entries are dropped. Sorting by ordinal EntityId, then NetworkObjectId with a
        // missing ID placed after present ones, makes the order independent of scene enumeration
        // order.
        EligibleCandidates = eligibleCandidates.Where(value => value is not null)
            .OrderBy(value => value.EntityId, StringComparer.Ordinal)
            .ThenBy(value => value.NetworkObjectId ?? int.MaxValue)
            .ToArray();
        ObservedPlayerCount = observedPlayerCount;
        CaptureFailed = captureFailed;
        // Only positive counts are kept, in a new dictionary, so later changes to the caller's
        // dictionary do not show here.
        var positiveReasons = new Dictionary<AbilityPlayerIneligibilityReason, int>();
        if (ineligibilityReasons is not null)
        {
            foreach (var value in ineligibilityReasons)
            {
                if (value.Value > 0) positiveReasons[value.Key] = value.Value;
            }
        }
        IneligibilityReasons = positiveReasons;
    }

    internal IReadOnlyList<AbilityTargetCandidate> EligibleCandidates { get; }
    internal int ObservedPlayerCount { get; }
    internal IReadOnlyDictionary<AbilityPlayerIneligibilityReason, int> IneligibilityReasons { get; }
    internal bool CaptureFailed { get; }
}

internal readonly struct AbilityTargetFailureDiagnostic
{
    internal AbilityTargetFailureDiagnostic(AbilityTargetFailureKind kind, string message)
    {
        Kind = kind; Message = message ?? string.Empty;
    }

    internal AbilityTargetFailureKind Kind { get; }
    internal string Message { get; }
}

/// <summary>
/// Pure target selection without scene objects, network clients, time, or ambient randomness.
/// </summary>
internal static class DeterministicAbilityTargetResolver
{
    /// <summary>
    /// Reasons past this many are summed into a single "other" entry by FormatIneligibilityReasons.
    /// </summary>
    private const int MaximumReportedIneligibilityReasons = 5;

    internal static bool TrySelect(
        BossTargetSelectorDefinition selector,
        AbilityTargetCandidate boss,
        IReadOnlyList<AbilityTargetCandidate> candidates,
        int encounterSeed,
        string phaseId,
        string abilityId,
        int attemptOrdinal,
        out AbilityTargetSelection? selection)
    {
        if (selector is null) throw new ArgumentNullException(nameof(selector));
        if (boss is null) throw new ArgumentNullException(nameof(boss));
        if (candidates is null) throw new ArgumentNullException(nameof(candidates));

        // Self ignores the candidates and the range and always succeeds, locked on the boss's
        // position.
        if (selector.Kind == BossTargetSelectorKind.Self)
        {
            selection = new AbilityTargetSelection(boss, boss.Position);
            return true;
        }
        // A MaximumRange of zero or less means no limit. Otherwise it is squared in double and
        // compared with squared planar distance, so no square root is needed. For example, a range
        // of 10 gives 100, and a candidate at dx=6, dz=8, dy=50 scores 100 and stays in range.
        double maximumSquared = selector.MaximumRange <= 0f ? double.PositiveInfinity : (double)selector.MaximumRange * selector.MaximumRange;
        // This ordinal order is the base that RandomPlayer indexes into. It also decides ties that
        // remain after the nearest and farthest sorts.
        var ranked = candidates
            .Where(value => value is not null && IsFinite(value.Position))
            .Select(value => new RankedCandidate(value, PlanarSquared(value.Position - boss.Position)))
            .Where(value => value.DistanceSquared <= maximumSquared)
            .OrderBy(value => value.Candidate.EntityId, StringComparer.Ordinal)
            .ThenBy(value => value.Candidate.NetworkObjectId ?? int.MaxValue)
            .ToArray();
        // No ranked candidates can mean an empty input, only non-finite positions, or everyone out
        // of range. All of these return false with a null selection.
        if (ranked.Length == 0)
        {
            selection = null;
            return false;
        }

        // RandomPlayer scales the seeded sample by the candidate count and truncates it. With 3
        // candidates, a sample of 0.74 gives 2.22 and so index 2. Math.Min keeps the index within
        // the array. The ":target" suffix and attemptOrdinal vary the sampling key, and unknown
        // kinds throw.
        var chosen = selector.Kind switch
        {
            BossTargetSelectorKind.NearestPlayer => ranked
                .OrderBy(value => value.DistanceSquared)
                .ThenBy(value => value.Candidate.EntityId, StringComparer.Ordinal)
                .First(),
            BossTargetSelectorKind.FarthestPlayer => ranked
                .OrderByDescending(value => value.DistanceSquared)
                .ThenBy(value => value.Candidate.EntityId, StringComparer.Ordinal)
                .First(),
            BossTargetSelectorKind.RandomPlayer => ranked[Math.Min(ranked.Length - 1,
                (int)(DeterministicAbilityScheduler.DeterministicProbabilitySample(encounterSeed, phaseId, abilityId + ":target", 0, attemptOrdinal) * ranked.Length))],
            _ => throw new ArgumentOutOfRangeException(nameof(selector.Kind)),
        };
        selection = new AbilityTargetSelection(chosen.Candidate, chosen.Candidate.Position);
        return true;
    }

    /// <summary>
    /// The checks run in order and the first match wins: Self, a failed capture, no players, no
    /// eligible players, range, and then the unclassified fallback.
    /// </summary>
    internal static AbilityTargetFailureDiagnostic DiagnoseFailure(BossTargetSelectorDefinition selector, AbilityTargetCandidate boss, AbilityPlayerCapture capture)
    {
        if (selector is null) throw new ArgumentNullException(nameof(selector));
        if (boss is null) throw new ArgumentNullException(nameof(boss));
        if (capture is null) throw new ArgumentNullException(nameof(capture));
        if (selector.Kind == BossTargetSelectorKind.Self)
        {
            return new AbilityTargetFailureDiagnostic(AbilityTargetFailureKind.None, string.Empty);
        }
        if (capture.CaptureFailed)
        {
            return new AbilityTargetFailureDiagnostic(
                AbilityTargetFailureKind.PlayerCaptureFailed,
                "the authoritative Player snapshot could not be inspected completely; selection failed closed");
        }
        if (capture.ObservedPlayerCount == 0)
        {
            return new AbilityTargetFailureDiagnostic(
                AbilityTargetFailureKind.NoPlayersFound,
                "no Player objects were found in the authoritative scene snapshot");
        }
        if (capture.EligibleCandidates.Count == 0)
        {
            return new AbilityTargetFailureDiagnostic(
                AbilityTargetFailureKind.PlayersIneligible,
                capture.ObservedPlayerCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " Player object(s) were found, but none was server-eligible" + FormatIneligibilityReasons(capture.IneligibilityReasons));
        }
        // The nearest horizontal distance and the smallest vertical gap are separate minima and
        // may come from different players. This branch is reached only when at least one eligible
        // candidate has a finite position. Otherwise control falls through to Unclassified.
        if (selector.MaximumRange > 0f)
        {
            double nearestHorizontalDistance = double.PositiveInfinity;
            double smallestVerticalSeparation = double.PositiveInfinity;
            foreach (var candidate in capture.EligibleCandidates)
            {
                if (candidate is null || !IsFinite(candidate.Position)) continue;
                var delta = candidate.Position - boss.Position;
                nearestHorizontalDistance = Math.Min(nearestHorizontalDistance, Math.Sqrt(PlanarSquared(delta)));
                smallestVerticalSeparation = Math.Min(smallestVerticalSeparation, Math.Abs((double)delta.y));
            }
            if (!double.IsInfinity(nearestHorizontalDistance) && !double.IsInfinity(smallestVerticalSeparation))
            {
                return new AbilityTargetFailureDiagnostic(
                    AbilityTargetFailureKind.EligiblePlayersOutsideMaximumRange,
                    capture.EligibleCandidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " server-eligible Player object(s) were all outside planar MaximumRange="
                    + FormatDistance(selector.MaximumRange) + "m (minimum horizontal distance="
                    + FormatDistance(nearestHorizontalDistance) + "m; minimum absolute vertical separation="
                    + FormatDistance(smallestVerticalSeparation) + "m; vertical separation does not affect range selection)");
            }
        }
        // This fallback is also reached when there is no range limit but eligible players exist.
        return new AbilityTargetFailureDiagnostic(
            AbilityTargetFailureKind.Unclassified,
            "target selection failed closed for a bounded, unclassified reason (observed="
            + capture.ObservedPlayerCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ", eligible=" + capture.EligibleCandidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
    }

    /// <summary>
    /// Positive counts are ordered by the numeric value of the enum, and the first five are
    /// labelled. With seven reasons, the output is five labelled entries plus "other=" holding the
    /// sum of the last two. The leading space is there because the result is appended straight
    /// after a sentence.
    /// </summary>
    private static string FormatIneligibilityReasons(IReadOnlyDictionary<AbilityPlayerIneligibilityReason, int> reasons)
    {
        var ordered = reasons.Where(pair => pair.Value > 0)
                                     .OrderBy(pair => (int)pair.Key).ToArray();
        if (ordered.Length == 0) return " (reason unavailable)";
        var displayed = ordered.Take(MaximumReportedIneligibilityReasons)
                               .Select(pair => ReasonLabel(pair.Key) + "=" + pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                               .ToList();
        if (ordered.Length > MaximumReportedIneligibilityReasons)
        {
            int other = ordered.Skip(MaximumReportedIneligibilityReasons).Sum(pair => pair.Value);
            displayed.Add("other=" + other.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return " (" + string.Join("; ", displayed) + ")";
    }

    /// <summary>
    /// Enum values without a label here are shown as "unknown".
    /// </summary>
    private static string ReasonLabel(AbilityPlayerIneligibilityReason reason) => reason switch
    {
        AbilityPlayerIneligibilityReason.MissingVitals => "missing vitals",
        AbilityPlayerIneligibilityReason.NonPositiveHealth => "non-positive health",
        AbilityPlayerIneligibilityReason.ServerNotInitialized => "server not initialized",
        AbilityPlayerIneligibilityReason.MissingOwner => "missing owner",
        AbilityPlayerIneligibilityReason.OwnerInvalid => "invalid owner",
        AbilityPlayerIneligibilityReason.OwnerInactive => "inactive owner",
        AbilityPlayerIneligibilityReason.OwnerDisconnecting => "disconnecting owner",
        AbilityPlayerIneligibilityReason.NonFinitePosition => "non-finite position",
        _ => "unknown",
    };

    /// <summary>
    /// Prints up to three decimals in invariant culture, so 3.14159 becomes "3.142" and 12.5
    /// becomes "12.5".
    /// </summary>
    private static string FormatDistance(double value)
        => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Height is ignored. Squaring in double avoids losing float precision on large offsets.
    /// </summary>
    private static double PlanarSquared(Vector3 value) => (double)value.x * value.x + (double)value.z * value.z;

    /// <summary>
    /// Exposes the finiteness check used by TrySelect and DiagnoseFailure to other code.
    /// </summary>
    internal static bool IsFinitePosition(Vector3 value) => IsFinite(value);

    private static bool IsFinite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
           && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
           && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    /// <summary>
    /// Pairs each candidate with its squared planar distance, so the distance is computed once and
    /// reused by the range filter and the nearest and farthest sorts.
    /// </summary>
    private readonly struct RankedCandidate
    {
        internal RankedCandidate(AbilityTargetCandidate candidate, double distanceSquared)
        {
            Candidate = candidate;
            DistanceSquared = distanceSquared;
        }

        internal AbilityTargetCandidate Candidate { get; }
        internal double DistanceSquared { get; }
    }
}
