/*
 * Tracks each character's fame points, their Hearthguard reputation and their standing with the
 * other factions, and keeps them in one text file per world. Callers first turn a player,
 * character ZDOID or peer uid into a key with KeyOf. The readers and the awarders then use that
 * key. Every read or award first runs EnsureLoaded, which reloads the in-memory dictionary when
 * the world changes. Each award that changes a value logs the change, records the actual
 * difference in Diplomacy.Ledger, and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What the server keeps of each character's deeds: fame points, the Hearthguard's reputation of them
    /// (-100 to 100), and their standing with each of the newer clans (-100 to 100). Keyed by
    /// "character:" + the player's id, and kept per world in cysara-fame-&lt;world&gt;.txt.
    /// </summary>
    internal static class Fame
    {
        /// <summary>
        /// Every key KeyOf builds starts with this prefix, followed by the player id written in
        /// invariant culture.
        /// </summary>
        internal const string KeyPrefix = "character:";
        private const int Least = -100;
        private const int Most = 100;

        private sealed class Record
        {
            public int Points;
            public int Reputation;
            /// <summary>
            /// Sized by FactionBook.Count, but only entries from index 1 upward are loaded and
            /// saved; Hearthguard values live in Reputation instead.
            /// </summary>
            public readonly int[] Standing = new int[FactionBook.Count];
        }

        /// <summary>The reasons a change is logged with, by the number its caller passes.</summary>
        private static readonly string[] Reasons = { "", "an errand", "a slain villager", "a faction kill", "a siege",
            "a tribute", "diplomacy", "envy" };

        /// <summary>
        /// Keys are compared ordinally, so two keys match only when they are the same exact string.
        /// </summary>
        private static readonly Dictionary<string, Record> Records = new Dictionary<string, Record>(StringComparer.Ordinal);
        /// <summary>
        /// The world object the records were last loaded for; EnsureLoaded compares it by
        /// reference.
        /// </summary>
        private static World _loadedFor;
        private static string _path;

        /// <summary>
        /// Awards apply only while factions are on and the fame setting exists and is true; reads
        /// do not check this.
        /// </summary>
        private static bool On => Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value;

        // ---- whose record ----

        internal static string KeyOf(Player player) =>
            player != null ? KeyPrefix + player.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "";

        /// <summary>The key of a character, read from its player id; "" when it is no player's.</summary>
        internal static string KeyOf(ZDOID character)
        {
            // An empty ZDOID belongs to no character, so it maps to the empty key that every
            // reader and awarder ignores.
            if (character.IsNone())
            {
                return "";
            }
            // The local player is resolved directly, without looking up its ZDO.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == character)
            {
                return KeyOf(Player.m_localPlayer);
            }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(character) : null;
            // A missing ZDO, or one without a stored player id, gives 0, which is treated as no
            // player.
            long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            return id != 0L ? KeyPrefix + id.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The key of whoever plays on a peer; the host's own uid is the local player.</summary>
        internal static string KeyOf(long uid)
        {
            if (ZNet.instance == null)
            {
                return "";
            }
            // The host does not look up its own uid as a peer; it uses the local player instead.
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                return KeyOf(Player.m_localPlayer);
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer != null ? KeyOf(peer.m_characterID) : "";
        }

        // ---- reading ----

        private static Record Find(string key)
        {
            EnsureLoaded();
            // An empty key, or one with no record yet, gives null, so the readers fall back to 0.
            return !string.IsNullOrEmpty(key) && Records.TryGetValue(key, out Record record) ? record : null;
        }

        internal static int Points(string key) => Find(key)?.Points ?? 0;

        internal static int Points(Player player) => Points(KeyOf(player));

        internal static int Reputation(string key) => Find(key)?.Reputation ?? 0;

        internal static int Reputation(Player player) => Reputation(KeyOf(player));

        internal static int Standing(string key, int faction)
        {
            if (faction == FactionBook.Hearthguard)
            {
                return Reputation(key);
            }
            Record record = Find(key);
            // A faction outside 0..Count-1 reads as 0 instead of indexing out of range.
            return record != null && faction >= 0 && faction < FactionBook.Count ? record.Standing[faction] : 0;
        }

        // ---- awarding (only while faction fame is on) ----

        private static Record Take(string key)
        {
            EnsureLoaded();
            if (!Records.TryGetValue(key, out Record record))
            {
                // A record is created on first award, so a read alone never adds an entry to the
                // file.
                record = new Record();
                Records[key] = record;
            }
            return record;
        }

        /// <summary>
        /// Only 1..Reasons.Length-1 name a reason: why=3 gives " for a faction kill", while 0 or an
        /// out-of-range number adds nothing.
        /// </summary>
        private static string Reason(int why) => why > 0 && why < Reasons.Length ? " for " + Reasons[why] : "";

        internal static void Award(string key, int points)
        {
            if (!On || string.IsNullOrEmpty(key) || points == 0)
            {
                return;
            }
            Record record = Take(key);
            // Points never go below zero: 5 points plus an award of -8 gives 0.
            record.Points = Mathf.Max(0, record.Points + points);
            Save();
        }

        internal static void AwardReputation(string key, int points, int why = 0)
        {
            if (!On || string.IsNullOrEmpty(key) || points == 0)
            {
                return;
            }
            Record record = Take(key);
            int was = record.Reputation;
            // If the reputation is 95 and the award is +10, it ends at 100; if it is already 100,
            // a further +5 changes nothing, so nothing is logged, ledgered or saved.
            record.Reputation = Mathf.Clamp(was + points, Least, Most);
            if (record.Reputation != was)
            {
                Plugin.Log.LogInfo("The Hearthguard's reputation of " + key + " went from " + was + " to " + record.Reputation + Reason(why) + ".");
                // The ledger gets the real change after clamping (5 in the example above), not the
                // amount requested.
                Diplomacy.Ledger(key, FactionBook.Hearthguard, why, record.Reputation - was);
                Save();
            }
        }

        internal static void AwardStanding(string key, int faction, int points, int why = 0)
        {
            // Invalid factions are dropped before the Hearthguard check, so the redirect below
            // only ever sees a valid faction.
            if (!On || string.IsNullOrEmpty(key) || points == 0 || !FactionBook.Valid(faction))
            {
                return;
            }
            if (faction == FactionBook.Hearthguard)
            {
                AwardReputation(key, points, why);
                return;
            }
            Record record = Take(key);
            int was = record.Standing[faction];
            record.Standing[faction] = Mathf.Clamp(was + points, Least, Most);
            if (record.Standing[faction] != was)
            {
                Plugin.Log.LogInfo("The standing of " + key + " with the " + FactionBook.Name(faction) + " went from " + was + " to " +
                    record.Standing[faction] + Reason(why) + ".");
                Diplomacy.Ledger(key, faction, why, record.Standing[faction] - was);
                Save();
            }
        }

        // ---- the world's file: key|points|reputation|standing 1..5 ----

        private static void EnsureLoaded()
        {
            // Without a loaded world nothing is read, and _path stays null, so Save writes
            // nothing.
            World world = ZNet.World;
            if (world == null || (ReferenceEquals(world, _loadedFor) && _path != null))
            {
                return;
            }
            _loadedFor = world;
            string path = Path.Combine(Paths.ConfigPath, "cysara-fame-" + world.m_name + ".txt");
            // A new world object whose name gives the same path keeps the records already in
            // memory.
            if (path == _path)
            {
                return;
            }
            _path = path;
            // Records are cleared before reading, so a missing file leaves the world with no fame
            // at all.
            Records.Clear();
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] parts = line.Split('|');
                    // Lines with fewer than key, points and reputation, or with an empty key, are
                    // skipped.
                    if (parts.Length < 3 || string.IsNullOrEmpty(parts[0]))
                    {
                        continue;
                    }
                    // Values are clamped on read: "character:7|-3|130" loads as 0 points and 100
                    // reputation, and unparsable numbers become 0.
                    Record record = new Record { Points = Mathf.Max(0, Number(parts[1])), Reputation = Mathf.Clamp(Number(parts[2]), Least, Most) };
                    // Standing columns are optional; a line with only four fields sets faction 1
                    // and leaves the rest at 0.
                    for (int faction = 1; faction < FactionBook.Count && faction + 2 < parts.Length; faction++)
                    {
                        record.Standing[faction] = Mathf.Clamp(Number(parts[faction + 2]), Least, Most);
                    }
                    // If a key appears twice, the later line wins.
                    Records[parts[0]] = record;
                }
            }
            catch (Exception error)
            {
                // A read error keeps whatever lines were parsed before it.
                Plugin.Log.LogWarning("Faction fame could not read its record: " + error.Message);
            }
        }

        private static int Number(string text) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;

        /// <summary>
        /// Writes one line per record in the same layout EnsureLoaded reads, replacing the whole
        /// file on every change.
        /// </summary>
        private static void Save()
        {
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>(Records.Count);
                foreach (KeyValuePair<string, Record> entry in Records)
                {
                    StringBuilder line = new StringBuilder(entry.Key);
                    line.Append('|').Append(entry.Value.Points.ToString(CultureInfo.InvariantCulture));
                    line.Append('|').Append(entry.Value.Reputation.ToString(CultureInfo.InvariantCulture));
                    for (int faction = 1; faction < FactionBook.Count; faction++)
                    {
                        line.Append('|').Append(entry.Value.Standing[faction].ToString(CultureInfo.InvariantCulture));
                    }
                    lines.Add(line.ToString());
                }
                // The file is written as UTF-8 with no byte order mark.
                File.WriteAllLines(_path, lines, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Faction fame could not save its record: " + error.Message);
            }
        }
    }
}
