// A small working replacement of the modding library Jotunn: the words one plug-in adds, per language, for the game's $tokens.
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization : CustomEntity
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        internal CustomLocalization()
        {
        }

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (string.IsNullOrEmpty(language) || words == null) return;
            Dictionary<string, string> table = Table(language);
            foreach (KeyValuePair<string, string> pair in words)
            {
                if (string.IsNullOrEmpty(pair.Key)) continue;
                table[Bare(pair.Key)] = pair.Value;
            }
            LocalizationManager.Instance.Added(this, language);
        }

        public void AddTranslation(ref string language, ref string key, string value)
        {
            AddTranslation(language, new Dictionary<string, string> { { key, value } });
        }

        internal bool TryTranslate(string language, string key, out string value)
        {
            value = null;
            return key != null && _languages.TryGetValue(language ?? "English", out Dictionary<string, string> table)
                && table.TryGetValue(Bare(key), out value);
        }

        internal bool Contains(string language, string key)
        {
            return TryTranslate(language, key, out _);
        }

        internal IReadOnlyDictionary<string, string> GetTranslations(string language)
        {
            return _languages.TryGetValue(language ?? "", out Dictionary<string, string> table)
                ? table
                : new Dictionary<string, string>();
        }

        private Dictionary<string, string> Table(string language)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> table))
            {
                table = new Dictionary<string, string>(StringComparer.Ordinal);
                _languages[language] = table;
            }
            return table;
        }

        internal static string Bare(string key)
        {
            return key.StartsWith("$", StringComparison.Ordinal) ? key.Substring(1) : key;
        }
    }
}
