namespace BelteTra.BossMaker
{
    /// <summary>
    /// Telegraphing is 0, the state a new ability sequence starts in. Resolved and Cancelled are
    /// terminal.
    /// </summary>
    public enum EncounterAbilityState
    {
        Telegraphing,
        Recovering,
        Resolved,
        Cancelled
    }
}
