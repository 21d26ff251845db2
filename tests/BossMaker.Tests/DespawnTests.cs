/*
 * Checks despawning a live encounter by request. The phase exit, minion removal and despawn events
 * must fire once and in order. A repeat with the same idempotency key is answered as already done,
 * while bad keys, unknown encounters and non-server callers are refused. Despawn wraps
 * BossInstances.TryDespawn with an encounter id and a key.
 */
using System.Collections.Generic;
using BelteTra.BossMaker;
using Xunit;

namespace BossMaker.Tests;

public sealed class DespawnTests : HostTest
{
    private static BossDespawnResult Despawn(string encounterId, string key) =>
        BossInstances.TryDespawn(new BossDespawnRequest { EncounterId = encounterId, IdempotencyKey = key });

    [Fact]
    public void DespawnRunsThePhaseExitOnceAndAnswersRepeatsByKey()
    {
        BossRegistry.Register(QueryTests.Guard());
        StartHost();
        BossInstanceHandle guard = QueryTests.Spawn("tests.guard", "g1", 0f);
        World.Step(5);
        var seen = new List<string>();
        // The handlers are added after the spawn has settled, so only events caused by the despawn
        // are recorded.
        BossEvents.ActionCompleted += (_, e) => seen.Add("action " + e.Result.ActionId + " " + e.Result.Status);
        BossEvents.BossPhaseExited += (_, e) => seen.Add("exited " + e.Phase.Id);
        BossEvents.MinionDespawned += (_, e) => seen.Add("minion " + e.Minion.OwnerEncounterId);
        BossEvents.BossDespawned += (_, e) => seen.Add("despawned " + e.Instance.EncounterId);

        BossDespawnResult applied = Despawn("g1", "k");
        World.Step(2);
        // The same key sent after the despawn must be recognised as a repeat, not as a new
        // request.
        BossDespawnResult repeated = Despawn("g1", "k");
        // A different key for the encounter that is already despawned is refused as invalid.
        BossDespawnResult otherKey = Despawn("g1", "k2");

        Assert.True(applied.Success && applied.Changed);
        Assert.Same(guard, applied.Handle);
        // The phase action must complete before the phase exit, followed by both minions and
        // finally the despawn.
        Assert.Equal(
            new[] { "action shrink Applied", "exited guard", "minion g1", "minion g1", "despawned g1" },
            seen);
        Assert.False(guard.IsSpawned);
        Assert.Empty(BossInstances.All);
        Assert.True(repeated.IsIdempotent);
        Assert.Equal(BossDespawnFailureReason.AlreadyDespawned, repeated.FailureReason);
        Assert.False(otherKey.Success);
        Assert.Equal(BossDespawnFailureReason.InvalidRequest, otherKey.FailureReason);
        Assert.Contains("different idempotency key", otherKey.Message);
    }

    [Fact]
    public void DespawnRefusesABadKeyAnUnknownEncounterAndAClientAndTreatsNoKeyAsTheEncounterId()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        // Before StartHost there is no server, so the request fails with NotServer.
        Assert.Equal(BossDespawnFailureReason.NotServer, Despawn("e1", null).FailureReason);
        World.StartHost(NextPort());
        QueryTests.Spawn("example.old_cod", "e1", 0f);

        // A key with a trailing space is rejected.
        BossDespawnResult badKey = Despawn("e1", "k ");
        BossDespawnResult unknown = Despawn("e9", "k");
        // With no key, the encounter id serves as the key, so the later request keyed e1 counts as
        // a repeat.
        BossDespawnResult keyless = Despawn("e1", null);
        BossDespawnResult keyAsId = Despawn("e1", "e1");

        Assert.Equal(BossDespawnFailureReason.InvalidRequest, badKey.FailureReason);
        Assert.Equal("IdempotencyKey is invalid.", badKey.Message);
        Assert.Equal(BossDespawnFailureReason.EncounterNotFound, unknown.FailureReason);
        Assert.True(keyless.Changed);
        Assert.True(keyAsId.IsIdempotent);
    }
}
