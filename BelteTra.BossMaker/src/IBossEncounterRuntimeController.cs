namespace BelteTra.BossMaker
{
    /// <summary>A controller that also exposes its authoritative encounter state.</summary>
    public interface IBossEncounterRuntimeController : IBossRuntimeController
    {
        EncounterStateSnapshot EncounterState { get; }
    }
}
