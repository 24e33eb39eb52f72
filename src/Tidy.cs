using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Remembers a text's layout flags before an update and puts them back afterwards when the update
/// left the text, colour and size as they were, so an unchanged text is not laid out again.
/// </summary>
internal sealed class TextGuard
{
    /// <summary>
    /// Shared by every guard; once set, all guards stay off until restart.
    /// </summary>
    private static bool _failed;

    private static AccessTools.FieldRef<TMP_Text, bool> Ref(string name)
    {
        try { return AccessTools.FieldRefAccess<TMP_Text, bool>(name); }
        catch (System.Exception) { return null; }
    }

    private static readonly AccessTools.FieldRef<TMP_Text, bool> Changed = Ref("m_havePropertiesChanged");
    private static readonly AccessTools.FieldRef<TMP_Text, bool> Layout  = Ref("m_isLayoutDirty");
    private static readonly AccessTools.FieldRef<TMP_Text, bool> Wide    = Ref("m_isPreferredWidthDirty");
    private static readonly AccessTools.FieldRef<TMP_Text, bool> High    = Ref("m_isPreferredHeightDirty");
    private static readonly AccessTools.FieldRef<TMP_Text, bool> Backing = Ref("m_IsTextBackingStringDirty");

    /// <summary>
    /// All five TextMeshPro fields must resolve, or every guard stays off.
    /// </summary>
    private static readonly bool Ready = Changed != null && Layout != null && Wide != null && High != null
                                         && Backing != null;

    private TMP_Text _text;
    private string   _before;
    private Color    _colour;
    private float    _size;
    private bool     _changed;
    private bool     _layout;
    private bool     _wide;
    private bool     _high;

    internal void Before(TMP_Text text)
    {
        _text   = null;
        _before = null;
        if (!Ready || _failed || text == null) return;

        try
        {
            // A pending backing-string change means the text itself is about to change, so nothing
            // is kept and After does nothing.
            if (Backing(text)) return;

            _changed = Changed(text);
            _layout  = Layout(text);
            _wide    = Wide(text);
            _high    = High(text);
            _before  = text.text;
            _colour  = text.color;
            _size    = text.fontSize;
            _text    = text;
        }
        catch (System.Exception ex)
        {
            Fail(ex);
        }
    }

    internal void After(TMP_Text text)
    {
        TMP_Text held   = _text;
        string   before = _before;
        // Cleared before any check so a held text is never restored twice or across calls.
        _text   = null;
        _before = null;
        // Flags go back only onto the same object that Before recorded.
        if (held == null || held != text || text == null) return;

        try
        {
            if (Backing(text)) return;

            // Put the flags back only when the text, colour and size are as they were.
            if (!string.Equals(text.text, before, System.StringComparison.Ordinal)
                || text.color != _colour || text.fontSize != _size)
                return;

            // Restoring the flags from before the update cancels the dirtying from the unchanged
            // write, so no new layout happens.
            Changed(text) = _changed;
            Layout(text)  = _layout;
            Wide(text)    = _wide;
            High(text)    = _high;
        }
        catch (System.Exception ex)
        {
            Fail(ex);
        }
    }

    private static void Fail(System.Exception ex)
    {
        if (_failed) return;
        _failed = true;
        Plugin.Log.LogWarning("The hover text tidy up tripped up and is off until the game restarts: " + ex.Message);
    }
}

/// <summary>
/// Keeps the crosshair name and the event name from being laid out again when their text did not
/// change, and hides the crosshair name while the inventory is open.
/// </summary>
[HarmonyPatch]
internal static class HoverName
{
    /// <summary>
    /// Appends the cached line under the hover name, writing only when that changes the text.
    /// </summary>
    internal static void Add(Hud hud, HoverCache cache)
    {
        string hover = hud.m_hoverName.text;
        string shown = cache.Join(hover, "\n");
        // Join returns the same string when there is no line, so no write happens and TextMeshPro
        // is not dirtied for nothing.
        if (!ReferenceEquals(shown, hover)) hud.m_hoverName.text = shown;
    }

    private static readonly TextGuard Crosshair = new();
    private static readonly TextGuard EventName = new();
    private static          bool      _quiet;

    /// <summary>
    /// The prefix runs first and the postfix last, so the guard covers every other patch's changes
    /// to the text.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static void Before(Hud __instance)
    {
        Crosshair.Before(__instance != null ? __instance.m_hoverName : null);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static void After(Hud __instance)
    {
        Crosshair.After(__instance != null ? __instance.m_hoverName : null);
        QuietBehindWindows(__instance != null ? __instance.m_hoverName : null);
    }

    /// <summary>
    /// Hides the crosshair name while the inventory is open and shows it again once it closes.
    /// </summary>
    private static void QuietBehindWindows(TMP_Text hover)
    {
        if (hover == null) return;
        if (InventoryGui.IsVisible())
        {
            // _quiet marks only a name this class turned off, so one disabled by something else is
            // not turned back on.
            if (hover.enabled)
            {
                hover.enabled = false;
                _quiet        = true;
            }
        }
        else if (_quiet)
        {
            _quiet = false;
            if (!hover.enabled) hover.enabled = true;
        }
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Hud), "UpdateEvent")]
    private static void BeforeEvent(Hud __instance)
    {
        EventName.Before(__instance != null ? __instance.m_eventName : null);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Hud), "UpdateEvent")]
    private static void AfterEvent(Hud __instance)
    {
        EventName.After(__instance != null ? __instance.m_eventName : null);
    }
}
