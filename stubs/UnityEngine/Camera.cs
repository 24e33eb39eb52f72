// The engine's plain stand-in: a camera; it holds its values, projects points and renders nothing.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? _aspect;

        public static Camera main => AllEnabled().FirstOrDefault(camera => camera.CompareTag("MainCamera"));

        public static Camera[] allCameras => AllEnabled().ToArray();

        private static System.Collections.Generic.IEnumerable<Camera> AllEnabled() =>
            Object.FindObjectsOfType<Camera>().Where(camera => camera.isActiveAndEnabled);

        public RenderTexture targetTexture { get; set; }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        internal float orthographicSize { get; set; } = 5f;

        public float depth { get; set; }

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public int cullingMask { get; set; } = -1;

        public bool useOcclusionCulling { get; set; } = true;

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        /// <summary>
        /// UsePlayerSettings always resolves to Forward in this stub, whereas Unity reports the
        /// path chosen in the player's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        public float aspect
        {
            get
            {
                if (_aspect.HasValue)
                {
                    return _aspect.Value;
                }
                if (targetTexture != null && targetTexture.height > 0)
                {
                    return (float)targetTexture.width / targetTexture.height;
                }
                return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            }
            set => _aspect = value;
        }

        internal float pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        internal float pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public void ResetAspect()
        {
            _aspect = null;
        }

        /// <summary>
        /// Render is empty in this stub, unlike Unity, which draws the camera's view into its
        /// target texture or onto the screen.
        /// </summary>
        public void Render()
        {
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight;
            float depthFactor;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                depthFactor = 1f;
            }
            else
            {
                halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                depthFactor = Mathf.Abs(local.z) > 1e-6f ? local.z : 1e-6f;
            }
            float halfWidth = halfHeight * aspect;
            float x = local.x / (halfWidth * depthFactor);
            float y = local.y / (halfHeight * depthFactor);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        /// <summary>
        /// The ray starts at the camera's position, or on the camera's own plane when orthographic;
        /// Unity's ScreenPointToRay starts its rays on the near clip plane instead.
        /// </summary>
        internal Ray ScreenPointToRayInternal(Vector2 screenPoint)
        {
            float x = pixelWidth > 0f ? screenPoint.x / pixelWidth * 2f - 1f : 0f;
            float y = pixelHeight > 0f ? screenPoint.y / pixelHeight * 2f - 1f : 0f;
            if (orthographic)
            {
                Vector3 offset = new Vector3(x * orthographicSize * aspect, y * orthographicSize, 0f);
                return new Ray(transform.position + transform.rotation * offset, transform.rotation * Vector3.forward);
            }
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = new Vector3(x * halfHeight * aspect, y * halfHeight, 1f).normalized;
            return new Ray(transform.position, transform.rotation * direction);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredShading = 3
    }
}
