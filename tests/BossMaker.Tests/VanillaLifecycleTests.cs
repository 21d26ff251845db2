/*
 * Checks how a definition's vanilla integration ties a boss to the game's BossManager. Promoted
 * modes set the creature's BossType and timer, and a promoted boss takes the single
 * BossManager.Boss slot, while TemplateDefault keeps the template's own settings. Definitions are
 * registered before StartHost, and the host is stepped before bosses spawn at fixed positions.
 * Registration also rejects a DurationSeconds value that does not fit the mode.
 */
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BossMakerHost;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>A promoted boss runs on the game's own boss type, timer and single boss slot.</summary>
public sealed class VanillaLifecycleTests : HostTest
{
    /// <summary>
    /// Builds a one-phase definition with the given mode and duration. The returned handle carries
    /// the registration state and message that the validation test reads.
    /// </summary>
    private static BossRegistrationHandle Register(string id, string template, BossVanillaMode mode, float? durationSeconds) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = id,
            Template = template,
            VanillaIntegration = new BossVanillaIntegrationDefinition { Mode = mode, DurationSeconds = durationSeconds },
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        });

    /// <summary>
    /// Only x varies, so several bosses can be spawned apart at the same depth.
    /// </summary>
    private static BossSpawnResult Spawn(string id, float x) =>
        BossSpawner.TrySpawn(new BossSpawnRequest { BossId = id, Position = new Vector3(x, -5f, 10f) });

    [Fact]
    public void OnePromotedBossHoldsTheGameSlotAndItsTimerRunsOut()
    {
        Register("tests.great", "Shark", BossVanillaMode.VanillaBoss, 2f);
        Register("tests.mini", "Cod", BossVanillaMode.VanillaMiniBoss, 60f);
        StartHost();
        World.Step(3);

        BossSpawnResult great = Spawn("tests.great", 0f);
        Assert.True(great.Success, great.Message);
        Creature creature = great.Handle.GameObject.GetComponent<Creature>();
        Assert.Equal(BossType.GreatWhiteShark, creature.BossType);
        Assert.Equal(2f, creature.BossTimeInSeconds);
        Assert.Same(creature, BossManager.Boss);
        // The remaining time matches the two-second duration to one decimal place.
        Assert.Equal(2f, BossManager.Instance.BossTimeLeft, 1);

        BossSpawnResult second = Spawn("tests.mini", 20f);
        Assert.False(second.Success);
        // While the slot is held, a second promoted boss is refused with ActiveInstanceLimit, even
        // though it is a mini-boss.
        Assert.Equal(BossSpawnFailureReason.ActiveInstanceLimit, second.FailureReason);
        // A sample-mod boss still spawns, so this limit does not block it.
        Assert.True(Spawn(SampleBossMod.BossIds[1], 40f).Success);

        // Waits up to 150 steps for the two-second timer to end the encounter. After that the
        // game's boss slot is empty again.
        Assert.True(World.StepUntil(() => !great.Handle.IsSpawned, 150));
        Assert.Null(BossManager.Boss);
        BossSpawnResult mini = Spawn("tests.mini", 20f);
        Assert.True(mini.Success, mini.Message);
        // Once the slot is free, the mini-boss spawns, and its creature reports BossType Normal.
        Assert.Equal(BossType.Normal, mini.Handle.GameObject.GetComponent<Creature>().BossType);
    }

    [Fact]
    public void DurationMustMatchTheMode()
    {
        BossRegistrationHandle templateWithDuration = Register("tests.template_timed", "Cod", BossVanillaMode.TemplateDefault, 30f);
        BossRegistrationHandle promotedWithout = Register("tests.promoted_untimed", "Cod", BossVanillaMode.VanillaBoss, null);
        // 90000 seconds is more than a day, and its failure shows that a promoted duration has an
        // upper bound.
        BossRegistrationHandle tooLong = Register("tests.promoted_day", "Cod", BossVanillaMode.VanillaMiniBoss, 90000f);

        Assert.Equal(BossRegistrationState.Failed, templateWithDuration.State);
        Assert.Contains("DurationSeconds must be null when Mode is TemplateDefault.", templateWithDuration.Message);
        Assert.Equal(BossRegistrationState.Failed, promotedWithout.State);
        Assert.Contains("DurationSeconds is required", promotedWithout.Message);
        Assert.Equal(BossRegistrationState.Failed, tooLong.State);
    }

    [Fact]
    public void LateJoinRefreshRecountsAPromotedTimerFromTheSpawnTickOnClientsOnly()
    {
        Register("tests.timed", "Shark", BossVanillaMode.VanillaBoss, 120f);
        Register("tests.template", "Cod", BossVanillaMode.TemplateDefault, null);
        StartHost();
        World.Step(3);
        Creature spawned = Spawn("tests.timed", 0f).Handle.GameObject.GetComponent<Creature>();
        float timeScale = Time.timeScale;
        try
        {
            // The game's countdown stands still while network ticks go on, so a recount shows.
            Time.timeScale = 0f;
            World.Step(50);
            // This is the frozen countdown that each refresh is compared against.
            float standing = BossManager.Instance.BossTimeLeft;

            BossManagerInitializeBossFightPatch.RefreshPromotedBossTimerForLateJoin(spawned, BossRegistry.Get("tests.timed"));
            BossManagerInitializeBossFightPatch.RefreshPromotedBossTimerForLateJoin(World.Shark, BossRegistry.Get("tests.template"));
            // Neither the host's own spawned boss nor a TemplateDefault definition moves the
            // frozen value.
            Assert.Equal(standing, BossManager.Instance.BossTimeLeft);
            BossManagerInitializeBossFightPatch.RefreshPromotedBossTimerForLateJoin(World.Shark, BossRegistry.Get("tests.timed"));
            // With World.Shark and the timed definition, the timer is recounted from the spawn
            // tick. After the fifty steps it lands about one second below the frozen value.
            Assert.Equal(standing - 1f, BossManager.Instance.BossTimeLeft, 1);
        }
        finally
        {
            // Restores the global time scale so later tests do not run with time stopped.
            Time.timeScale = timeScale;
        }
    }
}
