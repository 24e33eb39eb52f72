/*
 * Builds the table of fight marks. Each constant is a short code, and Add appends one
 * LootMarks.Affix per code to the caller's list through Make. Make copies its positional arguments
 * onto the Affix fields in the order they are given, and derives Key by putting "lfight_" before
 * the code. Add neither clears the list nor checks for duplicates, so calling it twice appends
 * every entry twice.
 */
using System.Collections.Generic;

namespace CysaRa.Content
{
    // The fight marks: their codes, and the rolls each one may take and the
    // gear it fits.
    internal static class LootMarksFight
    {
        /// <summary>
        /// Each of these codes is used by exactly one entry in Add, and Key is built from it, so
        /// the keys in this table are all different.
        /// </summary>
        internal const string LifeSteal = "ls";
        internal const string CritChance = "crc";
        internal const string CritDamage = "crd";
        internal const string Executioner = "exe";
        internal const string Berserker = "brs";
        internal const string Thorns = "thn";
        internal const string Avoid = "avd";
        internal const string BlockPower = "blk";
        internal const string AttackSpeed = "atk";
        internal const string DrawSpeed = "drw";
        internal const string BossDamage = "bos";
        internal const string StaffDamage = "sdm";
        internal const string Opening = "opn";
        internal const string Backstab = "bks";
        internal const string Stagger = "stg";
        internal const string Knockback = "knb";
        internal const string BaneUndead = "bnu";
        internal const string BaneTroll = "bnt";
        internal const string BaneDvergr = "bnd";
        internal const string BaneFlier = "bnf";
        internal const string BaneWolf = "bnw";
        internal const string BaneSeeker = "bns";
        internal const string BaneCharred = "bnc";
        internal const string Bleed = "bls";
        internal const string Chill = "frz";
        internal const string Chain = "chn";
        internal const string Ablaze = "brn";
        internal const string Sunder = "sun";
        internal const string HealthOnKill = "hok";
        internal const string StaminaOnKill = "sok";
        internal const string EitrOnHit = "eoh";
        internal const string ArrowSaved = "ams";
        internal const string ArrowSpeed = "avl";
        internal const string TwinArrow = "twn";
        internal const string Parry = "pry";
        internal const string StaggerGuard = "srs";
        internal const string Braced = "gbl";
        internal const string LastStand = "lst";
        internal const string HealOnBlock = "hob";

        /// <summary>
        /// Strikes is used by Backstab and Bleed. Slayer, which also adds Staff and Cape, is used
        /// by the two on-kill entries.
        /// </summary>
        private const LootMarks.Fit Strikes = LootMarks.Fit.Melee | LootMarks.Fit.Bow;
        private const LootMarks.Fit Slayer = LootMarks.Fit.Melee | LootMarks.Fit.Bow | LootMarks.Fit.Staff | LootMarks.Fit.Cape;

