/*
 * Holds the tuning of a power whose radius, light, push and cooldown each move from a base value
 * to a grown value as the item grows, plus worn-set settings for AlfodrSetPower subclasses. Every
 * *Of method is a Mathf.Lerp between such a pair. Each Describe reads the item's growth once and
 * feeds the lerped numbers to a localized text.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BaldrsLight
    {
        /// <summary>
        /// Count passed only as the third number of the custom text in Describe; the default text
        /// leaves it out.
        /// </summary>
        internal int Blocks;

        // The set whose pieces have to be worn, and how many of them
        internal string Set = "";
        internal int Pieces = 1;

        internal string Ring = "";

        // Localization key prefix of this power's own text; empty for the default text
        internal string Words = "";

        internal bool Ward;

        /// <summary>
        /// Mathf.Lerp clamps growth to 0..1, so the cooldown runs from 8 down to 4 seconds; at
        /// growth 0.5 it is 6.
        /// </summary>
        internal float CooldownOf(float growth)
            => Mathf.Lerp(Cooldown, GrownCooldown, growth);

        internal float RadiusOf(float growth)
            => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float LightOf(float growth)
            => Mathf.Lerp(Light, GrownLight, growth);

        /// <summary>
        /// At growth 0.25 the push is 40 + 0.25 × 80 = 60.
        /// </summary>
        internal float PushOf(float growth)
            => Mathf.Lerp(Push, GrownPush, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            // A non-empty Words picks the text under Words + "_power" with six numbers in this
            // order: worn pieces, needed pieces, blocks, radius, light, cooldown. Otherwise the
            // shared default text gets only radius, light and cooldown.
            if (Words.Length > 0)
                return Loc.T(Words + "_power",
                    OdinsAlfodr.WornOf(this).ToString(CultureInfo.InvariantCulture),
                    Pieces.ToString(CultureInfo.InvariantCulture),
                    Blocks.ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(LightOf(growth)).ToString(CultureInfo.InvariantCulture),
                    CooldownOf(growth).ToString("0.#", CultureInfo.InvariantCulture));
            // Radius and light are rounded to whole numbers while the cooldown keeps at most one
            // decimal, so 6 prints as "6" and 5.5 as "5.5". The invariant culture keeps a dot as
            // the separator in every locale.
            return Loc.T("legend_power_odins_alfodr_light",
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LightOf(growth)).ToString(CultureInfo.InvariantCulture),
                CooldownOf(growth).ToString("0.#", CultureInfo.InvariantCulture));
        }

        internal float Cooldown = 8f;
        internal float GrownCooldown = 4f;

        internal float Radius = 4f;
        internal float GrownRadius = 8f;

        internal float Light = 30f;
        internal float GrownLight = 120f;

        internal float Push = 40f;
        internal float GrownPush = 120f;

        internal string Look = "fx_Lightning";
        internal string Sound = "sfx_lightning_hit";
        internal Color Tint = new Color(1.0f, 0.84f, 0.42f, 1f);
        internal float Glow = 2.6f;
        internal float Pvp = 0.5f;
    }

    /// <summary>
    /// Shared settings of a power that needs pieces of the alfodr set worn together.
    /// </summary>
    internal abstract class AlfodrSetPower
    {
        internal string Set = "alfodr";
        internal int Pieces = 2;
        internal float Pvp = 0.5f;
    }

    internal sealed class Runatal : AlfodrSetPower
    {
        internal float Share = 0.05f;
        internal float GrownShare = 0.15f;

        internal float ShareOf(float growth)
            => Mathf.Lerp(Share, GrownShare, growth);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_odins_alfodr_runes",
                OdinsAlfodr.WornOf("runatal", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class Hlidskjalf : AlfodrSetPower
    {
        internal Hlidskjalf()
        {
            // The base field initializer has already set 2 when this body runs, so this power
            // needs 4 pieces.
            Pieces = 4;
        }

        internal int Kills = 15;
        internal int GrownKills = 8;

        /// <summary>
        /// Lerps 15 kills down to 8 and rounds with Mathf.RoundToInt, which sends halves to the
        /// even number, and never goes below 1; at growth 0.5 the 11.5 becomes 12.
        /// </summary>
        internal int KillsOf(float growth)
            => Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));

        internal float Radius = 8f;
        internal float GrownRadius = 14f;

        internal float Light = 40f;
        internal float GrownLight = 160f;

        internal float RadiusOf(float growth)
            => Mathf.Lerp(Radius, GrownRadius, growth);

        internal float LightOf(float growth)
            => Mathf.Lerp(Light, GrownLight, growth);

        internal float HealOf(float growth)
            => Mathf.Lerp(Heal, GrownHeal, growth);

        internal float Heal = 0.1f;
        internal float GrownHeal = 0.25f;

        internal float Push = 80f;

        internal string Look = "fx_JotunWitch_LightningBolt_Explosion";

        internal string Mend = "vfx_HealthUpgrade";
        internal string Sound = "sfx_dverger_heal_finish";
        internal Color Tint = new Color(1.0f, 0.82f, 0.38f, 1f);

        internal string Describe(ItemDrop.ItemData item)
        {
            float growth = AllarixUlfhednar.Growth(item);
            return Loc.T("legend_power_odins_alfodr_seat",
                OdinsAlfodr.WornOf("hlidskjalf", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                KillsOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
