/*
 * Builds a frost arrow template when forged, fans extra copies of it to either side of each light
 * shot, and rains a timed hail of the same arrows on the aimed ground. Secondary checks and sets
 * the cooldown in _readyAt, spends stamina, and hands the falling arrows to a coroutine, Rain,
 * which fires one every 0.07 s. Forge and Forget both zero _readyAt. If Clone gives back null,
 * Made stays null, so Flew fires no fan and Rain stops before its first arrow.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Bogi, the Smith's: a bow with no arrows, shooting frost. Every shot fans
    // extra arrows out to either side, and the secondary attack calls a hail of
    // frost arrows down on the aimed spot.
    internal sealed class NornBow : NornForm
    {
        internal override string Key { get { return "norn_bow"; } }
        internal override string Word { get { return "bogi"; } }

        internal GameObject Made;
        internal override GameObject Shot { get { return this.Made; } }

        /// <summary>
        /// Time.time before which the hail refuses. Zero means it is ready at once.
        /// </summary>
        private float _readyAt;

        // how many extra arrows the volley makes
        internal int Extra = 2;
        /// <summary>
        /// degrees between neighbouring arrows in the fan, widening by this much with each pair.
        /// </summary>
        internal float Fan = 7f;
        /// <summary>
        /// share passed to LegendKit.Roll for each extra arrow's blow.
        /// </summary>
        internal float ExtraShare = 0.6f;
        /// <summary>
        /// fallback speed for the extra arrows, used only when the fired shot's velocity can't be
        /// read.
        /// </summary>
        internal float Speed = 60f;

        // the hail of the secondary attack
        internal int Hail = 8;
        internal float HailShare = 0.55f;
        internal float HailRadius = 4f;
        internal float HailRange = 40f;
        internal float HailStamina = 20f;
        /// <summary>
        /// cooldown in seconds after a hail, floored to 0.5 in Secondary.
        /// </summary>
        internal float HailRest = 6f;

        internal string Source = "bow_projectile_frost";
        internal string Mark = "fx_fenring_icenova";
        internal string Sound = "sfx_dragon_coldbreath_start";

        internal NornBow()
        {
            this.Grip = "BowFineWood";
            this.Heavy = "none";
            this.Element = HitData.DamageType.Frost;
            this.Cut = HitData.DamageType.Pierce;
            this.Uses = 10;
            this.Weight = 13f;
            this.Bite = 0.95f;
            this.Stamina = 8f;
        }

        internal override string Forge(Legend legend)
        {
            // forging again makes the hail ready at once.
            this._readyAt = 0f;
            this.Made = LegendKit.Clone(legend.Prefab + "_Arrow", this.Source,
                Nornahjol.Tone(legend, this.Element), 2.4f, 2f);

            // with no template the bow adds nothing to the description, and Flew and Rain fire
            // nothing.
            if (this.Made == null)
            {
                return "";
            }

            return ", arrowless frost arrows";
        }

        internal override void Forget()
        {
            this._readyAt = 0f;
        }

        internal override void Flew(Player player, ItemDrop.ItemData item, Legend legend, Projectile shot, bool heavy)
        {
            // the fired shot is hooked before any check, so heavy shots and a bow with no template
            // are still hooked.
            NornForm.Hook(shot, player, item, legend, null);

            // heavy shots and an Extra of zero or less get no fan.
            if (heavy || this.Made == null || this.Extra <= 0)
            {
                return;
            }

            var aim = Nornahjol.Aim(player);
            var mouth = Nornahjol.Clear(player, aim, 1.2f);
            // the extra arrows match the real shot's speed, floored at 20. Speed is used when the
            // shot or the Velocity reader is null.
            var speed = shot != null && LegendKit.Velocity != null
                ? Mathf.Max(20f, LegendKit.Velocity(shot).magnitude)
                : this.Speed;

            // at most 6 extra arrows, whatever Extra is set to.
            var many = Mathf.Clamp(this.Extra, 1, 6);

            for (var index = 0; index < many; index++)
            {
                // sides alternate and the angle grows every second arrow: with Fan 7, index 0
                // gives +7, 1 gives -7, 2 gives +14 and 3 gives -14.
                var bend = (index % 2 == 0 ? 1f : -1f) * this.Fan * (1 + index / 2);
                var way = Quaternion.AngleAxis(bend, Vector3.up) * aim;

                NornForm.Hook(LegendKit.Shoot(this.Made, player, item, mouth, way, speed,
                    this.Blow(LegendKit.Roll(player, item, this.ExtraShare), legend), 10f, 3f), player, item, legend, null);
            }
        }

        // === the arrowless hail ===
        internal override bool Secondary(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // cooldown check. The seconds left are rounded up, so 2.3 s reads as 3.
            if (Time.time < this._readyAt)
            {
                LegendKit.Say(player, "legend_nornahjol_hail_resting", Mathf.CeilToInt(this._readyAt - Time.time));
                return false;
            }

            if (!player.HaveStamina(this.HailStamina))
            {
                LegendKit.Say(player, "legend_nornahjol_tired");
                return false;
            }

            // stamina and cooldown are taken before aiming, so a hail that hits nothing still
            // costs both.
            player.UseStamina(this.HailStamina);
            this._readyAt = Time.time + Mathf.Max(0.5f, this.HailRest);

            var at = LegendKit.Aimed(player, this.HailRange, out _);

            // Secondary returns true at once while the arrows keep falling over the following
            // frames.
            Supporters.Run(this.Rain(player, item, legend, LegendKit.Ground(at)));
            return true;
        }

        private IEnumerator Rain(Player player, ItemDrop.ItemData item, Legend legend, Vector3 ground)
        {
            var tone = Nornahjol.Tone(legend, this.Element);
            var wide = this.HailRadius * LegendGrowth.Reach(item);

            // the effect grows with the hail's radius, a third of it times a random size factor.
            NaeglingLook.Show(this.Mark, ground + Vector3.up * 0.2f, LegendFx.Big(0.8f, 1.2f) * wide / 3f, tone);
            NaeglingLook.Sound(this.Sound, ground);

            // between 1 and 20 arrows; 8 arrows take about 0.56 s.
            var many = Mathf.Clamp(this.Hail, 1, 20);

            for (var index = 0; index < many; index++)
            {
                // checked before every arrow because the coroutine outlives the attack, and the
                // wielder may die or the template be gone meanwhile.
                if (player == null || player.IsDead() || this.Made == null)
                {
                    yield break;
                }

                // a uniform point in a flat disc of radius wide, using x and z.
                var spot = Random.insideUnitCircle * wide;
                var lands = LegendKit.Ground(ground + new Vector3(spot.x, 0f, spot.y));

                // from high above, a touch off straight down
                var start = lands + Vector3.up * 18f + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));

                // each arrow flies straight from its start to its landing spot at speed 60.
                NornForm.Hook(LegendKit.Shoot(this.Made, player, item, start, (lands - start).normalized, 60f,
                    this.Blow(LegendKit.Roll(player, item, this.HailShare), legend), 10f, 1.2f), player, item, legend, null);
                yield return new WaitForSeconds(0.07f);
            }
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // the volley count includes the shot itself, so Extra 2 reads as 3. Both numbers are
            // the unclamped settings.
            return Loc.T("legend_power_nornahjol_bogi",
                (this.Extra + 1).ToString(CultureInfo.InvariantCulture),
                this.Hail.ToString(CultureInfo.InvariantCulture));
        }
    }
}
