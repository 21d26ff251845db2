/*
 * Checks that hits on a boss count only after the host accepts them. A remote client hits a boss
 * on a separate host process and must see hit markers, health loss and kill score only after
 * confirmation. On a local host, invalid hits and hits credited to another player must leave the
 * boss untouched, and a one-shot kill must score double its worth. Hit drives the local hit path
 * as the local player, and Boss finds a replicated boss by its encounter id.
 */
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BossMakerHost;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class ConfirmedHitTests : HostTest
{
    [Fact]
    public void RemoteHitsShowMarkersAndKillScoreOnlyOnceTheHostConfirmsThem()
    {
        using ExampleProcess host = ClientSyncTests.JoinSpawningHost(World);
        Creature cod = null;
        Assert.True(World.StepUntil(() => Player.LocalPlayer != null && (cod = Boss("example.old_cod:2")) != null, 500, realTime: true), host.Output);
        int markers = PlayerUI.HitMarkers;
        int kills = PlayerUI.KillMarkers;
        int worth = cod.TotalWorth;

        for (int i = 0; i < 3; i++) Hit(cod, new Vector3(i, 0f, 5f), 40);
        // Straight after the local hits no marker may show yet, because each marker waits for the
        // host.
        Assert.Equal(markers, PlayerUI.HitMarkers);
        Assert.True(World.StepUntil(() => PlayerUI.HitMarkers == markers + 3, 250, realTime: true), host.Output);
        // Three 40-point hits must bring the cod down to 180.
        Assert.True(World.StepUntil(() => cod.Hp == 180, 250, realTime: true), host.Output);

        Hit(cod, new Vector3(0f, 1f, 5f), 1000);
        Assert.True(World.StepUntil(() => PlayerUI.KillMarkers == kills + 1, 250, realTime: true), host.Output);
        // The client's kill score must equal exactly the cod's worth.
        Assert.Equal(worth, Player.LocalPlayer.KillScore.Total);
    }

    [Fact]
    public void InvalidHitsAndHitsForAnotherPlayerDoNotReachTheBoss()
    {
        StartHost();
        Creature cod = SpawnBoss(SampleBossMod.BossIds[1]);
        int health = cod.Hp;
        int markers = PlayerUI.HitMarkers;

        // Zero damage and a NaN hit point are both invalid hits.
        Hit(cod, cod.transform.position, 0);
        Hit(cod, new Vector3(float.NaN, 0f, 0f), 40);
        var stranger = new GameObject("Stranger");
        stranger.AddComponent<NetworkObject>();
        Player other = stranger.AddComponent<Player>();
        World.Network.ServerManager.Spawn(stranger.GetComponent<NetworkObject>());
        // A hit that the server credits to a spawned player other than the local one must not
        // change the boss either.
        Server.Instance.HitCreature(cod, other, 40, cod.transform.position, Vector3.forward);
        World.Step(3);
        Assert.Equal(health, cod.Hp);
        Assert.Equal(markers, PlayerUI.HitMarkers);

        Hit(cod, cod.transform.position, 40);
        World.Step(3);
        Assert.Equal(health - 40, cod.Hp);
        Assert.Equal(markers + 1, PlayerUI.HitMarkers);
    }

    [Fact]
    public void ConfirmedOneShotKillScoresItsBonusFromTheHealthBeforeTheBlow()
    {
        StartHost();
        Creature shark = SpawnBoss(SampleBossMod.BossIds[0]);
        int score = Player.LocalPlayer.KillScore.Total;
        int worth = shark.TotalWorth;

        Hit(shark, shark.transform.position, 5000);
        World.Step(3);

        Assert.True(shark.IsDead);
        // A 5000-point blow from full health must add twice the shark's worth, so the bonus is
        // judged on the health before the blow.
        Assert.Equal(score + worth * 2, Player.LocalPlayer.KillScore.Total);
    }

    private static void Hit(Creature creature, Vector3 point, int damage) =>
        creature.LocalHit(creature.transform, point, Vector3.forward, Player.LocalPlayer, damage, false, Vector3.zero, false, false, false);

    private static Creature Boss(string encounterId) =>
        Object.FindObjectsByType<BossMetadata>(FindObjectsInactive.Exclude)
            .FirstOrDefault(metadata => metadata.EncounterId == encounterId)?.GetComponent<Creature>();

    /// <summary>Waits for the host's own handshake, then spawns a boss.</summary>
    private Creature SpawnBoss(string bossId)
    {
        // Spawning waits until the host's own connection has passed the protocol handshake.
        Assert.True(World.StepUntil(() => BossNetworkProtocolService.IsConnectionVerified(Player.LocalPlayer.Owner), 150, realTime: true));
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = bossId, Position = new Vector3(0f, 0f, 5f) });
        Assert.True(result.Success, result.Message);
        World.Step(2);
        return result.Handle.GameObject.GetComponent<Creature>();
    }
}
