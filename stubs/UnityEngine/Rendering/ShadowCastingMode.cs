// Stand-in for UnityEngine.Rendering.ShadowCastingMode (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
