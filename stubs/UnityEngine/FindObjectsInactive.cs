// Stand-in for UnityEngine.FindObjectsInactive (Unity engine; not the engine's code).
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }
}
