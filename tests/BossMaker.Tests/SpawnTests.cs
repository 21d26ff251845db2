/*
 * Tests BossSpawner.TrySpawn on the host. A success network-spawns the boss at the requested
 * position, starts the encounter in its first phase and raises BossSpawned once. Failures come
 * back as a result carrying a reason and a message rather than a throw. The reasons are no server
 * authority, an invalid request, a conflicting encounter id, and the limits of one vanilla-managed
 * boss and eight active bosses in all. Repeating a request with the same encounter id and pose
 * returns the existing encounter.
 */
using System.Collections.Generic;
using BelteTra.BossMaker;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class SpawnTests : HostTest
{
    /// <summary>
    /// Builds a request at (x, 0, 5); a grace of 0 is accepted, while 45 is refused as invalid.
    /// </summary>
    private static BossSpawnResult Spawn(string bossId, string encounterId, float x, float grace = 0f) =>
        BossSpawner.TrySpawn(new BossSpawnRequest
        {
            BossId = bossId,
            EncounterId = encounterId,
            Position = new Vector3(x, 0f, 5f),
            IntroductionGraceSeconds = grace,
        });

    [Fact]
    public void SpawnOnTheHostNetworkSpawnsAnActiveEncounterAndRaisesBossSpawned()
    {
        StartHost();
        var spawned = new List<BossInstanceHandle>();
        BossEvents.BossSpawned += (_, e) => spawned.Add(e.Instance);

        BossSpawnResult result = Spawn("example.reef_shark", "e1", 3f);

        Assert.True(result.Success, result.Message);
        BossInstanceHandle handle = result.Handle;
        Assert.Equal(new[] { handle }, spawned);
        Assert.Equal("e1", handle.EncounterId);
        Assert.True(handle.IsAlive && handle.IsSpawned);
        Assert.True(((NetworkObject)handle.NetworkObject).IsSpawned);
        Assert.Equal(new Vector3(3f, 0f, 5f), handle.GameObject.transform.position);
        Assert.Equal(EncounterLifecycleState.Active, handle.EncounterState.Lifecycle);
        // The first phase, calm, triggers at full health, so it is active straight after spawn.
        Assert.Equal("calm", handle.EncounterState.ActivePhaseId);
    }

    [Fact]
    public void TheSameEncounterIdReturnsTheSameHandleForTheSamePoseAndIsRefusedForAnother()
    {
        StartHost();
        int spawned = 0;
        BossEvents.BossSpawned += (_, _) => spawned++;
        BossInstanceHandle first = Spawn("example.reef_shark", "e1", 3f).Handle;
        World.Step(5);

        // The same id and pose return the existing handle without a second BossSpawned, while the
        // same id at another position fails as SpawnFailed.
        BossSpawnResult again = Spawn("example.reef_shark", "e1", 3f);
        BossSpawnResult moved = Spawn("example.reef_shark", "e1", 9f);

        Assert.Same(first, again.Handle);
        Assert.False(moved.Success);
        Assert.Equal(BossSpawnFailureReason.SpawnFailed, moved.FailureReason);
        Assert.Contains("different position", moved.Message);
        Assert.Single(BossInstances.All);
        Assert.Equal(1, spawned);
    }

    [Fact]
    public void ASecondVanillaBossAndABossBeyondTheActiveCapAreRefused()
    {
        BossRegistry.Register(new BossDefinition
        {
            Id = "tests.king",
            DisplayName = "King",
            Template = "Shark",
            VanillaIntegration = new BossVanillaIntegrationDefinition { Mode = BossVanillaMode.VanillaBoss, DurationSeconds = 300f },
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        });
        StartHost();

        Assert.True(Spawn("tests.king", "k1", 0f).Success);
        BossSpawnResult secondVanilla = Spawn("tests.king", "k2", 5f);
        // The king holds the single vanilla slot and counts toward the cap, so seven cods bring
        // the total to eight.
        for (int i = 0; i < 7; i++) Assert.True(Spawn("example.old_cod", "c" + i, i).Success);
        // A ninth spawn exceeds the cap of 8 named in the message and is not kept under its
        // encounter id.
        BossSpawnResult ninth = Spawn("example.old_cod", "c7", 8f);

        Assert.Equal(BossSpawnFailureReason.ActiveInstanceLimit, secondVanilla.FailureReason);
        Assert.Contains("vanilla-managed", secondVanilla.Message);
        Assert.Equal(BossSpawnFailureReason.ActiveInstanceLimit, ninth.FailureReason);
        Assert.Contains("(8)", ninth.Message);
        Assert.Equal(8, BossInstances.All.Count);
        Assert.False(BossInstances.TryGet("c7", out _));
    }

    [Fact]
    public void BadRequestsAndAClientWithoutAServerAreRefused()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        // No host has started yet, so the spawn is refused for lacking authority even though the
        // registry is ready.
        Assert.Equal(BossSpawnFailureReason.AuthorityRequired, Spawn("example.old_cod", "e1", 0f).FailureReason);
        World.StartHost(NextPort());

        BossSpawnResult grace = Spawn("example.old_cod", "e1", 0f, grace: 45f);
        BossSpawnResult unknown = Spawn("example.nothing", "e1", 0f);
        // An x of 2,000,000 is far enough out to be rejected as an invalid request.
        BossSpawnResult far = Spawn("example.old_cod", "e1", 2e6f);

        Assert.Equal(BossSpawnFailureReason.InvalidRequest, grace.FailureReason);
        Assert.Contains("IntroductionGraceSeconds", grace.Message);
        Assert.Equal(BossSpawnFailureReason.InvalidRequest, unknown.FailureReason);
        Assert.Equal(BossSpawnFailureReason.InvalidRequest, far.FailureReason);
        Assert.Empty(BossInstances.All);
        // None of the refused requests claimed e1, so it is still free for a valid spawn.
        Assert.True(Spawn("example.old_cod", "e1", 0f).Success);
    }
}
