// The engine's plain stand-in: geometry helpers (a camera's frustum planes, and a box against planes).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        /// <summary>
        /// The planes are built only from the transform's position and rotation, with fieldOfView
        /// or orthographicSize, aspect and the clip planes. A camera with a custom projectionMatrix
        /// or lens shift therefore gets other planes than in Unity, which derives them from the
        /// camera's projection and world-to-camera matrices.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform view = camera.transform;
            Vector3 position = view.position;
            Vector3 forward = view.rotation * Vector3.forward;
            Vector3 up = view.rotation * Vector3.up;
            Vector3 right = view.rotation * Vector3.right;
            float halfHeight = camera.orthographic ? camera.orthographicSize : Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * camera.aspect;
            var planes = new Plane[6];
            if (camera.orthographic)
            {
                planes[0] = new Plane(right, position - right * halfWidth);
                planes[1] = new Plane(-right, position + right * halfWidth);
                planes[2] = new Plane(up, position - up * halfHeight);
                planes[3] = new Plane(-up, position + up * halfHeight);
            }
            else
            {
                planes[0] = new Plane(Vector3.Cross(up, forward - right * halfWidth).normalized, position);
                planes[1] = new Plane(Vector3.Cross(forward + right * halfWidth, up).normalized, position);
                planes[2] = new Plane(Vector3.Cross(forward - up * halfHeight, right).normalized, position);
                planes[3] = new Plane(Vector3.Cross(right, forward + up * halfHeight).normalized, position);
            }
            planes[4] = new Plane(forward, position + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, position + forward * camera.farClipPlane);
            return planes;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            if (planes == null)
            {
                return false;
            }
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 normal = plane.normal;
                float reach = extents.x * Mathf.Abs(normal.x) + extents.y * Mathf.Abs(normal.y) + extents.z * Mathf.Abs(normal.z);
                if (plane.GetDistanceToPoint(center) < -reach)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
