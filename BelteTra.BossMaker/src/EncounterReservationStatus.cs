namespace BelteTra.BossMaker
{
    /// <summary>
    /// Created and Idempotent succeed; Conflict and Invalid do not.
    /// </summary>
    public enum EncounterReservationStatus
    {
        Created,
        Idempotent,
        Conflict,
        Invalid
    }
}
