using System;
using System.Collections;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Work is spread over ticks: the base is built 192 rows per call and the explored mask is
    /// refreshed RowsPerTick rows per call, so no single frame walks the whole map.
    /// </summary>
    [HarmonyPatch]
    internal static class SeaTopo
    {
        /// <summary>
        /// Seconds between ticks; toggling the overlay resets the wait so the change shows on the
        /// next frame.
        /// </summary>
        private const float Every = 0.25f;
        /// <summary>
        /// Cap on the overlay's side. A 2048 source gives a step of 2 and a 1024 side; a 2500
        /// source gives a step of 3 and a side of 833.
        /// </summary>
        private const int MaxSide = 1024;
        /// <summary>
        /// At 48 rows every 0.25 s, a full mask pass over a 1024 side takes 22 ticks, about 5.5
        /// seconds.
        /// </summary>
        private const int RowsPerTick = 48;
        internal static PlayerOption<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> HeightOf =
            SafeAccess.FieldRef<Minimap, Texture2D>("m_heightTexture");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOf =
            SafeAccess.FieldRef<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, bool> GeneratedOf =
            SafeAccess.FieldRef<Minimap, bool>("m_hasGenerated");
        private static Texture2D _tex;
        private static Color32[] _base;
        private static Color32[] _shown;
        //             Sea level minus ground, one value per pixel of the downsampled map. This is the
        //             array that bounds the memory the whole feature uses, and it lives only while the
        //             base is being built: once every row is painted it is dropped.
        private static float[] _heights;
        private static int _side;
        private static int _step;
        private static int _src;
        private static int _baseRow;
        private static int _maskRow;
        private static bool _changed;
        private static bool _hidden;
        private static float _next;
        //             One overlay for each of the two maps, so the large map and the small one show the
        //             same picture.
        private static RawImage _large;
        private static RawImage _small;
        private static Minimap _for;
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }
        internal static bool KeySet
        {
            get { return Key != null && Key.Value.MainKey != KeyCode.None; }
        }
        internal static bool Built
        {
            // The base counts as built only once every row has been painted, not merely once the
            // arrays exist.
            get { return _tex != null && _base != null && _baseRow >= _side; }
        }
        //             What the map actually shows right now, which the coverage test reads.
        internal static bool Showing
        {
            get { return On && !_hidden && Built; }
        }
        internal static Texture2D Texture { get { return _tex; } }

        //             Nothing happens until the map screen has been generated, because until then the
        //             world has not been drawn and there is nothing to compare a mask against.
        internal static void Tick()
        {
            // The hotkey is read before the interval check so a press is never lost to throttling.
            if (On && KeySet && Shortcuts.Down(Key.Value)
                && Player.m_localPlayer != null)
            {
                _hidden = !_hidden;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Loc.T(_hidden ? "uw_topo_off" : "uw_topo_on"));
                _next = 0f;
            }

            if (Time.time < _next) { return; }
            _next = Time.time + Every;
            Stopwatch watch = Stopwatch.StartNew();
            Work();
            double ms = watch.Elapsed.TotalMilliseconds;
            // Only the largest cost is kept, so this records the worst tick rather than an
            // average.
            if (ms > WorstTickMs) { WorstTickMs = ms; }
        }

        internal static void Toggle(bool hidden)
        {
            _hidden = hidden;
            _next = 0f;
        }

        //             Forgetting is deliberate: the cost is a full rebuild, whereas keeping a texture
        //             that belonged to another Minimap would draw over a world it never described.
        internal static void Forget()
        {
            if (_tex != null) { UnityEngine.Object.Destroy(_tex); }
            _tex = null;
            _base = null;
            _shown = null;
            _heights = null;
            _baseRow = 0;
            _maskRow = 0;
            _for = null;
            OceanPixels = 0;
        }

        private static void Work()
        {
            Minimap map = Minimap.instance;
            // Dedicated servers have no map to draw on, so nothing is built there.
            if (map == null || ZNet.instance == null || ZNet.instance.IsDedicated()
                || ZoneSystem.instance == null)
            {
                return;
            }
            if (!On || _hidden)
            {
                Show(false);
                return;
            }

            // A new Minimap instance means a new world or session; everything built for the old
            // one is thrown away first.
            if (_for != map) { Forget(); _for = map; }
            if (GeneratedOf == null || HeightOf == null || ExploredOf == null
                || !GeneratedOf(map)) { return; }

            // Start fails, and is simply retried next tick, while the heightmap texture is not
            // ready.
            if (_tex == null && !Start(map)) { return; }
            if (_baseRow < _side)
            {
                BuildRows();
                return;
            }

            // Masking waits for a complete base, since a mask over half-painted rows would show
            // blank sea.
            MaskRows(map);
            Show(true);
        }

        private static bool Start(Minimap map)
        {
            Texture2D height = HeightOf(map);
            if (height == null || map.m_textureSize <= 0) { return false; }

            _src = map.m_textureSize;
            // Integer step, rounded up, so _side never exceeds MaxSide.
            _step = Mathf.Max(1, Mathf.CeilToInt(_src / (float)MaxSide));
            // Integer division drops any remainder, so the rightmost and bottom source pixels
            // beyond _side * _step are never sampled.
            _side = _src / _step;

            //             One GetPixels for the whole heightmap rather than a GetPixel call per pixel.
            Color[] src = height.GetPixels();
            float sea = ZoneSystem.instance.m_waterLevel;
            _heights = new float[_side * _side];
            for (int y = 0; y < _side; y++)
            {
                int srow = y * _step * _src;
                for (int x = 0; x < _side; x++)
                {
                    // The red channel is treated as ground height; positive values are below sea
                    // level.
                    _heights[y * _side + x] = sea - src[srow + x * _step].r;
                }
            }

            _base = new Color32[_side * _side];
            _shown = new Color32[_side * _side];

            _tex = new Texture2D(_side, _side, TextureFormat.RGBA32, false)
            {
                name = "CysaRaSeaTopo",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // The texture starts fully transparent, so nothing shows until the mask reveals
            // explored pixels.
            _tex.SetPixels32(_shown);
            _tex.Apply(false);
            _baseRow = 0;
            _maskRow = 0;
            OceanPixels = 0;
            return true;
        }

        private static void BuildRows()
        {
            int end = Mathf.Min(_side, _baseRow + 192);
            for (int y = _baseRow; y < end; y++)
            {
                for (int x = 0; x < _side; x++)
                {
                    int i = y * _side + x;
                    float d = _heights[i];
                    // At the east and south edges the pixel's own depth stands in, giving a flat
                    // slope there.
                    float east = x + 1 < _side ? _heights[i + 1] : d;
                    float south = y + 1 < _side ? _heights[i + _side] : d;
                    Color32 c = SeaTopoMath.Paint(d, east, south);
                    _base[i] = c;
                    // OceanPixels counts only pixels Paint gave some alpha.
                    if (c.a > 0) { OceanPixels++; }
                }
            }
            _baseRow = end;
            if (_baseRow >= _side)
            {
                // Heights are dropped here; a rebuild after Forget recomputes them from the
                // heightmap.
                _heights = null;
                // Forces the first completed mask pass to upload even if no pixel differs from
                // transparent.
                _changed = true;
                Plugin.Detail("Sea topo map: built " + _side + " by " + _side + " from a " + _src
                    + " map, " + OceanPixels + " sea pixels.");
            }
        }

        //             The texture is uploaded only after a full pass that changed something, so a map
        //             that stays the same costs no upload.
        private static void MaskRows(Minimap map)
        {
            BitArray explored = ExploredOf(map);
            if (explored == null) { return; }

            int end = Mathf.Min(_side, _maskRow + RowsPerTick);
            for (int y = _maskRow; y < end; y++)
            {
                // The same step samples the explored bits as the heights, so each overlay pixel
                // follows the fog of the source pixel it came from.
                int srow = y * _step * _src;
                for (int x = 0; x < _side; x++)
                {
                    int i = y * _side + x;
                    int sp = srow + x * _step;
                    Color32 target = sp < explored.Length && explored[sp]
                        ? _base[i] : new Color32(0, 0, 0, 0);
                    Color32 now = _shown[i];
                    // Only alpha and red are compared, so a base colour differing only in green or
                    // blue would not register as a change.
                    if (now.a != target.a || now.r != target.r)
                    {
                        _shown[i] = target;
                        _changed = true;
                    }
                }
            }
            _maskRow = end;
            if (_maskRow >= _side)
            {
                _maskRow = 0;
                if (_changed)
                {
                    _changed = false;
                    _tex.SetPixels32(_shown);
                    _tex.Apply(false);
                    Uploads++;
                }
            }
        }

        private static RawImage Overlay(RawImage image, ref RawImage overlay)
        {
            // The overlay is created once per map image and reused; a null image yields whatever
            // overlay already exists.
            if (overlay != null || image == null) { return overlay; }

            GameObject go = new GameObject("CysaRaSeaTopo",
                typeof(RectTransform), typeof(RawImage));
            go.layer = image.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(image.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // First sibling draws it before the image's other children, so those stay on top.
            rect.SetAsFirstSibling();
            overlay = go.GetComponent<RawImage>();
            // Not a raycast target, so clicks still reach the map underneath.
            overlay.raycastTarget = false;
            overlay.texture = _tex;
            // Copies the map's current view so the overlay lines up before the first CenterMap.
            overlay.uvRect = image.uvRect;
            return overlay;
        }

        private static void Show(bool visible)
        {
            Minimap map = Minimap.instance;
            if (map == null) { return; }
            //             The carried map draws its own copy of this same picture, so it would otherwise
            //             appear twice whenever both were up.
            bool none = !visible || CarriedMap.Showing;
            Place(map.m_mapImageLarge, ref _large, !none);
            Place(map.m_mapImageSmall, ref _small, !none);
        }

        private static void Place(RawImage image, ref RawImage overlay, bool visible)
        {
            if (!visible)
            {
                if (overlay != null && overlay.gameObject.activeSelf)
                {
                    overlay.gameObject.SetActive(false);
                }
                return;
            }
            RawImage ov = Overlay(image, ref overlay);
            if (ov == null) { return; }
            // The texture is reassigned because Forget destroys and replaces it.
            if (ov.texture != _tex) { ov.texture = _tex; }
            if (!ov.gameObject.activeSelf) { ov.gameObject.SetActive(true); }
        }

        internal static bool OverlayShown(bool large)
        {
            RawImage ov = large ? _large : _small;
            return ov != null && ov.gameObject.activeInHierarchy
                && ov.texture == _tex && _tex != null;
        }

        //             Minimap is only asked to move its image, and the rectangle it now shows is what this
        //             overlay has to match or the coastline sits beside the fog rather than on it.
        [HarmonyPatch(typeof(Minimap), "CenterMap")]
        [HarmonyPostfix]
        private static void Follow(Minimap __instance)
        {
            if (_large != null && __instance.m_mapImageLarge != null
                && _large.gameObject.activeSelf)
            {
                // Hidden overlays are not updated here; Overlay sets uvRect only when it first
                // creates one.
                _large.uvRect = __instance.m_mapImageLarge.uvRect;
            }
            if (_small != null && __instance.m_mapImageSmall != null
                && _small.gameObject.activeSelf)
            {
                _small.uvRect = __instance.m_mapImageSmall.uvRect;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnDestroy")]
        [HarmonyPostfix]
        private static void Gone(Minimap __instance)
        {
            // The overlays are children of the destroyed map images, so only the references need
            // clearing.
            _large = null;
            _small = null;
            Forget();
        }

        internal static int Uploads;
        internal static int OceanPixels;
        //             The largest single tick cost of the whole feature, which is the number that has to
        //             stay small.
        internal static double WorstTickMs;
    }
}
