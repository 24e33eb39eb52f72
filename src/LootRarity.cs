// Loot rarity: the tiers gear is found in, the marks each tier draws, the kind, ward, spell and curses a piece carries, and how they read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Gear found in the world can be of a tier, Magic to Legendary, 1 to 4. A piece of a tier draws
    /// that many marks from the qualities that fit it and has room for one more, struck at the
    /// table; a weapon may deal a kind of element besides, a piece of armour may ward against one,
    /// and a piece of a high tier may be given a spell. A share of what is found is cursed: heavier,
    /// or brittle. All of it is kept on the item, under "MP_Rarity", in the form
    /// "tier;kind;ward;spell;lent|code:amount,code:amount".
    /// </summary>
    [HarmonyPatch]
    internal static class LootRarity
    {
        internal const string Key = "MP_Rarity";
        private const string StepsKey = "MP_RaritySteps";
        private const int Top = 4;
        private const int FirstElement = 3;
        private const int LastElement = 7;
        private const string KindCode = "knd";
        private const string WardCode = "wrd";
        private const string Heavy = "cwt";
        private const string Brittle = "cdr";

        /// <summary>The lowest tier a piece takes a spell at.</summary>
        internal const int SpellTierNeeded = 3;

        internal static Synced<bool> Enabled;
        internal static Synced<bool> KindsEnabled;
        internal static Synced<bool> Rewards;
        internal static Synced<bool> PlainNames;
        internal static Synced<int> CurseChance;
        internal static Synced<float> Strength;
        internal static Synced<int> Chance;
        internal static Synced<bool> CreatureGear;

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>Do weapons roll a kind of element and armour a ward.</summary>
        internal static bool Kinds => On && KindsEnabled != null && KindsEnabled.Value;

        /// <summary>Is rarity gear given as a reward: by bosses, sieges, bounties.</summary>
        internal static bool Awards => On && (Rewards == null || Rewards.Value);

        /// <summary>Is gear given as a reward named plainly, without its tier.</summary>
        internal static bool Plain => PlainNames != null && PlainNames.Value;

        /// <summary>The chance in a hundred that a piece is found cursed.</summary>
        internal static int Curse => CurseChance == null ? 0 : Mathf.Clamp(CurseChance.Value, 0, 100);

        /// <summary>How strongly every mark counts.</summary>
        internal static float StrengthScale => Strength == null ? 1f : Mathf.Max(0f, Strength.Value);

        /// <summary>The lands gear is found in, in the order their bosses fall.</summary>
        private static readonly string[] Lands = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };

        /// <summary>The keys the bosses leave, by the land they hold.</summary>
        private static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>The bosses by the land they hold.</summary>
        private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        /// <summary>The gear of each land, by <see cref="Lands" />.</summary>
        private static readonly string[][] Gear =
        {
            new[] { "AxeFlint", "SpearFlint", "KnifeFlint", "Club", "Bow", "ShieldWood", "ShieldWoodTower", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide", "ArmorRagsChest", "ArmorRagsLegs" },
            new[] { "AxeBronze", "SwordBronze", "MaceBronze", "AtgeirBronze", "SpearBronze", "KnifeCopper", "BowFineWood", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "PickaxeBronze" },
            new[] { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "Battleaxe", "SledgeIron", "KnifeChitin", "BowHuntsman", "ShieldIronBuckler", "ShieldBanded", "ShieldIronTower", "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "PickaxeIron" },
            new[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "KnifeSilver", "BowDraugrFang", "ShieldSilver", "ShieldSerpentscale", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "AtgeirBlackmetal", "KnifeBlackMetal", "SpearChitin", "ShieldBlackmetal", "ShieldBlackmetalTower", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", "CapeLox" },
            new[] { "SwordMistwalker", "AxeJotunBane", "THSwordKrom", "SledgeDemolisher", "AtgeirHimminAfl", "KnifeSkollAndHati", "BowSpineSnap", "CrossbowArbalest", "ShieldCarapace", "ShieldCarapaceBuckler", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather", "StaffFireball", "StaffIceShards" },
            new[] { "SwordNiedhogg", "AxeBerzerkr", "MaceEldner", "THSwordSlayer", "SpearSplitner", "BowAshlands", "CrossbowRipper", "ShieldFlametal", "ShieldFlametalTower", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood", "CapeAsh", "StaffGreenRoots", "StaffClusterbomb" },
        };

        /// <summary>The colour of each tier: plain, Magic, Rare, Epic, Legendary.</summary>
        private static readonly Color[] Tints =
        {
            Color.white,
            new Color(0.35f, 0.62f, 1f),
            new Color(1f, 0.85f, 0.25f),
            new Color(0.72f, 0.38f, 1f),
            new Color(1f, 0.55f, 0.12f),
        };

        /// <summary>How likely a tier is to be found, Magic to Legendary, in a hundred.</summary>
        private static readonly int[] TierOdds = { 60, 25, 11, 4 };

        /// <summary>What share of a weapon's blow its kind adds in its element, by tier.</summary>
        private static readonly float[] KindShares = { 0f, 0.05f, 0.1f, 0.15f, 0.2f };

        /// <summary>One line of a piece's marks as it reads.</summary>
        internal sealed class MarkLine
        {
            internal string Code;
            internal string Text;
            internal bool Curse;
        }

        /// <summary>A mark that can be struck onto a piece at the table.</summary>
        internal sealed class Option
        {
            internal string Key;
            internal string Code;
            internal string Text;
            internal bool Replaces;
            internal int Pick = -1;
        }

        /// <summary>A mark a fresh draw may bring, with the chance it comes.</summary>
        internal sealed class Outcome
        {
            internal string Text;
            internal float Chance;
        }

        /// <summary>What a piece carries, read from and written back to its record.</summary>
        private sealed class Record
        {
            public int Tier;
            public int Kind = -1;
            public int Ward = -1;
            public int Spell = -1;
            public float Lent;
            public readonly List<KeyValuePair<string, int>> Marks = new List<KeyValuePair<string, int>>();

            public int IndexOf(string code)
            {
                for (int i = 0; i < Marks.Count; i++)
                {
                    if (Marks[i].Key == code)
                    {
                        return i;
                    }
                }
                return -1;
            }

            public int AmountOf(string code)
            {
                int at = IndexOf(code);
                return at < 0 ? 0 : Marks[at].Value;
            }

            public void Set(string code, int amount)
            {
                int at = IndexOf(code);
                if (at < 0)
                {
                    Marks.Add(new KeyValuePair<string, int>(code, amount));
                }
                else
                {
                    Marks[at] = new KeyValuePair<string, int>(code, amount);
                }
            }

            public int Filled()
            {
                int filled = 0;
                foreach (KeyValuePair<string, int> mark in Marks)
                {
                    if (!IsCurse(mark.Key))
                    {
                        filled++;
                    }
                }
                return filled;
            }
        }

        // ------------------------------------------------------------------ the record

        private static bool IsCurse(string code) => code == Heavy || code == Brittle;

        /// <summary>The record as the item keeps it, or null.</summary>
        internal static string RawOf(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(Key, out string raw) ? raw : null;
        }

        private static Record Read(ItemDrop.ItemData item)
        {
            string raw = RawOf(item);
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            int bar = raw.IndexOf('|');
            string[] head = (bar < 0 ? raw : raw.Substring(0, bar)).Split(';');
            Record record = new Record { Tier = Mathf.Clamp(Int(head[0]), 0, Top) };
            if (record.Tier <= 0)
            {
                return null;
            }
            if (head.Length >= 5)
            {
                record.Kind = Int(head[1]);
                record.Ward = Int(head[2]);
                record.Spell = Int(head[3]);
                float.TryParse(head[4], NumberStyles.Float, CultureInfo.InvariantCulture, out record.Lent);
            }
            if (bar >= 0)
            {
                foreach (string term in raw.Substring(bar + 1).Split(','))
                {
                    int split = term.IndexOf(':');
                    if (split > 0 && record.IndexOf(term.Substring(0, split)) < 0)
                    {
                        record.Marks.Add(new KeyValuePair<string, int>(term.Substring(0, split), Int(term.Substring(split + 1))));
                    }
                }
            }
            return record;
        }

        private static void Write(ItemDrop.ItemData item, Record record)
        {
            StringBuilder text = new StringBuilder();
            text.Append(record.Tier.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(record.Kind.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(record.Ward.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(record.Spell.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(record.Lent.ToString("0.###", CultureInfo.InvariantCulture)).Append('|');
            for (int i = 0; i < record.Marks.Count; i++)
            {
                if (i > 0) text.Append(',');
                text.Append(record.Marks[i].Key).Append(':').Append(record.Marks[i].Value.ToString(CultureInfo.InvariantCulture));
            }
            item.m_customData[Key] = text.ToString();
            LootMarks.Touch();
        }

        private static int Int(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        /// <summary>The tier a piece was found in, 0 for plain gear.</summary>
        internal static int TierOf(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            return record == null ? 0 : record.Tier;
        }

        /// <summary>Is this gear that can be of a tier: a weapon, tool, shield, armour or cape, one to a stack.</summary>
        internal static bool CanCarry(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_maxStackSize <= 1 && LootMarks.FitOf(item) != LootMarks.Fit.None;
        }

        private static bool Armour(ItemDrop.ItemData item) => (LootMarks.FitOf(item) & LootMarks.Fit.Defence) != 0;

        private static bool Weapon(ItemDrop.ItemData item) => (LootMarks.FitOf(item) & LootMarks.Fit.Weapon) != 0;

        // ------------------------------------------------------------------ giving a tier

        /// <summary>Makes a piece one of a tier, with its marks, kind or ward, and perhaps a curse, drawn fresh.</summary>
        internal static bool Give(ItemDrop.ItemData item, int tier)
        {
            if (!On || tier < 1 || !CanCarry(item) || OtherLoot.Rolled(item))
            {
                return false;
            }
            Record record = new Record { Tier = Mathf.Clamp(tier, 1, Top) };
            if (Kinds && UnityEngine.Random.Range(0, 100) < 15 * record.Tier)
            {
                int element = UnityEngine.Random.Range(FirstElement, LastElement + 1);
                if (Weapon(item))
                {
                    record.Kind = element;
                }
                else if (Armour(item))
                {
                    record.Ward = element;
                }
            }
            Draw(item, record, MarksDrawn(item, record.Tier), null);
            if (UnityEngine.Random.Range(0, 100) < Curse)
            {
                CurseAnew(item, record);
            }
            item.m_customData.Remove(StepsKey);
            Write(item, record);
            return true;
        }

        /// <summary>A tier given as a reward, where rewards are given.</summary>
        internal static bool Award(ItemDrop.ItemData item, int tier)
        {
            return Awards && Give(item, tier);
        }

        /// <summary>A piece of an exact tier and kind, for the showcase: its element as its kind, or as its ward on armour.</summary>
        internal static bool Showcase(ItemDrop.ItemData item, int tier, int kind)
        {
            if (!Give(item, tier))
            {
                return false;
            }
            Record record = Read(item);
            record.Kind = -1;
            record.Ward = -1;
            if (kind >= FirstElement && kind <= LastElement)
            {
                if (Weapon(item))
                {
                    record.Kind = kind;
                }
                else if (Armour(item))
                {
                    record.Ward = kind;
                }
            }
            RemoveCurses(record);
            Write(item, record);
            return true;
        }

        /// <summary>A tier drawn at random, Magic the most often and Legendary the least.</summary>
        internal static int RollTier()
        {
            int roll = UnityEngine.Random.Range(0, 100);
            for (int tier = 1; tier <= Top; tier++)
            {
                roll -= TierOdds[tier - 1];
                if (roll < 0)
                {
                    return tier;
                }
            }
            return 1;
        }

        private static void CurseAnew(ItemDrop.ItemData item, Record record)
        {
            bool wears = item.m_shared.m_maxDurability > 0f && item.m_shared.m_useDurability;
            if (Armour(item) || !wears)
            {
                record.Set(Heavy, UnityEngine.Random.Range(20, 41));
            }
            else
            {
                record.Set(Brittle, UnityEngine.Random.Range(30, 51));
            }
        }

        private static void RemoveCurses(Record record)
        {
            record.Marks.RemoveAll(mark => IsCurse(mark.Key));
        }

        /// <summary>How many marks a fresh draw at a tier gives a piece: one for each tier, as far as there are fitting ones.</summary>
        internal static int MarksDrawn(ItemDrop.ItemData item, int tier)
        {
            List<string> pool = new List<string>();
            LootMarks.AddPool(item, Mathf.Clamp(tier, 1, Top), pool);
            return Mathf.Min(Mathf.Clamp(tier, 0, Top), pool.Count);
        }

        /// <summary>How many new marks a re-strike at a tier draws with some marks kept.</summary>
        internal static int DrawsWith(ItemDrop.ItemData item, int tier, int kept)
        {
            return Mathf.Max(0, MarksDrawn(item, tier) - kept);
        }

        /// <summary>Draws new marks onto a record from what fits, weighted, leaving out the ones it has.</summary>
        private static void Draw(ItemDrop.ItemData item, Record record, int count, HashSet<string> kept)
        {
            List<string> pool = new List<string>();
            LootMarks.AddPool(item, record.Tier, pool);
            pool.RemoveAll(code => record.IndexOf(code) >= 0 || (kept != null && kept.Contains(code)));
            for (int drawn = 0; drawn < count && pool.Count > 0; drawn++)
            {
                int total = 0;
                foreach (string code in pool)
                {
                    total += Mathf.Max(1, LootMarks.Find(code).Weight);
                }
                int roll = UnityEngine.Random.Range(0, total);
                int pick = 0;
                for (; pick < pool.Count - 1; pick++)
                {
                    roll -= Mathf.Max(1, LootMarks.Find(pool[pick]).Weight);
                    if (roll < 0)
                    {
                        break;
                    }
                }
                record.Set(pool[pick], LootMarks.Roll(pool[pick]));
                pool.RemoveAt(pick);
            }
        }

        /// <summary>
        /// Strikes a piece's marks afresh at a tier, keeping the ones named; a kept mark keeps a
        /// curse as well, otherwise a curse may come or go with the rest.
        /// </summary>
        internal static bool Redraw(ItemDrop.ItemData item, int tier, HashSet<string> locks)
        {
            Record record = Read(item);
            if (record == null || !On || tier < 1)
            {
                return false;
            }
            string before = RawOf(item);
            bool keepCurse = locks != null && locks.Count > 0 && Cursed(item);
            Record fresh = new Record { Tier = Mathf.Clamp(tier, 1, Top), Kind = record.Kind, Ward = record.Ward, Spell = record.Spell, Lent = record.Lent };
            int kept = 0;
            foreach (KeyValuePair<string, int> mark in record.Marks)
            {
                if (IsCurse(mark.Key) ? keepCurse : locks != null && locks.Contains(mark.Key))
                {
                    fresh.Set(mark.Key, mark.Value);
                    kept += IsCurse(mark.Key) ? 0 : 1;
                }
            }
            Draw(item, fresh, DrawsWith(item, fresh.Tier, kept), null);
            if (!keepCurse && UnityEngine.Random.Range(0, 100) < Curse)
            {
                CurseAnew(item, fresh);
            }
            Write(item, fresh);
            return RawOf(item) != before;
        }

        /// <summary>What a fresh draw at a tier may bring, each with its chance.</summary>
        internal static List<Outcome> FreshOutcomes(ItemDrop.ItemData item, int tier, HashSet<string> locks)
        {
            List<Outcome> outcomes = new List<Outcome>();
            int kept = locks == null ? 0 : locks.Count;
            int draws = DrawsWith(item, tier, kept);
            List<string> pool = new List<string>();
            LootMarks.AddPool(item, Mathf.Clamp(tier, 1, Top), pool);
            pool.RemoveAll(code => locks != null && locks.Contains(code));
            int total = 0;
            foreach (string code in pool)
            {
                total += Mathf.Max(1, LootMarks.Find(code).Weight);
            }
            foreach (string code in pool)
            {
                LootMarks.Affix affix = LootMarks.Find(code);
                float once = total <= 0 ? 0f : Mathf.Max(1, affix.Weight) / (float)total;
                float chance = draws >= pool.Count ? 1f : 1f - Mathf.Pow(1f - once, draws);
                outcomes.Add(new Outcome { Text = LootMarks.Range(code, affix.Low, affix.High), Chance = Mathf.Clamp01(chance) });
            }
            outcomes.Sort((a, b) => b.Chance.CompareTo(a.Chance));
            return outcomes;
        }

        // ------------------------------------------------------------------ the marks

        /// <summary>How much of a quality a piece carries, 0 where it has none.</summary>
        internal static int AmountOn(ItemDrop.ItemData item, string code)
        {
            Record record = Read(item);
            return record == null ? 0 : record.AmountOf(code);
        }

        /// <summary>Every quality a piece carries with its amount, curses left out.</summary>
        internal static void EachExtra(ItemDrop.ItemData item, Action<string, int> each)
        {
            Record record = Read(item);
            if (record == null || each == null)
            {
                return;
            }
            foreach (KeyValuePair<string, int> mark in record.Marks)
            {
                if (!IsCurse(mark.Key))
                {
                    each(mark.Key, mark.Value);
                }
            }
        }

        /// <summary>The lines a piece shows: its kind, ward, marks and curses.</summary>
        internal static List<MarkLine> MarksOf(ItemDrop.ItemData item)
        {
            List<MarkLine> lines = new List<MarkLine>();
            Record record = Read(item);
            if (record == null)
            {
                return lines;
            }
            if (record.Kind >= FirstElement)
            {
                lines.Add(new MarkLine { Code = KindCode, Text = Loc.T("lrarity_kind_" + record.Kind.ToString(CultureInfo.InvariantCulture)) });
            }
            if (record.Ward >= FirstElement)
            {
                lines.Add(new MarkLine { Code = WardCode, Text = Loc.T("lrarity_ward_" + record.Ward.ToString(CultureInfo.InvariantCulture)) });
            }
            foreach (KeyValuePair<string, int> mark in record.Marks)
            {
                bool curse = IsCurse(mark.Key);
                string text = curse
                    ? Loc.T("lrarity_curse_" + mark.Key, mark.Value)
                    : LootMarks.Line(mark.Key, mark.Value) ?? mark.Key;
                lines.Add(new MarkLine { Code = mark.Key, Text = text, Curse = curse });
            }
            return lines;
        }

        /// <summary>How many more marks a piece has room for.</summary>
        internal static int FreeSlots(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            return record == null ? 0 : Mathf.Max(0, record.Tier + 1 - record.Filled());
        }

        /// <summary>Sets a quality on a piece to an amount, as a new line where it has room; curses need none.</summary>
        internal static bool AddPart(ItemDrop.ItemData item, string code, int amount)
        {
            Record record = Read(item);
            if (record == null || string.IsNullOrEmpty(code))
            {
                return false;
            }
            if (record.IndexOf(code) < 0 && !IsCurse(code) && record.Tier + 1 - record.Filled() <= 0)
            {
                return false;
            }
            record.Set(code, Mathf.Max(0, amount));
            Write(item, record);
            return true;
        }

        /// <summary>The most a quality climbs to on a piece of a tier: its top roll and a step for each tier above the first.</summary>
        internal static int Cap(string code, int tier)
        {
            LootMarks.Affix affix = LootMarks.Find(code);
            if (affix == null)
            {
                return 0;
            }
            return affix.High + Mathf.Max(0, affix.Step) * Mathf.Clamp(tier - 1, 0, Top - 1);
        }

        /// <summary>Where a mark stands, where one strengthening takes it, and how many it has had; false at its cap.</summary>
        internal static bool StrengthOf(ItemDrop.ItemData item, string code, out int amount, out int next, out int steps)
        {
            Record record = Read(item);
            LootMarks.Affix affix = LootMarks.Find(code);
            amount = record == null ? 0 : record.AmountOf(code);
            steps = StepsTaken(item, code);
            next = amount;
            if (affix == null || amount <= 0 || IsCurse(code))
            {
                return false;
            }
            next = Mathf.Min(Cap(code, record.Tier), amount + Mathf.Max(1, affix.Step));
            return next > amount;
        }

        internal static bool Strengthen(ItemDrop.ItemData item, string code)
        {
            if (!StrengthOf(item, code, out _, out int next, out int steps))
            {
                return false;
            }
            Record record = Read(item);
            record.Set(code, next);
            Write(item, record);
            SetSteps(item, code, steps + 1);
            return true;
        }

        /// <summary>How many times a mark has been strengthened.</summary>
        internal static int StepsTaken(ItemDrop.ItemData item, string code)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(StepsKey, out string steps))
            {
                return 0;
            }
            foreach (string term in steps.Split(','))
            {
                int split = term.IndexOf(':');
                if (split > 0 && term.Substring(0, split) == code)
                {
                    return Int(term.Substring(split + 1));
                }
            }
            return 0;
        }

        private static void SetSteps(ItemDrop.ItemData item, string code, int count)
        {
            List<string> terms = new List<string>();
            if (item.m_customData.TryGetValue(StepsKey, out string steps))
            {
                foreach (string term in steps.Split(','))
                {
                    if (term.Length > 0 && !term.StartsWith(code + ":", StringComparison.Ordinal))
                    {
                        terms.Add(term);
                    }
                }
            }
            if (count > 0)
            {
                terms.Add(code + ":" + count.ToString(CultureInfo.InvariantCulture));
            }
            if (terms.Count == 0)
            {
                item.m_customData.Remove(StepsKey);
            }
            else
            {
                item.m_customData[StepsKey] = string.Join(",", terms.ToArray());
            }
        }

        /// <summary>Can a line be taken off a piece at the table: any line but a curse.</summary>
        internal static bool CanRemove(ItemDrop.ItemData item, string code)
        {
            Record record = Read(item);
            if (record == null || IsCurse(code))
            {
                return false;
            }
            return code == KindCode ? record.Kind >= 0 : code == WardCode ? record.Ward >= 0 : record.IndexOf(code) >= 0;
        }

        internal static bool RemoveMark(ItemDrop.ItemData item, string code)
        {
            if (!CanRemove(item, code))
            {
                return false;
            }
            Record record = Read(item);
            if (code == KindCode)
            {
                record.Kind = -1;
            }
            else if (code == WardCode)
            {
                record.Ward = -1;
            }
            else
            {
                record.Marks.RemoveAt(record.IndexOf(code));
                SetSteps(item, code, 0);
            }
            Write(item, record);
            return true;
        }

        /// <summary>The marks that can be struck onto a piece: a fitting quality it lacks while it has room, or another kind or ward.</summary>
        internal static List<Option> Options(ItemDrop.ItemData item)
        {
            List<Option> options = new List<Option>();
            Record record = Read(item);
            if (record == null)
            {
                return options;
            }
            if (record.Tier + 1 - record.Filled() > 0)
            {
                List<string> pool = new List<string>();
                LootMarks.AddPool(item, record.Tier, pool);
                foreach (string code in pool)
                {
                    LootMarks.Affix affix = LootMarks.Find(code);
                    if (record.IndexOf(code) < 0)
                    {
                        options.Add(new Option { Key = code, Code = code, Text = LootMarks.Range(code, affix.Low, affix.High) });
                    }
                }
            }
            if (Kinds)
            {
                bool weapon = Weapon(item);
                bool armour = Armour(item);
                int had = weapon ? record.Kind : record.Ward;
                for (int element = FirstElement; element <= LastElement && (weapon || armour); element++)
                {
                    if (element == had)
                    {
                        continue;
                    }
                    string code = weapon ? KindCode : WardCode;
                    options.Add(new Option
                    {
                        Key = code + ":" + element.ToString(CultureInfo.InvariantCulture),
                        Code = code,
                        Text = Loc.T((weapon ? "lrarity_kind_" : "lrarity_ward_") + element.ToString(CultureInfo.InvariantCulture)),
                        Replaces = had >= 0,
                        Pick = element,
                    });
                }
            }
            return options;
        }

        /// <summary>Strikes one of the <see cref="Options" /> onto a piece.</summary>
        internal static bool Inscribe(ItemDrop.ItemData item, string key)
        {
            Option option = Options(item).Find(o => o.Key == key);
            if (option == null)
            {
                return false;
            }
            Record record = Read(item);
            if (option.Code == KindCode || option.Code == WardCode)
            {
                int element = option.Pick;
                if (option.Code == KindCode)
                {
                    record.Kind = element;
                }
                else
                {
                    record.Ward = element;
                }
            }
            else
            {
                record.Set(option.Code, Mathf.Max(1, LootMarks.Roll(option.Code)));
            }
            Write(item, record);
            return true;
        }

        // ------------------------------------------------------------------ curses

        internal static bool Cursed(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            return record != null && record.Marks.Exists(mark => IsCurse(mark.Key));
        }

        /// <summary>Lifts every curse off a piece; false where it had none.</summary>
        internal static bool Lift(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            if (record == null || !record.Marks.Exists(mark => IsCurse(mark.Key)))
            {
                return false;
            }
            RemoveCurses(record);
            Write(item, record);
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        private static void HeavyCurse(ItemDrop.ItemData __instance, ref float __result)
        {
            int heavy = On ? AmountOn(__instance, Heavy) : 0;
            if (heavy > 0)
            {
                __result *= 1f + heavy / 100f;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        private static void BrittleCurse(ItemDrop.ItemData __instance, ref float __result)
        {
            int brittle = On ? AmountOn(__instance, Brittle) : 0;
            if (brittle > 0)
            {
                __result *= Mathf.Max(0.05f, 1f - brittle / 100f);
            }
        }

        // ------------------------------------------------------------------ kinds and wards

        /// <summary>The element a weapon deals besides its own blow, -1 where it has none.</summary>
        internal static int KindOf(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            return record == null ? -1 : record.Kind;
        }

        /// <summary>The element a piece of armour wards against, -1 where it has none.</summary>
        internal static int WardOf(ItemDrop.ItemData item)
        {
            Record record = Read(item);
            return record == null ? -1 : record.Ward;
        }

        /// <summary>The index of a kind of damage: blunt, slash, pierce, then fire, frost, lightning, poison and spirit; -1 for the rest.</summary>
        internal static int KindIndex(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: return 0;
                case HitData.DamageType.Slash: return 1;
                case HitData.DamageType.Pierce: return 2;
                case HitData.DamageType.Fire: return 3;
                case HitData.DamageType.Frost: return 4;
                case HitData.DamageType.Lightning: return 5;
                case HitData.DamageType.Poison: return 6;
                case HitData.DamageType.Spirit: return 7;
                default: return -1;
            }
        }

        /// <summary>Adds an amount of one kind of damage, by its index.</summary>
        internal static void AddKind(ref HitData.DamageTypes damage, int kind, float amount)
        {
            switch (kind)
            {
                case 0: damage.m_blunt += amount; break;
                case 1: damage.m_slash += amount; break;
                case 2: damage.m_pierce += amount; break;
                case 3: damage.m_fire += amount; break;
                case 4: damage.m_frost += amount; break;
                case 5: damage.m_lightning += amount; break;
                case 6: damage.m_poison += amount; break;
                case 7: damage.m_spirit += amount; break;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
        private static void KindAddsItsElement(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (!Kinds)
            {
                return;
            }
            Record record = Read(__instance);
            if (record == null || record.Kind < FirstElement)
            {
                return;
            }
            AddKind(ref __result, record.Kind, __result.GetTotalDamage() * KindShares[record.Tier] * StrengthScale);
        }

        // ------------------------------------------------------------------ spells

        /// <summary>Can a piece take a spell: of its tier, a weapon for a casting one, armour or a shield for the ward.</summary>
        internal static bool CanTakeSpell(ItemDrop.ItemData item, int spell)
        {
            if (TierOf(item) < SpellTierNeeded || spell < 0 || spell >= SpellMarks.Kinds)
            {
                return false;
            }
            return spell == SpellMarks.Ward ? Armour(item) : Weapon(item);
        }

        internal static bool GiveSpell(ItemDrop.ItemData item, int spell)
        {
            if (!CanTakeSpell(item, spell))
            {
                return false;
            }
            Record record = Read(item);
            record.Spell = spell;
            // The spell's strength is what the piece's marks give together, curses left out.
            record.Lent = 0f;
            EachExtra(item, (code, amount) => record.Lent += amount);
            Write(item, record);
            return true;
        }

        /// <summary>The spell a piece carries and the bite it lends it.</summary>
        internal static bool SpellOn(ItemDrop.ItemData item, out int spell, out float lent)
        {
            Record record = Read(item);
            spell = record == null ? -1 : record.Spell;
            lent = record == null ? 0f : record.Lent;
            return spell >= 0;
        }

        /// <summary>The element of the spell a piece carries, -1 where it has none.</summary>
        internal static int SpellElementOf(ItemDrop.ItemData item)
        {
            return SpellOn(item, out int spell, out _) ? SpellMarks.ElementOf(spell) : -1;
        }

        // ------------------------------------------------------------------ how it reads

        internal static string TierName(int tier)
        {
            return Loc.T("rarity_tier_" + Mathf.Clamp(tier, 0, Top).ToString(CultureInfo.InvariantCulture));
        }

        internal static Color Tint(int tier)
        {
            return Tints[Mathf.Clamp(tier, 0, Top)];
        }

        /// <summary>Words in the colour of a tier; plain words stay as they are.</summary>
        internal static string Paint(int tier, string text)
        {
            if (tier <= 0)
            {
                return text;
            }
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Tint(tier)) + ">" + text + "</color>";
        }

        /// <summary>What a piece is called at a tier: the name its marks give it, or its own.</summary>
        internal static string Named(ItemDrop.ItemData item, int tier)
        {
            if (item?.m_shared == null)
            {
                return "";
            }
            string plain = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            return LootNames.Of(item, tier, plain) ?? plain;
        }

        /// <summary>A piece's marks as a page: its name in its tier's colour and a line for each.</summary>
        internal static void MarkSheet(ItemDrop.ItemData item, StringBuilder text)
        {
            List<MarkLine> lines = MarksOf(item);
            if (lines.Count == 0)
            {
                return;
            }
            int tier = TierOf(item);
            if (text.Length > 0)
            {
                text.Append("\n\n");
            }
            text.Append(Paint(tier, Named(item, tier))).Append(" (").Append(TierName(tier)).Append(')');
            foreach (MarkLine line in lines)
            {
                text.Append('\n').Append(line.Curse ? "<color=#e05050>" + line.Text + "</color>" : line.Text);
                MarkNotes.Mark(text, line.Code);
            }
            SpellOn(item, out int spell, out _);
            MarkNotes.Spell(text, spell);
        }

        /// <summary>A copy of a piece to try a change on, its record its own.</summary>
        internal static ItemDrop.ItemData Copy(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            ItemDrop.ItemData copy = item.Clone();
            copy.m_customData = new Dictionary<string, string>(item.m_customData);
            return copy;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TierAndMarksInTheTooltip(ItemDrop.ItemData item, ref string __result)
        {
            int tier = On ? TierOf(item) : 0;
            if (tier <= 0)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            text.Append(Paint(tier, TierName(tier))).Append('\n');
            text.Append(__result);
            foreach (MarkLine line in MarksOf(item))
            {
                text.Append('\n').Append(Paint(tier, line.Curse ? "<color=#e05050>" + line.Text + "</color>" : line.Text));
                MarkNotes.Mark(text, line.Code);
            }
            SpellOn(item, out int spell, out _);
            MarkNotes.Spell(text, spell);
            __result = text.ToString();
        }

        /// <summary>Marks the held weapon as a test piece: "testmark [tier] [element]".</summary>
        internal static string TestMark(string[] args)
        {
            if (!On)
            {
                return Loc.T("rarity_testmark_off");
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player == null ? null : player.GetCurrentWeapon();
            if (item == null || !CanCarry(item))
            {
                return Loc.T("rarity_testmark_off");
            }
            int tier = Top;
            int element = -1;
            int numbers = 0;
            foreach (string arg in args ?? new string[0])
            {
                if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    if (numbers++ == 0)
                    {
                        tier = Mathf.Clamp(value, 1, Top);
                    }
                    else
                    {
                        element = value;
                    }
                }
            }
            if (!Showcase(item, tier, element))
            {
                return Loc.T("rarity_testmark_off");
            }
            return Paint(tier, Named(item, tier)) + " (" + TierName(tier) + ")";
        }

        // ------------------------------------------------------------------ gear of the lands

        /// <summary>The gear found in a land, by its name; null for a land with none.</summary>
        internal static string[] GearFor(string land)
        {
            int at = Array.IndexOf(Lands, land);
            return at < 0 ? null : Gear[at];
        }

        /// <summary>The land a creature belongs to: a boss its own, anything else the land it fell in.</summary>
        internal static int CreatureLand(string prefab, Vector3 at)
        {
            int boss = Array.IndexOf(Bosses, prefab);
            if (boss >= 0)
            {
                return boss;
            }
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows;
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        /// <summary>The land whose gear a creature of a land leaves: its own, or the last below it whose boss has fallen.</summary>
        internal static string CreatureGearLand(int land, Func<int, bool> beaten)
        {
            int at = Mathf.Clamp(land, 0, Lands.Length - 1);
            while (at > 0 && !beaten(at))
            {
                at--;
            }
            return Lands[at];
        }

        /// <summary>The chance in a hundred a creature leaves gear: the base a twenty-fifth part, doubled for each star; a boss always.</summary>
        internal static float CreatureGearChance(int chance, int stars, bool boss)
        {
            if (chance <= 0)
            {
                return 0f;
            }
            if (boss)
            {
                return 100f;
            }
            return Mathf.Min(100f, chance / 25f * (1 << Mathf.Clamp(stars, 0, 10)));
        }

        private static readonly List<KeyValuePair<string, int>> Pending = new List<KeyValuePair<string, int>>();
        private static bool _dropping;

        /// <summary>
        /// A creature that leaves no gear of its own may leave a marked piece of the land it belongs
        /// to, or of the last land below it whose boss has fallen; after the bosses' own spoils, so a
        /// boss that pays out gear adds none here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void CreaturesLeaveGear(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (!On || CreatureGear == null || !CreatureGear.Value || __instance == null || __result == null || ObjectDB.instance == null)
            {
                return;
            }
            foreach (KeyValuePair<GameObject, int> drop in __result)
            {
                ItemDrop carried = drop.Key != null ? drop.Key.GetComponent<ItemDrop>() : null;
                if (carried != null && CanCarry(carried.m_itemData))
                {
                    return;
                }
            }
            Character body = __instance.GetComponent<Character>();
            if (body == null || body.IsPlayer() || body.IsTamed())
            {
                return;
            }
            float chance = CreatureGearChance(Chance != null ? Chance.Value : 0, Mathf.Max(0, body.GetLevel() - 1), body.IsBoss());
            if (UnityEngine.Random.Range(0f, 100f) >= chance)
            {
                return;
            }
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            string land = CreatureGearLand(CreatureLand(prefab, __instance.transform.position),
                at => at <= 0 || BossGates.Beaten(BossKeys[Mathf.Min(at, BossKeys.Length) - 1]));
            List<string> fitting = new List<string>();
            foreach (string name in GearFor(land) ?? new string[0])
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null && CanCarry(drop.m_itemData))
                {
                    fitting.Add(name);
                }
            }
            if (fitting.Count == 0)
            {
                return;
            }
            string picked = fitting[UnityEngine.Random.Range(0, fitting.Count)];
            __result.Add(new KeyValuePair<GameObject, int>(ObjectDB.instance.GetItemPrefab(picked), 1));
            Pending.Add(new KeyValuePair<string, int>(picked, RollTier()));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void GearFalls()
        {
            _dropping = Pending.Count > 0;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void GearFell()
        {
            _dropping = false;
            Pending.Clear();
        }

        // The piece the creature left takes its tier when it comes alive, found by its prefab name.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void MarkCreatureGear(ItemDrop __instance)
        {
            if (!_dropping || __instance == null || __instance.m_itemData == null)
            {
                return;
            }
            string name = Utils.GetPrefabName(__instance.gameObject);
            int at = Pending.FindIndex(pending => pending.Key == name);
            if (at < 0)
            {
                return;
            }
            int tier = Pending[at].Value;
            Pending.RemoveAt(at);
            Give(__instance.m_itemData, tier);
        }
    }
}
