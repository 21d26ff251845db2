using System;
using System.IO;
using System.Threading;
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
    private static int s_port = 7900;

    protected HostTest()
    {
        World = new HostWorld(Path.Combine(Path.GetTempPath(), "bossmaker-tests", GetType().Name));
    }

    protected HostWorld World { get; }

    /// <summary>A port of its own for each session a test starts.</summary>
    protected static ushort NextPort() => (ushort)Interlocked.Increment(ref s_port);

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
