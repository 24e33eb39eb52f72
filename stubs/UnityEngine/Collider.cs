// The engine's plain stand-in: the base of colliders; they hold their shape and settings, and nothing collides.
namespace UnityEngine
{
    public class Collider : Component
    {
        private PhysicsMaterial _material;

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public LayerMask excludeLayers { get; set; }

        public LayerMask includeLayers { get; set; }

        public PhysicsMaterial sharedMaterial
        {
            get => _material;
            set => _material = value;
        }

        public PhysicsMaterial material
        {
            get => _material;
            set => _material = value;
        }

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => Renderer.TransformBounds(LocalBounds, transform.localToWorldMatrix);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>
        /// This stub always misses and leaves hitInfo at its default, unlike Unity, which tests the
        /// ray against the collider.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }
}
