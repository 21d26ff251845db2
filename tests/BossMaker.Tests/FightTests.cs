/*
 * Runs spawned bosses through host-side fights and checks the events FightLog records. Each test
 * builds a Shark-templated definition with Boss and registers it through Register, which may
 * replace its stats. Spawn then starts the host, unless told the host is already running, and
 * steps two frames. Each fight is driven by ServerChangeHp, where a positive amount removes
 * health, and by World.Step. It is then checked against the logged lines, the encounter state and
 * the creature's fields. The last test checks that registration refuses bad fight definitions with
 * their messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>
/// The fight jobs on a spawned boss: health phases, the phase gate, abilities, telegraphs,
/// minions and stat modifiers.
/// </summary>
public sealed class FightTests : HostTest
{
    [Fact]
    public void OneHitFromFullToAQuarterEntersEveryCrossedPhaseInOrderAndRunsItsActionsOnce()
    {
        // Three phases, at 1, 0.6 and 0.3 of health. Only p60 has an action.
        Register(Boss("tests.phased", new BossPhaseDefinition { Id = "p100", TriggerHealthFraction = 1f },
            new BossPhaseDefinition
            {
                Id = "p60",
                TriggerHealthFraction = 0.6f,
                Actions = new BossActionDefinition[] { new SetVisualScaleAction { Id = "grow", ScaleMultiplier = 1.2f } },
            },
            new BossPhaseDefinition { Id = "p30", TriggerHealthFraction = 0.3f }));
        // Subscribed after registration and disposed at the end of the test, so only this fight's
        // events are logged.
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.phased", new Vector3(0f, 0f, 5f));
        Creature creature = boss.GameObject.GetComponent<Creature>();

        // With 400 maximum health, 300 damage leaves 100. That is a fraction of 0.25, which
        // crosses both the 0.6 and the 0.3 thresholds in one hit.
        creature.ServerChangeHp(300);
        World.Step(20);

        Assert.Equal(100, creature.Hp);
        // The damage event comes first. Each crossed phase is then exited before the next is
        // entered, and p60's action completes before its enter event, even though p60 is left at
        // once.
        Assert.Equal(new[]
        {
            "enter p100", "damaged 400>100", "exit p100", "action grow Succeeded", "enter p60", "exit p60", "enter p30",
        }, log.Lines.Where(line => !line.StartsWith("state", StringComparison.Ordinal)));
        Assert.Equal("p30", boss.EncounterState.ActivePhaseId);
        // EnteredPhaseIds keeps every phase the boss has entered, not just the active one.
        Assert.Equal(new[] { "p100", "p60", "p30" }, boss.EncounterState.EnteredPhaseIds);
        // State lines are filtered out of the order check above, but the final state change must
        // name p30.
        Assert.Contains("state p30", log.Lines);
    }

    [Fact]
    public void PollingFindsHealthLostOutsideTheHitPathAndAHealedPhaseRunsItsActionsOnlyOnce()
    {
        Register(Boss("tests.polled", new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
            new BossPhaseDefinition
            {
                Id = "angry",
                TriggerHealthFraction = 0.5f,
                Actions = new BossActionDefinition[] { new SetVisualScaleAction { Id = "grow", ScaleMultiplier = 1.2f } },
            }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.polled", new Vector3(0f, 0f, 5f));
        Creature creature = boss.GameObject.GetComponent<Creature>();

        // Writing the synced health value directly skips the hit path. 150 of 400 is 0.375, below
        // the 0.5 threshold, so polling alone must detect the loss.
        creature._hp.Value = 150;
        World.Step(10);
        Assert.Equal("angry", boss.EncounterState.ActivePhaseId);
        Assert.Contains("damaged 400>150", log.Lines);

        // A negative amount heals: 150 goes up to 350. The next 200-point hit brings it back to
        // 150, across the 0.5 threshold again.
        creature.ServerChangeHp(-200);
        World.Step(10);
        creature.ServerChangeHp(200);
        World.Step(10);
        Assert.Equal("angry", boss.EncounterState.ActivePhaseId);
        // The grow action must not run a second time when the same phase is crossed again.
        Assert.Single(log.Lines, line => line.StartsWith("action grow", StringComparison.Ordinal));
    }

    [Fact]
    public void ClosedPhaseGateHoldsHealthUntilItsAbilityAndMinimumTimeHavePassed()
    {
        // MaxHealth 1000 puts the second phase at 500. The first phase's gate needs ten seconds
        // and also the slam, which waits twelve seconds before it starts.
        Register(Boss("tests.gated",
            new BossPhaseDefinition
            {
                Id = "one",
                TriggerHealthFraction = 1f,
                Gate = new BossPhaseGateDefinition { Enabled = true, MinimumDurationSeconds = 10f, RequiredAbilityId = "slam" },
                Abilities = new[] { SelfAbility("slam", BossAbilityTrigger.AfterDelay, 12f) },
            },
            new BossPhaseDefinition { Id = "two", TriggerHealthFraction = 0.5f }),
            new BossStatOverrides { MaxHealth = 1000 });
        BossInstanceHandle boss = Spawn("tests.gated", new Vector3(0f, 0f, 5f));
        Creature creature = boss.GameObject.GetComponent<Creature>();

        // Two 300-point hits would reach 400, but the closed gate holds health at 501, one point
        // above the next threshold.
        creature.ServerChangeHp(300);
        creature.ServerChangeHp(300);
        // After 510 steps the gate must still be shut, so a third hit still leaves 501.
        World.Step(510);
        creature.ServerChangeHp(300);
        Assert.Equal(501, creature.Hp);
        Assert.Equal("one", boss.EncounterState.ActivePhaseId);

        // After 150 more steps the slam must have run, so this hit opens the gate. The test
        // expects health at exactly 500 and phase two active.
        World.Step(150);
        creature.ServerChangeHp(300);
        World.Step(10);

        Assert.Equal(500, creature.Hp);
        Assert.Equal("two", boss.EncounterState.ActivePhaseId);
    }

    [Fact]
    public void FinalPhaseProtectionKeepsTheBossAliveUntilItsGateOpens()
    {
        // A single gated phase that protects from defeat, so it is also the final phase.
        Register(Boss("tests.guarded", new BossPhaseDefinition
        {
            Id = "only",
            TriggerHealthFraction = 1f,
            Gate = new BossPhaseGateDefinition { Enabled = true, MinimumDurationSeconds = 2f, ProtectFromDefeat = true },
        }), new BossStatOverrides { MaxHealth = 1000 });
        BossInstanceHandle boss = Spawn("tests.guarded", new Vector3(0f, 0f, 5f));
        Creature creature = boss.GameObject.GetComponent<Creature>();

        // A hit equal to full health must leave the boss alive while the two-second gate is
        // closed.
        creature.ServerChangeHp(1000);
        World.Step(10);
        Assert.True(creature.Hp > 0);
        Assert.True(boss.IsAlive);

        // After 100 more steps the gate must be open, so the same hit now kills.
        World.Step(100);
        creature.ServerChangeHp(1000);
        World.Step(10);
        Assert.True(creature.IsDead);
        Assert.False(boss.IsAlive);
    }

    [Fact]
    public void IntervalSlamHitsThePlayerAndAReactiveChargeDashesWhenThePlayerIsFar()
    {
        // An interval slam with a one-second telegraph. It then deals 20 damage ticking every 0.5
        // s for 0.5 s to the nearest player within 30 metres.
        var slam = new BossAbilityDefinition
        {
            Id = "slam",
            Trigger = BossAbilityTrigger.Interval,
            CooldownSeconds = 8f,
            Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = 1f, ResolveDurationSeconds = 0.5f },
            TargetSelector = new BossTargetSelectorDefinition { Kind = BossTargetSelectorKind.NearestPlayer, MaximumRange = 30f },
            Geometry = new CircleGeometryDefinition { Radius = 6f },
            Actions = new BossActionDefinition[] { new AreaDamageAction { Id = "hit", Damage = 20, DurationSeconds = 0.5f, TickIntervalSeconds = 0.5f } },
        };
        // A reactive charge whose condition holds while the nearest player is more than 15 metres
        // away.
        var charge = new BossAbilityDefinition
        {
            Id = "charge",
            Trigger = BossAbilityTrigger.Reactive,
            Condition = new BossPlayerDistanceConditionDefinition { Comparison = BossNumericComparison.GreaterThan, Distance = 15f },
            TargetSelector = new BossTargetSelectorDefinition { Kind = BossTargetSelectorKind.NearestPlayer, MaximumRange = 32f },
            Geometry = new LineGeometryDefinition { Length = 20f, Width = 2f },
            Actions = new BossActionDefinition[] { new DashAction { Id = "dash" } },
        };
        Register(Boss("tests.slammer", new[] { slam, charge }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        using var log = new FightLog();
        // The test expects the charge to start before the slam, so the player begins more than 15
        // metres from this spawn point.
        Spawn("tests.slammer", new Vector3(0f, 0f, 20f));
        Player player = PlayerManager.AlivePlayers.First();

        World.Step(150);

        // One slam tick of 20 must be the only damage the player takes, leaving 80.
        Assert.Equal(80, player.Vitals.Health);
        Assert.Equal(new[]
        {
            "started charge", "action dash Succeeded", "resolved charge", "started slam", "action hit Succeeded", "resolved slam",
        }, log.Lines.Where(line => line.StartsWith("started", StringComparison.Ordinal)
            || line.StartsWith("resolved", StringComparison.Ordinal) || line.StartsWith("action", StringComparison.Ordinal)));
    }

    [Fact]
    public void OnSpawnAndPhaseEnterAbilitiesRunAndAForcePushesThePlayer()
    {
        BossAbilityDefinition push = SelfAbility("push", BossAbilityTrigger.PhaseEnter, 0f);
        // A 20-metre circle around the boss, so the shove reaches a nearby player.
        push.Geometry = new CircleGeometryDefinition { Radius = 20f };
        push.Actions = new BossActionDefinition[] { new ForceAction { Id = "shove", Mode = BossForceMode.Push, Magnitude = 10f } };
        Register(Boss("tests.pusher", new[] { SelfAbility("roar", BossAbilityTrigger.OnSpawn, 0f) },
            new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f, Abilities = new[] { push } }));
        using var log = new FightLog();
        Spawn("tests.pusher", Vector3.zero);
        Player player = PlayerManager.AlivePlayers.First();

        World.Step(150);

        Assert.Contains("resolved roar", log.Lines);
        Assert.Contains("action shove Succeeded", log.Lines);
        // The boss spawns at the origin, so a player pushed past z = -6 has been moved away by the
        // force.
        Assert.True(player.transform.position.z < -6f, "the push did not move the player away");
    }

    [Fact]
    public void AnAbilityWhoseTimesAreNotExactBinaryFractionsRecoversCompletesAndRepeats()
    {
        // An interval ability with a 0.1 s initial delay and a 1 s cooldown.
        BossAbilityDefinition jab = SelfAbility("jab", BossAbilityTrigger.Interval, 0.1f);
        jab.CooldownSeconds = 1f;
        jab.MaxRepeats = 1;
        // 0.4, 0.2 and 0.3 seconds have no exact binary form, so each timeline stage must still
        // end despite rounding.
        jab.Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = 0.4f, ResolveDurationSeconds = 0.2f, RecoveryDurationSeconds = 0.3f };
        Register(Boss("tests.jabber", new[] { jab }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.jabber", new Vector3(0f, 0f, 5f));

        World.Step(150);

        // MaxRepeats 1 means one run plus one repeat, so jab resolves twice and then stays
        // Resolved.
        Assert.Equal(2, log.Lines.Count(line => line == "resolved jab"));
        Assert.Equal(EncounterAbilityState.Resolved, boss.ActiveAbility.State);
    }

    [Fact]
    public void APhaseChangeCancelsTheAbilityBeingTelegraphed()
    {
        BossAbilityDefinition slow = SelfAbility("slow", BossAbilityTrigger.PhaseEnter, 0f);
        // A five-second telegraph keeps the ability telegraphing long enough to be interrupted.
        slow.Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = 5f };
        Register(Boss("tests.slow", new BossPhaseDefinition { Id = "one", TriggerHealthFraction = 1f, Abilities = new[] { slow } },
            new BossPhaseDefinition { Id = "two", TriggerHealthFraction = 0.5f }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.slow", new Vector3(0f, 0f, 5f));
        Assert.True(World.StepUntil(() => boss.ActiveAbility?.State == EncounterAbilityState.Telegraphing));

        // 300 of 400 leaves 0.25, below phase two's 0.5 threshold, so the phase changes during the
        // telegraph.
        boss.GameObject.GetComponent<Creature>().ServerChangeHp(300);
        World.Step(10);

        Assert.Equal(EncounterAbilityState.Cancelled, boss.ActiveAbility.State);
        Assert.Contains("cancelled slow", log.Lines);
        // Once the ability is cancelled, its telegraph object must be hidden.
        Assert.False(boss.GameObject.transform.Find("BossMakerAPI.AbilityTelegraph").gameObject.activeSelf);
    }

    [Fact]
    public void TheGlobalScheduleBudgetDropsAbilitiesPastIt()
    {
        Register(Boss("tests.busy", new[]
        {
            SelfAbility("first", BossAbilityTrigger.OnSpawn, 0f), SelfAbility("second", BossAbilityTrigger.AfterDelay, 2f),
        }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        using var log = new FightLog();
        StartHost();
        // This option is set after the host starts and before the spawn, hence started: true
        // below. A global limit of one leaves room only for the first ability.
        BossRuntimeContext.Current.Options.MaximumScheduledAbilitiesGlobal = 1;
        Spawn("tests.busy", new Vector3(0f, 0f, 5f), started: true);

        World.Step(200);

        Assert.Contains("resolved first", log.Lines);
        // second was due at two seconds, but it must never start within 200 steps.
        Assert.DoesNotContain("started second", log.Lines);
    }

    [Fact]
    public void RingAndConeTelegraphsAreDrawnWhileTelegraphingAndHiddenAfterResolve()
    {
        BossAbilityDefinition ring = SelfAbility("ring", BossAbilityTrigger.OnSpawn, 0f);
        // Default ring and cone geometry. The cone targets the nearest player, while the ring
        // targets the boss itself.
        ring.Geometry = new RingGeometryDefinition();
        BossAbilityDefinition cone = SelfAbility("cone", BossAbilityTrigger.AfterDelay, 2f);
        cone.Geometry = new ConeGeometryDefinition();
        cone.TargetSelector = new BossTargetSelectorDefinition { Kind = BossTargetSelectorKind.NearestPlayer, MaximumRange = 30f };
        Register(Boss("tests.tele", new[] { ring, cone }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        BossInstanceHandle boss = Spawn("tests.tele", new Vector3(0f, 0f, 5f));

        foreach (string ability in new[] { "ring", "cone" })
        {
            // The two abilities run in turn: the ring at spawn, the cone after two seconds.
            Assert.True(World.StepUntil(() => boss.ActiveAbility?.AbilityId == ability));
            World.Step(5);
            Transform telegraph = boss.GameObject.transform.Find("BossMakerAPI.AbilityTelegraph");
            Assert.True(telegraph.gameObject.activeSelf);
            // While the ability telegraphs, the primary line must carry more than two points.
            Assert.True(telegraph.Find("Primary").GetComponent<LineRenderer>().positionCount > 2);
            Assert.True(World.StepUntil(() => boss.ActiveAbility.State != EncounterAbilityState.Telegraphing));
            // Once the ability leaves Telegraphing, the whole telegraph object is hidden again.
            Assert.False(telegraph.gameObject.activeSelf);
        }
    }

    [Fact]
    public void ALatePeerDrawsATelegraphOnlyWhileTheLeadTimeRemains()
    {
        BossAbilityDefinition slam = SelfAbility("slam", BossAbilityTrigger.AfterDelay, 1f);
        slam.Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = 2f };
        Register(Boss("tests.late", new[] { slam }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        BossInstanceHandle boss = Spawn("tests.late", new Vector3(0f, 0f, 5f));
        // The snapshot with no active ability, taken before any ability starts.
        EncounterStateSnapshot idle = boss.EncounterState;
        Assert.Null(idle.ActiveAbility);
        bool ShownToAPeerJoiningNow()
        {
            // A peer that has drawn nothing yet receives the current snapshot.
            var controller = (BossRuntimeController)boss.Controller;
            // Applying the idle snapshot first clears anything drawn, so the current snapshot is
            // presented from nothing.
            BossRuntimeContext.Current.ApplyAbilityPresentation(controller, null, idle, false);
            BossRuntimeContext.Current.ApplyAbilityPresentation(controller, null, boss.EncounterState, false);
            return boss.GameObject.transform.Find("BossMakerAPI.AbilityTelegraph").gameObject.activeSelf;
        }

        Assert.True(World.StepUntil(() => boss.ActiveAbility?.State == EncounterAbilityState.Telegraphing));
        Assert.True(ShownToAPeerJoiningNow());

        // Steps until less than 0.2 seconds of lead time remain before the slam resolves. A peer
        // joining at that point must not be shown the telegraph.
        World.StepUntil(() => BossRuntimeServices.CurrentServerTime > boss.ActiveAbility.ResolveServerTime - 0.2d);
        Assert.False(ShownToAPeerJoiningNow());
    }

    [Fact]
    public void SummonsStopAtTheActionsAliveCap()
    {
        // The ability first runs at one second and then repeats twice, every 1.5 seconds. Each run
        // asks for four cods, with at most five alive from this action.
        BossAbilityDefinition summon = SelfAbility("summon", BossAbilityTrigger.Interval, 1f);
        summon.CooldownSeconds = 1.5f;
        summon.MaxRepeats = 2;
        summon.Actions = new BossActionDefinition[] { new SpawnMinionsAction { Id = "cods", TemplateName = "Cod", Count = 4, MaxAliveFromThisAction = 5 } };
        Register(Boss("tests.summoner", new[] { summon }, new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.summoner", new Vector3(0f, 0f, 5f));

        World.Step(400);

        // The first run spawns 4, the second only 1 to reach the cap of 5, and the third spawns
        // none and reports BudgetExceeded.
        Assert.Equal(5, boss.OwnedMinions.Count);
        Assert.Equal(5, log.Lines.Count(line => line == "minion+ default"));
        Assert.Equal(new[] { "action cods Succeeded 4", "action cods Succeeded 1", "action cods BudgetExceeded 0" },
            log.Lines.Where(line => line.StartsWith("action", StringComparison.Ordinal)));
    }

    [Fact]
    public void ARegisteredBossMinionIsSpawnedUnderAnEncounterIdDerivedFromItsOwner()
    {
        Register(Boss("tests.mother", new BossPhaseDefinition
        {
            Id = "one",
            TriggerHealthFraction = 1f,
            Actions = new BossActionDefinition[] { new SpawnMinionsAction { Id = "kids", RegisteredBossId = "example.old_cod", Count = 2, MaxAliveFromThisAction = 2, GroupId = "kids" } },
        }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.mother", new Vector3(0f, 0f, 5f));

        Assert.Equal(2, boss.OwnedMinions.Count);
        // Each minion's encounter id is built from the owner's encounter id, tests.mother:1, and
        // the phase id, with one id per spawned instance.
        Assert.Equal(new[] { "tests.mother:1:one:minion:a0:i0", "tests.mother:1:one:minion:a0:i1" },
            BossInstances.All.Where(instance => instance.BossId == "example.old_cod").Select(instance => instance.EncounterId).OrderBy(id => id));
    }

    [Fact]
    public void MinionsLeaveAtTheirLifetimePhaseExitDefeatAndBossDespawn()
    {
        Register(Boss("tests.brood",
            new BossPhaseDefinition
            {
                Id = "one",
                TriggerHealthFraction = 1f,
                Actions = new BossActionDefinition[]
                {
                    new SpawnMinionsAction { Id = "cods", TemplateName = "Cod", Count = 2, MaxAliveFromThisAction = 2, CleanupPolicy = MinionCleanupPolicy.DespawnOnPhaseExit },
                    new SpawnMinionsAction { Id = "macks", TemplateName = "Mackerel", Count = 2, MaxAliveFromThisAction = 2, LifetimeSeconds = 1f, GroupId = "mack" },
                    new SpawnMinionsAction { Id = "guard", TemplateName = "Cod", Count = 2, MaxAliveFromThisAction = 2, GroupId = "guard", CleanupPolicy = MinionCleanupPolicy.DestroyWhenBossDespawns },
                },
            },
            new BossPhaseDefinition { Id = "two", TriggerHealthFraction = 0.5f }));
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.brood", new Vector3(0f, 0f, 5f));
        // Two minions from each of the three actions.
        Assert.Equal(6, boss.OwnedMinions.Count);

        // The two mackerel in group mack, which have a one-second lifetime, must both be gone
        // after 75 steps.
        World.Step(75);
        Assert.Equal(2, log.Lines.Count(line => line == "minion- mack"));
        // 300 of 400 crosses into phase two, so the cods with DespawnOnPhaseExit leave. They have
        // no GroupId and are logged as default.
        boss.GameObject.GetComponent<Creature>().ServerChangeHp(300);
        World.Step(10);
        Assert.Equal(2, log.Lines.Count(line => line == "minion- default"));
        BossOwnedMinionSnapshot guard = boss.OwnedMinions.First(minion => minion.GroupId == "guard");
        // One guard is killed through its network object, and this must be reported as a minion
        // defeat, not as a despawn.
        FishNet.InstanceFinder.ServerManager.Objects.Spawned[guard.Entity.NetworkObjectId!.Value].GetComponent<Creature>().ServerChangeHp(1000);
        World.Step(10);
        Assert.Contains("minionX guard", log.Lines);

        // Despawning the boss must destroy the remaining guard and leave no owned minions.
        Assert.True(BossInstances.TryDespawn(new BossDespawnRequest { EncounterId = boss.EncounterId }).Success);
        World.Step(10);
        Assert.Contains("minion- guard", log.Lines);
        Assert.Empty(boss.OwnedMinions);
    }

    [Fact]
    public void StatOverridesAndTimedAndPhaseScopedModifiersChangeTheCreatureAndExpire()
    {
        // Phase one adds a timed enrage and two phase-scoped modifiers. The stats give 1000 health
        // and double damage.
        Register(Boss("tests.modded",
            new BossPhaseDefinition
            {
                Id = "one",
                TriggerHealthFraction = 1f,
                Actions = new BossActionDefinition[]
                {
                    new StatMultiplierAction { Id = "enrage", ModifierId = "enrage", DamageMultiplier = 1.5f, Lifetime = BossModifierLifetime.Timed, DurationSeconds = 2f },
                    new StatMultiplierAction { Id = "frenzy", ModifierId = "frenzy", AttackCooldownMultiplier = 0.5f, Lifetime = BossModifierLifetime.UntilPhaseExit },
                    new StatMultiplierAction { Id = "haste", ModifierId = "haste", MovementSpeedMultiplier = 1.3f, Lifetime = BossModifierLifetime.UntilPhaseExit },
                },
            },
            new BossPhaseDefinition { Id = "two", TriggerHealthFraction = 0.5f }),
            new BossStatOverrides { MaxHealth = 1000, DamageMultiplier = 2f });
        using var log = new FightLog();
        BossInstanceHandle boss = Spawn("tests.modded", new Vector3(0f, 0f, 5f));
        var shark = boss.GameObject.GetComponent<AttackingFish>();

        Assert.Equal(1000, shark.MaxHp);
        // 20 with the stat multiplier of 2, times the 1.5 enrage, gives 30. After the enrage
        // expires it must drop back to 20.
        Assert.Equal(30, shark._onHitDamage);
        // frenzy halves the attack interval from 1 to 0.5 while phase one lasts.
        Assert.Equal(0.5f, shark._timeBetweenDamage);
        Assert.Equal(new[] { "enrage", "frenzy" }, boss.ActiveModifiers.Select(modifier => modifier.ModifierId).OrderBy(id => id));
        // haste is reported as CapabilityUnavailable on this template and adds no modifier.
        Assert.Contains("action haste CapabilityUnavailable", log.Lines);

        // 110 steps pass the two-second enrage, which removes its extra damage.
        World.Step(110);
        Assert.Equal(20, shark._onHitDamage);
        // 600 of 1000 crosses phase two's 0.5 threshold. The phase-scoped frenzy therefore ends,
        // and the interval returns to 1.
        shark.ServerChangeHp(600);
        World.Step(10);
        Assert.Equal(1f, shark._timeBetweenDamage);
        Assert.Empty(boss.ActiveModifiers);
    }

    [Fact]
    public void FightDefinitionMistakesAreRefusedWithTheirReasons()
    {
        // A single valid phase, shared by the cases that need only one.
        var phase = new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f };
        (BossDefinition Definition, string Reason)[] cases =
        {
            (Boss("tests.twin", phase, new BossPhaseDefinition { Id = "twin", TriggerHealthFraction = 1f }), "Duplicate phase threshold"),
            (Boss("tests.shield", new BossPhaseDefinition { Id = "a", TriggerHealthFraction = 1f, Gate = new BossPhaseGateDefinition { Enabled = true, ProtectFromDefeat = true } },
                new BossPhaseDefinition { Id = "b", TriggerHealthFraction = 0.5f }), "ProtectFromDefeat may only be used on the final phase."),
            (Boss("tests.global", new[] { SelfAbility("x", BossAbilityTrigger.PhaseEnter, 0f) }, phase), "cannot use PhaseEnter; place it on a phase."),
            (Boss("tests.colour", new[] { ColouredAbility() }, phase), "telegraph colors must contain finite values."),
            (Boss("tests.both", new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f, Actions = new BossActionDefinition[]
                { new SpawnMinionsAction { Id = "m", TemplateName = "Cod", RegisteredBossId = "example.old_cod" } } }), "requires exactly one of TemplateName or RegisteredBossId."),
            (Boss("tests.zero", new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f, Actions = new BossActionDefinition[]
                { new StatMultiplierAction { Id = "z", ModifierId = "z", DamageMultiplier = 0f, Lifetime = BossModifierLifetime.Timed, DurationSeconds = 1f } } }), "must be a finite value between 0.01 and 100"),
        };

        // Each definition must fail, and its message must contain the reason text.
        foreach ((BossDefinition definition, string reason) in cases)
        {
            BossRegistrationHandle handle = BossRegistry.Register(definition);
            Assert.Equal(BossRegistrationState.Failed, handle.State);
            Assert.Contains(reason, handle.Message, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A NaN red component makes the telegraph colour non-finite.
    /// </summary>
    private static BossAbilityDefinition ColouredAbility()
    {
        BossAbilityDefinition ability = SelfAbility("glow", BossAbilityTrigger.OnSpawn, 0f);
        ability.Telegraph = new BossTelegraphDefinition { Color = new Color(float.NaN, 0f, 0f, 1f) };
        return ability;
    }

    /// <summary>
    /// An ability that targets the boss itself, with the given trigger and initial delay.
    /// </summary>
    private static BossAbilityDefinition SelfAbility(string id, BossAbilityTrigger trigger, float delay) => new BossAbilityDefinition
    {
        Id = id,
        Trigger = trigger,
        InitialDelaySeconds = delay,
        TargetSelector = new BossTargetSelectorDefinition { Kind = BossTargetSelectorKind.Self },
    };

    private static BossDefinition Boss(string id, params BossPhaseDefinition[] phases) =>
        Boss(id, Array.Empty<BossAbilityDefinition>(), phases);

    /// <summary>
    /// Every fight boss uses the Shark template with 400 maximum health, unless Register is given
    /// other stats.
    /// </summary>
    private static BossDefinition Boss(string id, BossAbilityDefinition[] abilities, params BossPhaseDefinition[] phases) => new BossDefinition
    {
        Id = id,
        DisplayName = id,
        Template = "Shark",
        Stats = new BossStatOverrides { MaxHealth = 400 },
        Abilities = abilities,
        Phases = phases,
    };

    /// <summary>
    /// Stats passed here replace the whole Stats object, so the 400 default is lost unless the new
    /// stats restate it.
    /// </summary>
    private static void Register(BossDefinition definition, BossStatOverrides? stats = null)
    {
        if (stats != null) definition.Stats = stats;
        BossRegistrationHandle handle = BossRegistry.Register(definition);
        // The only check here is that registration did not fail.
        Assert.NotEqual(BossRegistrationState.Failed, handle.State);
    }

    private BossInstanceHandle Spawn(string bossId, Vector3 position, bool started = false)
    {
        // Tests that change runtime options after starting the host pass started, so the host is
        // not started twice.
        if (!started) StartHost();
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = bossId, Position = position });
        Assert.True(result.Success, result.Message);
        // Two steps let the spawn settle before the handle is used.
        World.Step(2);
        return result.Handle;
    }

    /// <summary>The boss events a test watches, as short lines, until disposed.</summary>
    private sealed class FightLog : IDisposable
    {
        /// <summary>
        /// Handlers are subscribed here and all removed in Dispose, so one test's log never sees
        /// another test's events. Each test's using declaration takes care of disposal.
        /// </summary>
        public FightLog()
        {
            BossEvents.BossPhaseEntered += OnEntered;
            BossEvents.BossPhaseExited += OnExited;
            BossEvents.BossDamaged += OnDamaged;
            BossEvents.EncounterStateChanged += OnState;
            BossEvents.ActionCompleted += OnAction;
            BossEvents.AbilityStarted += OnStarted;
            BossEvents.AbilityResolved += OnResolved;
            BossEvents.AbilityCancelled += OnCancelled;
            BossEvents.MinionSpawned += OnMinionSpawned;
            BossEvents.MinionDespawned += OnMinionDespawned;
            BossEvents.MinionDefeated += OnMinionDefeated;
        }

        /// <summary>
        /// Lines are kept in the order the events arrive, and the tests compare them directly.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();

        public void Dispose()
        {
            BossEvents.BossPhaseEntered -= OnEntered;
            BossEvents.BossPhaseExited -= OnExited;
            BossEvents.BossDamaged -= OnDamaged;
            BossEvents.EncounterStateChanged -= OnState;
            BossEvents.ActionCompleted -= OnAction;
            BossEvents.AbilityStarted -= OnStarted;
            BossEvents.AbilityResolved -= OnResolved;
            BossEvents.AbilityCancelled -= OnCancelled;
            BossEvents.MinionSpawned -= OnMinionSpawned;
            BossEvents.MinionDespawned -= OnMinionDespawned;
            BossEvents.MinionDefeated -= OnMinionDefeated;
        }

        private void OnEntered(object? sender, BossPhaseEnteredEventArgs e) => Lines.Add("enter " + e.Phase.Id);
        private void OnExited(object? sender, BossPhaseExitedEventArgs e) => Lines.Add("exit " + e.Phase.Id);
        private void OnDamaged(object? sender, BossDamagedEventArgs e) => Lines.Add("damaged " + e.PreviousHealth + ">" + e.CurrentHealth);
        private void OnState(object? sender, BossEncounterStateChangedEventArgs e) => Lines.Add("state " + e.Snapshot.ActivePhaseId);
        private void OnStarted(object? sender, BossAbilityEventArgs e) => Lines.Add("started " + e.Ability.AbilityId);
        private void OnResolved(object? sender, BossAbilityEventArgs e) => Lines.Add("resolved " + e.Ability.AbilityId);
        private void OnCancelled(object? sender, BossAbilityEventArgs e) => Lines.Add("cancelled " + e.Ability.AbilityId);
        private void OnMinionSpawned(object? sender, BossMinionEventArgs e) => Lines.Add("minion+ " + e.Minion.GroupId);
        private void OnMinionDespawned(object? sender, BossMinionEventArgs e) => Lines.Add("minion- " + e.Minion.GroupId);
        private void OnMinionDefeated(object? sender, BossMinionEventArgs e) => Lines.Add("minionX " + e.Minion.GroupId);

        /// <summary>
        /// SpawnMinions results get their spawned entity count appended, which gives lines such as
        /// action cods Succeeded 4.
        /// </summary>
        private void OnAction(object? sender, BossActionCompletedEventArgs e) => Lines.Add("action " + e.Result.ActionId + " " + e.Result.Code
            + (e.Result.ActionKind == BossActionKind.SpawnMinions ? " " + e.Result.SpawnedEntities : string.Empty));
    }
}
