namespace BelteTra.BossMaker
{
    /// <summary>
    /// None is 0: the boss lives only at run time and is not saved. LivingEncounterRestoreV1 saves
    /// and restores the living encounter with its minions.
    /// </summary>
    public enum BossPersistenceMode
    {
        None,
        LivingEncounterRestoreV1
    }
}