        /// <summary>
        /// Arguments run code, Low, High, Step, Weight, Most, From, Fits, Unit. For example,
        /// LifeSteal gives Code "ls", Key "lfight_ls", Low 1, High 3, Step 1, Weight 1, Most 8,
        /// From 1, Fits Weapon and Unit 0.01.
        /// </summary>
        internal static void Add(List<LootMarks.Affix> into)
        {
            into.Add(Make(LifeSteal, 1, 3, 1, 1, 8, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(CritChance, 2, 5, 1, 2, 20, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(CritDamage, 10, 25, 3, 2, 75, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Executioner, 10, 20, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Berserker, 6, 15, 2, 1, 35, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Thorns, 5, 12, 2, 2, 30, 1, LootMarks.Fit.Defence, 0.01f));
            // Avoid, Chain and TwinArrow take From 2 and LastStand takes From 4, while every other
            // entry uses 1.
            into.Add(Make(Avoid, 2, 4, 1, 1, 15, 2, LootMarks.Fit.Defence, 0.01f));
            into.Add(Make(BlockPower, 8, 20, 3, 2, 50, 1, LootMarks.Fit.Shield, 0.01f));
            into.Add(Make(AttackSpeed, 3, 8, 1, 2, 20, 1, LootMarks.Fit.Melee, 0.01f));
            into.Add(Make(DrawSpeed, 4, 10, 2, 2, 30, 1, LootMarks.Fit.Bow, 0.01f));
            into.Add(Make(BossDamage, 6, 15, 2, 1, 40, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(StaffDamage, 6, 15, 2, 2, 40, 1, LootMarks.Fit.Staff, 0.01f));
            into.Add(Make(Opening, 15, 30, 4, 1, 80, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Backstab, 15, 35, 5, 1, 100, 1, Strikes, 0.01f));
            into.Add(Make(Stagger, 8, 20, 3, 1, 50, 1, LootMarks.Fit.Melee, 0.01f));
            into.Add(Make(Knockback, 10, 25, 4, 1, 60, 1, LootMarks.Fit.Melee, 0.01f));
            // The seven bane entries carry identical numbers and fits, and differ only in code.
            into.Add(Make(BaneUndead, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneTroll, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneDvergr, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneFlier, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneWolf, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneSeeker, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(BaneCharred, 8, 18, 3, 1, 50, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Bleed, 5, 12, 2, 1, 30, 1, Strikes, 0.01f));
            into.Add(Make(Chill, 5, 12, 2, 1, 30, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Chain, 4, 10, 2, 1, 25, 2, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Ablaze, 5, 12, 2, 1, 30, 1, LootMarks.Fit.Weapon, 0.01f));
            into.Add(Make(Sunder, 6, 14, 2, 1, 35, 1, LootMarks.Fit.Melee, 0.01f));
            // HealthOnKill, StaminaOnKill, EitrOnHit and HealOnBlock use Unit 1, while every other
            // entry uses 0.01.
            into.Add(Make(HealthOnKill, 3, 8, 2, 1, 25, 1, Slayer, 1f));
            into.Add(Make(StaminaOnKill, 5, 12, 2, 1, 35, 1, Slayer, 1f));
            into.Add(Make(EitrOnHit, 1, 3, 1, 2, 8, 1, LootMarks.Fit.Staff, 1f));
            into.Add(Make(ArrowSaved, 8, 20, 3, 2, 50, 1, LootMarks.Fit.Bow, 0.01f));
            into.Add(Make(ArrowSpeed, 5, 12, 2, 1, 35, 1, LootMarks.Fit.Bow, 0.01f));
            into.Add(Make(TwinArrow, 4, 10, 2, 1, 25, 2, LootMarks.Fit.Bow, 0.01f));
            into.Add(Make(Parry, 10, 25, 4, 1, 60, 1, LootMarks.Fit.Shield, 0.01f));
            into.Add(Make(StaggerGuard, 5, 12, 2, 1, 40, 1, LootMarks.Fit.Defence, 0.01f));
            into.Add(Make(Braced, 4, 10, 2, 1, 30, 1, LootMarks.Fit.Guard, 0.01f));
            into.Add(Make(LastStand, 10, 20, 3, 1, 40, 4, LootMarks.Fit.Defence, 0.01f));
            into.Add(Make(HealOnBlock, 2, 6, 1, 1, 20, 1, LootMarks.Fit.Shield, 1f));
        }

        /// <summary>
        /// Values are stored unchanged, with no range checks, and a new Affix is built on each
        /// call.
        /// </summary>
        private static LootMarks.Affix Make(string code, int low, int high, int step, int weight,
            int most, int from, LootMarks.Fit fits, float unit)
        {
            return new LootMarks.Affix
            {
                Code = code,
                Key = "lfight_" + code,
                Low = low,
                High = high,
                Step = step,
                Weight = weight,
                Most = most,
                From = from,
                Fits = fits,
                Unit = unit,
            };
        }
    }
}
