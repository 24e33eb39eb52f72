/*
 * Records each newly learned recipe, piece, item and station for the local character as a
 * newline-separated string in the player's custom data, and later renders that record as a list
 * grouped by game day. Each of the game's "add known" methods gets a Harmony prefix and postfix
 * pair. The prefix measures a backing collection before the call and passes that count to the
 * postfix through __state, where -1 means "ignore this call". Only when the count has grown does
 * Add append a "kind|token|day|unixSeconds" line and trim the oldest lines past the cap. Read
 * parses those lines into Entry values, and Write walks them newest first through Name, handing
 * text to the caller's heading and line callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Remembers every new item, recipe, piece and station for the saga book's "Unlocks" tab.
    /// It keeps its own book, per character, as lines in the character's custom data, and keeps
    /// at most <see cref="Most"/> of them.
    /// </summary>
    [HarmonyPatch]
    internal static class UnlockLog
    {
        internal const string SettingKey = "1 - Quality of Life/Unlocks in the Saga Book";
        private const string DataKey = "CysaRa.Unlocks";
        /// <summary>
        /// Cap on stored lines: Add discards the oldest lines beyond this, so Read and Write never
        /// see more than this many entries.
        /// </summary>
        private const int Most = 300;

        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal static bool On
        {
            // Logging needs the config entry bound and switched on, and the setting not set aside
            // by StepAside; while Enabled is still null, the log stays off.
            get { return Enabled != null && Enabled.Value && !StepAside.IsAside(SettingKey); }
        }

        /// <summary>
        /// Accessors into Player's private collections. Any of them may be null, in which case
        /// Count returns -1 and the matching postfix notes nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, System.Collections.Generic.HashSet<string>> KnownRecipes = SafeAccess.FieldRef<Player, System.Collections.Generic.HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, System.Collections.Generic.HashSet<string>> KnownMaterial = SafeAccess.FieldRef<Player, System.Collections.Generic.HashSet<string>>("m_knownMaterial");
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations = SafeAccess.FieldRef<Player, Dictionary<string, int>>("m_knownStations");

        /// <summary>Only ever notes a change that belongs to the local player.</summary>
        private static bool Local(Player player)
        {
            return On && player != null && player == Player.m_localPlayer && player.m_customData != null;
        }

        /// <summary>
        /// Returns -1 when the accessor is missing or the field is neither a string set nor a
        /// string-to-int dictionary, which the prefixes use to mean "don't track".
        /// </summary>
        private static int Count<T>(Player player, AccessTools.FieldRef<Player, T> field) where T : class
        {
            if (field == null) return -1;
            object collection = field(player);
            var set = collection as System.Collections.Generic.HashSet<string>;
            if (set != null) return set.Count;
            var stations = collection as Dictionary<string, int>;
            if (stations == null) return -1;

            // a station can also rise a level without being new
            int total = 0;
            foreach (int level in stations.Values) total += level;
            // Each station weighs 1000 plus its level, so both a new station and a level rise
            // raise the total. For example, stations at levels 1 and 3 give 4 + 2000 = 2004;
            // raising the second to 4 gives 2005, and adding a third at level 1 gives 3006.
            return total + stations.Count * 1000;
        }

        [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
        [HarmonyPrefix]
        private static void BeforeRecipe(Player __instance, out int __state)
        {
            // A value of -1 here tells the postfix to skip, so remote players and a disabled log
            // never touch custom data.
            __state = Local(__instance) ? Count(__instance, KnownRecipes) : -1;
        }

        [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
        [HarmonyPostfix]
        private static void AfterRecipe(Player __instance, Recipe recipe, int __state)
        {
            // Learning an already known recipe leaves the set size unchanged, so the comparison
            // below filters out duplicates.
            if (__state < 0 || recipe?.m_item == null) return;
            if (Count(__instance, KnownRecipes) > __state)
            {
                Add(__instance, "recipe", recipe.m_item.m_itemData.m_shared.m_name);
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        [HarmonyPrefix]
        private static void BeforePiece(Player __instance, out int __state)
        {
            __state = Local(__instance) ? Count(__instance, KnownRecipes) : -1;
        }

        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        [HarmonyPostfix]
        private static void AfterPiece(Player __instance, Piece piece, int __state)
        {
            if (__state < 0 || piece == null) return;
            if (Count(__instance, KnownRecipes) > __state)
            {
                Add(__instance, "piece", piece.m_name);
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownItem")]
        [HarmonyPrefix]
        private static void BeforeItem(Player __instance, out int __state)
        {
            __state = Local(__instance) ? Count(__instance, KnownMaterial) : -1;
        }

        [HarmonyPatch(typeof(Player), "AddKnownItem")]
        [HarmonyPostfix]
        private static void AfterItem(Player __instance, ItemDrop.ItemData item, int __state)
        {
            if (__state < 0 || item?.m_shared == null) return;
            if (Count(__instance, KnownMaterial) > __state)
            {
                Add(__instance, "item", item.m_shared.m_name);
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownStation")]
        [HarmonyPrefix]
        private static void BeforeStation(Player __instance, out int __state)
        {
            __state = Local(__instance) ? Count(__instance, KnownStations) : -1;
        }

        [HarmonyPatch(typeof(Player), "AddKnownStation")]
        [HarmonyPostfix]
        private static void AfterStation(Player __instance, CraftingStation station, int __state)
        {
            if (__state < 0 || station == null) return;
            if (Count(__instance, KnownStations) > __state)
            {
                // The station level rides inside the token after a \x01 separator, which Clean
                // leaves alone and Name splits back out. The level is read after the game's own
                // call has finished.
                Add(__instance, "station", station.m_name + "\x01" + station.GetLevel(true).ToString(CultureInfo.InvariantCulture));
            }
        }

        private static string Clean(string text)
        {
            // '|' separates the stored fields and '\n' separates lines, so both are blanked out of
            // names to keep Read's split intact; null becomes an empty string.
            return (text ?? "").Replace('|', ' ').Replace('\n', ' ');
        }

        /// <summary>Notes one unlock with the game day and the real time it happened.</summary>
        private static void Add(Player player, string kind, string token)
        {
            try
            {
                // Falls back to day 0 when the environment or network manager is not available
                // yet.
                int day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
                long when = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                string raw;
                // Rebuilds the whole list from the stored string on each unlock. Empty segments
                // are dropped, so a missing key yields an empty list.
                var lines = new System.Collections.Generic.List<string>((player.m_customData.TryGetValue(DataKey, out raw) ? raw : "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                lines.Add(kind + "|" + Clean(token) + "|" + day.ToString(CultureInfo.InvariantCulture) + "|" + when.ToString(CultureInfo.InvariantCulture));
                // With 300 lines stored, the new line makes 301, and RemoveRange drops index 0,
                // the oldest, keeping the newest 300.
                if (lines.Count > Most)
                {
                    lines.RemoveRange(0, lines.Count - Most);
                }
                player.m_customData[DataKey] = string.Join("\n", lines);
            }
            catch (Exception error)
            {
                // Any failure only logs a warning, so the exception goes no further and that
                // unlock simply goes unrecorded.
                Plugin.Log.LogWarning("Unlocks in the Saga Book could not note an unlock: " + error.Message);
            }
        }

        /// <summary>
        /// Every unlock in the character, in the order it happened.
        /// </summary>
        internal static List<Entry> Read(Player player)
        {
            var entries = new List<Entry>();
            string raw;
            // A null player, missing custom data or a missing key all give an empty list rather
            // than null.
            if (player?.m_customData == null || !player.m_customData.TryGetValue(DataKey, out raw))
            {
                return entries;
            }
            foreach (string line in raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] bits = line.Split('|');
                // Lines with fewer than four fields are skipped; any fields beyond the fourth are
                // ignored.
                if (bits.Length < 4) continue;
                int day;
                // A failed parse leaves day or when at 0; Write then shows no date for a zero
                // time.
                int.TryParse(bits[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day);
                long when;
                long.TryParse(bits[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out when);
                entries.Add(new Entry { Kind = bits[0], Token = bits[1], Day = day, When = when });
            }
            return entries;
        }

        internal struct Entry
        {
            public string Kind;
            public string Token;
            public int Day;
            public long When;
        }

        internal static string Name(Entry entry)
        {
            Localization lang = Localization.instance;
            if (entry.Kind == "station")
            {
                // A token without the separator yields a single part and shows as the plain
                // localized name.
                string[] bits = entry.Token.Split('\x01');
                string name = lang != null ? lang.Localize(bits[0]) : bits[0];
                // Level "1" shows just the name. Any other level, for example
                // "$piece_workbench\x013", goes through unlocks_station_level with 3 as the level.
                return bits.Length > 1 && bits[1] != "1"
                    ? Loc.T("unlocks_station_level", name, bits[1])
                    : name;
            }
            return lang != null ? lang.Localize(entry.Token) : entry.Token;
        }

        /// <summary>
        /// Writes the book into the tab, newest first, grouped under a heading per game day.
        /// The date is dimmed and set before the kind and name of each unlock.
        /// </summary>
        internal static void Write(Player player, Action<string> heading, Action<string> line)
        {
            List<Entry> entries = Read(player);
            if (entries.Count == 0)
            {
                line(Loc.T("unlocks_none"));
                return;
            }

            // entries.Count is at most Most, because Add trims on every write.
            line(Loc.T("unlocks_intro", entries.Count));
            // Starting from int.MinValue guarantees that the first entry emits a heading.
            int lastDay = int.MinValue;

            // everything under one day is handed to the tab as one string
            var one = new System.Text.StringBuilder();
            // Entries are stored oldest first, so walking backwards lists them newest first.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry entry = entries[i];
                // A heading is emitted whenever the day differs from the previous entry's, so the
                // same day can get more than one heading if stored days are not contiguous.
                if (entry.Day != lastDay)
                {
                    // Before a new heading, the previous day's block is sent as one string without
                    // its trailing newline.
                    if (one.Length > 0) { line(one.ToString().TrimEnd('\n')); one.Clear(); }
                    lastDay = entry.Day;
                    heading(Loc.T("unlocks_day", lastDay));
                }

                // A zero time prints no date; otherwise the time is shown in the viewer's local
                // time zone and culture.
                string when = entry.When > 0 ? DateTimeOffset.FromUnixTimeSeconds(entry.When).ToLocalTime()
                    .ToString("d MMM HH:mm", CultureInfo.CurrentCulture) : "";
                // The kind picks its label key; for example, "station" looks up
                // unlocks_kind_station.
                one.Append("<color=#a99bb0>").Append(when).Append("</color>   ")
                    .Append(Loc.T("unlocks_kind_" + entry.Kind)).Append(": ").Append(Name(entry)).Append('\n');
            }
            // The last day's block has no following heading to send it, so it is flushed here.
            if (one.Length > 0) line(one.ToString().TrimEnd('\n'));
        }
    }
}
