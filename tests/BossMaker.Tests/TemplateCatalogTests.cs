/*
 * Checks that the template catalog is filled from the game's creature list by the time
 * BossRegistry.IsReady holds. It also covers lookups by name, the JSON dump and how repeated
 * prefab names are numbered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteTra.BossMaker;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class TemplateCatalogTests : HostTest
{
    [Fact]
    public void StartFillsTheCatalogFromTheGamesCreatureTemplates()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.Equal(new[] { "Cod", "Mackerel", "Shark" }, BossTemplateCatalog.All.Select(t => t.TemplateName));
        BossTemplateDescriptor shark = BossTemplateCatalog.Get("Shark");
        Assert.Equal("AttackingFish", shark.AiType);
        Assert.Equal(World.Shark.MaxHp, shark.OriginalHealth);
        Assert.Contains("RigidbodySync", shark.FishNetComponents);
        Assert.False(shark.IsBoss);
        Assert.True(shark.SupportsCatchTriggers);
        Assert.Equal("water", shark.RecommendedEnvironment);
        Assert.True(BossTemplateCatalog.TryGet("Cod", out BossTemplateDescriptor cod));
        Assert.Equal("Fish", cod.AiType);
        // TryGet reports a missing name as false, while Get throws KeyNotFoundException for the
        // same name.
        Assert.False(BossTemplateCatalog.TryGet("nope", out _));
        Assert.Throws<KeyNotFoundException>(() => BossTemplateCatalog.Get("nope"));
        string dump = Path.Combine(World.Root, "templates.json");
        BossTemplateCatalog.DumpToJson(dump);
        // The dump writes camel-case keys, and this match is literal, spacing included.
        Assert.Contains("\"templateName\": \"Mackerel\"", File.ReadAllText(dump));
    }

    [Fact]
    public void ARepeatedPrefabNameGetsANumberedTemplateName()
    {
        // The inactive root lets a second Cod prefab join AllCreatures without it becoming active
        // in the scene.
        var root = new GameObject("MoreTemplates");
        root.SetActive(false);
        var second = new GameObject("Cod");
        second.transform.SetParent(root.transform, false);
        global::Fish cod = second.AddComponent<global::Fish>();
        cod.ID = 9;
        global::GameInfo.AllCreatures.Add(cod);

        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        // The repeated name becomes Cod#2, listed right after Cod, and its PrefabName stays Cod.
        Assert.Equal(new[] { "Cod", "Cod#2", "Mackerel", "Shark" }, BossTemplateCatalog.All.Select(t => t.TemplateName));
        Assert.Equal("Cod", BossTemplateCatalog.Get("Cod#2").PrefabName);
    }
}
