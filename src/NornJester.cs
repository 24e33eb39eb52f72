/*
 * Rolls one of five tricks, each with equal chance, on every blow that lands on a living
 * character. The tricks are: fling it in a random flat direction, blink the wielder behind it, set
 * off a burst of a random element around it, spill coins that stagger it and refund stamina, or
 * strike it a second time. The heavy swing blinks the wielder forward along the aim, shortened by
 * a raycast against solid geometry and refused under 1 m. Wild and WildLook are paired by index.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // Fifl, the Jester: nothing goes where it was sent. Every blow that lands
    // rolls for a trick — somebody is flung somewhere else, the wielder pops up
    // behind them, a wild burst goes off, or the blow comes twice. The heavy
    // swing blinks the wielder ahead.
    internal sealed class NornJester : NornForm
    {
        internal override string Key { get { return "norn_jester"; } }
        internal override string Word { get { return "fifl"; } }

        /// <summary>
        /// push force of the fling trick.
        /// </summary>
        internal float Fling = 320f;
        internal float BurstRadius = 4f;
        internal float BurstShare = 0.6f;
        /// <summary>
        /// stamina given back by the coin trick.
        /// </summary>
        internal float Purse = 25f;
        /// <summary>
        /// farthest distance of the heavy-swing blink.
        /// </summary>
        internal float Blink = 7f;

        internal string Dodge = "fx_JotunWitch_Dodge";
        internal string DodgeSound = "sfx_jotunwitch_dodge";
        internal string Coins = "vfx_coin_pile_destroyed";
        internal string CoinSound = "sfx_coins_destroyed";

        /// <summary>
        /// same order as WildLook, so one index picks an element and its matching effect.
        /// </summary>
        private static readonly HitData.DamageType[] Wild = new HitData.DamageType[]
        {
            HitData.DamageType.Fire,
            HitData.DamageType.Frost,
            HitData.DamageType.Lightning,
            HitData.DamageType.Poison,
            HitData.DamageType.Spirit,
        };

        private static readonly string[] WildLook = new string[]
        {
            "fx_fireball_staff_explosion",
            "fx_fenring_icenova",
            "fx_chainlightning_hit",
            "vfx_BombBlob_explode_poison",
            "vfx_ghost_death",
        };

        internal NornJester()
        {
            this.Grip = "MaceIron";
            this.Element = HitData.DamageType.Spirit;
            this.Cut = HitData.DamageType.Blunt;
            this.Uses = 14;
            this.Weight = 9f;
            this.Bite = 0.95f;
            this.Stamina = 12f;
            this.HeavyStamina = 20f;
        }

        // === a trick on whatever the blow landed on ===
        internal override void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character who)
        {
            // no trick on a missing or already dead target.
            if (who == null || who.IsDead())
            {
                return;
            }

            var tone = Nornahjol.Tone(legend, this.Element);

            // the upper bound is exclusive, giving 0 to 4. Value 4 falls to the default case.
            var roll = Random.Range(0, 5);

            switch (roll)
            {
                case 0:
                {
                    // somewhere else entirely
                    var way = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                    // the share of 1 goes straight to Blow, not through LegendKit.Roll as in the
                    // other tricks.
                    Nornahjol.Strike(player, item, who, this.Blow(1f, legend), this.Fling, 4f, way);
                    NaeglingLook.Show(this.Dodge, who.GetCenterPoint(), 1.2f, tone);
                    LegendKit.Say(player, "legend_nornahjol_trick_fling");
                    break;
                }
                case 1:
                {
                    // blink behind it
                    this.Behind(player, who);
                    LegendKit.Say(player, "legend_nornahjol_trick_behind");
                    break;
                }
                case 2:
                {
                    // a burst of a random element
                    var mine = Random.Range(0, Wild.Length);
                    var spread = this.BurstRadius * LegendGrowth.Reach(item);
                    NaeglingLook.Plain(WildLook[mine], who.GetCenterPoint(), LegendFx.Big(0.9f, 1.3f) * spread / 3f);

                    var near = new System.Collections.Generic.List<Character>(12);
                    OdinsTwinBlades.Around(player, who.GetCenterPoint(), spread, near);

                    foreach (var other in near)
                    {
                        // this blow uses the wild element in place of the weapon's own. Each
                        // character is pushed away from the target's centre.
                        Nornahjol.Strike(player, item, other,
                            Nornahjol.Blow(LegendKit.Roll(player, item, this.BurstShare), legend, this.Cut, Wild[mine]),
                            40f, 2f, other.transform.position - who.GetCenterPoint());
                    }

                    LegendKit.Say(player, "legend_nornahjol_trick_burst");
                    break;
                }
                case 3:
                {
                    // jingling money falls out onto the ground
                    NaeglingLook.Plain(this.Coins, who.GetCenterPoint(), 1.2f);
                    NaeglingLook.Sound(this.CoinSound, who.GetCenterPoint());
                    // staggered away from the wielder, flattened to the ground plane.
                    who.Stagger(OdinsRavens.Flat(who.transform.position - player.transform.position));
                    player.AddStamina(this.Purse);
                    LegendKit.Say(player, "legend_nornahjol_trick_purse");
                    break;
                }
                default:
                {
                    // the blow comes twice
                    Nornahjol.Strike(player, item, who, this.Blow(LegendKit.Roll(player, item, 1f), legend),
                        60f, 2f, who.transform.position - player.transform.position);
                    NaeglingLook.Show("fx_crit", who.GetCenterPoint(), 1.2f, tone);
                    LegendKit.Say(player, "legend_nornahjol_trick_twice");
                    break;
                }
            }
        }

        private void Behind(Player player, Character who)
        {
            // behind means opposite the way the target faces.
            var way = OdinsRavens.Flat(-who.transform.forward);
            // the target's radius plus 1.1 m, so the wielder lands clear of its body.
            var out_ = who.transform.position + way * (who.GetRadius() + 1.1f);

            // the wielder is turned only when Blink reports success.
            if (Nornahjol.Blink(player, out_, this.Dodge, this.DodgeSound))
            {
                player.transform.rotation = Quaternion.LookRotation(
                    OdinsRavens.Flat(who.transform.position - out_));
            }
        }

        // === the self-blink ===
        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
        {
            var way = OdinsRavens.Flat(Nornahjol.Aim(player));
            var from = player.transform.position + Vector3.up * 0.9f;
            var step = this.Blink;

            // the ray ignores triggers and reaches 0.6 m past Blink. On a hit the step stops 0.7 m
            // short: a wall at 5 m gives 4.3, and a wall at 1.5 m gives 0.8.
            if (Physics.Raycast(from, way, out var hit, this.Blink + 0.6f, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                step = Mathf.Max(0f, hit.distance - 0.7f);
            }

            // steps under 1 m are refused with a message.
            if (step < 1f)
            {
                LegendKit.Say(player, "legend_nornahjol_trick_blocked");
                return;
            }

            Nornahjol.Blink(player, LegendKit.Ground(player.transform.position + way * step), this.Dodge, this.DodgeSound);
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // shows the plain Blink distance, not scaled by reach.
            return Loc.T("legend_power_nornahjol_fifl", N(this.Blink));
        }
    }
}
