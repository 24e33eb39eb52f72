using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    // Pure table math behind the reserve list - kept free of any game type.
    internal static class ReserveMath
    {
        /// <summary>
        /// Upper bound for any typed amount.
        /// </summary>
        internal const int Most = 100000;

        // Lower-case letters and digits only - "(Clone)" and spaces never count.
        internal static string Squash(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            // Only the exact "(Clone)" is removed, before filtering; "(clone)" would leave "clone"
            // in the key.
            string clean = text.Replace("(Clone)", "");
            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // "Eitr=0, Wood=100, Ooze:0".  The last ':' or '=' of a pair splits the
        // name, so an item name may itself contain a ':' or '='.  A pair with
        // no name, a non-numeric amount or a negative one lands in unread, word
        // for word: a typo'd line is shown back for correction, never applied
        // as "0".  Pairs are comma-, semicolon- or newline-separated; a
        // repeated name is the player's last word.
        internal static Dictionary<string, int> Parse(string raw, List<string> unread)
        {
            var table = new Dictionary<string, int>(System.StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw)) return table;
            foreach (var part in raw.Split(new[] { ',', ';', '\n' }))
            {
                string line = part.Trim();
                if (line.Length == 0) continue;
                // No separator gives -1 and a leading one gives 0; both leave the name empty, so
                // the line goes to unread.
                int cut = line.LastIndexOfAny(new[] { ':', '=' });
                string name = cut > 0 ? Squash(line.Substring(0, cut)) : "";
                int amount;
                if (name.Length == 0
                    || !int.TryParse(line.Substring(cut + 1).Trim(),
                           NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)
                    || amount < 0)
                {
                    unread?.Add(line);
                    continue;
                }
                // "Wood=250000" is stored as 100000.
                table[name] = Math.Min(amount, Most);
            }
            return table;
        }

        // Whatever the table keeps out of the forge.  The first id the item
        // goes by that has a row gives the amount, whichever of them the
        // player typed; with no row at all the fallback holds (never below 0).
        internal static int Keep(Dictionary<string, int> table, int fallback, params string[] names)
        {
            if (table != null && names != null)
                foreach (var n in names)
                {
                    string k = Squash(n);
                    // Names that squash to nothing are skipped, and the order of names decides
                    // which row wins.
                    if (k.Length > 0 && table.TryGetValue(k, out int want)) return want;
                }
            return Math.Max(0, fallback);
        }

        // What the chests hold beyond the reserve.
        internal static int Spare(int inChests, int keep) => Math.Max(0, inChests - Math.Max(0, keep));
        // The same, capped at what is on hand at the given quality.
        internal static int Spare(int atQuality, int inChests, int keep) => Math.Min(Math.Max(0, atQuality), Spare(inChests, keep));
        // What the table actually kept in the chests, whatever was asked of it.
        internal static int Kept(int inChests, int keep) => Math.Min(Math.Max(0, inChests), Math.Max(0, keep));
    }
}
