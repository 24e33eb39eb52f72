/*
 * Counts light thrusts in _count, and every Every-th one strikes along a narrow corridor ahead.
 * The heavy thrust throws Made as a projectile, and its landing callback chains lightning through
 * the nearest characters not yet struck. Began and Forget reset the count, so the cycle restarts
 * each time the form is taken up. The chain ends at Chain jumps or when nobody is in range.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Geirr, Gungnir's Brother: a spear of lightning. Every third thrust sends
    // a line of lightning ahead that strikes everything along it. Heavy thrust
    // throws the spear itself, and where it lands the light forks from one foe
    // to the next.
    internal sealed class NornSpear : NornForm
    {
        internal override string Key { get { return "norn_spear"; } }
        internal override string Word { get { return "geirr"; } }

        /// <summary>
        /// light swings since the form was taken up.
        /// </summary>
        private int _count;
        internal GameObject Made;
        internal override GameObject HeavyShot { get { return this.Made; } }

        // how often a thrust carries the storm with it
        internal int Every = 3;
        // how far the line reaches ahead
        internal float Reach = 8f;
        // share of the wielder's gear on the line
        internal float LineShare = 0.8f;

        // jumps that follow from where the thrown spear lands
        internal int Chain = 3;
        /// <summary>
        /// ChainReach is the farthest one jump may go, scaled by the item's reach.
        /// </summary>
        internal float ChainShare = 0.5f;
        internal float ChainReach = 8f;

        internal float Push = 30f;

        internal string Source = "projectile_splitner_lightning";
        internal string Look = "fx_chainlightning_hit";
        internal string Line = "fx_lightningweapon_hit";
        internal string Sound = "sfx_weapons_lightning_impact";

        internal NornSpear()
        {
            this.Grip = "SpearCarapace";
            this.Element = HitData.DamageType.Lightning;
            this.Cut = HitData.DamageType.Pierce;
            this.Uses = 12;
            this.Weight = 14f;
            this.Stamina = 12f;
            this.HeavyStamina = 22f;
        }

        internal override string Forge(Legend legend)
        {
            this.Made = LegendKit.Clone(legend.Prefab + "_Spear", this.Source,
                Nornahjol.Tone(legend, this.Element), 2.2f, 2.4f);

            if (this.Made == null)
            {
                return "";
            }

            return ", a thrown spear of light";
        }

        internal override void Forget()
        {
            this._count = 0;
        }

        internal override void Began(Player player, ItemDrop.ItemData item, Legend legend)
        {
            this._count = 0;
        }

        // === the line that comes with a thrust ===
        internal override void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            this._count++;

            // Every of zero or less turns the line off. With 3, swings 3, 6, 9 and so on fire it.
            if (this.Every <= 0 || this._count % this.Every != 0)
            {
                return;
            }

            this.Thrust(player, item, legend);
        }

        private void Thrust(Player player, ItemDrop.ItemData item, Legend legend)
        {
            var grow = LegendGrowth.Reach(item);
            var reach = this.Reach * grow;
            var forward = OdinsRavens.Flat(player.transform.forward);
            var from = player.transform.position + Vector3.up * 1.1f;
            var tone = Nornahjol.Tone(legend, this.Element);

            // the visible line
            for (var step = 1; step <= 6; step++)
            {
                // six effects at sixths of the reach: with reach 8, about every 1.33 m out to 8.
                NaeglingLook.Show(this.Line, from + forward * (reach * step / 6f), 1.1f, tone);
            }

            NaeglingLook.Sound(this.Sound, from + forward * 2f);

            var near = new List<Character>(12);
            // a sphere centred halfway along the line, with a radius a bit over half its length,
            // gathers candidates for the corridor test below.
            OdinsTwinBlades.Around(player, from + forward * reach * 0.5f, reach * 0.55f, near);

            foreach (var other in near)
            {
                // measured from the wielder's feet.
                var offset = other.transform.position - player.transform.position;
                var ahead = Vector3.Dot(offset, forward);
                // sideways distance from the line: height is dropped, then the part along forward
                // is removed.
                var wide = (Vector3.ProjectOnPlane(offset, Vector3.up) - forward * ahead).magnitude;

                // only characters 0 to reach ahead and within 1.4 m of the line are struck.
                if (ahead < 0f || ahead > reach || wide > 1.4f)
                {
                    continue;
                }

                Nornahjol.Strike(player, item, other,
                    Blow(LegendKit.Roll(player, item, this.LineShare), legend), this.Push, 1.5f, forward);
                NaeglingLook.Show(this.Look, other.GetCenterPoint(), 1f, tone);
            }
        }

        // === the spear itself, and where it comes to rest ===
        internal override void Flew(Player player, ItemDrop.ItemData item, Legend legend, Projectile shot, bool heavy)
        {
            // light thrusts are not hooked here at all.
            if (!heavy)
            {
                return;
            }

            // the callback gets the landing point and the first character hit, if any.
            NornForm.Hook(shot, player, item, legend,
                (Vector3 point, Character first) => this.Fork(player, item, legend, point, first));
        }

        private void Fork(Player player, ItemDrop.ItemData item, Legend legend, Vector3 point, Character first)
        {
            var tone = Nornahjol.Tone(legend, this.Element);
            NaeglingLook.Show(this.Look, point, LegendFx.Big(1f, 1.4f), tone);
            NaeglingLook.Sound(this.Sound, point);

            // the first character is marked so the chain never jumps back to it. Fork itself does
            // not strike it.
            var struck = new HashSet<Character>();
            if (first != null)
            {
                struck.Add(first);
            }

            var from = point;
            // at most 8 jumps. A Chain of 0 shows only the landing effect.
            var steps = Mathf.Clamp(this.Chain, 0, 8);
            var grow = LegendGrowth.Reach(item);

            for (var step = 0; step < steps; step++)
            {
                // the nearest character within range of the last point that has not been struck
                // yet.
                var next = LegendKit.Nearest(player, from, this.ChainReach * grow, struck);

                if (next == null)
                {
                    break;
                }

                struck.Add(next);
                var there = next.GetCenterPoint();

                // a bright little leg between them
                for (var dot = 1; dot <= 3; dot++)
                {
                    // three effects at thirds of the leg, the last on the target.
                    NaeglingLook.Show(this.Line, Vector3.Lerp(from, there, dot / 3f), 0.9f, tone);
                }

                Nornahjol.Strike(player, item, next,
                    this.Blow(LegendKit.Roll(player, item, this.ChainShare), legend), this.Push, 1.5f, there - from);
                // each jump starts from the last target, so the chain can wander well away from
                // the landing point.
                from = there;
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_nornahjol_geirr",
                this.Every.ToString(CultureInfo.InvariantCulture),
                N(this.Reach * LegendGrowth.Reach(item)),
                this.Chain.ToString(CultureInfo.InvariantCulture));
        }
    }
}
