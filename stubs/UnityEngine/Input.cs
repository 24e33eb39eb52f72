// The engine's plain stand-in: Input, answering what EngineStandIn presses (keys, mouse buttons, axes, mouse position and scroll, typed text).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds key, mouse-button and axis state fed in through Press, Release, Tap, SetAxis and
    /// AddInputString rather than read from devices as in Unity. BeginFrame moves pending presses
    /// and releases into the held, down and up sets, and EndFrame clears down and up and queues
    /// tapped keys for release. As a result, a Tap reads as down in one frame and as up in the
    /// next. Unlike Unity, mousePosition and mouseScrollDelta stay zero, as no code here stores
    /// anything else in them.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PressedPending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> ReleasedPending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> TapReleasePending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> ReleaseAtEndOfFrame = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, KeyCode> KeyNames = BuildKeyNames();
        private static string _pendingInputString = string.Empty;
        private static Vector2 _pendingScroll;
        private static Vector3 _mousePosition;

        public static Vector3 mousePosition => _mousePosition;

        public static Vector2 mouseScrollDelta { get; private set; }

        public static string inputString { get; private set; } = string.Empty;

        public static bool anyKeyDown => Down.Count > 0;

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        public static bool GetKey(string name) => Held.Contains(KeyFromName(name));

        public static bool GetKeyDown(string name) => Down.Contains(KeyFromName(name));

        public static bool GetKeyUp(string name) => Up.Contains(KeyFromName(name));

        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// An axis that was never set gives 0 here, where Unity throws an ArgumentException for an
        /// axis that is not set up; the stored value comes back without Unity's smoothing.
        /// </summary>
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float value) ? value : 0f;

        public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0f;

        /// <summary>
        /// This and GetButtonUp are always false here, even in the frame GetButton turns true,
        /// where Unity reports that frame.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => false;

        public static bool GetButtonUp(string buttonName) => false;

        internal static KeyCode KeyFromName(string name)
        {
            if (name == null)
            {
                throw new ArgumentException("Input Key named:  is unknown");
            }
            if (KeyNames.TryGetValue(name.ToLowerInvariant(), out KeyCode key))
            {
                return key;
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        private static Dictionary<string, KeyCode> BuildKeyNames()
        {
            var names = new Dictionary<string, KeyCode>(StringComparer.Ordinal);
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                names.TryAdd(key.ToString().ToLowerInvariant(), key);
            }
            for (char letter = 'a'; letter <= 'z'; letter++)
            {
                names[letter.ToString()] = KeyCode.A + (letter - 'a');
            }
            for (int digit = 0; digit <= 9; digit++)
            {
                names[digit.ToString()] = KeyCode.Alpha0 + digit;
                names["[" + digit + "]"] = KeyCode.Keypad0 + digit;
            }
            for (int number = 1; number <= 15; number++)
            {
                names["f" + number] = KeyCode.F1 + (number - 1);
            }
            for (int button = 0; button <= 6; button++)
            {
                names["mouse " + button] = KeyCode.Mouse0 + button;
            }
            names["left shift"] = KeyCode.LeftShift;
            names["right shift"] = KeyCode.RightShift;
            names["left ctrl"] = KeyCode.LeftControl;
            names["right ctrl"] = KeyCode.RightControl;
            names["left alt"] = KeyCode.LeftAlt;
            names["right alt"] = KeyCode.RightAlt;
            names["left cmd"] = KeyCode.LeftCommand;
            names["right cmd"] = KeyCode.RightCommand;
            names["up"] = KeyCode.UpArrow;
            names["down"] = KeyCode.DownArrow;
            names["left"] = KeyCode.LeftArrow;
            names["right"] = KeyCode.RightArrow;
            names["space"] = KeyCode.Space;
            names["enter"] = KeyCode.Return;
            names["return"] = KeyCode.Return;
            names["escape"] = KeyCode.Escape;
            names["backspace"] = KeyCode.Backspace;
            names["tab"] = KeyCode.Tab;
            names["delete"] = KeyCode.Delete;
            names["insert"] = KeyCode.Insert;
            names["home"] = KeyCode.Home;
            names["end"] = KeyCode.End;
            names["page up"] = KeyCode.PageUp;
            names["page down"] = KeyCode.PageDown;
            names["caps lock"] = KeyCode.CapsLock;
            names["`"] = KeyCode.BackQuote;
            names["-"] = KeyCode.Minus;
            names["="] = KeyCode.Equals;
            names["["] = KeyCode.LeftBracket;
            names["]"] = KeyCode.RightBracket;
            names[";"] = KeyCode.Semicolon;
            names["'"] = KeyCode.Quote;
            names[","] = KeyCode.Comma;
            names["."] = KeyCode.Period;
            names["/"] = KeyCode.Slash;
            names["\\"] = KeyCode.Backslash;
            return names;
        }

        internal static void Press(KeyCode key)
        {
            PressedPending.Add(key);
            ReleasedPending.Remove(key);
        }

        internal static void Release(KeyCode key)
        {
            ReleasedPending.Add(key);
            PressedPending.Remove(key);
        }

        internal static void Tap(KeyCode key)
        {
            Press(key);
            TapReleasePending.Add(key);
        }

        internal static void SetAxis(string axisName, float value)
        {
            Axes[axisName] = Mathf.Clamp(value, -1f, 1f);
        }

        internal static void AddInputString(string text)
        {
            _pendingInputString += text;
        }

        internal static void BeginFrame()
        {
            foreach (KeyCode key in PressedPending)
            {
                if (Held.Add(key))
                {
                    Down.Add(key);
                }
            }
            PressedPending.Clear();
            foreach (KeyCode key in ReleasedPending)
            {
                if (Held.Remove(key))
                {
                    Up.Add(key);
                }
            }
            ReleasedPending.Clear();
            foreach (KeyCode key in TapReleasePending)
            {
                ReleaseAtEndOfFrame.Add(key);
            }
            TapReleasePending.Clear();
            mouseScrollDelta = _pendingScroll;
            _pendingScroll = Vector2.zero;
            inputString = _pendingInputString;
            _pendingInputString = string.Empty;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = string.Empty;
            foreach (KeyCode key in ReleaseAtEndOfFrame)
            {
                ReleasedPending.Add(key);
            }
            ReleaseAtEndOfFrame.Clear();
        }

        internal static void Reset()
        {
            Held.Clear();
            PressedPending.Clear();
            ReleasedPending.Clear();
            TapReleasePending.Clear();
            ReleaseAtEndOfFrame.Clear();
            Down.Clear();
            Up.Clear();
            Axes.Clear();
            _pendingInputString = string.Empty;
            inputString = string.Empty;
            _pendingScroll = Vector2.zero;
            mouseScrollDelta = Vector2.zero;
            _mousePosition = Vector3.zero;
        }
    }
}
