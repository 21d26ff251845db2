// Stand-in for UnityEngine.WaitForSeconds (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>Suspends a coroutine until scaled game time has advanced by the given seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
