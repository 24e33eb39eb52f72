using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Checks our own keyboard shortcuts the way the game's own hotkeys work:
    /// down, held, or up edge per frame, with exactly the shortcut's modifiers held.
    /// </summary>
    internal static class Shortcuts
    {
        /// <summary>
        /// Reads the shortcut's private key array directly, since BepInEx's AllKeys property returns
        /// a fresh copy on every call. Null if the field isn't there.
        /// </summary>
        static AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> MakeAllKeys()
        {
            try
            {
                // The field type is checked before building the ref, so a renamed or retyped field
                // gives null here instead of a throw at load.
                return AccessTools.Field(typeof(KeyboardShortcut), "_allKeys")?.FieldType == typeof(KeyCode[])
                    ? AccessTools.StructFieldRefAccess<KeyboardShortcut, KeyCode[]>("_allKeys") : null;
            }
            catch (Exception) { return null; }
        }
        private static readonly AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> AllKeys = MakeAllKeys();

        /// <summary>
        /// Both sides of each modifier kind, used to reject extra modifiers that the shortcut
        /// doesn't name.
        /// </summary>
        private static readonly KeyCode[] ModifierKeys = new[]
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftShift, KeyCode.RightShift
        };

        /// <summary>
        /// Keys set by tests, which can't press keys through UnityEngine.Input.
        /// TestDown counts as pressed once and is cleared by Down; TestHeld counts as held until reset.
        /// </summary>
        internal static KeyCode TestHeld = KeyCode.None;
        internal static KeyCode TestDown = KeyCode.None;

        /// <summary>
        /// Pressed this frame with exactly the shortcut's modifiers held, unless the key is blocked.
        /// </summary>
        internal static bool Down(KeyboardShortcut shortcut)
        {
            var key = shortcut.MainKey;
            // A test key counts without reading Input or Keys.Blocked. Clearing it makes it fire
            // on one call only.
            if (key != KeyCode.None && key == TestDown)
            {
                TestDown = KeyCode.None;
                return true;
            }
            // Cheap checks come first, and ModifiersMatch only runs once the main key has really
            // gone down this frame.
            return key != KeyCode.None && Input.GetKeyDown(key) && !Keys.Blocked(key) && ModifiersMatch(shortcut);
        }

        internal static bool Held(KeyboardShortcut shortcut)
        {
            var key = shortcut.MainKey;
            // TestHeld is not cleared, so it stays held on every call until a test resets it.
            if (key != KeyCode.None && key == TestHeld) { return true; }
            return key != KeyCode.None && Input.GetKey(key) && !Keys.Blocked(key) && ModifiersMatch(shortcut);
        }

        /// <summary>Released this frame with the shortcut's modifiers held.</summary>
        internal static bool Up(KeyboardShortcut shortcut)
        {
            var key = shortcut.MainKey;
            // There is no blocked check and no test key here, so a release still counts while the
            // key is blocked.
            return key != KeyCode.None && Input.GetKeyUp(key) && ModifiersMatch(shortcut);
        }

        /// <summary>
        /// Every one of the shortcut's own keys is held, and no modifier of a kind that isn't part of it.
        /// </summary>
        private static bool ModifiersMatch(KeyboardShortcut shortcut)
        {
            var key = shortcut.MainKey;
            bool ctrl = false, alt = false, shift = false;
            // Reading the array by ref avoids the copy that Modifiers or AllKeys would allocate on
            // every frame.
            var keys = AllKeys != null ? AllKeys(ref shortcut) : null;
            if (keys != null)
            {
                // _allKeys is the main key first, then the modifiers. The array is theirs.
                for (int i = 1; i < keys.Length; i++)
                {
                    var mod = keys[i];
                    if (!Input.GetKey(mod)) { return false; }
                    // A named modifier allows both sides of its kind. Ctrl+X set with LeftControl
                    // also lets RightControl be held without failing the match.
                    ctrl |= mod == KeyCode.LeftControl || mod == KeyCode.RightControl;
                    alt |= mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt;
                    shift |= mod == KeyCode.LeftShift || mod == KeyCode.RightShift;
                }
            }
            else
            {
                foreach (var mod in shortcut.Modifiers)
                {
                    if (!Input.GetKey(mod)) { return false; }
                    ctrl |= mod == KeyCode.LeftControl || mod == KeyCode.RightControl;
                    alt |= mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt;
                    shift |= mod == KeyCode.LeftShift || mod == KeyCode.RightShift;
                }
            }
            // Any held modifier of a kind the shortcut doesn't name fails the match. Ctrl+X does
            // not fire while Shift is also held.
            foreach (var mod in ModifierKeys)
            {
                // A shortcut whose main key is itself a modifier, such as LeftShift alone, must
                // not be rejected for holding that key.
                if (mod == key) { continue; }
                bool isCtrl = mod == KeyCode.LeftControl || mod == KeyCode.RightControl;
                bool isAlt = mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt;
                // The last case catches only the two Shift keys, since every entry in ModifierKeys
                // is Ctrl, Alt or Shift.
                if (isCtrl && ctrl || isAlt && alt || !isCtrl && !isAlt && shift) { continue; }
                if (Input.GetKey(mod)) { return false; }
            }
            return true;
        }
    }
}
