// Stand-in for UnityEngine.SphereCollider (Unity engine; not the engine's code).
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        /// <summary>Scaled by the largest axis of the world scale.</summary>
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = PhysicsShape.Sphere(transform.TransformPoint(center), radius * MaxScale());
            return true;
        }
    }
}
