/*
 * Turns a killed body into an area blow. Burst applies a short cooldown and a once-per-body check,
 * works out a damage pool from the corpse's max health, and starts the Open coroutine through
 * Supporters.Run. Open plays the effects and waits 0.08 seconds. It then strikes every character
 * that OdinsTwinBlades.Around finds within the reach-scaled radius, except the corpse, each with
 * its own skill-rolled share of the pool. _done and _readyAt carry over between bursts, and Forge
 * and Forget clear the set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class RidillOpened
    {
        internal float Radius = 12f;
        /// <summary>
        /// Fraction of the corpse's max health that becomes the pool.
        /// </summary>
        internal float Share = 0.15f;
        /// <summary>
        /// Multiplier on the item's Might that sets the lowest pool.
        /// </summary>
        internal float Floor = 0.6f;
        internal float Cap = 600f;
        internal float Push = 55f;
        internal float Stagger = 2f;
        internal float Cooldown = 0.4f;
        internal string Look = "fx_Fader_CorpseExplosion";
        internal string Ring = "fx_DvergerMage_Nova_ring";
        internal string Gore = "vfx_BloodDeath";
        internal string Sound = "sfx_jotunwarrior_impact_flesh";

        /// <summary>
        /// Instance ids of bodies already opened.
        /// </summary>
        private readonly HashSet<int> _done = new HashSet<int>();
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f; _done.Clear();
            return ", and a knife or backstab kill opens the body out to " +
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m for a share of what it could hold";
        }

        internal void Forget() { _done.Clear(); }

        internal void Burst(Player player, ItemDrop.ItemData item, Legend legend, Character corpse)
        {
            if (player == null || item == null || corpse == null) return;
            if (player.IsDead() || Time.time < _readyAt) return;
            // A body is opened once; the list is cleared past a high-water
            // mark rather than left to grow.
            if (_done.Count > 96) _done.Clear();
            // HashSet.Add returns false for an id already present, so a second Burst on the same
            // body stops here before the cooldown is touched.
            if (!_done.Add(corpse.GetInstanceID())) return;
            _readyAt = Time.time + Mathf.Max(0f, Cooldown);

            float cap = Mathf.Max(0f, corpse.GetMaxHealth());
            float floor = LegendKit.Might(item) * Mathf.Max(0f, Floor);
            // The pool is what the body was worth, never the bar the player
            // happens to be carrying, and never below the item's own floor so
            // a small kill still opens the nearest body rather than nothing.
            float amount = Mathf.Min(Mathf.Max(0f, Cap), Mathf.Max(floor,
                cap * Mathf.Clamp(Share, 0f, 1f)));
            Supporters.Run(Open(player, item, legend, corpse.GetCenterPoint(), corpse, amount));
        }

        private IEnumerator Open(Player player, ItemDrop.ItemData item, Legend legend, Vector3 middle,
            Character corpse, float amount)
        {
            float wide = Radius * LegendGrowth.Reach(item);
            Ridill.Show(Look, middle, LegendFx.Big(0.6f, 0.9f), Ridill.Heart);
            // The ring is scaled by wide / 8, so it grows with the radius.
            Ridill.Show(Ring, middle, LegendFx.Big(0.7f, 1.1f) * wide / 8f, Ridill.Heart);
            Ridill.Show(Sound, middle);

            yield return new WaitForSeconds(0.08f);
            // If the player has died or is gone after the wait, the blow is dropped.
            if (player == null || item == null || player.IsDead()) yield break;

            List<Character> hit = new List<Character>(16);
            OdinsTwinBlades.Around(player, middle, wide, hit);
            foreach (Character who in hit)
            {
                if (who == corpse) continue;
                // Each target gets its own rounded roll of the pool, using the player's random
                // skill factor.
                float mine = Mathf.Round(amount * player.GetRandomSkillFactor(item.m_shared.m_skillType));
                JarlPowers.Strike(player, item, who, Ridill.Point(legend, mine), Push, Stagger,
                    who.transform.position - middle);
                Ridill.Show(Gore, who.GetCenterPoint(), 0.7f, Ridill.Heart);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The radius shown already includes the item's reach growth.
            return Loc.T("legend_power_ridill_opened",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Share * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cap).ToString(CultureInfo.InvariantCulture));
        }
    }
}
