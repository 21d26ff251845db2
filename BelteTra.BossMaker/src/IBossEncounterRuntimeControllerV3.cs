using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    /// <summary>A controller that also tracks the minions its encounter owns.</summary>
    public interface IBossEncounterRuntimeControllerV3 : IBossEncounterRuntimeController
    {
        IReadOnlyList<BossOwnedMinionSnapshot> OwnedMinions { get; }
    }
}
