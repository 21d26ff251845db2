/*
 * Tests bosses whose definition is rebuilt from host session settings. Register takes bounded,
 * typed settings and a factory that turns their values into a definition. TryUpdateLocal works
 * only once the live settings runtime is ready. It applies the first update at once for later
 * spawns and queues one that follows straight after. Batches with unknown ids, wrong kinds or
 * out-of-range values are refused whole, and a factory whose output changes structure with the
 * values fails registration.
 */
using System;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using UnityEngine;
using Xunit;

namespace BossMaker.Tests;

public sealed class SessionSettingsTests : HostTest
{
    private static BossRegistrationHandle RegisterTunedShark() => BossSessionSettings.Register(
        new[]
        {
            BossSessionSetting.Int32("max_health", 5000, 5000, 1000, 20000),
            BossSessionSetting.Float32("damage", 1f, 1f, 0.5f, 3f),
        },
        values =>
        {
            BossDefinition definition = RegistrationTests.Shark("tests.tuned_shark");
            // Both values feed the stat overrides, so a change to either must show up in the
            // rebuilt definition.
            definition.Stats = new BossStatOverrides { MaxHealth = values.GetInt32("max_health"), DamageMultiplier = values.GetFloat32("damage") };
            return definition;
        });

    /// <summary>
    /// Always sends both settings, with damage fixed at 2.5 and only max_health varying.
    /// </summary>
    private static bool Update(int maxHealth, out string message) => BossSessionSettings.TryUpdateLocal("tests.tuned_shark",
        new[] { BossSessionSettingUpdate.Int32("max_health", maxHealth), BossSessionSettingUpdate.Float32("damage", 2.5f) }, out message);

    /// <summary>Starts a host and steps until its own client has passed the manifest gate.</summary>
    private void StartHostAndJoin()
    {
        StartHost();
        // Waits until the first server-side client, the host's own, is verified as a combat peer.
        Assert.True(World.StepUntil(() => BossRuntimeContext.Current.IsCombatPeerVerified(World.Network.ServerManager.Clients.Values.First())));
    }

    [Fact]
    public void HostUpdateOfBothSettingsChangesTheBossForTheNextSpawn()
    {
        BossRegistrationHandle handle = RegisterTunedShark();
        StartHostAndJoin();

        Assert.Equal(BossRegistrationState.Registered, handle.State);
        // The first update after joining is applied at once, so the registry's definition already
        // carries 8000 and 2.5.
        Assert.True(Update(8000, out string message), message);

        Assert.StartsWith("Settings applied", message);
        Assert.Equal(8000, BossRegistry.Get("tests.tuned_shark").Stats.MaxHealth);
        Assert.Equal(2.5f, BossRegistry.Get("tests.tuned_shark").Stats.DamageMultiplier);
        BossSpawnResult spawn = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.tuned_shark", Position = new Vector3(0f, -2f, 5f) });
        Assert.True(spawn.Success, spawn.Message);
        // The next spawn reads the rebuilt definition, so the creature's MaxHp is 8000 rather than
        // the default 5000.
        Assert.Equal(8000, spawn.Handle.GameObject.GetComponent<global::Creature>().MaxHp);
    }

    [Fact]
    public void AnUpdateIsRefusedBeforeTheRuntimeIsReadyAndQueuedRightAfterAnother()
    {
        RegisterTunedShark();

        // Before the host starts, the update is refused with a retry message and nothing is
        // stored.
        Assert.False(Update(8000, out string early));
        Assert.Equal("The live settings runtime is not ready; retry after game initialization.", early);
        StartHostAndJoin();
        Assert.True(Update(8000, out string applied), applied);
        // Sent right after an applied update, this one is queued; the stored value stays 8000
        // until stepping lets it through.
        Assert.True(Update(9000, out string queued), queued);
        Assert.StartsWith("Settings queued", queued);
        Assert.Equal(8000, BossRegistry.Get("tests.tuned_shark").Stats.MaxHealth);
        Assert.True(World.StepUntil(() => BossRegistry.Get("tests.tuned_shark").Stats.MaxHealth == 9000));
    }

    [Fact]
    public void AnUnknownOrOutOfRangeUpdateIsRejectedAndNothingIsStored()
    {
        RegisterTunedShark();
        StartHostAndJoin();

        // One bad entry refuses the whole batch, so the valid max_health of 8000 is not applied
        // alongside the unknown speed.
        Assert.False(BossSessionSettings.TryUpdateLocal("tests.tuned_shark",
            new[] { BossSessionSettingUpdate.Int32("max_health", 8000), BossSessionSettingUpdate.Int32("speed", 3) }, out string unknown));
        Assert.False(Update(50000, out _));

        Assert.Contains("unknown/duplicate ID, wrong kind or invalid bounded value", unknown);
        Assert.Equal(5000, BossRegistry.Get("tests.tuned_shark").Stats.MaxHealth);
    }

    [Fact]
    public void AnUppercaseSettingIdAndAFactoryThatChangesStructureAreRefused()
    {
        // Setting ids must be lowercase, and the check throws when the setting is built, before
        // Register is ever called.
        Assert.Throws<ArgumentException>(() => BossSessionSetting.Int32("MaxHealth", 5000, 5000, 1000, 20000));

        BossRegistrationHandle handle = BossSessionSettings.Register(
            new[] { BossSessionSetting.Int32("phases", 2, 1, 1, 2) },
            values =>
            {
                BossDefinition definition = RegistrationTests.Shark("tests.shifting_shark");
                // The phase count depends on the setting's value, so the factory's output can
                // change structure; registration fails at once and nothing is stored.
                if (values.GetInt32("phases") == 1) definition.Phases = new[] { definition.Phases[0] };
                return definition;
            });

        Assert.Equal(BossRegistrationState.Failed, handle.State);
        Assert.Contains("Session settings cannot change definition structure.", handle.Message);
        Assert.False(BossRegistry.TryGet("tests.shifting_shark", out _));
    }
}
