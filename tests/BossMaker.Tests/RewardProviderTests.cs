/*
 * Tests the custom reward provider registry and how a boss's rewards are checked against it.
 * Providers register by ProviderId before the registry is ready; reserved, duplicate and
 * post-ready registrations throw. When the runtime processes a boss, each CustomItemReward must
 * name a registered provider that implements ICustomBossRewardProviderPreflight and whose
 * CanResolve accepts the item. Otherwise the boss fails with that reason. ItemsProvider resolves a
 * fixed item list, and BlindProvider lacks the preflight interface.
 */
using System;
using System.Linq;
using BelteTra.BossMaker;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class RewardProviderTests : HostTest
{
    /// <summary>A content mod's provider that knows a fixed set of item ids.</summary>
    private sealed class ItemsProvider : ICustomBossRewardProvider, ICustomBossRewardProviderPreflight
    {
        /// <summary>
        /// Item ids this provider accepts, matched exactly with Contains.
        /// </summary>
        private readonly string[] _items;

        public ItemsProvider(string providerId, params string[] items)
        {
            ProviderId = providerId;
            _items = items;
        }

        public string ProviderId { get; }

        /// <summary>
        /// Gives an empty message for a known id and "no such item" otherwise, and reports success
        /// by the message being empty; that text is appended to the boss's failure message.
        /// </summary>
        public bool CanResolve(string itemId, out string message)
        {
            message = _items.Contains(itemId) ? string.Empty : "no such item";
            return message.Length == 0;
        }

        /// <summary>
        /// Always succeeds and spawns nothing; the tests here stop at registration.
        /// </summary>
        public bool TrySpawn(string itemId, int count, Vector3 position, int deterministicSeed, out string message)
        {
            message = string.Empty;
            return true;
        }
    }

    /// <summary>A provider without the preflight contract.</summary>
    private sealed class BlindProvider : ICustomBossRewardProvider
    {
        public string ProviderId => "mymod.blind";

        public bool TrySpawn(string itemId, int count, Vector3 position, int deterministicSeed, out string message)
        {
            message = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Builds the two-phase shark, sets AugmentVanilla and the given rewards, and registers it; the
    /// rewards are only checked once the runtime steps.
    /// </summary>
    internal static BossRegistrationHandle RegisterWithRewards(string id, params BossRewardDefinition[] rewards)
    {
        BossDefinition definition = RegistrationTests.Shark(id);
        definition.RewardPolicy = RewardPolicy.AugmentVanilla;
        definition.Rewards = rewards;
        return BossRegistry.Register(definition);
    }

    [Fact]
    public void ABossWhoseRewardsNameTwoProvidersRegisters()
    {
        var gems = new ItemsProvider("mymod.gems", "ruby", "opal");
        BossRewardProviders.Register(gems);
        BossRewardProviders.Register(new ItemsProvider("mymod.relics", "idol"));
        // A MultipleReward nests rewards, and each nested CustomItemReward is checked against its
        // own provider.
        BossRegistrationHandle handle = RegisterWithRewards("tests.treasure_shark", new MultipleReward
        {
            Rewards = new BossRewardDefinition[]
            {
                new CustomItemReward { ProviderId = "mymod.gems", ItemId = "ruby", Count = 2 },
                new CustomItemReward { ProviderId = "mymod.relics", ItemId = "idol" },
            },
        });

        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.Equal(BossRegistrationState.Registered, handle.State);
        // TryGet hands back the very instance that was registered.
        Assert.True(BossRewardProviders.TryGet("mymod.gems", out ICustomBossRewardProvider found));
        Assert.Same(gems, found);
    }

    [Fact]
    public void ReservedDuplicateAndLateProviderRegistrationsAreRefused()
    {
        BossRewardProviders.Register(new ItemsProvider("mymod.gems"));

        // BuiltInProviderId is reserved, so registering any provider under it throws.
        var reserved = Assert.Throws<InvalidOperationException>(() => BossRewardProviders.Register(new ItemsProvider(BossRewardProviders.BuiltInProviderId)));
        var duplicate = Assert.Throws<InvalidOperationException>(() => BossRewardProviders.Register(new ItemsProvider("mymod.gems")));
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        // Once the registry is ready, provider registration is sealed too, and the refused
        // provider is not stored.
        var late = Assert.Throws<InvalidOperationException>(() => BossRewardProviders.Register(new ItemsProvider("mymod.relics")));

        Assert.Contains("reserved", reserved.Message);
        Assert.Equal("Reward provider 'mymod.gems' is already registered.", duplicate.Message);
        Assert.Contains("sealed", late.Message);
        Assert.False(BossRewardProviders.TryGet("mymod.relics", out _));
    }

    [Fact]
    public void ARewardNoProviderCanResolveFailsItsBoss()
    {
        BossRewardProviders.Register(new ItemsProvider("mymod.relics", "idol"));
        BossRewardProviders.Register(new BlindProvider());
        // Three bosses fail for three distinct reasons: a registered provider that cannot resolve
        // the item, a provider id nobody registered, and a provider without preflight.
        BossRegistrationHandle unknownItem = RegisterWithRewards("tests.ruby_shark", new CustomItemReward { ProviderId = "mymod.relics", ItemId = "ruby" });
        BossRegistrationHandle unknownProvider = RegisterWithRewards("tests.coin_shark", new CustomItemReward { ProviderId = "mymod.coins", ItemId = "gold" });
        BossRegistrationHandle noPreflight = RegisterWithRewards("tests.blind_shark", new CustomItemReward { ProviderId = "mymod.blind", ItemId = "idol" });

        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.Equal("Custom reward provider 'mymod.relics' cannot resolve item 'ruby': no such item", unknownItem.Message);
        Assert.Equal("Custom reward provider 'mymod.coins' is not registered.", unknownProvider.Message);
        Assert.Contains("does not implement the required ICustomBossRewardProviderPreflight contract", noPreflight.Message);
        Assert.All(new[] { unknownItem, unknownProvider, noPreflight }, handle => Assert.Equal(BossRegistrationState.Failed, handle.State));
    }
}
