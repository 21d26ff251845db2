using BelteTra.BossMaker;
using System.Collections.Generic;
using BepInEx;

namespace BossMakerHost;

/// <summary>
/// A content mod as other mods write one: it registers its bosses from its own Awake, before the
/// boss registry is ready.
/// </summary>
[BepInPlugin("example.samplebosses", "Sample Bosses", "1.0.0")]
[BepInDependency("com.brarotra.beltetra.bossmakerapi")]
public sealed class SampleBossMod : BaseUnityPlugin
{
    public static readonly string[] BossIds = { "example.reef_shark", "example.old_cod" };

    /// <summary>The handles the registry gave back, in registration order.</summary>
    public List<BossRegistrationHandle> Handles { get; } = new List<BossRegistrationHandle>();

    private void Awake()
    {
        Handles.Add(BossRegistry.Register(new BossDefinition
        {
            Id = BossIds[0],
            DisplayName = "Reef Shark",
            Template = "Shark",
            Stats = new BossStatOverrides { MaxHealth = 600 },
            Phases = new[]
            {
                new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
                new BossPhaseDefinition { Id = "angry", TriggerHealthFraction = 0.5f },
            },
        }));
        Handles.Add(BossRegistry.Register(new BossDefinition
        {
            Id = BossIds[1],
            DisplayName = "Old Cod",
            Template = "Cod",
            Stats = new BossStatOverrides { MaxHealth = 300 },
            Phases = new[] { new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f } },
        }));
        Logger.LogInfo("Registered " + BossIds.Length + " sample bosses.");
    }
}
