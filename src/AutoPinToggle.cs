/*
 * Adds a button on the large map, plus a keyboard shortcut, that flips the Hiding flag which Hides
 * checks before letting a harvest or ore pin through. A Harmony postfix on Minimap.Update polls
 * the shortcut each frame, builds the button when first needed or when the map instance changes,
 * shows or hides it, and keeps its position in step with the rumour journal's map button. Flip
 * toggles the flag, refreshes the label and raises the map's pin-update flag so the pins are
 * redrawn.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// A button on the big map for hiding the automatic pins again, without digging through the settings menu.
/// </summary>
[HarmonyPatch]
internal static class AutoPinToggle
{
    internal static ConfigEntry<bool> Button = null!;
    internal static ConfigEntry<KeyboardShortcut> Key = null!;
    internal static bool Hiding;

    private static GameObject? _button;
    private static Text? _label;
    private static Minimap? _for;
    private static bool _told;

    /// <summary>
    /// Reflected accessor for the map's pin-update field; Flip checks it for null before writing
    /// through it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool> Redraw = SafeAccess.FieldRef<Minimap, bool>("m_pinUpdateRequired");

    internal static bool Shown => _button != null && _button.activeSelf;

    /// <summary>
    /// While Hiding is off nothing is hidden, and a null pin is never hidden.
    /// </summary>
    internal static bool Hides(Minimap.PinData pin) => Hiding && pin != null && (AutoPins.Harvest(pin) || OrePins.IsOrePin(pin));

    internal static void Flip()
    {
        Hiding = !Hiding;
        Relabel();
        if (Minimap.instance != null && Redraw != null)
            Redraw(Minimap.instance) = true;
    }

    /// <summary>
    /// The label names what a click will do: the show text while hiding, the hide text otherwise.
    /// </summary>
    private static string Word() => Loc.T(Hiding ? "autopins_toggle_show" : "autopins_toggle_hide");

    private static void Relabel()
    {
        if (_label != null) _label.text = Word();
    }

    /// <summary>
    /// Hiding alone keeps the button wanted, so pins hidden earlier can still be brought back after
    /// both pin features are switched off.
    /// </summary>
    private static bool Wanted() => Hiding || (AutoPins.Enabled?.Value == true) || OrePins.On;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static void OnMap(Minimap __instance)
    {
        // Only the current map instance drives the button.
        if (__instance == null || __instance != Minimap.instance) return;
        try
        {
            var player = Player.m_localPlayer;
            // A shortcut with no main key is ignored, as is a press while KeyActions.Typing is
            // true.
            if (player != null && Key != null && Key.Value.MainKey != KeyCode.None && Shortcuts.Down(Key.Value) && !KeyActions.Typing())
            {
                Flip();
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(Hiding ? "autopins_toggle_hidden" : "autopins_toggle_shown"));
            }

            bool show = __instance.m_mode == Minimap.MapMode.Large && player != null && Button?.Value == true && Wanted();
            // The old button hangs under the previous map's large root, so a new map instance gets
            // a fresh button.
            if (show && (_button == null || _for != __instance)) Build(__instance);
            if (_button == null) return;
            if (_button.activeSelf != show) _button.SetActive(show);
            if (!show) return;

            var rect = (RectTransform)_button.transform;
            // The y offset is -112 while RumourJournal.MapButtonShown is true and -70 otherwise.
            var wanted = new Vector2(-120f, RumourJournal.MapButtonShown ? -112f : -70f);
            if (rect.anchoredPosition != wanted) rect.anchoredPosition = wanted;
        }
        catch (System.Exception e)
        {
            // Update runs every frame, so _told keeps the warning to a single log line.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning($"The auto pin button on the map tripped up. This is only logged once. {e.Message}");
            }
        }
    }

    private static void Build(Minimap map)
    {
        if (_button != null)
        {
            Object.Destroy(_button);
            _button = null;
            _label = null;
        }

        _for = map;
        if (map.m_largeRoot == null || GUIManager.Instance == null) return;

        var corner = new Vector2(1, 1);
        // Anchored to the top-right corner, 120 left and 70 down, 190 by 36 in size.
        _button = GUIManager.Instance.CreateButton(Word(), map.m_largeRoot.transform, corner, corner, new Vector2(-120f, -70f), 190f, 36f);
        _button.name = "CysaRaAutoPinToggle";
        _button.GetComponent<Button>()?.onClick.AddListener(Flip);

        _label = _button.GetComponentInChildren<Text>();
        if (_label != null)
        {
            _label.fontSize = 15;
            // Best fit lets longer translated labels shrink from 15 down to 10.
            _label.resizeTextForBestFit = true;
            _label.resizeTextMinSize = 10;
            _label.resizeTextMaxSize = 15;
        }
    }
}
