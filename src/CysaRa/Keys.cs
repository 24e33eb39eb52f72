using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa
{
    /// <summary>Input checks that yield to whatever is being typed.</summary>
    internal static class Keys
    {
        /// <summary>
        /// Starts at -1, which Time.frameCount never returns, so the first call always scans.
        /// </summary>
        private static int _frame = -1;
        private static bool _typing;

        // The scan runs once per frame, not once per key tested.
        internal static bool Typing()
        {
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                // If the scan throws, the frame counts as not typing, so keys keep reaching the
                // game.
                try { _typing = Look(); }
                catch (Exception) { _typing = false; }
            }

            return _typing;
        }

        /// <summary>
        /// Typing counts as true when any of the following holds:
        /// </summary>
        private static bool Look()
        {
            //   - the chat;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            //   - the console, the game's text boxes, the map's text input and the menu;
            if (Console.IsVisible() || Ui.TextBoxUp() || Minimap.InTextInput() || Menu.IsVisible()) return true;
            //   - the build palette's search box;
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return true;
            //   - the crafting panel's search box, which is our own; and the admin panel.
            if (CysaRa.Content.CraftSearch.Typing || CysaRa.Content.AdminPanel.FieldFocused()) return true;

            // Past the known fields, a focused uGUI or TextMeshPro input field under the current
            // selection also counts.
            GameObject o = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // With nothing selected, the cache is dropped so a destroyed object is not held or
            // compared later.
            if (o == null) { _selected = null; _selectedField = null; _selectedTmp = null; return false; }
            // Refind the input fields only when the selection moves.
            if (o != _selected) { _selected = o; _selectedField = o.GetComponent<InputField>(); _selectedTmp = o.GetComponent<TMP_InputField>(); }

            // A field that is selected but disabled or unfocused does not count as typing.
            return _selectedField != null && _selectedField.isActiveAndEnabled && _selectedField.isFocused
                || _selectedTmp != null && _selectedTmp.isActiveAndEnabled && _selectedTmp.isFocused;
        }

        // Keys that still reach the game while a field has focus: confirm, cancel, arrows,
        // modifiers and the mouse.
        internal static bool PassesWhileTyping(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None:
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                case KeyCode.Escape:
                case KeyCode.UpArrow:
                case KeyCode.DownArrow:
                case KeyCode.RightArrow:
                case KeyCode.LeftArrow:
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                case KeyCode.LeftMeta:
                case KeyCode.RightMeta:
                case KeyCode.AltGr:
                    return true;
            }

            // Mouse0 and every KeyCode value above it are mouse and joystick buttons in Unity, so
            // all of them pass.
            return (int)key >= (int)KeyCode.Mouse0;
        }

        internal static bool Blocked(KeyCode key)
        {
            // PassesWhileTyping is checked first, so the per-frame scan is skipped for keys that
            // always pass.
            return !PassesWhileTyping(key) && Typing();
        }

        internal static bool Down(KeyCode key)   { return Input.GetKeyDown(key) && !Blocked(key); }
        internal static bool Held(KeyCode key)   { return Input.GetKey(key) && !Blocked(key); }
        /// <summary>
        /// Releases are never blocked, so a key held before a field took focus still reports its
        /// release.
        /// </summary>
        internal static bool Up(KeyCode key)     { return Input.GetKeyUp(key); }

        internal static bool ZDown(KeyCode key)  { return ZInput.GetKeyDown(key) && !Blocked(key); }
        internal static bool ZHeld(KeyCode key)  { return ZInput.GetKey(key) && !Blocked(key); }
        /// <summary>
        /// Mouse buttons are never blocked.
        /// </summary>
        internal static bool MouseDown(int button) { return Input.GetMouseButtonDown(button); }

        // Named bindings; gamepad ones ("Joy...") are never blocked by a focused field.
        private static bool ButtonBlocked(string name)
        {
            // A null name is never blocked.
            return name != null && !name.StartsWith("Joy", StringComparison.Ordinal) && Typing();
        }

        internal static bool ButtonDown(string name) { return ZInput.GetButtonDown(name) && !ButtonBlocked(name); }
        internal static bool Button(string name)
        {
            // The test binding reads as held whatever the keyboard does.
            if (TestButton != null && name == TestButton)
                return true;

            return ZInput.GetButton(name) && !ButtonBlocked(name);
        }

        internal static bool ButtonUp(string name) { return ZInput.GetButtonUp(name); }

        internal static string TestButton;

        // The last selected object and its input fields.
        private static GameObject _selected;
        private static InputField _selectedField;
        private static TMP_InputField _selectedTmp;
    }
}
