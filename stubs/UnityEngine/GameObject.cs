// Stand-in for UnityEngine.GameObject (Unity engine; not the engine's code).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// A named node holding a Transform and components. Objects live in one loaded scene (the registry
    /// the frame loop walks) from construction until destroyed.
    /// </summary>
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;

        /// <summary>Set while Instantiate builds a clone, so no message runs before all state is copied.</summary>
        internal bool building;

        private Transform _transform;
        private bool _activeSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            Type transformType = typeof(Transform);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                if (type != null && typeof(RectTransform).IsAssignableFrom(type))
                {
                    transformType = typeof(RectTransform);
                }
            }

            Initialize(name, transformType);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                if (type != null && !typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, Type transformType, bool building)
        {
            this.building = building;
            Initialize(name, transformType);
        }

        public Transform transform => _transform;

        /// <summary>The scene the object's root belongs to.</summary>
        public Scene scene => _transform.root.gameObject.dontDestroyOnLoad ? SceneManager.DontDestroyOnLoadScene : SceneManager.ActiveScene;

        /// <summary>Layer index 0..31 that physics layer masks select.</summary>
        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || building || !_activeSelf)
                {
                    return false;
                }

                Transform parent = _transform.parent;
                return parent is null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this returns silently, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (_activeSelf == value || destroyed)
            {
                return;
            }

            _activeSelf = value;
            RefreshHierarchy();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType is null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent needs a concrete Component type.", nameof(componentType));
            }

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }

                return _transform;
            }

            // [RequireComponent] and [DisallowMultipleComponent] are not checked here, so no
            // required components are added and a duplicate is always attached; Unity adds the
            // required components first and refuses the duplicate.
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.RefreshLifecycle();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public Component[] GetComponents(Type type)
        {
            var found = new List<Component>();
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    found.Add(component);
                }
            }

            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        /// <summary>Components of this object and its descendants, depth first in hierarchy order.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component component in go.components)
            {
                if (component is T match)
                {
                    results.Add(match);
                }
            }

            foreach (Transform child in go._transform.children)
            {
                Collect(child.gameObject, includeInactive, results);
            }
        }

        internal static List<GameObject> LiveSnapshot() => new List<GameObject>(s_live);

        internal void Attach(Component component)
        {
            component.gameObjectRef = this;
            components.Add(component);
        }

        /// <summary>Runs Awake/OnEnable/OnDisable for every behaviour below this object as its activity now demands.</summary>
        internal void RefreshHierarchy()
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.destroyed)
                {
                    behaviour.RefreshLifecycle();
                }
            }

            foreach (Transform child in _transform.children.ToArray())
            {
                if (!child.destroyed)
                {
                    child.gameObject.RefreshHierarchy();
                }
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            // Deactivate the whole subtree first so OnDisable runs before any OnDestroy.
            bool wasActive = _activeSelf;
            _activeSelf = false;
            RefreshHierarchy();
            _activeSelf = wasActive;
            DestroySubtree();
            _transform.DetachFromParent();
        }

        private void DestroySubtree()
        {
            foreach (Transform child in _transform.children.ToArray())
            {
                child.gameObject.DestroySubtree();
            }

            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.NotifyDestroyed();
                }

                component.destroyed = true;
            }

            destroyed = true;
            s_live.Remove(this);
        }

        private void Initialize(string name, Type transformType)
        {
            this.name = name;
            _transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(_transform);
            s_live.Add(this);
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = _transform;
            replacement.CopyHierarchyFrom(old);
            components[components.IndexOf(old)] = replacement;
            replacement.gameObjectRef = this;
            old.destroyed = true;
            _transform = replacement;
        }

        internal void SetActiveSelfSilently(bool value)
        {
            _activeSelf = value;
        }
    }
}
