namespace BelteTra.BossMaker
{
    /// <summary>
    /// Permanent is 0 and the only one-way lifetime; every other lifetime is a reversible layer.
    /// </summary>
    public enum BossModifierLifetime
    {
        Permanent,
        Timed,
        UntilPhaseExit,
        UntilAbilityEnd,
        EncounterLifetime
    }
}
