/*
 * Holds two powers of the heart blade. ReginsCut is a secondary thrust that picks the
 * lowest-health character in a cone ahead of the player. If that target's health fraction is at or
 * below a threshold that rises with stored hearts, it executes with a multiplied blow and refunds
 * stamina; otherwise it strikes normally. TakingTheHeart is the heart store: Forge reshapes the
 * item's damage and clears the count, Take adds one heart per call up to Cap, Spend empties the
 * store, and Struck spills every heart when one hit costs enough health. ReginsCut reads the store
 * through Ridill.HeartsOf, so its threshold moves as hearts are taken and spent.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ReginsCut
    {
        internal float Share = 0.55f;
        internal float Reach = 2.6f;
        internal float Angle = 40f;
        /// <summary>
        /// Base execute threshold as a fraction of health; PerHeart adds to it for each stored
        /// heart.
        /// </summary>
        internal float Below = 0.25f;
        internal float PerHeart = 0.03f;
        /// <summary>
        /// Multiplier on Share for an execute, never used below one.
        /// </summary>
        internal float Execute = 4.5f;
        internal float Push = 20f;
        internal float Stagger = 1.5f;
        internal float Cooldown = 0.8f;
        internal string Look = "fx_backstab";
        internal string Sound = "sfx_backstab";
        internal string Kill = "fx_crit";
        internal string KillSound = "sfx_crit";

        /// <summary>
        /// Earliest time Cut may fire again.
        /// </summary>
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", a low secondary thrust that executes anything below " +
                Mathf.RoundToInt(Below * 100f).ToString(CultureInfo.InvariantCulture) +
                " per cent and pays its stamina back";
        }

        // The threshold rises with the hearts in the blade, so a full bar and
        // a spent one are not the same stroke.
        internal float Threshold(Legend legend)
        {
            TakingTheHeart hearts = Ridill.HeartsOf(legend);
            int would = hearts != null ? hearts.Held : 0;
            // With Below 0.25, PerHeart 0.03 and 5 hearts the threshold is 0.25 + 0.15 = 0.40;
            // Clamp01 keeps it within 0..1, and a missing store counts as zero hearts.
            return Mathf.Clamp01(Below + Mathf.Max(0f, PerHeart) * would);
        }

        internal void Cut(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead()) return;
            if (Time.time < _readyAt)
            {
                LegendKit.Say(player, "legend_ridill_cooling", Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            // The cooldown starts even when nothing is found in front, so a miss still costs the
            // wait.
            _readyAt = Time.time + Mathf.Max(0.1f, Cooldown);

            Vector3 forward = OdinsRavens.Flat(player.transform.forward);
            // The search sphere sits 0.55 of Reach ahead at chest height, with a radius of 0.75
            // Reach times item reach; at Reach 2.6 and factor 1 that is 1.43 m ahead and 1.95 m
            // wide.
            Vector3 center = player.transform.position + forward * Reach * 0.55f + Vector3.up * 0.7f;
            List<Character> hit = new List<Character>(8);
            OdinsTwinBlades.Around(player, center, Reach * 0.75f * LegendGrowth.Reach(item), hit);
            Character prey = null;
            // low starts at 2, above a full-health fraction of 1, so the first character in the
            // cone replaces it.
            float low = 2f;
            foreach (Character who in hit)
            {
                Vector3 toward = OdinsRavens.Flat(who.transform.position - player.transform.position);
                // Characters more than Angle degrees off the flat facing are skipped; Angle is
                // clamped to 10..180.
                if (Vector3.Angle(forward, toward) > Mathf.Clamp(Angle, 10f, 180f)) continue;
                float pct = who.GetHealthPercentage();
                if (pct < low) { low = pct; prey = who; }
            }
            if (prey == null) return;
            Vector3 dir = prey.transform.position - player.transform.position;

            // The comparison is inclusive, so a target exactly at the threshold is executed.
            if (low <= Threshold(legend))
            {
                // Share 0.55 times Execute 4.5 rolls on 2.475, and the execute also doubles push
                // and stagger.
                float killing = LegendKit.Roll(player, item, Share * Mathf.Max(1f, Execute));
                JarlPowers.Strike(player, item, prey, Ridill.Point(legend, killing),
                    Push * 2f, Stagger * 2f, dir);
                Ridill.Show(Kill, prey.GetCenterPoint(), 1f, Ridill.Heart);
                Ridill.Show(KillSound, prey.GetCenterPoint());
                // A clean cut hands back the stamina the thrust cost.
                float spent = item.m_shared.m_secondaryAttack != null ?
                    item.m_shared.m_secondaryAttack.m_attackStamina : 0f;
                // No refund is given when the item has no secondary attack or its stamina cost is
                // zero.
                if (spent > 0f) player.AddStamina(spent);
                LegendKit.Say(player, "legend_ridill_cut", prey.GetHoverName());
            }
            else
            {
                float amount = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, prey, Ridill.Point(legend, amount), Push, Stagger, dir);
                Ridill.Show(Look, prey.GetCenterPoint(), 0.8f, Ridill.Heart);
                Ridill.Show(Sound, prey.GetCenterPoint());
            }
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // The threshold shown reflects the hearts held when the text is built.
            return Loc.T("legend_power_ridill_cut",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Threshold(legend) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share * Mathf.Max(1f, Execute))
                    .ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class TakingTheHeart
    {
        /// <summary>
        /// Read through Cap, which clamps it to 1..8.
        /// </summary>
        internal int Most = 8;
        /// <summary>
        /// Speed-up per heart used by Quicker, clamped to 0..0.2.
        /// </summary>
        internal float Speed = 0.05f;
        /// <summary>
        /// Fraction of max health that a single hit must take to spill the hearts.
        /// </summary>
        internal float Heavy = 0.18f;
        /// <summary>
        /// Share of the keener damage that slash keeps.
        /// </summary>
        internal float Edge = 0.35f;
        internal string Look = "vfx_BloodHit";
        internal string Sound = "sfx_weapons_blood_enable";
        internal string Spill = "vfx_BloodDeath";
        internal string SpillSound = "sfx_jotunwarrior_impact_flesh";

        private int _held;

        internal int Held { get { return _held; } }
        internal int Cap { get { return Mathf.Clamp(Most, 1, 8); } }
        /// <summary>
        /// With Speed 0.05 and 4 hearts, Quicker is 1 + 0.2 = 1.2.
        /// </summary>
        internal float Quicker { get { return 1f + Mathf.Clamp(Speed, 0f, 0.2f) * _held; } }

        internal string Forge(ItemDrop.ItemData.SharedData shared)
        {
            _held = 0;
            if (shared != null)
            {
                // The keener of the two edges becomes the point, and the slash
                // keeps only a share of it.
                HitData.DamageTypes damages = shared.m_damages;
                // Pierce 20 with slash 40 becomes pierce 40 and slash round(40 × 0.35) = 14;
                // running Forge again gives the same result, because pierce already holds the
                // larger value.
                float keen = Mathf.Max(damages.m_pierce, damages.m_slash);
                damages.m_pierce = keen;
                damages.m_slash = Mathf.Round(keen * Mathf.Clamp01(Edge));
                // The edited copy is written back so the change lands on the item's shared data.
                shared.m_damages = damages;
            }
            return ", and every kill stores a heart on the blade, " +
                Cap.ToString(CultureInfo.InvariantCulture) + " at most, each one quicker and hungrier";
        }

        internal void Forget() { _held = 0; }

        internal void Take(Player player)
        {
            // At Cap, Take returns early with no effect or message.
            if (player == null || _held >= Cap) return;
            _held++;
            Vector3 hand = OdinsTwinBlades.HandOf(player, false);
            Ridill.Hand(Look, hand, Ridill.Heart);
            Ridill.Show(Sound, hand);
            if (_held >= Cap) LegendKit.Say(player, "legend_ridill_hearts_full", _held);
            else LegendKit.Say(player, "legend_ridill_heart", _held, Cap);
        }

        internal int Spend()
        {
            // Returns the count held before emptying, which sets the length of a FafnirsBlood run.
            int held = _held;
            _held = 0;
            return held;
        }

        // A hit that bites spills what is stored.
        internal void Struck(Player player, float lost)
        {
            if (player == null || _held <= 0) return;
            // With 100 max health and Heavy 0.18, one hit must take 18 or more to spill; smaller
            // hits leave the hearts in place.
            if (lost < player.GetMaxHealth() * Mathf.Clamp(Heavy, 0.02f, 1f)) return;
            int spilled = _held;
            _held = 0;
            Ridill.Show(Spill, player.GetCenterPoint(), 0.8f, Ridill.Heart);
            Ridill.Show(SpillSound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_ridill_spilled", spilled);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows the current and maximum hearts, and Speed as a percentage per heart.
            return Loc.T("legend_power_ridill_hearts", _held.ToString(CultureInfo.InvariantCulture),
                Cap.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Speed * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
