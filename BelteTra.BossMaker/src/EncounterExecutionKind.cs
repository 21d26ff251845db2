namespace BelteTra.BossMaker
{
    /// <summary>
    /// Checkpoints sort claims by this value, so the order must stay.
    /// </summary>
    public enum EncounterExecutionKind
    {
        Start,
        PhaseAction,
        AbilityGameplay,
        Reward,
        Cleanup
    }
}
