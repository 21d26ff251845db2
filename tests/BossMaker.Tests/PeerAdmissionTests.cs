/*
 * Tests how the host admits peers whose BossMakerAPI manifest it has not yet verified. The peers
 * are a second process that lacks a content mod, a raw socket that never says hello, a client
 * facing a fake host, and a client that sends a message kind only servers may send. While any peer
 * is pending, boss spawning is refused with a "pending verification" message, and it resumes once
 * the peer is kicked. ExampleProcess runs the built host example as the second process and
 * collects its output. ReadSpawnedIds parses what the host sent to the raw socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BepInEx;
using BossMakerHost;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class PeerAdmissionTests : HostTest
{
    [Fact]
    public void PeerMissingAContentModIsToldWhyAndKicked()
    {
        // Awake runs when the component is added, so tests.extra_mackerel is registered on the
        // host before the registry becomes ready; the client process has no such mod.
        new GameObject("ExtraBosses").AddComponent<ExtraBossMod>();
        ushort port = StartHostOnPort();

        using var client = new ExampleProcess("--client", port.ToString(), "--frames", "400");
        // Two clients means the host's own client plus the remote one.
        Assert.True(World.StepUntil(() => World.Network.ServerManager.Clients.Count == 2, 750, realTime: true), client.Output);
        Assert.Contains("pending verification", Spawn().Message, StringComparison.Ordinal);

        // The count drops back to one after the host compares manifests and kicks the peer; the
        // client's output then names the difference code and its path.
        Assert.True(World.StepUntil(() => World.Network.ServerManager.Clients.Count == 1, 750, realTime: true), client.Output);
        Assert.True(client.WaitFor("The server requires a different BossMakerAPI manifest."), client.Output);
        Assert.Contains("ContentPluginMissingRemotely at 'contentPlugins[tests.extra_bosses]'", client.Output, StringComparison.Ordinal);
        Assert.True(Spawn().Success);
    }

    [Fact]
    public void SilentPeerBlocksSpawningSeesNoBossAndIsKickedAfterTheGracePeriod()
    {
        ushort port = StartHostOnPort();
        BossSpawnResult boss = Spawn();
        Assert.True(boss.Success, boss.Message);
        // Kept so the test can check that this already spawned boss is never sent to the
        // unverified peer.
        int bossId = ((NetworkObject)boss.Handle.NetworkObject).ObjectId;

        using var peer = new TcpClient();
        peer.Connect("127.0.0.1", port);
        Assert.True(World.StepUntil(() => World.Network.ServerManager.Clients.Count == 2, 250, realTime: true));
        // The start scenes are loaded; no hello follows.
        peer.GetStream().Write(new byte[] { 1, 0, 0, 0, 2 }, 0, 5);
        var spawned = new List<int>();
        // ReadSpawnedIds adds to spawned across calls, so the wait ends once at least two spawn
        // ids have arrived over all reads.
        Assert.True(World.StepUntil(() => ReadSpawnedIds(peer, spawned) >= 2, 250, realTime: true));
        Assert.DoesNotContain(bossId, spawned);
        Assert.Contains("pending verification", Spawn().Message, StringComparison.Ordinal);

        // After 600 steps the silent peer is still connected, and within 250 more it is kicked,
        // which brackets the end of the grace period.
        World.Step(600);
        Assert.Equal(2, World.Network.ServerManager.Clients.Count);
        Assert.True(World.StepUntil(() => World.Network.ServerManager.Clients.Count == 1, 250));
        Assert.True(Spawn().Success);
    }

    [Fact]
    public void ClientWhoseHostNeverOffersSettingsLeavesAfterThirtySeconds()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        ushort port = NextPort();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            Assert.True(World.JoinAsClient(port));
            using TcpClient host = listener.AcceptTcpClient();
            // Welcome: client id 0, server tick 1; nothing follows.
            host.GetStream().Write(new byte[] { 9, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0 }, 0, 13);
            // Real-time steps let the welcome bytes arrive before simulated steps advance the
            // client's timer. Still connected after 1400 steps and gone within 100 more brackets
            // the thirty-second limit.
            World.Step(5, realTime: true);
            World.Step(1400);
            Assert.True(World.Network.ClientManager.Started);
            World.Step(100);
            Assert.False(World.Network.ClientManager.Started);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ClientSendingAServerOnlyKindIsKickedForMalformedData()
    {
        StartHost();

        // The host's own client sends an encounter snapshot, a kind only the server may send, with
        // a four-byte zero payload; within three steps the host has dropped it.
        World.Network.ClientManager.Broadcast(new BossWireBroadcast(BossWireMessageKind.EncounterSnapshot, new ArraySegment<byte>(new byte[4])), Channel.Reliable);
        World.Step(3);

        Assert.False(World.Network.ClientManager.Started);
    }

    private ushort StartHostOnPort()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        ushort port = NextPort();
        World.StartHost(port);
        return port;
    }

    private static BossSpawnResult Spawn() =>
        BossSpawner.TrySpawn(new BossSpawnRequest { BossId = SampleBossMod.BossIds[1], Position = new Vector3(0f, 0f, 5f) });

    /// <summary>
    /// Reads the whole frames a peer has been sent so far, adds the object ids of its Spawn packets
    /// to <paramref name="ids"/> and returns how many there are.
    /// </summary>
    private static int ReadSpawnedIds(TcpClient peer, List<int> ids)
    {
        // ReadExactly blocks until the whole header and then the whole frame have arrived, so
        // DataAvailable only has to show that another frame has started. The length prefix is read
        // in the machine's byte order.
        NetworkStream stream = peer.GetStream();
        var header = new byte[4];
        while (stream.DataAvailable)
        {
            stream.ReadExactly(header);
            var frame = new byte[BitConverter.ToInt32(header, 0)];
            stream.ReadExactly(frame);
            if (frame[0] == 4) ids.Add(BitConverter.ToInt32(frame, 1));
        }
        return ids.Count;
    }
}

/// <summary>A content mod that the remote example client does not have.</summary>
[BepInPlugin("tests.extra_bosses", "Extra Bosses", "1.0.0")]
[BepInDependency("com.brarotra.beltetra.bossmakerapi")]
public sealed class ExtraBossMod : BaseUnityPlugin
{
    private void Awake() => BossRegistry.Register(new BossDefinition
    {
        Id = "tests.extra_mackerel",
        DisplayName = "Extra Mackerel",
        Template = "Mackerel",
        Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
    });
}

/// <summary>The host example's built program, run as a second process; killed when disposed.</summary>
internal sealed class ExampleProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new StringBuilder();

    internal ExampleProcess(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BossMakerHost.dll"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        // Output and error lines arrive on background threads, so appends to the shared builder
        // and reads of it are locked.
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    internal string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Waits up to 30 s for <paramref name="text"/> in the output.</summary>
    internal bool WaitFor(string text)
    {
        // Six hundred polls, 50 ms apart, give the 30-second limit; the final check reports
        // whether the text ever arrived.
        for (int i = 0; i < 600 && !Output.Contains(text, StringComparison.Ordinal); i++) Thread.Sleep(50);
        return Output.Contains(text, StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // Kills the process only if it is still running, then waits up to five seconds for it to
        // exit before releasing it.
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}
