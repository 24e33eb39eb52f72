/*
 * Tick drives the whole grid. It hides the lines when the setting is off or when there is no local
 * player or zone system. Otherwise it reads the key and redraws on first show, on a change of
 * zone, or once three seconds have passed. Draw lazily makes one root object, one material and a
 * pool of LineRenderers. It then lays the grid lines around the player's zone, each line bent to
 * follow the ground. Hide only deactivates the root, so the renderers and the material are reused
 * on the next draw.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    // A toggleable map of the zone grid: tile borders drawn as thin blue lines
    // over the ground, one toggle, no tool. Toggled with the zone key only
    // while the zone borders setting is on.
    internal static class ZoneBorders
    {
        private static GameObject _root;
        private static Material _material;
        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        private static readonly Color Blue = new Color(0.25f, 0.6f, 1f, 0.75f);
        /// <summary>
        /// The player's toggle. On also requires Allowed, so this can stay true while nothing
        /// shows.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// _drawn, _zone and _nextRefresh tell Tick when the lines are stale: not yet drawn, drawn
        /// for another zone, or older than RefreshSeconds.
        /// </summary>
        private static bool _drawn;
        private static Vector2s _zone;
        private static float _nextRefresh;

        /// <summary>
        /// With Reach 1, the grid covers the player's zone and one zone on each side, 3 by 3 zones.
        /// </summary>
        private const int Reach = 1;
        /// <summary>
        /// Spacing is the distance between samples along a line: 192 / 4 = 48 gaps, so 49 points
        /// follow the ground.
        /// </summary>
        private const float Spacing = 4f;
        /// <summary>
        /// Lift serves as both the line width and the height added above the ground or water.
        /// </summary>
        private const float Lift = 0.12f;
        private const float RefreshSeconds = 3f;

        internal static bool Allowed
        {
            get
            {
                return Plugin.ZoneBordersEnabled != null && Plugin.ZoneBordersEnabled.Value
                    && !Jotunn.Managers.GUIManager.IsHeadless();
            }
        }

        internal static bool On
        {
            get { return _on && Allowed; }
        }

        // The toggle key and the redraw as the player walks.
        internal static void Tick()
        {
            // Headless instances return before _on is touched.
            if (Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            if (!Allowed)
            {
                // Turning the setting off clears the toggle, so re-enabling the setting starts
                // with the grid hidden.
                _on = false;
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                // _on is kept here, and Hide clears _drawn, so the grid is drawn again once a
                // player and the zone system exist.
                Hide();
                return;
            }

            // The key is ignored while UI is busy or while it is unbound.
            if (!Ui.Busy() && Plugin.ZoneBordersKey != null
                && Plugin.ZoneBordersKey.Value.MainKey != KeyCode.None
                && Shortcuts.Down(Plugin.ZoneBordersKey.Value))
            {
                Toggle();
            }

            if (!_on)
            {
                return;
            }

            Vector3 at = player.transform.position;
            Vector2s zone = ZoneSystem.GetZone(at);
            if (!_drawn || zone.x != _zone.x || zone.y != _zone.y || Time.time >= _nextRefresh)
            {
                // at.y is only a fallback height, used by OnGround while ZoneSystem.instance is
                // null.
                Draw(zone, at.y);
            }
        }

        internal static void Toggle()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Allowed)
            {
                return;
            }

            _on = !_on;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(_on ? "feata_zones_on" : "feata_zones_off"));
            if (!_on)
            {
                Hide();
            }
        }

        private static void Draw(Vector2s zone, float height)
        {
            if (_root == null)
            {
                // DontDestroyOnLoad keeps the root across scene loads. Lines is cleared because
                // any renderers it held belonged to an earlier root.
                _root = new GameObject("CysaRa_ZoneBorders");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Lines.Clear();
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    _material = new Material(shader);
                }
            }

            // If the Sprites/Default shader is not found, Draw returns on every call and _drawn
            // stays false, so Tick keeps calling Draw.
            if (_material == null)
            {
                return;
            }

            // size is the zone edge length the grid is drawn to, and half is used to step from the
            // zone position to its edge.
            float size = 64f;
            float half = size / 2f;
            // Three zones in a row have four borders, so there are 4 lines per axis.
            const int lines = Reach * 2 + 2;
            float span = size * (Reach * 2 + 1);
            // steps = ceil(192 / 4) + 1 = 49 points per line.
            int steps = Mathf.CeilToInt(span / Spacing) + 1;
            // 8 renderers are needed. The pool only grows, so later draws reuse them.
            int wanted = lines * 2;
            while (Lines.Count < wanted)
            {
                GameObject piece = new GameObject("zone line");
                piece.transform.SetParent(_root.transform, false);
                LineRenderer line = piece.AddComponent<LineRenderer>();
                line.material = _material;
                line.startWidth = Lift;
                line.endWidth = Lift;
                line.useWorldSpace = true;
                line.startColor = Blue;
                line.endColor = Blue;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.allowOcclusionWhenDynamic = false;
                Lines.Add(line);
            }

            _root.SetActive(true);
            // The grid starts Reach zones plus half a zone before the zone position. For example,
            // x 96 gives first = 96 - 64 - 32 = 0, with lines at 0, 64, 128 and 192.
            Vector3 corner = ZoneSystem.GetZonePos(zone);
            float first = corner.x - Reach * size - half;
            float far = corner.z - Reach * size - half;
            // step = 192 / 48 = 4, so the last sample lands on the far edge.
            float step = span / (steps - 1);

            int index = 0;
            for (int i = 0; i < lines; i++)
            {
                float pos = i * size;
                // Renderers are used in pairs: along runs in x at a fixed z, and across runs in z
                // at a fixed x, both offset by i zones.
                LineRenderer along = Lines[index++];
                LineRenderer across = Lines[index++];
                along.positionCount = steps;
                across.positionCount = steps;
                for (int s = 0; s < steps; s++)
                {
                    float at = s * step;
                    along.SetPosition(s, OnGround(first + at, far + pos, height));
                    across.SetPosition(s, OnGround(first + pos, far + at, height));
                }
            }

            _zone = zone;
            _drawn = true;
            // These values are read by Tick's staleness check.
            _nextRefresh = Time.time + RefreshSeconds;
        }

        private static Vector3 OnGround(float x, float z, float height)
        {
            Vector3 point = new Vector3(x, height, z);
            if (ZoneSystem.instance != null)
            {
                // Taking the higher of ground and water level keeps lines on the water surface
                // instead of the seabed.
                point.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(point), ZoneSystem.instance.m_waterLevel);
            }

            point.y += Lift;
            return point;
        }

        private static void Hide()
        {
            _drawn = false;
            // Hide only deactivates the root. Renderers and the material stay for the next Draw,
            // and _drawn = false forces that redraw.
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }
    }
}
