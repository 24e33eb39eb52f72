// The engine's plain stand-in: a sphere collider; it holds its centre and radius.
namespace UnityEngine
{
    /// <summary>
    /// The world radius scales by the largest absolute axis of lossyScale.
    /// </summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            }
        }

        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 offset = position - worldCenter;
            float worldRadius = WorldRadius;
            return offset.magnitude <= worldRadius ? position : worldCenter + offset.normalized * worldRadius;
        }
    }
}
