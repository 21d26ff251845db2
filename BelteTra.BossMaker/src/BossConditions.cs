using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Explicit values fix each comparison's number. Defaults differ by condition: health, distance
    /// and minion count use LessThanOrEqual, while damage taken, defeats, completions and phase
    /// time use GreaterThanOrEqual.
    /// </summary>
    public enum BossNumericComparison
    {
        GreaterThan = 0,
        GreaterThanOrEqual = 1,
        LessThan = 2,
        LessThanOrEqual = 3,
        Equal = 4,
        NotEqual = 5
    }

    public abstract class BossConditionDefinition
    {
        public abstract BossConditionKind Kind { get; }
    }

    public sealed class BossHealthConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.Health;
        /// <summary>
        /// With these defaults, the condition holds at half health or below.
        /// </summary>
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.LessThanOrEqual;

        /// <summary>Finite scalar from 0.0 through 1.0.</summary>
        public float HealthFraction { get; set; } = 0.5f;
    }

    public sealed class BossDamageTakenConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.DamageTaken;
        /// <summary>
        /// With these defaults, any damage of at least 1 satisfies the condition.
        /// </summary>
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.GreaterThanOrEqual;

        /// <summary>Integer comparison baseline. Must be positive.</summary>
        public int Damage { get; set; } = 1;

        /// <summary>Zero is cumulative inside the selected scope.</summary>
        public float WindowSeconds { get; set; }

        public BossConditionScope Scope { get; set; } = BossConditionScope.ActivePhase;
    }

    public sealed class BossPlayerDistanceConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.PlayerDistance;
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.LessThanOrEqual;

        /// <summary>Positive and no greater than 32 gameplay-half-space units.</summary>
        public float Distance { get; set; } = 10.0f;

        /// <summary>Integer; must be positive and no greater than the server player cap.</summary>
        public int RequiredPlayerCount { get; set; } = 1;
    }

    public sealed class BossMinionCountConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.MinionCount;

        /// <summary>Null gathers every known minion; a value must match exactly.</summary>
        public string GroupId { get; set; }
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.LessThanOrEqual;

        /// <summary>Integer count of 0 through 64.</summary>
        public int Count { get; set; }
    }

    public sealed class BossMinionDefeatedConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.MinionDefeated;

        /// <summary>Null selects every valid defeated-event group; otherwise one exact group.</summary>
        public string GroupId { get; set; }
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.GreaterThanOrEqual;

        /// <summary>Integer count of 0 through 64.</summary>
        public int Count { get; set; } = 1;

        /// <summary>Required for sliding windows, including Attempt; Encounter remains cumulative.</summary>
        public float WindowSeconds { get; set; }

        public BossConditionScope Scope { get; set; } = BossConditionScope.ActivePhase;
    }

    public sealed class BossAbilityCompletedConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.AbilityCompleted;
        public string AbilityId { get; set; } = string.Empty;
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.GreaterThanOrEqual;

        /// <summary>Integer completed lifecycles: 0 through 64.</summary>
        public int Count { get; set; } = 1;

        /// <summary>Required for sliding windows, including Attempt; Encounter remains cumulative.</summary>
        public float WindowSeconds { get; set; }

        public BossConditionScope Scope { get; set; } = BossConditionScope.ActivePhase;
    }

    public sealed class BossTimeInPhaseConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.TimeInPhase;
        public BossNumericComparison Comparison { get; set; } = BossNumericComparison.GreaterThanOrEqual;

        /// <summary>Finite non-negative seconds, at most 86,400.</summary>
        public float Seconds { get; set; } = 1.0f;
    }

    public sealed class BossHookedConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.BossHooked;

        /// <summary>Nullable: null means no lifecycle state is required.</summary>
        public BossHookLifecycleState? RequiredState { get; set; } = BossHookLifecycleState.Hooked;

        /// <summary>Zero requires current state; positive requires at least this continuous state time.</summary>
        public float MinimumContinuousSeconds { get; set; }
    }

    public sealed class BossAllConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.All;
        /// <summary>
        /// Defaults to the shared empty array, never null, so the children can be enumerated
        /// without a null check.
        /// </summary>
        public IReadOnlyList<BossConditionDefinition> Conditions { get; set; } =
            Array.Empty<BossConditionDefinition>();
    }

    public sealed class BossAnyConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.Any;
        /// <summary>
        /// Same empty-array default as the All condition.
        /// </summary>
        public IReadOnlyList<BossConditionDefinition> Conditions { get; set; } =
            Array.Empty<BossConditionDefinition>();
    }

    public sealed class BossNotConditionDefinition : BossConditionDefinition
    {
        public override BossConditionKind Kind => BossConditionKind.Not;
        public BossConditionDefinition Condition { get; set; }
    }
}
