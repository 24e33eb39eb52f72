using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Galdr-tipped hits: every punch looses a galdr bolt along the aim,
    /// alternating hands, cloned from the game's own projectile.
    /// </summary>
    internal sealed class GaldrBolt
    {
        /// <summary>The bolt's damage share of the wielder's might.</summary>
        internal float Share = 0.3f;

        /// <summary>The bolt's speed, reach, blast radius and push.</summary>
        internal float Speed = 42f, Range = 42f, Blast = 1.2f, Push = 15f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;

        /// <summary>The projectile cloned, its hit effect and its cast sound.</summary>
        internal string Source = "staff_skeleton_projectile", Hit = "fx_DvergerMage_Mistile_die", Sound = "sfx_dverger_ball_start";

        /// <summary>The galdr bolt prefab, built once at Forge.</summary>
        internal GameObject Made;
        private bool _left;

        /// <summary>The bolt's make, for the report line.</summary>
        internal string Forge(Legend legend)
        {
            // The bolt is built once; if the source projectile is missing, Loose does nothing for
            // every later punch.
            Made = MagicGloves.Clone(legend, "_Bolt", Source, legend.HaloColour, 1.6f, Hit, false);
            if (Made == null)
                return ", no galdr bolt (the game has no " + Source + ")";
            return ", a galdr bolt from every punch out to " + Mathf.RoundToInt(Range)
                .ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>One bolt per punch, loosed along the aim, alternating hands.</summary>
        internal void Loose(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null) return;
            var hand = OdinsTwinBlades.HandOf(player, _left);
            // Flips after every bolt, so punches go out from left and right hands in turn.
            _left = !_left;
            var dir = ((Humanoid)player).GetAimDir(hand);
            // A near-zero aim falls back to the wielder's facing so the bolt never starts with no
            // direction.
            if (dir.sqrMagnitude < 0.01f)
                dir = player.transform.forward;
            dir.Normalize();
            var grown = LegendGrowth.Reach(item);
            var damage = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
            // Starts 0.35 ahead of the hand. Lifetime is range over speed: 42 over 42 gives 1 s,
            // and speeds under 1 are taken as 1.
            var bolt = JarlPowers.Shoot(Made, player, item, hand + dir * 0.35f, dir, Speed,
                damage, Push, Range * grown / Mathf.Max(1f, Speed));
            if (bolt != null)
                bolt.m_aoe = Blast * grown;
            OdinsTwinBlades.Show(Sound, hand);
        }

        /// <summary>The bolt's might and reach, for the slot line.</summary>
        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_galdr_bolt",
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
    }
}
