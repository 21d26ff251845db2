/*
 * Checks what a client sees of bosses that live on another peer. A second host process spawns both
 * sample bosses, and this world joins it late. The first test expects the replayed encounter
 * changes to arrive as presentation only, in encounter order, and all active. The second test, on
 * a local host, expects the protocol to refuse a snapshot published on a boss object other than
 * the one its encounter belongs to. JoinSpawningHost is also used by ConfirmedHitTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BossMakerHost;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class ClientSyncTests : HostTest
{
    [Fact]
    public void LateJoinerGetsBothLiveBossesReplayedInEncounterOrderAsPresentationOnly()
    {
        // Every change is recorded, but the wait below counts distinct encounter ids, because one
        // boss can report several changes before the other boss's first one arrives.
        var seen = new List<BossEncounterStateChangedEventArgs>();
        EventHandler<BossEncounterStateChangedEventArgs> record = (_, change) => seen.Add(change);
        BossEvents.EncounterStateChanged += record;
        try
        {
            using ExampleProcess host = JoinSpawningHost(World);
            Assert.True(World.StepUntil(() => seen.Select(change => change.Snapshot.EncounterId).Distinct().Count() == 2, 500, realTime: true), host.Output);

            Assert.All(seen, change => Assert.False(change.IsAuthoritative));
            Assert.Equal(new[] { "example.old_cod:2", "example.reef_shark:1" }, seen.Select(change => change.Snapshot.EncounterId).Distinct());
            Assert.Equal("calm", seen.Last(change => change.Snapshot.BossId == SampleBossMod.BossIds[0]).Snapshot.ActivePhaseId);
            Assert.All(seen, change => Assert.Equal(EncounterLifecycleState.Active, change.Snapshot.Lifecycle));
        }
        finally
        {
            // Removed in finally so the handler cannot outlive this test, even when an assertion
            // throws.
            BossEvents.EncounterStateChanged -= record;
        }
    }

    [Fact]
    public void SnapshotNamingAnotherObjectIsNotPublished()
    {
        StartHost();
        BossInstanceHandle[] bosses = SampleBossMod.BossIds.Select(id =>
            BossSpawner.TrySpawn(new BossSpawnRequest { BossId = id, Position = new Vector3(0f, 0f, 5f) }).Handle).ToArray();
        // The protocol service is a private field of the current runtime context, so reflection
        // reads it.
        var protocol = (BossNetworkProtocolService)typeof(BossRuntimeServices)
            .GetField("_networkProtocol", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(BossRuntimeContext.Current)!;

        // The first boss's network object is paired with the second boss's encounter state, and
        // the call must refuse that pair.
        Assert.False(protocol.TryPublishSnapshot((NetworkObject)bosses[0].NetworkObject, bosses[1].EncounterState, out string error));
        Assert.Contains("does not match the spawned boss", error, StringComparison.Ordinal);
    }

    /// <summary>
    /// Starts the host example as a second process with both sample bosses alive, then joins it
    /// from <paramref name="world"/> as a remote client.
    /// </summary>
    internal static ExampleProcess JoinSpawningHost(HostWorld world)
    {
        ushort port = NextPort();
        var host = new ExampleProcess("--port", port.ToString(), "--frames", "1500", "--spawn", "2");
        Assert.True(world.StepUntil(() => BossRegistry.IsReady));
        // Waiting for this host output line makes sure the old cod is already spawned before the
        // client connects, so the join really is late.
        Assert.True(host.WaitFor("Spawn example.old_cod: example.old_cod:2"), host.Output);
        Assert.True(world.JoinAsClient(port));
        return host;
    }
}
