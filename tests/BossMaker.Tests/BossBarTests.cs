/*
 * Checks which health bar a hosted game shows for spawned bosses: the fallback bar that tracks
 * whichever boss was hit last, the game's own bar for bosses promoted through vanilla integration,
 * and how ShowBossBar suppresses both. Each test registers or spawns bosses, steps the world a few
 * times so bar updates run, then reads the bar's label or the state of PlayerUI and BossManager.
 */
using System.Linq;
using BelteTra.BossMaker;
using BossMakerHost;
using TMPro;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>The game's own boss bar for promoted bosses, the fallback bar for the others.</summary>
public sealed class BossBarTests : HostTest
{
    /// <summary>
    /// MaxHealth 900 is the figure the native-bar test expects BossManager to keep, and the mode
    /// and optional duration fill the vanilla integration settings.
    /// </summary>
    private static void Register(string id, bool showBossBar, BossVanillaMode mode, float? durationSeconds) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = id,
            Template = "Shark",
            ShowBossBar = showBossBar,
            Stats = new BossStatOverrides { MaxHealth = 900 },
            VanillaIntegration = new BossVanillaIntegrationDefinition { Mode = mode, DurationSeconds = durationSeconds },
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        });

    /// <summary>
    /// Fails the test with the spawner's own message when a spawn is refused, so later asserts
    /// never work on a missing handle.
    /// </summary>
    private static BossInstanceHandle Spawn(string id, Vector3 position)
    {
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = id, Position = position });
        Assert.True(result.Success, result.Message);
        return result.Handle;
    }

    /// <summary>
    /// Inactive objects are included, so a bar that was built but hidden still counts; null means
    /// no fallback bar exists at all.
    /// </summary>
    private static GameObject FallbackBar() => Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include)
        .FirstOrDefault(gameObject => gameObject.name == "BossMakerAPI.FallbackBossBar");

    [Fact]
    public void FallbackBarFollowsTheBossLastHit()
    {
        StartHost();
        // The two sample bosses spawn far apart; their names and maxima, 600 and 300, come from
        // SampleBossMod.
        BossInstanceHandle shark = Spawn(SampleBossMod.BossIds[0], new Vector3(0f, -5f, 10f));
        BossInstanceHandle cod = Spawn(SampleBossMod.BossIds[1], new Vector3(30f, -5f, 40f));
        World.Step(3);
        GameObject bar = FallbackBar();
        Assert.NotNull(bar);
        TextMeshProUGUI label = bar.GetComponentsInChildren<TextMeshProUGUI>(true).Single();
        Assert.True(bar.GetComponent<Canvas>().enabled);
        Assert.Equal("Reef Shark  600 / 600", label.text);

        // Damaging the cod by 50 moves the bar to it, with 300 minus 50 giving 250 / 300; damaging
        // the shark by 100 moves it back, with 600 minus 100 giving 500.
        cod.GameObject.GetComponent<Creature>().ServerChangeHp(50);
        World.Step(3);
        Assert.Equal("Old Cod  250 / 300", label.text);

        shark.GameObject.GetComponent<Creature>().ServerChangeHp(100);
        World.Step(3);
        Assert.Equal("Reef Shark  500 / 600", label.text);
        // The native boss UI stays off throughout, so these sample bosses appear only on the
        // fallback bar.
        Assert.False(PlayerUI.BossUIVisible);
    }

    [Fact]
    public void ShowBossBarFalseHidesTheNativeBarAndBuildsNoFallbackBar()
    {
        Register("tests.hidden_promoted", false, BossVanillaMode.VanillaMiniBoss, 60f);
        Register("tests.hidden_plain", false, BossVanillaMode.TemplateDefault, null);
        StartHost();

        BossInstanceHandle promoted = Spawn("tests.hidden_promoted", new Vector3(0f, -5f, 10f));
        BossInstanceHandle plain = Spawn("tests.hidden_plain", new Vector3(20f, -5f, 10f));
        // The plain boss is hit so the test also shows that no fallback bar is built for a damaged
        // boss when ShowBossBar is false.
        plain.GameObject.GetComponent<Creature>().ServerChangeHp(10);
        World.Step(3);

        // The promoted boss still becomes the game's current boss; only its bar is hidden.
        Assert.Same(promoted.GameObject.GetComponent<Creature>(), BossManager.Boss);
        Assert.False(PlayerUI.BossUIVisible);
        Assert.Null(FallbackBar());
    }

    [Fact]
    public void NativeBarShowsTheEncounterMaximumNotTheCreaturesCurrentOne()
    {
        Register("tests.native_bar", true, BossVanillaMode.VanillaBoss, 120f);
        StartHost();

        Creature creature = Spawn("tests.native_bar", new Vector3(0f, -5f, 10f)).GameObject.GetComponent<Creature>();
        World.Step(2);
        Assert.True(PlayerUI.BossUIVisible);
        // The creature's maximum is raised to 5000 after the spawn and it then takes 100 damage,
        // yet the native bar keeps the encounter maximum of 900 and shows 900 minus 100, which is
        // 800.
        creature._maxHp = 5000;
        creature.ServerChangeHp(100);
        World.Step(2);

        Assert.Equal(5000, creature.MaxHp);
        Assert.Equal(900, BossManager.BossMaxHp);
        Assert.Equal(800, PlayerUI.BossHp);
        Assert.Null(FallbackBar());
    }
}
