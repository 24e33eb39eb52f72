/*
 * Builds a Bloodstorm from a pack's parameters in Attach and returns it as the state object that
 * Forge and Describe later unwrap and forward to. Each setting starts from the Bloodstorm's own
 * field value, so an absent key leaves that default in place.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Numbers are clamped so whatever a pack says there is a ceiling on it.
    /// </summary>
    internal sealed class BloodstormClass : PackClass
    {
        internal const string Key = "bloodstorm";

        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            var s = new Bloodstorm();
            s.Hold = Num(p, "hold", s.Hold, 0.9f, 4f);
            s.Strikes = Int(p, "strikes", s.Strikes, 1, 16);
            // GrownStrikes is floored at Strikes, and GrownRadius at Radius, so each base value
            // must be read before its grown one. For example, strikes 5 lifts any grown_strikes
            // below 5 up to 5.
            s.GrownStrikes = Int(p, "grown_strikes", s.GrownStrikes, s.Strikes, 24);
            s.Radius = Num(p, "radius", s.Radius, 2f, 30f);
            s.GrownRadius = Num(p, "grown_radius", s.GrownRadius, s.Radius, 40f);
            s.Share = Num(p, "share", s.Share, 0f, 5f);
            s.Drink = Num(p, "drink", s.Drink, 0f, 1f);
            s.Cap = Num(p, "cap", s.Cap, 0f, 300f);
            s.Push = Num(p, "push", s.Push, 0f, 300f);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Burst = LegendDefinitions.Str(p, "burst", s.Burst);
            s.Strike = LegendDefinitions.Str(p, "strike", s.Strike);
            s.Spill = LegendDefinitions.Str(p, "spill", s.Spill);
            s.Gap = Num(p, "gap", s.Gap, 0.02f, 0.5f);
            s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
            s.Tone = Tone(p, "tint", s.Tone);
            return s;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
            => state is Bloodstorm s ? s.Forge() : "";

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is Bloodstorm s ? s.Describe(item) : "";
    }
}
