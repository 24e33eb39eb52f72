/*
 * Defines six power classes that turn a legend's parameter dictionary into a fresh state object,
 * and the state and behaviour of the wolf leap. Each Attach starts from the state object's field
 * defaults and passes each default as the fallback when reading a value. Every numeric value is
 * then clamped to a fixed range. Forge and Describe cast the stored state back to the matching
 * type and return an empty string when it is anything else. WolfLeap counts landed blows and, on
 * every Every-th one, runs a coroutine that chains lightning from the struck target to the nearest
 * unhit characters. Each hop uses a homing bolt or, when the bolt can't be made, a direct strike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Base for these powers, adding range-limited readers on top of LegendDefinitions.
    /// </summary>
    internal abstract class JarlClass : LegendPowerClass
    {
        /// <summary>
        /// Reads a number and clamps it to low..high, so an out-of-range fallback is clamped too;
        /// for example, a configured reach of 100 with range 1..30 becomes 30.
        /// </summary>
        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, fallback), low, high);
        }

        /// <summary>
        /// Integer twin of Clamp: a configured "every" of 1 with range 2..50 becomes 2.
        /// </summary>
        protected static int Count(Dictionary<string, object> p, string key, int fallback, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, fallback), low, high);
        }
    }

    [UsedImplicitly]
    internal sealed class WolfLeapClass : JarlClass
    {
        /// <summary>
        /// Hides an inherited Key member; Name returns this value so the class reports its own key.
        /// </summary>
        internal new const string Key = "wolf_leap";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Each field's current value is its WolfLeap default and serves as the fallback, so an
        /// absent key keeps that default within its range.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            WolfLeap w = new WolfLeap();
            // The lower bound of 2 matches the Mathf.Max(2, Every) floor that Land applies.
            w.Every = Count(p, "every", w.Every, 2, 50);
            w.Hops = Count(p, "hops", w.Hops, 1, 8);
            w.Reach = Clamp(p, "reach", w.Reach, 1f, 30f);
            w.Share = Clamp(p, "share", w.Share, 0f, 3f);
            w.Push = Clamp(p, "push", w.Push, 0f, 500f);
            // Gap is the pause in seconds between hops; 0 makes all hops run without waiting.
            w.Gap = Clamp(p, "gap", w.Gap, 0f, 1f);
            w.Spark = LegendDefinitions.Str(p, "spark", w.Spark);
            w.Hit = LegendDefinitions.Str(p, "hit", w.Hit);
            w.Bolt = LegendDefinitions.Str(p, "bolt", w.Bolt);
            w.Speed = Clamp(p, "speed", w.Speed, 5f, 150f);
            return w;
        }

        /// <summary>
        /// WolfLeap.Forge also resets its landed-blow counter as well as returning the text.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            WolfLeap w = state as WolfLeap;
            return w != null ? w.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WolfLeap w = state as WolfLeap;
            return w != null ? w.Describe(item, legend) : "";
        }
    }

    [UsedImplicitly]
    internal sealed class StormHowlClass : JarlClass
    {
        internal new const string Key = "storm_howl";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Built the same way as the wolf leap, with a range, an angle from 5 to 180, stagger and
        /// delay instead of hops.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            StormHowl s = new StormHowl();
            s.Every = Count(p, "every", s.Every, 2, 50);
            s.Range = Clamp(p, "range", s.Range, 2f, 40f);
            s.Angle = Clamp(p, "angle", s.Angle, 5f, 180f);
            s.Share = Clamp(p, "share", s.Share, 0f, 3f);
            s.Push = Clamp(p, "push", s.Push, 0f, 500f);
            s.Stagger = Clamp(p, "stagger", s.Stagger, 0f, 20f);
            s.Delay = Clamp(p, "delay", s.Delay, 0f, 2f);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
            s.Hit = LegendDefinitions.Str(p, "hit", s.Hit);
            return s;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            StormHowl s = state as StormHowl;
            return s != null ? s.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            StormHowl s = state as StormHowl;
            return s != null ? s.Describe(item, legend) : "";
        }
    }

    [UsedImplicitly]
    internal sealed class StarfallClass : JarlClass
    {
        internal new const string Key = "starfall";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Star count is limited to 1..12 and the cooldown to 0..600.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            Starfall s = new Starfall();
            s.Star = LegendDefinitions.Str(p, "star", s.Star);
            s.Stars = Count(p, "stars", s.Stars, 1, 12);
            s.Radius = Clamp(p, "radius", s.Radius, 2f, 40f);
            s.Blast = Clamp(p, "blast", s.Blast, 0.5f, 10f);
            s.Share = Clamp(p, "share", s.Share, 0f, 3f);
            // The "element" text, defaulting to "fire", goes through LegendDefinitions.Bite along
            // with the legend's own element.
            s.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), legend.Element);
            s.Height = Clamp(p, "height", s.Height, 4f, 80f);
            s.Speed = Clamp(p, "speed", s.Speed, 5f, 120f);
            s.Gap = Clamp(p, "gap", s.Gap, 0f, 1f);
            s.Push = Clamp(p, "push", s.Push, 0f, 500f);
            s.Cooldown = Clamp(p, "cooldown", s.Cooldown, 0f, 600f);
            // Tint changes only for a list of at least three entries; extra entries are ignored,
            // each channel is clamped to 0..1 and alpha is fixed at 1, so [2, 0.5, -1] gives (1,
            // 0.5, 0, 1).
            List<object> glow = LegendDefinitions.Obj(p, "tint") as List<object>;
            if (glow != null && glow.Count >= 3)
            {
                s.Tint = new Color(Mathf.Clamp01(LegendDefinitions.F(glow[0])),
                    Mathf.Clamp01(LegendDefinitions.F(glow[1])),
                    Mathf.Clamp01(LegendDefinitions.F(glow[2])), 1f);
            }
            s.Glow = Clamp(p, "glow", s.Glow, 0f, 8f);
            return s;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Starfall s = state as Starfall;
            return s != null ? s.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Starfall s = state as Starfall;
            return s != null ? s.Describe(item, legend) : "";
        }
    }

    [UsedImplicitly]
    internal sealed class EclipseClass : JarlClass
    {
        internal new const string Key = "eclipse";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Eclipse reads no count; radius is limited to 1..20 and the cooldown to 0..600.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            Eclipse e = new Eclipse();
            e.Radius = Clamp(p, "radius", e.Radius, 1f, 20f);
            e.Share = Clamp(p, "share", e.Share, 0f, 3f);
            e.Push = Clamp(p, "push", e.Push, 0f, 500f);
            e.Stagger = Clamp(p, "stagger", e.Stagger, 0f, 20f);
            e.Cooldown = Clamp(p, "cooldown", e.Cooldown, 0f, 600f);
            e.Look = LegendDefinitions.Str(p, "look", e.Look);
            e.Sound = LegendDefinitions.Str(p, "sound", e.Sound);
            e.Hit = LegendDefinitions.Str(p, "hit", e.Hit);
            return e;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Eclipse e = state as Eclipse;
            return e != null ? e.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Eclipse e = state as Eclipse;
            return e != null ? e.Describe(item, legend) : "";
        }
    }

    [UsedImplicitly]
    internal sealed class HearthEmberClass : JarlClass
    {
        internal new const string Key = "hearth_ember";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            HearthEmber h = new HearthEmber();
            h.Ember = LegendDefinitions.Str(p, "ember", h.Ember);
            h.Every = Count(p, "every", h.Every, 2, 50);
            h.Share = Clamp(p, "share", h.Share, 0f, 3f);
            h.Speed = Clamp(p, "speed", h.Speed, 5f, 120f);
            h.Blast = Clamp(p, "blast", h.Blast, 0.5f, 10f);
            h.Life = Clamp(p, "life", h.Life, 0.2f, 10f);
            h.Push = Clamp(p, "push", h.Push, 0f, 500f);
            // Unlike Starfall, the second argument to Bite is fixed fire damage rather than the
            // legend's element.
            h.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), HitData.DamageType.Fire);
            return h;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            HearthEmber h = state as HearthEmber;
            return h != null ? h.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HearthEmber h = state as HearthEmber;
            return h != null ? h.Describe(item, legend) : "";
        }
    }

    [UsedImplicitly]
    internal sealed class MeadToastClass : JarlClass
    {
        internal new const string Key = "mead_toast";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            MeadToast m = new MeadToast();
            // Kills is an integer count of 1..50, while guests is a float of 1..60 and heal is
            // limited to 0..1.
            m.Kills = Count(p, "kills", m.Kills, 1, 50);
            m.Guests = Clamp(p, "guests", m.Guests, 1f, 60f);
            m.Heal = Clamp(p, "heal", m.Heal, 0f, 1f);
            m.Radius = Clamp(p, "radius", m.Radius, 1f, 20f);
            m.Share = Clamp(p, "share", m.Share, 0f, 3f);
            m.Push = Clamp(p, "push", m.Push, 0f, 500f);
            m.Pour = LegendDefinitions.Str(p, "pour", m.Pour);
            m.Sound = LegendDefinitions.Str(p, "sound", m.Sound);
            m.Burst = LegendDefinitions.Str(p, "burst", m.Burst);
            m.Glow = LegendDefinitions.Str(p, "glow", m.Glow);
            return m;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            MeadToast m = state as MeadToast;
            return m != null ? m.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MeadToast m = state as MeadToast;
            return m != null ? m.Describe(item, legend) : "";
        }
    }

    /// <summary>
    /// Per-legend state for the chain-lightning power; the fields hold defaults that Attach
    /// overwrites from parameters.
    /// </summary>
    internal sealed class WolfLeap
    {
        internal int Every = 3;
        internal int Hops = 3;
        internal float Reach = 8f;
        internal float Share = 0.3f;
        internal float Push = 20f;
        internal float Gap = 0.12f;
        internal string Spark = "fx_chainlightning_spread";
        internal string Hit = "fx_chainlightning_hit";
        internal string Bolt = "staff_lightning_projectile";
        internal float Speed = 50f;

        /// <summary>
        /// Landed blows since the last leap; Forge and each triggered leap set it back to 0.
        /// </summary>
        private int _landed;

        /// <summary>
        /// Resets the counter so a freshly forged item starts counting from zero, and returns a
        /// sentence fragment built from Every and Hops.
        /// </summary>
        internal string Forge()
        {
            _landed = 0;
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture) +
                   "th blow that lands leaps to " + Hops.ToString(CultureInfo.InvariantCulture) + " more";
        }

        /// <summary>
        /// The counter rises before the null checks, so a blow with a missing player, item or
        /// target still counts. With Every 3, blows one and two return early and the third resets
        /// the counter and leaps. If the third blow has a null target, the counter stays at 3 and
        /// the next valid blow triggers.
        /// </summary>
        internal void Land(Player player, ItemDrop.ItemData item, Character target)
        {
            _landed++;
            if (_landed < Mathf.Max(2, Every) || player == null || item == null || target == null) return;
            _landed = 0;
            Supporters.Run(Leap(player, item, target));
        }

        /// <summary>
        /// Coroutine that builds the chain hop by hop from the last struck position. It seeds the
        /// bitten set with the first target so no character is hit twice, and scales reach by
        /// LegendGrowth.Reach for the item. It stops early when no unbitten character is near.
        /// </summary>
        private IEnumerator Leap(Player player, ItemDrop.ItemData item, Character first)
        {
            HashSet<Character> bitten = new HashSet<Character> { first };
            List<Character> near = new List<Character>(16);
            Vector3 from = first.transform.position;
            float reach = Reach * LegendGrowth.Reach(item);
            int leapt = 0;
            for (int hop = 0; hop < Hops; hop++)
            {
                // Checked again each hop because the coroutine resumes after a wait, by which time
                // the player may have died.
                if (player == null || player.IsDead() || item == null) yield break;
                // The near list is reused for every hop to gather candidates within reach of the
                // current position.
                OdinsTwinBlades.Around(player, from, reach, near);
                Character next = null;
                // The nearest candidate is chosen by squared distance, and on a tie the first one
                // found is kept.
                float limit = float.MaxValue;
                foreach (Character one in near)
                {
                    if (bitten.Contains(one)) continue;
                    float d = (one.transform.position - from).sqrMagnitude;
                    if (d < limit) { limit = d; next = one; }
                }
                if (next == null) break;
                bitten.Add(next);
                Vector3 to = next.transform.position;
                JarlPowers.Arc(Spark, from, to);
                HitData.DamageTypes bite = new HitData.DamageTypes();
                // Lightning damage comes from OdinsTwinBlades.Roll with Share as the fraction.
                bite.m_lightning = OdinsTwinBlades.Roll(player, item, Share);
                // When the bolt is fired, its hit deals the damage, so the direct strike and hit
                // effect happen only when Fling fails.
                if (!Fling(player, item, from, next, bite))
                {
                    JarlPowers.Strike(player, item, next, bite, Push, 1f, to - from);
                    OdinsTwinBlades.Show(Hit, next.GetCenterPoint());
                }
                // Counts every hop, whether it was a bolt or a strike, for the log line below.
                leapt++;
                // The next hop searches around this target, so the chain walks outward from each
                // victim.
                from = to;
                if (Gap > 0f) yield return new WaitForSeconds(Gap);
            }
            if (leapt > 0)
                Plugin.Detail("Supporter legendaries: the storm-wolf leapt across " + leapt + ".");
        }

        /// <summary>
        /// Returns false when the prefab is missing, lacks a Projectile, or Shoot gives null, and
        /// the caller then strikes directly. The bolt starts 1.2 units above the previous position
        /// and aims at the target's centre. Its last Shoot argument is the straight-line travel
        /// time plus 0.6 s, so 10 units at speed 50 gives 0.8 s. Gravity is cleared and a
        /// LegendSeeker homes it on the target.
        /// </summary>
        private bool Fling(Player player, ItemDrop.ItemData item, Vector3 from, Character next, HitData.DamageTypes bite)
        {
            GameObject prefab = LegendKit.Prefab(Bolt);
            if (prefab == null || prefab.GetComponent<Projectile>() == null) return false;
            Vector3 mouth = from + Vector3.up * 1.2f;
            Vector3 way = next.GetCenterPoint() - mouth;
            Projectile bolt = LegendKit.Shoot(prefab, player, item, mouth, way, Speed, bite, Push, way.magnitude / Speed + 0.6f);
            if (bolt == null) return false;
            bolt.m_gravity = 0f;
            LegendSeeker seeker = bolt.gameObject.AddComponent<LegendSeeker>();
            seeker.Prey = next;
            seeker.Speed = Speed;
            seeker.Turn = 14f;
            return true;
        }

        /// <summary>
        /// Fills the localized text with Every, Hops, the growth-scaled reach and the item's might
        /// times Share, both rounded. For example, reach 8 at growth 1.5 shows 12, and might 60
        /// with share 0.3 shows 18.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_wolf_leap", "legend_power_wolf_leap"),
                Every.ToString(CultureInfo.InvariantCulture), Hops.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Reach * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }
}
