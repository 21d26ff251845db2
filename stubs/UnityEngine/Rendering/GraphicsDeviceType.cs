// Stand-in for UnityEngine.Rendering.GraphicsDeviceType (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
