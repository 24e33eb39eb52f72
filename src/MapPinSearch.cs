using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // A box on the big map that shows only the map pins whose name holds what you typed.
    //
    // The box is a copy of the game's chat input field, placed at the top middle of the large map
    // while it is open. Pins are matched on their localised, lower-cased name, and a change of
    // search asks the map to redraw its pins.
    [HarmonyPatch]
    internal static class MapPinSearch
    {
        /// <summary>
        /// Null until set up. OnMap treats null as off, and then hides and empties the box.
        /// </summary>
        internal static PlayerOption<bool> On;

        private const float Width = 300f;
        private const float Height = 34f;

        /// <summary>
        /// Either reference can be null if the field is not found, so Search and Build check it
        /// before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> Redraw = SafeAccess.FieldRef<Minimap, bool>("m_pinUpdateRequired");
        private static readonly AccessTools.FieldRef<Chat, TMP_InputField> ChatInput = SafeAccess.FieldRef<Chat, TMP_InputField>("m_input");

        // The map's own name for a pin, localised once instead of on every redraw. Cleared on every
        // real change of search, and when it grows past 4000 entries.
        private static readonly Dictionary<Minimap.PinData, string> Names = new Dictionary<Minimap.PinData, string>();

        /// <summary>
        /// Always trimmed and lower-cased by Search. Empty means no filter, and Hides then lets
        /// every pin through.
        /// </summary>
        private static string _needle = "";

        private static TMP_InputField _field;
        /// <summary>
        /// The map the box was built for. A different Minimap instance makes OnMap build the box
        /// again.
        /// </summary>
        private static Minimap _for;
        /// <summary>
        /// Keeps the warning below to one per session, because OnMap runs every frame.
        /// </summary>
        private static bool _told;

        /// <summary>
        /// Filtering counts as active only with a non-empty search and the large map open.
        /// </summary>
        internal static bool Active =>
            _needle.Length > 0 && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;

        // The text box is focused and taking keys.
        internal static bool Typing =>
            _field != null && _field != null && _field.isFocused;

        internal static string Needle => _needle;

        // One pin against the box. Lower case on both sides, because a player who wants "plains" is
        // not going to match the case of whatever the pin's name is made of.
        internal static bool Hides(Minimap.PinData pin)
        {
            if (pin == null || _needle.Length == 0)
            {
                return false;
            }
            if (!Names.TryGetValue(pin, out string name))
            {
                // Nothing is evicted one by one. Once the cache holds more than 4000 names it is
                // emptied whole, and names are filled in again as pins are checked.
                if (Names.Count > 4000)
                {
                    Names.Clear();
                }
                string raw = pin.m_name ?? "";
                // Only names holding a '$' token go through localisation, and plain names are used
                // as they are. With no Localization instance the raw token text is matched.
                string shown = raw.IndexOf('$') >= 0 && Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                name = shown.ToLowerInvariant();
                Names[pin] = name;
            }
            // Ordinal is enough here because both sides are already lower-cased.
            return name.IndexOf(_needle, StringComparison.Ordinal) < 0;
        }

        // Only ask for a redraw when the text really changed.
        internal static void Search(string text)
        {
            // "  Plains " and "plains" give the same needle, so the second one returns early and
            // asks for no redraw.
            string next = (text ?? "").Trim().ToLowerInvariant();
            if (next == _needle)
            {
                return;
            }
            _needle = next;
            // Emptied on every real change, so the cache starts over with the new search.
            Names.Clear();
            if (Minimap.instance != null && Redraw != null)
            {
                // Sets the map's own flag so its pins are redrawn on its next update.
                Redraw(Minimap.instance) = true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void OnMap(Minimap __instance)
        {
            // Only the live map instance drives the box. Any other Minimap is ignored.
            if (__instance == null || __instance != Minimap.instance)
            {
                return;
            }
            try
            {
                // The box shows only with the option on, the large map open and a local player
                // present.
                bool open = On != null && On.Value && __instance.m_mode == Minimap.MapMode.Large && Player.m_localPlayer != null;
                if (!open)
                {
                    if (_field != null && _field.gameObject.activeSelf)
                    {
                        if (_field.isFocused)
                        {
                            // Focus is dropped before the box is hidden, so keys go back to the
                            // game.
                            _field.DeactivateInputField(false);
                        }
                        _field.SetTextWithoutNotify("");
                        _field.gameObject.SetActive(false);
                    }
                    // Closing the map clears the search, so all pins are shown again the next time
                    // it opens.
                    Search("");
                    return;
                }
                if (_field == null || _for != __instance)
                {
                    Build(__instance);
                }
                if (_field != null && !_field.gameObject.activeSelf)
                {
                    _field.gameObject.SetActive(true);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed on every frame so the map keeps working. Only the first is
                // logged.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Map pin search tripped up. This is only logged once. " + ex.Message);
                }
            }
        }

        // While the box is focused, the map counts as taking text input, so its own keys stay quiet.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "InTextInput")]
        private static void TypingHere(ref bool __result)
        {
            // This only ever raises the result to true and never lowers the game's own answer.
            if (!__result && Typing)
            {
                __result = true;
            }
        }

        // Makes the box by copying the chat input field. The copy carries the game's own sprite,
        // colours and children, so the box comes out looking like the chat one without anything
        // here having to name a colour or an asset.
        private static void Build(Minimap map)
        {
            if (_field != null)
            {
                // The old copy is destroyed first, so two boxes never sit on the map at once.
                UnityEngine.Object.Destroy(_field.gameObject);
                _field = null;
            }
            _for = map;

            TMP_InputField template = Chat.instance != null && ChatInput != null ? ChatInput(Chat.instance) : null;
            if (map.m_largeRoot == null || template == null)
            {
                return;
            }

            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, map.m_largeRoot.transform);
            copy.name = "CysaRaMapPinSearch";
            TMP_InputField field = copy.GetComponent<TMP_InputField>();
            if (field == null)
            {
                UnityEngine.Object.Destroy(copy);
                return;
            }

            // A copied layout element left with ignoreLayout off would have the box pushed around by
            // a layout group.
            foreach (LayoutElement element in copy.GetComponents<LayoutElement>())
            {
                element.ignoreLayout = true;
            }

            RectTransform rect = (RectTransform)copy.transform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.localScale = Vector3.one;
            rect.sizeDelta = new Vector2(Width, Height);
            // Top middle of the map, 70px below the top edge.
            rect.anchoredPosition = new Vector2(0f, -70f);

            // Fresh events drop any handlers carried over from the chat field, so typing here
            // never reaches chat.
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onSelect = new TMP_InputField.SelectionEvent();
            field.onDeselect = new TMP_InputField.SelectionEvent();
            field.onSubmit = new TMP_InputField.SubmitEvent();
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.contentType = TMP_InputField.ContentType.Standard;
            field.characterLimit = 40;
            field.restoreOriginalTextOnEscape = false;
            // With no navigation, arrow keys stay inside the box and do not move the selection to
            // other controls.
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            field.SetTextWithoutNotify("");

            if (field.placeholder is TMP_Text hint)
            {
                hint.text = Loc.T("mappinsearch_placeholder");
            }

            // The listener is added after SetTextWithoutNotify, so the setup itself never fires a
            // search.
            field.onValueChanged.AddListener(Search);
            copy.SetActive(true);
            _field = field;
        }
    }
}
