using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Shared state of the twin blade pair. OdinsChains binds foes to Odin's
    // hand. Each lash lays one mark on the struck foe, up to Marks, and tops
    // up its time. The dart, the reel and the hook all read the count back.
    internal static class OdinsChains
    {
        // Clears every foe's chain count.
        internal static void Forget()
        {
            // Both collections are static. This wipes marks for every player's pair at once.
            Bound.Clear();
            Stale.Clear();
        }

        // Once sixteen or more foes are held, drops entries whose foe is gone,
        // dead or past its time.
        private static void Sweep()
        {
            // Below sixteen entries nothing is dropped. Lapsed entries still read as zero through
            // Count until a sweep removes them.
            if (Bound.Count < 16) return;
            // Doomed keys are gathered first, because removing from Bound while enumerating it
            // would throw.
            Stale.Clear();
            foreach (KeyValuePair<Character, ChainCount> pair in Bound)
                if (pair.Key == null || pair.Key.IsDead() || Time.time > pair.Value.Until) Stale.Add(pair.Key);
            foreach (Character dropped in Stale)
                Bound.Remove(dropped);
            Stale.Clear();
        }

        // Marks on one Character while they last.
        internal static int Count(Character who)
        {
            ChainCount entry;
            // The cast to object tests the plain reference, so a destroyed Character still finds
            // its entry. Past Until, the count reads 0.
            return (object)who != null && Bound.TryGetValue(who, out entry) && Time.time <= entry.Until ? entry.Count : 0;
        }

        // Lays one mark and tops the time up. Returns the marks now on the foe.
        internal static int Lay(Character who)
        {
            if (who == null || who.IsDead()) return 0;
            Sweep();
            ChainCount entry;
            // A lapsed entry is replaced, so its marks restart from one rather than carrying over.
            if (!Bound.TryGetValue(who, out entry) || Time.time > entry.Until)
                entry = new ChainCount();
            // ChainCount is a class, so the edits below reach the stored entry.
            Bound[who] = entry;
            // The cap is at least one even when Marks is 0 or less. With Marks 5, a fifth and a
            // sixth lay both leave 5.
            entry.Count = Mathf.Min(Mathf.Max(1, Marks), entry.Count + 1);
            // Every lay resets the timer to a full Life from now, even when the count is already
            // at the cap.
            entry.Until = Time.time + Life;
            OdinsTwinBlades.Show(Look, who.GetCenterPoint());
            return entry.Count;
        }

        // Takes every mark the foe holds and lets it go. Returns the count it
        // held.
        internal static int Take(Character who)
        {
            int count = Count(who);
            // The entry is removed even when it had lapsed. The return is then 0.
            if ((object)who != null) Bound.Remove(who);
            return count;
        }

        // The marked foes inside the sphere.
        internal static List<Character> Held(Player player, Vector3 at, float radius, List<Character> into)
        {
            OdinsTwinBlades.Around(player, at, radius, into);
            // The walk runs backward so that RemoveAt does not skip the element that shifts down.
            for (int i = into.Count - 1; i >= 0; i--)
                if (Count(into[i]) <= 0) into.RemoveAt(i);
            return into;
        }

        private static readonly Dictionary<Character, ChainCount> Bound = new Dictionary<Character, ChainCount>();
        private static readonly List<Character> Stale = new List<Character>();
        internal static int Marks = 5;
        internal static float Life = 8f;
        internal static string Look = "fx_frozenking_chain_sparks";
    }

    // One foe's standing under the pair: the mark count and the time it lapses.
    internal sealed class ChainCount
    {
        internal int Count;
        internal float Until;
    }

    // A chain dart loosed from the blade hand. It is a lightning projectile
    // that lays a mark on the foe it strikes and lashes the foes nearest to
    // that foe.
    internal sealed class ChainDart
    {
        internal float Share = 0.22f;
        internal float Speed = 50f;
        internal float Range = 40f;
        internal int Lash = 2;
        internal float LashRange = 9f;
        internal float LashShare = 0.15f;
        internal float Pull = 70f;
        internal float Cooldown = 0.7f;
        internal int Marks = 5;
        internal float Life = 8f;
        internal string Source = "staff_lightning_projectile";
        internal string Cast = "vfx_lightningstaff_fire";
        internal string Spark = "fx_chainlightning_spread";
        internal string Hit = "fx_lightningweapon_hit";
        internal Color Tone = new Color(0.42f, 0.66f, 1f, 1f);
        internal GameObject Made;
        private float _next;

        internal string Forge(Legend legend)
        {
            _next = 0f;
            // The pair's statics take this dart's Marks and Life before existing marks are
            // cleared, so no old count outlives the new cap.
            OdinsChains.Marks = Marks;
            OdinsChains.Life = Life;
            OdinsChains.Forget();
            BoundBlades pair = LegendLibrary.StateOf<BoundBlades>(legend, "bound_blades");
            Tone = pair != null ? pair.FetterHalo : legend.HaloColour;
            Made = LegendKit.Clone(legend.Prefab + "_ChainDart", Source, Tone, 2.5f, 3f);
            // Without a clone the dart is inert, because Loose returns at once, and it adds
            // nothing to the description.
            if (Made == null) return "";
            Projectile p = Made.GetComponent<Projectile>();
            p.m_gravity = 0f;
            p.m_aoe = 0f;
            return ", a chain dart on every swing out to " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m that lashes " + Lash.ToString(CultureInfo.InvariantCulture) + " more";
        }

        // Looses a dart from the blade hand along the aim.
        internal void Loose(Player player, ItemDrop.ItemData item, bool fetter)
        {
            if (Made == null || player == null || item == null || Time.time < _next || player.IsDead()) return;
            // The cooldown starts before the shot, so a failed Shoot still spends it.
            _next = Time.time + Cooldown;
            Vector3 hand = OdinsTwinBlades.BladeHand(player, fetter);
            Vector3 aim = player.GetAimDir(hand);
            // An aim that is almost zero falls back to the facing, so that Normalize has a
            // direction.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float reach = Range * LegendGrowth.Reach(item);
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_lightning = LegendKit.Roll(player, item, Share);
            // The lifetime covers the reach plus a margin. A 40 m reach at 50 m/s lives 0.85 s.
            Projectile shot = LegendKit.Shoot(Made, player, item, hand + aim * 0.5f, aim, Speed, damage, 10f, reach / Speed + 0.05f);
            if (shot == null) return;
            // The tether outlives the shot by 0.3 s and follows its transform.
            LegendChain.Link(player, hand, null, hand, reach / Speed + 0.3f, Tone, 0.05f).Follow = shot.transform;
            OdinsTwinBlades.Hand(Cast, hand);
            shot.m_onHit = delegate (Collider hit, Vector3 point, bool water) { Caught(player, item, hit); };
        }

        private void Caught(Player player, ItemDrop.ItemData item, Collider hit)
        {
            Character foe = LegendKit.Struck(hit);
            if (player == null || item == null || foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe)) return;
            OdinsChains.Lay(foe);
            Lashed(player, item, foe);
            OdinsTwinBlades.Gathered(player, item, foe);
        }

        // Sends up to Lash more bolts to the foes nearest to from, out to
        // LashRange. Returns the number of bolts sent.
        internal int Lashed(Player player, ItemDrop.ItemData item, Character from)
        {
            if (Lash <= 0 || from == null) return 0;
            // The set holds the source and each foe already hit, so no foe is lashed twice in one
            // chain.
            HashSet<Character> struck = new HashSet<Character> { from };
            // Every hop searches from the first foe's spot, not from the last foe hit, so the
            // lashes fan out rather than chaining onward.
            Vector3 at = from.transform.position;
            HitData.DamageTypes damage = new HitData.DamageTypes();
            // Damage is rolled once and shared by every bolt of this lash.
            damage.m_lightning = LegendKit.Roll(player, item, LashShare);
            int bolts = 0;
            for (int i = 0; i < Lash; i++)
            {
                Character next = LegendKit.Nearest(player, at, LashRange * LegendGrowth.Reach(item), struck);
                if (next == null) break;
                struck.Add(next);
                LegendChain.Link(from, from.GetCenterPoint(), next, next.GetCenterPoint(), 1.6f, Tone, 0.06f);
                JarlPowers.Arc(Spark, at, next.transform.position);
                OdinsTwinBlades.Haul(player, item, next, at, Pull, damage);
                OdinsTwinBlades.Show(Hit, next.GetCenterPoint());
                OdinsChains.Lay(next);
                bolts++;
            }
            return bolts;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_odins_chain_dart", new object[]
            {
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Lash.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LashRange * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Marks.ToString(CultureInfo.InvariantCulture)
            });
        }
    }

    // The chains' reel. It gathers the marked foes within Reach to one point
    // and strikes a ring of thunder there after Delay.
    internal sealed class ChainReel
    {
        internal float Reach = 25f;
        internal float Radius = 8f;
        internal float Share = 0.5f;
        internal float Pull = 220f;
        internal int Gather = 4;
        internal float Cooldown = 6f;
        internal float Delay = 0.55f;
        internal string Bolt = "lightningAOE";
        internal string Land = "fx_frozenking_chain_ground_impact_1";
        internal string Cast = "fx_frozenking_chain_rush";
        internal Color Tone = new Color(0.42f, 0.66f, 1f, 1f);
        private float _readyAt;
        internal GameObject Made;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            BoundBlades pair = LegendLibrary.StateOf<BoundBlades>(legend, "bound_blades");
            Tone = pair != null ? pair.FetterHalo : legend.HaloColour;
            Made = LegendKit.CloneArea(legend.Prefab + "_NightBolt", Bolt);
            return ", and the chains reel every bound foe within " + Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture) + " m together into thunder";
        }

        // A kill reels any marked foes near where it fell. Without a kill, at
        // least Gather marked foes (and never fewer than two) must be held,
        // and the reel lands at their middle.
        internal bool Reel(Player player, ItemDrop.ItemData item, Vector3 at, bool killed)
        {
            if (player == null || item == null || Time.time < _readyAt) return false;
            List<Character> huddled = OdinsChains.Held(player, at, Reach * LegendGrowth.Reach(item), new List<Character>(16));
            // && binds before ||. A kill needs one marked foe. Otherwise at least max(2, Gather)
            // are needed, so a Gather of 1 still asks for 2.
            if (huddled.Count == 0 || !killed && huddled.Count < Mathf.Max(2, Gather)) return false;
            // After a kill the reel lands where the foe fell, and the average position is used
            // only otherwise.
            if (!killed)
            {
                Vector3 middle = Vector3.zero;
                foreach (Character foe in huddled) middle += foe.transform.position;
                at = middle / huddled.Count;
            }
            at = LegendKit.Ground(at);
            // The cooldown starts when the reel fires, before the delayed strike lands.
            _readyAt = Time.time + Cooldown;
            OdinsTwinBlades.Show(Cast, at);
            foreach (Character foe in huddled)
            {
                LegendChain.Link(foe, foe.GetCenterPoint(), null, at + Vector3.up, Delay + 0.4f, Tone, 0.07f);
                // The haul carries empty damage, so gathering by itself deals no hurt.
                OdinsTwinBlades.Haul(player, item, foe, at, Pull, new HitData.DamageTypes());
            }
            Supporters.Run(Snap(player, item, at));
            LegendKit.Shout(player, "legend_odins_twinblades_reel", new object[] { huddled.Count });
            Plugin.Detail("Supporter legendaries: the chains reeled " + huddled.Count.ToString() + " together.");
            return true;
        }

        private System.Collections.IEnumerator Snap(Player player, ItemDrop.ItemData item, Vector3 at)
        {
            yield return new WaitForSeconds(Delay);
            // The player or item may be gone after the delay. Then nothing strikes.
            if (player == null || player.IsDead() || item == null) yield break;
            float radius = Radius * LegendGrowth.Reach(item);
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_lightning = LegendKit.Roll(player, item, Share);
            OdinsTwinBlades.Show(Land, at);
            // Without the area clone, a sphere hit with the same radius and damage stands in for
            // it.
            if (Made != null) LegendKit.Area(Made, player, item, at, damage, radius, 80f);
            else OdinsTwinBlades.Sphere(player, item, damage, at + Vector3.up, radius, 80f, Vector3.zero);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_odins_chain_reel", new object[]
            {
                Gather.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Reach * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture)
            });
        }
    }
}
