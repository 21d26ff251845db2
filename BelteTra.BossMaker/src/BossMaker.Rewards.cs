/*
 * Describes rewards as settable data objects. Each concrete type reports a fixed Kind, and
 * MultipleReward and WeightedReward hold nested rewards, so a reward can form a tree.
 */
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Only the five sealed reward types are accepted. Any other subclass fails validation.
    /// </summary>
    public abstract class BossRewardDefinition
    {
        /// <summary>
        /// Kind has no setter and is fixed by each concrete class, so a reward's category cannot
        /// disagree with its type.
        /// </summary>
        public abstract BossRewardKind Kind { get; }
    }

    public sealed class VanillaItemReward : BossRewardDefinition
    {
        public override BossRewardKind Kind => BossRewardKind.VanillaItem;
        public string ItemName { get; set; } = string.Empty;
        public int Count { get; set; } = 1;
        public float SpawnRadius { get; set; } = 1.5f;
    }

    public sealed class MoneyReward : BossRewardDefinition
    {
        public override BossRewardKind Kind => BossRewardKind.Money;
        public int Amount { get; set; }
    }

    public sealed class MultipleReward : BossRewardDefinition
    {
        public override BossRewardKind Kind => BossRewardKind.Multiple;
        /// <summary>
        /// Collections default to empty arrays instead of null, so an unset reward list reads as
        /// empty.
        /// </summary>
        public IReadOnlyList<BossRewardDefinition> Rewards { get; set; } =
            new BossRewardDefinition[0];
    }

    public sealed class WeightedRewardEntry
    {
        public BossRewardDefinition Reward { get; set; }
        /// <summary>
        /// Weight defaults to 1, so entries left unweighted count equally.
        /// </summary>
        public float Weight { get; set; } = 1f;
    }

    public sealed class WeightedReward : BossRewardDefinition
    {
        public override BossRewardKind Kind => BossRewardKind.Weighted;
        /// <summary>
        /// Rolls defaults to one, so an unconfigured weighted reward rolls once.
        /// </summary>
        public int Rolls { get; set; } = 1;
        public IReadOnlyList<WeightedRewardEntry> Entries { get; set; } =
            new WeightedRewardEntry[0];
    }
}
