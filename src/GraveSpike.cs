/*
 * Drives a bone spike up under whatever the player aims at, out to a growth-scaled range, then
 * damages and pins it. Impale first checks for death, the cooldown and eitr. It then picks a body,
 * spends the eitr, starts the cooldown and raises the spike visual before it checks for a hit, so
 * a miss still costs eitr and time. _readyAt is the only state: Forge clears it and Impale sets
 * it. Describe builds the tooltip from the same Share, Range and Hold.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GraveSpike
    {
        internal float Share = 0.95f;
        // long: the point of the power is to reach a body while it is running
        // from you
        internal float Range = 30f;
        internal float Hold = 1.2f;
        internal float BossHold = 0.6f;
        internal float Height = 2.2f;
        internal float Push = 20f;
        internal float Stagger = 4f;
        internal float Eitr = 18f;
        internal float Cooldown = 2.2f;
        internal string Look = "fx_Fader_Fissure_Prespawn";
        internal string Sound = "sfx_skeleton_mace_hit";
        internal string Hit = "vfx_skeleton_mace_hit";
        internal string Pin = "Immobilized";

        private float _readyAt;

        internal string Forge()
        {
            _readyAt = 0f;
            return ", a tapped secondary that drives a spike of bone up under one thing out to " +
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
        }

        internal void Impale(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || player.IsDead()) {
                return;
            }
            if (Time.time < _readyAt) {
                // CeilToInt makes a remaining 0.3 s read as 1, never 0.
                LegendKit.Say(player, "legend_draugadrottinn_spike_rest", Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            // An Eitr of zero or less skips both this check and the spend below.
            if (Eitr > 0f && !player.HaveEitr(Eitr)) {
                LegendKit.Say(player, "legend_draugadrottinn_spike_tired", Mathf.RoundToInt(Eitr));
                return;
            }
            float reach = Range * LegendGrowth.Reach(item);
            Character where;
            Vector3 aim = LegendKit.Aimed(player, reach, out where);
            // a body seen before ground is what the power pins; ground, when
            // nothing stands where the staff points, is what the spike rises off
            Character body = where != null ? where : LegendKit.Nearest(player, aim, 3.5f, null);
            // A body more than 4 m past reach is dropped. With reach 30 the test is a squared
            // distance over 34 × 34 = 1156, which needs no square root.
            if (body != null && (body.transform.position - player.transform.position).sqrMagnitude > (reach + 4f) * (reach + 4f)) {
                body = null;
            }
            if (Eitr > 0f) {
                player.UseEitr(Eitr);
            }
            _readyAt = Time.time + Cooldown;

            Vector3 ground = LegendKit.Ground(body != null ? body.transform.position : aim);
            // The spike is sized to the body. A height of 2 gives 2.1, which lies inside the 1.54
            // to 5.72 clamp set by Height 2.2. A radius of 0.5 gives 0.55, which is raised to the
            // 0.7 floor. With no body the spike uses Height and a width of 1.
            float height = body != null ? Mathf.Clamp(body.GetHeight() * 1.05f, Height * 0.7f, Height * 2.6f) : Height;
            float width = body != null ? Mathf.Clamp(body.GetRadius() * 1.1f, 0.7f, 2.4f) : 1f;
            DraugaLooks.Share(DraugaLook.Spike, ground, height, width, Look, Sound);
            if (body == null) {
                LegendKit.Say(player, "legend_draugadrottinn_spike_empty");
                return;
            }

            float amount = LegendKit.Roll(player, item, Share);
            HitData.DamageTypes dmg = default(HitData.DamageTypes);
            // The roll splits 55/45 between blunt and pierce, and each part is rounded on its own:
            // 101 gives 56 and 45.
            dmg.m_blunt = Mathf.Round(amount * 0.55f);
            dmg.m_pierce = Mathf.Round(amount * 0.45f);
            JarlPowers.Strike(player, item, body, dmg, Push, Stagger, Vector3.up);
            DraugaLooks.Show(Hit, body.GetCenterPoint(), 1f);
            // Bosses are held for BossHold instead of Hold.
            Draugadrottinn.Pin(body, Pin, body.IsBoss() ? BossHold : Hold);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_draugadrottinn_spike",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Hold.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
