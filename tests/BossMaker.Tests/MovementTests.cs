/*
 * Registers single-phase bosses on the Cod or Shark template and spawns them near the host player
 * to check four server-side motion features. These are the engagement pull-back beyond a distance
 * limit, a dash ability that overrides the vanilla attack, lifting a stalled boss upward, and an
 * introduction grace that withholds contact damage. A registration error, such as an engagement
 * speed above its maximum, shows up as a Failed state with a message rather than as an exception.
 */
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>Engagement assist, dash, aquatic recovery and introduction grace move the boss on the server.</summary>
public sealed class MovementTests : HostTest
{
    /// <summary>
    /// Every boss has one phase that is active from full health, so any abilities passed in apply
    /// for the whole fight.
    /// </summary>
    private static BossRegistrationHandle Register(string id, string template, BossEncounterDefinition encounter,
        params BossAbilityDefinition[] abilities) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = id,
            Template = template,
            Encounter = encounter,
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f, Abilities = abilities } },
        });

    /// <summary>
    /// Fails the test with the spawner's own message when spawning does not succeed, so callers
    /// always receive a live handle.
    /// </summary>
    private static BossInstanceHandle Spawn(string id, Vector3 position, float graceSeconds = 0f)
    {
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = id, Position = position, IntroductionGraceSeconds = graceSeconds });
        Assert.True(result.Success, result.Message);
        return result.Handle;
    }

    [Fact]
    public void EngagementPullsBackOnlyTheBossBeyondMaximumTargetDistance()
    {
        Register("tests.chaser", "Cod", new BossEncounterDefinition { Engagement = new BossEngagementDefinition { Enabled = true, MaximumTargetDistance = 40f } });
        BossRegistrationHandle mistake = Register("tests.too_fast", "Cod", new BossEncounterDefinition
        {
            Engagement = new BossEngagementDefinition { Enabled = true, ReengageSpeed = 50f, MaximumSpeed = 30f },
        });
        StartHost();
        Vector3 player = PlayerManager.AlivePlayers[0].transform.position;
        // The three chasers sit about 11.7, 30.6 and 50.4 units from the player, the x and -6 y
        // offsets combined; only the last exceeds the 40-unit limit.
        Rigidbody near = Spawn("tests.chaser", player + new Vector3(10f, -6f, 0f)).GameObject.GetComponent<Rigidbody>();
        Rigidbody middle = Spawn("tests.chaser", player + new Vector3(30f, -6f, 0f)).GameObject.GetComponent<Rigidbody>();
        Rigidbody far = Spawn("tests.chaser", player + new Vector3(50f, -6f, 0f)).GameObject.GetComponent<Rigidbody>();
        World.Step(40);

        Assert.Equal(Vector3.zero, near.linearVelocity);
        Assert.Equal(Vector3.zero, middle.linearVelocity);
        // The far boss at +50 x is pulled back toward the player, so its x velocity is negative
        // while the two nearer bosses stay still.
        Assert.Equal(-12f, far.linearVelocity.x, 1);
        // The misconfigured boss fails on its own and does not stop the valid chasers from
        // registering and spawning.
        Assert.Equal(BossRegistrationState.Failed, mistake.State);
        Assert.Contains("Engagement ReengageSpeed cannot exceed MaximumSpeed.", mistake.Message);
    }

    [Fact]
    public void BoundedDashTakesTheMotionAndSuppressesTheVanillaAttack()
    {
        Register("tests.dasher", "Shark", new BossEncounterDefinition(), new BossAbilityDefinition
        {
            Id = "dash",
            Trigger = BossAbilityTrigger.Interval,
            CooldownSeconds = 30f,
            Timeline = new BossAbilityTimelineDefinition { TelegraphDurationSeconds = 0.5f, ResolveDurationSeconds = 1f },
            Actions = new BossActionDefinition[] { new DashAction { Impulse = 16f, MaximumTravelDistance = 8f } },
        });
        StartHost();
        BossInstanceHandle boss = Spawn("tests.dasher", PlayerManager.AlivePlayers[0].transform.position + new Vector3(20f, -4f, 0f));
        Rigidbody body = boss.GameObject.GetComponent<Rigidbody>();

        Assert.True(World.StepUntil(() => boss.GameObject.GetComponent<BossDashMotionController>()?.IsActive == true, 100));
        // The boss sits at +20 x, so the dash impulse of 16 is applied toward the player as -16 on
        // x.
        Assert.Equal(-16f, body.linearVelocity.x, 3);
        Assert.True(boss.GameObject.GetComponent<BossRuntimeController>().ShouldSuppressVanillaAttackMotion);
        // A vanilla attack started while the dash is active must leave the dash velocity
        // unchanged.
        boss.GameObject.GetComponent<AttackingFish>().AttackTarget();
        Assert.Equal(-16f, body.linearVelocity.x, 3);
    }

    [Fact]
    public void AquaticRecoveryLiftsAStalledBossTowardTheSurface()
    {
        Register("tests.deep", "Cod", new BossEncounterDefinition
        {
            AquaticRecovery = new BossAquaticRecoveryDefinition { Enabled = true, StallDurationSeconds = 1f },
        });
        StartHost();
        BossInstanceHandle boss = Spawn("tests.deep", new Vector3(0f, -15f, 0f));
        BossRuntimeController controller = boss.GameObject.GetComponent<BossRuntimeController>();

        Assert.True(World.StepUntil(() => controller.IsAquaticRecoveryActive, 150));
        // A few more steps let the recovery act on the body before the upward velocity is checked.
        World.Step(5);
        Assert.True(boss.GameObject.GetComponent<Rigidbody>().linearVelocity.y > 0f);
    }

    [Fact]
    public void IntroductionGraceHoldsBackCollisionDamageUntilItEnds()
    {
        Register("tests.biter", "Shark", new BossEncounterDefinition());
        StartHost();
        Player player = PlayerManager.AlivePlayers[0];
        float health = player.Vitals.Health;
        // Half a unit from the player keeps the shark in contact, so only the grace can account
        // for unchanged health after the first 30 steps.
        Spawn("tests.biter", player.transform.position + new Vector3(0.5f, 0f, 0f), graceSeconds: 1f);

        World.Step(30);
        Assert.Equal(health, player.Vitals.Health);
        World.Step(60);
        Assert.True(player.Vitals.Health < health);
    }
}
