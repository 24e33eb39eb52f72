using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The saga's tally – the numbers kept on the player's own file so they survive logout, and a new
    /// character starts from nothing.
    ///
    /// The stats the game already keeps count of – distances, hits taken, deaths, creatures put down – are
    /// read from PlayerProfile rather than counted a second time. What only this mod counts is kept here,
    /// in the player's custom data.
    /// </summary>
    internal static class SagaRecord
    {
        // All tallies share one string on the player's file (name:value;name:value), so a new character
        // starts empty.
        internal const string TallyKey = "MP_Saga_Tally";
        internal const string DeedsKey = "MP_Saga_Deeds";
        internal const string TitleKey = "MP_Saga_Title";
        internal const string StartKey = "MP_Saga_Start";
        internal const string LandsKey = "MP_Saga_Lands";
        internal const string BountyKey = "MP_Saga_Bounty";
        internal const string LogKey = "MP_Saga_BountyLog";

        // The title everyone sees travels in the player's own zdo while it's worn.
        internal const string ZdoTitle = "MP_SagaTitle";

        /// <summary>The lands the record counts – each one's place in this list is its bit in the saved
        /// flags.</summary>
        internal static readonly Heightmap.Biome[] Lands = new Heightmap.Biome[]
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.Ocean,
        };

        /// <summary>
        /// Holds the tallies for one player only, the one in _for; Ensure reloads it when the
        /// player changes.
        /// </summary>
        private static readonly Dictionary<string, long> Tally = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly FieldInfo KnownMaterial = AccessTools.Field(typeof(Player), "m_knownMaterial");
        private static readonly FieldInfo KnownBiome = AccessTools.Field(typeof(Player), "m_knownBiome");
        private static Player _for;
        private static float _nextLand;
        private static float _secondsBank;
        private static bool _dirty;

        /// <summary>Bumped whenever anything the record holds changes.</summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Clears memory without writing anything back, so unflushed tallies are dropped here.
        /// </summary>
        internal static void Reset()
        {
            Tally.Clear();
            _for = null;
            _nextLand = 0f;
            _secondsBank = 0f;
            _dirty = false;
            Version++;
        }

        /// <summary>The player's own string data – the game saves it with them.</summary>
        internal static Dictionary<string, string> Data(Player player)
        {
            return player == null ? null : player.m_customData;
        }

        internal static string Get(Player player, string key)
        {
            Dictionary<string, string> data = Data(player);
            string value;
            // Missing key, missing data and a stored null all read as "", so callers never see
            // null.
            return data != null && data.TryGetValue(key, out value) ? value ?? "" : "";
        }

        internal static void Set(Player player, string key, string value)
        {
            Dictionary<string, string> data = Data(player);
            if (data == null) return;
            // Empty value removes the key rather than saving an empty entry.
            if (string.IsNullOrEmpty(value)) data.Remove(key);
            else data[key] = value;
            Version++;
        }

        private static void Ensure(Player player)
        {
            // Unsaved tallies of the previous player are written to that player's file before the
            // table is reloaded for the new one.
            if (player == null || player == _for) return;
            Flush();
            _for = player;
            Tally.Clear();
            foreach (string entry in Get(player, TallyKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int sep = entry.IndexOf(':');
                long value;
                // Malformed entries, including an empty name (sep 0) or an unparsable number, are
                // skipped rather than failing the whole load.
                if (sep <= 0 || !long.TryParse(entry.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) continue;
                Tally[entry.Substring(0, sep)] = value;
            }
            Version++;
        }

        internal static long Count(string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            Ensure(player);
            long value;
            return Tally.TryGetValue(name, out value) ? value : 0;
        }

        internal static void Add(string name, long amount = 1)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(name) || amount == 0) return;
            Ensure(player);
            long current;
            Tally.TryGetValue(name, out current);
            // Clamped at zero, so a negative amount can lower a tally but never below nothing.
            Tally[name] = Math.Max(0, current + amount);
            _dirty = true;                     // written to the player's file on the next Flush
            Version++;
        }

        internal static void Flush()
        {
            // Cleared before writing, so a tally added during the write is saved on the next
            // Flush.
            if (!_dirty || _for == null) return;
            _dirty = false;
            StringBuilder sb = new StringBuilder();
            // Invariant culture on both save and load keeps numbers readable whatever the
            // machine's locale.
            foreach (KeyValuePair<string, long> pair in Tally)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(pair.Key);
                sb.Append(':');
                sb.Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            Dictionary<string, string> data = Data(_for);
            if (data != null) data[TallyKey] = sb.ToString();
        }

        /// <summary>Run once a frame: seconds alive banked in lumps of ten or more, and each land marked the
        /// first time it's stood in – looked at every five seconds.</summary>
        internal static void Tick(Player player, float dt)
        {
            if (player == null) return;
            Ensure(player);
            if (!player.IsDead())
            {
                _secondsBank += dt;
                if (_secondsBank >= 10f)
                {
                    // Only whole seconds are banked and the fraction stays behind; 12.7 banks 12
                    // and keeps 0.7.
                    long banked = (long)_secondsBank;
                    _secondsBank -= banked;
                    Add("time", banked);
                }
            }

            if (Time.time < _nextLand) return;
            // Land checks and the flush run at most every five seconds, not every frame.
            _nextLand = Time.time + 5f;
            Heightmap.Biome biome = player.GetCurrentBiome();
            int flags = LandFlags(player);
            int bit = BitOf(biome);
            // A land outside Lands gives bit 0 and is never recorded.
            if (bit != 0 && (flags & bit) == 0) Set(player, LandsKey, (flags | bit).ToString(CultureInfo.InvariantCulture));
            Flush();
        }

        internal static int BitOf(Heightmap.Biome biome)
        {
            for (int i = 0; i < Lands.Length; i++)
            {
                // Bit by list position: Meadows 1, BlackForest 2, Swamp 4, through Ocean 128.
                // Reordering Lands would reinterpret saved flags.
                if (Lands[i] == biome) return 1 << i;
            }
            return 0;
        }

        internal static int LandFlags(Player player)
        {
            int value;
            // An empty or unparsable value leaves 0, meaning no lands visited.
            int.TryParse(Get(player, LandsKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }

        internal static bool Visited(Player player, Heightmap.Biome biome)
        {
            int bit = BitOf(biome);
            if (bit == 0) return false;
            if ((LandFlags(player) & bit) != 0) return true;
            // Otherwise the game's own list of known lands, matched by key or by shown name.
            HashSet<string> known = KnownLands(player);
            if (known == null) return false;
            // The game's list may hold either the localisation key or the shown name, so both are
            // tried.
            string name = "$biome_" + biome.ToString().ToLowerInvariant();
            string shown = Localize(name);
            foreach (string entry in known)
            {
                if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry, shown, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static int LandsVisited(Player player, bool withOcean = false)
        {
            int count = 0;
            foreach (Heightmap.Biome biome in Lands)
            {
                if (!withOcean && biome == Heightmap.Biome.Ocean) continue;
                if (Visited(player, biome)) count++;
            }
            return count;
        }

        /// <summary>The game's own list of lands the player has discovered, or null.</summary>
        internal static HashSet<string> KnownLands(Player player)
        {
            try
            {
                return KnownBiome != null && player != null ? KnownBiome.GetValue(player) as HashSet<string> : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>How many different materials the player knows, from the game's own list.</summary>
        internal static int MaterialsKnown(Player player)
        {
            try
            {
                var set = KnownMaterial != null && player != null ? KnownMaterial.GetValue(player) as HashSet<string> : null;
                return set != null ? set.Count : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>A figure the game counts itself – walked, sailed, swum, attacks, hits taken, deaths.</summary>
        internal static float Stat(PlayerStatType stat)
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Only the first stats entry is read; any missing level reads as zero.
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0 || profile.m_playerStats[0] == null) return 0f;
            float value;
            return profile.m_playerStats[0].m_stats.TryGetValue(stat, out value) ? value : 0f;
        }

        /// <summary>How many of one kind of creature the player has put down, counted by the token the game
        /// files its kills under – the creature's Character name, not the prefab's, so a wrong token reads
        /// zero.</summary>
        internal static float EnemyKills(string token)
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (string.IsNullOrEmpty(token) || profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0 || profile.m_playerStats[0] == null) return 0f;
            Dictionary<string, float>[] all = profile.m_playerStats[0].m_enemyStats;
            if (all == null || all.Length == 0 || all[0] == null) return 0f;
            float value;
            return all[0].TryGetValue(token, out value) ? value : 0f;
        }

        /// <summary>The Character name a prefab is filed under – what the kill dictionary is keyed by.</summary>
        internal static string CreatureToken(string prefab)
        {
            GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = creature != null ? creature.GetComponent<Character>() : null;
            return character != null ? character.m_name : "";
        }

        /// <summary>A localisation key turned into what the player reads, the key back if there's nothing.</summary>
        internal static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            try { return Localization.instance != null ? Localization.instance.Localize(text) : text; }
            catch (Exception) { return text; }
        }

        /// <summary>A land's own name.</summary>
        internal static string LandName(Heightmap.Biome biome)
        {
            return Localize("$biome_" + biome.ToString().ToLowerInvariant());
        }

        /// <summary>A land's key: "k_" and its lower-case name.</summary>
        internal static string LandKey(Heightmap.Biome biome)
        {
            return "k_" + biome.ToString().ToLowerInvariant();
        }

        /// <summary>Seconds, but how the player counts them – in hours and minutes.</summary>
        internal static string Clock(long seconds)
        {
            long hours = seconds / 3600;
            long minutes = seconds % 3600 / 60;
            return Loc.T("book_tally_hours", hours, minutes);
        }

        /// <summary>Metres, or kilometres once there are enough of them – walked, rowed and swum alike.</summary>
        internal static string Distance(float metres)
        {
            return metres >= 1000f
                ? Loc.T("book_tally_km", (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                : Loc.T("book_tally_m", Mathf.RoundToInt(metres));
        }

        /// <summary>Writes the earned title to the player's own zdo, only when it changed, so everyone can
        /// see it.</summary>
        internal static void PublishTitle(Player player, string title)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Compared first so the zdo is only written, and synced, when the title really
            // changes.
            if (!string.Equals(view.GetZDO().GetString(ZdoTitle, ""), title ?? "", StringComparison.Ordinal))
                view.GetZDO().Set(ZdoTitle, title ?? "");
        }
    }
}
