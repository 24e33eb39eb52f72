/*
 * Sets up and fires a charged spear throw that opens a resistance-weakening gate where it lands.
 * Forge builds the projectile template in Made and resets the cooldown and hum timers, so it has
 * to run before Loose or Hum can do anything. Hum plays a throttled charge effect while the throw
 * is held. Loose spends stamina, starts the cooldown and fires a copy of Made. That copy's hit
 * callback, Standing, removes the spear and opens the gate on the ground under the hit point.
 * Describe builds the tooltip text from the same tunable fields.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static CysaRa.Plugin;

namespace CysaRa.Content
{
    // The Gates of Death. A charged throw loosens a spear that, where it lands, is removed and opens a gate on the ground beneath it. Inside the gate's radius resistances are weakened by Gain for Lasts seconds.
    internal sealed class GatesOfDeath
    {
        /// <summary>
        /// Compares the clock with _readyAt. Forge sets _readyAt to 0, so a freshly forged spear is
        /// ready at once, and each Loose pushes it forward by the cooldown.
        /// </summary>
        internal bool Ready => Time.time >= _readyAt;

        /// <summary>
        /// Projectile template cloned in Forge. It stays null when cloning fails, and then Loose
        /// refuses to throw.
        /// </summary>
        internal UnityEngine.GameObject Made;
        private float _readyAt;
        private float _hummed;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            _hummed  = 0f;                                    // the first drawing hums again
            Made = LegendKit.Clone(legend.Prefab + "_Gate", Source, legend.HaloColour, 3.4f, 5f);
            // When the clone fails, an empty string comes back, so the caller gets no description
            // fragment.
            if (Made == null) return "";
            var arrow = Made.GetComponent<Projectile>();
            arrow.m_gravity = 0f;
            arrow.m_drag    = 0f;
            arrow.m_aoe     = 0f;
            arrow.m_rayRadius                = 0.3f;
            arrow.m_stayAfterHitStatic       = false;        // the gate rises in its place
            arrow.m_stayAfterHitDynamic      = false;
            arrow.m_canHitWater              = false;        // water does not open a gate
            Made.transform.localScale        = Vector3.one * 1.8f;
            return ", and a full bar throws open a "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)
                + " m gate where nothing keeps a resistance for "
                + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
        }

        // While the throw is held, the charge effect plays in the hand at most every 0.35 s.
        internal void Hum(Player player, float held)
        {
            // A hold shorter than 0.2 s plays nothing, so a quick tap shows no charge effect.
            if (player == null || held < 0.2f) return;
            if (Time.time - _hummed < 0.35f) return;
            _hummed = Time.time;
            Laevateinn.Hand(Charge, Laevateinn.Middle(player));
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead()) return false;
            if (!Ready) return false;                              // still cooling down

            // Stamina is checked before anything is spent or the cooldown starts, so a tired
            // attempt costs nothing and can be retried at once.
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_laevateinn_gate_tired");
                return false;
            }

            player.UseStamina(Stamina);
            // The cooldown is floored at 1 s, so a Cooldown of 0 or less still leaves one second
            // between gates.
            _readyAt           = Time.time + Mathf.Max(1f, Cooldown);
            Vector3 from       = player.GetCenterPoint() + Vector3.up * 0.2f;
            Vector3 aim        = player.GetAimDir(from);
            // If the aim direction is nearly zero (squared length under 0.01), the player's facing
            // is used instead, so the spear always has a direction.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float learn        = Range * LegendGrowth.Reach(item);
            // The last argument is the time the spear needs to cover its reach at Speed, plus a
            // 0.1 s margin. With a 30 m range, a Reach factor of 1 and 46 m/s, that is 30/46 +
            // 0.1, about 0.75 s.
            Projectile spear   = LegendKit.Shoot(Made, player, item, from + aim * 0.9f, aim, Speed,
                Laevateinn.Ghost(LegendKit.Roll(player, item, Share)), Push, learn / Speed + 0.1f);
            if (spear == null) return false;

            GameObject body = spear.gameObject;
            // The callback captures this spear's own object, so each throw's hit removes and
            // replaces only that spear.
            spear.m_onHit = (met, point, water) => Standing(player, item, legend, body, point);
            LegendKit.Shout(player, "legend_laevateinn_gate");
            Laevateinn.Show(Sound, from);
            return true;
        }

        private void Standing(Player player, ItemDrop.ItemData item, Legend legend, GameObject body, Vector3 point)
        {
            if (player == null || item == null) return;
            Laevateinn.Unmake(body);                              // the spear itself goes
            Vector3 at = LegendKit.Ground(point);                 // the gate stands on the ground below
            float far  = Radius * LegendGrowth.Reach(item);
            // Lasts is held between 1 and 20 s and Gain between 0 and 1.5 before the gate opens.
            // With the defaults the gate lasts 6 s at 0.3.
            float till = Time.time + Mathf.Clamp(Lasts, 1f, 20f);
            Laevateinn.OpenGate(at, far, till, Mathf.Clamp(Gain, 0f, 1.5f));
            // The gate effect grows with the radius. A 9 m gate with growth 1 scales the random
            // 0.7 to 1.2 size by 9/6 = 1.5.
            Laevateinn.Show(Gate, at + Vector3.up * 0.4f, LegendFx.Big(0.7f, 1.2f) * (far / 6f));
            Laevateinn.Show(Burst, at + Vector3.up * 0.4f, LegendFx.Big(0.7f, 1.2f));
            Laevateinn.Show(Sound, at);
            LegendKit.Say(player, "legend_laevateinn_gate_open", Mathf.RoundToInt(far), Mathf.RoundToInt(Lasts));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_laevateinn_gate", Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture));
        }

        internal float Hold = 1.3f;
        internal float Radius = 9f;
        internal float Range  = 30f;
        internal float Lasts  = 6f;
        internal float Gain   = 0.3f;
        internal float Share  = 0.9f;
        internal float Speed  = 46f;
        internal float Push   = 30f;
        internal float Stamina = 28f;
        internal float Cooldown = 30f;
        internal string Source = "projectile_splitner";
        internal string Gate   = "fx_GP_Activation";
        internal string Charge = "fx_DvergerMage_Support_start";
        internal string Burst  = "vfx_DraugrSpawn";
        internal string Sound  = "sfx_DraugrSpawn";
    }
}
