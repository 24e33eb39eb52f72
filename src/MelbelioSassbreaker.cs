/*
 * Holds tuning values for six weapon powers, one sealed class each, and builds each power's
 * tooltip line from those values. Every Describe passes a localization key and invariant-culture
 * number strings to Loc.T, so the digits do not change with the player's locale. Three of them
 * also pass a hotkey label from OdinsGungnirGifts.KeyText. Damage figures are
 * OdinsTwinBlades.Might(item) times the power's Share, rounded to an integer, so they follow
 * whichever item is passed in. Fields such as Push, Tint and Sound are not read by any Describe.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Settings for the horn power and its tooltip line.</summary>
    internal sealed class Hornswoggle
    {
        internal float Range = 16f;
        internal float Lasts = 6f;
        /// <summary>
        /// A fraction, not a percent: Describe multiplies it by 100 for display.
        /// </summary>
        internal float Slow = 0.35f;
        internal float Cooldown = 45f;
        internal Color Tint = new Color(1.0f, 0.42f, 0.78f, 1.0f);

        internal string Describe()
        {
            // Argument order is hotkey label, range, slow percent, duration, cooldown. With the
            // defaults, Slow 0.35 shows as 35 and Range 16 as 16.
            return Loc.T("legend_power_melbelio_sassbreaker_horn",
                OdinsGungnirGifts.KeyText(MelbelioSassbreaker.HornKey),
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Slow * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Settings for the herd power and its tooltip line.</summary>
    internal sealed class UnicornHerd
    {
        internal int Herd = 5;
        internal float Width = 12f;
        internal float Length = 24f;
        /// <summary>
        /// Fraction of the item's Might used for the damage shown in the tooltip.
        /// </summary>
        internal float Share = 0.6f;
        internal float Push = 120f;
        internal float Cooldown = 90f;
        internal Color Tint = new Color(1.0f, 0.42f, 0.78f, 1.0f);

        internal string Describe(ItemDrop.ItemData item)
        {
            // Length and Push are not shown. The damage figure is Might times Share, so an item
            // with Might 100 shows 60.
            return Loc.T("legend_power_melbelio_sassbreaker_herd",
                OdinsGungnirGifts.KeyText(MelbelioSassbreaker.HerdKey),
                (Herd).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Width).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Settings for the firework finish power and its tooltip line.</summary>
    internal sealed class ShinyFinish
    {
        internal float Radius = 12f;
        internal int Waves = 3;
        internal float Delay = 0.8f;
        internal float Share = 0.7f;
        internal float Cooldown = 60f;
        internal Color Tint = new Color(1.0f, 0.42f, 0.78f, 1.0f);

        internal string Describe(ItemDrop.ItemData item)
        {
            // Delay and Cooldown are left out of this line. With Might 50 and Share 0.7 the damage
            // shows as 35.
            return Loc.T("legend_power_melbelio_sassbreaker_finish",
                OdinsGungnirGifts.KeyText(MelbelioSassbreaker.FinishKey),
                (Waves).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Settings for the chained-hit burst power and its tooltip line.</summary>
    internal sealed class NoEncore
    {
        internal int Chain = 3;
        internal float Window = 2f;
        internal int Bursts = 3;
        internal float Gap = 3.5f;
        internal float Radius = 3f;
        internal float Share = 0.45f;
        internal int Shards = 6;
        internal float ShardShare = 0.15f;
        internal float ShardSpeed = 22f;
        internal string Shard = "projectile_splitner_lightning";
        internal float Push = 80f;
        internal float Cooldown = 5f;
        internal string Sound = "sfx_firework_explode";

        internal string Describe(ItemDrop.ItemData item)
        {
            // This power takes no hotkey argument. Window uses the "0.#" format, so 2 prints as
            // "2" and 2.5 as "2.5". Only the main Share appears; ShardShare is not shown.
            return Loc.T("legend_power_melbelio_sassbreaker_encore",
                (Chain).ToString(CultureInfo.InvariantCulture),
                Window.ToString("0.#", CultureInfo.InvariantCulture),
                (Bursts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                (Shards).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Settings for the lightning storm power and its tooltip line.</summary>
    internal sealed class GlitterStorm
    {
        internal float Reach = 7f;
        internal float Time = 0.3f;
        internal float Lane = 1.4f;
        internal float Share = 0.6f;
        internal float Push = 60f;
        internal int Shards = 8;
        internal float ShardShare = 0.15f;
        internal float ShardSpeed = 20f;
        internal string Shard = "projectile_splitner_lightning";
        internal float Cooldown = 6f;
        internal string Look = "vfx_HitSparks";
        internal string Sound = "sfx_weapons_lightning_impact";

        internal string Describe(ItemDrop.ItemData item)
        {
            // Only reach, damage, shard count and cooldown are passed. Time and Lane stay out of
            // the tooltip.
            return Loc.T("legend_power_melbelio_sassbreaker_storm",
                Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                (Shards).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Settings for the spear volley power and its tooltip line.</summary>
    internal sealed class FourthWallPoke
    {
        internal int Spears = 4;
        internal float Angle = 12f;
        internal float Cooldown = 5f;
        internal string Look = "vfx_Firework_Rocket_Cyan";
        internal string Sound = "sfx_haldor_laugh";
        internal Color Tint = new Color(1.0f, 0.42f, 0.78f, 1.0f);

        internal string Describe()
        {
            // Only the spear count and cooldown reach the tooltip; Angle and the effect names do
            // not.
            return Loc.T("legend_power_melbelio_sassbreaker_poke",
                (Spears).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
