namespace BelteTra.BossMaker
{
    /// <summary>
    /// Int32 is 0 and Float32 is 1. The runtime writes the kind as one byte.
    /// </summary>
    public enum BossSessionSettingKind
    {
        Int32,
        Float32
    }
}
