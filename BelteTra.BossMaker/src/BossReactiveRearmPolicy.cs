namespace BelteTra.BossMaker
{
    /// <summary>
    /// InitialTruePhaseEnter is 0, the only policy a non-reactive ability may carry.
    /// </summary>
    public enum BossReactiveRearmPolicy
    {
        InitialTruePhaseEnter,
        OnConditionFalse
    }
}
