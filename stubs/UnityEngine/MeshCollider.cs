// Stand-in for UnityEngine.MeshCollider (Unity engine; not the engine's code): collides as the box of its mesh's bounds.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            if (sharedMesh == null)
            {
                return false;
            }

            shape = PhysicsShape.Box(transform.localToWorldMatrix, sharedMesh.bounds);
            return true;
        }
    }
}
