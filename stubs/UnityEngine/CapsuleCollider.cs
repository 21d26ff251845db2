// Stand-in for UnityEngine.CapsuleCollider (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z (local).</summary>
        public int direction { get; set; } = 1;

        /// <summary>Radius scaled by the largest perpendicular scale, height by the axis scale.</summary>
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float perpendicular = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float worldRadius = radius * perpendicular;
            float halfSegment = Math.Max(0f, height * axisScale * 0.5f - worldRadius);
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 worldAxis = transform.rotation * axis;
            shape = PhysicsShape.Capsule(worldCenter - worldAxis * halfSegment, worldCenter + worldAxis * halfSegment, worldRadius);
            return true;
        }
    }
}
