namespace BelteTra.BossMaker
{
    /// <summary>
    /// Pending is 0: a registration not yet processed, which the manifest comparer reports as not
    /// terminal.
    /// </summary>
    public enum BossRegistrationState
    {
        Pending,
        Registered,
        Failed,
        DisabledByCompatibilityCheck
    }
}
