// Stand-in for UnityEngine.Rendering.BlendMode (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
