// Stand-in for UnityEngine.Object (Unity engine; not the engine's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and converts to false,
    /// while the managed reference itself stays valid (reference identity is kept for hashing).
    /// </summary>
    public class Object
    {
        private string _name = string.Empty;

        /// <summary>True once the object has been destroyed (end of frame after Destroy, or DestroyImmediate).</summary>
        internal bool destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value)
        {
            _name = value ?? string.Empty;
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Destroys the object at the end of the first frame at least <paramref name="t"/> seconds later.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            PlayerLoopStandIn.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            }
        }

        /// <summary>Live objects of type <typeparamref name="T"/> in the loaded scene (objects under no inactive root unless asked).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.LiveSnapshot())
            {
                if (go.destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }

                if (go is T asT)
                {
                    found.Add(asT);
                    continue;
                }

                foreach (Component component in go.components)
                {
                    if (component is T match && !component.destroyed)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)ObjectCloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)ObjectCloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)ObjectCloner.Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)ObjectCloner.Clone(original, parent, false, position, rotation);

        /// <summary>Does the destruction work; runs once.</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        internal static bool IsNullOrDestroyed(Object obj) => obj is null || obj.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNullOrDestroyed(x);
            bool yNull = IsNullOrDestroyed(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return destroyed;
            }

            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }
}
