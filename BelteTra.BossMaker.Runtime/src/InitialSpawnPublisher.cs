namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Performs the one permitted initial publication of a planned boss body. False reports a
    /// refused publication, with the reason in error.
    /// </summary>
    internal delegate bool InitialSpawnPublisher(out string error);
}
