namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// World queries that spawn placement needs: the water surface, the seafloor below a point, and
/// whether a sphere is free of level geometry.
/// </summary>
internal interface ISpawnPlacementWorld
{
    bool TryGetWaterHeight(UnityEngine.Vector3 probe, out float waterHeight);

    bool TryGetSeafloor(UnityEngine.Vector3 probe, float waterHeight, float verticalDistance, out SpawnPlacementSurface surface);

    /// <summary>
    /// Colliders under ignoredRoot are skipped, and supportingSurface may only touch the sphere.
    /// </summary>
    bool HasClearance(UnityEngine.Vector3 point, float radius, object ignoredRoot, object supportingSurface);
}
