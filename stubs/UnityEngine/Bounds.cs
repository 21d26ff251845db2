// Stand-in for UnityEngine.Bounds (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    /// <summary>Axis-aligned box given by its centre and half-size.</summary>
    [Serializable]
    public struct Bounds
    {
        /// <summary>
        /// These private fields carry no [SerializeField], so this stub's JsonUtility writes a
        /// Bounds as {} and reads nothing back, whereas Unity serializes its centre and extents.
        /// </summary>
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public Vector3 extents
        {
            get => _extents;
            set => _extents = value;
        }

        public Vector3 size => _extents * 2f;

        public Vector3 min => _center - _extents;

        public Vector3 max => _center + _extents;

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        internal void Encapsulate(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            _center = (lo + hi) * 0.5f;
            _extents = (hi - lo) * 0.5f;
        }

        public override string ToString() => "Center: " + _center + ", Extents: " + _extents;
    }
}
