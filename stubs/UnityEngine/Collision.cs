// The engine's plain stand-in: a collision's details, as handed to OnCollisionEnter (nothing collides here, so only callers make them).
namespace UnityEngine
{
    public class Collision
    {
        public Collider collider { get; internal set; }

        public Vector3 relativeVelocity { get; internal set; }

        public GameObject gameObject => collider != null ? collider.gameObject : null;

        public Transform transform => collider != null ? collider.transform : null;
    }
}
