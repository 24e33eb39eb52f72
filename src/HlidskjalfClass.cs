/*
 * Turns a legend's parameter dictionary into a fresh Hlidskjalf state once Worn accepts the
 * legend, clamping every number to a fixed range. The returned object is what Describe later
 * receives, cast back to Hlidskjalf. Forget ignores the state and calls OdinsAlfodr.Calm.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Hlidskjalf: the Allfather's high seat. It reads the set, the kills it
    // needs, and the radius, light, heal and push settings. Letting go of the
    // legend calms what it stirred.
    internal sealed class HlidskjalfClass : UlfhednarClass
    {
        internal const string Key = "hlidskjalf";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A null return means no state for this legend.
            if (!Worn(legend, Key, problems)) return null;

            Hlidskjalf state = new Hlidskjalf();
            state.Set = LegendDefinitions.Str(p, "set", state.Set);
            state.Pieces = PackClass.Int(p, "pieces", state.Pieces, 1, 4);
            state.Kills = PackClass.Int(p, "kills", state.Kills, 1, 100);
            // The cap is the base kill count, so growth can only lower it; with kills 20 the grown
            // value lands in 1..20. The base must therefore be read first.
            state.GrownKills = PackClass.Int(p, "grown_kills", state.GrownKills, 1, state.Kills);
            state.Radius = PackClass.Num(p, "radius", state.Radius, 2f, 30f);
            // The base radius is the floor, so the grown radius never shrinks; grown light and
            // grown heal follow the same rule.
            state.GrownRadius = PackClass.Num(p, "grown_radius", state.GrownRadius, state.Radius, 40f);
            state.Light = PackClass.Num(p, "light", state.Light, 0f, 600f);
            state.GrownLight = PackClass.Num(p, "grown_light", state.GrownLight, state.Light, 1200f);
            state.Heal = PackClass.Num(p, "heal", state.Heal, 0f, 1f);
            state.GrownHeal = PackClass.Num(p, "grown_heal", state.GrownHeal, state.Heal, 1f);
            state.Push = PackClass.Num(p, "push", state.Push, 0f, 300f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Mend = LegendDefinitions.Str(p, "mend", state.Mend);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Tint = PackClass.Tone(p, "tint", state.Tint);
            state.Pvp = PackClass.Num(p, "pvp", state.Pvp, 0f, 1f);
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Works without the state object, so a null or mismatched state still calms.
            OdinsAlfodr.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // A null or wrongly typed state describes as an empty string.
            Hlidskjalf seat = state as Hlidskjalf;
            return seat == null ? "" : seat.Describe(item);
        }
    }
}
