/*
 * Runs the leap-and-drop power. Hum sprays sparks at both hands while the cast is held and spends
 * nothing. Loose checks readiness and stamina, then starts the cooldown and the static leap
 * window, and picks a landing point ahead. It then hands off to the Drop coroutine, which lifts
 * the player to a peak, holds them there, brings them down onto the landing point and strikes
 * everything in a radius, followed by scattered bolts. The static _until is shared by every
 * instance: Leaping reads it, and ThjalfisStride.Try refuses to start while it holds. Loose
 * likewise refuses while Striding, so the two moves never overlap.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A full bar lets go: you leap high, and Bilskirnir comes down where you land.
    /// </summary>
    internal sealed class Bilskirnir
    {
        /// <summary>
        /// Time at which Loose may fire again; Forge zeroes it, so a freshly forged power is ready
        /// at once.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Time of the last Hum burst, used to throttle the sparks to one burst per 0.25 s.
        /// </summary>
        private float _hummed;
        /// <summary>
        /// Static end of the leap window, so Leaping is one flag for the whole game rather than per
        /// instance; a death during Drop resets it to zero.
        /// </summary>
        private static float _until;

        internal float Hold = 0.8f;
        internal float Leap = 7f;
        internal float Rise = 0.35f;
        internal float Hang = 0.15f;
        internal float Fall = 0.16f;
        /// <summary>
        /// Metres ahead to look for a landing spot; Loose clamps it to 0..10, and below 1 the drop
        /// lands where it started.
        /// </summary>
        internal float Ahead = 3f;
        internal float Radius = 13f;
        internal float Share = 3.2f;
        /// <summary>
        /// Damage fraction kept at the rim of the blast: with Share 3.2 a victim at the edge gets
        /// 3.2 × 0.45 = 1.44, and one halfway out gets 3.2 × 0.725 = 2.32.
        /// </summary>
        internal float Outer = 0.45f;
        internal int Bolts = 8;
        internal float BoltShare = 0.5f;
        internal float Push = 180f;
        internal float Stagger = 6f;
        internal float Stamina = 30f;
        internal float Cooldown = 30f;
        /// <summary>
        /// Extra seconds added to the leap window after landing, clamped to 0..2.
        /// </summary>
        internal float Grace = 0.4f;
        /// <summary>
        /// Effect and sound prefab names, passed by name to ThrudhendrLooks.Show, Thrudhendr.Show
        /// and LegendKit.Darken.
        /// </summary>
        internal string Gather = "fx_lightningstaff_charge";
        internal string Pillar = "fx_Lightning";
        internal string Nova = "fx_eikthyr_stomp";
        internal string Thunder = "sfx_thunder";
        internal string Hit = "fx_chainlightning_hit";
        internal string Sky = "ThunderStorm";

        /// <summary>True while the player is off the ground for the drop, and must not be moved again.</summary>
        internal static bool Leaping { get { return Time.time < _until; } }

        /// <summary>
        /// Per-instance cooldown check, separate from the static Leaping window.
        /// </summary>
        internal bool Ready { get { return Time.time >= _readyAt; } }

        /// <summary>How the power is stated.</summary>
        internal string Forge(Legend legend)
        {
            // Clears every timer, including the shared static one, so re-forging also ends any
            // leap that is still running.
            _readyAt = 0f;
            _hummed = 0f;
            _until = 0f;
            return ", and a full bar leaps high and brings Bilskirnir down, a pillar of lightning over " +
                   Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>Ends any leap in progress.</summary>
        internal void Forget()
        {
            _until = 0f;
        }

        /// <summary>Lightning gathering at both hands while the cast is held, without spending anything.</summary>
        internal void Hum(Player player, float held)
        {
            // Needs at least 0.15 s of hold and fires at most every 0.25 s; a null player is
            // ignored.
            if (player == null || held < 0.15f || Time.time - _hummed < 0.25f) return;
            _hummed = Time.time;
            for (var hand = 0; hand < 2; hand++)
            {
                var from = OdinsTwinBlades.HandOf(player, hand == 0);
                ThrudhendrLooks.Show(Gather, from, 1f, 1f, FxNear.Hand);
                // A short arc from the hand up 0.4–0.9 m, jittered within 0.3 m, gives the
                // charging look.
                ThrudhendrArc.Strike(from, from + Vector3.up * Random.Range(0.4f, 0.9f) +
                    Random.insideUnitSphere * 0.3f, 0.15f, 0.035f, 0.12f, 0f);
            }
        }

        /// <summary>Spends the stamina and does the drop.</summary>
        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Refuses while on cooldown, mid-leap or mid-stride; nothing is spent on any of these
            // refusals.
            if (player == null || item == null || player.IsDead() || !Ready || Leaping || ThjalfisStride.Striding) return false;
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_thrudhendr_drop_tired");
                return false;
            }
            player.UseStamina(Stamina);
            // The cooldown starts at spend time and is never shorter than 1 s, whatever Cooldown
            // is set to.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            var from = player.transform.position;
            var way = OdinsRavens.Flat(player.transform.forward).normalized;
            // Looking straight up or down leaves almost no flat forward, so world forward is used
            // instead.
            if (way.sqrMagnitude < 0.01f) way = Vector3.forward;
            var land = from;
            var ahead = Mathf.Clamp(Ahead, 0f, 10f);
            // The path result is taken only when Ahead is at least 1 and Vegtamr.Path returns at
            // least 1; otherwise land is reset to the start and the leap comes straight down.
            if (ahead >= 1f && Vegtamr.Path(from, way, ahead, out land) >= 1f) { }
            else land = from;

            var up = Mathf.Clamp(Rise, 0.1f, 1.5f);
            var hang = Mathf.Clamp(Hang, 0f, 1f);
            var down = Mathf.Clamp(Fall, 0.05f, 1f);
            // With the defaults the window is 0.35 + 0.15 + 0.16 + 0.4 = 1.06 s, which covers the
            // whole move plus the grace.
            _until = Time.time + up + hang + down + Mathf.Clamp(Grace, 0f, 2f);
            LegendKit.Shout(player, "legend_thrudhendr_drop");
            // The sky darkens for the flight time plus 2.5 s, 3.16 s with the defaults.
            LegendKit.Darken(player, Sky, up + hang + down + 2.5f);
            ThrudhendrRing.Burst(from, 0.3f, 3f, 0.35f, ThrudhendrLooks.Hot, 0.12f);
            Thrudhendr.Show(Thunder, from);
            // Loose returns as soon as the coroutine starts; the movement and damage happen over
            // the following frames.
            Supporters.Run(Drop(player, item, from, land, way, up, hang, down));
            return true;
        }

        private IEnumerator Drop(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 land, Vector3 way,
            float up, float hang, float down)
        {
            var facing = Quaternion.LookRotation(way);
            // Peak height is clamped to 2..14 m; the default is 7.
            var rise = Mathf.Clamp(Leap, 2f, 14f);
            // The peak sits 60% of the way from start to landing, so the arc leans toward the
            // landing point.
            var top = Vector3.Lerp(from, land, 0.6f) + Vector3.up * rise;
            var began = Time.time;
            while (true)
            {
                // Each phase bails out on death and clears the shared window, so Leaping does not
                // stay true after a dead player.
                if (player == null || player.IsDead()) { _until = 0f; yield break; }
                var p = Mathf.Clamp01((Time.time - began) / up);
                // Ease-out: at p = 0.5 the player is already 0.75 of the way up, so the rise is
                // fast at first and slows near the peak.
                var ease = 1f - (1f - p) * (1f - p);
                var at = Vector3.Lerp(from, top, ease);
                CreatureMover.Move(player, at, facing);
                // Settle gets the same height the player was just moved to, every frame of every
                // phase.
                Vegtamr.Settle(player, at.y);
                if (p >= 1f) break;
                yield return null;
            }
            // Four bolts fall from about 30 m above the peak onto the player at the top of the
            // leap.
            for (var d = 0; d < 4; d++)
            {
                ThrudhendrArc.Strike(top + Vector3.up * 30f + Random.insideUnitSphere * 6f,
                    top + Vector3.up * 0.8f, 0.3f, 0.12f, 1.4f, d == 0 ? 6f : 0f);
            }
            began = Time.time;
            while (Time.time - began < hang)
            {
                if (player == null || player.IsDead()) { _until = 0f; yield break; }
                CreatureMover.Move(player, top, facing);
                Vegtamr.Settle(player, top.y);
                yield return null;
            }
            began = Time.time;
            while (true)
            {
                if (player == null || player.IsDead()) { _until = 0f; yield break; }
                var p = Mathf.Clamp01((Time.time - began) / down);
                // Ease-in with p × p: at p = 0.5 the player has covered only 0.25 of the fall, so
                // the descent speeds up into the landing.
                var at = Vector3.Lerp(top, land, p * p);
                CreatureMover.Move(player, at, facing);
                Vegtamr.Settle(player, at.y);
                if (p >= 1f) break;
                yield return null;
            }
            // Damage centres on where the player actually ended up, which may differ from land.
            var ground = player.transform.position;
            // Radius grows with the item's reach multiplier; Describe uses the same product.
            var wide = Radius * LegendGrowth.Reach(item);
            ThrudhendrPillar.Drop(ground, 60f, LegendFx.Big(0.9f, 1.4f), 1.1f);
            ThrudhendrLooks.Show(Pillar, ground, LegendFx.Big(1f, 1.4f), 4f, FxNear.Ground);
            ThrudhendrLooks.Show(Nova, ground + Vector3.up * 0.3f, LegendFx.Big(0.8f, 1.2f) * wide / 8f, 3f, FxNear.Ground);
            Thrudhendr.Show(Thunder, ground);
            ThrudhendrRing.Burst(ground, 0.5f, wide, 0.45f, ThrudhendrLooks.Hot, 0.3f);
            ThrudhendrRing.Burst(ground, 0.4f, wide * 0.85f, 0.7f, ThrudhendrLooks.Deep, 0.6f);
            ThrudhendrRing.Burst(ground, 0.3f, wide * 0.5f, 0.3f, ThrudhendrLooks.Bolt, 0.2f);
            var near = new List<Character>(24);
            OdinsTwinBlades.Around(player, ground + Vector3.up * 0.9f, wide, near);
            foreach (var victim in near)
            {
                // Horizontal distance as a fraction of the radius, 0 at the centre and 1 at the
                // rim; Max(1, wide) keeps a tiny radius from blowing the fraction up.
                var outer = Mathf.Clamp01(Utils.DistanceXZ(victim.transform.position, ground) / Mathf.Max(1f, wide));
                var took = LegendKit.Roll(player, item, Share * Mathf.Lerp(1f, Mathf.Clamp01(Outer), outer));
                // Knockback points from the impact point out through each victim.
                Thrudhendr.Strike(player, item, victim, Thrudhendr.Bolt(took), Push, Stagger,
                    victim.transform.position - ground);
                ThrudhendrLooks.Show(Hit, victim.GetCenterPoint());
            }
            // Follow-up bolts are clamped to 0..16, each 0.06–0.14 s after the one before.
            var many = Mathf.Clamp(Bolts, 0, 16);
            for (var d = 0; d < many; d++)
            {
                yield return new WaitForSeconds(Random.Range(0.06f, 0.14f));
                // Stops the bolts if the player dies; the leap window has already run out by then,
                // so it is not reset here.
                if (player == null || player.IsDead()) yield break;
                // The square root of a uniform value spreads the points evenly over the disc
                // rather than bunching them at the centre; the lower bound 0.1 keeps them at least
                // about 0.32 × wide from the middle.
                var spot = ground + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward *
                    (wide * Mathf.Sqrt(Random.Range(0.1f, 1f)));
                spot = LegendKit.Ground(spot);
                ThrudhendrArc.Strike(spot + Vector3.up * 40f + Random.insideUnitSphere * 4f, spot, 0.35f, 0.18f, 1.8f, 4f);
                ThrudhendrRing.Burst(spot, 0.2f, 2.8f, 0.3f, ThrudhendrLooks.Hot, 0.12f);
                ThrudhendrLooks.Show(Hit, spot + Vector3.up * 0.4f, 1.2f);
                // The same list is passed to Around again, each bolt hitting within 2.8 m for
                // BoltShare and 0.3 of the push.
                OdinsTwinBlades.Around(player, spot + Vector3.up * 0.9f, 2.8f, near);
                foreach (var victim in near)
                {
                    var took = LegendKit.Roll(player, item, BoltShare);
                    Thrudhendr.Strike(player, item, victim, Thrudhendr.Bolt(took), Push * 0.3f, 2f,
                        victim.transform.position - spot);
                }
            }
        }

        /// <summary>The localised description of the power.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            // The radius and damage figures are rounded and formatted with the invariant culture,
            // so digits come out the same in every locale.
            return Loc.T("legend_power_thrudhendr_drop",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }
}
