/*
 * Throws a beam projectile ahead on every swing, and on the heavy swing runs a coroutine that sets
 * off evenly spaced fire bursts along the ground ahead. Swung fires Made, cloned in Forge, with a
 * lifetime worked out from Range and Speed. Sunder fixes its start point and direction once, then
 * places each burst 0.09 s apart. One HashSet lasts for all the bursts of a swing, so a character
 * caught by several bursts is struck only by the first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Maekir, the Famed: every swing throws an arc ahead, and the heavy swing
    // sends a line of fire bursts along the ground, each foe struck only once.
    internal sealed class NornGreatsword : NornForm
    {
        internal override string Key { get { return "norn_greatsword"; } }
        internal override string Word { get { return "maekir"; } }

        /// <summary>
        /// set by Forge. Swung does nothing while it is null.
        /// </summary>
        internal GameObject Made;

        // share of the wielder's gear on the sweep itself
        internal float ArcShare = 0.5f;
        internal float Speed = 30f;
        /// <summary>
        /// distance the arc should travel, turned into a lifetime in Swung.
        /// </summary>
        internal float Range = 16f;

        // the bursts of the heavy swing
        internal float Reach = 10f;
        internal int Bursts = 5;
        internal float BurstShare = 0.8f;
        internal float BurstRadius = 2.6f;

        internal float Push = 60f;
        internal float Stagger = 3f;

        internal string Source = "projectile_beam";
        internal string Look = "fx_fireball_staff_explosion";
        internal string Sound = "sfx_imp_fireball_explode";

        internal NornGreatsword()
        {
            this.Grip = "THSwordKrom";
            this.Element = HitData.DamageType.Fire;
            this.Cut = HitData.DamageType.Slash;
            this.Uses = 9;
            this.Weight = 14f;
            this.Bite = 1.15f;
            this.Stamina = 20f;
            this.HeavyStamina = 30f;
        }

        internal override string Forge(Legend legend)
        {
            this.Made = LegendKit.Clone(legend.Prefab + "_Arc", this.Source,
                Nornahjol.Tone(legend, this.Element), 2.6f, 2.8f);

            if (this.Made == null)
            {
                return "";
            }

            return ", a thrown arc on every greatsword swing";
        }

        internal override void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (this.Made == null)
            {
                return;
            }

            var aim = Nornahjol.Aim(player);
            var mouth = Nornahjol.Clear(player, aim, 1.6f);

            // lifetime is distance over speed plus 0.1 s: 16 / 30 + 0.1 is about 0.63 s at reach
            // 1. The arc pushes with half of Push, and Max keeps the divisor at 1 or more.
            NornForm.Hook(LegendKit.Shoot(this.Made, player, item, mouth, aim, this.Speed,
                this.Blow(LegendKit.Roll(player, item, this.ArcShare), legend), this.Push * 0.5f,
                this.Range * LegendGrowth.Reach(item) / Mathf.Max(1f, this.Speed) + 0.1f), player, item, legend, null);
        }

        // === the bursts along the ground ===
        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
        {
            Supporters.Run(this.Sunder(player, item, legend));
        }

        private IEnumerator Sunder(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // direction and start are taken once, so the line of bursts stays put if the wielder
            // turns during it.
            var way = OdinsRavens.Flat(player.transform.forward);
            var start = player.transform.position;
            var reach = this.Reach * LegendGrowth.Reach(item);
            var tone = Nornahjol.Tone(legend, this.Element);
            // between 1 and 10 bursts.
            var many = Mathf.Clamp(this.Bursts, 1, 10);

            var near = new List<Character>(12);
            // shared by every burst of this swing.
            var hit = new HashSet<Character>();

            for (var burst = 0; burst < many; burst++)
            {
                if (player == null || player.IsDead())
                {
                    yield break;
                }

                // bursts spread evenly from 2 m out to reach: 5 bursts with reach 10 land at 2, 4,
                // 6, 8 and 10. Max(1, many - 1) puts a single burst at 2 m without dividing by
                // zero.
                var at = LegendKit.Ground(start + way * Mathf.Lerp(2f, reach, burst / (float)Mathf.Max(1, many - 1)));

                NaeglingLook.Show(this.Look, at + Vector3.up * 0.3f, LegendFx.Big(0.9f, 1.3f) * this.BurstRadius / 2f, tone);
                NaeglingLook.Plain("fx_goblinbrute_groundslam", at, this.BurstRadius / 2.5f);
                NaeglingLook.Sound(this.Sound, at);

                // the search radius grows with item reach, while the effect size above uses the
                // plain BurstRadius.
                OdinsTwinBlades.Around(player, at + Vector3.up * 0.6f, this.BurstRadius * LegendGrowth.Reach(item), near);

                foreach (var other in near)
                {
                    // Add returns false for anyone already struck by an earlier burst.
                    if (!hit.Add(other))
                    {
                        continue;
                    }

                    Nornahjol.Strike(player, item, other,
                        Blow(LegendKit.Roll(player, item, BurstShare), legend), this.Push, this.Stagger, way);
                }

                yield return new WaitForSeconds(0.09f);
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // both distances are shown scaled by the item's reach.
            return Loc.T("legend_power_nornahjol_maekir",
                N(this.Range * LegendGrowth.Reach(item)),
                N(this.Reach * LegendGrowth.Reach(item)));
        }
    }
}
