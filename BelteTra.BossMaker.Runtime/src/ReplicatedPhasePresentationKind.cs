namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Direction of one replicated phase presentation step.
    /// </summary>
    internal enum ReplicatedPhasePresentationKind
    {
        /// <summary>The phase was entered.</summary>
        Enter,
        /// <summary>The phase was exited.</summary>
        Exit,
    }
}
