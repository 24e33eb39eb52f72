// The game's plain stand-in: Localization, the word store that turns $tokens into the words added for the selected language.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class Localization
{
    // The words already looked up, emptied whenever the store changes.
    public class TranslationCache
    {
        public readonly Dictionary<string, string> m_entries = new Dictionary<string, string>();

        public bool TryGetValue(string key, out string value) => m_entries.TryGetValue(key, out value);

        public void Put(string key, string value) => m_entries[key] = value;

        public void EvictAll() => m_entries.Clear();
    }

    public const string DefaultLanguage = "English";

    public static Localization m_instance;

    // Every language's words as added (key without the '$').
    public static readonly Dictionary<string, Dictionary<string, string>> m_languageWords =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public TranslationCache m_cache = new TranslationCache();
    public List<string> m_languages = new List<string>();
    public string m_language = DefaultLanguage;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                Initialize();
            }
            return m_instance;
        }
    }

    public static void Initialize()
    {
        if (m_instance != null)
        {
            return;
        }
        m_instance = new Localization();
        m_instance.SetupLanguage(m_instance.GetSelectedLanguage());
    }

    public Localization()
    {
        m_languages.Add(DefaultLanguage);
        // This stub uses a fixed list. The game reads its languages from its bundled translation
        // table.
        foreach (string language in new[] { "Swedish", "French", "Italian", "German", "Spanish", "Russian", "Portuguese_Brazilian", "Polish", "Chinese", "Japanese", "Korean", "Norwegian" })
        {
            m_languages.Add(language);
        }
    }

    public string GetSelectedLanguage()
    {
        return PlayerPrefs.GetString("language", DefaultLanguage);
    }

    public List<string> GetLanguages()
    {
        var languages = new List<string>(m_languages);
        foreach (string language in m_languageWords.Keys)
        {
            if (!languages.Contains(language))
            {
                languages.Add(language);
            }
        }
        return languages;
    }

    public void SetLanguage(string language)
    {
        PlayerPrefs.SetString("language", language);
        SetupLanguage(language);
    }

    /// <summary>
    /// This stub fills the table only from words added through AddWord, English first and then the
    /// chosen language on top. The game loads the words from its bundled translation text.
    /// </summary>
    public bool SetupLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? DefaultLanguage : language;
        m_translations.Clear();
        m_cache.EvictAll();
        if (m_languageWords.TryGetValue(DefaultLanguage, out Dictionary<string, string> english))
        {
            foreach (KeyValuePair<string, string> word in english)
            {
                m_translations[word.Key] = word.Value;
            }
        }
        if (m_languageWords.TryGetValue(m_language, out Dictionary<string, string> words))
        {
            foreach (KeyValuePair<string, string> word in words)
            {
                m_translations[word.Key] = word.Value;
            }
        }
        return true;
    }

    // Adds a word to the selected language's store (and to the language table, so it survives SetupLanguage).
    public void AddWord(string key, string text)
    {
        AddWord(m_language, key, text);
    }

    public void AddWord(string language, string key, string text)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        key = key.TrimStart('$');
        if (!m_languageWords.TryGetValue(language, out Dictionary<string, string> words))
        {
            words = new Dictionary<string, string>();
            m_languageWords[language] = words;
        }
        words[key] = text;
        if (string.Equals(language, m_language, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase) && !m_translations.ContainsKey(key)))
        {
            m_translations[key] = text;
        }
        m_cache.EvictAll();
    }

    public string Translate(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return "";
        }
        word = word.TrimStart('$');
        if (m_translations.TryGetValue(word, out string text))
        {
            return text;
        }
        if (word.StartsWith("KEY_", StringComparison.Ordinal) && ZInput.TryGetButtonKey(word.Substring(4), out KeyCode key))
        {
            return key.ToString();
        }
        return "[" + word + "]";
    }

    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        if (words == null)
        {
            return localized;
        }
        for (int index = 0; index < words.Length; index++)
        {
            localized = localized.Replace("$" + (index + 1), Localize(words[index]));
        }
        return localized;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        if (m_cache.TryGetValue(text, out string cached))
        {
            return cached;
        }
        var result = new StringBuilder(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            char character = text[index];
            if (character == '$' && index + 1 < text.Length && IsWordCharacter(text[index + 1]) && !char.IsDigit(text[index + 1]))
            {
                int end = index + 1;
                while (end < text.Length && IsWordCharacter(text[end]))
                {
                    end++;
                }
                result.Append(Translate(text.Substring(index + 1, end - index - 1)));
                index = end;
                continue;
            }
            result.Append(character);
            index++;
        }
        string localizedText = result.ToString();
        m_cache.Put(text, localizedText);
        return localizedText;
    }

    public static bool IsWordCharacter(char character)
    {
        return char.IsLetterOrDigit(character) || character == '_';
    }

    public bool TryTranslate(string word, out string translated)
    {
        return m_translations.TryGetValue(word.TrimStart('$'), out translated);
    }
}
