/*
 * Decides whether a BepInEx keyboard shortcut was pressed, is held or was released, by testing its
 * main key through Unity's Input and then requiring that exactly its modifiers are down. Down and
 * Held also honour the test hooks and reject keys that Keys.Blocked reports. ModifiersMatch reads
 * the modifier list from the shortcut's private key array when the reflected accessor was built
 * once at type load. Otherwise it uses the public Modifiers property.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa
{
    // Hold/press detection for keyboard shortcuts. Only the main key is
    // tested against the blocked keys; modifiers must match exactly.
    // `_allKeys` is a BepInEx internal, so grab it through AccessTools and
    // degrade to the public Modifiers list if it ever goes.
    internal static class Shortcuts
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        /// <summary>
        /// Returns null instead of throwing when the field is absent or is not a KeyCode array, so
        /// a failed lookup only switches ModifiersMatch to its fallback path.
        /// </summary>
        private static AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> MakeAllKeys()
        {
            try
            {
                return AccessTools.Field(typeof(KeyboardShortcut), "_allKeys")?.FieldType ==
                    typeof(KeyCode[])
                    ? AccessTools.StructFieldRefAccess<KeyboardShortcut, KeyCode[]>("_allKeys")
                    : null;
            }
            catch (System.Exception) { return null; }
        }

        private static readonly AccessTools.StructFieldRef<KeyboardShortcut, KeyCode[]> AllKeys =
            MakeAllKeys();

        // Test hooks: a key in TestDown fires once through Down, a key in
        // TestHeld reads as held on every poll.
        internal static KeyCode TestHeld = KeyCode.None;
        internal static KeyCode TestDown = KeyCode.None;

        internal static bool Down(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            if (key != KeyCode.None && key == TestDown)
            {
                // Clearing the hook makes it a one-shot press; a second call in the same frame
                // falls through to the real key state.
                TestDown = KeyCode.None;
                return true;
            }
            return key != KeyCode.None && Input.GetKeyDown(key) && !Keys.Blocked(key) &&
                ModifiersMatch(shortcut);
        }

        internal static bool Held(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            if (key != KeyCode.None && key == TestHeld)
            {
                return true;
            }
            return key != KeyCode.None && Input.GetKey(key) && !Keys.Blocked(key) &&
                ModifiersMatch(shortcut);
        }

        internal static bool Up(KeyboardShortcut shortcut)
        {
            // Up ignores the test hooks and the blocked keys.
            KeyCode key = shortcut.MainKey;
            return key != KeyCode.None && Input.GetKeyUp(key) && ModifiersMatch(shortcut);
        }

        private static bool ModifiersMatch(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            bool shift = false;
            bool control = false;
            bool alt = false;

            KeyCode[] combo = AllKeys?.Invoke(ref shortcut);
            if (combo != null)
            {
                // Starting at 1 skips the first entry, treated here as the main key, so the loop
                // sees only modifiers; any one not held fails the match at once.
                for (int i = 1; i < combo.Length; ++i)
                {
                    KeyCode modifier = combo[i];
                    if (!Input.GetKey(modifier))
                    {
                        return false;
                    }
                    shift |= modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift;
                    control |= modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;
                    alt |= modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt;
                }
            }
            else
            {
                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (!Input.GetKey(modifier))
                    {
                        return false;
                    }
                    shift |= modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift;
                    control |= modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;
                    alt |= modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt;
                }
            }

            // LockModifiers: no extra modifier keys pressed beyond the combo.
            foreach (KeyCode modifier in ModifierKeys)
            {
                // A modifier key used as the main key, such as LeftAlt bound alone, is not counted
                // as an extra pressed modifier.
                if (modifier == main)
                {
                    continue;
                }
                bool isShift = modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift;
                bool isControl = modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;
                // Any key that is neither shift nor control falls into the alt branch. Example:
                // for Ctrl+K with LeftControl in the combo, control is true, so holding
                // RightControl still passes, while holding LeftShift fails because shift is false.
                bool required = (isShift && shift) || (isControl && control) || (!isShift && !isControl && alt);
                if (!required && Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
