/*
 * Holds the state and effects of four powers for twin blades. FetterTally counts chains on each
 * live foe and renews their life on every Lay; Take cashes the count in for extra damage and
 * forgets the foe. HangedStroke counts landed blows and, on every Every-th one, runs a delayed
 * coroutine that strikes around the target and can Lay a chain on the FetterTally passed in.
 * GallowsHaul throws everything near the player upward with a lightning strike, then after a delay
 * strikes the survivors with blunt. Damage comes from OdinsTwinBlades.Roll, area hits from
 * OdinsTwinBlades.Sphere, and Forge returns each power's text, resetting counters where there are
 * any.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    // The Fetter's chain tally. A struck foe remembers.
    internal sealed class BoundFoe
    {
        /// <summary>
        /// Chains on the foe, at most max(1, Marks).
        /// </summary>
        internal int Count;
        /// <summary>
        /// Time.time the chains last until; each Lay renews it.
        /// </summary>
        internal float Until;
    }

    internal sealed class FetterTally
    {
        /// <summary>
        /// Chains in a full tally, which applies Slow and makes Take show Reap.
        /// </summary>
        internal int Marks = 5;
        internal float Life = 8f;
        /// <summary>
        /// Roll factor per chain that Take pays out.
        /// </summary>
        internal float Bind = 0.10f;
        internal float Push = 24f;
        internal string Slow = "ImmobilizedLong";
        internal string Look = "fx_frozenking_chain_sparks";
        internal string Cut = "fx_chainlightning_spread";
        internal string Reap = "fx_frozenking_chainwhirl";

        // Keyed on the live Character, pruned of dead and expired foes
        // once it holds 24 of them.
        private readonly Dictionary<Character, BoundFoe> _bound = new Dictionary<Character, BoundFoe>();
        /// <summary>
        /// Scratch list for Sweep, since the dictionary can't be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Character> _stale = new List<Character>();

        internal string Forge(Legend legend)
        {
            _bound.Clear();
            return ", the Fetter lays up to " + Marks.ToString(CultureInfo.InvariantCulture)
                + " chains and the Wing cuts them";
        }

        internal void Forget() { _bound.Clear(); _stale.Clear(); }

        private void Sweep()
        {
            // Nothing is pruned below 24 entries, so dead or expired foes stay until then; Count
            // treats expired ones as zero anyway.
            if (_bound.Count < 24)
            {
                return;
            }
            _stale.Clear();
            foreach (KeyValuePair<Character, BoundFoe> kv in _bound)
            {
                // A destroyed Unity object compares equal to null here.
                if (kv.Key == null || kv.Key.IsDead() || Time.time > kv.Value.Until)
                {
                    _stale.Add(kv.Key);
                }
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                _bound.Remove(_stale[i]);
            }
            _stale.Clear();
        }

        internal int Count(Character who)
        {
            BoundFoe foe;
            // An entry past its Until counts as no chains.
            return who != null && _bound.TryGetValue(who, out foe) && Time.time <= foe.Until
                ? foe.Count : 0;
        }

        internal void Lay(Player player, ItemDrop.ItemData item, Character target)
        {
            if (player == null || item == null || target == null || target.IsDead())
            {
                return;
            }
            Sweep();
            BoundFoe foe;
            if (!_bound.TryGetValue(target, out foe))
            {
                foe = new BoundFoe();
                _bound[target] = foe;
            }
            // An expired tally starts again from 0 instead of adding to the old count.
            if (Time.time > foe.Until)
            {
                foe.Count = 0;
            }
            // Example with Marks 5: hits one to five give counts 1 to 5, and later hits keep it at
            // 5 while renewing Until.
            foe.Count = Mathf.Min(Mathf.Max(1, Marks), foe.Count + 1);
            foe.Until = Time.time + Life;
            OdinsTwinBlades.Show(Look, target.GetCenterPoint());
            // The last chain on is the one that holds.
            if (foe.Count >= Marks && !string.IsNullOrEmpty(Slow))
            {
                // The count stays at Marks, so every later Lay within Life applies Slow again.
                OdinsTwinBlades.Ail(target, Slow);
            }
            Plugin.Detail("Supporter legendaries: the Fetter laid chain " + foe.Count + " on " + target.m_name + ".");
        }

        // The second hand's payoff. Returns the bonus it added, and
        // forgets the foe so one full tally pays once.
        internal float Take(Player player, ItemDrop.ItemData item, Character target)
        {
            int laid = Count(target);
            if (laid <= 0 || player == null || item == null)
            {
                return 0f;
            }
            // The entry goes before the roll, so a second Take on the same foe finds nothing until
            // new chains are laid.
            _bound.Remove(target);
            OdinsTwinBlades.Show(laid >= Marks ? Reap : Cut, target.GetCenterPoint());
            Plugin.Detail("Supporter legendaries: the Wing cut " + laid + " chain(s) off " + target.m_name + ".");
            // Example: five chains at Bind 0.10 pass 0.5 to Roll.
            return OdinsTwinBlades.Roll(player, item, Bind * laid);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_odins_fetter", Marks.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Bind).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Bind * Marks).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }
    }

    // The Gallows. Strikes everything within Radius with lightning and
    // throws it upward, then after Delay strikes each one again with
    // blunt as it comes down.
    internal sealed class GallowsHaul
    {
        internal float Radius = 7f;
        internal float Share = 0.22f;
        internal float Fall = 0.34f;
        /// <summary>
        /// Force given to Sphere along Vector3.up, which throws the struck characters upward.
        /// </summary>
        internal float Lift = 190f;
        internal float Stamina = 26f;
        internal float Delay = 0.85f;
        internal string Cast = "fx_frozenking_chain_rush";
        internal string Hook = "fx_frozenking_chain_fury_ascending";
        internal string Land = "fx_frozenking_chain_ground_impact_1";

        /// <summary>
        /// Sphere fills this with the characters it hit; it is reused on every Haul.
        /// </summary>
        private readonly List<Character> _hauled = new List<Character>(16);

        internal string Forge(Legend legend)
        {
            return ", a secondary attack that hauls everything within "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m off the ground";
        }

        internal void Haul(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return;
            }
            float reach = LegendGrowth.Reach(item);
            Vector3 where = player.transform.position;
            OdinsTwinBlades.Show(Cast, where);

            HitData.DamageTypes bite = default(HitData.DamageTypes);
            bite.m_lightning = OdinsTwinBlades.Roll(player, item, Share);
            _hauled.Clear();
            OdinsTwinBlades.Sphere(player, item, bite, where, Radius * reach, Lift, Vector3.up, _hauled);
            for (int i = 0; i < _hauled.Count; i++)
            {
                OdinsTwinBlades.Show(Hook, _hauled[i].GetCenterPoint());
            }
            // Stamina is spent whether or not anything was hauled.
            if (Stamina > 0f)
            {
                player.UseStamina(Stamina);
            }
            if (_hauled.Count > 0)
            {
                // The coroutine gets a copy, because the next Haul clears _hauled while this drop
                // may still be waiting.
                Supporters.Run(Drop(player, item, new List<Character>(_hauled)));
            }
            Plugin.Detail("Supporter legendaries: the Gallows hauled " + _hauled.Count + " off the ground.");
        }

        // Set down, after the lift: a blunt blow on each one still alive.
        private IEnumerator Drop(Player player, ItemDrop.ItemData item, List<Character> hauled)
        {
            // The blunt damage is rolled when the drop lands, not at the haul.
            yield return new WaitForSeconds(Delay);
            if (player == null || player.IsDead() || item == null)
            {
                yield break;
            }
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            bite.m_blunt = OdinsTwinBlades.Roll(player, item, Fall);
            for (int i = 0; i < hauled.Count; i++)
            {
                Character c = hauled[i];
                // Characters killed or destroyed during the lift are skipped; the rest are struck
                // with no push, pointed down.
                if (c == null || c.IsDead())
                {
                    continue;
                }
                OdinsTwinBlades.Strike(player, item, c, bite, 0f, Vector3.down);
                OdinsTwinBlades.Show(Land, c.transform.position);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_odins_gallows",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Fall).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }

    // The hanged stroke. Every Every-th landed blow, chains gather behind
    // the target and after Delay strike everything around it, laying a
    // Fetter chain on it when Binds is set.
    internal sealed class HangedStroke
    {
        internal int Every = 4;
        internal float Delay = 0.5f;
        internal float Share = 0.38f;
        internal float Radius = 2.6f;
        internal float Push = 20f;
        internal bool Binds = true;
        internal string Look = "fx_frozenking_chain_rush";
        internal string Hit = "fx_lightningweapon_hit";

        /// <summary>
        /// Blows counted since the last stroke; reset by Forge and whenever a stroke fires.
        /// </summary>
        internal int Landed;

        internal string Forge(Legend legend)
        {
            Landed = 0;
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture)
                + "th blow the chains drag it back across";
        }

        internal void Land(Player player, ItemDrop.ItemData item, Character target, FetterTally tally)
        {
            Landed++;
            // The threshold is at least 2, so Every 1 still needs two blows. Landed is counted
            // before the null check, so a blow with a missing argument can reach the threshold
            // without firing; the next valid blow then fires.
            if (Landed < Mathf.Max(2, Every) || player == null || item == null || target == null)
            {
                return;
            }
            Landed = 0;
            Supporters.Run(Again(player, item, target, tally));
        }

        private IEnumerator Again(Player player, ItemDrop.ItemData item,
            Character target, FetterTally tally)
        {
            // The chains gather on the ground behind the thing.
            Vector3 where = target.transform.position - target.transform.forward * 1.1f;
            // The spot is fixed 1.1 m behind the way the target faced at the blow and set on the
            // ground when the zone system exists; only the gathering effect uses it.
            if (ZoneSystem.instance != null)
            {
                where.y = ZoneSystem.instance.GetGroundHeight(where);
            }
            OdinsTwinBlades.Show(Look, where);
            yield return new WaitForSeconds(Delay);

            // After the wait, the stroke is dropped if the player or the target has died or is
            // gone.
            if (player == null || player.IsDead() || item == null || target == null || target.IsDead())
            {
                yield break;
            }
            float reach = LegendGrowth.Reach(item);
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            // Slash is rolled after the delay, from the item as it is then.
            bite.m_slash = OdinsTwinBlades.Roll(player, item, Share);
            // Around the thing, not the point, or a thing that moved is
            // not struck.
            int struck = OdinsTwinBlades.Sphere(player, item, bite, target.GetCenterPoint(),
                Radius * reach, Push, Vector3.zero, null);
            OdinsTwinBlades.Show(Hit, target.GetCenterPoint());
            // Only the main target gets a chain, not the others struck.
            if (Binds && tally != null)
            {
                tally.Lay(player, item, target);
            }
            Plugin.Detail("Supporter legendaries: the hanged stroke came back across " + struck + ".");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_odins_stroke",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
