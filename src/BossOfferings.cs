/*
 * Lets a synced config string change what each boss altar asks for, by patching the game's
 * OfferingBowl. Parse turns the text into one wish per boss, and Current caches that result until
 * the synced text changes. On a bowl's Start, before each offer and on hover, Apply first records
 * the altar's own item and count in Original, the first time it meets that boss. It then either
 * puts that record back or writes the wished item and count onto the bowl. Changed compares the
 * bowl against that record, so the hover text gains a line only for an altar that now differs from
 * the game's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class BossOfferings
    {
        /// <summary>
        /// Raw text of the setting, in parts like "Eikthyr: TrophyDeer 2" separated by semicolons;
        /// a null value reads as empty.
        /// </summary>
        internal static Synced<string> Wanted;

        /// <summary>
        /// One boss's wish; a null Item means keep the altar's own item and change only the count.
        /// </summary>
        internal sealed class Want
        {
            public string Item;
            public int Count;
        }

        private sealed class Was
        {
            public ItemDrop Item;
            public int Count;
        }

        /// <summary>
        /// The item and count each boss's altar had before any change, keyed by boss prefab name
        /// ignoring case, so a removed setting can be undone.
        /// </summary>
        private static readonly Dictionary<string, Was> Original =
            new Dictionary<string, Was>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys of log lines already written, so repeated calls to Apply do not flood the log.
        /// </summary>
        private static readonly HashSet<string> Said =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The exact text _read was parsed from; it starts null, so even an empty first value is
        /// parsed once.
        /// </summary>
        private static string _readFrom;
        private static Dictionary<string, Want> _read = new Dictionary<string, Want>(StringComparer.OrdinalIgnoreCase);

        internal const int MostItems = 999;

        /// <summary>
        /// Parts with no colon, a colon first, no words after it, more than two words, or a count
        /// that is not a whole number of at least 1 go into bad, when it is given, and are skipped.
        /// A later part for the same boss, matched case-insensitively, replaces an earlier one.
        /// </summary>
        internal static Dictionary<string, Want> Parse(string text, List<string> bad)
        {
            Dictionary<string, Want> wants = new Dictionary<string, Want>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return wants;
            }

            foreach (string piece in text.Split(';'))
            {
                string part = piece.Trim();
                if (part.Length == 0)
                {
                    continue;
                }

                int colon = part.IndexOf(':');
                string name = colon > 0 ? part.Substring(0, colon).Trim() : "";
                string[] words = colon > 0 ? part.Substring(colon + 1).Trim()
                    .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                int plain;
                // A lone number is always read as a count only: "Eikthyr: 5" keeps the altar's
                // item and asks for 5 of it.
                if (name.Length > 0 && words.Length == 1 &&
                    int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out plain))
                {
                    if (plain < 1)
                    {
                        bad?.Add(part);
                    }
                    else
                    {
                        // Counts above MostItems are cut to it, so "Eikthyr: 5000" asks for 999.
                        wants[name] = new Want { Item = null, Count = Mathf.Clamp(plain, 1, MostItems) };
                    }
                    continue;
                }

                // Starts at 1 so "Eikthyr: TrophyDeer", with no count, asks for one; a failed
                // TryParse leaves 0 and is rejected.
                int howMany = 1;
                if (name.Length == 0 || words.Length == 0 || words.Length > 2 ||
                    (words.Length == 2 && !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out howMany)) || howMany < 1)
                {
                    bad?.Add(part);
                    continue;
                }
                wants[name] = new Want { Item = words[0], Count = Mathf.Clamp(howMany, 1, MostItems) };
            }
            return wants;
        }

        /// <summary>
        /// Reparses only when the text differs by ordinal comparison from the last one read, so the
        /// warning about unreadable parts appears once per change.
        /// </summary>
        private static Dictionary<string, Want> Current()
        {
            string text = Wanted == null ? "" : (Wanted.Value ?? "");
            if (!string.Equals(text, _readFrom, StringComparison.Ordinal))
            {
                List<string> bad = new List<string>();
                _read = Parse(text, bad);
                _readFrom = text;
                if (bad.Count > 0)
                {
                    Plugin.Log.LogWarning("Boss offerings: these parts could not be read and are left out: " +
                                          string.Join("; ", bad.ToArray()) +
                                          ". Write each one as the boss, a colon, the item and how many, like Eikthyr: TrophyDeer 2.");
                }
            }
            return _read;
        }

        /// <summary>
        /// After more than 256 keys the set is cleared, so old messages can be written again.
        /// </summary>
        private static void Once(string key, string line)
        {
            if (Said.Count > 256)
            {
                Said.Clear();
            }
            if (Said.Add(key))
            {
                Plugin.Log.LogInfo(line);
            }
        }

        /// <summary>
        /// Returns without change if the bowl, its boss, its item or the item database is missing.
        /// </summary>
        internal static void Apply(OfferingBowl bowl)
        {
            if (bowl == null || bowl.m_bossPrefab == null || bowl.m_bossItem == null || ObjectDB.instance == null)
            {
                return;
            }

            string boss = bowl.m_bossPrefab.name;
            Was first;
            // The record is taken before anything below changes the bowl, so it holds the game's
            // own values.
            if (!Original.TryGetValue(boss, out first))
            {
                first = new Was { Item = bowl.m_bossItem, Count = bowl.m_bossItems };
                Original[boss] = first;
            }

            Want want;
            // A boss no longer in the setting gets its recorded item and count back.
            if (!Current().TryGetValue(boss, out want))
            {
                bowl.m_bossItem = first.Item;
                bowl.m_bossItems = first.Count;
                return;
            }

            // Altars that use item stands keep their own offering, because the item and count set
            // here are not used there.
            if (bowl.m_useItemStands)
            {
                bowl.m_bossItem = first.Item;
                bowl.m_bossItems = first.Count;
                Once("stands " + boss, "Boss offerings: the altar that raises " + boss +
                                       " takes its offering on item stands, so it keeps the game's own and " +
                                       (want.Item ?? want.Count + " items") + " is not used there.");
                return;
            }

            // A count-only wish keeps the recorded item.
            if (want.Item == null)
            {
                bowl.m_bossItem = first.Item;
                bowl.m_bossItems = want.Count;
                Once("count " + boss + " " + want.Count,
                    "Boss offerings: the altar that raises " + boss + " now asks for " + want.Count + " " +
                    Utils.GetPrefabName(first.Item.gameObject) + " instead of " + first.Count + ".");
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(want.Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown item name, or a prefab without full item data, leaves the altar as the
            // game made it.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                bowl.m_bossItem = first.Item;
                bowl.m_bossItems = first.Count;
                Once("item " + boss + " " + want.Item,
                    "Boss offerings: the game has no item called " + want.Item + ", so the altar that raises " +
                    boss + " keeps asking for " + first.Count + " " +
                    Utils.GetPrefabName(first.Item.gameObject) + ".");
                return;
            }

            bowl.m_bossItem = drop;
            bowl.m_bossItems = want.Count;
            // The key holds item and count, so each new setting is logged once.
            Once("set " + boss + " " + want.Item + " " + want.Count,
                "Boss offerings: the altar that raises " + boss + " now asks for " + want.Count + " " +
                want.Item + " instead of " + first.Count + " " + Utils.GetPrefabName(first.Item.gameObject) + ".");
        }

        /// <summary>
        /// False for a bowl whose boss has no record yet, as Apply has not seen it.
        /// </summary>
        internal static bool Changed(OfferingBowl bowl)
        {
            Was first;
            return bowl != null && bowl.m_bossPrefab != null &&
                   Original.TryGetValue(bowl.m_bossPrefab.name, out first) &&
                   (bowl.m_bossItem != first.Item || bowl.m_bossItems != first.Count);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(OfferingBowl), "Start")]
        private static void Ready(OfferingBowl __instance)
        {
            Apply(__instance);
        }

        /// <summary>
        /// Runs before the offer is checked, so a setting changed since Start is already in force.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        private static void BeforeOffer(OfferingBowl __instance)
        {
            Apply(__instance);
        }

        /// <summary>
        /// Applies the setting first so the appended line matches what the altar will take.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
        private static void Needs(OfferingBowl __instance, ref string __result)
        {
            Apply(__instance);
            if (!Changed(__instance) || __instance.m_bossItem == null || Localization.instance == null)
            {
                return;
            }

            string what = Localization.instance.Localize(__instance.m_bossItem.m_itemData.m_shared.m_name);
            __result = __result + "\n" + Loc.T("bossofferings_needs", __instance.m_bossItems, what);
        }
    }
}
