namespace BelteTra.BossMaker
{
    /// <summary>
    /// Error is 0. Every other severity is filed as a warning.
    /// </summary>
    public enum BossValidationSeverity
    {
        Error,
        Warning
    }
}
