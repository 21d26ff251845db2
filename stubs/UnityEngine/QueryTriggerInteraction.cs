// Stand-in for UnityEngine.QueryTriggerInteraction (Unity engine; not the engine's code).
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }
}
