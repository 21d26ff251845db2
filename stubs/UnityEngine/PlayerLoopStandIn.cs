// Stand-in for Unity's player loop (Unity engine; not the engine's code): the frame driver a host steps.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs the engine's frame loop on demand. Each <see cref="Step"/> is one frame.
    /// </summary>
    public static class PlayerLoopStandIn
    {
        private static readonly List<PendingDestroy> s_pendingDestroys = new List<PendingDestroy>();
        private static bool s_stepping;

        /// <summary>
        /// Runs one frame of <paramref name="deltaTime"/> unscaled seconds: advances the clocks; calls
        /// Start where due; FixedUpdate once per whole fixed step of scaled time elapsed; Update; resumes
        /// coroutines whose wait is over; LateUpdate; then destroys the objects whose Destroy is due.
        /// </summary>
        public static void Step(float deltaTime)
        {
            if (deltaTime < 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                throw new ArgumentOutOfRangeException(nameof(deltaTime));
            }

            if (s_stepping)
            {
                throw new InvalidOperationException("PlayerLoopStandIn.Step is already running.");
            }

            s_stepping = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.unscaledTime += deltaTime;
                Time.realtimeSinceStartupAsDouble += deltaTime;
                float scaled = deltaTime * Time.timeScale;
                float frameTime = Time.time + scaled;

                ForEachActive(behaviour => { });

                float fixedStep = Time.fixedDeltaTime;
                while (Time.fixedTime + fixedStep <= frameTime + 1E-05f)
                {
                    Time.fixedTime += fixedStep;
                    Time.time = Time.fixedTime;
                    Time.deltaTime = fixedStep;
                    ForEachActive(behaviour => behaviour.SendMessage("FixedUpdate"), "FixedUpdate");
                }

                Time.time = frameTime;
                Time.deltaTime = scaled;
                ForEachActive(behaviour => behaviour.SendMessage("Update"), "Update");
                ResumeCoroutines();
                ForEachActive(behaviour => behaviour.SendMessage("LateUpdate"), "LateUpdate");
                RunDueDestroys();
            }
            finally
            {
                s_stepping = false;
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_pendingDestroys.Add(new PendingDestroy(obj, Time.time + Math.Max(0f, delay)));
        }

        /// <summary>Starts every behaviour that is due, then calls <paramref name="action"/> on those that have <paramref name="message"/>.</summary>
        private static void ForEachActive(Action<MonoBehaviour> action, string message = null)
        {
            foreach (GameObject go in GameObject.LiveSnapshot())
            {
                foreach (Component component in go.components.ToArray())
                {
                    if (!(component is MonoBehaviour behaviour) ||
                        behaviour.destroyed ||
                        !behaviour.enabledNotified ||
                        !go.activeInHierarchy)
                    {
                        continue;
                    }

                    behaviour.EnsureStarted();
                    if (message != null && behaviour.enabledNotified && !behaviour.destroyed && behaviour.HasMessage(message))
                    {
                        action(behaviour);
                    }
                }
            }
        }

        private static void ResumeCoroutines()
        {
            foreach (GameObject go in GameObject.LiveSnapshot())
            {
                foreach (Component component in go.components.ToArray())
                {
                    if (!(component is MonoBehaviour behaviour) || behaviour.destroyed)
                    {
                        continue;
                    }

                    foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                    {
                        if (coroutine.IsReady())
                        {
                            coroutine.Resume();
                        }
                    }
                }
            }
        }

        private static void RunDueDestroys()
        {
            var due = new List<Object>();
            for (int i = s_pendingDestroys.Count - 1; i >= 0; i--)
            {
                if (s_pendingDestroys[i].dueTime <= Time.time)
                {
                    due.Add(s_pendingDestroys[i].target);
                    s_pendingDestroys.RemoveAt(i);
                }
            }

            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (!due[i].destroyed)
                {
                    due[i].DestroyNow();
                }
            }
        }

        private readonly struct PendingDestroy
        {
            internal readonly Object target;
            internal readonly float dueTime;

            internal PendingDestroy(Object target, float dueTime)
            {
                this.target = target;
                this.dueTime = dueTime;
            }
        }
    }
}
