/*
 * Checks the debug spawner, which places a boss a given distance in front of the current camera.
 * The first test traces the placement with a known camera and level. The second expects each
 * refusal reason: the caller is not yet a host, the distance is outside 2 to 20 metres, the call
 * comes from another thread, or there is no camera.
 */
using System.Threading;
using BelteTra.BossMaker;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class DebugSpawnTests : HostTest
{
    [Fact]
    public void TestSpawnPlacesEachBossOneMetreAboveTheLevelInFrontOfTheCameraFacingIt()
    {
        StartHost();

        BossSpawnResult shark = BossDebugSpawner.TrySpawn("example.reef_shark", 5f);
        BossSpawnResult cod = BossDebugSpawner.TrySpawn("example.old_cod", 15f);

        // The camera stands at (0, 2, -10) looking along +Z; the level's top is at y = -19.5.
        Assert.True(shark.Success, shark.Message);
        Assert.True(cod.Success, cod.Message);
        // A distance of 5 from z = -10 along +Z gives z = -5. The height is the level top, -19.5,
        // plus one metre, which is -18.5. The cod at 15 metres lands at z = 5.
        Assert.Equal(new Vector3(0f, -18.5f, -5f), shark.Handle.GameObject.transform.position);
        Assert.Equal(new Vector3(0f, -18.5f, 5f), cod.Handle.GameObject.transform.position);
        // Facing the camera means looking back along -Z.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, -1f), cod.Handle.GameObject.transform.forward) < 1e-4f);
        Assert.Equal(2, BossInstances.All.Count);
    }

    [Fact]
    public void TestSpawnRefusesABadDistanceAClientAnotherThreadAndAMissingCamera()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        // This call comes before StartHost, so it must fail for lack of authority.
        BossSpawnResult notHost = BossDebugSpawner.TrySpawn("example.old_cod", 5f);
        World.StartHost(NextPort());

        BossSpawnResult close = BossDebugSpawner.TrySpawn("example.old_cod", 1.5f);
        BossSpawnResult offThread = null;
        var thread = new Thread(() => offThread = BossDebugSpawner.TrySpawn("example.old_cod", 5f));
        thread.Start();
        thread.Join();
        GameInfo.CurCamera = null;
        BossSpawnResult noCamera = BossDebugSpawner.TrySpawn("example.old_cod", 5f);

        Assert.Equal(BossSpawnFailureReason.AuthorityRequired, notHost.FailureReason);
        Assert.Equal(BossSpawnFailureReason.InvalidRequest, close.FailureReason);
        Assert.Contains("between 2 and 20 metres", close.Message);
        Assert.Equal(BossSpawnFailureReason.UnsupportedRuntimeSurface, offThread.FailureReason);
        Assert.Contains("main thread", offThread.Message);
        Assert.Equal(BossSpawnFailureReason.UnsupportedRuntimeSurface, noCamera.FailureReason);
        Assert.Contains("CurCamera", noCamera.Message);
        // None of the refused calls may leave an instance behind.
        Assert.Empty(BossInstances.All);
    }
}
