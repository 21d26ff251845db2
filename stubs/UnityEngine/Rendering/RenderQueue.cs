// Stand-in for UnityEngine.Rendering.RenderQueue (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Transparent = 3000
    }
}
