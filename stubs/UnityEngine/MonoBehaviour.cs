// Stand-in for UnityEngine.MonoBehaviour (Unity engine; not the engine's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A scripted behaviour. Its messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate,
    /// OnDisable, OnDestroy: parameterless methods of any visibility) are found by name and called by
    /// the object model and by <see cref="PlayerLoopStandIn"/>.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages =
            new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken;
        internal bool started;

        /// <summary>True between OnEnable and OnDisable.</summary>
        internal bool enabledNotified;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null)
            {
                throw new ArgumentNullException(nameof(routine));
            }

            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive.");
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this))
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Stop();
            }
        }

        /// <summary>Brings the Awake/OnEnable/OnDisable state in line with the object's activity and enabled flag.</summary>
        internal void RefreshLifecycle()
        {
            if (destroyed)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                if (enabledNotified)
                {
                    enabledNotified = false;
                    SendMessage("OnDisable");
                }

                StopAllCoroutines();
                return;
            }

            if (!awoken)
            {
                awoken = true;
                SendMessage("Awake");
                if (destroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            if (enabled && !enabledNotified)
            {
                enabledNotified = true;
                SendMessage("OnEnable");
            }
            else if (!enabled && enabledNotified)
            {
                enabledNotified = false;
                SendMessage("OnDisable");
            }
        }

        /// <summary>Calls Start once, before the first FixedUpdate/Update/LateUpdate.</summary>
        internal void EnsureStarted()
        {
            if (started || destroyed || !enabledNotified)
            {
                return;
            }

            started = true;
            if (SendMessage("Start") is IEnumerator routine && !destroyed && gameObject.activeInHierarchy)
            {
                StartCoroutine(routine);
            }
        }

        internal void NotifyDestroyed()
        {
            if (destroyed)
            {
                return;
            }

            if (enabledNotified)
            {
                enabledNotified = false;
                SendMessage("OnDisable");
            }

            StopAllCoroutines();
            if (awoken)
            {
                SendMessage("OnDestroy");
            }
        }

        internal bool HasMessage(string message) => FindMessage(GetType(), message) != null;

        /// <summary>Calls the named message if the behaviour declares it; an exception is logged, not thrown.</summary>
        internal object SendMessage(string message)
        {
            // Unlike Unity's public SendMessage, which reaches every script on the GameObject and
            // logs an error when no receiver exists, this calls only this behaviour's own method
            // and gives back its return value, or null when the method is absent.
            MethodInfo method = FindMessage(GetType(), message);
            if (method is null)
            {
                return null;
            }

            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
                return null;
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            NotifyDestroyed();
            base.DestroyNow();
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_messages)
            {
                if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> table))
                {
                    table = new Dictionary<string, MethodInfo>();
                    s_messages[type] = table;
                }

                if (table.TryGetValue(message, out MethodInfo cached))
                {
                    return cached;
                }

                MethodInfo found = null;
                for (Type current = type; found is null && current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    found = current.GetMethod(
                        message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null,
                        Type.EmptyTypes,
                        null);
                }

                table[message] = found;
                return found;
            }
        }
    }
}
