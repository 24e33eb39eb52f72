/*
 * Dashes the player along their move direction and strikes everything in the lane. Try checks for
 * a leap, the cooldown and stamina, picks the direction, asks Vegtamr.Path for an end point,
 * spends stamina and sets the static Striding window. It then hands off to Flash, which moves the
 * player there over took seconds. Each frame Flash sweeps the stretch just covered and damages
 * each character only once. Megingjord makes the stride longer, cheaper and quicker to recharge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Thjalfi's foot. A flash along the way you move, striking everything in the lane.
    /// </summary>
    internal sealed class ThjalfisStride
    {
        private float _readyAt;
        /// <summary>
        /// Static so that Bilskirnir.Loose can read Striding without an instance.
        /// </summary>
        private static float _until;

        internal float Range = 10f;
        /// <summary>
        /// Base distance while the belt is on, in place of Range.
        /// </summary>
        internal float Girded = 15f;
        /// <summary>
        /// Seconds the dash takes, clamped to 0.04..0.5.
        /// </summary>
        internal float Took = 0.12f;
        internal float Lane = 1.6f;
        internal float Share = 0.7f;
        internal float Push = 40f;
        internal float Stagger = 2f;
        internal float Stamina = 14f;
        internal float Cheap = 7f;
        internal float Cooldown = 1.4f;
        /// <summary>
        /// Cooldown while the belt is on, in place of Cooldown.
        /// </summary>
        internal float Quick = 0.6f;
        internal float Grace = 0.2f;
        internal string Look = "fx_chainlightning_hit";
        internal string Leave = "vfx_lightningstaff_fire";
        internal string Sound = "sfx_staff_lightning_fire";

        /// <summary>True while the player is inside the stride and should not be moved again.</summary>
        internal static bool Striding { get { return Time.time < _until; } }

        /// <summary>How the power is stated.</summary>
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            _until = 0f;
            return ", a secondary that flashes up to " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) +
                   " m in the blink of an eye, striking everything along the line";
        }

        /// <summary>Ends any stride in progress.</summary>
        internal void Forget()
        {
            _until = 0f;
        }

        /// <summary>Starts the stride. Costs stamina, less while Megingjord is on.</summary>
        internal void Try(Player player, ItemDrop.ItemData item, Legend legend, Megingjord belt)
        {
            if (player == null || item == null || player.IsDead() || Striding || Bilskirnir.Leaping) return;
            var girded = belt != null && belt.On;
            if (Time.time < _readyAt)
            {
                var left = _readyAt - Time.time;
                // A cooling message shows only when more than 0.3 s remain.
                if (left > 0.3f) LegendKit.Say(player, "legend_thrudhendr_stride_cooling", left.ToString("0.0", CultureInfo.InvariantCulture));
                return;
            }
            var stamina = girded ? Cheap : Stamina;
            if (!player.HaveStamina(stamina)) { LegendKit.Say(player, "legend_thrudhendr_stride_tired"); return; }
            var from = player.transform.position;
            var way = Vector3.ProjectOnPlane(player.GetMoveDir(), Vector3.up);
            // Movement input shorter than 0.2 counts as none, and the player's flat facing is used
            // instead.
            if (way.sqrMagnitude <= 0.04f) way = OdinsRavens.Flat(player.transform.forward).normalized;
            if (way.sqrMagnitude < 0.01f) way = Vector3.forward;
            way.Normalize();
            // Distance is base × reach, clamped to 2..30 m.
            var far = Mathf.Clamp((girded ? Girded : Range) * LegendGrowth.Reach(item), 2f, 30f);
            Vector3 to;
            // A result under 1.5 counts as blocked; in that case nothing is spent.
            if (Vegtamr.Path(from, way, far, out to) < 1.5f)
            {
                LegendKit.Say(player, "legend_thrudhendr_stride_blocked");
                return;
            }
            player.UseStamina(stamina);
            _readyAt = Time.time + Mathf.Max(0.1f, girded ? Quick : Cooldown);
            var took = Mathf.Clamp(Took, 0.04f, 0.5f);
            // With the defaults the window is 0.12 + 0.2 = 0.32 s.
            _until = Time.time + took + Mathf.Clamp(Grace, 0f, 1f);
            var up = Vector3.up * 1f;
            ThrudhendrLooks.Show(Leave, from + up);
            Thrudhendr.Show(Sound, from);
            ThrudhendrArc.Strike(from + up, to + up, 0.35f, 0.07f, 0.35f, 4f);
            ThrudhendrArc.Strike(from + Vector3.up * 0.3f, to + Vector3.up * 0.3f, 0.25f, 0.04f, 0.5f);
            ThrudhendrRing.Burst(from, 0.2f, 1.8f, 0.3f, ThrudhendrLooks.Hot, 0.08f);
            Supporters.Run(Flash(player, item, from, to, way, took));
        }

        private IEnumerator Flash(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 to, Vector3 way, float took)
        {
            var began = Time.time;
            var facing = Quaternion.LookRotation(way);
            var struck = new HashSet<Character>();
            var near = new List<Character>(12);
            // The lane width also scales with reach; it serves as both the sample spacing and the
            // probe radius.
            var lane = Mathf.Clamp(Lane, 0.5f, 5f) * LegendGrowth.Reach(item);
            var last = from;
            var groundY = from.y;
            while (true)
            {
                if (player == null || player.IsDead()) { _until = 0f; yield break; }
                var p = Mathf.Clamp01((Time.time - began) / took);
                var at = Vector3.Lerp(from, to, p);
                // The floor reading is carried from frame to frame as the reference height.
                groundY = VegtamrLooks.Floor(at, groundY);
                // The player stays at or above the floor and never dips below the straight line
                // from start height to end height.
                at.y = Mathf.Max(groundY, Mathf.Lerp(from.y, to.y, p));
                CreatureMover.Move(player, at, facing);
                Vegtamr.Settle(player, at.y);
                // At least 0.5 m is swept, so a frame with little movement still probes around the
                // player.
                var leg = Mathf.Max(0.5f, Vector3.Distance(last, at));
                // Samples along the segment every lane metres: for a 3 m leg with lane 1.6 the
                // probes sit at 0 and 1.6 m, each reaching 1.6 m around.
                for (var d = 0f; d <= leg; d += lane)
                {
                    var seg = Vector3.Lerp(last, at, leg <= 0f ? 1f : d / leg) + Vector3.up * 0.9f;
                    OdinsTwinBlades.Around(player, seg, lane, near);
                    foreach (var victim in near)
                    {
                        // The HashSet keeps each victim to one hit per stride, however many
                        // samples touch them.
                        if (!struck.Add(victim)) continue;
                        var punch = LegendKit.Roll(player, item, Share);
                        // Knockback is along the dash direction rather than away from the player.
                        Thrudhendr.Strike(player, item, victim, Thrudhendr.Bolt(punch), Push, Stagger, way);
                        ThrudhendrLooks.Show(Look, victim.GetCenterPoint());
                    }
                }
                last = at;
                if (p >= 1f) break;
                yield return null;
            }
            ThrudhendrLooks.Show(Look, to + Vector3.up * 0.8f, LegendFx.Big(0.8f, 1.1f));
            ThrudhendrRing.Burst(to, 0.2f, 2.2f, 0.3f, ThrudhendrLooks.Bolt, 0.1f);
        }

        /// <summary>The localised description of the power.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows range scaled by reach, damage from Might × Share, and the base stamina cost,
            // not the belted one.
            return Loc.T("legend_power_thrudhendr_stride",
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }
}
