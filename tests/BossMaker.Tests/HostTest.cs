using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BelteTra.BossMaker;
using BossMakerHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossMaker.Tests;

/// <summary>
/// Starts the plug-in as the host example does, in a fresh world for each test, and clears the
/// plug-in's static state afterwards.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected HostTest()
    {
        World = new HostWorld(Path.Combine(Path.GetTempPath(), "bossmaker-tests", GetType().Name));
    }

    protected HostWorld World { get; }

    /// <summary>A free loopback port for each session a test starts.</summary>
    protected static ushort NextPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Steps until the registry is ready, then starts a host session.</summary>
    protected void StartHost()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady), "the boss registry did not become ready");
        World.StartHost(NextPort());
    }

    public void Dispose()
    {
        World.Dispose();
        BossRegistry.ResetForTests();
    }
}
