using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    /// <summary>A controller that also exposes its active stat modifiers and hook state.</summary>
    public interface IBossEncounterRuntimeControllerV4 : IBossEncounterRuntimeControllerV3
    {
        IReadOnlyList<BossActiveModifierSnapshot> ActiveModifiers { get; }

        BossHookStateSnapshot HookState { get; }
    }
}
