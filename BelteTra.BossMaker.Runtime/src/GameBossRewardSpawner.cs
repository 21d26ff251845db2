/*
 * Checks and spawns Boss reward trees made of vanilla items, custom provider items, nested lists
 * and weighted rolls. CanHandle walks a reward ahead of time and reports the first unsupported or
 * unresolvable part; TrySpawn walks it again and places items through the item adapter. Rewards
 * owned by a Boss whose policy preserves vanilla rewards are accepted and skipped by both.
 * Spawning uses one seeded random sequence for the whole tree, so the same seed and reward give
 * the same rolls and positions.
 */
using System;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>Spawns rewards only through exact live game prefabs owned by this integration.</summary>
internal sealed class GameBossRewardSpawner : IBossRewardSpawner
{
    private readonly IGameRegistryAdapter _registry;
    private readonly IItemSpawnAdapter _items;

    internal GameBossRewardSpawner(IGameRegistryAdapter registry, IItemSpawnAdapter items)
    {
        _registry = registry;
        _items = items;
    }

    /// <summary>
    /// Recurses through nested rewards and stops at the first failing child, whose error is
    /// returned as is.
    /// </summary>
    internal bool CanHandle(BossRewardDefinition reward, out string error)
    {
        error = string.Empty;
        // A reward that will not be delivered under its owner's policy passes without checking its
        // contents.
        if (RewardPolicyRuntime.TryGetOwningDefinition(reward, out BossDefinition owner) &&
            !RewardPolicyRuntime.ShouldDeliverBossMakerRewards(owner))
            return true;
        switch (reward)
        {
            case VanillaItemReward vanilla:
                if (_registry.GetSpawnableItem(vanilla.ItemName) == null) { error = $"Vanilla reward item '{vanilla.ItemName}' was not found in GameInfo."; return false; }
                break;
            case MoneyReward _:
                error = "MoneyReward is disabled because a safe player target is not available on every server topology.";
                return false;
            case CustomItemReward custom:
                if (!BossRewardProviders.TryGet(custom.ProviderId, out ICustomBossRewardProvider provider)) { error = $"Custom reward provider '{custom.ProviderId}' is not registered."; return false; }
                if (!(provider is ICustomBossRewardProviderPreflight preflight)) { error = $"Custom reward provider '{custom.ProviderId}' does not implement the required {nameof(ICustomBossRewardProviderPreflight)} contract."; return false; }
                // A provider may give a reason; the message includes it only when it is not blank.
                try { if (!preflight.CanResolve(custom.ItemId, out string reason)) { error = string.IsNullOrWhiteSpace(reason) ? $"Custom reward provider '{custom.ProviderId}' cannot resolve item '{custom.ItemId}'." : $"Custom reward provider '{custom.ProviderId}' cannot resolve item '{custom.ItemId}': {reason}"; return false; } }
                catch (Exception exception) { error = $"Custom reward provider '{custom.ProviderId}' preflight failed safely: {exception.GetType().Name}: {exception.Message}"; return false; }
                break;
            case MultipleReward multiple:
                // An empty list is rejected here even though spawning it would do nothing.
                if (multiple.Rewards.Count == 0) { error = "MultipleReward requires at least one effective child reward."; return false; }
                foreach (BossRewardDefinition child in multiple.Rewards)
                    if (!CanHandle(child, out error)) return false;
                break;
            case WeightedReward weighted:
                if (weighted.Entries.Count == 0) { error = "WeightedReward requires at least one effective entry."; return false; }
                foreach (WeightedRewardEntry entry in weighted.Entries)
                    if (entry.Reward == null || !CanHandle(entry.Reward, out error)) return false;
                break;
            default:
                error = $"Unsupported reward type {reward.GetType().FullName}.";
                return false;
        }
        return true;
    }

