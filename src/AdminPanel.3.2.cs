/*
 * Serves the settings window for this mod and for mods built on it. It writes values as JSON, and
 * it keeps the window's size and its folded groups per player in PlayerPrefs, reading each only
 * when the player key changes. Corner and edge grips feed drag deltas into Grow, which clamps the
 * shared _size to the room around the panel; Settle then places the panel, saves the size and
 * redraws. Settings are sorted into groups: built-in SettingFeatures first, then groups other mods
 * add through AddGroup, which clears the cached key map. Each group's switch decides whether its
 * settings read as on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa.Api;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The window for configuring this mod and the mods built on it. Its size and
    /// the groups a player folds are remembered per player.
    /// </summary>
    internal static partial class AdminPanel
    {
        /// <summary>Writes a value as JSON: text, true/false, numbers, and nested
        /// dictionaries and lists; anything else as its invariant text.</summary>
        private static void WriteJson(StringBuilder text, object value)
        {
            // A null value becomes the bare literal null rather than a quoted empty string.
            if (value == null)
            {
                text.Append("null");
                return;
            }
            string word = value as string;
            if (word != null)
            {
                WriteString(text, word);
                return;
            }
            // Only bool, double and int are written as bare JSON values. A float or long is not
            // matched by these checks, so it reaches the last line and is written as quoted text.
            if (value is bool)
            {
                text.Append((bool)value ? "true" : "false");
                return;
            }
            if (value is double)
            {
                // The round-trip format writes enough digits for the same double to be read back,
                // and invariant culture keeps the decimal point a dot under any locale.
                text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is int)
            {
                text.Append(((int)value).ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Only an object that is a Dictionary<string, object> or a List<object> is written as
            // a structure. A dictionary or list with other type arguments fails these casts and
            // ends up as its quoted text.
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                text.Append('{');
                // The first flag puts a comma between pairs but none before the first. Keys come
                // out in the dictionary's enumeration order.
                bool first = true;
                foreach (KeyValuePair<string, object> pair in map)
                {
                    if (!first) text.Append(',');
                    first = false;
                    WriteString(text, pair.Key);
                    text.Append(':');
                    WriteJson(text, pair.Value);
                }
                text.Append('}');
                return;
            }
            List<object> list = value as List<object>;
            if (list != null)
            {
                text.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) text.Append(',');
                    WriteJson(text, list[i]);
                }
                text.Append(']');
                return;
            }
            // Any other type falls back to its invariant-culture text, written as a JSON string.
            WriteString(text, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Writes text as a quoted JSON string, escaping quotes,
        /// backslashes and control characters.</summary>
        private static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            // A null string is written as "", an empty quoted string.
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '"':
                        text.Append("\\\"");
                        continue;
                    case '\\':
                        text.Append("\\\\");
                        continue;
                    case '\n':
                        text.Append("\\n");
                        continue;
                    case '\r':
                        text.Append("\\r");
                        continue;
                    case '\t':
                        text.Append("\\t");
                        continue;
                }
                if (c < ' ')
                    text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else
                    text.Append(c);
            }
            text.Append('"');
        }

        /// <summary>
        /// The sprite is built once on first use and then served from _grip.
        /// </summary>
        private static Sprite GripSprite
        {
            get { return _grip != null ? _grip : (_grip = MakeGrip()); }
        }

        private static float BodyWidth
        {
            // The body is the panel width less 36 units of margin, never under 300. A panel 1200
            // wide gives 1164.
            get { return Mathf.Max(300f, _size.x - 36f); }
        }

        /// <summary>Each pane's share of the body width.</summary>
        private static float ModsWidth
        {
            // With a body of 1164, 1164 × 0.27 = 314.28, which clamps to 290.
            get { return Mathf.Clamp(BodyWidth * 0.270f, 180f, 290f); }
        }

        private static float DetailsWidth
        {
            // With a body of 1164, 1164 × 0.36 = 419.04, which is inside the 290–420 range and
            // kept as it is.
            get { return Mathf.Clamp(BodyWidth * 0.360f, 290f, 420f); }
        }
        private static float BoardCellWidth
        {
            // Six cells share the body after 300 units for the other content. A body of 1164 gives
            // 144, clamped to 112. At the smallest panel, 820 wide, the body is 784 and each cell
            // gets (784 − 300) / 6 ≈ 80.7.
            get { return Mathf.Clamp((BodyWidth - 300f) / 6f, 62f, 112f); }
        }

        private static bool Narrow
        {
            // A body under 1000 means a panel under 1036 units wide.
            get { return BodyWidth < 1000f; }
        }

        /// <summary>Saved per player id, so each character gets the size they like;
        /// a setup without a profile yet keeps one seat of its own.</summary>
        private static string SizeKey()
        {
            // Falls back to the shared "any" seat when there is no game, no profile, a player id
            // of 0, or any exception while asking.
            string who = "any";
            try
            {
                PlayerProfile player = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (player != null && player.GetPlayerID() != 0L) who = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                who = "any";
            }
            return SizePrefix + who;
        }

        private static void LoadSize()
        {
            string key = SizeKey();
            // The stored size is reread only when the player key changes. A size dragged during
            // the session is therefore kept across openings for the same player, and switching
            // characters loads theirs.
            if (key == _sizeOwner) return;
            _sizeOwner = key;
            // The default size is set first, so a missing or unreadable stored value leaves the
            // default in place.
            _size = new Vector2(Width, Height);
            try
            {
                string[] parts = PlayerPrefs.GetString(key, "").Split(',');
                float width, height;
                // The value must be exactly "width,height", with both parts parsing and above 1.
                // The width is then raised to at least 820 and the height to at least MinHeight,
                // so "600,500" loads as 820 wide.
                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                    && width > 1f && height > 1f)
                    _size = new Vector2(Mathf.Max(820f, width), Mathf.Max(MinHeight, height));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read the admin panel size: " + e.Message);
            }
        }

        private static void SaveSize()
        {
            try
            {
                _sizeOwner = SizeKey();
                // Sets _sizeOwner to the written key, so LoadSize treats the saved size as already
                // loaded. The size is stored as whole numbers.
                PlayerPrefs.SetString(_sizeOwner,
                    Mathf.RoundToInt(_size.x).ToString(CultureInfo.InvariantCulture) + ","
                    + Mathf.RoundToInt(_size.y).ToString(CultureInfo.InvariantCulture));
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not save the admin panel size: " + e.Message);
            }
        }

        private static Vector2 Fitted(RectTransform panel, Vector2 want)
        {
            // With no parent rect the limit is a generous 4000 either way.
            float maxWidth = 4000f, maxHeight = 4000f;
            RectTransform room = panel != null ? panel.parent as RectTransform : null;
            if (room != null)
            {
                Rect rect = PanelScale.Room(room);
                // The room is measured in its own units while _size is in panel units, so the room
                // is divided by the panel's scale multiplier, floored at 0.25. A 1920-wide room at
                // scale 1 allows (1920 − 24) / 1 = 1896.
                float scale = Mathf.Max(0.25f, PanelScale.Multiplier(panel));
                if (rect.width > 1f && rect.height > 1f)
                {
                    // The maximums are floored at the minimums, so the Clamp below never gets a
                    // maximum under its minimum.
                    maxWidth = Mathf.Max(820f, (rect.width - 24f) / scale);
                    maxHeight = Mathf.Max(MinHeight, (rect.height - 24f) / scale);
                }
            }
            return new Vector2(Mathf.Clamp(want.x, 820f, maxWidth), Mathf.Clamp(want.y, MinHeight, maxHeight));
        }

        private static void Grow(RectTransform panel, Vector2 screenDelta)
        {
            if (panel == null) return;
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            // Converts the pointer's screen movement into panel units. For example, a 100-pixel
            // drag with a canvas scale factor of 2 and a panel scale of 1 becomes 50 units.
            float factor = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            float scale = panel.localScale.x > 0.01f ? panel.localScale.x : 1f;
            Vector2 delta = screenDelta / (factor * scale);
            Vector2 old = _size;
            // Screen y grows upward, so a downward drag gives a negative delta, and subtracting it
            // makes the panel taller.
            Vector2 next = Fitted(panel, new Vector2(_size.x + delta.x, _size.y - delta.y));
            RectTransform room = panel.parent as RectTransform;
            if (room != null)
            {
                Rect rect = PanelScale.Room(room);
                Vector3[] corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so left is
                // the bottom-left corner and top is the top-right corner, both in room space.
                Vector2 left = room.InverseTransformPoint(corners[0]);
                Vector2 top = room.InverseTransformPoint(corners[2]);
                if (rect.width > 1f && rect.height > 1f)
                {
                    // Growth is limited to the space between the panel's left edge and the room's
                    // right edge, and between its top and the room's bottom, each less 8. Taking
                    // the larger of that and the old size lets a panel that is already past the
                    // limit keep its size instead of snapping smaller.
                    float width = (rect.xMax - 8f - left.x) / scale;
                    float height = (top.y - rect.yMin - 8f) / scale;
                    next.x = Mathf.Max(820f, Mathf.Min(next.x, Mathf.Max(width, old.x)));
                    next.y = Mathf.Max(MinHeight, Mathf.Min(next.y, Mathf.Max(height, old.y)));
                }
            }
            _size = next;
            Vector2 grew = _size - old;
            panel.sizeDelta = _size;
            // Moves the panel by half of what it grew, right and down, in room units. With a
            // centred pivot this keeps the top-left corner in place while the right and bottom
            // edges follow the drag.
            panel.anchoredPosition += new Vector2(grew.x, -grew.y) * 0.5f * scale;
            _position = panel.anchoredPosition;
        }

        /// <summary>Called when a size change ends: fit the panel to the screen at
        /// its new size, save the size for the next opening and redraw the tab.</summary>
        private static void Settle()
        {
            if (_panel == null) return;
            // The callback keeps _position in step with wherever Attach places the panel.
            PanelScale.Attach((RectTransform)_panel.transform, _size, 0.3f,
                (Vector2 at) => _position = at);
            SaveSize();
            ShowTab();
        }

        private static void ResetSize()
        {
            if (_panel == null) return;
            RectTransform rect = (RectTransform)_panel.transform;
            // Goes back to the default size, fitted to the current room. Settle then saves it, so
            // the reset also holds for the next opening.
            _size = Fitted(rect, new Vector2(Width, Height));
            rect.sizeDelta = _size;
            Settle();
        }

        /// <summary>The little handle in the corner, and the edges to stretch it
        /// by.</summary>
        private static void AddGrip(RectTransform panel)
        {
            RectTransform handle = NewRect("Resize", panel);
            handle.anchorMin = new Vector2(1f, 0f);
            handle.anchorMax = new Vector2(1f, 0f);
            handle.pivot = new Vector2(1f, 0f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(30f, 30f);
            // A fully transparent image still takes pointer hits, which gives the 30×30 corner
            // something to grab.
            Image any = handle.gameObject.AddComponent<Image>();
            any.color = new Color(0f, 0f, 0f, 0f);
            RectTransform marker = NewRect("Mark", handle);
            marker.anchorMin = new Vector2(1f, 0f);
            marker.anchorMax = new Vector2(1f, 0f);
            marker.pivot = new Vector2(1f, 0f);
            marker.anchoredPosition = new Vector2(-4f, 4f);
            marker.sizeDelta = new Vector2(18f, 18f);
            Image mark = marker.gameObject.AddComponent<Image>();
            // The drawn mark takes no pointer hits, so presses fall through to the handle holding
            // the Resize component.
            mark.raycastTarget = false;
            mark.sprite = GripSprite;
            mark.type = Image.Type.Simple;
            mark.color = new Color(Gold.r, Gold.g, Gold.b, 0.3f);
            // The mark is handed over together with its resting tint of 30% gold and a lit tint of
            // 80% gold.
            Resize grab = handle.gameObject.AddComponent<Resize>();
            grab.Target = panel;
            grab.Grip = mark;
            grab.Rest = mark.color;
            grab.Lit = new Color(Gold.r, Gold.g, Gold.b, 0.8f);

            // Whole edges too, not just the corner.
            AddEdge(panel, new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(-7f, 36f), new Vector2(0f, -62f), new Vector2(1f, 0f));
            // The right-edge strip above is 7 units wide and runs from 36 above the bottom, clear
            // of the corner handle, to 62 below the top; its axis is horizontal. This bottom strip
            // is 7 tall, runs from 12 in from the left to 36 short of the right, and its axis is
            // vertical.
            AddEdge(panel, new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(12f, 0f), new Vector2(-36f, 7f), new Vector2(0f, 1f));
        }

        /// <summary>One edge grip — Resize stretches along the one axis it is
        /// given.</summary>
        private static void AddEdge(RectTransform panel, Vector2 min, Vector2 max,
            Vector2 offsetMin, Vector2 offsetMax, Vector2 axis)
        {
            RectTransform area = NewRect("ResizeEdge", panel);
            area.anchorMin = min;
            area.anchorMax = max;
            area.offsetMin = offsetMin;
            area.offsetMax = offsetMax;
            Image any = area.gameObject.AddComponent<Image>();
            // Gold at zero alpha keeps the strip invisible yet hit-testable until it is tinted to
            // its lit color of 45% gold.
            any.color = new Color(Gold.r, Gold.g, Gold.b, 0f);
            Resize grab = area.gameObject.AddComponent<Resize>();
            grab.Target = panel;
            grab.Grip = any;
            grab.Axis = axis;
            grab.Rest = any.color;
            grab.Lit = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
        }

        /// <summary>Lets a column go down to <paramref name="min"/> wide, adding a
        /// layout element where it has none.</summary>
        private static void Squeeze(Component component, float min)
        {
            LayoutElement layout = component.GetComponent<LayoutElement>();
            // An existing LayoutElement is reused, and only its minWidth changes, so its other
            // layout values are kept.
            if (layout == null) layout = component.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = min;
        }

        /// <summary>The dragged corner, drawn from white pixels so the image
        /// color tints the shape.</summary>
        private static Sprite MakeGrip()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // The texture and sprite are hidden, not saved and not unloaded as unused assets, so
            // the cached GripSprite stays valid.
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color32[] dots = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Texture row 0 is the bottom, so run counts diagonal steps from the
                    // bottom-right pixel. Three stripes sit at runs 6, 14 and 22. Alpha is 1 on a
                    // stripe, 0.6 one step away and 0 from two steps, which gives soft diagonal
                    // lines about three pixels wide.
                    int run = (31 - x) + y;
                    float on = 0f;
                    foreach (int at in new int[] { 6, 14, 22 })
                    {
                        float away = Mathf.Abs(run - at);
                        on = Mathf.Max(on, Mathf.Clamp01(1.6f - away));
                    }
                    if (run > 24) on = 0f;
                    dots[y * 32 + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(on * 255f));
                }
            }
            texture.SetPixels32(dots);
            // Built without mipmaps, then marked no longer readable, which frees the CPU-side copy
            // of the pixels.
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        #region Building

        private static string ShortKey(string key)
        {
            // Cuts at the first slash: "A/B" gives "B", "A/B/C" gives "B/C", a key without a slash
            // comes back whole, and null gives "".
            int cut = (key ?? "").IndexOf('/');
            return cut >= 0 ? key.Substring(cut + 1) : (key ?? "");
        }

        private static string SectionOf(string key)
        {
            // Returns the part before the first slash, or "" when there is no slash, so "A/B/C"
            // gives "A".
            int cut = (key ?? "").IndexOf('/');
            return cut >= 0 ? key.Substring(0, cut) : "";
        }

        /// <summary>What a setting reads as — hidden where it is a secret, writing
        /// out an empty one so a player can see that it is empty.</summary>
        private static string ShownValue(string key, string value)
        {
            string name = ShortKey(key);
            // A value counts as secret if either check flags it, and then the hidden text wins
            // even over an empty value.
            if (Plugin.IsSecret(SectionOf(key), name) || HiddenValues.IsSecret(name, null, value))
                return Loc.T("panel_hidden_value");
            return string.IsNullOrEmpty(value) ? Loc.T("panel_value_empty") : value;
        }

        /// <summary>Every setting a server has decided for you, by name.</summary>
        private static List<string> OverriddenNow()
        {
            // Outside a remote session nothing counts as decided by the server. The keys are
            // sorted ignoring case so the card's order is stable.
            if (!ConfigSync.RemoteSession) return new List<string>();
            return ConfigSync.OverriddenKeys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Every mod that reports stepping aside and is not kept.</summary>
        private static List<StepAside.Hit> AsideNow()
        {
            return StepAside.Current.Where(hit => !hit.Kept).ToList();
        }

        private static bool AnyServerNotes()
        {
            return OverriddenNow().Count > 0 || AsideNow().Count > 0;
        }

        /// <summary>The note under a setting that says whose value is in play: a
        /// personal choice, or the server's value beside the player's own.</summary>
        private static string OverrideAbout(string key)
        {
            // Checks run in order. A personal choice on a server-followed option gets a green
            // note. A setting that is not overridden gets a note only when it follows the server's
            // option and differs from the player's own value. An overridden setting always gets
            // the note.
            if (ConfigSync.IsOption(key) && ConfigSync.OptionsFollowServer && PersonalChoice.IsPersonal(key))
                return "\n<color=#7fbf7f>" + Loc.T("panel_about_personal") + "</color>";
            if (!ConfigSync.IsOverridden(key))
            {
                string shared = ConfigSync.OptionFollowsServer(key) ? ConfigSync.OptionEffectiveValue(key) : null;
                string own = shared != null && Plugin.Settings != null && key.IndexOf('/') > 0
                    ? Plugin.Settings[new ConfigDefinition(key.Substring(0, key.IndexOf('/')), key.Substring(key.IndexOf('/') + 1))].GetSerializedValue()
                    : null;
                // The comparison ignores case, so a server "True" against a local "true" shows no
                // note. A missing own or shared value also gives none.
                if (shared == null || own == null || string.Equals(shared, own, StringComparison.OrdinalIgnoreCase)) return "";
                return "\n<color=#d9a441>" + Loc.T("panel_about_overridden",
                    new object[] { ShownValue(key, shared), ShownValue(key, own) }) + "</color>";
            }
            return "\n<color=#d9a441>" + Loc.T("panel_about_overridden",
                new object[] { ShownValue(key, ConfigSync.EffectiveValue(key)), ShownValue(key, ConfigSync.OwnValue(key)) }) + "</color>";
        }

        private static void ServerNotesCard(Transform parent)
        {
            List<string> overridden = OverriddenNow();
            List<StepAside.Hit> aside = AsideNow();
            // The card is drawn only when the server decides something or a mod steps aside.
            if (overridden.Count == 0 && aside.Count == 0) return;
            Header(parent, Loc.T("panel_server_decides"));
            if (overridden.Count > 0)
            {
                Note(parent, Loc.Plural("panel_server_decides_note", overridden.Count));
                foreach (string key in overridden.Take(ServerNotesShown))
                    LabelCell(CardRow(parent, AreaListReach), ShortKey(key) + "\n<size=13><color=#a99bb0>"
                        + Loc.T("panel_server_says", new object[] { ShownValue(key, ConfigSync.EffectiveValue(key)) })
                        + "   ·   " + Loc.T("panel_yours_says", new object[] { ShownValue(key, ConfigSync.OwnValue(key)) }) + "</color></size>");
                // Only the first ServerNotesShown overridden keys get rows, followed by a "showing
                // N of M" note. The stepped-aside list below is not capped.
                if (overridden.Count > ServerNotesShown)
                    Note(parent, Loc.T("panel_showing_of", new object[] { ServerNotesShown, overridden.Count }));
            }
            if (aside.Count > 0)
            {
                Note(parent, Loc.Plural("panel_aside_note", aside.Count));
                foreach (StepAside.Hit hit in aside)
                    LabelCell(CardRow(parent, AreaListReach), StepAside.FeatureName(hit) + "\n<size=13><color=#a99bb0>"
                        + Loc.T("panel_aside_for", new object[] { hit.Mod }) + "</color></size>");
            }
        }
        #endregion

        #region Groups

        /// <summary>Which group each config key belongs to, built on first need and
        /// dropped whenever a group is added.</summary>
        private static Dictionary<string, int> FeatureOfKey
        {
            get
            {
                if (_featureOfKey != null) return _featureOfKey;
                Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Indexes built-in groups first and added groups after, matching the numbering
                // FeatureAt uses. Slots from 2 on hold keys. A key listed in more than one group
                // stays with the first, so built-in groups win over added ones. Lookups ignore
                // case.
                for (int f = 0; f < SettingFeatures.Length + MoreFeatures.Count; f++)
                {
                    string[] feature = FeatureAt(f);
                    for (int i = 2; i < feature.Length; i++)
                        if (!map.ContainsKey(feature[i])) map[feature[i]] = f;
                }
                _featureOfKey = map;
                return map;
            }
        }

        /// <summary>A group another mod registers: its id, a title key, and the
        /// config keys it holds, with any section before a slash dropped. A later
        /// group with the same id replaces the earlier one.</summary>
        internal static void AddGroup(string id, string titleKey, IEnumerable<string> keys)
        {
            if (string.IsNullOrEmpty(id) || keys == null) return;
            // A group is laid out as id, section, then keys. The section is taken only from the
            // first non-empty key, if it has a slash. For example, "Combat/Enabled" and "Damage"
            // give [id, "Combat", "Enabled", "Damage"].
            List<string> feature = new List<string> { id, "" };
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                int cut = key.IndexOf('/');
                if (feature.Count == 2 && cut >= 0) feature[1] = key.Substring(0, cut);
                feature.Add(cut >= 0 ? key.Substring(cut + 1) : key);
            }
            // A call with no usable keys registers nothing and leaves any earlier group with that
            // id in place.
            if (feature.Count < 3) return;
            // Walks backward so that removals do not shift the indexes still to be checked.
            // MoreTitles is kept parallel to MoreFeatures.
            for (int i = MoreFeatures.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(MoreFeatures[i][0], id, StringComparison.Ordinal)) continue;
                MoreFeatures.RemoveAt(i);
                MoreTitles.RemoveAt(i);
            }
            MoreFeatures.Add(feature.ToArray());
            MoreTitles.Add(titleKey ?? "");
            // Drops the cached key map so the next lookup includes the new group.
            _featureOfKey = null;
        }

        private static string[] FeatureAt(int feature)
        {
            return feature < SettingFeatures.Length ? SettingFeatures[feature] : MoreFeatures[feature - SettingFeatures.Length];
        }

        private static string FeatureTitle(int feature)
        {
            // A built-in group's title key is "fgrp_" plus its id with dashes turned to
            // underscores, so an id "a-b" looks up "fgrp_a_b". An added group uses its own title
            // key, or shows its id when it gave none.
            if (feature < SettingFeatures.Length)
                return Loc.T("fgrp_" + SettingFeatures[feature][0].Replace('-', '_'));
            string asked = MoreTitles[feature - SettingFeatures.Length];
            return string.IsNullOrEmpty(asked) ? MoreFeatures[feature - SettingFeatures.Length][0] : Loc.T(asked);
        }

        /// <summary>The one group a setting belongs to, or -1 for a setting that
        /// stands alone.</summary>
        private static int FeatureOf(SettingRow row)
        {
            // Another mod's settings cannot belong to any group while no group has been added, so
            // the lookup is skipped.
            if (!row.Mod.Ours && MoreFeatures.Count == 0) return -1;
            if (IsKeySetting(row)) return -1;
            int feature;
            // The map holds keys without sections, so the mod checks below keep this mod's
            // settings in built-in groups only. Other mods' settings go only into added groups,
            // and only when their mod's guid is known to MidgardApi.
            if (!FeatureOfKey.TryGetValue(row.Definition.Key ?? "", out feature)) return -1;
            if (row.Mod.Ours) return feature < SettingFeatures.Length ? feature : -1;
            return feature >= SettingFeatures.Length && CysaRa.Api.MidgardApi.Knows(row.Mod.Guid) ? feature : -1;
        }

        private static int KeyRank(int feature, SettingRow row)
        {
            // Gives a key's position within its group. A key not listed returns the group's
            // length, placing it after every listed key.
            string[] keys = FeatureAt(feature);
            for (int i = 2; i < keys.Length; i++)
                if (string.Equals(keys[i], row.Definition.Key, StringComparison.OrdinalIgnoreCase)) return i;
            return keys.Length;
        }

        private static SettingRow MainOf(int feature)
        {
            SettingRow main;
            // A group's main switch is its first listed key, looked up among this mod's own rows.
            // Groups whose first key belongs to another mod get null here.
            if (feature < 0 || _ourRows == null || !_ourRows.TryGetValue(FeatureAt(feature)[2], out main)) return null;
            return main;
        }

        private static bool IsBool(SettingRow row)
        {
            return row.Entry.SettingType == typeof(bool);
        }

        /// <summary>Reads the live setting on every refresh rather than a value
        /// frozen when the window was built.</summary>
        private static bool IsOn(SettingRow row)
        {
            // A row without a Fallback goes through Changed before its value is read.
            if (row.Fallback == null) Changed(row);
            return OnValue(row.Shown, row.Fallback, IsBool(row), ConfigSync.IsOption(Full(row.Definition)));
        }

        /// <summary>Whether the word beside the switch reads as on — the boolean
        /// true, or a number that is not off and stands away from its default; at
        /// its default, an option reads as on unless the default itself is off.</summary>
        internal static bool OnValue(string shown, string vanilla, bool isBool, bool option)
        {
            // For example, a bool "True" reads as on. "0" reads as off. "5" against a default of
            // "10" reads as on. "5" at its default of "5" reads as on only for an option whose
            // default is not an off word.
            string value = (shown ?? "").Trim();
            if (isBool) return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            if (OffWord(value)) return false;
            if (!Same(value, vanilla)) return true;
            return option && !OffWord(vanilla);
        }

        /// <summary>What a number setting reads as when it is switched off: one of
        /// the off words, or zero in whatever form it is stored.</summary>
        private static bool OffWord(string value)
        {
            string text = (value ?? "").Trim();
            // Matches any of the OffWords ignoring case, or any number within 1e-6 of zero, so
            // "0", "-0.0" and "1e-9" all read as off.
            foreach (string word in OffWords)
                if (string.Equals(text, word, StringComparison.OrdinalIgnoreCase)) return true;
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && Math.Abs(number) < 1e-6;
        }

        /// <summary>Whether a setting belongs to the skill set group.</summary>
        private static bool InSkillSet(SettingRow row)
        {
            int feature = FeatureOf(row);
            // True only for a built-in group whose id is the skill set id.
            return feature >= 0 && feature < SettingFeatures.Length && SettingFeatures[feature][0] == SkillSet;
        }

        /// <summary>The nearest skill switch at or above a setting in its group, or
        /// null where there is none.</summary>
        private static SettingRow SkillSwitchOf(int feature, SettingRow row)
        {
            string[] keys = FeatureAt(feature);
            // Starts at the row's own place, capped at the last slot for an unlisted row, and
            // walks up to slot 2. For keys [id, section, A, S, C] with S a skill switch, row C
            // checks C and then finds S.
            for (int i = Mathf.Min(KeyRank(feature, row), keys.Length - 1); i >= 2; i--)
            {
                SettingRow found;
                if (SkillSwitches.Contains(keys[i]) && _ourRows != null && _ourRows.TryGetValue(keys[i], out found))
                    return found;
            }
            return null;
        }

        /// <summary>Whether a setting's group is switched on: a skill setting
        /// follows its skill switch, any other its group's main switch, else
        /// itself.</summary>
        private static bool SwitchedOn(SettingRow row)
        {
            int feature = FeatureOf(row);
            // A skill setting with no switch at or above it follows its own value.
            if (InSkillSet(row)) return IsOn(SkillSwitchOf(feature, row) ?? row);
            SettingRow main = MainOf(feature);
            if (main != null) return IsOn(main);
            bool word;
            // When the main row is not one of this mod's rows, the group's switch is read straight
            // from whichever loaded mod's settings hold it.
            if (feature >= 0 && MainSwitch(feature, out word)) return word;
            // Ungrouped settings, and groups whose switch is not a true/false setting, go by the
            // row's own value.
            return IsOn(row);
        }

        /// <summary>Reads a group's switch straight from the settings — the section
        /// in its second slot, the key in its third — when it is a true/false
        /// setting.</summary>
        private static bool MainSwitch(int feature, out bool on)
        {
            on = false;
            string[] set = FeatureAt(feature);
            if (set.Length < 3 || Plugin.Settings == null) return false;
            ConfigDefinition definition = new ConfigDefinition(set[1], set[2]);
            // The switch may live in any loaded mod's settings. A switch that is missing or not a
            // bool returns false, so the caller falls back to the row.
            ConfigFile settings = SettingsWith(definition);
            if (settings == null || settings[definition].SettingType != typeof(bool))
                return false;
            // For this mod's settings the server's value is preferred, and the local value is used
            // when there is none.
            string value = (settings == Plugin.Settings ? ConfigSync.EffectiveValue(set[1] + "/" + set[2]) : null)
                ?? settings[definition].BoxedValue?.ToString() ?? "";
            on = string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>This mod's settings when they hold the definition, else the
        /// first loaded mod's settings that do.</summary>
        private static ConfigFile SettingsWith(ConfigDefinition definition)
        {
            if (Plugin.Settings != null && Plugin.Settings.ContainsKey(definition)) return Plugin.Settings;
            // Scans in the enumeration order of the loader's plugin table and returns the first
            // config that holds the definition.
            foreach (PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info != null && info.Instance != null && info.Instance.Config != null && info.Instance.Config.ContainsKey(definition))
                    return info.Instance.Config;
            return null;
        }

        /// <summary>Indexes the rows of our own settings by key, so groups can find
        /// their switches.</summary>
        private static void KnowOurRows(IEnumerable<ModConfig> mods, Dictionary<ModConfig, List<SettingRow>> rows)
        {
            // Rebuilt from scratch on each call. Keys compare ignoring case, so a later row with
            // the same key replaces an earlier one.
            _ourRows = new Dictionary<string, SettingRow>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ModConfig mod in mods)
            {
                if (!mod.Ours) continue;
                foreach (SettingRow row in rows[mod]) _ourRows[row.Definition.Key ?? ""] = row;
            }
        }

        private static string PlayerKey(string prefix)
        {
            // Uses the same player id and "any" fallback as SizeKey, under the given prefix.
            string who = "any";
            try
            {
                PlayerProfile player = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (player != null && player.GetPlayerID() != 0L) who = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception) { who = "any"; }
            return prefix + who;
        }

        private static void LoadFolds()
        {
            string key = PlayerKey(FoldsPrefix);
            // Reloads only when the player key changes. _foldsSaved records whether this player
            // has saved anything yet, even an empty list.
            if (key == _foldsOwner) return;
            _foldsOwner = key;
            Folds.Clear();
            _foldsSaved = false;
            try
            {
                if (PlayerPrefs.HasKey(key))
                {
                    _foldsSaved = true;
                    string[] saved = PlayerPrefs.GetString(key, "").Split('\n');
                    // Open group ids are stored one per line, and blank lines are skipped. A saved
                    // empty string therefore means every group starts closed.
                    foreach (string id in saved) if (id.Length > 0) Folds.Add(id);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not read the admin panel groups: " + e.Message); }
        }

        private static void SaveFolds()
        {
            try
            {
                _foldsOwner = PlayerKey(FoldsPrefix);
                _foldsSaved = true;
                // Writes the list even when it is empty, so "all closed" is remembered and
                // first-opening defaults no longer apply.
                PlayerPrefs.SetString(_foldsOwner, string.Join("\n", Folds.ToArray()));
                PlayerPrefs.Save();
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not save the admin panel groups: " + e.Message); }
        }

        /// <summary>Open when the player saved it open; before anything is saved, a
        /// group drawn first starts open unless its id begins with "f|".</summary>
        private static bool FoldOpen(string id, bool first)
        {
            LoadFolds();
            // Before any save, the group drawn first opens unless its id starts with "f|", and
            // every other group stays closed.
            if (!_foldsSaved && first && !id.StartsWith("f|", StringComparison.Ordinal)) return true;
            return Folds.Contains(id);
        }

        /// <summary>While expanding, every group is open but those shut by hand;
        /// otherwise the saved folds decide.</summary>
        private static bool Shown(string id, bool first)
        {
            // While expanding, every group shows open except those shut by hand in this expansion;
            // the saved folds are left untouched.
            return _expanding ? !Shut.Contains(id) : FoldOpen(id, first);
        }

        private static void Expanding(bool expand, string why)
        {
            _expanding = expand;
            // Hand-shut groups are forgotten when expanding stops or its reason changes. Expanding
            // again for the same reason keeps them.
            if (!expand || why != _shutFor)
            {
                Shut.Clear();
                _shutFor = why;
            }
        }

        private static void Toggle(string id, bool open)
        {
            LoadFolds();
            // Clicks made while expanding change only the temporary shut set and are never saved.
            if (_expanding)
            {
                if (open) Shut.Remove(id); else Shut.Add(id);
            }
            else if (!_foldsSaved)
            {
                // Nothing saved yet: take the groups open on screen as the starting choice.
                Folds.Clear();
                // Before the first save, the groups currently open on screen are copied in, so the
                // first click does not also close groups that were only open by default.
                foreach (KeyValuePair<string, GameObject> pair in FoldButtons)
                    if (pair.Value != null && pair.Value.GetComponent<FoldMark>() != null && pair.Value.GetComponent<FoldMark>().Open)
                        Folds.Add(pair.Key);
            }
            if (!_expanding)
            {
                if (open) Folds.Add(id); else Folds.Remove(id);
                SaveFolds();
            }
            if (_entryList == null) return;
            // Remembers the scroll position, refills and forces a layout pass so the list height
            // is current, then clamps the position to the new scroll range. Without a viewport the
            // old position is kept, floored at 0.
            Vector2 place = _entryList.anchoredPosition;
            FillSettings(GUIManager.Instance);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_entryList);
            RectTransform look = _entryScroll != null ? _entryScroll.viewport : null;
            float reach = look != null ? Mathf.Max(0f, _entryList.rect.height - look.rect.height) : place.y;
            _entryList.anchoredPosition = new Vector2(place.x, Mathf.Clamp(place.y, 0f, reach));
            GameObject after;
            // The refill rebuilds the list, so focus moves to the fold button now registered for
            // this group, and controller navigation stays on what was pressed.
            if (FoldButtons.TryGetValue(id, out after) && after != null && _panel != null)
                ControllerUi.Focus(_panel, after);
        }

        #endregion
    }
}
