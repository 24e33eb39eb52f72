/*
 * Keeps a button on the large map that switches the pin name labels off and on. A Harmony postfix
 * on Minimap.Update loads the remembered choice once, builds the button when the large map is open
 * for a Minimap it hasn't been built for, shows or hides the button with the Enabled option, and
 * sets the label root's active state each frame. Build clones an existing icon button, strips it,
 * adds a text label and wires its click to Flip. Flip toggles and saves _hidden, and Paint
 * recolours the button to match. Any exception is logged once, and the labels are turned back on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // A switch on the big map, cloned from the last of the map's own icon
    // buttons and placed after it, that hides or shows the pin name labels
    // (m_pinNameRootLarge). The choice is remembered between sessions.
    [HarmonyPatch]
    internal static class MapPinNames
    {
        /// <summary>
        /// When this is null or false, the button is hidden and the labels are shown, whatever
        /// choice was saved.
        /// </summary>
        internal static PlayerOption<bool> Enabled;

        /// <summary>
        /// PlayerPrefs key; a stored 1 means hidden, and anything else means shown.
        /// </summary>
        private const string Remembered = "CysaRa_MapPinNamesHidden";
        /// <summary>
        /// Build skips any object with this name when choosing the button to follow.
        /// </summary>
        private const string Name = "CysaRaPinNames";

        private static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void Keep(Minimap __instance)
        {
            try
            {
                // The saved choice is read only once, on the first map update.
                if (!_loaded)
                {
                    _loaded = true;
                    _hidden = PlayerPrefs.GetInt(Remembered, 0) == 1;
                }
                bool show = On;
                // The switch is built the first time the large map is open,
                // and again for a new map.
                if (show && (_button == null || _builtFor != __instance) && __instance.m_mode == Minimap.MapMode.Large)
                {
                    Build(__instance);
                }
                // The button is only deactivated when the option goes off, so it can come back
                // without a rebuild.
                if (_button != null && _button.activeSelf != show)
                {
                    _button.SetActive(show);
                }
                bool hide = show && _hidden;
                RectTransform root = __instance.m_pinNameRootLarge;
                // The root is changed only when its state is wrong, so SetActive isn't called
                // every frame.
                if (root != null && root.gameObject.activeSelf == hide)
                {
                    root.gameObject.SetActive(!hide);
                }
            }
            catch (Exception problem)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The map pin name switch tripped up. Pin names stay as the game shows them, "
                        + "and this is only logged once. " + problem);
                }
                // The labels may have been hidden, and nothing else brings
                // them back.
                if (__instance != null && __instance.m_pinNameRootLarge != null && !__instance.m_pinNameRootLarge.gameObject.activeSelf)
                {
                    __instance.m_pinNameRootLarge.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Any button left over from an earlier map is destroyed before the new one is made.
        /// </summary>
        private static void Build(Minimap map)
        {
            if (_button != null)
            {
                UnityEngine.Object.Destroy(_button);
                _button = null;
            }
            _builtFor = map;

            // The map's icon buttons, found through their selection markers.
            // Whether they run across or down decides where the clone goes.
            List<RectTransform> rows = new List<RectTransform>();
            foreach (Image picked in new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2,
                map.m_selectedIcon3, map.m_selectedIcon4, map.m_selectedIconDeath, map.m_selectedIconBoss })
            {
                RectTransform row = picked != null ? picked.transform.parent as RectTransform : null;
                // Only buttons that share the first one's parent are kept, so their anchored
                // positions can be compared directly.
                if (row != null && (rows.Count == 0 || row.parent == rows[0].parent))
                {
                    rows.Add(row);
                }
            }
            // With fewer than two buttons there is no spacing to copy, so nothing is built.
            if (rows.Count < 2 || GUIManager.Instance == null)
            {
                return;
            }
            float across = 0f;
            float down = 0f;
            foreach (RectTransform row in rows)
            {
                across = Mathf.Max(across, Mathf.Abs(row.anchoredPosition.x - rows[0].anchoredPosition.x));
                down = Mathf.Max(down, Mathf.Abs(row.anchoredPosition.y - rows[0].anchoredPosition.y));
            }
            // Example: buttons at x 0, 40 and 80 with equal y give across 80 and down 0, so they
            // form a row sorted left to right and step is (40, 0).
            bool column = down > across;
            rows.Sort((a, b) => column ? b.anchoredPosition.y.CompareTo(a.anchoredPosition.y)
                : a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
            RectTransform leader = rows[rows.Count - 1];
            RectTransform neighbour = rows[rows.Count - 2];
            Vector2 step = leader.anchoredPosition - neighbour.anchoredPosition;

            // Any other active button further along the same line becomes
            // the one the clone follows.
            foreach (object piece in leader.parent)
            {
                RectTransform other = piece as RectTransform;
                if (other != null && other.gameObject.activeSelf && other.name != Name &&
                    (column ? Mathf.Abs(other.anchoredPosition.x - leader.anchoredPosition.x) < 1f
                        : Mathf.Abs(other.anchoredPosition.y - leader.anchoredPosition.y) < 1f) &&
                    (column ? other.anchoredPosition.y < leader.anchoredPosition.y
                        : other.anchoredPosition.x > leader.anchoredPosition.x))
                {
                    leader = other;
                }
            }

            GameObject copy = UnityEngine.Object.Instantiate(leader.gameObject, leader.parent, false);
            copy.name = Name;
            // DestroyImmediate empties the copy at once, before the text is added.
            for (int i = copy.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
            }
            foreach (MonoBehaviour script in copy.GetComponents<MonoBehaviour>())
            {
                // Any other script cloned from the original would still act on the copy, so only
                // these are kept.
                if (!(script is Image || script is Button || script is UITooltip || script is LayoutElement))
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }

            RectTransform beam = (RectTransform)copy.transform;
            // In a layout group the sibling order decides the position; otherwise the clone is
            // moved one step past the leader.
            if (leader.parent != null && leader.parent.GetComponent<LayoutGroup>() != null)
            {
                beam.SetSiblingIndex(leader.GetSiblingIndex() + 1);
            }
            else
            {
                beam.anchoredPosition = leader.anchoredPosition + step;
            }

            GUIManager gui = GUIManager.Instance;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            GameObject text = gui.CreateText("Aa", beam, centre, centre, Vector2.zero,
                gui.AveriaSerifBold, 18, Color.white, true, Color.black, beam.rect.width, beam.rect.height, false);
            Text label = text != null ? text.GetComponent<Text>() : null;
            // Stretched over the button and kept out of raycasts, so clicks
            // land on the button.
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleCenter;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;
                label.raycastTarget = false;
                RectTransform rect = label.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = centre;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            _text = label;
            _back = copy.GetComponent<Image>();

            // Takes the background's sprite and tint from the buttons'
            // parent where it has one.
            Image source = leader.parent != null ? leader.parent.GetComponent<Image>() : null;
            // When tinted, Paint leaves the background colour alone and greys only the text.
            _tinted = _back != null && source != null && source.sprite != null;
            if (_tinted)
            {
                _back.sprite = source.sprite;
                _back.type = source.type;
                _back.color = source.color;
            }

            Button button = copy.GetComponent<Button>();
            if (button == null)
            {
                button = copy.AddComponent<Button>();
                button.targetGraphic = _back;
            }
            // A fresh event drops any listeners copied from the original, so a click runs only
            // Flip.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Flip);

            UITooltip tip = copy.GetComponent<UITooltip>();
            if (tip != null)
            {
                tip.m_text = Loc.T("mappins_tooltip");
            }

            _button = copy;
            Paint();
        }

        private static void Flip()
        {
            // The choice is saved on every click; the labels follow on the next Keep.
            _hidden = !_hidden;
            PlayerPrefs.SetInt(Remembered, _hidden ? 1 : 0);
            Paint();
        }

        private static void Paint()
        {
            if (_back != null && !_tinted)
            {
                _back.color = _hidden ? Color.gray : Color.white;
            }
            if (_text != null)
            {
                _text.color = _hidden ? Color.gray : Color.white;
            }
        }

        private static GameObject _button;
        private static Image _back;
        private static Text _text;
        private static bool _tinted;
        /// <summary>
        /// A different Minimap from this one makes Keep build again.
        /// </summary>
        private static Minimap _builtFor;
        private static bool _hidden;
        private static bool _loaded;
        /// <summary>
        /// Keeps the error to one log entry, while the label restore in the catch still runs every
        /// time.
        /// </summary>
        private static bool _failed;
    }
}
