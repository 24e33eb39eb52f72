/*
 * Decides for each item drop whether it floats or sinks, from two comma-, semicolon- or
 * space-separated settings. Apply reads both settings through Read, which parses each one into its
 * own cached Rule and parses again only when the setting's text changes. It then tests the sink
 * rule before the float rule. A matching sink rule switches off the drop's Floating component.
 * Otherwise a Floating component is added when everything is set to float or the float rule
 * matches, as long as the drop has none yet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What floats on the water and what sinks, decided from two settings rather than by editing
    /// each prefab.
    ///
    /// Both settings are lists of prefab names to match exactly, and of group words (trophies,
    /// meat, hides, gear, treasure, ores, bars, rarity) that match whole kinds of items.
    /// </summary>
    internal static class FloatRules
    {
        /// <summary>
        /// The two settings behind FloatRule and SinkRule. A null setting is read as an empty list.
        /// </summary>
        internal static Synced<string> Floats;
        internal static Synced<string> Sinks;

        /// <summary>
        /// Matched against the whole prefab name, ignoring case, so "coins" counts as "Coins".
        /// </summary>
        private static readonly HashSet<string> Treasure = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Coins", "Ruby", "Amber", "AmberPearl", "SilverNecklace"
        };

        private static readonly HashSet<string> Bars = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew"
        };

        // Words that catch the hides and pelts from every biome, so the list does not need to be
        // kept in step by hand.
        private static readonly string[] HideWords =
            { "hide", "pelt", "leather", "jute", "linen", "fabric" };

        /// <summary>
        /// Only these words are kept as groups by Read. Any other word is taken as a prefab name,
        /// which also makes the default branch of InGroup unreachable in practice.
        /// </summary>
        private static readonly string[] GroupWords =
            { "trophies", "meat", "hides", "gear", "treasure", "ores", "bars", "rarity" };

        /// <summary>
        /// One Rule per setting, filled in place by Read and shared by every call to Apply.
        /// </summary>
        private static readonly Rule FloatRule = new Rule();
        private static readonly Rule SinkRule = new Rule();

        private sealed class Rule
        {
            /// <summary>
            /// The setting text this rule was last built from. It starts null, so the first Read
            /// always parses, even when the setting is empty.
            /// </summary>
            public string From;
            public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public bool Empty => Names.Count == 0 && Groups.Count == 0;
        }

        /// <summary>
        /// Compares the text ordinally and returns the cached rule when it is unchanged. For
        /// example, "Coins, Trophies;Wood" gives Names {Coins, Wood} and Groups {trophies}, because
        /// group words are stored in lower case.
        /// </summary>
        private static Rule Read(Rule rule, Synced<string> setting)
        {
            string text = setting?.Value ?? "";
            if (string.Equals(text, rule.From, StringComparison.Ordinal))
            {
                return rule;
            }

            rule.From = text;
            rule.Names.Clear();
            rule.Groups.Clear();

            foreach (string word in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split already drops the empty pieces left by the separators. Trim also drops
                // other whitespace such as tabs, so a piece made only of whitespace is skipped.
                string trimmed = word.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                if (Array.IndexOf(GroupWords, trimmed.ToLowerInvariant()) >= 0)
                {
                    rule.Groups.Add(trimmed.ToLowerInvariant());
                }
                else
                {
                    rule.Names.Add(trimmed);
                }
            }

            return rule;
        }

        /// <summary>
        /// Weapons, armour, shields, torches, tools, utility items and trinkets count as gear.
        /// Every other type, such as Trophy or Material, does not.
        /// </summary>
        private static bool Gear(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only "trophies", "gear" and "rarity" look at the item data. The other groups go by the
        /// prefab name.
        /// </summary>
        private static bool InGroup(string group, string prefab, ItemDrop.ItemData item)
        {
            switch (group)
            {
                case "trophies":
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;

                case "meat":
                    // Case-insensitive substring, so "RawMeat" and "SerpentMeatCooked" both match.
                    return prefab.ToLowerInvariant().Contains("meat");

                case "hides":
                {
                    string lower = prefab.ToLowerInvariant();
                    foreach (string word in HideWords)
                    {
                        if (lower.Contains(word))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                case "gear":
                    return Gear(item.m_shared.m_itemType);

                case "treasure":
                    return Treasure.Contains(prefab);

                case "ores":
                    // Case-sensitive, unlike the other name groups: "CopperOre" and "IronScrap"
                    // match, but a prefab name spelled "copperore" would not.
                    return prefab.Contains("Ore") || prefab.EndsWith("Scrap");

                case "bars":
                    return Bars.Contains(prefab);

                // Anything with a rarity rank, or a supporter legendary.
                case "rarity":
                    return LootRarity.TierOf(item) > 0 || SupporterLegendaries.Is(item);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Names are tried first, then each group in turn, and the first hit wins. An empty rule
        /// never matches.
        /// </summary>
        private static bool Matches(Rule rule, string prefab, ItemDrop.ItemData item)
        {
            if (rule.Empty)
            {
                return false;
            }

            if (rule.Names.Contains(prefab))
            {
                return true;
            }

            foreach (string group in rule.Groups)
            {
                if (InGroup(group, prefab, item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the two rules to a drop: one that should sink loses its Floating, and one that
        /// should float and has none gets one. Prefab assets and drops without a valid ZNetView
        /// are skipped.
        /// </summary>
        internal static void Apply(ItemDrop drop)
        {
            // Drops being created while network init is disabled, and those without a Rigidbody or
            // a collider, are left as they are.
            if (drop == null || ZNetView.m_forceDisableInit ||
                drop.GetComponent<Rigidbody>() == null ||
                drop.GetComponentInChildren<Collider>() == null)
            {
                return;
            }

            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // The two are independent, so when both want an item it simply sinks.
            bool buoyant = Plugin.EverythingFloats != null && Plugin.EverythingFloats.Value;
            Rule floats = Read(FloatRule, Floats);
            Rule sinks = Read(SinkRule, Sinks);
            // With nothing configured, the drop is untouched and the item data is never examined.
            if (!buoyant && floats.Empty && sinks.Empty)
            {
                return;
            }

            ItemDrop.ItemData item = drop.m_itemData;
            if (item?.m_shared == null)
            {
                return;
            }

            string prefab = Utils.GetPrefabName(drop.gameObject);
            Floating floating = drop.GetComponent<Floating>();

            // The sink side is applied first, so it wins over the float side.
            if (Matches(sinks, prefab, item))
            {
                // Returns even when there is no Floating component, so the float side can never
                // add one to an item that should sink. An item named in both lists therefore
                // sinks.
                if (floating != null && floating.enabled)
                {
                    floating.enabled = false;
                }

                return;
            }

            // A Floating component that is already present is kept as it is, enabled or not. A
            // drop disabled by the sink rule is not turned back on here.
            if (floating != null)
            {
                return;
            }

            if (!buoyant && !Matches(floats, prefab, item))
            {
                return;
            }

            Floating buoy = drop.gameObject.AddComponent<Floating>();
            // Only drops that had no Floating component get this new one with its 0.5 water-level
            // offset.
            buoy.m_waterLevelOffset = 0.5f;
        }
    }
}
