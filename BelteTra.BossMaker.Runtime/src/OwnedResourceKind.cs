namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Category of a resource an encounter owns. Minions and hazards are budgeted separately.
    /// </summary>
    internal enum OwnedResourceKind
    {
        Minion,
        Hazard,
    }
}
