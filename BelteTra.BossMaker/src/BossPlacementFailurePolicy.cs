namespace BelteTra.BossMaker
{
    /// <summary>
    /// SkipAction is 0: a placement that cannot be verified skips its action.
    /// </summary>
    public enum BossPlacementFailurePolicy
    {
        SkipAction,
        LegacySurfaceFallback
    }
}
