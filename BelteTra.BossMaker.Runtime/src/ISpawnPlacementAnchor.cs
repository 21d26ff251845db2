namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// A transform that spawn placement measures from: local offsets, directions and named sockets.
/// </summary>
internal interface ISpawnPlacementAnchor
{
    /// <summary>
    /// Passed to the world's clearance check as the root whose own colliders are ignored.
    /// </summary>
    object ClearanceIdentity { get; }

    UnityEngine.Vector3 TransformPoint(UnityEngine.Vector3 localPoint);

    UnityEngine.Vector3 TransformDirection(UnityEngine.Vector3 localDirection);

    /// <summary>
    /// Resolves a root-relative socket path to a world pose. False when the socket is missing.
    /// </summary>
    bool TryGetSocket(string path, out UnityEngine.Vector3 position, out UnityEngine.Quaternion rotation);
}
