/*
 * Checks how boss events reach outside subscribers. A subscriber that throws must be logged to
 * standard error and must not stop the next subscriber. Registration must raise one event per
 * registered boss, one per failed boss and a single readiness signal, and encounter changes seen
 * on a host must be authoritative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteTra.BossMaker;
using BossMakerHost;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class EventTests : HostTest
{
    [Fact]
    public void AThrowingSubscriberIsLoggedThroughThePluginAndTheNextSubscriberStillRuns()
    {
        StartHost();
        BossInstanceHandle shark = QueryTests.Spawn("example.reef_shark", "e1", 0f);
        var damage = new List<(int, int, int)>();
        // The throwing handler is added first, so the second handler must still run after it
        // fails.
        BossEvents.BossDamaged += (_, _) => throw new InvalidOperationException("listener failure");
        BossEvents.BossDamaged += (_, e) => damage.Add((e.PreviousHealth, e.CurrentHealth, e.MaximumHealth));
        TextWriter stderr = Console.Error;
        var log = new StringWriter();
        // Standard error is captured into log and restored in finally, so later output goes back
        // to the console.
        Console.SetError(log);
        try
        {
            shark.GameObject.GetComponent<Creature>().ServerChangeHp(100);
            World.Step(20);
        }
        finally
        {
            Console.SetError(stderr);
        }

        // The 100-point hit takes the reef shark from 600 to 500 of 600, and the second subscriber
        // must see it exactly once.
        Assert.Equal(new[] { (600, 500, 600) }, damage);
        Assert.Contains("External BossMakerAPI subscriber", log.ToString());
        Assert.Contains("listener failure", log.ToString());
    }

    [Fact]
    public void RegistrationEventsReportEachBossThenReadinessAndHostEventsAreAuthoritative()
    {
        var registered = new List<string>();
        var failed = new List<string>();
        int ready = 0;
        var changed = new List<BossRegistrationState>();
        BossEvents.BossRegistered += (_, e) => registered.Add(e.Handle.Definition.Id);
        BossEvents.BossRegistrationFailed += (_, e) => failed.Add(e.Handle.Definition.Id);
        BossRegistry.RegistryReady += (_, _) => ready++;
        // Watches state changes on one of the content mod's registration handles; its last state
        // must be Registered.
        World.Content.Handles[1].Changed += (_, e) => changed.Add(e.Handle.State);
        // A boss built on the Whale template, which the test expects to fail registration.
        BossRegistry.Register(new BossDefinition
        {
            Id = "tests.ghost",
            DisplayName = "Ghost",
            Template = "Whale",
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        });
        StartHost();
        var states = new List<bool>();
        BossEvents.EncounterStateChanged += (_, e) => states.Add(e.IsAuthoritative);
        QueryTests.Spawn("example.old_cod", "e1", 0f);

        // Both sides are sorted ordinally, so only the set of registered sample bosses is
        // compared, not the order in which they registered.
        Assert.Equal(SampleBossMod.BossIds.OrderBy(id => id, StringComparer.Ordinal), registered.OrderBy(id => id, StringComparer.Ordinal));
        Assert.Equal(new[] { "tests.ghost" }, failed);
        Assert.Equal(1, ready);
        Assert.Equal(BossRegistrationState.Registered, changed.Last());
        Assert.NotEmpty(states);
        Assert.All(states, Assert.True);
    }
}
