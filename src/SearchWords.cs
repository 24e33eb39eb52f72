/*
 * Parses search text into a Query and tests items against it. Parse lowercases the text, splits it
 * on spaces and tabs, and routes each token by its first character. Matches rejects an item on the
 * first filter it fails: craftability, plain words, exclusions, type group, source mod, then
 * ingredients. Mod caches the source-mod name per prefab name. Group and GroupOrder map item types
 * to tab group keys and their sort rank.
 */
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // Tokens typed into the search boxes. Plain words must all match; prefixed ones filter by
    // something the list does not show. # kind, @ mod, ^ needs-this-ingredient, - leaves out.
    // A lone ! keeps only what can be crafted.
    internal static class SearchWords
    {
        internal sealed class Query
        {
            /// <summary>
            /// Every entry must appear somewhere in the item's text.
            /// </summary>
            public readonly List<string> Words = new List<string>();
            public readonly List<string> Without = new List<string>();
            public readonly List<string> Types = new List<string>();
            public readonly List<string> Mods = new List<string>();
            public readonly List<string> Ingredients = new List<string>();
            public bool OnlyCraftable;
            /// <summary>
            /// An empty query matches everything.
            /// </summary>
            public bool Empty => Words.Count == 0 && Without.Count == 0 && Types.Count == 0 && Mods.Count == 0 && Ingredients.Count == 0 && !OnlyCraftable;
            /// <summary>
            /// True when a prefixed filter or ! is in use. Plain words alone do not count.
            /// </summary>
            public bool Special => Without.Count > 0 || Types.Count > 0 || Mods.Count > 0 || Ingredients.Count > 0 || OnlyCraftable;
        }

        internal static Query Parse(string text)
        {
            Query q = new Query();
            // Null text yields no tokens. Lowercasing here lets the later Contains checks against
            // lowercased fields ignore case.
            foreach (string raw in (text ?? "").ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only a lone "!" sets the flag. "!sword" has no handled prefix and falls through
                // to plain words unchanged.
                if (raw == "!")
                {
                    q.OnlyCraftable = true;
                    continue;
                }
                // For example, "axe -iron #weap @cys ^wood" gives Words[axe], Without[iron],
                // Types[weap], Mods[cys] and Ingredients[wood].
                string body = raw.Substring(1);
                switch (raw[0])
                {
                    // A bare prefix such as "-" has an empty body and is dropped.
                    case '-': if (body.Length > 0) q.Without.Add(body); break;
                    case '#': if (body.Length > 0) q.Types.Add(body); break;
                    case '@': if (body.Length > 0) q.Mods.Add(body); break;
                    case '^': if (body.Length > 0) q.Ingredients.Add(body); break;
                    default: q.Words.Add(raw); break;
                }
            }
            return q;
        }

        /// <summary>
        /// Localizes when a Localization instance exists, otherwise uses the raw token. The result
        /// is lowercased, and null or empty gives "".
        /// </summary>
        private static string Local(string token) => string.IsNullOrEmpty(token) ? "" : (Localization.instance != null ? Localization.instance.Localize(token) : token).ToLowerInvariant();

        /// <summary>
        /// Keyed by exact prefab name. Entries are added and never removed.
        /// </summary>
        private static readonly Dictionary<string, string> ModOf = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static string Mod(GameObject prefab)
        {
            // Null prefabs count as the base game.
            if (prefab == null)
            {
                return "valheim";
            }
            string key = prefab.name;
            if (ModOf.TryGetValue(key, out string cached))
            {
                return cached;
            }
            string mod = "valheim";
            // "MP_" prefabs are attributed to this mod without a lookup.
            if (key.StartsWith("MP_", StringComparison.Ordinal))
            {
                mod = "cysara";
            }
            else
            {
                try
                {
                    // Asks Jotunn which mod registered the prefab, taking its name or GUID
                    // lowercased. A failed lookup counts as the base game, and that result is
                    // cached too.
                    var p = ModQuery.GetPrefab(key);
                    if (p?.SourceMod != null)
                    {
                        mod = (p.SourceMod.Name ?? p.SourceMod.GUID ?? "mod").ToLowerInvariant();
                    }
                }
                catch (Exception)
                {
                    mod = "valheim";
                }
            }
            ModOf[key] = mod;
            return mod;
        }

        // True when one of this prefab's ingredients matches.
        private static bool HasIngredient(GameObject prefab, string word)
        {
            if (ObjectDB.instance == null || prefab == null)
            {
                return false;
            }
            // Scans every recipe on each call and checks only those that produce this prefab. A
            // match on the ingredient's localized name or its prefab name counts.
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject != prefab || recipe.m_resources == null)
                {
                    continue;
                }
                foreach (var req in recipe.m_resources)
                {
                    if (req?.m_resItem == null)
                    {
                        continue;
                    }
                    if (Local(req.m_resItem.m_itemData.m_shared.m_name).Contains(word) || req.m_resItem.gameObject.name.ToLowerInvariant().Contains(word))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool Matches(Query query, ItemDrop.ItemData item, GameObject prefab, bool canCraft = true)
        {
            // The empty check comes first, so an empty query passes even a null item.
            if (query == null || query.Empty)
            {
                return true;
            }
            if (item?.m_shared == null)
            {
                return false;
            }
            // canCraft defaults to true, so callers that pass no crafting state are never filtered
            // out by !.
            if (query.OnlyCraftable && !canCraft)
            {
                return false;
            }
            string name = Local(item.m_shared.m_name);
            string pid = prefab != null ? prefab.name.ToLowerInvariant() : "";
            string desc = Local(item.m_shared.m_description);
            // Each word may appear in the localized name, the prefab name or the description.
            foreach (string w in query.Words)
            {
                if (!name.Contains(w) && !pid.Contains(w) && !desc.Contains(w))
                {
                    return false;
                }
            }
            // Exclusions check only the name and prefab name, not the description.
            foreach (string w in query.Without)
            {
                if (name.Contains(w) || pid.Contains(w))
                {
                    return false;
                }
            }
            if (query.Types.Count > 0)
            {
                // A # term matches the enum name or the group label. For example, "#weap" matches
                // OneHandedWeapon through its enum name.
                string type = item.m_shared.m_itemType.ToString().ToLowerInvariant();
                string group = Loc.T("qol_group_" + Group(item.m_shared.m_itemType)).ToLowerInvariant();
                foreach (string t in query.Types)
                {
                    if (!type.Contains(t) && !group.Contains(t))
                    {
                        return false;
                    }
                }
            }
            if (query.Mods.Count > 0)
            {
                // Substring match, so "@cys" matches "cysara".
                string mod = Mod(prefab);
                foreach (string m in query.Mods)
                {
                    if (!mod.Contains(m))
                    {
                        return false;
                    }
                }
            }
            foreach (string ing in query.Ingredients)
            {
                if (!HasIngredient(prefab, ing))
                {
                    return false;
                }
            }
            return true;
        }

        // Same group names the tabs use, so a # filter reads the same as them.
        internal static string Group(ItemDrop.ItemData.ItemType type)
        {
            // Maps item types to group keys, with every unlisted type going to "other".
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "weapons";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "shields";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "armour";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "trinkets";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "ammo";
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "tools";
                case ItemDrop.ItemData.ItemType.Consumable:
                    return "food";
                case ItemDrop.ItemData.ItemType.Material:
                    return "materials";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "trophies";
                default:
                    return "other";
            }
        }

        internal static int GroupOrder(ItemDrop.ItemData.ItemType type)
        {
            // The rank follows the order the group keys are listed in Group, with "other" last at
            // 9.
            switch (Group(type))
            {
                case "weapons": return 0;
                case "shields": return 1;
                case "armour": return 2;
                case "trinkets": return 3;
                case "ammo": return 4;
                case "tools": return 5;
                case "food": return 6;
                case "materials": return 7;
                case "trophies": return 8;
                default: return 9;
            }
        }
    }
}
