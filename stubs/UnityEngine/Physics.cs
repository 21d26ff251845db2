// Stand-in for UnityEngine.Physics (Unity engine; not the engine's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Queries against the colliders of the loaded scene: enabled colliders on objects active in the
    /// hierarchy whose layer is in the mask; triggers are skipped when asked to ignore them.
    /// </summary>
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>Nearest hit along the ray within <paramref name="maxDistance"/>.</summary>
        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            out RaycastHit hitInfo,
            float maxDistance,
            int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude == 0f)
            {
                return false;
            }

            bool found = false;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.TryGetShape(out PhysicsShape shape) &&
                    shape.Raycast(origin, unit, maxDistance, out float distance, out Vector3 normal) &&
                    (!found || distance < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit
                    {
                        point = origin + unit * distance,
                        normal = normal,
                        distance = distance,
                        collider = collider
                    };
                }
            }

            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (collider.TryGetShape(out PhysicsShape shape) && shape.OverlapsSphere(position, radius))
                {
                    found.Add(collider);
                }
            }

            return found.ToArray();
        }

        /// <summary>Fills <paramref name="results"/> with the colliders touching the box; returns how many were stored.</summary>
        public static int OverlapBoxNonAlloc(
            Vector3 center,
            Vector3 halfExtents,
            Collider[] results,
            Quaternion orientation,
            int mask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            PhysicsShape box = PhysicsShape.Box(center, orientation, halfExtents);
            int count = 0;
            foreach (Collider collider in Candidates(mask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }

                if (collider.TryGetShape(out PhysicsShape shape) && shape.OverlapsBox(box))
                {
                    results[count++] = collider;
                }
            }

            return count;
        }

        /// <summary>
        /// Sweeps the box along <paramref name="direction"/> and stores every collider it meets within
        /// <paramref name="maxDistance"/>; a collider already overlapping at the start is reported at distance 0
        /// with normal opposite the sweep.
        /// </summary>
        public static int BoxCastNonAlloc(
            Vector3 center,
            Vector3 halfExtents,
            Vector3 direction,
            RaycastHit[] results,
            Quaternion orientation,
            float maxDistance,
            int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude == 0f)
            {
                return 0;
            }

            PhysicsShape box = PhysicsShape.Box(center, orientation, halfExtents);
            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }

                if (collider.TryGetShape(out PhysicsShape shape) && shape.BoxCast(box, unit, maxDistance, out RaycastHit hit))
                {
                    hit.collider = collider;
                    results[count++] = hit;
                }
            }

            return count;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (GameObject go in GameObject.LiveSnapshot())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }

                foreach (Component component in go.components.ToArray())
                {
                    if (component is Collider collider &&
                        !collider.destroyed &&
                        collider.enabled &&
                        !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    {
                        yield return collider;
                    }
                }
            }
        }
    }
}
