/*
 * Makes one secondary-attack sweep whose shape depends on the weapon, after rolling the damage
 * once. The spear hits every foe within a ring around the wielder. The scythe hits foes in a
 * forward arc, plus anyone right beside the wielder, at 1.2 times the damage and 0.6 times the
 * push. Burn splits each hit into fire, spirit and the weapon's own slash or pierce. No state
 * carries between calls except the Swept count.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // A tap of the secondary attack throws a burning gale around the spear's wielder and
    // cleaves a wide wing of dragon fire from the scythe.
    internal sealed class Wingsweep
    {
        internal float Ring = 5f;
        internal float GrownRing = 6.5f;
        internal float Reach = 6.5f;
        internal float GrownReach = 8f;
        internal float Arc = 160f;
        internal float Share = 0.45f;
        internal float GrownShare = 0.9f;
        internal float Push = 35f;
        internal float Stagger = 1.2f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_fallenfalkyrie_spin";
        internal string Hit = "vfx_HitSparks";
        internal string Embers = "fx_fireskeleton_nova";
        internal string Sound = "sfx_fallenvalkyrie_wingflap";
        internal Color Tint = new Color(1f, 0.55f, 0.25f, 1f);
        internal float Glow = 0.8f;
        internal int Swept;

        /// <summary>
        /// Fire is the fraction of each hit dealt as fire; Burn clamps it to 0..1 so the parts
        /// never add up to more than the amount.
        /// </summary>
        internal float Fire = 0.6f;

        // Part fire, the rest split between spirit and the weapon's own slash or pierce.
        internal HitData.DamageTypes Burn(float amount, bool scythe)
        {
            // With amount 100 and Fire 0.6, the hit is 60 fire and 20 spirit, plus 20 slash for
            // the scythe or 20 pierce for the spear.
            float fire = Mathf.Clamp01(Fire);
            float other = 1f - fire;
            return new HitData.DamageTypes
            {
                m_fire = amount * fire,
                m_spirit = amount * other * 0.5f,
                m_slash = scythe ? amount * other * 0.5f : 0f,
                m_pierce = scythe ? 0f : amount * other * 0.5f,
            };
        }

        internal float RingOf(ItemDrop.ItemData item) { return Mathf.Lerp(Ring, GrownRing, Dalretor.Growth(item)); }
        internal float ReachOf(ItemDrop.ItemData item) { return Mathf.Lerp(Reach, GrownReach, Dalretor.Growth(item)); }
        internal float ShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item)); }

        internal void Sweep(Player player, ItemDrop.ItemData item, bool scythe)
        {
            if (player == null || item == null || player.IsDead()) return;
            // Swept counts every sweep, whether or not it hits anything.
            Swept++;
            Vector3 at = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            float amount = LegendKit.Roll(player, item, ShareOf(item));

            if (!scythe)
            {
                // The spear's gale rings the wielder.
                float range = RingOf(item);
                DalretorSky.Spread(player, 3, at, forward, range, false);
                foreach (Character foe in Dalretor.Near(player, at, range))
                    Dalretor.Hit(player, item, foe, Burn(amount, false), Push, Stagger, foe.transform.position - at, Pvp);
                return;
            }

            // The scythe's fire cleaves an arc in front; foes right beside the wielder are hit too.
            float reach = ReachOf(item);
            // Arc is the full cone width, so 160° lets foes through up to 80° to either side of
            // the flat forward.
            float half = Arc * 0.5f;
            DalretorSky.Spread(player, 4, at, forward, reach, true);
            foreach (Character foe in Dalretor.Near(player, at, reach))
            {
                Vector3 dir = foe.transform.position - at;
                dir.y = 0f;
                // The check uses only the flat distance and angle. A foe within 0.8 m is hit from
                // any side, and one beyond it is skipped when more than half the arc off forward.
                if (dir.magnitude > 0.8f && Vector3.Angle(forward, dir) > half) continue;
                // Scythe hits push along the wielder's forward rather than away from them, with
                // the push cut to 0.6.
                Dalretor.Hit(player, item, foe, Burn(amount * 1.2f, true), Push * 0.6f, Stagger, forward, Pvp);
            }
        }

        internal string Forge()
        {
            return ", a tap of the secondary attack throws a burning gale from the spear or cleaves a wide wing of dragon fire from the scythe";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            // Arguments are ring radius, spear damage, scythe reach and scythe damage; the last
            // repeats the 1.2 factor used in Sweep.
            return Loc.T("legend_power_dalretor_sweep",
                Mathf.RoundToInt(RingOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ReachOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item) * 1.2f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
