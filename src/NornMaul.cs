/*
 * Drops a damaging ring 1.6 m ahead on every swing and a larger one on the heavy swing, both
 * through Quake with different numbers. The light ring uses radius 7, share 0.45, push 64 and
 * stagger 3. The heavy one uses radius 13, share 1.2, push 160 and stagger 6, adds two more
 * effects and staggers every survivor again.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // Hamarr, the Hammer: every swing drops a small ring just ahead of the
    // wielder. The heavy swing is louder — the ring is wider, throws further,
    // and staggers everything it catches.
    internal sealed class NornMaul : NornForm
    {
        internal override string Key { get { return "norn_maul"; } }
        internal override string Word { get { return "hamarr"; } }

        internal float QuakeRadius = 7f;
        internal float QuakeShare = 0.45f;
        internal float KnellRadius = 13f;
        internal float KnellShare = 1.2f;
        internal float Push = 160f;
        internal float Stagger = 6f;

        internal string Look = "vfx_troll_groundslam";
        internal string Ring = "fx_DvergerMage_Nova_ring";
        internal string Knell = "vfx_bjorn_groundslam";
        internal string Sound = "sfx_seeker_brute_groundslam_impact";

        internal NornMaul()
        {
            this.Grip = "SledgeIron";
            this.Heavy = "swing";
            this.Element = HitData.DamageType.Lightning;
            this.Cut = HitData.DamageType.Blunt;
            this.Uses = 8;
            this.Weight = 13f;
            this.Bite = 1.2f;
            this.Stamina = 22f;
            this.HeavyStamina = 34f;
        }

        internal override void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // light values: 160 × 0.4 = 64 push and 6 × 0.5 = 3 stagger.
            this.Quake(player, item, legend, this.QuakeRadius, this.QuakeShare, this.Push * 0.4f, this.Stagger * 0.5f, false);
        }

        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
        {
            this.Quake(player, item, legend, this.KnellRadius, this.KnellShare, this.Push, this.Stagger, true);
        }

        private void Quake(Player player, ItemDrop.ItemData item, Legend legend,
            float radius, float share, float push, float stagger, bool big)
        {
            var forward = OdinsRavens.Flat(player.transform.forward);
            // the centre sits 1.6 m ahead of the feet, snapped to the ground.
            var at = LegendKit.Ground(player.transform.position + forward * 1.6f);
            var spread = radius * LegendGrowth.Reach(item);
            var tone = Nornahjol.Tone(legend, this.Element);

            // both effects grow with the scaled radius, divided by 8 and 3.
            NaeglingLook.Plain(this.Look, at, LegendFx.Big(0.8f, 1.2f) * spread / 8f);
            NaeglingLook.Show(this.Ring, at + Vector3.up * 0.2f, LegendFx.Big(0.8f, 1.2f) * spread / 3f, tone);

            if (big)
            {
                NaeglingLook.Plain(this.Knell, at, LegendFx.Big(1f, 1.4f) * spread / 6f);
                NaeglingLook.Show("fx_Lightning", at, 1f, tone);
            }

            NaeglingLook.Sound(this.Sound, at);

            var near = new System.Collections.Generic.List<Character>(24);
            // the search centre is 0.6 m above the ground spot.
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.6f, spread, near);

            foreach (var other in near)
            {
                // each character is pushed flat away from the ring's centre.
                var away = OdinsRavens.Flat(other.transform.position - at);

                Nornahjol.Strike(player, item, other,
                    Blow(LegendKit.Roll(player, item, share), legend), push, stagger, away);

                // heavy rings stagger again, after the strike, only those still alive.
                if (big && !other.IsDead())
                {
                    other.Stagger(away);
                }
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // both radii are shown scaled by the item's reach.
            return Loc.T("legend_power_nornahjol_hamarr",
                N(this.QuakeRadius * LegendGrowth.Reach(item)),
                N(this.KnellRadius * LegendGrowth.Reach(item)));
        }
    }
}
