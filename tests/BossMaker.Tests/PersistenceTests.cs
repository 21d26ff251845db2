/*
 * Tests that bosses opting into living-encounter persistence, and the trophies left by dead
 * bosses, are written to the world save and rebuilt after a restart. Each test first spawns and
 * damages bosses in the first world. Restart then disposes that world so its save is written,
 * copies the save (possibly edited) into a fresh world, re-registers the bosses and starts a new
 * host there. Restored encounters are collected from the BossRestored event, and trophies are
 * found as server items that carry a BossPersistentItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using BossMakerHost;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

/// <summary>Living encounters and boss trophies kept in the world save across a restart.</summary>
public sealed class PersistenceTests : HostTest
{
    /// <summary>
    /// Encounter ids reported by BossRestored in the restarted world, filled by the handler that
    /// Restart attaches.
    /// </summary>
    private readonly List<string> _restored = new List<string>();

    /// <summary>
    /// A 500-health shark whose second phase starts at half health and brings a timed enrage
    /// modifier, two Cod minions and an ability, so a restore has phase state worth checking.
    /// </summary>
    private static BossDefinition KeptShark() => new BossDefinition
    {
        Id = "tests.kept_shark",
        DisplayName = "Kept Shark",
        Template = "Shark",
        Stats = new BossStatOverrides { MaxHealth = 500 },
        Persistence = new BossPersistenceDefinition { Mode = BossPersistenceMode.LivingEncounterRestoreV1 },
        Phases = new[]
        {
            new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
            new BossPhaseDefinition
            {
                Id = "angry",
                TriggerHealthFraction = 0.5f,
                Actions = new BossActionDefinition[]
                {
                    new StatMultiplierAction { Id = "enrage", ModifierId = "enrage", DamageMultiplier = 1.5f, Lifetime = BossModifierLifetime.Timed, DurationSeconds = 60f },
                    new SpawnMinionsAction { Id = "escort", TemplateName = "Cod", Count = 2, MaxAliveFromThisAction = 2 },
                },
                Abilities = new[] { new BossAbilityDefinition { Id = "slam", Trigger = BossAbilityTrigger.Interval, InitialDelaySeconds = 30f, CooldownSeconds = 40f } },
            },
        },
    };

    /// <summary>
    /// Each call builds a fresh visual with a Crown child. The angry phase hides that child and
    /// scales the visual by 1.5, while the root keeps the stat scale of 2. The content version can
    /// be changed to test trophies saved under another version.
    /// </summary>
    private static BossDefinition CrownedShark(string contentVersion = "1.0.0")
    {
        var visual = new GameObject("CrownedVisual");
        new GameObject("Crown").transform.SetParent(visual.transform, false);
        return new BossDefinition
        {
            Id = "tests.crowned_shark",
            DisplayName = "Crowned Shark",
            ContentVersion = contentVersion,
            Template = "Shark",
            Stats = new BossStatOverrides { MaxHealth = 400, ScaleMultiplier = 2f },
            Visual = new BossVisualDefinition { Prefab = visual },
            Persistence = new BossPersistenceDefinition { Mode = BossPersistenceMode.LivingEncounterRestoreV1 },
            Phases = new[]
            {
                new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
                new BossPhaseDefinition
                {
                    Id = "angry",
                    TriggerHealthFraction = 0.5f,
                    Actions = new BossActionDefinition[]
                    {
                        new ToggleVisualNodeAction { Id = "uncrown", RelativeTransformPath = "AuthorVisual/Crown", Enabled = false },
                        new SetVisualScaleAction { Id = "swell", ScaleMultiplier = 1.5f },
                    },
                },
            },
        };
    }

    private static Creature Spawn(string bossId, Vector3 position)
    {
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = bossId, Position = position });
        Assert.True(result.Success, result.Message);
        return result.Handle.GameObject.GetComponent<Creature>();
    }

    private string SavePath(HostWorld world) => Path.Combine(world.Root, "Saves", "world.json");

    /// <summary>
    /// Stops the session (its last save is written), then starts a new game on that save, as edited
    /// by <paramref name="edit"/>, with the bosses of <paramref name="definition"/> registered again.
    /// </summary>
    private HostWorld Restart(Func<string, string> edit, Func<BossDefinition> definition)
    {
        // The save is read from the old world's path only after Dispose, since disposing writes
        // the final save.
        World.Dispose();
        string json = edit(File.ReadAllText(SavePath(World)));
        // Clears earlier registrations so the definition can be registered again and the registry
        // can become ready anew.
        BossRegistry.ResetForTests();
        var again = new HostWorld(World.Root + "-again");
        // The edited save is placed at the new world's save path before its host starts, so the
        // new game loads it.
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(again))!);
        File.WriteAllText(SavePath(again), json);
        // Subscribed before the host starts so that restorations during start-up are captured.
        BossEvents.BossRestored += (_, e) => _restored.Add(e.Instance.EncounterId);
        BossRegistry.Register(definition());
        Assert.True(again.StepUntil(() => BossRegistry.IsReady));
        again.StartHost(NextPort());
        again.Step(10);
        return again;
    }

    private static BossInstanceHandle Instance(string encounterId)
    {
        Assert.True(BossInstances.TryGet(encounterId, out BossInstanceHandle handle), encounterId);
        return handle;
    }

    private static Item[] Trophies() => Item.ServerItems.Where(item => item != null && item.GetComponent<BossPersistentItem>() != null).ToArray();

    [Fact]
    public void LivingEncountersComeBackAfterARestartWithTheirState()
    {
        BossRegistry.Register(KeptShark());
        StartHost();
        Creature angry = Spawn("tests.kept_shark", new Vector3(3f, -2f, 4f));
        Spawn("tests.kept_shark", new Vector3(-3f, -2f, 8f));
        Spawn(SampleBossMod.BossIds[0], new Vector3(0f, -2f, 12f));
        World.Step(5);
        // 300 damage leaves 200 of 500 health, which is 40% and below the 0.5 trigger, so this
        // shark enters the angry phase before the save.
        angry.ServerChangeHp(300);
        World.Step(5);
        Vector3 pose = angry.transform.position;

        using HostWorld again = Restart(json => json, KeptShark);

        // Only the opted-in encounters come back; the sample reef shark lives at run time only.
        Assert.Equal(new[] { "tests.kept_shark:1", "tests.kept_shark:2" }, _restored.OrderBy(id => id));
        Assert.Equal(2, BossInstances.All.Count);
        BossInstanceHandle first = Instance("tests.kept_shark:1");
        // The health of 200, the angry phase and the enrage modifier all come back from the save;
        // the second shark was never hurt and keeps 500 and calm.
        Assert.Equal(200, first.GameObject.GetComponent<Creature>().Hp);
        Assert.Equal("angry", first.EncounterState.ActivePhaseId);
        Assert.Equal("enrage", Assert.Single(first.ActiveModifiers).ModifierId);
        // The phase's minions come back with their owner; its actions are not run again.
        Assert.Equal(2, first.OwnedMinions.Count);
        Assert.True(Vector3.Distance(pose, first.GameObject.transform.position) < 2f);
        BossInstanceHandle second = Instance("tests.kept_shark:2");
        Assert.Equal(500, second.GameObject.GetComponent<Creature>().Hp);
        Assert.Equal("calm", second.EncounterState.ActivePhaseId);
    }

    [Fact]
    public void ASaveHoldingADuplicateSpecimenIsRefusedWholeAndLeftUntouched()
    {
        BossRegistry.Register(KeptShark());
        StartHost();
        Spawn("tests.kept_shark", new Vector3(3f, -2f, 4f));
        Spawn("tests.kept_shark", new Vector3(-3f, -2f, 8f));
        World.Step(5);

        using HostWorld again = Restart(json =>
        {
            string[] specimens = Regex.Matches(json, "\"specimenId\":\"([0-9a-f]+)\"").Select(match => match.Groups[1].Value).ToArray();
            // Replaces the second specimen id with the first, so two saved encounters claim the
            // same identity.
            return json.Replace(specimens[1], specimens[0]);
        }, KeptShark);
        string loaded = File.ReadAllText(SavePath(again));

        // The duplicate causes the whole save to be refused, so not even the first encounter comes
        // back.
        Assert.Empty(_restored);
        Assert.Empty(BossInstances.All);
        // Saving is refused as well, and the loaded file stays exactly as it was, so the rejected
        // save is never overwritten.
        var refused = Assert.Throws<InvalidOperationException>(() => SaveManager.SaveServer(false));
        Assert.Contains("duplicate identity", refused.Message, StringComparison.Ordinal);
        Assert.Equal(loaded, File.ReadAllText(SavePath(again)));
    }

    [Fact]
    public void TwoTrophiesOfOneBossKeepTheirOwnLookAfterARestart()
    {
        BossRegistry.Register(CrownedShark());
        StartHost();
        Creature swollen = Spawn("tests.crowned_shark", new Vector3(3f, -2f, 4f));
        Creature plain = Spawn("tests.crowned_shark", new Vector3(-3f, -2f, 8f));
        World.Step(5);
        // 250 damage leaves 150 of 400, below half, so this shark loses its crown and swells. Both
        // sharks are then killed with 1000 damage and become trophies.
        swollen.ServerChangeHp(250);
        World.Step(5);
        swollen.ServerChangeHp(1000);
        plain.ServerChangeHp(1000);
        World.Step(5);

        using HostWorld again = Restart(json => json, () => CrownedShark());

        // Sorted by VisualAnchor scale, so the swollen trophy (1.5) comes first and the plain one
        // (1) second.
        Item[] trophies = Trophies().OrderByDescending(item => item.transform.Find("VisualAnchor").localScale.x).ToArray();
        Assert.Equal(2, trophies.Length);
        Assert.All(trophies, trophy =>
        {
            Assert.True(trophy.GetComponent<Creature>().IsDead);
            Assert.Equal("Crowned Shark", trophy.GetName());
            // Both trophies keep the definition's ScaleMultiplier of 2 on the root, which is
            // separate from the phase's visual scale.
            Assert.Equal(new Vector3(2f, 2f, 2f), trophy.transform.localScale);
        });
        Assert.Equal(1.5f, trophies[0].transform.Find("VisualAnchor").localScale.x);
        Assert.False(trophies[0].transform.Find("VisualAnchor/AuthorVisual/Crown").gameObject.activeSelf);
        Assert.Equal(1f, trophies[1].transform.Find("VisualAnchor").localScale.x);
        Assert.True(trophies[1].transform.Find("VisualAnchor/AuthorVisual/Crown").gameObject.activeSelf);
        // Picked up, the trophy keeps its boss scale instead of the native unit scale.
        trophies[0].PickUp(PlayerManager.AlivePlayers.First(), false, false);
        Assert.Equal(new Vector3(2f, 2f, 2f), trophies[0].transform.localScale);
    }

    [Fact]
    public void ATrophyOfAnotherContentVersionIsKeptWithoutMigration()
    {
        BossRegistry.Register(CrownedShark());
        StartHost();
        Spawn("tests.crowned_shark", new Vector3(3f, -2f, 4f)).ServerChangeHp(1000);
        World.Step(5);

        using HostWorld again = Restart(json => json, () => CrownedShark("2.0.0"));

        // The trophy was saved under version 1.0.0, but the definition is now 2.0.0. It is
        // therefore marked Rejected, its presentation is not applied, and its marker keeps the
        // saved version.
        BossPersistentItem trophy = Assert.Single(Trophies()).GetComponent<BossPersistentItem>();
        Assert.True(trophy.Rejected);
        Assert.False(trophy.PresentationApplied);
        Assert.Equal("1.0.0", trophy.Marker.ContentVersion);
        // The next save writes the trophy's saved identity back unchanged.
        SaveManager.SaveServer(false);
        string saved = File.ReadAllText(SavePath(again));
        Assert.Contains("\"specimenId\":\"" + trophy.Marker.SpecimenId + "\"", saved, StringComparison.Ordinal);
        Assert.Contains("\"contentVersion\":\"1.0.0\"", saved, StringComparison.Ordinal);
    }
}
