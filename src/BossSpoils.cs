/*
 * Adds rarity gear to a boss's drop list and then tags that gear with its tier once it spawns. The
 * GenerateDropList postfix finds the boss's Spoil by prefab name. When LootRarity.Awards is false
 * it grows the material stacks instead; otherwise it appends one tier-3 pick and, on a
 * LegendChance roll, one tier-4 pick. Each pick leaves a mark (prefab name and tier) in Pending,
 * with its expiry in PendingUntil. While DropItems runs with marks pending, the ItemDrop.Awake
 * postfix consumes the first mark matching the new item's prefab and passes its tier to
 * LootRarity.Award.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Epic gear, and by chance Legendary gear, is added to a boss's drop,
    // picked from the land that boss belongs to.
    [HarmonyPatch]
    internal static class BossSpoils
    {
        /// <summary>
        /// One entry per boss prefab that earns spoils, holding the land its gear is drawn from and
        /// the materials grown when rarity is off.
        /// </summary>
        private sealed class Spoil
        {
            internal readonly string Prefab;
            internal readonly string Name;
            internal readonly string Land;   // where the gear should be FOUND
            /// <summary>
            /// Percent chance, tested as Random.Range(0, 100) below it, which yields 0 to 99; 55
            /// gives a 55% chance and 100 always succeeds.
            /// </summary>
            internal readonly int LegendChance;
            internal readonly string[] Materials; // what the boss drops, for the Off line
            internal Spoil(string prefab, string name, string land, int legendChance, string[] materials)
            {
                Prefab = prefab;
                Name = name;
                Land = land;
                LegendChance = legendChance;
                Materials = materials;
            }
        }
        /// <summary>
        /// Searched in order by exact ordinal prefab name, so a repeated Prefab would only ever
        /// find its first entry.
        /// </summary>
        private static readonly Spoil[] All =
        {
            new Spoil("MP_Mosskin",      "Mosskin",       "BlackForest", 25,
                new[] { "Copper", "Tin", "SurtlingCore", "Ruby" }),
            new Spoil("MP_Vordr",        "Vordr",         "Swamp",       35,
                new[] { "Iron", "Guck", "Chain", "Root" }),
            new Spoil("MP_Gravejarl",    "The Gravejarl", "Mountain",    45,
                new[] { "Iron", "IronScrap", "Chain", "WitheredBone" }),
            new Spoil("MP_Ulfarr",       "Ulfarr",        "Plains",      55,
                new[] { "Silver", "WolfPelt", "WolfFang", "FreezeGland" }),
            new Spoil("MP_Hraevengr",    "Hraevengr",     "Plains",      55,
                Hraevengr.Materials),
            new Spoil("MP_Bokr",         "Bokr",          "Mistlands",   70,
                new[] { "BlackMetal", "Needle", "Tar", "LinenThread" }),
            new Spoil("MP_Thogn",        "Thogn",         "Ashlands",    70,
                Thogn.Materials),
            new Spoil("MP_RedOne",       "The Red One",   "Ashlands",   100,
                new[] { "FlametalNew", "BlackMetal", "Eitr" }),
        };
        /// <summary>
        /// The guaranteed pick's tier; the Legendary roll passes 4 to Add directly.
        /// </summary>
        private const int Epic = 3;
        // When "Loot rarity" is off the boss tops its materials up by half
        // instead.
        private const float OffBonus = 0.5f;
        /// <summary>
        /// Gives null for an empty name or a prefab not in All.
        /// </summary>
        internal static string LandOf(string prefab)
        {
            var spoil = Of(prefab);
            return spoil == null ? null : spoil.Land;
        }
        private static Spoil Of(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return null; }
            foreach (var spoil in All)
            {
                if (string.Equals(spoil.Prefab, prefab, StringComparison.Ordinal)) { return spoil; }
            }
            return null;
        }
        // Marks for dropped gear age out rather than wait forever to be used.
        private const float PendingFor = 180f;
        /// <summary>
        /// Pending and PendingUntil are parallel lists: PendingUntil[i] is the expiry of
        /// Pending[i], and every add and removal touches both at the same index.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Pending =
            new List<KeyValuePair<string, int>>();
        private static readonly List<float> PendingUntil = new List<float>();
        /// <summary>
        /// Scratch list shared by every Add call, cleared before filling and after the pick.
        /// </summary>
        private static readonly List<string> Fitting = new List<string>(20);
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void BossPaysOut(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Runs before the boss check, so stale marks age out whenever any creature's drop list
            // is built.
            Prune();
            if (__instance == null || __result == null) { return; }
            var spoil = Of(Utils.GetPrefabName(__instance.gameObject));
            if (spoil == null) { return; }
            if (!LootRarity.Awards)
            {
                // No rarity gear is coming, so the boss pays out more
                // materials instead.
                __result = MoreMaterials(spoil, __result);
                return;
            }
            // Stays empty when Add returns null for both picks, which selects the first log
            // message.
            var got = new List<string>(2);
            var epic = Add(spoil, Epic, __result);
            if (epic != null) { got.Add("an Epic " + epic); }
            if (UnityEngine.Random.Range(0, 100) < spoil.LegendChance)
            {
                var legend = Add(spoil, 4, __result);
                if (legend != null) { got.Add("a Legendary " + legend); }
            }
            Plugin.Log.LogInfo(spoil.Name + " leaves " +
                (got.Count == 0 ? "no rarity gear, because no " + spoil.Land + " gear exists in this game" : string.Join(" and ", got.ToArray())) +
                " besides the materials.");
        }
        /// <summary>
        /// Filters the land's gear pool to prefabs whose item data LootRarity.CanCarry accepts,
        /// picks one uniformly, adds a single copy to the list and leaves a mark for it; returns
        /// the chosen name, or null when nothing fits.
        /// </summary>
        private static string Add(Spoil spoil, int tier, List<KeyValuePair<GameObject, int>> list)
        {
            if (ObjectDB.instance == null) { return null; }
            var pool = LootRarity.GearFor(spoil.Land);
            if (pool == null) { return null; }
            Fitting.Clear();
            foreach (var prefab in pool)
            {
                var drop = ObjectDB.instance.GetItemPrefab(prefab);
                var item = drop != null ? drop.GetComponent<ItemDrop>() : null;
                if (item != null && LootRarity.CanCarry(item.m_itemData)) { Fitting.Add(prefab); }
            }
            if (Fitting.Count == 0) { return null; }
            string prefab_name = Fitting[UnityEngine.Random.Range(0, Fitting.Count)];
            Fitting.Clear();
            list.Add(new KeyValuePair<GameObject, int>(ObjectDB.instance.GetItemPrefab(prefab_name), 1));
            // The tier is put on the item when it comes alive, found by
            // its prefab name.
            Pending.Add(new KeyValuePair<string, int>(prefab_name, tier));
            // The mark expires PendingFor seconds of game time after the drop list is built.
            PendingUntil.Add(Time.time + PendingFor);
            return prefab_name;
        }
        // Used when "Loot rarity" is off: each stack of the spoil's
        // materials grows by OffBonus, rounded up.
        private static List<KeyValuePair<GameObject, int>> MoreMaterials(Spoil spoil, List<KeyValuePair<GameObject, int>> was)
        {
            // Copies every pair into a new list; only pairs whose object name is among the spoil's
            // Materials and whose count is positive are changed.
            var grew = new List<KeyValuePair<GameObject, int>>(was.Count);
            int added = 0;
            foreach (var pair in was)
            {
                int count = pair.Value;
                if (pair.Key != null && count > 0 && Array.IndexOf(spoil.Materials, pair.Key.name) >= 0)
                {
                    // Rounding up means even a stack of 1 grows: 1 becomes 2, and 3 becomes 3 +
                    // ceil(1.5) = 5.
                    int extra = Mathf.CeilToInt(count * OffBonus);
                    count += extra;
                    added += extra;
                }
                grew.Add(new KeyValuePair<GameObject, int>(pair.Key, count));
            }
            // Logged even when no stack matched and added is 0.
            Plugin.Log.LogInfo(spoil.Name + " leaves " + added + " more materials than usual instead of rarity gear, because Loot rarity is off. Turn Loot rarity on in 6 - World for the Epic and Legendary gear.");
            return grew;
        }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void DropStarts()
        {
            // Marking is only armed during a drop and only while marks exist, so other item spawns
            // pass through MarkBossGear untouched.
            dropping = Pending.Count > 0;
        }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void DropEnds()
        {
            // As a finalizer this runs even if DropItems throws, so the flag cannot stay set after
            // the drop.
            dropping = false;
            Prune();
        }
        private static void Prune()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked; a
            // mark without an expiry entry is removed too.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (i >= PendingUntil.Count || PendingUntil[i] < Time.time)
                {
                    Pending.RemoveAt(i);
                    if (i < PendingUntil.Count) { PendingUntil.RemoveAt(i); }
                }
            }
        }
        // Matches a spawned item to its pending mark by prefab name.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void MarkBossGear(ItemDrop __instance)
        {
            if (!dropping || __instance == null || __instance.m_itemData == null) { return; }
            string group = Utils.GetPrefabName(__instance.gameObject);
            for (int i = 0; i < Pending.Count; i++)
            {
                // The earliest mark for a prefab wins, so two marks for the same prefab are used
                // in the order they were added.
                if (!string.Equals(Pending[i].Key, group, StringComparison.Ordinal)) { continue; }
                int tier = Pending[i].Value;
                // The mark is removed before Award, so it is spent once even when the item refuses
                // it.
                Pending.RemoveAt(i);
                if (i < PendingUntil.Count) { PendingUntil.RemoveAt(i); }
                if (!LootRarity.Award(__instance.m_itemData, tier))
                {
                    Plugin.Log.LogWarning("A boss's " + group + " could not carry its rarity mark, so it drops plain. Everything else is unaffected.");
                }
                return;
            }
        }
        // Whether a drop is under way, for MarkBossGear above.
        private static bool dropping;
    }
}
