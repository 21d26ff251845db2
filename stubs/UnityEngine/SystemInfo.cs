// Stand-in for UnityEngine.SystemInfo (Unity engine; not the engine's code).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>The stand-in engine runs without a graphics device.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}
