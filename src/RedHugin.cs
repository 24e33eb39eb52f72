// Red Hugin: CysaRa's own messages (keys "mp_...") come with a red Hugin, so they are told apart from the game's lessons; a player's own choice.
using System;
using System.Reflection;
using HarmonyLib;

namespace CysaRa.Content
{
    internal static class RedHugin
    {
        /// <summary>The key prefix every CysaRa raven text carries.</summary>
        private const string Prefix = "mp_";

        /// <summary>"1 - Quality of Life/Red Hugin for CysaRa messages": player-local, on as it ships.</summary>
        internal static PlayerOption<bool> Enabled;

        internal static bool On => Enabled != null && Enabled.Value && !Enabled.Aside;

        /// <summary>Whether a raven text key (or tutorial name) is one of CysaRa's own.</summary>
        internal static bool Ours(string key)
        {
            return !string.IsNullOrEmpty(key) && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the text a raven is carrying now (the game keeps it in a private field); null when this game's
        /// Raven has no such field.
        /// </summary>
        internal static readonly Func<Raven, Raven.RavenText> CurrentText = MakeReader();

        private static Func<Raven, Raven.RavenText> MakeReader()
        {
            FieldInfo field = AccessTools.Field(typeof(Raven), "m_currentText");
            if (field == null || !typeof(Raven.RavenText).IsAssignableFrom(field.FieldType)) return null;
            return bird => bird != null ? field.GetValue(bird) as Raven.RavenText : null;
        }
    }
}
