// Stand-in for UnityEngine.Application (Unity engine; not the engine's code).
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Version of the game build the stand-in game assembly represents.</summary>
        public static string version => "1.1.3";

        /// <summary>Names the stand-in engine rather than a real engine release.</summary>
        public static string unityVersion => "6000.0-standin";
    }
}
