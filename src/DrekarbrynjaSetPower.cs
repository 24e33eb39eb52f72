/*
 * Holds tunable settings for four powers of one armor set, each inheriting the set name, a
 * required piece count and a PvP factor from a shared base class. Each power blends its numbers
 * between a base value and a grown value by a growth fraction read from the item, using
 * Mathf.Lerp, which clamps that fraction to between 0 and 1. Describe fetches that growth and the
 * worn count from JacksDrekarbrynja, formats the blended numbers with invariant culture and passes
 * them to Loc.T with a localization key.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class DrekarbrynjaSetPower
    {
        /// <summary>
        /// Passed to WornOf together with each power's own key when building descriptions.
        /// </summary>
        internal string Set = "drekarbrynja";
        /// <summary>
        /// Default of two pieces; the HoardWrath, Wyrmfall and NidhoggsKin constructors raise it to
        /// four.
        /// </summary>
        internal int Pieces = 2;
        internal float Pvp = 0.5f;
    }

    internal sealed class Dragonfire : DrekarbrynjaSetPower
    {
        internal float Fire = 10f;
        internal float GrownFire = 40f;
        internal float Rest = 0.5f;
        internal string Look = "vfx_FireballHit";
        internal string Sound = "sfx_imp_fireball_launch";

        /// <summary>
        /// For example, growth 0.5 gives 10 + 0.5 × 30 = 25 fire.
        /// </summary>
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            // The argument order (worn, pieces, rounded fire) must match the placeholders in the
            // localized text.
            return Loc.T("legend_power_jacks_drekarbrynja_dragonfire", new object[] {
                JacksDrekarbrynja.WornOf("dragonfire", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class HoardWrath : DrekarbrynjaSetPower
    {
        internal int Every = 5;
        internal float Gap = 3f;
        internal float Range = 7f;
        internal float Angle = 35f;
        internal float Fire = 20f;
        internal float GrownFire = 80f;
        internal int Kills = 12;
        internal int GrownKills = 6;
        internal string Look = "vfx_FireballHit";
        internal string Start = "sfx_fader_firebreath_in";
        internal Color Tint = new Color(1f, 0.32f, 0.08f, 1f);

        /// <summary>
        /// Runs after the base field initializers, so this overrides the base value of two.
        /// </summary>
        internal HoardWrath() { Pieces = 4; }

        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }
        internal int KillsOf(float growth)
        {
            // Kills fall as growth rises: growth 0.5 gives Lerp(12, 6, 0.5) = 9. Max keeps the
            // result at least 1.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            return Loc.T("legend_power_jacks_drekarbrynja_hoard", new object[] {
                JacksDrekarbrynja.WornOf("hoard_wrath", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture),
                KillsOf(g).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class Wyrmfall : DrekarbrynjaSetPower
    {
        /// <summary>
        /// Both default to zero, so with defaults KillsOf gives Lerp(0, 1, g), which rounds to 0 or
        /// 1, and the outer Max turns that into 1.
        /// </summary>
        internal int Kills;
        internal int GrownKills;
        internal float Hold = 0.4f;
        internal float Leap = 6.5f;
        internal float Lunge = 7f;
        internal float Radius = 6f;
        internal float GrownRadius = 10f;
        internal float Fire = 60f;
        internal float GrownFire = 240f;
        internal float Push = 120f;
        internal string Look = "fx_fireball_staff_explosion";
        internal string Ring = "fx_fireskeleton_nova";
        internal string Sound = "sfx_dragon_alerted";
        internal Color Tint = new Color(1f, 0.32f, 0.08f, 1f);
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal string Words = "";

        internal Wyrmfall() { Pieces = 4; }

        internal int KillsOf(float growth)
        {
            // The inner Max keeps the grown end at least 1 even when GrownKills is zero or
            // negative.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, Mathf.Max(1, GrownKills), growth)));
        }
        internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
        internal float FireOf(float growth) { return Mathf.Lerp(Fire, GrownFire, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            string worn = JacksDrekarbrynja.WornOf("wyrmfall", Set).ToString(CultureInfo.InvariantCulture);
            string pieces = Pieces.ToString(CultureInfo.InvariantCulture);
            string radius = Mathf.RoundToInt(RadiusOf(g)).ToString(CultureInfo.InvariantCulture);
            string fire = Mathf.RoundToInt(FireOf(g)).ToString(CultureInfo.InvariantCulture);
            // A non-empty Words selects its own "_power" key, which takes the kill count as a
            // third argument ahead of radius and fire; otherwise the fixed key gets only four
            // arguments, with no kill count.
            if (Words.Length > 0)
                return Loc.T(Words + "_power", new object[] {
                    worn, pieces, KillsOf(g).ToString(CultureInfo.InvariantCulture), radius, fire });
            return Loc.T("legend_power_jacks_drekarbrynja_wyrmfall", new object[] { worn, pieces, radius, fire });
        }
    }

    internal sealed class NidhoggsKin : DrekarbrynjaSetPower
    {
        internal float Share = 0.05f;
        internal float GrownShare = 0.15f;
        internal int Fed = 2;

        internal NidhoggsKin() { Pieces = 4; }

        /// <summary>
        /// Returns a fraction, not a percentage: growth 1 gives 0.15.
        /// </summary>
        internal float ShareOf(float growth) { return Mathf.Lerp(Share, GrownShare, growth); }

        internal string Describe(ItemDrop.ItemData item)
        {
            float g = JacksDrekarbrynja.Growth(item);
            return Loc.T("legend_power_jacks_drekarbrynja_kin", new object[] {
                JacksDrekarbrynja.WornOf("nidhoggs_kin", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(g) * 100f).ToString(CultureInfo.InvariantCulture),
                Fed.ToString(CultureInfo.InvariantCulture) });
        }
    }
}
