// Stand-in for UnityEngine.MeshRenderer (Unity engine; not the engine's code).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