    /// <summary>
    /// Exceptions from anywhere in the tree are turned into a false result with the exception
    /// message.
    /// </summary>
    public bool TrySpawn(BossRewardDefinition reward, Vector3 position, int deterministicSeed, out string message)
    {
        if (RewardPolicyRuntime.TryGetOwningDefinition(reward, out BossDefinition owner) &&
            !RewardPolicyRuntime.ShouldDeliverBossMakerRewards(owner))
        {
            message = "BossMaker rewards skipped by PreserveVanilla policy.";
            return true;
        }
        try { return TrySpawnCore(reward, position, new System.Random(deterministicSeed), deterministicSeed, out message); }
        catch (Exception exception) { message = "Reward action failed: " + exception.Message; return false; }
    }

    /// <summary>
    /// The shared random advances across the whole tree, so sibling order changes later rolls; seed
    /// is passed only to custom providers, with seed + i + 1 for the i-th child or roll.
    /// </summary>
    private bool TrySpawnCore(BossRewardDefinition reward, Vector3 position, System.Random random, int seed, out string message)
    {
        switch (reward)
        {
            case VanillaItemReward vanilla:
                Item prefab = _registry.GetSpawnableItem(vanilla.ItemName);
                if (prefab == null) { message = $"Vanilla item '{vanilla.ItemName}' was not found."; return false; }
                // Items spawned before a failure stay in the world; the call reports the failure.
                for (int i = 0; i < vanilla.Count; i++)
                {
                    double angle = random.NextDouble() * Math.PI * 2.0;
                    // The square root spreads points evenly over the disk instead of bunching them
                    // at the centre: a roll of 0.25 lands at half the SpawnRadius. Each item also
                    // starts 0.5 above the given position.
                    double radius = Math.Sqrt(random.NextDouble()) * vanilla.SpawnRadius;
                    Vector3 delta = new Vector3((float)Math.Cos(angle) * (float)radius, 0.5f, (float)Math.Sin(angle) * (float)radius);
                    Vector3 target = position + delta;
                    if (!IsFinite(target)) { message = "Reward position left finite world space."; return false; }
                    if (!_items.TrySpawn(prefab, target, Quaternion.identity, out _, out message)) return false;
                }
                message = $"Spawned {vanilla.Count}x {vanilla.ItemName}.";
                return true;

            case MultipleReward multiple:
                for (int i = 0; i < multiple.Rewards.Count; i++)
                    if (!TrySpawnCore(multiple.Rewards[i], position, random, seed + i + 1, out message)) return false;
                message = "Spawned multiple rewards.";
                return true;

            case WeightedReward weighted:
                for (int i = 0; i < weighted.Rolls; i++)
                {
                    // Walks the cumulative weights: with weights 1 and 3 the total is 4, a roll of
                    // 0.5 gives cursor 2, which stays positive after subtracting 1 and reaches -2
                    // after subtracting 3, so the second entry is chosen.
                    double total = 0;
                    foreach (WeightedRewardEntry entry in weighted.Entries) total += entry.Weight;
                    double cursor = random.NextDouble() * total;
                    WeightedRewardEntry selected = null;
                    foreach (WeightedRewardEntry entry in weighted.Entries)
                    {
                        cursor -= entry.Weight;
                        if (cursor <= 0) { selected = entry; break; }
                    }
                    // If rounding leaves the cursor positive after every entry, the last entry is
                    // used.
                    selected = selected ?? weighted.Entries[weighted.Entries.Count - 1];
                    if (selected.Reward == null) { message = "Weighted reward selected a null entry."; return false; }
                    if (!TrySpawnCore(selected.Reward, position, random, seed + i + 1, out message)) return false;
                }
                message = "Spawned weighted reward rolls.";
                return true;

            case CustomItemReward custom:
                if (!BossRewardProviders.TryGet(custom.ProviderId, out ICustomBossRewardProvider provider)) { message = $"Custom reward provider '{custom.ProviderId}' is unavailable."; return false; }
                return provider.TrySpawn(custom.ItemId, custom.Count, position, seed, out message);

            case MoneyReward _:
                message = "MoneyReward is not safely supported by this game build.";
                return false;
            default:
                message = $"Unsupported reward type {reward.GetType().FullName}.";
                return false;
        }
    }

    private static bool IsFinite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
        && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
}
