/*
 * Clones two projectile templates when forged: a fire bolt for light shots and a bomb, scaled up
 * 1.6 times, for heavy ones. Flew hooks light shots with no callback. Heavy shots get a callback
 * that runs Open where they land. Open strikes every character found within the scaled WellRadius
 * of the grounded point and pushes each flat away from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Gandr, the Wand: a staff of fire bolts. The heavy shot throws a bomb
    // that opens Urdr's Well where it lands, a burst of fire that throws back
    // everything around it.
    internal sealed class NornStaff : NornForm
    {
        internal override string Key { get { return "norn_staff"; } }
        internal override string Word { get { return "gandr"; } }

        /// <summary>
        /// Made feeds Shot and Well feeds HeavyShot.
        /// </summary>
        internal GameObject Made, Well;
        internal override GameObject Shot { get { return this.Made; } }
        internal override GameObject HeavyShot { get { return this.Well; } }

        internal float WellRadius = 8f;
        internal float WellShare = 1.3f;
        internal float Push = 80f;
        internal float Stagger = 4f;

        // a fire bolt for the quick shot and a cluster bomb for the heavy one
        internal string Source = "staff_fireball_projectile";
        internal string WellSource = "staff_clusterbombstaff_projectile";
        internal string Ring = "fx_DvergerMage_Nova_ring";
        internal string Look = "fx_fireball_staff_explosion";
        internal string Sound = "sfx_imp_fireball_explode";

        internal NornStaff()
        {
            this.Grip = "StaffFireball";
            this.Heavy = "swing";
            this.Element = HitData.DamageType.Fire;
            this.Cut = HitData.DamageType.Blunt;
            this.Uses = 10;
            this.Weight = 13f;
            this.Stamina = 10f;
            this.HeavyStamina = 24f;
        }

        internal override string Forge(Legend legend)
        {
            var tone = Nornahjol.Tone(legend, this.Element);
            this.Made = LegendKit.Clone(legend.Prefab + "_Bolt", this.Source, tone, 2.4f, 2.6f);
            this.Well = LegendKit.Clone(legend.Prefab + "_Well", this.WellSource, tone, 3f, 4f);

            // the bomb is scaled even when the bolt failed to clone.
            if (this.Well != null)
            {
                this.Well.transform.localScale = Vector3.one * 1.6f;
            }

            // if either clone failed the form adds no description, though the one that did clone
            // stays set.
            if (this.Made == null || this.Well == null)
            {
                return "";
            }

            return ", spun fire bolts and Urdr's Well";
        }

        internal override void Flew(Player player, ItemDrop.ItemData item, Legend legend, Projectile shot, bool heavy)
        {
            if (!heavy)
            {
                NornForm.Hook(shot, player, item, legend, null);
                return;
            }

            NornForm.Hook(shot, player, item, legend,
                (Vector3 point, Character first) => this.Open(player, item, legend, point));
        }

        private void Open(Player player, ItemDrop.ItemData item, Legend legend, Vector3 point)
        {
            // the radius grows with the item's reach.
            var spin = this.WellRadius * LegendGrowth.Reach(item);
            var tone = Nornahjol.Tone(legend, this.Element);
            // the grounded point places the ring and the search, while the burst effect shows at
            // the raw landing point.
            var ground = LegendKit.Ground(point);

            NaeglingLook.Show(this.Ring, ground + Vector3.up * 0.2f, LegendFx.Big(0.9f, 1.3f) * spin / 3f, tone);
            NaeglingLook.Show(this.Look, point, LegendFx.Big(1f, 1.5f) * spin / 3f, tone);
            NaeglingLook.Sound(this.Sound, point);

            var near = new List<Character>(24);
            // the search centre is 0.8 m above the ground.
            OdinsTwinBlades.Around(player, ground + Vector3.up * 0.8f, spin, near);

            foreach (var other in near)
            {
                // each character is pushed flat away from the grounded centre.
                var away = OdinsRavens.Flat(other.transform.position - ground);

                Nornahjol.Strike(player, item, other,
                    this.Blow(LegendKit.Roll(player, item, this.WellShare), legend), this.Push, this.Stagger, away);
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // the radius is shown scaled by the item's reach.
            return Loc.T("legend_power_nornahjol_gandr", N(this.WellRadius * LegendGrowth.Reach(item)));
        }
    }
}
