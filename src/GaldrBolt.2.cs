/*
 * Forge clones a game prefab into Made once, and Loose then fires one projectile from it per call,
 * so Forge must succeed before any bolt flies. Each bolt's damage is Share of a damage roll, and
 * its lifetime is Range scaled by LegendGrowth.Reach over Speed. Describe formats the same numbers
 * for display.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // A bolt loosed from alternating hands with every punch, carrying a share of the
    // weapon's rolled damage.
    internal sealed class GaldrBolt
    {
        /// <summary>
        /// Stays null if Clone fails, which makes Loose return without firing.
        /// </summary>
        internal GameObject Made;

        // Which hand the next bolt leaves from.
        private bool _left;

        internal string Forge(Legend legend)
        {
            Made = MagicGloves.Clone(legend, "_Bolt", Source,
                legend.HaloColour, 1.6f, Hit, false);
            if (Made == null)
                return ", no galdr bolt (the game has no " + Source + ")";
            return ", a galdr bolt from every punch out to "
                + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
        }

        // Range is the metres the bolt flies, Blast its impact area.
        internal float Share = 0.3f;
        internal float Speed = 42.0f;
        internal float Range = 42.0f;
        internal float Blast = 1.2f;
        internal float Push = 15.0f;
        internal HitData.DamageType Element = HitData.DamageType.Lightning;
        internal string Source = "staff_skeleton_projectile";
        internal string Hit = "fx_DvergerMage_Mistile_die";
        internal string Sound = "sfx_dverger_ball_start";

        internal void Loose(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null) return;
            Vector3 start = OdinsTwinBlades.HandOf(player, _left);
            // Flipped after the hand is read, so consecutive calls alternate hands.
            _left = !_left;
            Vector3 aim = player.GetAimDir(start);
            // A near-zero aim vector would not normalize, so the player's facing is used instead.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float growth = LegendGrowth.Reach(item);
            // Lifetime is Range times growth over Speed, e.g. 42 × 1 / 42 = 1 s; Max keeps a zero
            // or tiny Speed from dividing by zero or making lifetimes huge.
            Projectile bolt = JarlPowers.Shoot(Made, player, item, start + aim * 0.35f, aim,
                Speed, JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share)), Push,
                Range * growth / Mathf.Max(1.0f, Speed));
            // Blast scales with growth only when Shoot returned a projectile.
            if (bolt != null) bolt.m_aoe = Blast * growth;
            OdinsTwinBlades.Show(Sound, start);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // With Might of 100 and Share of 0.3, the shown damage rounds to 30.
            return Loc.T("legend_power_galdr_bolt", new object[] { Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture) });
        }
    }
}
