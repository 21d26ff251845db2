/*
 * Drives hook stagger end to end on a hosted world: boss definitions with fixed stagger tuning are
 * registered, a host starts, extra players are spawned as anglers, and hook reports go through
 * BossHookBridge.Report. The Report helper gives each request a rising sequence and a fresh
 * idempotency key, so a test passes an explicit sequence only to provoke ordering errors. The
 * first test listens on BossEvents for stagger, ability cancellation and lifecycle changes, and
 * detaches its handlers in finally. The second test checks the result codes of refused reports.
 */
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>A fishing mod reports hooks through BossHookBridge; enough safe tension staggers the boss.</summary>
public sealed class HookStaggerTests : HostTest
{
    /// <summary>
    /// Last automatic sequence handed out. It is pre-incremented, so the first automatic report
    /// carries 1.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Makes every idempotency key unique ("hook-1", "hook-2", ...), so no report can count as a
    /// repeat of another.
    /// </summary>
    private int _keys;

    /// <summary>
    /// The stagger allows two hooks, a safe tension window of 0.3 to 0.7 and a threshold of 0.9,
    /// which is twice ProgressPerSecond. The single phase holds one interval dash with a 30 second
    /// cooldown; the caller sets its telegraph length.
    /// </summary>
    private static void Register(string id, bool enabled, float telegraphSeconds = 1f) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = id,
            Template = "Shark",
            Encounter = new BossEncounterDefinition
            {
                HookStagger = new BossHookStaggerDefinition
                {
                    Enabled = enabled, MaximumSimultaneousHooks = 2, MinimumSafeTension = 0.3f, MaximumSafeTension = 0.7f,
                    ProgressPerSecond = 0.45f, StaggerThreshold = 0.9f, StaggerDurationSeconds = 1.2f, RecoveryDurationSeconds = 0.8f,
                },
            },
            Phases = new[]
            {
                new BossPhaseDefinition
                {
                    Id = "only",
                    TriggerHealthFraction = 1f,
                    Abilities = new[]
                    {
                        new BossAbilityDefinition
                        {
                            Id = "slow_dash",
                            Trigger = BossAbilityTrigger.Interval,
                            CooldownSeconds = 30f,
                            Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = telegraphSeconds },
                            Actions = new BossActionDefinition[] { new DashAction() },
                        },
                    },
                },
            },
        });

    /// <summary>A second angler: another player owned by the host's connection.</summary>
    private Player SpawnSecondPlayer()
    {
        Player first = PlayerManager.AlivePlayers[0];
        // The prefab is the first Player that is not spawned, searched among inactive objects too.
        // First throws if every Player is already spawned.
        Player prefab = Object.FindObjectsByType<Player>(FindObjectsInactive.Include).First(player => !player.IsSpawned);
        GameObject second = Object.Instantiate(prefab.gameObject);
        // Spawning with the first player's Owner puts both anglers on the host connection.
        World.Network.ServerManager.Spawn(second.GetComponent<NetworkObject>(), first.Owner);
        // Two steps let the spawn run before the component is handed back.
        World.Step(2);
        return second.GetComponent<Player>();
    }

    /// <summary>
    /// The string id embeds the same ObjectId it is paired with; the foreign-report case breaks
    /// that pairing.
    /// </summary>
    private static EncounterEntityReference Owner(Player player) =>
        new EncounterEntityReference("player:" + player.NetworkObject.ObjectId, player.NetworkObject.ObjectId);

    private BossHookReportResult Report(string encounterId, EncounterEntityReference owner, BossHookReportKind kind,
        float tension, long? sequence = null)
    {
        // An explicit sequence neither uses nor advances the counter.
        long value = sequence ?? ++_sequence;
        return BossHookBridge.Report(new BossHookReportRequest
        {
            EncounterId = encounterId, HookOwner = owner, Kind = kind, Sequence = value,
            IdempotencyKey = "hook-" + ++_keys, NormalizedTension = tension,
        });
    }

    [Fact]
    public void TwoAnglersStaggerTheBossAndInterruptItsAbility()
    {
        // A 10 second telegraph keeps slow_dash telegraphing longer than the stagger takes, so the
        // stagger hits a live ability.
        Register("tests.hooked_shark", true, telegraphSeconds: 10f);
        StartHost();
        Player second = SpawnSecondPlayer();
        EncounterEntityReference[] anglers = { Owner(PlayerManager.AlivePlayers[0]), Owner(second) };
        // The handle is used without checking that the spawn succeeded.
        BossInstanceHandle boss = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.hooked_shark", Position = new Vector3(0f, -5f, 20f) }).Handle;
        var staggered = new List<BossHookStateSnapshot>();
        var cancelled = new List<string>();
        var published = new List<BossHookLifecycleState>();
        // Named local handlers let the finally block detach them. OnCancelled reads the boss's
        // active ability at the moment the event fires.
        void OnStaggered(object sender, BossHookStateChangedEventArgs args) => staggered.Add(args.State);
        void OnChanged(object sender, BossHookStateChangedEventArgs args) => published.Add(args.State.State);
        void OnCancelled(object sender, BossAbilityEventArgs args) => cancelled.Add(boss.ActiveAbility?.AbilityId);
        BossEvents.BossStaggered += OnStaggered;
        BossEvents.AbilityCancelled += OnCancelled;
        BossEvents.HookStateChanged += OnChanged;
        try
        {
            Assert.True(World.StepUntil(() => boss.ActiveAbility?.State == EncounterAbilityState.Telegraphing));
            foreach (EncounterEntityReference angler in anglers)
                Assert.True(Report(boss.EncounterId, angler, BossHookReportKind.Started, 0.55f).Succeeded);
            // Two hooks fill MaximumSimultaneousHooks.
            Assert.Equal(2, boss.HookState.ActiveHookCount);
            // This runs up to 12 rounds of 10 steps, with both anglers inside the safe window at
            // 0.55. The loop stops once a stagger is recorded, so no samples are sent after it.
            for (int sample = 0; sample < 12 && staggered.Count == 0; sample++)
            {
                World.Step(10);
                foreach (EncounterEntityReference angler in anglers)
                    Assert.True(Report(boss.EncounterId, angler, BossHookReportKind.TensionSample, 0.55f).Succeeded);
            }

            // Exactly one stagger event is expected, not one per angler.
            Assert.Single(staggered);
            Assert.Equal(BossHookLifecycleState.Staggered, boss.HookState.State);
            Assert.Equal(new[] { "slow_dash" }, cancelled);
            Assert.Equal(EncounterAbilityState.Cancelled, boss.ActiveAbility.State);

            // Ended reports with zero tension release both hooks.
            foreach (EncounterEntityReference angler in anglers)
                Assert.True(Report(boss.EncounterId, angler, BossHookReportKind.Ended, 0f).Succeeded);
            // Allows up to 200 steps for stagger and recovery to play out.
            Assert.True(World.StepUntil(() => boss.HookState.State == BossHookLifecycleState.Unhooked, 200));
            Assert.True(BossHookBridge.TryGetState(boss.EncounterId, out BossHookStateSnapshot state));
            Assert.Equal(0, state.ActiveHookCount);
            // SkipWhile drops the states before the stagger and Distinct folds repeats, so the
            // order must be Staggered, then Recovering, then Unhooked.
            Assert.Equal(new[] { BossHookLifecycleState.Staggered, BossHookLifecycleState.Recovering, BossHookLifecycleState.Unhooked },
                published.SkipWhile(value => value != BossHookLifecycleState.Staggered).Distinct());
        }
        finally
        {
            // Detaching keeps these handlers from firing in later tests.
            BossEvents.BossStaggered -= OnStaggered;
            BossEvents.AbilityCancelled -= OnCancelled;
            BossEvents.HookStateChanged -= OnChanged;
        }
    }

    [Fact]
    public void MalformedOutOfOrderForeignAndSurplusReportsAreRefused()
    {
        Register("tests.hook_rules", true);
        Register("tests.hook_off", false);
        StartHost();
        Player first = PlayerManager.AlivePlayers[0];
        Player second = SpawnSecondPlayer();
        Player third = SpawnSecondPlayer();
        string encounter = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.hook_rules", Position = new Vector3(0f, -5f, 20f) }).Handle.EncounterId;
        string disabled = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.hook_off", Position = new Vector3(20f, -5f, 20f) }).Handle.EncounterId;

        // Sequence 0 is refused, and the counter is untouched, so the next automatic report
        // carries 1.
        BossHookReportResult zero = Report(encounter, Owner(first), BossHookReportKind.Started, 0.5f, sequence: 0);
        Assert.Equal(BossHookReportResultCode.InvalidRequest, zero.Code);
        Assert.Contains("sequence must be positive", zero.Message);
        Assert.True(Report(encounter, Owner(first), BossHookReportKind.Started, 0.5f).Succeeded);
        // An Ended report on an active hook carrying 0.4 tension is expected to be refused as
        // invalid.
        Assert.Equal(BossHookReportResultCode.InvalidRequest, Report(encounter, Owner(first), BossHookReportKind.Ended, 0.4f).Code);
        // Sequence 1 went to the Started report and 2 to the Ended one, so reusing 1 is out of
        // order.
        Assert.Equal(BossHookReportResultCode.SequenceOutOfOrder,
            Report(encounter, Owner(first), BossHookReportKind.TensionSample, 0.5f, sequence: 1).Code);
        // The string id "player:999" does not match the object id it is paired with.
        Assert.Equal(BossHookReportResultCode.ReportRejected,
            Report(encounter, new EncounterEntityReference("player:999", first.NetworkObject.ObjectId), BossHookReportKind.Started, 0.5f).Code);
        Assert.True(Report(encounter, Owner(second), BossHookReportKind.Started, 0.5f).Succeeded);
        // A third Started report goes past the two-hook limit.
        Assert.Equal(BossHookReportResultCode.HookLimitReached, Report(encounter, Owner(third), BossHookReportKind.Started, 0.5f).Code);
        // The "tests.hook_off" boss was registered with stagger disabled.
        Assert.Equal(BossHookReportResultCode.HookStaggerDisabled, Report(disabled, Owner(first), BossHookReportKind.Started, 0.5f).Code);
        Assert.Equal(BossHookReportResultCode.EncounterNotFound, Report("tests.hook_rules:99", Owner(first), BossHookReportKind.Started, 0.5f).Code);
    }
}
