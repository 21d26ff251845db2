/*
 * Freezes the inputs that reactive boss conditions read into one immutable snapshot, normalizing
 * them at construction so readers need no null or range checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossReactiveConditionFrame
{
    internal BossReactiveConditionFrame(
        float healthFraction,
        IEnumerable<float> playerDistances,
        IReadOnlyDictionary<string, int> liveMinionsByGroup,
        BossHookStateSnapshot hookState,
        double? continuouslyHookedSinceServerTime)
    {
        // Clamps to the 0–1 range, so 1.4 becomes 1 and -0.2 becomes 0.
        HealthFraction = Math.Max(0f, Math.Min(1f, healthFraction));
        // A null input becomes empty, and {5, NaN, -1, 2} becomes {2, 5}, so the first entry is
        // the nearest player.
        PlayerDistances = (playerDistances ?? Array.Empty<float>())
            .Where(IsFinite)
            .OrderBy(value => value)
            .ToArray();
        // Copied with ordinal keys, so later changes to the caller's dictionary do not show up
        // here.
        LiveMinionsByGroup = liveMinionsByGroup is null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : new Dictionary<string, int>(
                liveMinionsByGroup,
                StringComparer.Ordinal);
        HookState = hookState;
        ContinuouslyHookedSinceServerTime = continuouslyHookedSinceServerTime;
    }

    internal float HealthFraction { get; }
    internal IReadOnlyList<float> PlayerDistances { get; }
    internal IReadOnlyDictionary<string, int> LiveMinionsByGroup { get; }
    internal BossHookStateSnapshot HookState { get; }
    internal double? ContinuouslyHookedSinceServerTime { get; }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value)
               && !float.IsInfinity(value)
               && value >= 0f;
    }
}
