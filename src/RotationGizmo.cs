/*
 * Draws three rings around a ghost object, one circling each of its local x, y and z axes, to show
 * which rotation axis is active. Ensure builds the rings once, the first time they are needed:
 * three looping LineRenderers drawn as unit circles in local space under one root object that
 * survives scene loads. The root starts out hidden. Each call to Show moves the root to the centre
 * of the ghost's render bounds, turns it to match the ghost, scales it to a radius from those
 * bounds, and then dims or highlights the rings. If no shader can be found, the gizmo stays off
 * for good.
 */
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Three coloured rings around the ghost so the axis being turned is visible.
    /// </summary>
    internal static class RotationGizmo
    {
        /// <summary>
        /// Index i matches the active value i + 1 passed to Show, so 1 is pitch, 2 is yaw and 3 is
        /// roll.
        /// </summary>
        private static readonly Color[] Colours = {
            new Color(0.95f, 0.30f, 0.25f, 1f),   // pitch
            new Color(0.35f, 0.90f, 0.35f, 1f),   // yaw
            new Color(0.30f, 0.55f, 1f, 1f),      // roll
        };

        /// <summary>
        /// Sixty-four points per ring, closed by the renderer's loop setting.
        /// </summary>
        private const int Points = 64;
        private static GameObject _root;
        private static LineRenderer[] _rings;
        private static Material _material;
        /// <summary>
        /// Set once when the shader lookup fails, so later calls return straight away without
        /// searching or logging again.
        /// </summary>
        private static bool _failed;

        /// <summary>Shows the gizmo around the ghost; pass 0 for no axis to light up.</summary>
        internal static void Show(GameObject ghost, int active)
        {
            // A missing or inactive ghost hides the rings rather than leaving them where they were
            // last drawn.
            if (ghost == null || !ghost.activeInHierarchy) { Hide(); return; }
            if (!Ensure()) return;
            if (!_root.activeSelf) _root.SetActive(true);

            float radius = Radius(ghost);
            _root.transform.position = Centre(ghost);
            _root.transform.rotation = ghost.transform.rotation;
            // The rings are unit circles in local space, so scaling the root scales them to the
            // radius.
            _root.transform.localScale = Vector3.one * radius;

            for (int i = 0; i < 3; i++)
            {
                bool highlighted = active == i + 1;
                Color colour = Colours[i];
                // With no active axis, all three rings are bright; otherwise the active ring is at
                // 0.9 alpha and the other two at 0.3.
                colour.a = active == 0 || highlighted ? 0.9f : 0.3f;
                _rings[i].startColor = colour;
                _rings[i].endColor = colour;
                // The radius factor is clamped, so very small or very large ghosts do not get
                // hairline or huge strokes. For example, a highlighted ring at radius 2 is 0.05 *
                // 2 = 0.1 wide, and at radius 6 it is capped at 0.05 * 3 = 0.15.
                float width = (highlighted ? 0.05f : 0.025f) * Mathf.Clamp(radius, 0.6f, 3f);
                _rings[i].startWidth = width;
                _rings[i].endWidth = width;
            }
        }

        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private static Vector3 Centre(GameObject ghost)
        {
            return Measure(ghost, out Bounds bounds) ? bounds.center : ghost.transform.position;
        }

        private static float Radius(GameObject ghost)
        {
            // For bounds with extents (1,1,1), the magnitude 1.732 * 0.75 gives a radius of about
            // 1.30. A ghost with no measurable renderers falls back to a radius of 1.
            return Measure(ghost, out Bounds bounds) ? Mathf.Clamp(bounds.extents.magnitude * 0.75f, 0.4f, 6f) : 1f;
        }

        private static bool Measure(GameObject ghost, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (var renderer in ghost.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null || !renderer.enabled) continue;
                // Particle and line renderers are left out so they do not stretch the box around
                // the solid shape.
                if (renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                // The first renderer found sets the box, and each one after it widens it.
                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return any;
        }

        private static bool Ensure()
        {
            if (_root != null) return true;
            if (_failed) return false;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                _failed = true;
                Plugin.Log.LogWarning("The rotation gizmo could not find a shader to draw with, so it stays hidden. Free rotation still works.");
                return false;
            }
            _material = new Material(shader);
            _root = new GameObject("MP_RotationGizmo");
            // The root is kept across scene loads, so Ensure's check on _root keeps finding it and
            // the rings are not rebuilt.
            Object.DontDestroyOnLoad(_root);
            _rings = new LineRenderer[3];

            for (int i = 0; i < 3; i++)
            {
                var child = new GameObject("Ring" + i);
                child.transform.SetParent(_root.transform, false);
                var line = child.AddComponent<LineRenderer>();
                line.sharedMaterial = _material;
                // Local-space points follow the root's position, rotation and scale.
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = Points;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                for (int p = 0; p < Points; p++)
                {
                    float a = p * Mathf.PI * 2f / Points;
                    float c = Mathf.Cos(a), s = Mathf.Sin(a);
                    // Ring 0 lies in the y-z plane, around x; ring 1 in the x-z plane, around y;
                    // ring 2 in the x-y plane, around z.
                    line.SetPosition(p, i == 0 ? new Vector3(0f, c, s)
                        : i == 1 ? new Vector3(c, 0f, s)
                        : new Vector3(c, s, 0f));
                }
                _rings[i] = line;
            }
            // The rings start hidden; Show turns them on.
            _root.SetActive(false);
            return true;
        }
    }
}
