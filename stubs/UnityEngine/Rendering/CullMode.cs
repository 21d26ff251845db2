// Stand-in for UnityEngine.Rendering.CullMode (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off
    }
}
