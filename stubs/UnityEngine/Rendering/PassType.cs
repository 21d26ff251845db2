// Stand-in for UnityEngine.Rendering.PassType (Unity engine; not the engine's code).
namespace UnityEngine.Rendering
{
    public enum PassType
    {
        Normal
    }
}
