// The engine's plain stand-in: the result of a ray cast (queries hit nothing here, so it only holds what is set on it).
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; set; }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Transform transform => collider != null ? collider.transform : null;
    }
}
