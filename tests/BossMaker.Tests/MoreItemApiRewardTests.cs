using System.Linq;
using System.Reflection;
using BelteTra.BossMaker;
using BelteTra.ItemAPI;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>
/// With the MoreItemAPI mod installed: the host example loads it (--moreitemapi) before the plug-in starts.
/// </summary>
public sealed class MoreItemApiRewardTests : HostTest
{
    static MoreItemApiRewardTests() => Assembly.Load("MoreItemAPI");

    private static global::Item Pearl()
    {
        var root = new GameObject("ModItems");
        root.SetActive(false);
        var pearl = new GameObject("Pearl");
        pearl.transform.SetParent(root.transform, false);
        pearl.AddComponent<NetworkObject>();
        global::Item item = pearl.AddComponent<global::Item>();
        ItemRegistry.Register("example.items", "pearl", item);
        return item;
    }

    [Fact]
    public void TheOptionalProviderResolvesAndSpawnsAMoreItemApiItem()
    {
        Pearl();
        BossRegistrationHandle pearlShark = RewardProviderTests.RegisterWithRewards("tests.pearl_shark",
            new CustomItemReward { ProviderId = "htf-moreitemapi", ItemId = "example.items:pearl" });
        BossRegistrationHandle shellShark = RewardProviderTests.RegisterWithRewards("tests.shell_shark",
            new CustomItemReward { ProviderId = "htf-moreitemapi", ItemId = "example.items:shell" });
        StartHost();

        Assert.Equal(BossRegistrationState.Registered, pearlShark.State);
        Assert.Equal("Custom reward provider 'htf-moreitemapi' cannot resolve item 'example.items:shell': HTF MoreItemAPI item 'example.items:shell' is not registered.",
            shellShark.Message);
        Assert.True(BossRewardProviders.TryGet("htf-moreitemapi", out ICustomBossRewardProvider provider));
        Assert.True(provider.TrySpawn("example.items:pearl", 2, new Vector3(0f, 0f, 3f), 7, out string message), message);
        Assert.Equal(2, global::Item.ServerItems.Count(item => item.name.StartsWith("Pearl")));
    }

    [Fact]
    public void AnItemIdWithoutModGuidOrAnItemNoLongerInTheGameIsNotResolved()
    {
        global::Item pearl = Pearl();
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        Assert.True(BossRewardProviders.TryGet("htf-moreitemapi", out ICustomBossRewardProvider provider));
        var preflight = (ICustomBossRewardProviderPreflight)provider;

        Assert.False(preflight.CanResolve("pearl", out string bare));
        global::GameInfo.AllItems.Remove(pearl);
        Assert.False(preflight.CanResolve("example.items:pearl", out string removed));

        Assert.Equal("HTF MoreItemAPI ItemId must use 'modGuid:internalName'.", bare);
        Assert.Equal("HTF MoreItemAPI item 'example.items:pearl' has not reached Registered state.", removed);
    }
}
