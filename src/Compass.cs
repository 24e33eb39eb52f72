// A compass bar at the top or bottom of the screen: the four quarters, and markers (other features' and, when set, the map's pins) where they lie.
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class Compass
    {
        /// <summary>
        /// Read only through On, which stays false while this option has not been set, so the bar
        /// stays hidden until then.
        /// </summary>
        internal static PlayerOption<bool> Enabled;
        /// <summary>
        /// Only the exact value "Bottom" puts the bar at the bottom of the screen; any other value,
        /// or no option at all, keeps it at the top.
        /// </summary>
        internal static PlayerOption<string> Position;
        internal static PlayerOption<bool> Markers;
        /// <summary>
        /// A horizontal distance in metres for the map's pins. A negative value counts as 0, and
        /// 300 is used while the option is not set.
        /// </summary>
        internal static PlayerOption<float> MarkerRange;

        /// <summary>
        /// A marker's x on the bar is off / HalfView * (Width / 2), so a marker 45 degrees right of
        /// the view sits 150 units right of the middle.
        /// </summary>
        private const float Width = 600f;
        private const float Height = 44f;
        /// <summary>
        /// Anchor and pivot are set to the same edge, so this negative value hangs the bar 24 units
        /// below the top edge, and BottomY lifts it 150 units above the bottom edge.
        /// </summary>
        private const float TopY = -24f;
        private const float BottomY = 150f;
        // The bar shows a half circle: 90 degrees either way of where the camera looks.
        private const float HalfView = 90f;
        private const float IconSize = 22f;
        /// <summary>
        /// Caps only the map's pins on each tick; markers from SetMarker are never capped.
        /// </summary>
        private const int MostPins = 40;

        /// <summary>
        /// A marker kept by id until it is removed. Distance asks for a metres label, and Hover is
        /// text shown above that label.
        /// </summary>
        private sealed class Marker
        {
            public Vector3 At;
            public Sprite Icon;
            public Color Colour;
            public bool Distance;
            public string Hover;
        }

        /// <summary>
        /// One reusable slot on the bar. Slots are filled by index on each tick, and any left over
        /// are hidden.
        /// </summary>
        private sealed class Shown
        {
            public GameObject Root;
            public Image Icon;
            public Text Label;
        }

        /// <summary>
        /// Keyed by id, so setting the same id again replaces the old marker in place instead of
        /// adding a second one.
        /// </summary>
        private static readonly Dictionary<string, Marker> Placed = new Dictionary<string, Marker>(StringComparer.Ordinal);
        private static readonly List<Shown> Drawn = new List<Shown>();
        private static readonly string[] Quarters = { "N", "E", "S", "W" };
        /// <summary>
        /// Index i matches Quarters[i] and the bearing i * 90, so N sits at 0, E at 90, S at 180
        /// and W at 270.
        /// </summary>
        private static readonly Text[] QuarterTexts = new Text[4];

        private static GameObject _bar;
        private static RectTransform _rect;
        // The side the bar was last put on: 0 top, 1 bottom, -1 not yet.
        private static int _side = -1;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        // Whether the map's own pins are wanted on the bar, so MapMarkers asks for them with the map closed too.
        internal static bool WantsMapMarkers
        {
            get { return On && Markers != null && Markers.Value && Player.m_localPlayer != null; }
        }

        // Where the bar is. Null until it is built, which needs the game loaded and the HUD there.
        internal static RectTransform LayoutRect
        {
            get { return _bar != null ? _rect : null; }
        }

        // The game's own icon for a pin of that kind, or null where the map has none.
        internal static Sprite PinIcon(Minimap.PinType type)
        {
            return Minimap.instance != null ? Minimap.instance.GetSprite(type) : null;
        }

        /// <summary>
        /// A null or empty id is ignored. The position is in world space, and the marker is drawn
        /// only while a local player exists.
        /// </summary>
        internal static void SetMarker(string id, Vector3 at, Sprite icon, Color colour, bool distance, string hover = null)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Marker marker;
            if (!Placed.TryGetValue(id, out marker))
            {
                marker = new Marker();
                Placed[id] = marker;
            }
            marker.At = at;
            marker.Icon = icon;
            marker.Colour = colour;
            marker.Distance = distance;
            marker.Hover = hover;
        }

        internal static void RemoveMarker(string id)
        {
            if (id != null)
            {
                Placed.Remove(id);
            }
        }

        // Every marker whose id begins with the prefix.
        internal static void RemoveMarkers(string prefix)
        {
            if (prefix == null)
            {
                return;
            }
            // The ids are gathered first because removing keys from a Dictionary while enumerating
            // its Keys throws.
            List<string> gone = new List<string>();
            foreach (string id in Placed.Keys)
            {
                if (id.StartsWith(prefix, StringComparison.Ordinal))
                {
                    gone.Add(id);
                }
            }
            foreach (string id in gone)
            {
                Placed.Remove(id);
            }
        }

        // Each frame, after the game's own HUD.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void Tick()
        {
            Player player = Player.m_localPlayer;
            Camera eye = Utils.GetMainCamera();
            // When any of these is missing, the bar is hidden and never destroyed, so it can be
            // shown again later without being rebuilt.
            if (!On || player == null || eye == null || Hud.instance == null || Hud.instance.m_rootObject == null
                || GUIManager.IsHeadless())
            {
                if (_bar != null && _bar.activeSelf)
                {
                    _bar.SetActive(false);
                }
                return;
            }
            // If GUIManager is not there yet, Build fails and is tried again on the next frame.
            if (_bar == null && !Build())
            {
                return;
            }
            if (!_bar.activeSelf)
            {
                _bar.SetActive(true);
            }
            bool bottom = Position != null && Position.Value == "Bottom";
            int side = bottom ? 1 : 0;
            // The anchors change only when the side changes. Build sets _side to -1, so a fresh
            // bar is always placed on its first tick.
            if (_side != side)
            {
                _side = side;
                Vector2 anchor = bottom ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
                _rect.anchorMin = anchor;
                _rect.anchorMax = anchor;
                _rect.pivot = anchor;
                _rect.anchoredPosition = new Vector2(0f, bottom ? BottomY : TopY);
            }

            Vector3 look = eye.transform.forward;
            // Atan2(x, z) gives 0 when looking along +z and 90 when looking along +x; for example,
            // a look of (1, 0, 1) gives a yaw of 45.
            float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++)
            {
                // DeltaAngle returns the signed shortest difference. With a yaw of 45, N gets -45
                // and E gets 45, while S gets 135 and W gets -135, and Place hides those last two.
                Place(QuarterTexts[i].rectTransform, Mathf.DeltaAngle(yaw, i * 90f));
            }

            Vector3 from = player.transform.position;
            // The next free slot, shared by both loops, so the map's pins take the slots after the
            // feature markers.
            int used = 0;
            foreach (Marker marker in Placed.Values)
            {
                used = Draw(used, from, yaw, marker.At, marker.Icon, marker.Colour, marker.Distance, marker.Hover);
            }
            if (Markers != null && Markers.Value && Minimap.instance != null)
            {
                float range = MarkerRange != null ? Mathf.Max(0f, MarkerRange.Value) : 300f;
                int pins = 0;
                foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                {
                    // pins also counts pins that passed the filters but lay behind the camera, so
                    // fewer than MostPins may actually appear.
                    if (pins >= MostPins)
                    {
                        break;
                    }
                    // The player's own pin is left out. Pins with no icon, or farther than range
                    // on the ground plane, are left out as well.
                    if (pin == null || pin.m_icon == null || pin.m_type == Minimap.PinType.Player
                        || Utils.DistanceXZ(pin.m_pos, from) > range)
                    {
                        continue;
                    }
                    string name = Localization.instance != null ? Localization.instance.Localize(pin.m_name) : pin.m_name;
                    used = Draw(used, from, yaw, pin.m_pos, pin.m_icon, Color.white, true, name);
                    pins++;
                }
            }
            // Hides slots that a busier earlier tick used but this one did not fill.
            for (int i = used; i < Drawn.Count; i++)
            {
                if (Drawn[i].Root != null && Drawn[i].Root.activeSelf)
                {
                    Drawn[i].Root.SetActive(false);
                }
            }
        }

        // One marker on the bar when it lies within the half circle ahead; the next free slot.
        private static int Draw(int used, Vector3 from, float yaw, Vector3 at, Sprite icon, Color colour, bool distance, string hover)
        {
            Vector3 way = at - from;
            // Flattened, so height affects neither the bearing nor the metres shown, which are
            // horizontal.
            way.y = 0f;
            // Anything within 0.1 m horizontally is skipped, since it has no usable bearing.
            if (way.sqrMagnitude < 0.01f)
            {
                return used;
            }
            float bearing = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
            float off = Mathf.DeltaAngle(yaw, bearing);
            if (Mathf.Abs(off) > HalfView)
            {
                return used;
            }
            // Slots are made only when needed. If one cannot be made, this marker is dropped for
            // the tick and used stays the same.
            while (Drawn.Count <= used)
            {
                Shown made = MakeShown();
                if (made == null)
                {
                    return used;
                }
                Drawn.Add(made);
            }
            Shown shown = Drawn[used];
            if (!shown.Root.activeSelf)
            {
                shown.Root.SetActive(true);
            }
            Place((RectTransform)shown.Root.transform, off);
            shown.Icon.sprite = icon;
            // The Image is turned off when there is no sprite, since a UI Image without a sprite
            // draws a plain rectangle.
            shown.Icon.enabled = icon != null;
            shown.Icon.color = colour;
            // For example, hover "Camp" at 1234 m gives "Camp" on one line and the kilometre text
            // with "1.2" on the line below it.
            string label = distance ? Metres(way.magnitude) : "";
            if (!string.IsNullOrEmpty(hover))
            {
                label = label.Length > 0 ? hover + "\n" + label : hover;
            }
            shown.Label.text = label;
            return used + 1;
        }

        private static string Metres(float metres)
        {
            // From 1000 m up, kilometres are shown with one decimal in the invariant culture, so
            // 1234 gives "1.2". Below that, metres are rounded, so 999.6 shows as 1000 metres
            // rather than 1.0 km.
            return metres >= 1000f
                ? Loc.T("compass_km", (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                : Loc.T("compass_metres", Mathf.RoundToInt(metres));
        }

        // Straight ahead is the bar's middle; the edges are HalfView either way.
        private static void Place(RectTransform rect, float off)
        {
            // An off of 135 is hidden here; an off of exactly 90 is still shown at the bar's edge.
            bool seen = Mathf.Abs(off) <= HalfView;
            if (rect.gameObject.activeSelf != seen)
            {
                rect.gameObject.SetActive(seen);
            }
            // For example, an off of -90 puts the item at -300, the left end of the bar.
            rect.anchoredPosition = new Vector2(off / HalfView * (Width * 0.5f), 0f);
        }

        private static bool Build()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null)
            {
                return false;
            }
            // Parented under the HUD root, so the bar also disappears whenever that root is
            // inactive.
            _bar = new GameObject("CysaRa_Compass", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _rect = (RectTransform)_bar.transform;
            _rect.SetParent(Hud.instance.m_rootObject.transform, false);
            _rect.sizeDelta = new Vector2(Width, Height);
            Image back = _bar.GetComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.35f);
            back.raycastTarget = false;
            Vector2 middle = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 4; i++)
            {
                // N is drawn in a reddish colour so north stands out, and the other three use the
                // game's orange.
                GameObject quarter = gui.CreateText(Quarters[i], _rect, middle, middle, Vector2.zero, gui.AveriaSerifBold, 20,
                    i == 0 ? new Color(1f, 0.55f, 0.45f, 1f) : gui.ValheimOrange, true, Color.black, 30f, 30f, false);
                QuarterTexts[i] = quarter.GetComponent<Text>();
                QuarterTexts[i].alignment = TextAnchor.MiddleCenter;
            }
            // A new bar means new slots, placed on its side on the next tick.
            Drawn.Clear();
            _side = -1;
            return true;
        }

        /// <summary>
        /// Returns null when there is no GUIManager or no bar, which makes Draw drop the marker for
        /// that tick.
        /// </summary>
        private static Shown MakeShown()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || _rect == null)
            {
                return null;
            }
            Vector2 middle = new Vector2(0.5f, 0.5f);
            GameObject root = new GameObject("Marker", typeof(RectTransform));
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(_rect, false);
            rect.anchorMin = middle;
            rect.anchorMax = middle;
            rect.sizeDelta = new Vector2(IconSize, IconSize);
            GameObject picture = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform pictureRect = (RectTransform)picture.transform;
            pictureRect.SetParent(rect, false);
            pictureRect.sizeDelta = new Vector2(IconSize, IconSize);
            Image icon = picture.GetComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // The label sits one IconSize below the icon's centre and is 140 wide, so a hover line
            // and a distance line fit beneath it.
            GameObject words = gui.CreateText("", rect, middle, middle, new Vector2(0f, -IconSize), gui.AveriaSerif, 12,
                gui.ValheimBeige, true, Color.black, 140f, 30f, false);
            Text label = words.GetComponent<Text>();
            label.alignment = TextAnchor.UpperCenter;
            label.raycastTarget = false;
            return new Shown { Root = root, Icon = icon, Label = label };
        }
    }
}
