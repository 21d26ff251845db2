// Stand-in for UnityEngine.Component (Unity engine; not the engine's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Anything attached to a GameObject; lookups forward to the owning object.</summary>
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transform;

        internal override string GetName() => gameObjectRef != null ? gameObjectRef.name : base.GetName();

        internal override void SetName(string value)
        {
            if (gameObjectRef != null)
            {
                gameObjectRef.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();

        public Component[] GetComponents(Type type) => gameObjectRef.GetComponents(type);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            destroyed = true;
            gameObjectRef?.components.Remove(this);
        }
    }
}
