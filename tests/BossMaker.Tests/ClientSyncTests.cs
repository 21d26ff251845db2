using System;
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using BossMakerHost;
using Xunit;

namespace BossMaker.Tests;

public sealed class ClientSyncTests : HostTest
{
    [Fact]
    public void LateJoinerGetsBothLiveBossesReplayedInEncounterOrderAsPresentationOnly()
    {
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
            BossEvents.EncounterStateChanged -= record;
        }
    }

    /// <summary>
    /// Starts the host example as a second process with both sample bosses alive, then joins it
    /// from <paramref name="world"/> as a remote client.
    /// </summary>
    internal static ExampleProcess JoinSpawningHost(HostWorld world)
    {
        ushort port = NextPort();
        var host = new ExampleProcess("--port", port.ToString(), "--frames", "600", "--spawn", "2");
        Assert.True(world.StepUntil(() => BossRegistry.IsReady));
        Assert.True(host.WaitFor("Spawn example.old_cod: example.old_cod:2"), host.Output);
        Assert.True(world.JoinAsClient(port));
        return host;
    }
}
