/*
 * Checks that ending a hosted session resets the boss runtime and that destroying the plug-in
 * object detaches it. Each test registers or spawns through the public API on HostTest's World,
 * steps the simulation, then reads BossInstances, BossEvents or Harmony's patch table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BossMakerHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>The session stopping and the plug-in unloading.</summary>
public sealed class TeardownTests : HostTest
{
    /// <summary>
    /// One phase active from full health, whose action keeps up to two Cod minions, so teardown has
    /// owned minions to clear.
    /// </summary>
    private static readonly BossDefinition EscortedShark = new BossDefinition
    {
        Id = "tests.escorted_shark",
        DisplayName = "Escorted Shark",
        Template = "Shark",
        Phases = new[]
        {
            new BossPhaseDefinition
            {
                Id = "only",
                TriggerHealthFraction = 1f,
                Actions = new BossActionDefinition[] { new SpawnMinionsAction { Id = "escort", TemplateName = "Cod", Count = 2, MaxAliveFromThisAction = 2 } },
            },
        },
    };

    /// <summary>
    /// Fails the test with the spawner's own message on refusal, so callers get a handle only from
    /// a successful spawn.
    /// </summary>
    private static BossInstanceHandle Spawn(string bossId, Vector3 position)
    {
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = bossId, Position = position });
        Assert.True(result.Success, result.Message);
        return result.Handle;
    }

    [Fact]
    public void StoppingTheServerResetsLiveEncountersAndRaisesDespawnedLast()
    {
        BossRegistry.Register(EscortedShark);
        StartHost();
        BossInstanceHandle escorted = Spawn("tests.escorted_shark", new Vector3(3f, -2f, 4f));
        Spawn(SampleBossMod.BossIds[1], new Vector3(-3f, -2f, 8f));
        // Five steps let the spawn action fill both escort slots, which the next assert requires.
        World.Step(5);
        Assert.Equal(2, escorted.OwnedMinions.Count);
        var despawned = new List<(string EncounterId, int StillListed)>();
        // Logs each despawn with the instance count at that moment. The expected zero shows
        // encounters have left BossInstances before BossDespawned fires.
        BossEvents.BossDespawned += (_, e) => despawned.Add((e.Instance.EncounterId, BossInstances.All.Count));

        // The host's own client stops first: the server keeps its encounters.
        World.Network.ClientManager.StopConnection();
        World.Step(2);
        Assert.Equal(2, BossInstances.All.Count);
        Assert.Empty(despawned);

        World.Network.ServerManager.StopConnection(true);
        World.Step(2);

        // Sorted by encounter id, so the check does not depend on the order in which the two
        // encounters despawn.
        Assert.Equal(new[] { ("example.old_cod:2", 0), ("tests.escorted_shark:1", 0) }, despawned.OrderBy(entry => entry.EncounterId));
        Assert.False(escorted.IsAlive);
        Assert.Empty(Item.ServerItems);
        // The reset runtime serves the next session.
        World.StartHost(NextPort());
        // Spawning the same definition again shows the reset runtime still holds its registration.
        Spawn("tests.escorted_shark", new Vector3(3f, -2f, 4f));
    }

    [Fact]
    public void UnloadingThePluginRemovesItsPatchesAndDetachesTheRuntime()
    {
        StartHost();
        Func<int> patched = () => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("com.brarotra.beltetra.bossmakerapi"));
        Assert.NotEqual(0, patched());

        // DestroyImmediate runs the plug-in's teardown at once, so the checks below need no
        // stepping.
        UnityEngine.Object.DestroyImmediate(World.Plugin.gameObject);

        Assert.Equal(0, patched());
        Assert.Null(BossRuntimeContext.Current);
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = SampleBossMod.BossIds[0] });
        // With no runtime context, the spawner returns a NetworkUnavailable failure rather than
        // throwing.
        Assert.Equal(BossSpawnFailureReason.NetworkUnavailable, result.FailureReason);
    }
}
