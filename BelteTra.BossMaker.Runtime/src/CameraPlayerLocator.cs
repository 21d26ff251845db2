/*
 * Finds a debug spawn point in front of the current camera: the camera's forward is flattened onto
 * the ground plane, pushed out by distance, snapped to level geometry, and the spawn faces back
 * toward the camera.
 */
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class CameraPlayerLocator : IPlayerLocator
    {
        public bool TryGetDebugSpawn(float distance, out Vector3 position, out Quaternion rotation, out string error)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            error = string.Empty;

            Camera camera = GameInfo.CurCamera;
            if (camera == null)
            {
                error = "GameInfo.CurCamera is unavailable.";
                return false;
            }

            // When the camera looks almost straight up or down, the flattened vector is near zero,
            // so world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            Vector3 candidate = camera.transform.position + forward * distance;
            RaycastHit hit;
            // The ray starts 20 units above the candidate and reaches 60 units down, so it finds
            // ground from 20 above to 40 below the candidate. For example, a candidate at y 5 that
            // hits ground at y 2 ends at y 3; with no hit, the raw candidate is kept.
            if (Physics.Raycast(candidate + Vector3.up * 20.0f, Vector3.down, out hit, 60.0f, GameInfo.LevelLayer))
            {
                candidate = hit.point + Vector3.up * 1.0f;
            }

            position = candidate;
            rotation = Quaternion.LookRotation(-forward, Vector3.up);
            return true;
        }
    }
}
