/*
 * Builds an AnvilStrike from an anvil_strike entry's parameter map and returns it as opaque state.
 * Forge and Describe later cast that state back and delegate to it. Numbers go through the shared
 * Clamp and Count helpers, with the new object's own starting value as the fallback. The look,
 * sound, hit, bolt and sky strings are read straight through with no range.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Reads an anvil_strike entry into an AnvilStrike, each value held to its range.
    internal sealed class AnvilStrikeClass : StormgrinderClass
    {
        internal const string Key = "anvil_strike";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Starting from a fresh object means any key left out keeps that object's default,
            // which the clamp still pushes into range.
            AnvilStrike strike = new AnvilStrike();
            // A chain of 50 comes back as 20 and a chain of 1 as 2; a gap of 0.2 becomes 0.5 the
            // same way.
            strike.Chain = Count(p, "chain", strike.Chain, 2, 20);
            strike.Gap = Clamp(p, "gap", strike.Gap, 0.5f, 10f);
            strike.Radius = Clamp(p, "radius", strike.Radius, 1f, 20f);
            strike.Share = Clamp(p, "share", strike.Share, 0f, 3f);
            strike.Push = Clamp(p, "push", strike.Push, 0f, 500f);
            strike.Stagger = Clamp(p, "stagger", strike.Stagger, 0f, 5f);
            strike.Fill = Count(p, "fill", strike.Fill, 0, 20);
            strike.Look = LegendDefinitions.Str(p, "look", strike.Look);
            strike.Sound = LegendDefinitions.Str(p, "sound", strike.Sound);
            strike.Hit = LegendDefinitions.Str(p, "hit", strike.Hit);
            strike.Bolts = Count(p, "bolts", strike.Bolts, 0, 24);
            strike.BoltShare = Clamp(p, "bolt_share", strike.BoltShare, 0f, 3f);
            strike.BoltSpeed = Clamp(p, "bolt_speed", strike.BoltSpeed, 5f, 120f);
            strike.BoltRange = Clamp(p, "bolt_range", strike.BoltRange, 2f, 40f);
            strike.Bolt = LegendDefinitions.Str(p, "bolt", strike.Bolt);
            strike.Sky = LegendDefinitions.Str(p, "sky", strike.Sky);
            return strike;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            AnvilStrike strike = state as AnvilStrike;
            // A null state, or one of another type, gives an empty string rather than an
            // exception; Describe does the same.
            if (strike == null) return "";
            return strike.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AnvilStrike strike = state as AnvilStrike;
            if (strike == null) return "";
            return strike.Describe(item, legend);
        }
    }
}
