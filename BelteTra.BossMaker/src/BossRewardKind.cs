namespace BelteTra.BossMaker
{
    /// <summary>
    /// One kind per sealed reward type; the value is written into the manifest.
    /// </summary>
    public enum BossRewardKind
    {
        VanillaItem,
        Money,
        Multiple,
        Weighted,
        CustomItem
    }
}
