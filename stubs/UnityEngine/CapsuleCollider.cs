// The engine's plain stand-in: a capsule collider; it holds its centre, radius, height and axis (0 = x, 1 = y, 2 = z).
namespace UnityEngine
{
    /// <summary>
    /// Nothing collides here: the capsule only keeps its shape values, which Unity hands to its
    /// physics engine.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                float length = Mathf.Max(height, radius * 2f);
                var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                if (direction == 0)
                {
                    size.x = length;
                }
                else if (direction == 2)
                {
                    size.z = length;
                }
                else
                {
                    size.y = length;
                }
                return new Bounds(center, size);
            }
        }
    }
}
