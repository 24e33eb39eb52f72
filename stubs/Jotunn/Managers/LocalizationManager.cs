// A small working replacement of the modding library Jotunn: keeps the words plug-ins add, per language, and puts them into the game's Localization for the chosen language.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using BepInEx;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;

        public static LocalizationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalizationManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        internal const string DefaultLanguage = "English";

        // One set of words for each plug-in, in the order they were first asked for.
        internal readonly List<CustomLocalization> Localizations = new List<CustomLocalization>();

        private CustomLocalization _jotunn;

        internal CustomLocalization JotunnLocalization
        {
            get
            {
                if (_jotunn == null)
                {
                    _jotunn = new CustomLocalization();
                    _jotunn.SourceMod = null;
                    Localizations.Add(_jotunn);
                }
                return _jotunn;
            }
        }

        // The words of the plug-in that calls.
        public CustomLocalization GetLocalization()
        {
            BepInPlugin caller = CustomEntity.CallingPlugin();
            if (caller == null) return JotunnLocalization;
            CustomLocalization found = Localizations.Find(l => l.SourceMod != null && l.SourceMod.GUID == caller.GUID);
            if (found != null) return found;
            CustomLocalization made = new CustomLocalization();
            made.SourceMod = caller;
            Localizations.Add(made);
            return made;
        }

        // Called when words are added: the game's running Localization gets them at once.
        internal void Added(CustomLocalization localization, string language)
        {
            Localization game = RunningLocalization();
            if (game != null)
            {
                string selected = SelectedLanguage();
                if (string.Equals(language, selected, StringComparison.OrdinalIgnoreCase) || string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    Apply(game, selected, localization);
                }
            }
        }

        // Puts every plug-in's words for the language (English where it has none) into the game's table of words.
        internal void Apply(Localization game, string language)
        {
            foreach (CustomLocalization localization in Localizations.ToArray()) Apply(game, language, localization);
        }

        private void Apply(Localization game, string language, CustomLocalization localization)
        {
            Dictionary<string, string> words = game != null ? game.m_translations : null;
            if (words == null) return;
            bool english = string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in localization.GetTranslations(DefaultLanguage))
            {
                if (english || !localization.Contains(language, pair.Key)) words[pair.Key] = pair.Value;
            }
            if (!english)
            {
                foreach (KeyValuePair<string, string> pair in localization.GetTranslations(language)) words[pair.Key] = pair.Value;
            }
            ClearCache(game);
        }

        private static void ClearCache(Localization game)
        {
            try
            {
                object cache = HarmonyLib.AccessTools.Field(typeof(Localization), "m_cache")?.GetValue(game);
                cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
            }
            catch (Exception)
            {
            }
        }

        // The game's Localization once the game has made it; asking Localization.instance would make it too early.
        internal static Localization RunningLocalization()
        {
            System.Reflection.FieldInfo made = HarmonyLib.AccessTools.Field(typeof(Localization), "m_instance");
            if (made == null) return Localization.instance;
            return made.GetValue(null) as Localization;
        }

        internal static string SelectedLanguage()
        {
            try
            {
                Localization game = RunningLocalization();
                return game != null ? game.GetSelectedLanguage() : DefaultLanguage;
            }
            catch (Exception)
            {
                return DefaultLanguage;
            }
        }
    }
}
