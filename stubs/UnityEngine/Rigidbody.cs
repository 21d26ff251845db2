// Stand-in for UnityEngine.Rigidbody (Unity engine; not the engine's code): body state only, no simulation.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public float mass { get; set; } = 1f;

        /// <summary>Centre of mass in local space.</summary>
        public Vector3 centerOfMass { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    }
}
