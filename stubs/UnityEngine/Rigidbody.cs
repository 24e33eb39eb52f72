// The engine's plain stand-in: a rigid body; it holds its values, and its position and rotation are its transform's (no simulation).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private Vector3 _velocity;
        private Vector3? _centerOfMass;
        private Vector3? _inertiaTensor;

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public float angularDamping { get; set; } = 0.05f;

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public bool detectCollisions { get; set; } = true;

        public RigidbodyConstraints constraints { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public RigidbodyInterpolation interpolation { get; set; }

        public float maxAngularVelocity { get; set; } = 7f;

        public float maxDepenetrationVelocity { get; set; } = 1e10f;

        public Vector3 linearVelocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        public Vector3 velocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        public Vector3 angularVelocity { get; set; }

        public Vector3 centerOfMass
        {
            get => _centerOfMass ?? Vector3.zero;
            set => _centerOfMass = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 inertiaTensor
        {
            // With no set value, this stub gives the mass on every axis, while Unity works the
            // tensor out from the attached colliders.
            get => _inertiaTensor ?? Vector3.one * mass;
            set => _inertiaTensor = value;
        }

        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position)
        {
            transform.position = position;
        }

        /// <summary>
        /// Every AddForce and AddTorque body is empty, so forces are dropped, unlike Unity, which
        /// applies them in the physics step.
        /// </summary>
        public void AddForce(Vector3 force)
        {
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
        }

        public void AddTorque(Vector3 torque)
        {
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => _velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>
        /// Always awake here, while a resting body in Unity falls asleep.
        /// </summary>
        public bool IsSleeping() => false;

        public void WakeUp()
        {
        }

        public void ResetCenterOfMass()
        {
            _centerOfMass = null;
        }

        public void ResetInertiaTensor()
        {
            _inertiaTensor = null;
            inertiaTensorRotation = Quaternion.identity;
        }
    }
}
