using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// Reads boss names and numbers from config text and tells which vanilla bosses the world has beaten,
    /// each boss being known by its global key.
    internal static class BossGates
    {
        private static readonly Dictionary<string, string> Nicknames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eikthyr", "defeated_eikthyr" },
            { "elder", "defeated_gdking" },
            { "theelder", "defeated_gdking" },
            { "gdking", "defeated_gdking" },
            { "bonemass", "defeated_bonemass" },
            { "moder", "defeated_dragon" },
            { "dragon", "defeated_dragon" },
            { "yagluth", "defeated_goblinking" },
            { "goblinking", "defeated_goblinking" },
            { "queen", "defeated_queen" },
            { "seekerqueen", "defeated_queen" },
            { "thequeen", "defeated_queen" },
            { "fader", "defeated_fader" },
        };

        /// The global key for a boss the way a config line names it; a name that is already a key passes.
        internal static string KeyOf(string name)
        {
            string text = (name ?? "").Trim();
            if (text.Length == 0)
            {
                return "";
            }
            // Spaces and underscores are dropped so "The Elder" and "the_elder" both match
            // "theelder".
            string plain = text.Replace(" ", "").Replace("_", "").ToLowerInvariant();
            string key;
            if (Nicknames.TryGetValue(plain, out key))
            {
                return key;
            }
            // "defeated" is eight characters, so "Defeated Elder" becomes "elder" and maps to
            // "defeated_gdking"; an unknown rest falls through.
            if (plain.StartsWith("defeated", StringComparison.Ordinal) && Nicknames.TryGetValue(plain.Substring(8), out key))
            {
                return key;
            }
            // Unknown names come back trimmed but with their spaces, underscores and case intact,
            // to be used as a raw key.
            return text;
        }

        internal static bool Beaten(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                // No key means no gate, so an empty or missing boss name reads as already beaten.
                return true;
            }
            ZoneSystem zone = ZoneSystem.instance;
            // Without a zone system, as before a world loads, every named boss reads as unbeaten.
            return zone != null && zone.GetGlobalKey(key);
        }

        /// How many bosses the world has dropped.
        internal static int WorldBeaten()
        {
            return BossProgress.WorldCount();
        }

        /// The player's carried count while progress is tracked per player and a local player exists;
        /// otherwise the world count.
        internal static int YoursBeaten()
        {
            return BossProgress.On && Player.m_localPlayer != null ? BossProgress.Carried() : BossProgress.WorldCount();
        }

        /// Names separated by commas, semicolons or line ends; spaces and underscores inside a name survive,
        /// the name is trimmed as a whole.
        internal static List<string> Entries(string text)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return names;
            }
            // Only '\n' splits lines; a '\r' left by CRLF text is removed by the Trim below.
            foreach (string clause in text.Split(',', ';', '\n'))
            {
                string name = clause.Trim();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return names;
        }

        /// A "name:number" config string read as a table, names trimmed and a later pair of the same name
        /// winning; numbers culture-invariant, negatives clamped to zero.
        internal static Dictionary<string, float> Numbers(string text)
        {
            Dictionary<string, float> numbers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (string clause in Entries(text))
            {
                // The last colon or space splits, so "The Elder 2" gives "The Elder" and 2, and
                // "x:1:5" gives "x:1" and 5.
                int split = clause.LastIndexOfAny(new char[] { ':', ' ' });
                // A separator at the very start or end leaves no name or no number, and the clause
                // is skipped.
                if (split > 0 && split < clause.Length - 1)
                {
                    string name = clause.Substring(0, split).Trim().TrimEnd(':').Trim();
                    float number;
                    if (name.Length > 0
                        && float.TryParse(clause.Substring(split + 1).Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out number))
                    {
                        numbers[name] = Mathf.Max(0f, number);
                    }
                }
            }
            return numbers;
        }

        /// Whole numbers, comma, semicolon or line separated, the unreadable left out.
        internal static List<int> Ints(string text)
        {
            List<int> numbers = new List<int>();
            foreach (string word in Entries(text))
            {
                int number;
                if (int.TryParse(word, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                {
                    numbers.Add(number);
                }
            }
            return numbers;
        }
    }
}
