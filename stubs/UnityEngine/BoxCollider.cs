// Stand-in for UnityEngine.BoxCollider (Unity engine; not the engine's code).
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = PhysicsShape.Box(transform.localToWorldMatrix, new Bounds(center, size));
            return true;
        }
    }
}
