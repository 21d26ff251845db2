// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine; not the engine's code).
namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene, known by its handle.</summary>
    public struct Scene
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int handle { get; }
    }
}
