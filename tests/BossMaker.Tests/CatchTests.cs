/*
 * Runs real fishing rounds through the host and checks the result code the catch hook reports for
 * each trigger, along with what happened to the boss list, the fish and the rod. Every test
 * subscribes to the activated and rejected events before starting, so the shared _events list
 * records both kinds in trigger order, and CatchOne then slices off only the events of the latest
 * bite. Tests about replacement or rod reset also hook BossSpawned or CatchTriggerActivated to
 * change the bait partway through the hook and see how the plug-in recovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using Xunit;
using UnityEngine;

namespace BossMaker.Tests;

/// <summary>
/// Catch jobs: the host's player fishes on the game stand-in (rod picked up, cast under water, a bite
/// after the bait's hook time, reel) and the plug-in's catch hook runs the boss catch triggers.
/// </summary>
public sealed class CatchTests : HostTest
{
    private const string BossId = "tests.cod_king";
    /// <summary>
    /// Holds activated and rejected catch-trigger events in arrival order; CatchOne and Codes read
    /// slices of it.
    /// </summary>
    private readonly List<BossCatchTriggerEventArgs> _events = new List<BossCatchTriggerEventArgs>();
    /// <summary>
    /// The rod that StartFishing spawns and puts in the host's hand; CatchOne casts it and tests
    /// reel it in between catches.
    /// </summary>
    private FishingRod _rod;

    private BossRegistrationHandle Register(params BossCatchTriggerDefinition[] triggers) => Register(BossId, triggers);

    /// <summary>
    /// Every boss here uses the Shark template and one full-health phase, so only the catch
    /// triggers differ from test to test.
    /// </summary>
    private static BossRegistrationHandle Register(string id, params BossCatchTriggerDefinition[] triggers) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = "Cod King",
            Template = "Shark",
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
            Encounter = new BossEncounterDefinition { CatchTriggers = triggers },
        });

    /// <summary>Starts the host, waits out the manifest handshake and puts a rod in the host player's hand.</summary>
    private void StartFishing()
    {
        // Both handlers feed one list, so the accepted and rejected triggers of a bite keep their
        // relative order.
        BossEvents.CatchTriggerActivated += (_, e) => _events.Add(e);
        BossEvents.CatchTriggerRejected += (_, e) => _events.Add(e);
        StartHost();
        World.Step(150);
        // The cod is added to World.Worm's creature list before the rod spawns; every bite in
        // these tests is a cod.
        World.Worm.Creatures.Add(World.Cod);
        _rod = (FishingRod)ItemManager.Instance.SpawnNewItem(World.RodPrefab, new Vector3(0f, 1f, -4f), Quaternion.identity);
        World.Step(2);
        _rod.PickUp(Player.LocalPlayer, false, false);
    }

    /// <summary>Casts under water and waits for the next bite's catch events; returns them.</summary>
    private List<BossCatchTriggerEventArgs> CatchOne()
    {
        // Events already in the list belong to earlier bites, so only those after this index are
        // returned.
        int before = _events.Count;
        _rod.Cast(new Vector3(0f, -2f, 5f));
        // Waits at most 200 world steps for a new event and fails with "nothing bit" instead of
        // hanging.
        Assert.True(World.StepUntil(() => _events.Count > before, 200), "nothing bit");
        return _events.Skip(before).ToList();
    }

    /// <summary>
    /// Formats events as id:code joined by commas, for example t1:Activated,t2:TemplateMismatch.
    /// </summary>
    private static string Codes(IEnumerable<BossCatchTriggerEventArgs> events) =>
        string.Join(",", events.Select(e => e.TriggerId + ":" + e.ResultCode));

    [Fact]
    public void CaughtCodActivatesItsTriggerThenItsCooldownHoldsIt()
    {
        // t1 allows two activations with a 30 s cooldown; t2 wants a mackerel, so every cod bite
        // rejects it.
        Register(
            new BossCatchTriggerDefinition { Id = "t1", CaughtTemplate = "Cod", MaxActivations = 2, CooldownSeconds = 30f },
            new BossCatchTriggerDefinition { Id = "t2", CaughtTemplate = "Mackerel" });
        // No Tuna template is discovered in this world, so this registration fails and adds no
        // trigger.
        BossRegistrationHandle tuna = Register("tests.tuna_king",
            new BossCatchTriggerDefinition { Id = "t", CaughtTemplate = "Tuna" });
        StartFishing();

        List<BossCatchTriggerEventArgs> first = CatchOne();
        // The cod is read before reeling in; it must survive, because no trigger here replaces the
        // catch.
        Item fish = _rod.Bait.ServerItemOnBait;
        _rod.Reel();
        // The second bite comes well inside 30 s, so t1 reports CooldownActive rather than
        // ActivationLimitReached.
        List<BossCatchTriggerEventArgs> second = CatchOne();

        Assert.Equal("t1:Activated,t2:TemplateMismatch", Codes(first));
        Assert.Equal("t1:CooldownActive,t2:TemplateMismatch", Codes(second));
        Assert.Matches("^fishnet:[0-9]+:catch:[0-9]+$", first[0].CatchId);
        Assert.Equal("Cod", first[0].CaughtTemplate);
        BossInstanceHandle boss = Assert.Single(BossInstances.All);
        Assert.Same(boss, first[0].SpawnedInstance);
        Assert.Equal(BossId, boss.BossId);
        // The spawned boss is placed below the water surface.
        Assert.True(boss.GameObject.transform.position.y < WaterManager.WaterHeight);
        Assert.NotNull(fish);
        Assert.False(fish.IsDestroying);
        Assert.Equal(BossRegistrationState.Failed, tuna.State);
        Assert.Equal("Catch trigger 't' references undiscovered caught template 'Tuna'.", tuna.Message);
    }

    [Fact]
    public void FiltersRollLimitsAndCooldownExpiryDecideEachTrigger()
    {
        // Three triggers each fail a single filter (rod, bait, or a zero probability), while match
        // passes both filters, its rod given as id:20, and may fire twice with 1.5 s between
        // activations.
        Register(
            new BossCatchTriggerDefinition { Id = "rod", CaughtTemplate = "Cod", RequiredRod = "FishingRodCrab" },
            new BossCatchTriggerDefinition { Id = "bait", CaughtTemplate = "Cod", RequiredBait = "Shrimp" },
            new BossCatchTriggerDefinition { Id = "never", CaughtTemplate = "Cod", Probability = 0f },
            new BossCatchTriggerDefinition
            {
                Id = "match", CaughtTemplate = "Cod", RequiredRod = "id:20", RequiredBait = "Worm",
                MaxActivations = 2, CooldownSeconds = 1.5f,
            });
        StartFishing();

        var rounds = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            // Only match's result is kept for each round, and the bait is reeled in after every
            // bite.
            rounds.Add(Codes(CatchOne().Where(e => e.TriggerId == "match")));
            _rod.Reel();
        }

        // The first bite shows every trigger's result in registration order.
        Assert.Equal("rod:RodMismatch,bait:BaitMismatch,never:ProbabilityMiss,match:Activated",
            Codes(_events.Take(4)));
        // Bites come about 1.1 s apart: the second falls inside the 1.5 s cooldown, the third after it.
        Assert.Equal(new[] { "match:Activated", "match:CooldownActive", "match:Activated", "match:ActivationLimitReached" }, rounds);
        // Two activations of match give two bosses; none of the other triggers spawned one.
        Assert.Equal(2, BossInstances.All.Count);
    }

    [Fact]
    public void ReDeliveredCatchIsRejectedAsDuplicate()
    {
        // A single trigger, so any second event can only come from the redelivery below.
        Register(new BossCatchTriggerDefinition { Id = "t1", CaughtTemplate = "Cod", MaxActivations = 0 });
        StartFishing();
        List<BossCatchTriggerEventArgs> first = CatchOne();

        // The catch hook runs again for the same spawned catch, as a second HookItem pass would.
        typeof(GameCatchSourceAdapter).GetMethod("HookItemPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Invoke(null, new object[] { CreatureManager.Instance, World.Cod, _rod.Bait });

        BossCatchTriggerEventArgs again = _events.Last();
        Assert.Equal("t1:Activated", Codes(first));
        // One event per delivery: the redelivery is rejected as DuplicateCatch under the first
        // CatchId and spawns no second boss.
        Assert.Equal(2, _events.Count);
        Assert.Equal(BossCatchTriggerResultCode.DuplicateCatch, again.ResultCode);
        Assert.Equal(first[0].CatchId, again.CatchId);
        Assert.Single(BossInstances.All);
    }

    [Fact]
    public void ReplaceCatchSwapsTheFishForTheBossAndTheSecondTriggerPreservesNothing()
    {
        // Both triggers try to replace the same cod, and there is only one catch to swap.
        Register(
            new BossCatchTriggerDefinition { Id = "r1", CaughtTemplate = "Cod", ReplaceCatch = true },
            new BossCatchTriggerDefinition { Id = "r2", CaughtTemplate = "Cod", ReplaceCatch = true });
        StartFishing();
        Item fish = null;
        // Captures the fish still hanging on the bait at the moment the boss spawns, before the
        // replacement commits.
        BossEvents.BossSpawned += (_, _) => fish = _rod.Bait.ServerItemOnBait;

        List<BossCatchTriggerEventArgs> events = CatchOne();

        // r2 finds the server catch already gone, so it fails with ServerCatchMismatch and spawns
        // nothing.
        Assert.Equal("r1:Activated,r2:CatchReplacementFailed", Codes(events));
        Assert.Contains("ServerCatchMismatch", events[1].Message, StringComparison.Ordinal);
        Assert.Single(BossInstances.All);
        Assert.NotNull(fish);
        Assert.True(fish == null || fish.IsDestroying);
        // The fish has left both the server and the client side of the bait.
        Assert.Null(_rod.Bait.ServerItemOnBait);
        Assert.Null(_rod.Bait.ItemOnBait);
    }

    [Fact]
    public void ReplacementThatCannotCommitDespawnsTheBossAndKeepsTheFish()
    {
        Register(new BossCatchTriggerDefinition { Id = "r1", CaughtTemplate = "Cod", ReplaceCatch = true });
        StartFishing();
        Item fish = null;
        // The angler reels in while the boss spawns: the catch has left the bait before the commit.
        BossEvents.BossSpawned += (_, _) =>
        {
            // The guard reels in only on the first spawn, so the later CatchOne in this test can
            // complete normally.
            if (fish != null) return;
            fish = _rod.Bait.ServerItemOnBait;
            _rod.Reel();
        };

        List<BossCatchTriggerEventArgs> events = CatchOne();

        Assert.Equal("r1:CatchReplacementFailed", Codes(events));
        // The failure message reports the compensating despawn, no boss remains, and the fish is
        // kept rather than destroyed.
        Assert.Contains("Compensating despawn removed the boss", events[0].Message, StringComparison.Ordinal);
        Assert.Empty(BossInstances.All);
        Assert.NotNull(fish);
        Assert.False(fish.IsDestroying);
        // Nothing was consumed: the next catch activates.
        Assert.Equal("r1:Activated", Codes(CatchOne()));
    }

    [Fact]
    public void ReplacementPreflightKeepsTheCatchWhenTheHostsClientCopyLacksIt()
    {
        // a spawns without replacing; b replaces, and it runs after a's Activated event has fired.
        Register(
            new BossCatchTriggerDefinition { Id = "a", CaughtTemplate = "Cod" },
            new BossCatchTriggerDefinition { Id = "b", CaughtTemplate = "Cod", ReplaceCatch = true });
        StartFishing();
        // Another mod's handler clears the host client's copy of the bait before trigger b runs.
        BossEvents.CatchTriggerActivated += (_, _) => _rod.Bait.AddItemOnBait(null, false);

        List<BossCatchTriggerEventArgs> events = CatchOne();

        Assert.Equal("a:Activated,b:CatchReplacementFailed", Codes(events));
        // b's preflight finds the client copy missing and refuses, which leaves the server copy of
        // the catch on the bait and only a's boss alive.
        Assert.Contains("ClientCatchMismatch", events[1].Message, StringComparison.Ordinal);
        Assert.Single(BossInstances.All);
        Assert.NotNull(_rod.Bait.ServerItemOnBait);
    }

    [Fact]
    public void ReplacedCatchReturnsTheHostsRod()
    {
        // r1 replaces the catch and then resets the rod; wrong asks for the reset without
        // ReplaceCatch and is refused at registration.
        Register(new BossCatchTriggerDefinition { Id = "r1", CaughtTemplate = "Cod", ReplaceCatch = true, ResetRodAfterReplacement = true });
        BossRegistrationHandle wrong = Register("tests.wrong_king",
            new BossCatchTriggerDefinition { Id = "w", CaughtTemplate = "Cod", ResetRodAfterReplacement = true });
        StartFishing();

        List<BossCatchTriggerEventArgs> events = CatchOne();

        Assert.Equal("r1:Activated", Codes(events));
        Assert.Single(BossInstances.All);
        // After the reset the bait is out of the water and empty, its under-water time is zero,
        // and the rod is still in the host's hand.
        Assert.False(_rod.Bait.IsCast);
        Assert.Null(_rod.Bait.ServerItemOnBait);
        Assert.Equal(0f, _rod.Bait.TimeUnderWater);
        Assert.Same(_rod, Player.LocalPlayer.Holding.HeldItem);
        // A hundred more steps bring no bite, since the rod has not been cast again.
        World.Step(100);
        Assert.Null(_rod.Bait.ServerItemOnBait);
        Assert.Equal(BossRegistrationState.Failed, wrong.State);
        Assert.Contains("Catch trigger 'w' ResetRodAfterReplacement requires ReplaceCatch.", wrong.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void PendingRodReturnHoldsOffBitesUntilItEnds()
    {
        // The catch below is staged by hand, and the runtime's TryPrepareRodReturn is called on it
        // directly.
        Register(new BossCatchTriggerDefinition { Id = "r1", CaughtTemplate = "Mackerel", ReplaceCatch = true, ResetRodAfterReplacement = true });
        StartFishing();
        Bait bait = _rod.Bait;
        _rod.Cast(new Vector3(0f, -2f, 5f));
        // A cod hung on the bait as HookItem does, without the catch hook.
        Item fish = ItemManager.Instance.SpawnNewItem(World.Cod, bait.transform.position, Quaternion.identity);
        bait.AddItemOnBait(fish, true);
        fish.SetAttachedRod(_rod);
        // The context ties the catch id tests:catch:1 to the cod, the rod, its bait and the catch
        // position.
        var context = new GameCatchContext("tests:catch:1", "Cod", fish, _rod, bait, bait.Info, fish.transform.position);

        Assert.True(BossRuntimeContext.Current.TryPrepareRodReturn(context, out BossRodReturnTicket ticket, out string message), message);
        // A second reservation for the same catch is refused while the first one is pending.
        Assert.False(BossRuntimeContext.Current.TryPrepareRodReturn(context, out _, out string second));
        Assert.Contains("OriginalRodReturnAlreadyPending", second, StringComparison.Ordinal);
        // With the bait emptied, FindFishForBait hangs nothing on it while the return is pending.
        bait.AddItemOnBait(null, true);
        CreatureManager.Instance.FindFishForBait(bait);
        Assert.Null(bait.ServerItemOnBait);
        // A new cast ends the reservation made for the old one.
        _rod.Cast(new Vector3(0f, -2f, 6f));
        CreatureManager.Instance.FindFishForBait(bait);
        Assert.NotNull(bait.ServerItemOnBait);
        // After the new cast a fish bites again, and the first ticket reports that it was
        // cancelled.
        Assert.True(ticket.Cancelled);
    }

    [Fact]
    public void RodReturnIsAcceptedOnceAndOnlyForTheCatchingCast()
    {
        string session = Guid.NewGuid().ToString("N");
        // The command goes through its wire encoding and is decoded back, so acceptance is tested
        // on the decoded copy.
        var cast = new BossRodCastStamp(session, 6, 4, 1, 3);
        BossRodReturnCommand command = BossRodReturnWireMessages.DecodeReturn(BossRodReturnWireMessages.EncodeReturn(
            new BossRodReturnCommand(cast, 9, "fishnet:9:catch:2", 12d, 1d)));
        var receipt = new BossRodReturnReceipt();

        // A stamp differing only in its last value and one differing in three values are both
        // rejected; the matching stamp is accepted once and refused when it comes again.
        Assert.False(receipt.TryAccept(new BossRodCastStamp(session, 6, 4, 1, 4), command));
        Assert.False(receipt.TryAccept(new BossRodCastStamp(session, 7, 5, 2, 3), command));
        Assert.True(receipt.TryAccept(cast, command));
        Assert.False(receipt.TryAccept(cast, command));
    }
}
