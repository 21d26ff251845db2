/*
 * Checks what plug-in start leaves behind: once stepping the world makes the registry ready,
 * registration is sealed, every sample content handle is registered, and a later registration
 * fails at once.
 */
using System;
using BelteTra.BossMaker;
using Xunit;

namespace BossMaker.Tests;

public sealed class PluginStartTests : HostTest
{
    [Fact]
    public void StartOpensTheRegistryWithBothSampleBossesAndSealsIt()
    {
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        Assert.True(BossRegistry.IsRegistrationSealed);
        Assert.All(World.Content.Handles, handle => Assert.Equal(BossRegistrationState.Registered, handle.State));
        // Registered after sealing, so it is refused on the spot rather than left Pending for the
        // runtime to process.
        BossRegistrationHandle late = BossRegistry.Register(new BossDefinition
        {
            Id = "tests.late_shark",
            DisplayName = "Late Shark",
            Template = "Shark",
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        });
        Assert.Equal(BossRegistrationState.Failed, late.State);
        Assert.Contains("sealed", late.Message, StringComparison.Ordinal);
    }
}
