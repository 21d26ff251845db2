namespace BelteTra.BossMaker
{
    /// <summary>
    /// Surface is 0 and valid in every context; BossRelative needs an existing boss and
    /// TransformSocket a SocketPath.
    /// </summary>
    public enum BossPlacementMode
    {
        Surface,
        BossRelative,
        TransformSocket,
        LegacySurface,
        SurfaceClamped,
        SurfaceRelative,
        TargetRelative,
        VerticalSearch
    }
}
