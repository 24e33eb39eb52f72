/*
 * Builds a Whetting state from a legend's parameter dictionary. It reads heat, bonus, reach,
 * angle, push, stagger and stamina numbers with their defaults and ranges, plus three effect and
 * sound names. Forge hands the item's shared data, not the legend, to that state; Describe passes
 * the item. Both return an empty string for missing or foreign state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class WhettingClass : AnguishClass
    {
        internal const string Key = "whetting";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            Whetting w = new Whetting();
            w.Heat    = Num(p, "heat",    w.Heat,    0f, 1f);
            w.Bonus   = Num(p, "bonus",   w.Bonus,   0f, 1f);
            w.Share   = Num(p, "share",   w.Share,   0f, 4f);
            w.Reach   = Num(p, "reach",   w.Reach,   0.5f, 8f);
            // Angle is given a range of 5 to 180.
            w.Angle   = Num(p, "angle",   w.Angle,   5f, 180f);
            w.Push    = Num(p, "push",    w.Push,    0f, 400f);
            w.Stagger = Num(p, "stagger", w.Stagger, 0f, 20f);
            w.Stamina = Num(p, "stamina", w.Stamina, 0f, 100f);
            w.Look    = LegendDefinitions.Str(p, "look",  w.Look);
            w.Spark   = LegendDefinitions.Str(p, "spark", w.Spark);
            w.Sound   = LegendDefinitions.Str(p, "sound", w.Sound);
            return w;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Whetting w = state as Whetting;
            // Unlike the sibling classes, Forge works from the shared item data rather than the
            // legend.
            return w == null ? "" : w.Forge(shared);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Whetting w = state as Whetting;
            return w == null ? "" : w.Describe(item);
        }
    }
}
