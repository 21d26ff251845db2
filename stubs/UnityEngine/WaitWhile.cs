// Stand-in for UnityEngine.WaitWhile (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    /// <summary>Suspends a coroutine while the predicate returns true.</summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }
}
