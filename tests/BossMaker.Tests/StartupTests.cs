/*
 * Restarts the plug-in inside the test host to check start-up behaviour. It covers how legacy CFG
 * settings migrate into the advanced settings file with backups, and how invalid advanced values
 * fall back. It also covers how a game build missing from the build lists skips Harmony patches
 * and disables bosses unless unknown builds are allowed, and what the diagnostics options dump and
 * log. RestartPlugin destroys the loaded plug-in, writes the given CFG text and adds a fresh
 * BossMakerPlugin. Logged captures console output around an action, and WithUnlistedBuild patches
 * the build checks so the supported id reads as unlisted while the action runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BepInEx;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>Settings migration, the build gate and the diagnostics at the plug-in's start.</summary>
public sealed class StartupTests : HostTest
{
    /// <summary>
    /// The Harmony owner id of the plug-in's patches, and also the base name of its legacy CFG
    /// file.
    /// </summary>
    private const string PluginId = "com.brarotra.beltetra.bossmakerapi";
    /// <summary>
    /// A build id that no supported-build list holds; the prefix below hands it to the build checks
    /// in place of the supported id.
    /// </summary>
    private static readonly Guid UnlistedBuild = new Guid("00000000-0000-4000-8000-00000000abcd");

    /// <summary>
    /// The legacy settings file is the plug-in id plus .cfg under the BepInEx config folder.
    /// </summary>
    private static string LegacyPath => Path.Combine(Paths.ConfigPath, PluginId + ".cfg");
    private static string AdvancedPath => Path.Combine(Paths.ConfigPath, BossAdvancedConfiguration.FileName);

    /// <summary>
    /// Unloads the plug-in the host example loaded, leaves the CFG files a player would have, and
    /// loads the plug-in again as the chainloader does.
    /// </summary>
    private void RestartPlugin(string legacy = null, string advanced = null)
    {
        // DestroyImmediate removes the running plug-in at once, so the new instance below starts
        // without the old one present.
        UnityEngine.Object.DestroyImmediate(World.Plugin.gameObject);
        // The advanced file is always removed, so a restart without advanced text starts from
        // migration or defaults.
        File.Delete(AdvancedPath);
        if (legacy != null) File.WriteAllText(LegacyPath, legacy);
        if (advanced != null) File.WriteAllText(AdvancedPath, advanced);
        // Starts the plug-in again on a new object given the manager's name.
        new GameObject("BepInEx_Manager").AddComponent<BossMakerPlugin>();
    }

    /// <summary>What the plug-in logs while <paramref name="action"/> runs.</summary>
    private static string Logged(Action action)
    {
        var log = new StringWriter();
        // Both streams go to one writer, so standard output and errors land in one string in the
        // order they were written.
        TextWriter console = Console.Out, errors = Console.Error;
        Console.SetOut(log);
        Console.SetError(log);
        // The finally block restores the original streams even if the action throws, so a failed
        // assertion does not swallow later console output.
        try { action(); }
        finally
        {
            Console.SetOut(console);
            Console.SetError(errors);
        }
        return log.ToString();
    }

    /// <summary>The game stand-in's 1.1.3 id reaches the build checks as an id no build list holds.</summary>
    private static void HandAnotherBuildId(ref Guid __0)
    {
        // Harmony passes the patched method's first argument by ref as __0, so replacing it here
        // changes what the check sees; any other id passes through unchanged.
        if (__0 == GameCompatibilityGuard.SupportedAssemblyCSharpMvidV113) __0 = UnlistedBuild;
    }

    private static void WithUnlistedBuild(Action action)
    {
        var harmony = new Harmony("tests.unlisted-build");
        // The same prefix goes on all three build checks, so none of them recognises the build.
        foreach (string check in new[] { "IsSupportedAssemblyCSharpMvid", "IsSupportedModernAdapterBuild", "IsExpandedWorldBuild" })
            harmony.Patch(AccessTools.Method(typeof(GameCompatibilityGuard), check), prefix: new HarmonyMethod(typeof(StartupTests), nameof(HandAnotherBuildId)));
        // UnpatchAll with this instance's id removes only these test patches and leaves the
        // plug-in's own in place.
        try { action(); }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    /// <summary>
    /// Lists every method that the plug-in's Harmony id currently patches, each named as
    /// Type.Method.
    /// </summary>
    private static string[] PatchedByPlugin() => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(PluginId))
        .Select(method => method.DeclaringType!.Name + "." + method.Name).ToArray();

    [Fact]
    public void LegacySettingsMigrateAndTheRetiredDebugKeysAreArchived()
    {
        // Legacy CFG text holding one runtime value and two retired debug keys.
        string log = Logged(() => RestartPlugin(legacy: "[Runtime]\nPhasePollingInterval = 0.3\n\n[Debug]\nEnableDebugSpawn = true\nDebugBossId = a.b\n"));

        // The legacy value is carried into the live options and written into the advanced file.
        Assert.Equal(0.3f, BossRuntimeContext.Current.Options.PhasePollingInterval);
        Assert.Contains("PhasePollingInterval = 0.3", File.ReadAllText(AdvancedPath), StringComparison.Ordinal);
        Assert.DoesNotContain("Debug", File.ReadAllText(LegacyPath), StringComparison.Ordinal);
        // The retired debug keys are removed from the legacy file and survive only in its backup.
        Assert.Contains("DebugBossId = a.b", File.ReadAllText(LegacyPath + BossAdvancedConfiguration.BackupSuffix), StringComparison.Ordinal);
        Assert.Contains("debug shortcut has been retired", log, StringComparison.Ordinal);
    }

    [Fact]
    public void AdvancedValuesWinUnreadableOrOutOfRangeValuesFallBackAndBackupsAreNeverOverwritten()
    {
        // Because 0,3 uses a comma as its decimal separator, it is refused as unreadable and the
        // value falls back to 0.35.
        const string advanced = "[Runtime]\nPhasePollingInterval = 0.5\nMinimumTelegraphLeadTimeSeconds = 0,3\n";
        File.WriteAllText(AdvancedPath + BossAdvancedConfiguration.BackupSuffix, "an older backup");

        // The legacy file holds 0.3 for the polling interval and 99 for the cap; the advanced
        // value of 0.5 wins, and 99 is out of range.
        string log = Logged(() => RestartPlugin(legacy: "[Runtime]\nPhasePollingInterval = 0.3\nMaximumActiveCustomBosses = 99\n", advanced: advanced));

        BossMakerOptions options = BossRuntimeContext.Current.Options;
        Assert.Equal(0.5f, options.PhasePollingInterval);
        Assert.Equal(0.35f, options.MinimumTelegraphLeadTimeSeconds);
        // The out-of-range 99 falls back to a cap of 8 and is logged in the same way as the
        // unreadable value.
        Assert.Equal(8, options.MaximumActiveCustomBosses);
        Assert.Contains("Invalid advanced setting 'Runtime.MinimumTelegraphLeadTimeSeconds'", log, StringComparison.Ordinal);
        Assert.Contains("Invalid advanced setting 'Runtime.MaximumActiveCustomBosses'", log, StringComparison.Ordinal);
        // The existing backup is left untouched, and the new backup of the advanced file goes to
        // the next numbered name, .1.
        Assert.Equal("an older backup", File.ReadAllText(AdvancedPath + BossAdvancedConfiguration.BackupSuffix));
        Assert.Equal(advanced, File.ReadAllText(AdvancedPath + BossAdvancedConfiguration.BackupSuffix + ".1"));
    }

    [Fact]
    public void BothSettingsOnOneFileAreRefused()
    {
        var legacy = new BepInEx.Configuration.ConfigFile(LegacyPath, false);
        // This second path names the same file through a '.' segment, so BindAndMigrate must treat
        // the two as one file and refuse them.
        var same = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, ".", PluginId + ".cfg"), false);

        Assert.Throws<ArgumentException>(() => BossAdvancedConfiguration.BindAndMigrate(legacy, same, _ => { }));
    }

    [Fact]
    public void AnUnlistedGameBuildSkipsThePatchesAndClosesTheRegistry()
    {
        string log = string.Empty;
        // Logged runs inside WithUnlistedBuild, so both the restart and the step to a ready
        // registry see the unlisted build.
        WithUnlistedBuild(() => log = Logged(() =>
        {
            RestartPlugin();
            Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        }));

        Assert.Contains("Harmony patches skipped", log, StringComparison.Ordinal);
        // With no patches, the template catalog stays empty, the registry still seals, and every
        // sample boss ends disabled rather than failed.
        Assert.Empty(PatchedByPlugin());
        Assert.True(BossRegistry.IsRegistrationSealed);
        Assert.Empty(BossTemplateCatalog.All);
        Assert.All(World.Content.Handles, handle => Assert.Equal(BossRegistrationState.DisabledByCompatibilityCheck, handle.State));
    }

    [Fact]
    public void AllowUnknownGameBuildEnablesPrefabBuildingOnly()
    {
        BossRegistrationHandle kept = null;
        WithUnlistedBuild(() =>
        {
            // AllowUnknownGameBuild lets templates be discovered and prefabs be built, so the
            // sample bosses register.
            RestartPlugin(advanced: "[General]\nAllowUnknownGameBuild = true\n");
            kept = BossRegistry.Register(new BossDefinition
            {
                Id = "tests.kept_cod",
                DisplayName = "Kept Cod",
                Template = "Cod",
                Persistence = new BossPersistenceDefinition { Mode = BossPersistenceMode.LivingEncounterRestoreV1 },
                Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
            });
            Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        });

        Assert.All(World.Content.Handles, handle => Assert.Equal(BossRegistrationState.Registered, handle.State));
        // Living-encounter persistence needs an exact audited build, so this boss alone is
        // disabled even with unknown builds allowed.
        Assert.Equal(BossRegistrationState.DisabledByCompatibilityCheck, kept.State);
        Assert.Contains("Boss persistence requires an exact audited", kept.Message, StringComparison.Ordinal);
        // Only the item name patch is applied, while save loading, pickup, under-level item moves
        // and item hooking stay unpatched on an unknown build.
        string[] patched = PatchedByPlugin();
        Assert.Contains("Item.GetName", patched);
        Assert.DoesNotContain("SaveManager.LoadAllServers", patched);
        Assert.DoesNotContain("Item.PickUp", patched);
        Assert.DoesNotContain("DazedUtils.TryMoveItemFromUnderLevel", patched);
        Assert.DoesNotContain("CreatureManager.HookItem", patched);
    }

    [Fact]
    public void DiagnosticsDumpTheCatalogAndCollectionsAndReportTerrainRecoveryOncePerBoss()
    {
        // A second template named Shark, as two game prefabs may share a name.
        var templates = new GameObject("MoreTemplates");
        // Because the holder is inactive, the twin prefab placed under it does not become active
        // in the scene.
        templates.SetActive(false);
        var twin = new GameObject("Shark");
        twin.transform.SetParent(templates.transform, false);
        twin.AddComponent<NetworkObject>();
        var fish = twin.AddComponent<AttackingFish>();
        twin.AddComponent<Rigidbody>();
        twin.AddComponent<BoxCollider>();
        twin.AddComponent<RigidbodySync>();
        // The twin gets a creature ID and its colliders before it is added to the game's creature
        // list and to FishNet's spawnable prefabs, where template discovery picks it up.
        fish.ID = 9;
        fish.CollectColliders();
        GameInfo.AllCreatures.Add(fish);
        World.Network.SpawnablePrefabs.AddObject(twin.GetComponent<NetworkObject>());
        BossRegistry.Register(new BossDefinition
        {
            Id = "tests.ground_shark",
            DisplayName = "Ground Shark",
            Template = "Shark",
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
            Encounter = new BossEncounterDefinition
            {
                CatchTriggers = new[]
                {
                    new BossCatchTriggerDefinition
                    {
                        // A catch trigger that replaces a caught Cod and places the boss at the
                        // surface with its body's clearance.
                        Id = "cod", CaughtTemplate = "Cod", ReplaceCatch = true,
                        Placement = new BossPlacementDefinition { Mode = BossPlacementMode.Surface, UseBossBodyClearance = true },
                    },
                },
            },
        });
        Creature boss = null;
        string log = Logged(() =>
        {
            RestartPlugin(advanced: "[Diagnostics]\nEnableDebugLogging = true\nDumpTemplatesOnStartup = true\nDumpNetworkPrefabCollections = true\n");
            StartHost();
            BossSpawnResult spawned = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.ground_shark", Position = new Vector3(3f, -2f, 4f) });
            Assert.True(spawned.Success, spawned.Message);
            boss = spawned.Handle.GameObject.GetComponent<Creature>();
            // Drops health from 100 to 95, which debug logging reports as an authoritative health
            // change.
            boss.ServerChangeHp(5);
            // Sunk under the level twice: the game lifts it back each time, the log tells once.
            for (int sink = 0; sink < 2; sink++)
            {
                // Each pass sinks the boss to y = -40 and steps 60 times; the game lifts it back
                // each time, yet recovery is logged only once for this boss.
                boss.transform.position = new Vector3(3f, -40f, 4f);
                World.Step(60);
            }
        });

        byte[] dump = File.ReadAllBytes(Path.Combine(Paths.ConfigPath, "BossMakerAPI", "template-catalog.json"));
        // A first byte of 0xEF would begin a UTF-8 byte order mark, and the dump is written
        // without one.
        Assert.NotEqual(0xEF, dump[0]);
        string catalog = Encoding.UTF8.GetString(dump);
        Assert.Contains("\"templateName\": \"Shark\"", catalog, StringComparison.Ordinal);
        // The second template named Shark is listed as Shark#2, so prefabs sharing a name stay
        // distinguishable.
        Assert.Contains("\"templateName\": \"Shark#2\"", catalog, StringComparison.Ordinal);
        Assert.Contains("FishNet prefab collections:", log, StringComparison.Ordinal);
        Assert.Contains("authoritative health: previous=100, current=95", log, StringComparison.Ordinal);
        Assert.Single(log.Split('\n'), line => line.Contains("Native terrain-recovery call raised boss 'tests.ground_shark'", StringComparison.Ordinal));
        // Both sinks were undone, and the boss ends above y = -20.
        Assert.True(boss.transform.position.y > -20f);
    }

    [Fact]
    public void AnUnwritableDumpPathIsLoggedAndTheStartGoesOn()
    {
        // A plain file where the dump folder belongs makes the catalog write fail.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "BossMakerAPI"), "a file where the dump folder should be");

        string log = Logged(() =>
        {
            RestartPlugin(advanced: "[Diagnostics]\nDumpTemplatesOnStartup = true\n");
            Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        });

        // The failed optional dump is only logged; start-up carries on and the sample bosses still
        // register.
        Assert.Contains("Could not write the optional template catalog dump", log, StringComparison.Ordinal);
        Assert.All(World.Content.Handles, handle => Assert.Equal(BossRegistrationState.Registered, handle.State));
    }
}
