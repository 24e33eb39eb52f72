/*
 * Fires a straight, weightless projectile from the swinging player, with its own cooldown. It
 * wounds and marks the first living foe it hits. Forge must run first: it clones and strips the
 * projectile into Made and returns a description fragment. Loose fires that clone, and does
 * nothing while Made is null. Describe reports range, wound count and damage scaled for an item.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // A thin line loosed off every swing, wounding the first foe it crosses.
    internal sealed class UnclosingCut
    {
        /// <summary>
        /// Fraction of the item's might rolled into each cut; at 100 might, Describe shows 12.
        /// </summary>
        internal float Share = 0.12f;
        internal float Speed = 46f;
        internal float Range = 18f;
        internal float Cooldown = 0.35f;
        internal int Wounds = 1;
        internal float Push = 6f;
        internal float Width = 0.05f;
        internal float Length = 1.4f;
        internal string Source = "bow_projectile";
        internal string Cast = "sfx_knife_swing";
        internal string Hit = "vfx_BloodHit";
        internal string Sound = "sfx_weapons_blood_impact";

        internal GameObject Made;
        /// <summary>
        /// Time.time before which Loose will not fire again.
        /// </summary>
        float _next;

        internal string Forge(Legend legend)
        {
            // Forging resets the cooldown, so the first swing afterwards can fire.
            _next = 0f;
            Made = LegendKit.Clone(legend.Prefab + "_Cut", Source, legend.HaloColour, 0f, 0f);
            if (Made == null) return "";
            var shot = Made.GetComponent<Projectile>();
            // Gravity, drag, area damage and the stock hit effects are removed, so the line flies
            // straight and only the effects in Loose show.
            shot.m_gravity = 0f;
            shot.m_drag = 0f;
            shot.m_aoe = 0f;
            shot.m_rayRadius = 0.3f;
            shot.m_onlyStopOnTerrain = false;
            shot.m_stayAfterHitStatic = false;
            shot.m_stayAfterHitDynamic = false;
            shot.m_canHitWater = false;
            shot.m_hitEffects = new EffectList();
            shot.m_hitWaterEffects = new EffectList();
            DainsleifLooks.CutLine(Made, legend.HaloColour, Width, Length);
            // The distance shown here is the base Range, not scaled by item growth.
            return ", a thin red line off every swing that opens a wound " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m out";
        }

        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead() || Time.time < _next) return;
            // The cooldown is never shorter than 0.05 s, even if Cooldown is set to zero or below.
            _next = Time.time + Mathf.Max(0.05f, Cooldown);
            var from = player.GetCenterPoint() + Vector3.up * 0.25f;
            var aim = player.GetAimDir(from);
            // If the aim direction is near zero, the player's facing is used so the shot still has
            // a heading.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            var reach = Range * LegendGrowth.Reach(item);
            var bite = LegendKit.Roll(player, item, Share);
            // Spawned 0.7 m ahead of the player, with a lifetime of reach / speed plus 0.05 s. At
            // 18 m and 46 m/s, that is about 0.44 s, so the line fades near its range.
            var shot = LegendKit.Shoot(Made, player, item, from + aim * 0.7f, aim, Speed, Dainsleif.Bite(bite), Push, reach / Speed + 0.05f);
            if (shot == null) return;
            var tone = legend.HaloColour;
            // Colour and wound count are copied into locals, so the hit handler uses the values at
            // firing time.
            var many = Wounds;
            shot.m_onHit = (Collider met, Vector3 point, bool water) => {
                var struck = LegendKit.Struck(met);
                // Only living characters that LegendPowers.Foe treats as the player's foes are
                // wounded; all other hits do nothing.
                if (struck != null && !struck.IsDead() && LegendPowers.Foe(player, struck))
                {
                    Dainsleif.Wound(player, struck, many);
                    DainsleifLooks.Slit(point, aim, tone, Mathf.Clamp(struck.GetRadius(), 0.6f, 2.5f));
                    Dainsleif.Show(Hit, point);
                    Dainsleif.Show(Sound, point);
                }
            };
            Dainsleif.Show(Cast, from);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_dainsleif_cut", new object[]{Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Wounds.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture)});
        }
    }
}
