/*
 * Throws seeking knives from a limited hand. Forge clones a projectile prefab into Made and sets
 * up its flight. Loose throws a knife when the cooldown allows and one is in hand, bending it
 * toward the weakest character in a cone and adding a LegendSeeker to keep steering. _out holds
 * one return time per knife in flight, so InHand is the clamped Most minus that count, and Tick
 * drops the timers that have passed. A knife's first hit calls Struck, which adds a blow that
 * grows as the target's health falls and passes a killed foe to the RidillOpened burst.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class HeartSeeker
    {
        /// <summary>
        /// Damage share passed to LegendKit.Roll for each throw.
        /// </summary>
        internal float Share = 0.42f;
        /// <summary>
        /// Scales the follow-up blow in Struck by the fraction of health the target is missing.
        /// </summary>
        internal float Gain = 1.2f;
        internal float Speed = 34f;
        internal float Range = 24f;
        internal float Cone = 40f;
        internal float Turn = 7f;
        internal float Cooldown = 0.3f;
        internal int Most = 3;
        /// <summary>
        /// Seconds before a thrown knife counts as back in the hand, clamped to 0.5..30.
        /// </summary>
        internal float Back = 4.5f;
        internal float Scale = 1.3f;
        internal float Spin = 1440f;
        internal float Push = 12f;
        internal string Source = "projectile_splitner_blood";
        internal string Cast = "sfx_knife_swing";
        internal string Hit = "vfx_BloodHit";
        internal string Catch = "fx_TickBloodHit";

        /// <summary>
        /// Stays null until Forge succeeds; while it is null, Loose does nothing and Describe
        /// returns an empty string.
        /// </summary>
        internal GameObject Made;
        /// <summary>
        /// One return time per knife in flight, expired by Tick.
        /// </summary>
        private readonly List<float> _out = new List<float>(4);
        private float _next;

        internal int InHand
        {
            // Most 3 with two knives out leaves 1; the outer Max keeps the count from going
            // negative if Most is lowered below the number already out.
            get { return Mathf.Max(0, Mathf.Clamp(Most, 1, 8) - _out.Count); }
        }

        internal string Forge(Legend legend)
        {
            // Without a cloned knife there is nothing to throw, so nothing is
            // promised.
            _next = 0f; _out.Clear();
            Made = LegendKit.Clone(legend.Prefab + "_Knife", Source, Ridill.Oil, 1.6f, 1.8f);
            if (Made == null) return "";
            Projectile shot = Made.GetComponent<Projectile>();
            // With no gravity or drag the knife flies straight at Speed unless a LegendSeeker
            // steers it, and it does not stay in whatever it hits.
            shot.m_gravity = 0f; shot.m_drag = 0f; shot.m_aoe = 0f;
            shot.m_rayRadius = 0.25f; shot.m_stayAfterHitStatic = false;
            shot.m_stayAfterHitDynamic = false; shot.m_canHitWater = false;
            Made.transform.localScale = Vector3.one * Scale;
            // dressed reports whether Reclothe gave the knife its model; when it did not, the text
            // adds the plain-blade note.
            bool dressed = Ridill.Reclothe(Made, legend, Spin);
            return ", a thrown knife that turns in the air toward whatever is closest to dying, " +
                Mathf.Clamp(Most, 1, 8).ToString(CultureInfo.InvariantCulture) + " of them in the hand" +
                (dressed ? "" : " (flying as a plain blade until the bundle carries its model)");
        }

        internal void Forget() { _out.Clear(); }

        // Thrown knives come back to the hand once their time is up.
        internal void Tick(Player player)
        {
            if (_out.Count == 0) return;
            // Emptiness is read before returned knives are removed, so the return message only
            // plays when the hand had been empty.
            bool empty = InHand == 0;
            // RemoveAll drops every timer that has passed; if none passed, or there is no player,
            // no effect is shown.
            if (_out.RemoveAll(at => Time.time >= at) <= 0 || player == null) return;
            Ridill.Show(Catch, OdinsTwinBlades.HandOf(player, false), 0.6f, Ridill.Heart);
            if (empty) LegendKit.Say(player, "legend_ridill_back");
        }

        // A seeking knife finds one body and follows it, and falls back to a
        // plain straight shot when there is nothing to turn toward.
        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead()) return;
            if (Time.time < _next || InHand <= 0) return;
            // Throws are kept at least 0.05 seconds apart, even with Cooldown set to zero.
            _next = Time.time + Mathf.Max(0.05f, Cooldown);

            Vector3 start = player.GetCenterPoint() + Vector3.up * 0.25f;
            Vector3 aim = player.GetAimDir(start);
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float range = Range * LegendGrowth.Reach(item);
            Character prey = Ridill.Weakest(player, start, aim, range, Mathf.Clamp(Cone, 5f, 90f));
            Vector3 course = aim;
            if (prey != null)
            {
                Vector3 seen = (prey.GetCenterPoint() - start).normalized;
                // The opening course leans only 35% of the way from the aim toward the prey, and
                // the seeker's turning does the rest.
                course = Vector3.Slerp(aim, seen, 0.35f).normalized;
            }

            float amount = LegendKit.Roll(player, item, Share);
            Projectile shot = LegendKit.Shoot(Made, player, item, start + course * 0.7f, course, Speed,
                Ridill.Point(legend, amount), Push, range / Speed + 0.35f);
            if (shot == null) return;
            // The item's backstab bonus is copied onto the knife, never below one.
            shot.m_backstabBonus = Mathf.Max(1f, item.m_shared.m_backstabBonus);
            if (prey != null)
            {
                LegendSeeker steer = shot.gameObject.AddComponent<LegendSeeker>();
                steer.Prey = prey;
                steer.Turn = Mathf.Clamp(Turn, 0.5f, 30f);
                steer.Speed = Speed;
            }
            // The knife counts as out whether or not it hits, and returns after Back seconds.
            _out.Add(Time.time + Mathf.Clamp(Back, 0.5f, 30f));
            // bit makes the hit callback call Struck only once for each knife.
            bool bit = false;
            shot.m_onHit = delegate(Collider met, Vector3 point, bool water)
            {
                if (bit) return;
                bit = true;
                Struck(player, item, legend, met, point);
            };
            Ridill.Show(Cast, start);
        }

        private void Struck(Player player, ItemDrop.ItemData item, Legend legend, Collider met, Vector3 point)
        {
            if (player == null || item == null) return;
            Character who = LegendKit.Struck(met);
            // Anything that is not a character, or is not a foe of the player, gets no follow-up.
            if (who == null || !LegendPowers.Foe(player, who)) return;
            Ridill.Show(Hit, point, 0.8f, Ridill.Heart);
            // Only a living body takes the extra blow; one that the knife has
            // killed is opened instead.
            if (!who.IsDead() && who.GetHealth() > 0f)
            {
                // low is the missing fraction of health: at 25% health low is 0.75, so with Share
                // 0.42 and Gain 1.2 the extra roll uses 0.42 × 1.2 × 0.75 ≈ 0.38.
                float low = 1f - Mathf.Clamp01(who.GetHealthPercentage());
                float amount = LegendKit.Roll(player, item, Share * Mathf.Max(0f, Gain) * low);
                if (amount > 0f)
                    JarlPowers.Strike(player, item, who, Ridill.Point(legend, amount), 0f, 0f,
                        who.transform.position - player.transform.position);
            }
            // This is checked after the extra blow, so a kill by either the knife or the follow-up
            // opens the body; ?. skips the burst when the legend has no opened power.
            if (who.IsDead() || who.GetHealth() <= 0f)
                Ridill.OpenedOf(legend)?.Burst(player, item, legend, who);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Reports the knife count, the rounded throw damage from Might times Share, and Gain
            // as a percentage.
            return Loc.T("legend_power_ridill_seeker",
                Mathf.Clamp(Most, 1, 8).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
