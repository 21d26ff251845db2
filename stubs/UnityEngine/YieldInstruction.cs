// Stand-in for UnityEngine.YieldInstruction (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>Base of the values a coroutine may yield to wait on something.</summary>
    public class YieldInstruction
    {
    }
}
