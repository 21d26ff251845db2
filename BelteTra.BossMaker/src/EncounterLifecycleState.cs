namespace BelteTra.BossMaker
{
    /// <summary>
    /// Preparing is 0, the state every encounter starts in. Values go to the wire and the save, so
    /// the order must stay.
    /// </summary>
    public enum EncounterLifecycleState
    {
        Preparing,
        Active,
        Defeated,
        Aborted,
        Rewards,
        Cleanup
    }
}
