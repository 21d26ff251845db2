/*
 * Runs the optional MoreItemAPI reward provider against the real mod assembly, loaded into a
 * collectible context for each test instance. A Pearl item is registered through the mod by
 * reflection. Bosses whose custom rewards name that item are then registered, and the provider is
 * asked to resolve and spawn items. Dispose first tears the host down, then unloads the context
 * and forces collections until it is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BelteTra.BossMaker;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>
/// With the MoreItemAPI mod installed: it loads before the plug-in starts, as the host example loads it
/// with --moreitemapi. Here it loads into a context of its own that is unloaded afterwards, so later
/// tests start the plug-in without the mod.
/// </summary>
public sealed class MoreItemApiRewardTests : HostTest, IDisposable
{
    private static AssemblyLoadContext s_context;
    /// <summary>
    /// Field initializers run before the base constructor, so the mod is loaded before HostTest
    /// sets anything up.
    /// </summary>
    private Assembly _mod = LoadMod();

    private static Assembly LoadMod()
    {
        s_context = new AssemblyLoadContext("MoreItemAPI", isCollectible: true);
        return s_context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "MoreItemAPI.dll"));
    }

    /// <summary>
    /// Hides the base Dispose. Because the class re-implements IDisposable, this is the method
    /// xUnit calls. base.Dispose has to run before the unload so nothing live still points into the
    /// mod.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        _mod = null;
        WeakReference context = UnloadMod();
        // The unload completes only when the context becomes unreachable, so up to ten
        // collect-and-finalize rounds are run while the weak reference still reports it alive.
        for (int i = 0; i < 10 && context.IsAlive; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Kept out of line so that no strong reference to the context stays in Dispose's frame and
    /// keeps it from being collected.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference UnloadMod()
    {
        var context = new WeakReference(s_context);
        s_context.Unload();
        s_context = null;
        return context;
    }

    private global::Item Pearl()
    {
        var root = new GameObject("ModItems");
        root.SetActive(false);
        var pearl = new GameObject("Pearl");
        pearl.transform.SetParent(root.transform, false);
        pearl.AddComponent<NetworkObject>();
        global::Item item = pearl.AddComponent<global::Item>();
        // The mod is not referenced at compile time, so its registry is reached through
        // reflection. Registering under "example.items" and "pearl" yields the id
        // "example.items:pearl" used below.
        _mod.GetType("BelteTra.ItemAPI.ItemRegistry").GetMethod("Register").Invoke(null, new object[] { "example.items", "pearl", item });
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
        // The spawn asked for a count of 2, so exactly two server items whose names start with
        // Pearl are expected.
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
