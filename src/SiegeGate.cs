using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holds a raid back until the world itself has set the boss keys it needs. A raid that names boss
    /// keys is checked against the world's global keys rather than any player's. A raid that names none
    /// is held until every creature it spawns comes from a land whose boss gate is open. The mod's own
    /// raids are left as they are.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeGate
    {
        /// <summary>
        /// Null until a spawn system with lists has been read; once set it is never rebuilt.
        /// </summary>
        private static Dictionary<string, int> _homes;

        internal static bool Ready { get { return _homes != null; } }

        internal static bool IsBossKey(string key)
        {
            // Only "defeated_" keys count as boss keys; a raid's other keys are left to the game's
            // own check.
            return !string.IsNullOrEmpty(key) && key.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase);
        }

        internal static int LandOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            int land;
            // The fixed table wins over what the spawners say, so a creature listed there keeps
            // that land.
            if (KnownHomes.TryGetValue(prefab, out land)) return land;
            Dictionary<string, int> homes = Homes();
            // -1 means no known land; GateOf gives it no gate, so an unknown creature never holds
            // a raid back.
            return homes != null && homes.TryGetValue(prefab, out land) ? land : -1;
        }

        internal static string GateOf(int land)
        {
            // Land 0 and anything out of range have no gate. For example, land 3 gives
            // "defeated_bonemass", and land 9 gives "".
            return land > 0 && land < Gates.Length ? Gates[land] : "";
        }

        internal static bool LandOpen(int land)
        {
            string gate = GateOf(land);
            // With no zone system yet, every land counts as open rather than holding raids on
            // missing state.
            return gate.Length == 0 || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(gate);
        }

        internal static string OpenMask()
        {
            var mask = new char[Gates.Length];
            // One character per land in Lands order, for example "11000000" once only Eikthyr is
            // beaten.
            for (int i = 0; i < Gates.Length; i++) mask[i] = LandOpen(i) ? '1' : '0';
            return new string(mask);
        }

        internal static bool Allowed(string prefab)
        {
            return LandOpen(LandOf(prefab));
        }

        // Where the game's own spawners put each creature, read from the first spawn system that has
        // lists. Until one exists nothing is cached and the next call tries again.
        private static Dictionary<string, int> Homes()
        {
            if (_homes != null) return _homes;
            try
            {
                if (Instances == null) return null;
                var living = Instances.GetValue(null) as List<SpawnSystem>;
                if (living == null) return null;

                Dictionary<string, int> homes = null;
                foreach (SpawnSystem spawner in living)
                {
                    // Spawners without lists are skipped, so the first one that has lists is the
                    // only one read.
                    if (spawner == null || spawner.m_spawnLists == null || spawner.m_spawnLists.Count == 0) continue;
                    homes = homes ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (SpawnSystemList list in spawner.m_spawnLists)
                    {
                        if (list == null || list.m_spawners == null) continue;
                        foreach (SpawnSystem.SpawnData data in list.m_spawners)
                        {
                            if (data == null || data.m_prefab == null) continue;
                            for (int land = 0; land < Lands.Length; land++)
                            {
                                if ((data.m_biome & Lands[land]) == 0) continue;
                                int seen;
                                // A creature spawning in several biomes keeps the earliest land. A
                                // later land never overwrites a lower one already seen, and the
                                // biome loop stops at the first match either way.
                                if (homes.TryGetValue(data.m_prefab.name, out seen) && land >= seen) break;
                                homes[data.m_prefab.name] = land;
                                break;
                            }
                        }
                    }
                    // Only one spawn system is read; the rest are taken to hold the same lists.
                    break;
                }
                // Still null if no spawner had lists, so the next call tries again.
                _homes = homes;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Siege gate could not read where creatures live: " + ex.Message);
            }
            return _homes;
        }

        // The key a raid still wants and the world has not set, or null to let it run as written.
        // Boss keys the raid names itself are checked against the world's global keys: every one of the
        // required lists must be set, and of the "any" list one set key is enough. A raid that names no
        // boss key, is not one of the mod's own and has spawns, is held at the gate of the first creature
        // whose land is still closed.
        internal static string MissingGate(RandomEvent ev)
        {
            if (ev == null || ZoneSystem.instance == null) return null;
            bool ownKey = false;
            // Every required key must be set, so the first unset boss key is returned at once.
            foreach (string key in Keys(ev.m_requiredGlobalKeys, ev.m_altRequiredPlayerKeysAll))
            {
                if (!IsBossKey(key)) continue;
                ownKey = true;
                if (!ZoneSystem.instance.GetGlobalKey(key)) return key;
            }
            string anyOpen = null;
            bool anySet = false;
            if (ev.m_altRequiredPlayerKeysAny != null)
            {
                foreach (string key in ev.m_altRequiredPlayerKeysAny)
                {
                    if (!IsBossKey(key)) continue;
                    ownKey = true;
                    if (ZoneSystem.instance.GetGlobalKey(key)) { anySet = true; continue; }
                    // Only the first unset "any" key is kept, as the one to report if none of them
                    // is set.
                    if (anyOpen == null) anyOpen = key;
                }
            }
            if (anyOpen != null && !anySet) return anyOpen;
            // Any boss key named by the raid means its own keys decide alone; the creature check
            // is only for raids naming none.
            if (ownKey || SiegeRoster.IsOurs(ev) || ev.m_spawn == null) return null;

            foreach (SpawnSystem.SpawnData data in ev.m_spawn)
            {
                if (data == null || data.m_prefab == null) continue;
                int land = LandOf(data.m_prefab.name);
                // The first spawn from a closed land decides which gate is reported.
                if (!LandOpen(land)) return GateOf(land);
            }
            return null;
        }

        // Both lists in turn, skipping a missing one.
        private static IEnumerable<string> Keys(List<string> first, List<string> second)
        {
            if (first != null) foreach (string key in first) yield return key;
            if (second != null) foreach (string key in second) yield return key;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RandEventSystem), "HaveGlobalKeys")]
        private static void KeepBossGates(RandomEvent ev, ref bool __result)
        {
            // Runs only when the game already let the raid through; this check can only hold a
            // raid back, never release it.
            if (!__result || !Sieges.On) return;
            try
            {
                string gate = MissingGate(ev);
                if (gate == null) return;
                __result = false;
                // Told keeps each raid and gate pair, so the log line appears once per session
                // however often the game asks.
                if (Told.Add(ev.m_name + "|" + gate))
                    Plugin.Log.LogInfo("Upgraded sieges: " + ev.m_name + " waits until " + gate + " is set in this world, whatever a player carries or knows. Said once per raid.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgraded sieges could not check a raid's boss gate: " + ex.Message);
            }
        }

        // The lands in the order their bosses are beaten, matching Gates index for index. A spawn in a
        // biome that is none of these is not filed at all.
        private static readonly Heightmap.Biome[] Lands = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };

        /// <summary>
        /// The gate is the key set when the boss that guards the next land is beaten. Index 0 is
        /// empty because the Meadows are always open.
        /// </summary>
        private static readonly string[] Gates = { "", "defeated_eikthyr", "defeated_gdking",
            "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader" };

        // Creatures whose land is fixed here rather than read from the spawners.
        private static readonly Dictionary<string, int> KnownHomes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Greyling", 0 }, { "Boar", 0 }, { "Neck", 0 }, { "Deer", 0 },
            { "Greydwarf", 1 }, { "Greydwarf_Elite", 1 }, { "Greydwarf_Shaman", 1 }, { "Troll", 1 }, { "Skeleton", 1 }, { "Ghost", 1 },
            { "Draugr", 2 }, { "Draugr_Ranged", 2 }, { "Draugr_Elite", 2 }, { "Blob", 2 }, { "BlobElite", 2 }, { "Abomination", 2 }, { "Skeleton_Poison", 2 }, { "Wraith", 2 }, { "Leech", 2 },
            { "Wolf", 3 }, { "Ulv", 3 }, { "Fenring", 3 }, { "Fenring_Cultist", 3 }, { "Hatchling", 3 }, { "StoneGolem", 3 },
            { "Goblin", 4 }, { "GoblinArcher", 4 }, { "GoblinShaman", 4 }, { "GoblinBrute", 4 }, { "Deathsquito", 4 }, { "Lox", 4 }, { "BlobTar", 4 },
            { "Seeker", 5 }, { "SeekerBrute", 5 }, { "Tick", 5 }, { "Gjall", 5 }, { "Dverger", 5 }, { "DvergerMage", 5 },
            { "Charred_Melee", 6 }, { "Charred_Archer", 6 }, { "Charred_Mage", 6 }, { "Charred_Twitcher", 6 }, { "Asksvin", 6 }, { "Volture", 6 },
            { "Morgen", 6 }, { "Morgen_NonSleeping", 6 }, { "FallenValkyrie", 6 }, { "BlobLava", 6 } };

        /// <summary>
        /// This may be null if the field is missing; Homes then returns null and only KnownHomes is
        /// used.
        /// </summary>
        private static readonly FieldInfo Instances = AccessTools.Field(typeof(SpawnSystem), "m_instances");
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
    }
}
