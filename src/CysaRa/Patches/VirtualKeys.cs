using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches;

/// <summary>
/// One key, pressed on purpose.
///
/// NEW-4: the caller names a shortcut, and this class traps exactly two static
/// getters on Unity's <c>Input</c> and answers them for that key during a short
/// window of frames. Everything else calls straight through.
///
/// Deliberately small. One key and its modifiers at a time, held for two frames
/// at most, and never cancelled by a release.
/// </summary>
internal static class VirtualKeys
{
    /// <summary>
    /// Press <paramref name="shortcut"/>. The main key reads as pressed down on the
    /// next frame; it and its modifiers read as held on that frame and the one after.
    /// </summary>
    internal static void Press(BepInEx.Configuration.KeyboardShortcut shortcut)
    {
        // With no main key there is nothing to press, so the hooks are not even installed.
        if (shortcut.MainKey == KeyCode.None) return;

        Hook();
        _main = shortcut.MainKey;
        _modifiers = shortcut.Modifiers.ToArray();
        // Frames are counted from now: the press shows on the next frame, so a caller reading
        // input later this frame sees nothing yet.
        _downFrame = Time.frameCount + 1;
        // Held covers the down frame and one more, so code that waits a frame after GetKeyDown
        // still sees the key.
        _heldUntil = Time.frameCount + 2;
    }

    private static bool _hooked;

    private static void Hook()
    {
        // The flag is set before patching, so a failed patch is not retried on every press.
        if (_hooked) return;
        _hooked = true;

        try
        {
            var harmony = new Harmony("cysara");
            harmony.Patch(
                AccessTools.Method(typeof(Input), nameof(Input.GetKeyDown), new[] { typeof(KeyCode) }),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(VirtualKeys), nameof(KeyDown))));
            harmony.Patch(
                AccessTools.Method(typeof(Input), nameof(Input.GetKey), new[] { typeof(KeyCode) }),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(VirtualKeys), nameof(KeyHeld))));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The radial menu could not press a key for you, so key actions there do nothing: " + ex.Message);
        }
    }

    private static void KeyDown(KeyCode key, ref bool __result)
    {
        // A real press already reported stays reported; only a false answer is changed.
        if (__result) return;
        if (key == KeyCode.None) return;
        if (key != _main) return;
        // Only the one frame counts as a key down, so the key is never seen going down twice.
        if (Time.frameCount != _downFrame) return;
        __result = true;
    }

    private static void KeyHeld(KeyCode key, ref bool __result)
    {
        if (__result) return;
        if (key == KeyCode.None) return;
        // Before any press both frames are -1 and frameCount is never negative, so no key reads as
        // held.
        if (Time.frameCount < _downFrame || Time.frameCount > _heldUntil) return;
        // The modifiers only read as held, never as pressed down.
        if (key != _main && System.Array.IndexOf(_modifiers, key) < 0) return;
        __result = true;
    }

    private static KeyCode _main = KeyCode.None;
    private static KeyCode[] _modifiers = new KeyCode[0];
    private static int _downFrame = -1;
    private static int _heldUntil = -1;
}
