namespace BelteTra.BossMaker
{
    /// <summary>
    /// Written as a number into every definition digest, so the order must never change.
    /// </summary>
    public enum BossManifestValueKind
    {
        Null,
        Boolean,
        Int32,
        Float32,
        String,
        ObjectReference
    }
}
