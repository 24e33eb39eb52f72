/*
 * Throws thunderbolts from alternating hands when a punch meets no one in front. Forge clones the
 * lightning staff's projectile into Made and strips its gravity, drag and area damage; until that
 * succeeds, Punched does nothing. Punched fires Made with a cooldown and gives each shot a
 * one-shot hit callback. The callback runs Struck, which shows the hit and, if Megingjord was on
 * when the shot was fired, hops the charge from victim to victim.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A punch that meets nobody throws a thunderbolt where you aim, from one hand and then the other.
    /// With Megingjord on, the bolt forks to those standing near where it hits.
    /// </summary>
    internal sealed class HrungnirsBane
    {
        /// <summary>
        /// The bolt prefab made by Forge; null means cloning failed and the power stays inert.
        /// </summary>
        internal GameObject Made;
        internal float Share = 0.5f;
        internal float Speed = 55f;
        internal float Range = 36f;
        internal float Reach = 2.8f;
        internal float Cooldown = 0.45f;
        internal int Forks = 2;
        internal float ForkRange = 8f;
        internal float ForkShare = 0.5f;
        internal float Push = 20f;
        internal float Scale = 1.4f;
        internal string Source = "staff_lightning_projectile";
        internal string Hit = "fx_chainlightning_hit";
        internal string Cast = "sfx_staff_lightning_fire";
        private float _next;
        /// <summary>
        /// Which hand throws next; it flips on every shot.
        /// </summary>
        private bool _left;

        /// <summary>Make the bolt by cloning the lightning staff's projectile.</summary>
        internal string Forge(Legend legend)
        {
            _next = 0f;
            Made = LegendKit.Clone(legend.Prefab + "_Bolt", Source, ThrudhendrLooks.Bolt, 2.2f, 4f);
            // When cloning fails the tooltip fragment is empty.
            if (Made == null) return "";
            var projectile = Made.GetComponent<Projectile>();
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            projectile.m_aoe = 0f;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_canHitWater = false;
            // Scale is clamped to 0.3..4.
            Made.transform.localScale = Vector3.one * Mathf.Clamp(Scale, 0.3f, 4f);
            return ", a punch that meets nothing throws a thunderbolt " +
                   Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
        }

        internal void Punched(Player player, ItemDrop.ItemData item, Legend legend, Megingjord belt)
        {
            if (Made == null || player == null || item == null || player.IsDead()) return;
            if (Time.time < _next) return;
            var forward = OdinsRavens.Flat(player.transform.forward);
            var reach = Mathf.Clamp(Reach, 1f, 6f);
            var near = new List<Character>(8);
            // Probes a sphere centred half the reach ahead of the chest, with a radius of three
            // quarters of the reach; the default 2.8 gives a centre 1.4 m ahead and a radius of
            // 2.1 m.
            OdinsTwinBlades.Around(player, player.GetCenterPoint() + forward * reach * 0.5f, reach * 0.75f, near);
            foreach (var body in near)
            {
                var direction = OdinsRavens.Flat(body.transform.position - player.transform.position);
                // Anyone inside 70° of facing counts as met, and the method returns before the
                // cooldown starts, so the next punch can try again at once.
                if (Vector3.Angle(forward, direction) < 70f) return;
            }
            _next = Time.time + Mathf.Max(0.1f, Cooldown);
            // The hand is read before _left flips, so shots go left, right, left in turn.
            var from = OdinsTwinBlades.HandOf(player, _left);
            _left = !_left;
            var aim = player.GetAimDir(from);
            // A near-zero aim falls back to facing.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            // The shot starts 1.1 m along the aim from a point just above the chest.
            var start = player.GetCenterPoint() + Vector3.up * 0.35f + aim * 1.1f;
            var far = Range * LegendGrowth.Reach(item);
            var charge = LegendKit.Roll(player, item, Share);
            // The last argument is range over speed, e.g. 36 / 55 ≈ 0.65 at reach 1, the time the
            // bolt needs to cover the range.
            var made = LegendKit.Shoot(Made, player, item, start, aim, Speed, Thrudhendr.Bolt(charge), Push,
                far / Mathf.Max(1f, Speed));
            if (made == null) return;
            ThrudhendrArc.Strike(from, start, 0.15f, 0.04f, 0.1f, 1.5f);
            Thrudhendr.Show(Cast, from);
            // Belt state is captured at fire time, so taking the belt off mid-flight does not stop
            // the forks.
            var girded = belt != null && belt.On;
            var bit = false;
            // The bit flag lets only the first hit of this projectile run Struck.
            made.m_onHit = (met, point, water) => { if (!bit) { bit = true; Struck(player, item, met, point, girded); } };
        }

        private void Struck(Player player, ItemDrop.ItemData item, Collider met, Vector3 point, bool girded)
        {
            if (player == null || item == null) return;
            ThrudhendrLooks.Show(Hit, point);
            // The hit effect always shows; forking needs the belt and at least one fork.
            if (!girded || Forks <= 0) return;
            var first = LegendKit.Struck(met);
            var done = new HashSet<Character>();
            // The character hit directly is excluded from the forks.
            if (first != null) done.Add(first);
            var at = point;
            // Forks are clamped to 0..6; each one hops from the last victim to the nearest one not
            // yet struck within ForkRange, which is clamped to 1..20 m, and the chain ends early
            // when nobody is near.
            for (var left = 0; left < Mathf.Clamp(Forks, 0, 6); left++)
            {
                var next = LegendKit.Nearest(player, at, Mathf.Clamp(ForkRange, 1f, 20f), done);
                if (next == null) break;
                done.Add(next);
                var spot = next.GetCenterPoint();
                ThrudhendrArc.Strike(at, spot, 0.3f, 0.05f, 0.3f, 1.5f);
                // Each fork deals Share × ForkShare, 0.5 × 0.5 = 0.25 by default, with half the
                // push.
                var took = LegendKit.Roll(player, item, Share * Mathf.Clamp01(ForkShare));
                Thrudhendr.Strike(player, item, next, Thrudhendr.Bolt(took), Push * 0.5f, 1f, spot - at);
                ThrudhendrLooks.Show(Hit, spot, 0.8f);
                at = spot;
            }
        }

        /// <summary>The localised description of the power.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            // Reports range scaled by reach, damage from Might × Share, and the clamped fork
            // count.
            return Loc.T("legend_power_thrudhendr_bolt",
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.Clamp(Forks, 0, 6).ToString(CultureInfo.InvariantCulture));
        }
    }
}
