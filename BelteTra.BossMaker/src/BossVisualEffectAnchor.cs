namespace BelteTra.BossMaker
{
    /// <summary>
    /// Center (the boss root) is 0; the other anchors are geometry-relative and only valid in
    /// ability actions.
    /// </summary>
    public enum BossVisualEffectAnchor
    {
        Center,
        DeclaredOrigin,
        PrimaryTarget,
        GeometryCenter
    }
}
