// The loader's stand-in, configuration (working): KeyboardShortcut, a main key with modifier keys, read against the engine's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand
        };

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any(modifier => modifier != KeyCode.None))
            {
                throw new ArgumentException("Can't set modifiers without a main key");
            }
            var keys = new List<KeyCode> { mainKey };
            if (modifiers != null)
            {
                foreach (KeyCode modifier in modifiers)
                {
                    if (modifier != KeyCode.None && modifier != mainKey && !keys.Contains(modifier))
                    {
                        keys.Add(modifier);
                    }
                }
            }
            _allKeys = keys.ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys == null ? Enumerable.Empty<KeyCode>() : _allKeys.Skip(1).ToArray();

        /// <summary>Reads "Main + Modifier + ..." (key names as the engine's KeyCode); a name it does not know gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return Empty;
            }
            var keys = new List<KeyCode>();
            // Names are split only at '+', unlike BepInEx, which also splits at spaces, commas,
            // semicolons and '|'; so "LeftControl F1" gives Empty in this stub.
            foreach (string part in str.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                KeyCode key;
                // Names match here without regard to case, and numbers are refused; BepInEx uses
                // the case-sensitive Enum.Parse, which takes a number such as "97". A bad name
                // gives Empty here without the error line that BepInEx logs.
                if (!Enum.TryParse(name, true, out key) || !Enum.IsDefined(typeof(KeyCode), key) || IsNumber(name))
                {
                    return Empty;
                }
                keys.Add(key);
            }
            if (keys.Count == 0 || keys[0] == KeyCode.None)
            {
                return Empty;
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize()
        {
            if (_allKeys == null || MainKey == KeyCode.None)
            {
                return "";
            }
            return string.Join(" + ", _allKeys.Select(key => key.ToString()));
        }

        /// <summary>True in the frame the main key went down while every modifier (and no other) is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            KeyCode[] wanted = _allKeys.Skip(1).ToArray();
            if (wanted.Any(modifier => !Input.GetKey(modifier)))
            {
                return false;
            }
            KeyCode main = MainKey;
            return !ModifierKeys.Any(modifier => modifier != main && !wanted.Contains(modifier) && Input.GetKey(modifier));
        }

        private static bool IsNumber(string name) => name.Length > 0 && (char.IsDigit(name[0]) || name[0] == '-');

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Select(key => key.ToString()));
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            if (MainKey == KeyCode.None)
            {
                return 0;
            }
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers)
            {
                hash ^= (int)modifier * 397;
            }
            return hash;
        }

        public static bool operator ==(KeyboardShortcut left, KeyboardShortcut right) => left.Equals(right);

        public static bool operator !=(KeyboardShortcut left, KeyboardShortcut right) => !left.Equals(right);
    }
}
