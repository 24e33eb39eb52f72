using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Idols left by bosses and by strong creatures.
    /// </summary>
    /// <remarks>
    /// A beaten boss leaves a number of upgrader idols from its land's tiers, and a
    /// creature of two stars or more has a chance to leave one from the land it stands in.
    /// </remarks>
    [HarmonyPatch]
    internal static class IdolDrops
    {
        /// <summary>The lowest level (two stars) at which a creature may leave an idol.</summary>
        internal const int StrongLevel = 3;

        /// <summary>How many idols a boss leaves, at most.</summary>
        internal const int MostFromBosses = 5;

        /// <summary>Synced setting: how many idols a boss leaves.</summary>
        internal static Synced<int> FromBosses;
        /// <summary>Synced setting: the percentage chance a strong creature leaves an idol.</summary>
        internal static Synced<float> FromStrong;

        /// <summary>How many idols a beaten boss leaves, clamped to the allowed range.</summary>
        internal static int BossCount => FromBosses != null ? Mathf.Clamp(FromBosses.Value, 0, MostFromBosses) : 0;
        /// <summary>The chance, in percent, that a strong creature leaves an idol.</summary>
        internal static float StrongChance => FromStrong != null ? Mathf.Clamp(FromStrong.Value, 0f, 100f) : 0f;

        /// <summary>Every land that has its two tiers of idol, and which tiers.</summary>
        internal static readonly Dictionary<string, int[]> Tiers = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows", new[] { 0, 1 } },
            { "BlackForest", new[] { 1, 2 } },
            { "Swamp", new[] { 2, 3 } },
            { "Mountain", new[] { 3, 4 } },
            { "Plains", new[] { 4, 5 } },
            { "Mistlands", new[] { 5, 6 } },
            { "AshLands", new[] { 5, 6 } },
            { "DeepNorth", new[] { 6, 7 } },
        };

        /// <summary>The land each of the game's own bosses stands in.</summary>
        internal static readonly Dictionary<string, string> GameBosses = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Eikthyr", "Meadows" },
            { "gd_king", "BlackForest" },
            { "Bonemass", "Swamp" },
            { "Dragon", "Mountain" },
            { "GoblinKing", "Plains" },
            { "SeekerQueen", "Mistlands" },
            { "Fader", "AshLands" },
            { "FrozenKing_p3", "DeepNorth" },
        };

        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>An idol's prefab name for a tier.</summary>
        internal static string IdolName(int tier, bool armour)
        {
            // Tiers outside 0 to 7 are clamped, so any tier produces a name within that range.
            return "Upgrader" + Mathf.Clamp(tier, 0, 7) + (armour ? "Armor" : "Weapon");
        }

        /// <summary>The land a boss belongs to, wherever it happens to be standing.</summary>
        internal static string LandOfBoss(Character who)
        {
            string prefab = Utils.GetPrefabName(who.gameObject);
            string named;
            if (GameBosses.TryGetValue(prefab, out named))
            {
                return named;
            }
            // A FrozenKing not listed by exact name gets no land, so only its final listed form
            // leaves idols.
            if (prefab.StartsWith("FrozenKing", StringComparison.Ordinal))
            {
                return null;
            }
            // A boss not in the fixed list is looked up by its prefab, and failing that takes the
            // land it stands in.
            return BossSpoils.LandOf(prefab) ?? LandHere(who.transform.position);
        }

        /// <summary>The land of whatever stands here, if it is one of the eight.</summary>
        internal static string LandHere(Vector3 at)
        {
            if (WorldGenerator.instance == null)
            {
                return null;
            }
            Heightmap.Biome landed = WorldGenerator.instance.GetBiome(at);
            // Ocean and no biome give no land; other biomes use their enum name, which must match
            // a key in the tier table to yield an idol.
            return landed != Heightmap.Biome.None && landed != Heightmap.Biome.Ocean ? landed.ToString() : null;
        }

        /// <summary>Pick a random idol from a land's tiers, weapon or armour.</summary>
        private static GameObject Pick(string land)
        {
            if (land == null || ObjectDB.instance == null)
            {
                return null;
            }
            int[] pair;
            if (!Tiers.TryGetValue(land, out pair))
            {
                return null; // a land with no idol tiers
            }
            // Tier and kind are each an even coin toss, so a boss's drops can repeat the same
            // idol.
            string idol = IdolName(pair[UnityEngine.Random.Range(0, pair.Length)], UnityEngine.Random.Range(0, 2) == 1);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(idol);
            if (prefab == null)
            {
                // A missing idol prefab is warned about once per name, and that roll yields
                // nothing.
                if (Missing.Add(idol))
                {
                    Plugin.Log.LogWarning("Idol drops: the game has no " + idol + ", so that idol is left out.");
                }
                return null;
            }
            return prefab;
        }

        /// <summary>Add idols to the drops of bosses and strong creatures.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void AddIdols([NotNull] CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Both settings are read live and clamped, so a boss count above 5 gives 5 and a
            // chance above 100 gives 100.
            if (__instance == null || __result == null || BossCount == 0 && StrongChance <= 0f)
            {
                return;
            }
            Character who = __instance.GetComponent<Character>();
            // Tamed creatures and players never leave idols, even when strong or a boss.
            if (who == null || who.IsPlayer() || who.IsTamed())
            {
                return; // not players, and not tamed creatures
            }
            if (who.IsBoss())
            {
                int owed = BossCount;
                if (owed == 0)
                {
                    return;
                }
                string land = LandOfBoss(who);
                List<string> dealt = new List<string>(owed);
                // Each roll that finds no prefab is simply lost, so a boss may leave fewer than
                // the set count.
                for (int i = 0; i < owed; i++)
                {
                    GameObject idol = Pick(land);
                    if (idol != null)
                    {
                        __result.Add(new KeyValuePair<GameObject, int>(idol, 1));
                        dealt.Add(idol.name);
                    }
                }
                if (dealt.Count > 0)
                {
                    Plugin.Log.LogInfo("Idols from bosses: " + Utils.GetPrefabName(who.gameObject) + " leaves " + string.Join(", ", dealt.ToArray()) + ".");
                }
                return;
            }
            float chance = StrongChance;
            // Level 3 is two stars; with a chance of 25, a roll of Random.value times 100 below 25
            // drops one idol.
            if (chance <= 0f || who.GetLevel() < StrongLevel || UnityEngine.Random.value * 100f >= chance)
            {
                return;
            }
            // Strong creatures use the land where they die, not where they spawned.
            GameObject prize = Pick(LandHere(who.transform.position));
            if (prize != null)
            {
                __result.Add(new KeyValuePair<GameObject, int>(prize, 1));
                Plugin.Detail("Idols from two star creatures: a " + Utils.GetPrefabName(who.gameObject) + " leaves " + prize.name + ".");
            }
        }
    }
}
