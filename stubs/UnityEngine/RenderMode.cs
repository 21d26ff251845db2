// Stand-in for UnityEngine.RenderMode (Unity engine; not the engine's code).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay
    }
}
