/*
 * Builds a Greenwood state from a legend's parameters and routes the forge and tooltip hooks to
 * it. Attach always returns a new object. It reads eleven numbers and seven strings from p, each
 * with the field's starting value as the fallback, so an absent key leaves the default in place.
 * Forge passes only the legend on, and both hooks return an empty string when the state they
 * receive is not a Greenwood.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GreenwoodClass : MistletoeClass
    {
        internal const string Key = "greenwood";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var wood = new Greenwood();
            // The two numbers after each fallback are the bounds handed to Num; for example, every
            // may range from 0.25 to 5 and heal from 0 to 0.2.
            wood.Hold = Num(p, "hold", wood.Hold, 0.2f, 3f);
            wood.Radius = Num(p, "radius", wood.Radius, 3f, 24f);
            wood.Lasts = Num(p, "lasts", wood.Lasts, 2f, 30f);
            wood.Every = Num(p, "every", wood.Every, 0.25f, 5f);
            wood.Share = Num(p, "share", wood.Share, 0f, 2f);
            wood.Heal = Num(p, "heal", wood.Heal, 0f, 0.2f);
            wood.Breath = Num(p, "breath", wood.Breath, 1f, 5f);
            wood.Mend = Num(p, "mend", wood.Mend, 1f, 5f);
            wood.Stamina = Num(p, "stamina", wood.Stamina, 0f, 100f);
            wood.Eitr = Num(p, "eitr", wood.Eitr, 0f, 150f);
            wood.Cooldown = Num(p, "cooldown", wood.Cooldown, 1f, 120f);
            wood.Root = LegendDefinitions.Str(p, "root", wood.Root);
            wood.Rise = LegendDefinitions.Str(p, "rise", wood.Rise);
            wood.Sprout = LegendDefinitions.Str(p, "sprout", wood.Sprout);
            wood.Leaf = LegendDefinitions.Str(p, "leaf", wood.Leaf);
            wood.Bless = LegendDefinitions.Str(p, "bless", wood.Bless);
            wood.Sound = LegendDefinitions.Str(p, "sound", wood.Sound);
            wood.Creak = LegendDefinitions.Str(p, "creak", wood.Creak);
            return wood;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var wood = state as Greenwood;
            return wood == null ? "" : wood.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var wood = state as Greenwood;
            return wood == null ? "" : wood.Describe(item);
        }
    }
}
