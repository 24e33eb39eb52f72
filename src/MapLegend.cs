/*
 * Draws a pin legend in the top right corner of the large map, one row per pin kind, each with the
 * tinted icon and a translated word. Tick runs with the minimap and a wanted flag. It builds the
 * panel on first need, or again for a different minimap, shows or hides it, refreshes it and
 * places it. Refresh rewrites the words only when the selected language changes, and puts in
 * sprites whenever the icon source changes them. Kinds and Words are parallel arrays: entry i of
 * one goes with entry i of the other. Any exception in Tick hides the panel and logs a single
 * warning.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// A legend for the map pins, written in the language the game is in,
    /// shown beside the full map while it is open.
    /// </summary>
    internal static class MapLegend
    {
        /// <summary>
        /// Each row is 22 units tall. The panel is 36 units of title space plus one row per kind,
        /// so 36 + 22 × 8 = 212 for the eight kinds.
        /// </summary>
        private const float RowHeight = 22f;
        private const float Width = 180f;

        /// <summary>
        /// The single panel, shared by every call. It is null until Build succeeds, and after Build
        /// finds no large map root.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The minimap the panel was built under. A different minimap causes a rebuild.
        /// </summary>
        private static Minimap _for;
        private static Image[] _icons;
        private static Text[] _labels;
        private static Text _title;
        /// <summary>
        /// The language the words were last written in. Build resets it to null so that the next
        /// Refresh writes every word.
        /// </summary>
        private static string _language;
        /// <summary>
        /// Keeps the warning to one per session, since Tick is called again and again and could
        /// fail each time.
        /// </summary>
        private static bool _told;

        /// <summary>Shows the panel while the large map is open, below the map's extra buttons.</summary>
        internal static void Tick(Minimap map, bool wanted)
        {
            try
            {
                // The panel is wanted only with the large map open and a local player present.
                bool shown = wanted && map.m_mode == Minimap.MapMode.Large &&
                             Player.m_localPlayer != null;
                if (shown && (_panel == null || _for != map))
                {
                    Build(map);
                }
                // Build can leave no panel when the map root or the GUI manager is missing. The
                // next shown call tries again.
                if (_panel == null)
                {
                    return;
                }
                // Visibility is written only when it differs from the current state.
                if (_panel.activeSelf != shown)
                {
                    _panel.SetActive(shown);
                }
                if (!shown)
                {
                    return;
                }
                Refresh();
                // The panel moves 42 units down for each extra map button shown. With both shown
                // that is 50 + 84 = 134, so its corner sits at (-25, -134).
                float dropped = 50f + 42f * ((RumourJournal.MapButtonShown ? 1 : 0) +
                                             (AutoPinToggle.Shown ? 1 : 0));
                RectTransform rect = (RectTransform)_panel.transform;
                Vector2 at = new Vector2(-25f, -dropped);
                if (rect.anchoredPosition != at)
                {
                    rect.anchoredPosition = at;
                }
            }
            catch (Exception failed)
            {
                // Logged once and then left alone.
                if (!_told)
                {
                    // Only the exception message is logged, not the stack trace.
                    _told = true;
                    Plugin.Log.LogWarning("The map pin colour legend tripped up and stays hidden. " +
                                          $"This is only logged once. {failed.Message}");
                }
                if (_panel != null)
                {
                    _panel.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The words are rewritten when the language changes, and the sprites
        /// are read on every frame; a row whose sprite is missing hides its icon.
        /// </summary>
        private static void Refresh()
        {
            string language = Localization.instance != null
                ? Localization.instance.GetSelectedLanguage() : "";
            // With no localization instance the language is an empty string. That still differs
            // from null, so the first Refresh after Build writes every word.
            bool restated = language != _language;
            _language = language;
            if (restated && _title != null)
            {
                _title.text = Loc.T("maplegend_title");
            }
            // Walks Kinds by index and uses the same index in Words, _labels and _icons, which are
            // all that length.
            for (int i = 0; i < Kinds.Length; i++)
            {
                if (restated && _labels[i] != null)
                {
                    _labels[i].text = Loc.T(Words[i]);
                }
                Image image = _icons[i];
                if (image == null)
                {
                    continue;
                }
                // The sprite is fetched again on every refresh, so a pin icon that appears later
                // shows up without a rebuild.
                Sprite sprite = Compass.PinIcon(Kinds[i]);
                if (image.sprite != sprite)
                {
                    image.sprite = sprite;
                }
                // A missing sprite disables the icon and leaves the row's word in place.
                bool show = sprite != null;
                if (image.enabled != show)
                {
                    image.enabled = show;
                }
            }
        }

        private static void Build(Minimap map)
        {
            // The old panel is destroyed before a new one is made, so a new minimap never ends up
            // with two legends.
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }
            _for = map;
            _language = null;
            // _for is already set when this check fails. Tick still rebuilds on the next shown
            // call, because _panel stays null.
            if (map.m_largeRoot == null || GUIManager.Instance == null)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;

            // Parented to the large map's root.
            _panel = new GameObject("CysaRaPinLegend",
                typeof(RectTransform), typeof(Image));
            // Passing false keeps the local layout values below instead of keeping the world
            // position.
            _panel.transform.SetParent(map.m_largeRoot.transform, false);
            RectTransform rect = (RectTransform)_panel.transform;
            // Anchor and pivot are both the top right corner, so the anchored position set in Tick
            // counts inward from that corner.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(Width, 36f + RowHeight * Kinds.Length);
            Image frame = _panel.GetComponent<Image>();
            frame.color = new Color(0.06f, 0.04f, 0.02f, 0.78f);
            // With raycastTarget off, the frame does not catch clicks meant for the map beneath
            // it. The same holds for the title, icons and labels.
            frame.raycastTarget = false;

            _title = gui.CreateText("", _panel.transform, new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(0f, -16f), gui.AveriaSerifBold, 16,
                    gui.ValheimOrange, true, Color.black, Width - 16f, RowHeight, false)
                .GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleCenter;
            _title.raycastTarget = false;

            _icons = new Image[Kinds.Length];
            _labels = new Text[Kinds.Length];
            for (int i = 0; i < Kinds.Length; i++)
            {
                // This is the centre of row i below the 36-unit title space. Row 0 is at -47 and
                // row 7 at -36 - 154 - 11 = -201.
                float y = -36f - RowHeight * i - RowHeight / 2f;
                GameObject iconObject = new GameObject("Icon",
                    typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(_panel.transform, false);
                RectTransform iconRect = (RectTransform)iconObject.transform;
                iconRect.anchorMin = new Vector2(0f, 1f);
                iconRect.anchorMax = new Vector2(0f, 1f);
                iconRect.pivot = new Vector2(0.5f, 0.5f);
                iconRect.anchoredPosition = new Vector2(RowHeight, y);
                iconRect.sizeDelta = new Vector2(18f, 18f);
                Image image = iconObject.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                // The icon tint comes from MapLooks for that pin kind and is set only here, when
                // the panel is built.
                image.color = MapLooks.TintOf(Kinds[i]);
                _icons[i] = image;

                _labels[i] = gui.CreateText("", _panel.transform, new Vector2(0f, 1f),
                        new Vector2(0f, 1f), new Vector2(106f, y), gui.AveriaSerif,
                        15, gui.ValheimBeige, true, Color.black, 132f,
                        RowHeight, false)
                    .GetComponent<Text>();
                _labels[i].alignment = TextAnchor.MiddleLeft;
                _labels[i].raycastTarget = false;
                // A word too wide for the row shrinks instead of running off.
                _labels[i].resizeTextForBestFit = true;
                _labels[i].resizeTextMinSize = 10;
                _labels[i].resizeTextMaxSize = 15;
            }
            // The panel is built hidden. Tick activates it right after, when shown.
            _panel.SetActive(false);
        }

        /// <summary>
        /// The pin kinds listed, in row order. The array's length also sets the panel's height.
        /// </summary>
        private static readonly Minimap.PinType[] Kinds =
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3,
            Minimap.PinType.Icon4, Minimap.PinType.Death, Minimap.PinType.Boss, Minimap.PinType.Bed
        };
        /// <summary>
        /// Translation keys, one per entry of Kinds and in the same order. An added kind needs a
        /// word at the same index.
        /// </summary>
        private static readonly string[] Words =
        {
            "maplegend_fire", "maplegend_house", "maplegend_hammer", "maplegend_dot",
            "maplegend_rune", "maplegend_grave", "maplegend_boss", "maplegend_bed"
        };
    }
}
