// Stand-in for UnityEngine.WaitUntil (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    /// <summary>Suspends a coroutine until the predicate returns true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }
}
