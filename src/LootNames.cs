/*
 * Builds a display name for a piece of generated loot from its stored rarity record, which holds a
 * prefix, then a bar, then comma-separated code:amount terms. The strongest named mark, measured
 * as a share of its highest roll, picks the main word. A hash of the item's prefab name and its
 * named codes gives a seed whose separate bit ranges pick the item form, the name shape, and a
 * hero or place. The same item with the same marks in the same order therefore always gets the
 * same name. Null is returned wherever the stored name should show instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What a generated piece of loot is called.
    /// </summary>
    /// <remarks>
    /// Presentation only: nothing here writes back to the stored rarity record, so a customer
    /// who toggles this off goes straight back to the stored name.
    /// </remarks>
    internal static class LootNames
    {
        internal static bool On
        {
            get { return LootRarity.On && LootMarks.Names != null && LootMarks.Names.Value; }
        }

        /// <summary>The altered name, or null when the stored one should show.</summary>
        internal static string Of(ItemDrop.ItemData item, int tier, string plain)
        {
            // Untiered items, items without shared data, and the feature being off all keep the
            // stored name.
            if (!On || item?.m_shared == null || tier <= 0)
            {
                return null;
            }

            string stored = LootRarity.RawOf(item);
            // A missing record, a missing bar, or a bar in first position (nothing before it) all
            // fall back to the stored name.
            int bar = stored == null ? -1 : stored.IndexOf('|');
            if (bar <= 0)
            {
                return null;
            }

            // Item types with no form (anything that is not armour, a shield, or a listed weapon
            // kind) are not renamed.
            string kind = KindOf(item);
            if (kind == null)
            {
                return null;
            }

            // The woken mark is read first so that it can be left out below.
            string woke;
            // The woken code is needed before the loop, which compares each term against it.
            LootAwaken.WokeOf(item, out woke, out _);

            // Collects only the codes, not the amounts, in stored order.
            string seedText = "";
            string best = null;
            int bestAmount = 0;
            // Starting below zero lets the first named term win even at share 0. The strict
            // comparison keeps the earlier term on a tie.
            float bestShare = -1f;
            foreach (var term in stored.Substring(bar + 1).Split(','))
            {
                int split = term.IndexOf(':');
                if (split <= 0)
                {
                    // A term with no colon, or one that starts with a colon, is skipped entirely
                    // and does not enter the seed.
                    continue;
                }

                string code = term.Substring(0, split);

                // cwt, cdr and the woken mark are not named, so they stay out of both the word
                // and the seed.
                if (code == "cwt" || code == "cdr" || code == woke)
                {
                    continue;
                }

                // A failed parse leaves the amount at 0, but the code still enters the seed.
                int.TryParse(term.Substring(split + 1),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int amount);

                seedText += code + ",";

                float share = Share(code, amount);
                if (share > bestShare)
                {
                    bestShare = share;
                    best = code;
                    bestAmount = amount;
                }
            }

            // Because amounts are left out, rerolling a mark's amount never changes the form,
            // shape, hero or place. Only the best mark's word can change.
            uint seed = Hash(
                (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name)
                + "|" + seedText);

            string major = WordFor(best, bestAmount, seed);
            // Bits from 3 upward pick one of three form variants for the item kind.
            string form = Loc.T("lname_n_" + kind + "_"
                + ((seed >> 3) % 3u).ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Tier four and up never get the plain form.
            uint shape = (seed >> 7) % 5u;
            if (tier >= 4 && shape < 2u)
            {
                shape = 2u;
            }

            if (shape == 4u)
            {
                // The owner form uses a hero and the item form only, with no mark word.
                return Loc.T("lname_form_owner",
                        Heroes[(int)((seed >> 11) % (uint)Heroes.Length)], form);
            }

            // Bits from 15 upward pick the place, kept apart from the bits used for form, shape
            // and hero.
            string word = Loc.T("lname_w_" + major);
            if (shape >= 2u)
            {
                return Loc.T("lname_form_of", word, form,
                        Loc.T("lname_p_"
                            + Places[(int)((seed >> 15) % (uint)Places.Length)]));
            }

            return Loc.T("lname_form_plain", word, form);
        }

        /// <summary>How strong one mark is for the name, as a share of its highest roll.</summary>
        private static float Share(string code, int amount)
        {
            // The hundreds digit of these two is not part of the amount.
            if (code == "knd" || code == "spl")
            {
                // For example, knd 312 becomes 12, and against its base high of 25 its share is
                // 0.48.
                amount %= 100;
            }

            int max;
            // The affix list takes precedence over BaseHigh. Codes found in neither get a share of
            // 0.
            LootMarks.Affix affix = LootMarks.Find(code);
            if (affix != null)
            {
                max = affix.High;
            }
            else if (!BaseHigh.TryGetValue(code, out max))
            {
                max = 0;
            }

            // Guards the division, so an unknown code can still be chosen but never outranks a
            // known one.
            if (max <= 0)
            {
                return 0f;
            }
            return (float)amount / max;
        }

        /// <summary>
        /// The kind of item the name's form is drawn for, or null for anything else.
        /// </summary>
        private static string KindOf(ItemDrop.ItemData item)
        {
            // Armour and shields map by slot type. Weapons map by skill type, because one weapon
            // type covers many kinds.
            var shared = item.m_shared;

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return "shield";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
            {
                return "helm";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
            {
                return "chest";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Legs)
            {
                return "legs";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
            {
                return "cape";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
            {
                return "belt";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                return "bow";
            }

            if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                // Returning null here makes Of leave the name untouched.
                return null;
            }

            switch (shared.m_skillType)
            {
                case Skills.SkillType.Swords: return "sword";
                case Skills.SkillType.Axes: return "axe";
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Pickaxes: return "blunt";
                case Skills.SkillType.Knives: return "knife";
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears: return "spear";
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows: return "bow";
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.ElementalMagic: return "staff";
                case Skills.SkillType.Unarmed: return "fist";
            }

            // Any one- or two-handed weapon with an unlisted skill is named as a sword.
            return "sword";
        }

        private static string WordFor(string code, int amount, uint seed)
        {
            // The hundreds digit of knd picks the element word.
            if (code == "knd")
            {
                // knd 312 gives element 3, which is "ember". An out-of-range digit falls through
                // to Words, which has no knd entry, and so to Generic.
                int element = amount / 100;
                if (element >= 0 && element < Elements.Length)
                {
                    return Elements[element];
                }
            }

            if (code != null && Words.TryGetValue(code, out string word))
            {
                return word;
            }

            // Covers a null best code (no named marks) and codes not listed in Words.
            return Generic[seed % (uint)Generic.Length];
        }

        private static uint Hash(string text)
        {
            // FNV-1a over the string's UTF-16 characters, followed by shift-and-multiply mixing so
            // the low and middle bits used above vary well. The uint arithmetic wraps on overflow.
            uint hash = 2166136261u;
            foreach (char ch in text)
            {
                hash ^= ch;
                hash *= 16777619u;
            }

            hash ^= hash >> 13;
            hash *= 1540483477u;
            hash ^= hash >> 15;
            return hash;
        }

        private static readonly string[] Generic =
        {
            "grim", "old", "bitter", "raven", "wolf", "bear"
        };

        /// <summary>
        /// Indexed by the knd hundreds digit, so only digits 0 to 7 have an element word.
        /// </summary>
        private static readonly string[] Elements =
        {
            "iron", "grim", "hawk", "ember", "frost", "storm", "venom", "ghost"
        };

        private static readonly string[] Places =
        {
            "ash", "north", "fjord", "barrow", "mire", "peaks", "deep", "sea"
        };

        private static readonly string[] Heroes =
        {
            "Ulfr", "Hrafn", "Sigrun", "Bjorn", "Eira", "Thorvald",
            "Grimr", "Astrid", "Ketil", "Halla", "Ormr", "Vigdis"
        };

        /// <summary>
        /// Ward codes and any code not listed here fall back to a seed-picked Generic word.
        /// </summary>
        private static readonly Dictionary<string, string> Words =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["dmg"] = "grim",
            ["arm"] = "iron",
            ["dur"] = "old",
            ["mov"] = "swift",
            ["stm"] = "wolf",
            ["lgt"] = "feather",
            ["wrd"] = "ward",
            ["spl"] = "rune",
            ["ls"] = "blood",
            ["crc"] = "hawk",
            ["crd"] = "dread",
            ["exe"] = "doom",
            ["brs"] = "wrath",
            ["atk"] = "swift",
            ["drw"] = "raven",
            ["bos"] = "giant",
            ["sdm"] = "rune",
            ["ecs"] = "seidr",
            ["hp"] = "hale",
            ["sta"] = "bear",
            ["eit"] = "seidr",
            ["hrg"] = "moss",
            ["srg"] = "wind",
            ["erg"] = "moon",
            ["cw"] = "ox",
            ["run"] = "wind",
            ["fal"] = "feather",
            ["skl"] = "sage",
            ["rst"] = "hearth",
            ["thn"] = "thorn",
            ["avd"] = "shadow",
            ["blk"] = "oak",
        };

        // Highest rolls for marks that are not in the affix list.
        private static readonly Dictionary<string, int> BaseHigh =
            new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["dmg"] = 15,
            ["arm"] = 15,
            ["dur"] = 30,
            ["mov"] = 3,
            ["stm"] = 8,
            ["lgt"] = 25,
            ["knd"] = 25,
            ["spl"] = 25,
            ["wrd"] = 1,
        };
    }
}
