using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    ///     The qualities that concern the body: health, stamina and eitr and their regeneration,
    ///     carrying, running, falling, swimming, sneaking and the like.
    /// </summary>
    internal static class LootMarksBody
    {
        internal const string Health = "hp";
        internal const string Stamina = "sta";
        internal const string Eitr = "eit";
        internal const string HealthRegen = "hrg";
        internal const string StaminaRegen = "srg";
        internal const string EitrRegen = "erg";
        internal const string Carry = "cw";
        internal const string Running = "run";
        internal const string Falling = "fal";
        internal const string Learning = "skl";
        internal const string Rested = "rst";

        /// <summary>Eitr a spell does not cost, for whatever is cast.</summary>
        internal const string SpellCost = "ecs";
        internal const string SwimSpeed = "swm";
        internal const string SwimStamina = "sws";
        internal const string SneakStamina = "snk";
        internal const string Quiet = "qui";
        internal const string Stealth = "stl";
        internal const string Dodge = "dge";
        internal const string Block = "bst";
        internal const string Steady = "stb";

        /// <summary>What was eaten stays with the player a little while longer.</summary>
        internal const string Food = "fod";
        internal const string Comfort = "cmf";
        internal const string Pickup = "pck";
        internal const string Glow = "glw";
        internal const string Feather = "fea";
        internal const string Warm = "cld";
        internal const string Dry = "wet";
        internal const string Building = "bld";
        internal const string Memory = "dth";
        internal const string Jump = "jmp";
        internal const string HeldWarm = "wrm";

        /// <summary>The parts a piece can be worn as.</summary>
        private const LootMarks.Fit Clothes = LootMarks.Fit.Body;

        // A staff is a kind of weapon, so the kinds in hand cover it.
        private const LootMarks.Fit InHand = LootMarks.Fit.Melee | LootMarks.Fit.Bow | LootMarks.Fit.Staff | LootMarks.Fit.Shield | LootMarks.Fit.Tool;

        /// <summary>Whether marks that count while held, not only while worn, are on.</summary>
        internal static Synced<bool> Held;
        internal static bool HeldOn => Held != null && Held.Value;

        /// <summary>Whether a piece is among the worn parts, so it reads the same however it is worn.</summary>
        internal static bool Worn(ItemDrop.ItemData item)
        {
            // Shields and weapons are not Body, so only helmets, chests, legs, shoulders and
            // utility pieces count as worn.
            return (LootMarks.FitOf(item) & LootMarks.Fit.Body) != 0;
        }

        /// <summary>Whether a mark that exactly one piece counts for counts for this one.</summary>
        internal static bool Counts(string code, ItemDrop.ItemData item)
        {
            // Held warmth counts only while held marks are on; comfort on anything but worn gear likewise.
            if (code == HeldWarm)
            {
                // Held warmth follows the setting as it is now, so a mark rolled while held marks
                // were on stops counting once they are turned off.
                return HeldOn;
            }

            // Every code other than these two always counts.
            return code != Comfort || HeldOn || Worn(item);
        }

        internal static void Add(List<LootMarks.Affix> into)
        {
            // Arguments run code, low, high, step, most, weight, from, fits, unit. A unit of 1
            // sums whole points; 0.01 turns an amount into a fraction, so 10 becomes 0.1.
            into.Add(Mark(Health, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Defence, 1f));
            into.Add(Mark(Stamina, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Body, 1f));

            // A staff is the weapon that wants eitr.
            into.Add(Mark(Eitr, 4, 12, 2, 30, 1, 1, LootMarks.Fit.Staff | LootMarks.Fit.Worn | LootMarks.Fit.Cape, 1f));
            into.Add(Mark(HealthRegen, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Defence, 0.01f));
            into.Add(Mark(StaminaRegen, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(EitrRegen, 5, 15, 2, 40, 1, 1, LootMarks.Fit.Staff | LootMarks.Fit.Worn | LootMarks.Fit.Cape, 0.01f));

            into.Add(Mark(Carry, 10, 30, 5, 100, 2, 1, LootMarks.Fit.Body, 1f));
            into.Add(Mark(Running, 4, 10, 1, 25, 2, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Falling, 10, 25, 3, 60, 1, 1, LootMarks.Fit.Body, 0.01f));

            // From 2 keeps this row off tier 1 gear; Stealth, Jump, Comfort and Memory (from 3)
            // are held back the same way.
            into.Add(Mark(Learning, 3, 8, 1, 20, 1, 2, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Rested, 10, 25, 3, 60, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(SpellCost, 4, 10, 1, 25, 2, 1, LootMarks.Fit.Staff, 0.01f));
            into.Add(Mark(SwimSpeed, 5, 15, 2, 40, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(SwimStamina, 10, 25, 3, 60, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(SneakStamina, 10, 25, 3, 60, 1, 1, LootMarks.Fit.Bow | LootMarks.Fit.Worn | LootMarks.Fit.Cape, 0.01f));

            // A pair for sneaking: quiet is less noise made, stealth is being heard and seen less.
            into.Add(Mark(Quiet, 10, 25, 3, 50, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Stealth, 5, 15, 2, 35, 1, 2, LootMarks.Fit.Bow | LootMarks.Fit.Worn | LootMarks.Fit.Cape, 0.01f));
            into.Add(Mark(Dodge, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Block, 5, 15, 2, 40, 2, 1, LootMarks.Fit.Melee | LootMarks.Fit.Shield, 0.01f));
            into.Add(Mark(Steady, 5, 15, 2, 40, 1, 1, LootMarks.Fit.Guard, 0.01f));
            into.Add(Mark(Food, 5, 15, 2, 40, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Pickup, 20, 50, 5, 100, 1, 1, LootMarks.Fit.Cape, 0.01f));
            into.Add(Mark(Building, 10, 25, 3, 60, 1, 1, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Jump, 5, 12, 1, 25, 1, 2, LootMarks.Fit.Body, 0.01f));
            into.Add(Mark(Memory, 10, 25, 3, 50, 1, 3, LootMarks.Fit.Body, 0.01f));

            // Comfort is not scaled, and on anything but worn gear it only rolls while held marks are on.
            LootMarks.Affix comfort = Mark(Comfort, 1, 2, 1, 2, 1, 2, LootMarks.Fit.Any, 1f);
            comfort.Scaled = false;
            // The roll-time check repeats Counts, so comfort that rolled while held marks were on
            // stops counting when they go off.
            comfort.Also = item => HeldOn || Worn(item);
            into.Add(comfort);

            LootMarks.Affix heldWarm = Once(HeldWarm, 2, LootMarks.Fit.Melee | LootMarks.Fit.Bow | LootMarks.Fit.Staff | LootMarks.Fit.Shield | LootMarks.Fit.Tool);
            // This row rolls only while held marks are on; its kinds already leave out worn
            // pieces.
            heldWarm.Also = item => HeldOn;
            into.Add(heldWarm);
            into.Add(Once(Dry, 2, LootMarks.Fit.Body));
            into.Add(Once(Warm, 3, LootMarks.Fit.Cape));
            into.Add(Once(Feather, 4, LootMarks.Fit.Cape));
            into.Add(Once(Glow, 4, LootMarks.Fit.Cape));
        }

        private static LootMarks.Affix Mark(string code, int low, int high, int step, int most, int weight, int from,
            LootMarks.Fit fits, float unit)
        {
            return new LootMarks.Affix
            {
                Code = code,
                Key = "lbody_" + code,
                Low = low,
                High = high,
                Step = step,
                Most = most,
                Weight = weight,
                From = from,
                Fits = fits,
                Unit = unit
            };
        }

        /// <summary>A flag its consumer reads off being present, which rolls at the one value rather than climbing any further.</summary>
        private static LootMarks.Affix Once(string code, int from, LootMarks.Fit fits)
        {
            // With Low, High and Most all 1, unscaled and unit 1, any one of these marks is worth
            // exactly 1 in the sums. Several pieces carrying it add up past 1.
            return new LootMarks.Affix
            {
                Code = code,
                Key = "lbody_" + code,
                Low = 1,
                High = 1,
                Step = 0,
                Most = 1,
                Weight = 1,
                From = from,
                Fits = fits,
                Unit = 1f,
                Scaled = false
            };
        }
    }
}
