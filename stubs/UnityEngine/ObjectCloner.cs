// Stand-in for the cloning behind UnityEngine.Object.Instantiate (Unity engine; not the engine's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Clones an object. A GameObject (or a component's GameObject) is cloned with its whole hierarchy:
    /// each component is created anew and its fields copied: values and strings as they are; references
    /// to engine objects inside the cloned hierarchy pointed at their clones, others kept; arrays, lists
    /// and [Serializable] project classes copied deeply. Readonly, static, [NonSerialized] and delegate
    /// fields, and other class instances, keep what the new component's constructor gave them.
    /// Awake/OnEnable run on the clone only after everything is copied and placed.
    /// </summary>
    internal static class ObjectCloner
    {
        private const int MaxDepth = 10;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNullOrDestroyed(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.", nameof(original));
            }

            var map = new Dictionary<Object, Object>();
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot is null)
            {
                Object copy = CreateInstance(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject root = CloneTree(sourceRoot, map, true);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component sourceComponent)
                {
                    CopyComponent(sourceComponent, (Component)pair.Value, map);
                }
            }

            Transform transform = root.transform;
            Transform source = sourceRoot.transform;
            if (position.HasValue)
            {
                transform.SetParent(parent, false);
                transform.position = position.Value;
                transform.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldPositionStays)
            {
                Vector3 worldPosition = source.position;
                Quaternion worldRotation = source.rotation;
                transform.SetParent(parent, false);
                transform.position = worldPosition;
                transform.rotation = worldRotation;
            }
            else if (parent != null)
            {
                transform.SetParent(parent, false);
            }
            else
            {
                transform.position = source.position;
                transform.rotation = source.rotation;
            }

            root.building = false;
            root.RefreshHierarchy();
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, bool isRoot)
        {
            var clone = new GameObject(source.name, source.transform.GetType(), isRoot);
            clone.SetActiveSelfSilently(source.activeSelf);
            clone.hideFlags = source.hideFlags;
            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;

            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed)
                {
                    continue;
                }

                var copy = (Component)CreateInstance(component.GetType());
                clone.Attach(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform.children)
            {
                if (child.destroyed)
                {
                    continue;
                }

                GameObject childClone = CloneTree(child.gameObject, map, false);
                childClone.transform.SetParent(clone.transform, false);
            }

            return clone;
        }

        private static void CopyComponent(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour sourceBehaviour)
            {
                ((Behaviour)target).SetEnabledSilently(sourceBehaviour.enabled);
            }

            Type stop = source is Transform ? typeof(Transform) : source is MonoBehaviour ? typeof(MonoBehaviour) : source is Behaviour ? typeof(Behaviour) : typeof(Component);
            CopyFields(source, target, stop, map);
        }

        private static Object CreateInstance(Type type)
        {
            try
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return (Object)FormatterServices.GetUninitializedObject(type);
            }
        }

        /// <summary>Copies the instance fields declared from the runtime type down to (not including) <paramref name="stop"/>.</summary>
        private static void CopyFields(object source, object target, Type stop, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type type = source.GetType(); type != null && type != stop && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !IsCopyable(field.FieldType))
                    {
                        continue;
                    }

                    field.SetValue(target, CopyValue(field.GetValue(source), map, depth));
                }
            }
        }

        private static bool IsCopyable(Type type)
        {
            // Any struct passes here, so its value is copied into the clone; Unity's serializer
            // skips custom structs that lack [Serializable], leaving such fields at their defaults
            // after a real Instantiate.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }

            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }

            if (type.IsArray)
            {
                // The element check recurses, so nested arrays and lists such as int[][] or
                // List<List<int>> are copied deeply; Unity's serializer does not carry nested
                // collections.
                return type.GetArrayRank() == 1 && IsCopyable(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsCopyable(type.GetGenericArguments()[0]);
            }

            return IsSerializableClass(type);
        }

        private static bool IsSerializableClass(Type type) =>
            type.IsClass &&
            !type.IsAbstract &&
            type.IsDefined(typeof(SerializableAttribute), false) &&
            type.Assembly != typeof(object).Assembly &&
            !(type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal);

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field of a [Serializable] class type stays null in the clone, while
                // Unity's serializer never leaves such a field null but gives it a new default
                // instance.
                case null:
                    return null;
                case Object engineObject:
                    return map.TryGetValue(engineObject, out Object mapped) ? mapped : engineObject;
                case string _:
                    return value;
                case Array array:
                {
                    Type elementType = array.GetType().GetElementType();
                    Array copy = Array.CreateInstance(elementType, array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    }

                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        copy.Add(CopyValue(item, map, depth));
                    }

                    return copy;
                }
            }

            Type type = value.GetType();
            if (type.IsValueType || depth >= MaxDepth || !IsSerializableClass(type))
            {
                return type.IsValueType ? value : null;
            }

            object instance = FormatterServices.GetUninitializedObject(type);
            CopyFields(value, instance, typeof(object), map, depth + 1);
            return instance;
        }
    }
}
