// Stand-in for UnityEngine.Collider (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>A solid that physics queries test against while enabled and active in the hierarchy.</summary>
    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or its nearest ancestor that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform current = transform; current != null; current = current.parent)
                {
                    Rigidbody body = current.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        return body;
                    }
                }

                return null;
            }
        }

        /// <summary>World axis-aligned bounds of the solid.</summary>
        public Bounds bounds => TryGetShape(out PhysicsShape shape) ? shape.Bounds : new Bounds(transform.position, Vector3.zero);

        /// <summary>Casts the ray against this collider only (layers ignored).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!_enabled || !gameObject.activeInHierarchy || !TryGetShape(out PhysicsShape shape) ||
                !shape.Raycast(ray.origin, ray.direction, maxDistance, out float distance, out Vector3 normal))
            {
                return false;
            }

            hitInfo = new RaycastHit
            {
                point = ray.origin + ray.direction * distance,
                normal = normal,
                distance = distance,
                collider = this
            };
            return true;
        }

        /// <summary>The collider's solid in world space; false when it has none.</summary>
        internal virtual bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        /// <summary>Largest absolute component of the world scale.</summary>
        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return System.Math.Max(System.Math.Abs(s.x), System.Math.Max(System.Math.Abs(s.y), System.Math.Abs(s.z)));
        }
    }
}
