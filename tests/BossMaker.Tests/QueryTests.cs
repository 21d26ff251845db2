/*
 * Exercises the read side of live encounters. BossInstances lists encounters, looks them up and
 * reports their owned minions by encounter id, and BossHookBridge holds per-encounter hook state
 * that a report changes. Guard builds a boss whose single phase spawns two Mackerel on entry, and
 * Spawn places each boss at its own x. The tests spawn after StartHost and step the world before
 * querying. Ids with stray spaces, unknown ids and despawned ids all come back empty.
 */
using System.Linq;
using BelteTra.BossMaker;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class QueryTests : HostTest
{
    /// <summary>
    /// A boss whose phase spawns two owned Mackerel on entry and scales its visual on exit, with hook
    /// stagger on.
    /// </summary>
    internal static BossDefinition Guard() => new BossDefinition
    {
        Id = "tests.guard",
        DisplayName = "Guard",
        Template = "Cod",
        Encounter = new BossEncounterDefinition { HookStagger = new BossHookStaggerDefinition { Enabled = true } },
        Phases = new[]
        {
            new BossPhaseDefinition
            {
                // The single phase triggers at full health, so it is active from spawn and its
                // entry action fires without any damage.
                Id = "guard",
                TriggerHealthFraction = 1f,
                Actions = new BossActionDefinition[]
                {
                    new SpawnMinionsAction { Id = "adds", TemplateName = "Mackerel", Count = 2, MaxAliveFromThisAction = 2, CleanupPolicy = MinionCleanupPolicy.DestroyWhenBossDespawns },
                },
                ExitActions = new BossActionDefinition[] { new SetVisualScaleAction { Id = "shrink", ScaleMultiplier = 0.5f } },
            },
        },
    };

    internal static BossInstanceHandle Spawn(string bossId, string encounterId, float x) =>
        BossSpawner.TrySpawn(new BossSpawnRequest { BossId = bossId, EncounterId = encounterId, Position = new Vector3(x, 0f, 5f) }).Handle;

    [Fact]
    public void QueriesListLiveEncountersByIdWithTheirMinionsAndHookState()
    {
        BossRegistry.Register(Guard());
        StartHost();
        Spawn("tests.guard", "e3", 0f);
        Spawn("example.reef_shark", "e1", 5f);
        Spawn("example.old_cod", "e2", 10f);
        World.Step(5);

        // All is ordered by encounter id, not by spawn order: e3 was spawned first yet comes last.
        Assert.Equal(new[] { "e1", "e2", "e3" }, BossInstances.All.Select(handle => handle.EncounterId));
        Assert.True(BossInstances.TryGet("e3", out BossInstanceHandle guard));
        Assert.Equal("tests.guard", guard.BossId);
        Assert.Equal(2, BossInstances.GetOwnedMinions("e3").Count);
        Assert.All(guard.OwnedMinions, minion => Assert.Equal("e3", minion.OwnerEncounterId));
        Assert.Empty(BossInstances.GetOwnedMinions("e1"));
        Assert.Null(guard.ActiveAbility);
        Assert.Empty(guard.ActiveModifiers);
        Assert.False(guard.HookState.IsHooked);
        Assert.True(BossHookBridge.TryGetState("e3", out BossHookStateSnapshot before));
        Assert.False(before.IsHooked);
        // The reef shark at All[0] (e1) has a null HookState, while the guard, which enables hook
        // stagger, has one.
        Assert.Null(BossInstances.All[0].HookState);

        Player player = PlayerManager.AlivePlayers.First();
        int playerId = player.NetworkObject.ObjectId;
        // A Started report for e3 owned by the first live player; the guard handle read earlier
        // sees IsHooked change without being fetched again.
        BossHookReportResult report = BossHookBridge.Report(new BossHookReportRequest
        {
            EncounterId = "e3",
            HookOwner = new EncounterEntityReference("player:" + playerId, playerId),
            Kind = BossHookReportKind.Started,
            Sequence = 1,
            IdempotencyKey = "hook-1",
            NormalizedTension = 0.5f,
        });

        Assert.True(report.Succeeded, report.Message);
        Assert.True(BossHookBridge.TryGetState("e3", out BossHookStateSnapshot state));
        Assert.True(state.IsHooked);
        Assert.True(guard.HookState.IsHooked);
    }

    [Fact]
    public void QueriesGiveNothingForMalformedUnknownAndDespawnedIds()
    {
        StartHost();
        Spawn("example.old_cod", "e1", 0f);
        BossInstances.TryDespawn(new BossDespawnRequest { EncounterId = "e1" });
        World.Step(2);
        Spawn("example.old_cod", "e2", 0f);

        // A leading space makes the id fail to match because lookups do not trim, and a failed
        // TryGet leaves the out handle null.
        Assert.False(BossInstances.TryGet(" e2", out BossInstanceHandle padded));
        Assert.Null(padded);
        Assert.False(BossInstances.TryGet("e9", out _));
        // e1 was despawned and stepped twice before e2 was spawned, so it no longer resolves.
        Assert.False(BossInstances.TryGet("e1", out _));
        Assert.Empty(BossInstances.GetOwnedMinions(" e2"));
        Assert.False(BossHookBridge.TryGetState(" e2", out _));
        Assert.Equal(new[] { "e2" }, BossInstances.All.Select(handle => handle.EncounterId));
    }
}
