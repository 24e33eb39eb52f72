/*
 * Turns a legend's parameter dictionary into the state objects of four powers, then hands that
 * state back for forging and description. Each sealed class's Attach builds a fresh state object,
 * fills it through the base class's clamped readers, and returns it. Forge and Describe later
 * receive that object as `state` and forward to it only when its type matches; otherwise they
 * return an empty string. The three lot classes share the fields set by Common, while the reading
 * class sets only its own. The glod lot alone refuses slotted legends through Shipped, which
 * leaves a null state and a recorded problem.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class HlautClass : LegendPowerClass
    {
        /// <summary>
        /// Passes a legend whose Slot is zero or negative. Any positive slot records one problem
        /// naming the legend and the power, then returns false so the caller can stop before
        /// building state.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// Reads a number and pins it into [low, high]. For example, a charge of 10 read through
        /// Common with bounds 0.2 to 4 becomes 4, and 0.05 becomes 0.2.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        /// <summary>
        /// Integer form of Num, pinned with the same clamp.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        protected static string Str(Dictionary<string, object> p, string key, string now)
        {
            return LegendDefinitions.Str(p, key, now);
        }

        /// <summary>
        /// Fills the fields every lot shares, passing each of the lot's current values as `now`.
        /// Each lot's Attach calls this before reading its own fields.
        /// </summary>
        protected static void Common(HlautLot lot, Dictionary<string, object> p)
        {
            lot.Charge = Num(p, "charge", lot.Charge, 0.2f, 4f);
            lot.Floor = Num(p, "floor", lot.Floor, 0f, 4f);
            lot.Share = Num(p, "share", lot.Share, 0f, 6f);
            lot.Push = Num(p, "push", lot.Push, 0f, 400f);
            lot.Stagger = Num(p, "stagger", lot.Stagger, 0f, 20f);
            lot.Stamina = Num(p, "stamina", lot.Stamina, 0f, 100f);
            lot.Drain = Num(p, "drain", lot.Drain, 0f, 40f);
            lot.Tone = Tone(p, "tone", lot.Tone);
        }

        /// <summary>
        /// Accepts only a list of exactly three entries, each a boxed double that is neither NaN
        /// nor infinite. An entry boxed as any other type, an integer included, fails the test, as
        /// does a list of another length. Any failure returns `now` whole, so a partly bad colour
        /// never mixes with the old one. Each channel is clamped to 0..1 and alpha is fixed at 1,
        /// so [1.5, 0.5, -0.2] gives (1, 0.5, 0, 1).
        /// </summary>
        protected static Color Tone(Dictionary<string, object> p, string key, Color now)
        {
            var arr = LegendDefinitions.Obj(p, key) as List<object>;
            if (arr == null || arr.Count != 3)
            {
                return now;
            }
            float[] c = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!(arr[i] is double d) || double.IsNaN(d) || double.IsInfinity(d))
                {
                    return now;
                }
                c[i] = Mathf.Clamp01((float)d);
            }
            return new Color(c[0], c[1], c[2], 1f);
        }
    }

    internal sealed class SteinnLotClass : HlautClass
    {
        internal const string Key = "steinn_lot";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var lot = new SteinnLot();
            Common(lot, p);
            // Reach is pinned to 1..10 here, a tighter top than the egg lot's 12.
            lot.Reach = Num(p, "reach", lot.Reach, 1f, 10f);
            lot.Width = Num(p, "width", lot.Width, 0.2f, 4f);
            lot.Crack = Num(p, "crack", lot.Crack, 0f, 30f);
            lot.CrackShare = Num(p, "crack_share", lot.CrackShare, 0f, 6f);
            lot.Look = Str(p, "look", lot.Look);
            lot.Sound = Str(p, "sound", lot.Sound);
            lot.Swing = Str(p, "swing", lot.Swing);
            lot.Slam = Str(p, "slam", lot.Slam);
            lot.Boom = Str(p, "boom", lot.Boom);
            return lot;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A state of another type, null included, yields an empty string rather than an error.
            return state is SteinnLot lot ? lot.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is SteinnLot lot ? lot.Describe(item) : "";
        }
    }

    internal sealed class EggLotClass : HlautClass
    {
        internal const string Key = "egg_lot";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var lot = new EggLot();
            Common(lot, p);
            lot.Reach = Num(p, "reach", lot.Reach, 1f, 12f);
            // Arc is pinned to 20..300, so even an absent or tiny value leaves a sweep of at least
            // 20.
            lot.Arc = Num(p, "arc", lot.Arc, 20f, 300f);
            lot.Thrust = Num(p, "thrust", lot.Thrust, 1f, 16f);
            lot.Width = Num(p, "width", lot.Width, 0.2f, 4f);
            lot.Run = Num(p, "run", lot.Run, 0f, 12f);
            lot.Look = Str(p, "look", lot.Look);
            lot.Sound = Str(p, "sound", lot.Sound);
            lot.Stab = Str(p, "stab", lot.Stab);
            lot.Ring = Str(p, "ring", lot.Ring);
            return lot;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return state is EggLot lot ? lot.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is EggLot lot ? lot.Describe(item) : "";
        }
    }

    internal sealed class GlodLotClass : HlautClass
    {
        internal const string Key = "glod_lot";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Checked before any state is built, so a slotted legend gets a null state and only
            // the problem entry.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            var lot = new GlodLot();
            Common(lot, p);
            lot.Speed = Num(p, "speed", lot.Speed, 5f, 120f);
            lot.Range = Num(p, "range", lot.Range, 5f, 90f);
            lot.Blast = Num(p, "blast", lot.Blast, 0f, 12f);
            lot.BlastFull = Num(p, "blast_full", lot.BlastFull, 0f, 16f);
            lot.Size = Num(p, "size", lot.Size, 0.5f, 4f);
            lot.Source = Str(p, "source", lot.Source);
            lot.Launch = Str(p, "launch", lot.Launch);
            lot.Burst = Str(p, "burst", lot.Burst);
            lot.Big = Str(p, "big", lot.Big);
            lot.Sound = Str(p, "sound", lot.Sound);
            lot.Gather = Str(p, "gather", lot.Gather);
            return lot;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return state is GlodLot lot ? lot.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Unlike the other lots, this also requires lot.Made to be non-null; otherwise the
            // description is empty.
            return state is GlodLot lot && lot.Made != null ? lot.Describe(item) : "";
        }
    }

    internal sealed class HlautReadingClass : HlautClass
    {
        internal const string Key = "hlaut_reading";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // The reading skips Common, so it carries none of the lot fields such as charge,
            // stamina or tone. Prime and Most are pinned to 0..1, Window to 1..60 and Gain to
            // 0..3.
            var reading = new HlautReading();
            reading.Prime = Num(p, "prime", reading.Prime, 0f, 1f);
            reading.Most = Num(p, "most", reading.Most, 0f, 1f);
            reading.Window = Num(p, "window", reading.Window, 1f, 60f);
            reading.Gain = Num(p, "gain", reading.Gain, 0f, 3f);
            reading.Look = Str(p, "look", reading.Look);
            reading.Sound = Str(p, "sound", reading.Sound);
            reading.Spark = Str(p, "spark", reading.Spark);
            return reading;
        }

        /// <summary>
        /// Passes the forget request to the reading. Any other state, or null, does nothing because
        /// of the null-conditional call.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as HlautReading)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // Unlike the lots, the reading's Forge and Describe take neither the legend nor the
            // item.
            return state is HlautReading reading ? reading.Forge() : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is HlautReading reading ? reading.Describe() : "";
        }
    }
}
