// Stand-in for UnityEngine.RaycastHit (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>What a ray or sweep hit; a default value (no hit) has no collider and no transform.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }

        public Vector3 normal { get; internal set; }

        public float distance { get; internal set; }

        public Collider collider { get; internal set; }

        public Transform transform => collider != null ? collider.transform : null;
    }
}
