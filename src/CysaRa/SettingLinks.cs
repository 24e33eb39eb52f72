using System;
using System.Collections.Generic;

namespace CysaRa
{
    /// <summary>Where one setting's name starts and how long it is, in a string of descriptive text.</summary>
    internal sealed class SettingLinkSpan
    {
        public readonly int Start;
        public readonly int Length;
        public readonly string Key;

        public SettingLinkSpan(int start, int length, string key)
        {
            Start = start;
            Length = length;
            Key = key;
        }
    }

    /// <summary>
    /// Finds where one CysaRa setting's name is mentioned inside another one's
    /// descriptive text, so the F9 settings panel can underline it and make it a link
    /// whose hover text is that setting's own description. The names are matched
    /// whole and case-sensitively, longest first, so "Animal capture" never turns up
    /// inside "Animal capture failure chance". One-word names are skipped at the start
    /// of a sentence and right after a capitalised word. Pure text logic, no UI, so it
    /// is directly testable.
    /// </summary>
    internal sealed class SettingLinks
    {
        internal const int ShortestSingleWord = 5;
        internal const int ShortestName = 4;

        private readonly Dictionary<string, List<KeyValuePair<string, string>>> _byFirstWord = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);

        /// <summary>Builds the link list from names paired with setting keys. Names under four characters, names starting or ending in punctuation, one-word names under five letters, duplicates by name (first one's key wins), and pairs with no key are dropped.</summary>
        internal SettingLinks(IEnumerable<KeyValuePair<string, string>> names)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in names)
            {
                string name = (pair.Key ?? "").Trim();
                // Duplicates by name keep the first key; nameless keys are skipped.
                if (pair.Value == null || !Linkable(name) || !seen.Add(name)) continue;
                string first = FirstWord(name, 0);
                List<KeyValuePair<string, string>> list;
                if (!_byFirstWord.TryGetValue(first, out list))
                {
                    list = new List<KeyValuePair<string, string>>();
                    _byFirstWord[first] = list;
                }
                list.Add(new KeyValuePair<string, string>(name, pair.Value));
            }
            foreach (List<KeyValuePair<string, string>> list in _byFirstWord.Values)
            {
                // Longest first, so at a shared first word the fullest matching name wins.
                list.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            }
        }

        /// <summary>Names this link scheme handles: at least four characters, starting and ending with a letter or digit, and one-word names at least five letters long.</summary>
        internal static bool Linkable(string name)
        {
            if (name.Length < ShortestName || !IsWord(name[0]) || !IsWord(name[name.Length - 1])) return false;
            return !SingleWord(name) || name.Length >= ShortestSingleWord;
        }

        /// <summary>A name that is one word with no spaces in it.</summary>
        internal static bool SingleWord(string name)
        {
            return name.IndexOf(' ') < 0;
        }

        /// <summary>Non-overlapping name occurrences in <paramref name="text"/>, longest name first at each spot. Spans to the setting with key <paramref name="selfKey"/> are skipped.</summary>
        internal List<SettingLinkSpan> Find(string text, string selfKey)
        {
            List<SettingLinkSpan> hits = new List<SettingLinkSpan>();
            if (string.IsNullOrEmpty(text)) return hits;
            int i = 0;
            while (i < text.Length)
            {
                // Only starts of words are tried, so a name is never found inside another word.
                if (!IsWord(text[i]) || (i > 0 && IsWord(text[i - 1])))
                {
                    i++;
                    continue;
                }
                string first = FirstWord(text, i);
                int advance = 0;
                List<KeyValuePair<string, string>> candidates;
                if (_byFirstWord.TryGetValue(first, out candidates))
                {
                    foreach (KeyValuePair<string, string> pair in candidates)
                    {
                        int end = i + pair.Key.Length;
                        // The text has to match the whole name exactly, case included, from this
                        // spot.
                        if (end > text.Length || string.CompareOrdinal(text, i, pair.Key, 0, pair.Key.Length) != 0) continue;
                        // Rejects a name that runs straight into more letters, such as "Fish"
                        // inside "Fishing".
                        if (end < text.Length && IsWord(text[end])) continue;
                        // A one-word name at the start of a sentence, or right after a capitalised
                        // word, is usually ordinary text or part of a proper name, so it isn't
                        // linked.
                        if (SingleWord(pair.Key) && (SentenceStart(text, i) || AfterProperWord(text, i))) continue;
                        advance = pair.Key.Length;
                        // A mention of the setting itself is skipped over without a link, so a
                        // shorter name inside it can't link either.
                        if (string.Equals(pair.Value, selfKey, StringComparison.OrdinalIgnoreCase)) break;
                        hits.Add(new SettingLinkSpan(i, pair.Key.Length, pair.Value));
                        break;
                    }
                }
                // Jumps past the matched name, or past the current word, so spans never overlap.
                i += advance > 0 ? advance : first.Length;
            }
            return hits;
        }

        private static bool IsWord(char c)
        {
            return char.IsLetterOrDigit(c);
        }

        private static string FirstWord(string text, int at)
        {
            int end = at;
            while (end < text.Length && IsWord(text[end])) end++;
            return text.Substring(at, end - at);
        }

        private static bool SentenceStart(string text, int at)
        {
            int j = at - 1;
            while (j >= 0 && char.IsWhiteSpace(text[j])) j--;
            // Colons and bullets count as sentence starts too, since descriptions use them to
            // begin list items.
            return j < 0 || text[j] == '.' || text[j] == '!' || text[j] == '?' || text[j] == ':' || text[j] == '\u2022';
        }

        private static bool AfterProperWord(string text, int at)
        {
            // Only one plain space between the words counts; a comma or two spaces break the run.
            if (at < 2 || text[at - 1] != ' ' || !IsWord(text[at - 2])) return false;
            int start = at - 2;
            while (start > 0 && IsWord(text[start - 1])) start--;
            // A capitalised word that itself opens a sentence doesn't count as a proper name.
            return char.IsUpper(text[start]) && !SentenceStart(text, start);
        }
    }
}
