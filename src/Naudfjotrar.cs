/*
 * Two chain powers, each with its own cooldown stored as an absolute Time.time, which Forge resets
 * to zero. Herfjoturr.Forge builds the chain projectile, and Throw uses it: it checks the cooldown
 * and stamina, spends them, shoots toward the aimed foe and draws a line that follows the shot,
 * and on the first hit Caught damages, staggers, pins and tethers the foe. EirsChain.Friend picks
 * a target, and Link spends the cost and starts the Mending coroutine. Mending heals on a fixed
 * interval until the time runs out, either side dies, or the target moves out of reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The binding chain: a thrown line that hurts, staggers and pins the foe it
    /// strikes.
    /// </summary>
    internal sealed class Herfjoturr
    {
        /// <summary>
        /// Share is the fraction of the weapon's rolled damage that the chain deals; Describe shows
        /// Might times Share.
        /// </summary>
        internal float Share = 0.35f;
        internal float Speed = 48f;
        internal float Range = 30f;
        /// <summary>
        /// Hold is how long, in seconds, an ordinary foe is pinned; bosses get BossHold instead.
        /// </summary>
        internal float Hold = 3f;
        internal float BossHold = 0.8f;
        internal float Stagger = 1.5f;
        internal float Stamina = 14f;
        internal float Cooldown = 5f;

        internal string Pin = "Immobilized";
        internal string Source = "Projectile_GrapplingHook";
        internal string Cast = "fx_frozenking_chain_rush";
        internal string Fly = "sfx_frozenking_chainflurry_fly";
        internal string Bite = "fx_Immobilize";
        internal string Sound = "sfx_frozenking_attackmelee_single_chainback";

        internal GameObject Made;

        private float _readyAt;

        internal bool Ready
        {
            get { return Time.time >= _readyAt; }
        }

        /// <summary>
        /// Wait never falls below 0.1, so the rounded-up figure in the refusal message is at least
        /// 1.
        /// </summary>
        internal float Wait
        {
            get { return Mathf.Max(0.1f, _readyAt - Time.time); }
        }

        /// <summary>
        /// Builds the chain projectile from the grappling hook, or from an arrow when
        /// the hook is missing.
        /// </summary>
        internal string Forge(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            _readyAt = 0f;
            // The pin's status name is handed to Naudfjotrar before anything else, so it is set
            // even if both clones fail.
            Naudfjotrar.PinName = this.Pin;
            this.Made = LegendKit.Clone(legend.Prefab + "_Bind", this.Source, NaudLooks.BindTone, 2f, 2.5f);
            if (this.Made == null)
            {
                // Falls back to the plain arrow when the hook cannot be cloned.
                this.Made = LegendKit.Clone(legend.Prefab + "_Bind", "bow_projectile", NaudLooks.BindTone, 2f, 2.5f);
            }
            if (this.Made == null)
            {
                // An empty fragment adds nothing to the description, and Made stays null, so Throw
                // refuses every cast.
                return "";
            }
            Projectile shot = this.Made.GetComponent<Projectile>();
            // No area damage, slight gravity, no drag, a wide 0.35 hit ray, and no knockback; the
            // shot does not stay after striking anything, and water is not a hit target.
            shot.m_aoe = 0f;
            shot.m_gravity = 0.2f;
            shot.m_drag = 0f;
            shot.m_rayRadius = 0.35f;
            shot.m_stayAfterHitStatic = false;
            shot.m_stayAfterHitDynamic = false;
            shot.m_canHitWater = false;
            shot.m_attackForce = 0f;
            Naudfjotrar.Arm(shared);
            // Invariant culture keeps the number free of locale separators; the base Range, not
            // the grown reach, is shown, so 30 gives "30 m".
            return ", a tapped secondary that throws the binding chain " + Mathf.RoundToInt(this.Range).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// One cast: the chain flies at the aimed foe, or where the eye points, and
        /// binds what it strikes first.
        /// </summary>
        internal bool Throw(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (this.Made == null || player == null || item == null || player.IsDead())
            {
                return false;
            }
            if (!this.Ready)
            {
                LegendKit.Say(player, "legend_naudfjotrar_bind_rest", Mathf.CeilToInt(this.Wait));
                return false;
            }
            if (!player.HaveStamina(this.Stamina))
            {
                LegendKit.Say(player, "legend_naudfjotrar_tired", Mathf.RoundToInt(this.Stamina));
                return false;
            }
            // Stamina and the cooldown are spent before the shot is made, so they stay spent even
            // if Shoot returns null.
            player.UseStamina(this.Stamina);
            this._readyAt = Time.time + this.Cooldown;
            // With Range 30 and a growth factor of 1.5, reach is 45 m and the shot lives 45/48 +
            // 0.1, or about 1.04 s.
            float reach = this.Range * LegendGrowth.Reach(item);
            Vector3 hand = OdinsTwinBlades.HandOf(player, false);
            Character foe;
            LegendKit.Aimed(player, reach, out foe);
            Vector3 at = foe != null ? (foe.GetCenterPoint() - hand) : player.GetAimDir(hand);
            // Guards against normalising a near-zero vector, for example when the foe's centre
            // sits at the hand.
            if (at.sqrMagnitude < 0.01f)
            {
                at = player.transform.forward;
            }
            at.Normalize();
            // The shot carries no damage types and starts 0.9 m ahead of the hand; all harm is
            // dealt in Caught.
            Projectile shot = LegendKit.Shoot(Made, player, item, hand + at * 0.9f, at, this.Speed, new HitData.DamageTypes(), 0f, reach / this.Speed + 0.1f);
            if (shot == null)
            {
                return false;
            }
            // The drawn line lives 0.2 s longer than the shot and tracks it through Follow.
            NaudChain line = NaudLooks.Draw(player, null, hand, 1, reach / this.Speed + 0.3f);
            line.Follow = shot.transform;
            line.Reach = 0.02f;
            NaudLooks.Hand(this.Cast, hand, NaudLooks.BindTone);
            NaudLooks.Show(this.Fly, hand, 1f, NaudLooks.BindTone);
            // The closure's spent flag lets only the first hit bind; exceptions are caught so that
            // a failure in Caught does not escape into the projectile's hit handling.
            bool spent = false;
            shot.m_onHit = delegate (Collider met, Vector3 point, bool water)
            {
                if (spent)
                {
                    return;
                }
                spent = true;
                try
                {
                    Caught(player, item, met, point, water);
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("the binding chain slipped", ex);
                }
            };
            return true;
        }

        private void Caught(Player player, ItemDrop.ItemData item, Collider met, Vector3 point, bool water)
        {
            if (player == null || player.IsDead() || item == null)
            {
                return;
            }
            // The bite effect plays at the impact point even when nothing is bound.
            NaudLooks.Show(this.Bite, point, 0.8f, NaudLooks.BindTone);
            Character foe = LegendKit.Struck(met);
            if (water || foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe))
            {
                return;
            }
            float lash = LegendKit.Roll(player, item, this.Share);
            Naudfjotrar.Quietly(player, item, foe, Naudfjotrar.Lash(lash), 0f, this.Stagger, default(Vector3));
            // The same hold is used for the pin and the tether, so the chain lasts exactly as long
            // as the foe is held.
            float hold = foe.IsBoss() ? this.BossHold : this.Hold;
            Naudfjotrar.Send(foe, 1, hold);
            Naudfjotrar.Tether(player, foe, 1, hold);
            NaudLooks.Show(this.Sound, foe.GetCenterPoint(), 1f, NaudLooks.BindTone);
            LegendKit.Say(player, "legend_naudfjotrar_bind", foe.GetHoverName(), hold.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The range is shown with growth applied, while the hold times are the base values.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T(
                "legend_power_naudfjotrar_bind",
                Mathf.RoundToInt(this.Range * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * this.Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
                this.Hold.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                this.BossHold.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Eir's chain: a line drawn to a friend or to yourself that heals what it holds
    /// for as long as it is held.
    /// </summary>
    internal sealed class EirsChain
    {
        internal float Range = 30f;
        internal float Lasts = 8f;
        internal float Every = 1f;
        /// <summary>
        /// Heal is a fraction of the target's maximum health per tick, and Flat is added on top of
        /// it.
        /// </summary>
        internal float Heal = 0.025f;
        internal float Flat = 3f;
        internal float Stamina = 18f;
        internal float Cooldown = 16f;

        internal string Mend = "vfx_Potion_health_medium";
        internal string Bloom = "vfx_HealthUpgrade";
        internal string Sound = "sfx_frozenking_chainflurry_chain";

        private float _readyAt;

        internal bool Ready
        {
            get { return Time.time >= _readyAt; }
        }

        internal float Wait
        {
            get { return Mathf.Max(0.1f, _readyAt - Time.time); }
        }

        /// <summary>
        /// Resets the cooldown and returns the line for the item's description.
        /// </summary>
        internal string Forge()
        {
            _readyAt = 0f;
            return ", Eir's chain on a friend or on yourself for " + Mathf.RoundToInt(Lasts).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// The one the line is drawn to: crouching puts it on yourself, otherwise
        /// the nearest tamed beast or other player in front of the eye.
        /// </summary>
        internal Character Friend(Player player, ItemDrop.ItemData item)
        {
            if (player == null)
            {
                return null;
            }
            // Crouching always targets yourself, skipping the cast.
            if (player.IsCrouching())
            {
                return player;
            }
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            float reach = Range * LegendGrowth.Reach(item);
            // A 0.6 m sphere cast along the view that collects every hit instead of stopping at
            // the first one, triggers included.
            RaycastHit[] hits = Physics.SphereCastAll(eye.position, 0.6f, eye.forward, reach, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide);
            Character best = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                Character who = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                if (who == null || who == player || who.IsDead())
                {
                    continue;
                }
                // Only other players and tamed creatures count; anything else in the path is
                // ignored.
                if (!who.IsPlayer() && !who.IsTamed())
                {
                    continue;
                }
                // The closest qualifying hit wins; if none qualifies the result is null, and Link
                // then falls back to the player.
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = who;
                }
            }
            return best;
        }

        internal bool Link(Player player, ItemDrop.ItemData item, Legend legend, Character friend)
        {
            if (player == null || item == null || player.IsDead())
            {
                return false;
            }
            if (!this.Ready)
            {
                LegendKit.Say(player, "legend_naudfjotrar_mend_rest", Mathf.CeilToInt(this.Wait));
                return false;
            }
            if (!player.HaveStamina(this.Stamina))
            {
                LegendKit.Say(player, "legend_naudfjotrar_tired", Mathf.RoundToInt(this.Stamina));
                return false;
            }
            // A null or dead friend falls back to the caster.
            Character who = friend != null && !friend.IsDead() ? friend : player;
            player.UseStamina(this.Stamina);
            this._readyAt = Time.time + this.Cooldown;
            // The duration is kept within 1–30 s whatever Lasts is set to.
            float lasts = Mathf.Clamp(this.Lasts, 1f, 30f);
            Naudfjotrar.Tether(player, who, 2, lasts);
            NaudLooks.Show(this.Bloom, who.transform.position, LegendFx.Big(0.8f, 1.1f), NaudLooks.MendTone);
            NaudLooks.Show(this.Sound, who.GetCenterPoint(), 1f, NaudLooks.MendTone);
            // Healing runs as a coroutine, so Link returns before any heal lands.
            Supporters.Run(Mending(player, item, who, lasts));
            if (who == player)
            {
                LegendKit.Say(player, "legend_naudfjotrar_mend_self");
            }
            else
            {
                LegendKit.Say(player, "legend_naudfjotrar_mend", who.GetHoverName());
            }
            Plugin.Detail("Supporter legendaries: Eir's chain holds " + who.GetHoverName() + " for " + Mathf.RoundToInt(lasts) + " s.");
            return true;
        }

        private IEnumerator Mending(Player player, ItemDrop.ItemData item, Character who, float lasts)
        {
            float until = Time.time + lasts;
            // Ticks are spaced at least 0.25 s and at most 5 s apart.
            float every = Mathf.Clamp(this.Every, 0.25f, 5f);
            // The link snaps only 6 m beyond the cast reach: with Range 30 and a growth factor of
            // 1, that is 36 m.
            float reach = Range * LegendGrowth.Reach(item) + 6f;
            int tick = 0;
            while (Time.time < until)
            {
                if (player == null || player.IsDead() || who == null || who.IsDead())
                {
                    yield break;
                }
                // A chain on yourself never snaps on distance.
                if (who != player && (who.transform.position - player.transform.position).sqrMagnitude > reach * reach)
                {
                    LegendKit.Say(player, "legend_naudfjotrar_mend_snapped");
                    yield break;
                }
                // With 200 max health, each tick heals 200 × 0.025 + 3 = 8; the result is never
                // below 1.
                float amount = Mathf.Max(1f, who.GetMaxHealth() * this.Heal + this.Flat);
                // The flag passed to Heal and the mend effect both fire only on even ticks.
                who.Heal(amount, tick % 2 == 0);
                if (tick % 2 == 0)
                {
                    NaudLooks.Show(this.Mend, who.transform.position, 0.7f, NaudLooks.MendTone);
                }
                tick++;
                // The first heal lands at once, so Lasts 8 with Every 1 gives about eight heals,
                // depending on frame timing.
                yield return new WaitForSeconds(every);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The shown percentage leaves out Flat: 8 s at one tick a second gives 8 × 0.025 × 100
            // = 20.
            float ticks = Mathf.Max(1f, this.Lasts / Mathf.Max(0.25f, this.Every));
            return Loc.T(
                "legend_power_naudfjotrar_mend",
                Mathf.RoundToInt(this.Heal * 100f * ticks).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(this.Lasts).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
