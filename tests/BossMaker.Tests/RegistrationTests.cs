/*
 * Covers how boss definitions move from Register to a final state. Register validates at once and
 * returns a Pending or Failed handle. On a later step the runtime builds one prefab collection per
 * pending definition, marks each handle Registered or Failed, and raises RegistryReady once. Shark
 * gives a two-phase definition with 500 max health on any named template, which the tests vary to
 * hit a duplicate id, validation errors and an undiscovered template.
 */
using System.Collections.Generic;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using Xunit;

namespace BossMaker.Tests;

public sealed class RegistrationTests : HostTest
{
    internal static BossDefinition Shark(string id, string template = "Shark") => new BossDefinition
    {
        Id = id,
        DisplayName = id,
        Template = template,
        Stats = new BossStatOverrides { MaxHealth = 500 },
        Phases = new[]
        {
            new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
            new BossPhaseDefinition { Id = "angry", TriggerHealthFraction = 0.5f },
        },
    };

    [Fact]
    public void TwoBossesGetTheirOwnPrefabCollectionsAndTheDuplicateIsRefused()
    {
        var events = new List<string>();
        int ready = 0;
        // Records every state change as id:state, so the expected list below also fixes the order
        // in which events fire.
        BossRegistry.RegistrationChanged += (_, e) => events.Add(e.Handle.Definition.Id + ":" + e.Handle.State);
        BossRegistry.RegistryReady += (_, _) => ready++;
        BossDefinition first = Shark("a.b.one");
        BossRegistrationHandle one = BossRegistry.Register(first);
        BossRegistrationHandle two = BossRegistry.Register(Shark("a.b.two", "Cod"));
        BossRegistrationHandle again = BossRegistry.Register(Shark("a.b.one"));

        // Before stepping, a valid registration is only Pending, while the duplicate is refused
        // synchronously.
        Assert.Equal(BossRegistrationState.Pending, one.State);
        Assert.Equal(BossRegistrationState.Failed, again.State);
        Assert.Equal("Boss ID 'a.b.one' is already registered.", again.Message);
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.Equal(1, ready);
        Assert.Equal(BossRegistrationState.Registered, one.State);
        Assert.Equal(BossRegistrationState.Registered, two.State);
        Assert.True(first.Live);
        // Immediate Pending and Failed events come first, in call order, and the Registered events
        // follow as the runtime processes the definitions.
        Assert.Equal(new[] { "a.b.one:Pending", "a.b.two:Pending", "a.b.one:Failed", "a.b.one:Registered", "a.b.two:Registered" },
            events.Where(e => e.StartsWith("a.b.")));
        // All is sorted by id, with the sample bosses mixed in.
        Assert.Equal(new[] { "a.b.one", "a.b.two", "example.old_cod", "example.reef_shark" }, BossRegistry.All.Select(d => d.Id));
        // Finds each boss's runtime prefab collection by the BossMetadata on its first object;
        // Single also asserts that each boss owns exactly one collection.
        var collections = new[] { one, two }.Select(handle => BossRegistry.Get(handle.Definition.Id))
            .Select(definition => World.Network.RuntimeSpawnablePrefabs.Values
                .Single(collection => collection.GetObject(true, 0).GetComponent<BossMetadata>().BossId == definition.Id))
            .ToArray();
        Assert.NotEqual(collections[0].CollectionId, collections[1].CollectionId);
        // The 500 MaxHealth override lands on the Shark template's AttackingFish, while the
        // Cod-based boss keeps a plain Fish creature.
        Assert.Equal(500, collections[0].GetObject(true, 0).GetComponent<global::AttackingFish>().MaxHp);
        Assert.IsType<global::Fish>(collections[1].GetObject(true, 0).GetComponent<global::Creature>());
    }

    [Fact]
    public void AnInvalidDefinitionIsRefusedWithTheValidatorsMessagesAndKeptNowhere()
    {
        BossDefinition definition = Shark("MyBoss");
        // Both phases now trigger at 1, a duplicate threshold, on top of the uppercase id, so the
        // message must hold both validator errors.
        definition.Phases[1].TriggerHealthFraction = 1f;
        var failed = new List<BossRegistrationHandle>();
        BossEvents.BossRegistrationFailed += (_, e) => failed.Add(e.Handle);

        BossRegistrationHandle handle = BossRegistry.Register(definition);

        Assert.Equal(BossRegistrationState.Failed, handle.State);
        Assert.StartsWith("Id must be a lowercase namespaced identifier", handle.Message);
        Assert.Contains("Duplicate phase threshold", handle.Message);
        Assert.False(definition.Live);
        Assert.Equal(handle.Message, definition.FailureMessage);
        Assert.Same(handle, Assert.Single(failed));
        Assert.False(BossRegistry.TryGet("MyBoss", out _));
    }

    [Fact]
    public void ABossOnAnUndiscoveredTemplateFailsWhenTheRuntimeProcessesIt()
    {
        BossRegistrationHandle handle = BossRegistry.Register(Shark("a.b.ghost", "Kraken"));

        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.Equal(BossRegistrationState.Failed, handle.State);
        // Templates are looked up only when the runtime processes the definition, so this fails
        // after stepping, and Get still returns a definition that is not Live.
        Assert.Equal("Template 'Kraken' was not discovered.", handle.Message);
        Assert.False(BossRegistry.Get("a.b.ghost").Live);
    }
}
