namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// States of an InitialSpawnCommitGate. Planning is the default; Committed and Aborted are
    /// terminal.
    /// </summary>
    internal enum InitialSpawnCommitState
    {
        Planning,
        Publishing,
        Committed,
        Aborted,
    }
}
