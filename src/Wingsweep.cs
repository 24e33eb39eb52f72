using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // A tap of the secondary attack throws a burning gale instead of the blow.
    // The spear sends it out in a ring around the wielder, the scythe cleaves a wide arc of it
    // in front.
    internal sealed class Wingsweep
    {
        internal int Swept;

        // The damage under the sweep: the Fire share is fire, the rest is split between spirit
        // and pierce for the spear or slash for the scythe.
        internal HitData.DamageTypes Burn(float amount, bool scythe)
        {
            // Fire is clamped to 0..1 so the other parts never go negative; with 0.6 an amount of
            // 100 gives 60 fire, 20 spirit and 20 pierce or slash.
            float fire = Mathf.Clamp01(Fire);
            float pick = 1f - fire;
            HitData.DamageTypes dmg = new HitData.DamageTypes();
            dmg.m_fire = amount * fire;
            dmg.m_spirit = amount * pick * 0.5f;
            if (scythe)
            {
                dmg.m_slash = amount * pick * 0.5f;
            }
            else
            {
                dmg.m_pierce = amount * pick * 0.5f;
            }
            return dmg;
        }

        internal float RingOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Ring, GrownRing, Dalretor.Growth(item));
        }

        internal float ReachOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Reach, GrownReach, Dalretor.Growth(item));
        }

        internal float ShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item));
        }

        // One sweep. Called when the secondary attack lands.
        internal void Sweep(Player player, ItemDrop.ItemData item, bool scythe)
        {
            if (player == null || item == null || player.IsDead())
            {
                return;
            }
            Swept++;
            Vector3 from = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // A flat forward is used so looking up or down does not tilt the arc; a straight-up
            // facing falls back to world forward.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            float amount = LegendKit.Roll(player, item, ShareOf(item));
            if (!scythe)
            {
                // The all-round ring, around the wielder.
                float ring = RingOf(item);
                DalretorSky.Spread(player, 3, from, forward, ring, false);
                foreach (Character near in Dalretor.Near(player, from, ring))
                {
                    Dalretor.Hit(player, item, near, Burn(amount, false), Push, Stagger,
                        near.transform.position - from, Pvp);
                }
                return;
            }
            // The cleave: everything close to the wielder, and everything within the arc in front.
            float reach = ReachOf(item);
            float half = Arc * 0.5f;
            DalretorSky.Spread(player, 4, from, forward, reach, true);
            foreach (Character near in Dalretor.Near(player, from, reach))
            {
                Vector3 to = near.transform.position - from;
                to.y = 0f;
                // Foes within 0.8 m are hit even when behind, because the angle to someone so
                // close is unreliable.
                if (to.magnitude <= 0.8f || Vector3.Angle(forward, to) <= half)
                {
                    // The scythe cleave hits 1.2 times harder but pushes only 60 percent as far.
                    Dalretor.Hit(player, item, near, Burn(amount * 1.2f, true), Push * 0.6f,
                        Stagger, forward, Pvp);
                }
            }
        }

        internal string Forge()
        {
            return ", a tap of the secondary attack throws a burning gale from the spear "
                + "or cleaves a wide wing of dragon fire from the scythe";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            return Loc.T("legend_power_dalretor_sweep",
                Mathf.RoundToInt(RingOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ReachOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item) * 1.2f).ToString(CultureInfo.InvariantCulture));
        }

        internal float Ring = 5f;
        internal float GrownRing = 6.5f;
        internal float Reach = 6.5f;                // the scythe cleave, also up the ladder
        internal float GrownReach = 8f;
        internal float Arc = 160f;                  // degrees the scythe cleave covers
        internal float Share = 0.45f;               // share of the blow carried under the heat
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
        internal float Fire = 0.6f;                 // how much of the hit is fire
    }
}
