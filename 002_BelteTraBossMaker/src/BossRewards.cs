using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// PreserveVanilla is accepted only with an empty Rewards list.
    /// </summary>
    public enum RewardPolicy
    {
        PreserveVanilla = 0,
        ReplaceVanilla = 1,
        AugmentVanilla = 2
    }

    /// <summary>
    /// Only the five sealed types below are accepted. Any other subclass fails validation.
    /// </summary>
    public abstract class BossRewardDefinition { }

    public sealed class VanillaItemReward : BossRewardDefinition
    {
        public string ItemName { get; set; }
        public int Count { get; set; } = 1;
        public float SpawnRadius { get; set; } = 4f;
    }

    public sealed class MoneyReward : BossRewardDefinition
    {
        public int Amount { get; set; }
    }

    public sealed class MultipleReward : BossRewardDefinition
    {
        public IReadOnlyList<BossRewardDefinition> Rewards { get; set; } = new BossRewardDefinition[0];
    }

    /// <summary>
    /// For the item budget only the largest entry counts, multiplied by Rolls, which must lie in 1
    /// to 64.
    /// </summary>
    public sealed class WeightedReward : BossRewardDefinition
    {
        public IReadOnlyList<WeightedRewardEntry> Entries { get; set; } = new WeightedRewardEntry[0];
        public int Rolls { get; set; } = 1;
    }

    public sealed class CustomItemReward : BossRewardDefinition
    {
        public string ProviderId { get; set; }
        public string ItemId { get; set; }
        public int Count { get; set; } = 1;
    }

    public sealed class WeightedRewardEntry
    {
        public BossRewardDefinition Reward { get; set; }
        public float Weight { get; set; }
    }

}
