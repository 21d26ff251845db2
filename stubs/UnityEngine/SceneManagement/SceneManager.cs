// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine; not the engine's code).
namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// The stand-in engine has one world scene, always active and never unloaded, plus the scene that
    /// holds the hierarchies passed to DontDestroyOnLoad.
    /// </summary>
    public static class SceneManager
    {
        internal static readonly Scene ActiveScene = new Scene(1);
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(2);

        public static Scene GetActiveScene() => ActiveScene;
    }
}
