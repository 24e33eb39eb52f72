/*
 * Builds the chain hook and runs it from throw to landing. Forge resets the cooldown, picks the
 * tint and clones and tunes the hook projectile into Made. Throw needs that projectile, so Forge
 * must run first; it spends stamina, fires the shot and attaches Caught as its hit callback.
 * Caught lays a mark through OdinsChains.Lay and then either hauls a light foe or starts the Reel
 * coroutine. Reel moves the holder frame by frame. The cooldown stamp _next and the prefab Made
 * are the only state shared between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    // The chain hook on the pair's secondary attack. Odin's hand flings a hook
    // that marks what it takes hold of. A light foe is hauled to the holder's
    // feet. For a boss, a heavy foe or bare ground, the holder reels along the
    // chain to it instead.
    internal sealed class ChainHook
    {
        /// <summary>
        /// Base throw reach in metres, multiplied by LegendGrowth.Reach(item) at throw time; at
        /// Speed 55 the shot lives 42 / 55 + 0.05 ≈ 0.81 s.
        /// </summary>
        internal float Reach = 42f;
        internal float Speed = 55f;
        internal float Share = 0.2f;
        /// <summary>
        /// Compared with the foe's Rigidbody mass; a foe above it is reeled to rather than hauled.
        /// </summary>
        internal float Heavy = 60f;
        internal float Pull = 200f;
        /// <summary>
        /// Reel speed in metres per second; Reel never uses less than 4.
        /// </summary>
        internal float Zip = 24f;
        internal float Stamina = 14f;
        internal float Cooldown = 1.2f;
        internal string Link = "Projectile_GrapplingHook";
        internal string Cast = "vfx_lightningstaff_fire";
        internal string Fly = "sfx_frozenking_chainflurry_fly";
        internal string Bite = "fx_lightningstaffprojectile_hit";
        internal Color Tone = new Color(0.42f, 0.66f, 1f, 1f);
        internal GameObject Made;
        /// <summary>
        /// Time.time after which the next throw is allowed; zero after Forge, so the first throw is
        /// ready at once.
        /// </summary>
        private float _next;

        internal string Forge(Legend legend)
        {
            _next = 0f;
            BoundBlades pair = LegendLibrary.StateOf<BoundBlades>(legend, "bound_blades");
            // Takes the bound_blades pair's FetterHalo when that state exists, otherwise the
            // legend's halo colour.
            Tone = pair != null ? pair.FetterHalo : legend.HaloColour;
            Made = LegendKit.Clone(legend.Prefab + "_ChainHook", Link, Tone, 2f, 2.5f);
            // On a failed clone Made stays null, so every later Throw returns false.
            if (Made == null) return "";
            Projectile p = Made.GetComponent<Projectile>();
            // No area damage, a light 0.4 gravity, no drag, a 0.35 ray radius, no lingering after
            // any hit and no knockback from the shot itself.
            p.m_aoe = 0f;
            p.m_gravity = 0.4f;
            p.m_drag = 0f;
            p.m_rayRadius = 0.35f;
            p.m_stayAfterHitStatic = false;
            p.m_stayAfterHitDynamic = false;
            p.m_attackForce = 0f;
            // The forged text rounds the base Reach, not the grown reach that Describe shows.
            return ", and the secondary attack throws the chain hook " + Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture) + " m";
        }

        // Throws the hook from the blade hand along the aim. This costs
        // stamina.
        internal bool Throw(Player player, ItemDrop.ItemData item)
        {
            if (Made == null || player == null || item == null || player.IsDead() || Time.time < _next) return false;
            // Stamina is checked before the cooldown is set, so a tired attempt does not start the
            // cooldown.
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_odins_twinblades_tired");
                return false;
            }
            // Cooldown and stamina are committed before Shoot, and stay committed even if Shoot
            // returns null below.
            _next = Time.time + Cooldown;
            player.UseStamina(Stamina);
            Vector3 hand = OdinsTwinBlades.BladeHand(player, true);
            Vector3 aim = player.GetAimDir(hand);
            // A near-zero aim falls back to the body's forward, so Normalize always gets a usable
            // vector.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float reach = Reach * LegendGrowth.Reach(item);
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_lightning = LegendKit.Roll(player, item, Share);
            // Spawns 0.5 m ahead of the hand; a lifetime of reach / Speed + 0.05 lets the shot fly
            // roughly the grown reach.
            Projectile shot = LegendKit.Shoot(Made, player, item, hand + aim * 0.5f, aim, Speed, damage, 0f, reach / Speed + 0.05f);
            if (shot == null) return false;
            // The visual chain outlives the shot by 0.35 s, and Follow keeps its far end on the
            // flying hook.
            LegendChain chain = LegendChain.Link(player, hand, null, hand, reach / Speed + 0.4f, Tone, 0.07f);
            chain.Follow = shot.transform;
            chain.Jitter = 0.02f;
            OdinsTwinBlades.Hand(Cast, hand);
            OdinsTwinBlades.Show(Fly, hand);
            // The callback captures player and item, so Caught runs against the thrower even after
            // this method returns.
            shot.m_onHit = delegate (Collider hit, Vector3 point, bool water) { Caught(player, item, hit, point, water); };
            return true;
        }

        // What the hook reads as it lands. A foe is marked and hauled to the
        // holder's feet. If it is a boss or weighs too much, the holder reels
        // to it. On bare ground, the holder reels to the ground.
        private void Caught(Player player, ItemDrop.ItemData item, Collider hit, Vector3 point, bool water)
        {
            // Water hits and a dead or missing holder end the landing with no effect at all.
            if (player == null || player.IsDead() || item == null || water || hit == null) return;
            OdinsTwinBlades.Show(Bite, point);
            Character foe = LegendKit.Struck(hit);
            if (foe != null)
            {
                // The bite effect has already played, but a dead or friendly target gets no mark
                // or pull.
                if (foe.IsDead() || !LegendPowers.Foe(player, foe)) return;
                // The mark is laid before the pull-or-reel choice, so both outcomes count toward
                // the chains.
                OdinsChains.Lay(foe);
                Rigidbody body = foe.GetComponent<Rigidbody>();
                // A foe with no Rigidbody counts as light unless it is a boss.
                if (foe.IsBoss() || (body != null && body.mass > Heavy))
                {
                    Supporters.Run(Reel(player, foe.transform.position, 1.8f));
                    LegendKit.Say(player, "legend_odins_twinblades_hook_self");
                    return;
                }
                // The haul target is 1.6 m ahead of the holder along the flattened facing.
                Vector3 spot = player.transform.position + JarlPowers.Flat(player.transform.forward, Vector3.forward) * 1.6f;
                LegendChain.Link(player, player.GetCenterPoint(), foe, foe.GetCenterPoint(), 0.6f, Tone, 0.07f);
                // Empty damage types make the haul a pull with no extra hit.
                OdinsTwinBlades.Haul(player, item, foe, spot, Pull, new HitData.DamageTypes());
                LegendKit.Say(player, "legend_odins_twinblades_hook_foe");
                return;
            }
            // A non-character hit reels the holder to the point, stopping 1.1 m short.
            Supporters.Run(Reel(player, point, 1.1f));
        }

        // The zip to where the hook landed. It stops short of that point by
        // stop.
        private IEnumerator Reel(Player player, Vector3 to, float stop)
        {
            Vector3 start = player.transform.position;
            Vector3 off = to - start;
            // For a target 10 m away with stop 1.8, span is 8.2; anything under 1 m leaves the
            // holder in place.
            float span = off.magnitude - stop;
            if (span < 1f) yield break;
            off.Normalize();
            Vector3 end = start + off * span;
            // With Zip 24, 8.2 m takes 8.2 / 24 ≈ 0.34 s, always kept between 0.12 and 1.2 s.
            float time = Mathf.Clamp(span / Mathf.Max(4f, Zip), 0.12f, 1.2f);
            LegendChain line = LegendChain.Link(player, player.GetCenterPoint(), null, to, time + 0.2f, Tone, 0.07f);
            line.Jitter = 0.01f;
            line.Sag = 0.05f;
            Quaternion turn = Quaternion.LookRotation(JarlPowers.Flat(off, player.transform.forward), Vector3.up);
            Vector3 was = start;
            float gone = 0f;
            while (gone < time)
            {
                if (player == null || player.IsDead()) yield break;
                gone += Time.deltaTime;
                // Adds a sine hop that peaks at 0.6 m halfway and returns to zero at the end.
                Vector3 spot = Vector3.Lerp(start, end, Mathf.Clamp01(gone / time)) + Vector3.up * (Mathf.Sin(Mathf.Clamp01(gone / time) * Mathf.PI) * 0.6f);
                // The sweep runs at chest height from the last spot, so a wall stops the reel at
                // the last clear position.
                if (Physics.Linecast(was + Vector3.up * 0.9f, spot + Vector3.up * 0.9f, OdinsRavens.Solid, QueryTriggerInteraction.Ignore)) break;
                OdinsRavens.Land(player, spot, turn);
                was = spot;
                yield return null;
            }
            // Settles on the last reached spot, which is end when the loop ran out without a
            // blocked sweep.
            if (player != null && !player.IsDead()) OdinsRavens.Land(player, was, turn);
        }

        /// <summary>
        /// Shows grown reach, damage as Might times Share, and the stamina cost.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_odins_chain_hook", new object[]
            {
                Mathf.RoundToInt(Reach * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture)
            });
        }
    }
}
