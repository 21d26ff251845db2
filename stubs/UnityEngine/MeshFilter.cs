// Stand-in for UnityEngine.MeshFilter (Unity engine; not the engine's code).
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
