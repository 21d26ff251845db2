using System;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Reward policy decisions for bosses that own BossMaker rewards.
/// </summary>
internal static class RewardPolicyRuntime
{
    /// <summary>
    /// PreserveVanilla, AugmentVanilla and any unknown value preserve vanilla rewards.
    /// ReplaceVanilla never does.
    /// </summary>
    internal static bool ShouldPreserveVanilla(BossDefinition definition)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));

        switch (definition.RewardPolicy)
        {
            case RewardPolicy.PreserveVanilla:
            case RewardPolicy.AugmentVanilla:
                return true;
            case RewardPolicy.ReplaceVanilla:
                return false;
            default:
                return true;
        }
    }

    internal static bool ShouldSuppressVanilla(BossDefinition definition)
    {
        return !ShouldPreserveVanilla(definition);
    }

    /// <summary>
    /// BossMaker rewards are delivered under every policy except PreserveVanilla, so AugmentVanilla
    /// delivers both kinds.
    /// </summary>
    internal static bool ShouldDeliverBossMakerRewards(BossDefinition definition)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        return definition.RewardPolicy != RewardPolicy.PreserveVanilla;
    }

    /// <summary>
    /// Matches by reference against each boss's top-level rewards only, so a child nested in a
    /// Multiple or Weighted reward finds no owner. A null reward returns false.
    /// </summary>
    internal static bool TryGetOwningDefinition(BossRewardDefinition reward, out BossDefinition definition)
    {
        if (reward != null)
        {
            foreach (BossRegistrationHandle handle in BossRegistry.RegistrationSnapshot)
            {
                BossDefinition candidate = handle.RuntimeDefinition;
                for (int i = 0; i < candidate.Rewards.Count; i++)
                {
                    if (ReferenceEquals(candidate.Rewards[i], reward))
                    {
                        definition = candidate;
                        return true;
                    }
                }
            }
        }
        definition = null;
        return false;
    }
}
