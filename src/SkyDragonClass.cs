/*
 * Builds a SkyDragon rule from a parameter map when Worn accepts the legend. DalretorSet counts
 * worn pieces that share the same Set string, and wakes the descent only once Pieces of them are
 * worn. The descent then fires on a landing after a wingbeat or on a full bar.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using CysaRa.Api;

namespace CysaRa.Content
{
    internal sealed class SkyDragonClass : UlfhednarClass
    {
        internal const string Key = "sky_dragon";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new SkyDragon();
            rule.Set = LegendDefinitions.Str(p, "set", rule.Set);
            // A threshold: with 3, three matching worn pieces are needed.
            rule.Pieces = PackClass.Int(p, "pieces", rule.Pieces, 1, 4);
            rule.Radius = PackClass.Num(p, "radius", rule.Radius, 2f, 20f);
            rule.GrownRadius = PackClass.Num(p, "grown_radius", rule.GrownRadius, rule.Radius, 30f);
            rule.Spirit = PackClass.Num(p, "spirit", rule.Spirit, 0f, 600f);
            rule.GrownSpirit = PackClass.Num(p, "grown_spirit", rule.GrownSpirit, rule.Spirit, 900f);
            rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 400f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 2f, 300f);
            rule.Window = PackClass.Num(p, "window", rule.Window, 0.5f, 10f);
            // How close to the landing spot a foe must stand for the dive to fire.
            rule.Near = PackClass.Num(p, "near", rule.Near, 0.5f, 10f);
            // Charge added to the held Dalretor on a kill; 0 turns it off.
            rule.Fed = PackClass.Int(p, "fed", rule.Fed, 0, 4);
            // Lets FullBar fire the descent.
            rule.Bar = LegendDefinitions.Bool(p, "bar", rule.Bar);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is SkyDragon rule ? rule.Describe(item) : "";
    }
}
