// The plug-in's own StartValuesModel, written from its users: the values a world starts a new character with, and who had them.
using System;
using System.Collections.Generic;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>
    /// The server's store of starting values for one world, as AdminPanel keeps it in a text file: one
    /// "Section/Key&lt;TAB&gt;value" line for each setting a new character starts with, and one
    /// "served&lt;TAB&gt;character" line for each character that has already been given them.
    /// </summary>
    internal sealed class StartValuesModel
    {
        private const string ServedMark = "served";

        private readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        private readonly SortedSet<string> _served = new SortedSet<string>(StringComparer.Ordinal);

        /// <summary>How many starting values the world keeps.</summary>
        internal int Count => _values.Count;

        /// <summary>How many characters have already been given them.</summary>
        internal int ServedCount => _served.Count;

        /// <summary>The starting values, by "Section/Key".</summary>
        internal IEnumerable<KeyValuePair<string, string>> Values => _values;

        /// <summary>Who a character is to the server: the player's host and the character's id.</summary>
        internal static string CharacterId(string host, long playerId) => (host ?? "") + ":" + playerId;

        internal bool Has(string key) => key != null && _values.ContainsKey(key);

        /// <summary>Keep a starting value. False for a key that is no setting's ("Section/Key") or that the file could not hold.</summary>
        internal bool Set(string key, string value)
        {
            if (!Fits(key) || value == null) return false;
            _values[key] = value;
            return true;
        }

        /// <summary>Drop one starting value; false when there was none.</summary>
        internal bool Clear(string key) => key != null && _values.Remove(key);

        /// <summary>Drop every starting value and say how many there were. Who was served stays.</summary>
        internal int ClearAll()
        {
            int count = _values.Count;
            _values.Clear();
            return count;
        }

        /// <summary>Mark a character as given its starting values; false when it already was.</summary>
        internal bool MarkServed(string character)
        {
            if (string.IsNullOrEmpty(character) || character.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) return false;
            return _served.Add(character);
        }

        /// <summary>Of what a server offered, the values to take: settings that may be taken and that the player has left at
        /// their default, and that the offer changes. A setting offered twice is taken once, as first offered.</summary>
        internal static List<KeyValuePair<string, string>> ToTake(IEnumerable<KeyValuePair<string, string>> offered,
            Func<string, bool> takeable, Func<string, string> current, Func<string, string> fallback)
        {
            var taken = new List<KeyValuePair<string, string>>();
            if (offered == null) return taken;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in offered)
            {
                if (pair.Key == null || pair.Value == null || !seen.Add(pair.Key) || !takeable(pair.Key)) continue;
                string now = current(pair.Key), made = fallback(pair.Key);
                // A value that cannot be read, or one the player changed from the default, is his and stays.
                if (now == null || made == null || !string.Equals(now, made, StringComparison.Ordinal)) continue;
                if (string.Equals(now, pair.Value, StringComparison.Ordinal)) continue;
                taken.Add(pair);
            }
            return taken;
        }

        /// <summary>The file's text.</summary>
        internal string Write()
        {
            var text = new StringBuilder();
            foreach (var pair in _values) text.Append(pair.Key).Append('\t').Append(Escape(pair.Value)).Append('\n');
            foreach (string character in _served) text.Append(ServedMark).Append('\t').Append(character).Append('\n');
            return text.ToString();
        }

        /// <summary>Read a file's text; lines it cannot read are skipped and counted.</summary>
        internal static StartValuesModel Read(string text, out int skipped)
        {
            skipped = 0;
            var model = new StartValuesModel();
            if (string.IsNullOrEmpty(text)) return model;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                int tab = line.IndexOf('\t');
                if (tab <= 0) { skipped++; continue; }
                string name = line.Substring(0, tab), rest = line.Substring(tab + 1);
                bool read = name == ServedMark ? model.MarkServed(rest) : model.Set(name, Unescape(rest));
                if (!read) skipped++;
            }
            return model;
        }

        // A setting's key is "Section/Key", with nothing that would break its line.
        private static bool Fits(string key) =>
            !string.IsNullOrEmpty(key) && key.IndexOf('/') > 0 && key.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0;

        private static string Escape(string value) =>
            value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0) return value;
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length) { text.Append(c); continue; }
                char next = value[++i];
                text.Append(next == 't' ? '\t' : next == 'r' ? '\r' : next == 'n' ? '\n' : next);
            }
            return text.ToString();
        }
    }
}
