// Stand-in for UnityEngine.Transform (Unity engine; not the engine's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale of an object relative to its parent, and the parent/child links.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        internal Transform root
        {
            get
            {
                Transform current = this;
                while (current._parent != null)
                {
                    current = current._parent;
                }

                return current;
            }
        }

        public int childCount => children.Count;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value.Normalized();
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : (_parent.rotation * _localRotation).Normalized();
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>World scale as the product of the scales up the chain (rotation-free approximation).</summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformPoint(Vector3 position) => localToWorldMatrix.inverse.MultiplyPoint3x4(position);

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, while
        /// Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Every root transform gives 0 in this stub, while Unity returns a root object's position
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent is null ? 0 : _parent.children.IndexOf(this);

        /// <summary>True when this is <paramref name="parent"/> or lies below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null)
            {
                return false;
            }

            for (Transform current = this; current != null; current = current._parent)
            {
                if (ReferenceEquals(current, parent))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Finds a descendant by a '/'-separated path of child names, one level per segment.</summary>
        public Transform Find(string n)
        {
            if (n is null)
            {
                throw new ArgumentNullException(nameof(n));
            }

            Transform current = this;
            foreach (string segment in n.Split('/'))
            {
                if (segment.Length == 0)
                {
                    continue;
                }

                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (!child.destroyed && child.name == segment)
                    {
                        next = child;
                        break;
                    }
                }

                if (next is null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }

            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own descendant.");
                return;
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            DetachFromParent();
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(
                    SafeDivide(worldScale.x, parentScale.x),
                    SafeDivide(worldScale.y, parentScale.y),
                    SafeDivide(worldScale.z, parentScale.z));
            }

            gameObjectRef?.RefreshHierarchy();
        }

        internal void DetachFromParent()
        {
            _parent?.children.Remove(this);
            _parent = null;
        }

        /// <summary>Takes over the local pose and links of a transform being replaced on the same object.</summary>
        internal void CopyHierarchyFrom(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _parent = old._parent;
            if (_parent != null)
            {
                _parent.children[_parent.children.IndexOf(old)] = this;
            }

            foreach (Transform child in old.children)
            {
                child._parent = this;
                children.Add(child);
            }

            old.children.Clear();
            old._parent = null;
        }

        internal override void DestroyNow()
        {
            Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
        }

        private static float SafeDivide(float a, float b) => Math.Abs(b) < 1E-12f ? a : a / b;
    }
}
