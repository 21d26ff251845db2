// Stand-in for UnityEngine.CustomYieldInstruction (Unity engine; not the engine's code).
using System.Collections;

namespace UnityEngine
{
    /// <summary>A yield value that keeps its coroutine waiting, checked once a frame, while <see cref="keepWaiting"/> holds.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }
}
