using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets roads be drawn on an open carried map: hold the paint key and drag over the map to draw a
    /// road, right-click to rub a whole one out. Everything here only runs while a carried map is open
    /// with road painting allowed, so an ordinary game is untouched.
    /// </summary>
    [HarmonyPatch]
    internal static class CarriedMapRoads
    {
        private const float Thickness = 3f;             // GUI pixels

        private static readonly Color Ink = new Color(0.27f, 0.13f, 0.05f, 0.9f);
        private static readonly Color WetInk = new Color(0.55f, 0.22f, 0.08f, 0.95f);   // the stroke still being drawn

        // Strokes are redrawn from the world every frame so they stay put while the map pans and zooms,
        // so the pool of bars is kept across frames instead of rebuilt.
        private static readonly List<Image> Segments = new List<Image>();

        private static readonly List<Vector4> SegmentShapes = new List<Vector4>();  // x, y, length, angle
        private static readonly List<Color> SegmentColours = new List<Color>();
        private static readonly List<bool> SegmentShown = new List<bool>();

        // Which hint text and language it was made for, so any change rebuilds it instead of
        // building it again every frame.
        private static bool _hintWatched;
        private static string _hintLanguage;
        private static string _hintText;

        private static readonly int PaintOnPaperTiming = Timing.Part("Carried map roads after Minimap.Update");
        private static List<Vector3> _drawing;          // the stroke in progress, sampled in world space
        private static RectTransform _root;
        private static Minimap _from;
        private static bool _was;
        private static bool _toldFull;
        private static TextMeshProUGUI _hint;           // the word on the map saying what the key does
        private static Minimap _hintFrom;               // the map the hint was built for
        private static bool _loggedOff;
        private static bool _loggedOn;

        // Needs carried maps allowed and road painting switched on.
        internal static bool Allowed
        {
            get { return CarriedMap.Allowed && Plugin.CarriedMapRoads != null && Plugin.CarriedMapRoads.Value; }
        }

        // The map is open, wants painting, and either a stroke is in hand or the key is down. Nothing on
        // the map reacts to a click while this holds, so the key is never fighting the game's own use of it.
        internal static bool Painting
        {
            get { return Allowed && CarriedMap.Showing && (_drawing != null || KeyHeld()); }
        }

        private static bool KeyHeld()
        {
            ConfigEntry<KeyboardShortcut> entry = Plugin.PaintRoadKey;
            if (entry == null) return false;
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None || !Keys.Held(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Keys.Held(modifier)) return false;
            return true;
        }

        // Map fraction -> world metres, so a stroke stored in world space lands where it is drawn.
        private static Vector3 MapToWorld(Minimap map, float mx, float my)
        {
            // Example: with a texture size of 2048 and pixel size 12, fraction 0.5 maps to 0
            // metres and fraction 1 to 12288 metres.
            float half = map.m_textureSize / 2;
            float x = (mx * map.m_textureSize - half) * map.m_pixelSize;
            float z = (my * map.m_textureSize - half) * map.m_pixelSize;
            return new Vector3(x, 0f, z);
        }

        private static Vector2 WorldToGui(Minimap map, Vector3 world, Rect uv, Rect rect)
        {
            float half = map.m_textureSize / 2;
            float pixelX = world.x / map.m_pixelSize + half;
            float pixelZ = world.z / map.m_pixelSize + half;
            float mx = pixelX / map.m_textureSize;          // 0..1 over the whole texture
            float my = pixelZ / map.m_textureSize;
            // Measures from the bottom-left of the image rect, matching the zero anchor and pivot
            // of the root.
            return new Vector2((mx - uv.xMin) / uv.width * rect.width,
                               (my - uv.yMin) / uv.height * rect.height);
        }

        // World metres across one GUI pixel at the current scroll/zoom, so a drag records spacing that
        // reads the same however far in the map has been zoomed.
        private static float WorldPerPixel(Minimap map)
        {
            RawImage img = map.m_mapImageLarge;
            // A zero-width image gives 1 metre per pixel instead of dividing by zero.
            if (img == null || img.rectTransform.rect.width <= 0f) return 1f;
            return img.uvRect.width * map.m_textureSize * map.m_pixelSize / img.rectTransform.rect.width;
        }

        private static bool PointerWorld(Minimap map, out Vector3 world)
        {
            world = Vector3.zero;
            RawImage img = map.m_mapImageLarge;
            RectTransform imgRect = img != null ? img.transform as RectTransform : null;
            if (imgRect == null) return false;

            Vector2 screen = ZInput.pointerPosition;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(imgRect, screen, null, out Vector2 local)) return false;
            Rect imgBounds = imgRect.rect;
            Vector2 normalised = new Vector2((local.x - imgBounds.x) / imgBounds.width,
                                             (local.y - imgBounds.y) / imgBounds.height);
            // Points outside the visible image are refused, so drawing and erasing only react over
            // the map itself.
            if (normalised.x < 0f || normalised.x > 1f || normalised.y < 0f || normalised.y > 1f) return false;

            Rect uv = img.uvRect;
            world = MapToWorld(map, uv.xMin + normalised.x * uv.width,
                                    uv.yMin + normalised.y * uv.height);
            return true;
        }

        private static int Points()
        {
            int count = 0;
            foreach (List<Vector3> route in CarriedMap.Routes) count += route.Count;
            return count;
        }

        private static void Add(Minimap map)
        {
            if (!PointerWorld(map, out Vector3 here)) return;

            // Keep roughly a constant number of map pixels between points, however far in the map is zoomed.
            float spacing = Mathf.Max(4f, WorldPerPixel(map) * 6f);
            // Example: at a world-per-pixel of 2, spacing is max(4, 12) = 12 metres, so points
            // land about six GUI pixels apart at any zoom.
            if (_drawing.Count > 0 && Vector3.Distance(_drawing[_drawing.Count - 1], here) < spacing) return;

            // Enough is drawn: the new point is dropped.
            if (Points() + _drawing.Count >= 300)
            {
                Full();
                return;
            }
            _drawing.Add(here);
        }

        private static void Full()
        {
            // Only the first refusal in a row shows the message; Erase and closing the map clear
            // the flag so it can be said again.
            if (_toldFull) return;
            _toldFull = true;
            Player player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, Loc.T("carto_road_full"));
        }

        private static void Erase(Minimap map)
        {
            if (!PointerWorld(map, out Vector3 here)) return;

            // A stroke is removed whole, by catching any piece of it under the cursor: there is no
            // erasing of half a road, that would end with two dead ends.
            float reach = Mathf.Max(8f, WorldPerPixel(map) * 12f);
            int nearest = -1;
            float closest = reach;
            for (int i = 0; i < CarriedMap.Routes.Count; i++)
                foreach (Vector3 point in CarriedMap.Routes[i])
                {
                    float distance = Vector3.Distance(point, here);
                    if (distance < closest) { closest = distance; nearest = i; }
                }

            if (nearest < 0) return;
            // Removing by index shifts later routes down, so segment pool slots are simply
            // reassigned by Draw on the next frame.
            CarriedMap.Routes.RemoveAt(nearest);
            // The cap lets one more stroke in again, so say it once more if that is what happens next.
            _toldFull = false;
        }

        private static void Handle(Minimap map)
        {
            bool mirrorframedown = KeyHeld();

            // Holding the key pauses the map's own handling of the mouse.
            if (mirrorframedown)
            {
                // Called every frame the key is held, before reading the mouse, so the map's own
                // click handling stays paused for the whole stroke.
                map.PauseUpdateTemporarily();

                if (Input.GetMouseButtonDown(1)) Erase(map);
                // A stroke starts only on the press frame, so holding the button and then pressing
                // the key does not begin one.
                if (Input.GetMouseButtonDown(0) && _drawing == null) _drawing = new List<Vector3>();
                if (_drawing != null && Input.GetMouseButton(0)) Add(map);
            }

            // Released: keep it if it got as far as a line, throw away a single point that would be a
            // dot and nothing more.
            if (_drawing == null || (mirrorframedown && Input.GetMouseButton(0))) return;
            // A finished stroke is silently discarded when 24 routes are already saved or it has
            // fewer than two points.
            if (_drawing.Count >= 2 && CarriedMap.Routes.Count < 24)
                CarriedMap.Routes.Add(_drawing);
            _drawing = null;
        }

        private static RectTransform Root(Minimap map)
        {
            // One pool per map, so the two maps never share segments whose shape one would clobber for
            // the other. Made under the large map's pin root.
            if (map != _from)
            {
                _from = map;
                _root = null;
                Segments.Clear();
                SegmentShapes.Clear();
                SegmentColours.Clear();
                SegmentShown.Clear();
            }
            // A destroyed root compares equal to null in Unity, so it is rebuilt under the current
            // map.
            if (_root != null) return _root;

            RectTransform parent = map.m_pinRootLarge;
            if (parent == null) return null;

            // Zero anchors, pivot and size put the root's origin at the bottom-left corner of the
            // pin root, the origin WorldToGui measures from.
            GameObject root = new GameObject("CysaRaRoads", typeof(RectTransform));
            _root = root.GetComponent<RectTransform>();
            _root.SetParent(parent, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.zero;
            _root.pivot = Vector2.zero;
            _root.sizeDelta = Vector2.zero;
            _root.anchoredPosition = Vector2.zero;
            _root.SetAsFirstSibling();          // under the pins, so a marker is always the thing on top
            return _root;
        }

        private static Image Piece(int index)
        {
            // Grows the pool up to the index needed; pieces are only ever added, never destroyed,
            // and reused across frames.
            while (Segments.Count <= index)
            {
                GameObject piece = new GameObject("CysaRaRoad", typeof(RectTransform), typeof(Image));
                RectTransform rect = piece.GetComponent<RectTransform>();
                rect.SetParent(_root, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);
                Image image = piece.GetComponent<Image>();
                image.raycastTarget = false;
                Segments.Add(image);
                // NaN and a negative colour can never equal a real shape or colour, so the first
                // use of a new piece always applies both.
                SegmentShapes.Add(new Vector4(float.NaN, 0f, 0f, 0f));
                SegmentColours.Add(new Color(-1f, -1f, -1f, -1f));
                SegmentShown.Add(piece.activeSelf);
            }
            return Segments[index];
        }

        // A thin bar between each consecutive pair of points, so the line lands between the points the
        // way it was dragged rather than at each one.
        private static int Stroke(Minimap map, List<Vector3> route, Rect uv, Rect rect, int used, Color colour)
        {
            for (int i = 1; i < route.Count; i++)
            {
                Vector2 a = WorldToGui(map, route[i - 1], uv, rect);
                Vector2 b = WorldToGui(map, route[i], uv, rect);
                float length = Vector2.Distance(a, b);
                // Pairs under half a GUI pixel apart are skipped without using a slot, so heavily
                // zoomed-out strokes use fewer bars.
                if (length < 0.5f) continue;

                Image piece = Piece(used);
                if (piece == null) break;

                if (SegmentColours[used] != colour) { SegmentColours[used] = colour; piece.color = colour; }

                // Only placed, sized and turned when one differs from last frame. The map only moves
                // while it is being panned or zoomed, so they would be recomputed identically almost
                // every frame.
                Vector2 centre = (a + b) * 0.5f;
                Vector2 delta = b - a;
                float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
                Vector4 shape = new Vector4(centre.x, centre.y, length, angle);
                if (SegmentShapes[used] != shape)
                {
                    SegmentShapes[used] = shape;
                    RectTransform rectTransform = piece.rectTransform;
                    rectTransform.anchoredPosition = centre;
                    rectTransform.sizeDelta = new Vector2(length, Thickness);
                    rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
                }

                Show(used, true);
                used++;
            }
            return used;
        }

        private static void Draw(Minimap map)
        {
            RawImage img = map.m_mapImageLarge;
            if (img == null || Root(map) == null) { Hide(); return; }

            Rect uv = img.uvRect;
            Rect rect = img.rectTransform.rect;
            int used = 0;
            foreach (List<Vector3> route in CarriedMap.Routes) used = Stroke(map, route, uv, rect, used, Ink);
            if (_drawing != null) used = Stroke(map, _drawing, uv, rect, used, WetInk);

            // Any pooled bars beyond those used this frame are hidden, which covers erased routes
            // and shorter strokes.
            for (int i = used; i < Segments.Count; i++) Show(i, false);
        }

        private static void Show(int index, bool on)
        {
            Image seg = Segments[index];
            // Checks the real active state as well as the cached flag, so something else toggling
            // the object is still corrected.
            if (seg == null || (SegmentShown[index] == on && seg.gameObject.activeSelf == on)) return;
            SegmentShown[index] = on;
            seg.gameObject.SetActive(on);
        }

        private static void Hide()
        {
            for (int i = 0; i < Segments.Count; i++) Show(i, false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "Update")]
        private static void PaintOnPaper(Minimap __instance)
        {
            long start = Timing.Begin();
            try
            {
            if (__instance == null) return;

            // Logged at most once per session, however often the map opens.
            if (CarriedMap.Showing && !Allowed && !_loggedOff)
            {
                _loggedOff = true;
                Plugin.Log.LogInfo("A carried map is open but road painting is off here. It needs both Carried maps and Paint roads on carried maps on, which the host sets, so no road hint is shown.");
            }

            if (!CarriedMap.Showing || !Allowed)
            {
                if (_was)
                {
                    _was = false;
                    _drawing = null;
                    _toldFull = false;
                    Hide();
                }
                ShowHint(__instance, null);
                return;
            }
            // The flag records the first open frame so closing can tidy up exactly once.
            if (!_was) { _was = true; _toldFull = false; }

            KeyboardShortcut shortcut = Plugin.PaintRoadKey != null ? Plugin.PaintRoadKey.Value : KeyboardShortcut.Empty;
            if (!_loggedOn)
            {
                _loggedOn = true;
                Plugin.Log.LogInfo(shortcut.MainKey == KeyCode.None
                    ? "A carried map is open with road painting on, but the Paint road key is empty, so there is no way to draw and no hint is shown."
                    : "A carried map is open with road painting on. Hold " + shortcut + " and drag with the left mouse button to draw, and the hint says so on the map.");
            }
            // The hint is only shown with the key bound; without one there is nothing to say.
            ShowHint(__instance, shortcut.MainKey == KeyCode.None ? null : HintText(shortcut));

            Handle(__instance);
            Draw(__instance);
            }
            finally
            {
                Timing.Add(PaintOnPaperTiming, start);
            }
        }

        private static string HintText(KeyboardShortcut shortcut)
        {
            string language = Loc.Current();
            if (!_hintWatched && Plugin.PaintRoadKey != null)
            {
                _hintWatched = true;
                // A rebind rebuilds the hint on the next frame instead of showing the old shortcut.
                Plugin.PaintRoadKey.SettingChanged += (_, __) => _hintText = null;
            }
            // Rebuilt when a rebind clears the cached text or the language changes; otherwise the
            // same string is returned each frame.
            if (_hintText == null || !_hintWatched || language != _hintLanguage)
            {
                _hintLanguage = language;
                _hintText = Loc.T("carto_paint_on", shortcut.ToString());
            }
            return _hintText;
        }

        // A word on the map saying what the key is for instead of leaving somebody to find the
        // configuration entry. Shown while the map is open so it can never be missed.
        private static void ShowHint(Minimap map, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (_hint != null && _hint.gameObject.activeSelf) _hint.gameObject.SetActive(false);
                return;
            }
            if (map != _hintFrom || _hint == null)
            {
                _hintFrom = map;
                _hint = null;   // the map has changed, so the old instance can go with it
                GameObject larger = map.m_largeRoot;
                if (larger == null) return;

                GameObject hintObject = new GameObject("CysaRaRoadHint", typeof(RectTransform)) { layer = larger.layer };
                RectTransform hintRect = hintObject.GetComponent<RectTransform>();
                hintRect.SetParent(larger.transform, false);
                // Along the bottom edge rather than the middle, so it never covers the part of the map
                // being looked at.
                hintRect.anchorMin = new Vector2(0.5f, 0f);
                hintRect.anchorMax = new Vector2(0.5f, 0f);
                hintRect.pivot = new Vector2(0.5f, 0f);
                hintRect.sizeDelta = new Vector2(1400f, 32f);
                hintRect.anchoredPosition = new Vector2(0f, 70f);

                _hint = hintObject.AddComponent<TextMeshProUGUI>();
                TMP_Text biome = map.m_biomeNameLarge;
                if (biome != null) { _hint.font = biome.font; _hint.fontSharedMaterial = biome.fontSharedMaterial; }
                _hint.fontSize = 20f;
                _hint.alignment = TextAlignmentOptions.Center;
                _hint.color = new Color(1f, 0.92f, 0.75f, 1f);
                _hint.raycastTarget = false;   // it is on top of the map, and must not take its clicks
            }
            if (_hint.text != text) _hint.text = text;
            if (!_hint.gameObject.activeSelf) _hint.gameObject.SetActive(true);
            Transform hintTransform = _hint.transform;
            // Moved to the last sibling only when needed, so it draws above the map and anything
            // added after it.
            if (hintTransform.parent != null && hintTransform.GetSiblingIndex() != hintTransform.parent.childCount - 1) hintTransform.SetAsLastSibling();
        }

        // A click now means paint, so it must not also place a pin, and a right-click must not remove
        // the pin under the cursor, which is what it does on its own.
        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static bool NoPinWhilePainting()
        {
            // Returns false to skip the game's method while Painting holds, including mid-stroke
            // after the key is released.
            return !Painting;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        private static bool NoNewPinWhilePainting()
        {
            return !Painting;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        private static bool RightClickRubsOutRoads()
        {
            return !Painting;
        }
    }
}
