namespace BelteTra.BossMaker
{
    /// <summary>
    /// Persist is 0 and leaves the minion in the world when its owner or phase ends.
    /// </summary>
    public enum MinionCleanupPolicy
    {
        Persist,
        DespawnOnPhaseExit,
        DestroyWhenBossDespawns,
        DefeatOnlyControlledMinions
    }
}
