// The engine's plain stand-in: the base of joints; they hold their settings and join nothing.
namespace UnityEngine
{
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }

        public Vector3 anchor { get; set; }

        public Vector3 connectedAnchor { get; set; }

        public Vector3 axis { get; set; } = Vector3.right;

        public bool autoConfigureConnectedAnchor { get; set; } = true;

        public float breakForce { get; set; } = Mathf.Infinity;

        public float breakTorque { get; set; } = Mathf.Infinity;
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }

        public float damper { get; set; }
    }
}
