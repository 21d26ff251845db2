// Stand-in for UnityEngine.Coroutine (Unity engine; not the engine's code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A running iterator owned by a MonoBehaviour. It runs to its first yield when started; then
    /// <see cref="PlayerLoopStandIn"/> resumes it once per frame after Update when what it yielded is done:
    /// null (or any other value) waits one frame, <see cref="WaitForSeconds"/> waits scaled time, a
    /// <see cref="Coroutine"/> waits for that coroutine, and a nested IEnumerator (including
    /// <see cref="CustomYieldInstruction"/>) runs inside this one.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitingOn;
        private int _yieldFrame;
        private float _yieldTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool finished { get; private set; }

        internal bool IsReady()
        {
            if (finished || Time.frameCount <= _yieldFrame)
            {
                return false;
            }

            switch (_waitingOn)
            {
                case WaitForSeconds wait:
                    return Time.time >= _yieldTime + wait.seconds;
                case Coroutine other:
                    return other.finished;
                default:
                    return true;
            }
        }

        /// <summary>Runs the iterator to its next yield (or end).</summary>
        internal void Resume()
        {
            while (!finished && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    Stop();
                    return;
                }

                if (finished)
                {
                    return;
                }

                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    _stack.Push(nested);
                    if (nested is CustomYieldInstruction)
                    {
                        // Checked first on the next frame, like any other wait.
                        Wait(null);
                        return;
                    }

                    continue;
                }

                Wait(yielded);
                return;
            }

            Stop();
        }

        internal void Stop()
        {
            finished = true;
            _stack.Clear();
            owner.coroutines.Remove(this);
        }

        private void Wait(object yielded)
        {
            _waitingOn = yielded;
            _yieldFrame = Time.frameCount;
            _yieldTime = Time.time;
        }
    }
}
