/*
 * Builds a BarrowBough state from a legend's parameters and hands the forge and tooltip hooks to
 * it. Attach has no Shipped check and always returns a new object, reading nine numbers and five
 * strings, each defaulting to the field's existing value. Forge passes the item's shared data
 * along with the legend. Both hooks return an empty string when the state is not a BarrowBough.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BarrowBoughClass : MistletoeClass
    {
        internal const string Key = "barrow_bough";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var bough = new BarrowBough();
            // From is read first and as a string. The numeric reads that follow each pass the
            // field's own value as the fallback and a range to Num, for example leech between 0
            // and 1.
            bough.From = LegendDefinitions.Str(p, "from", bough.From);
            bough.Share = Num(p, "share", bough.Share, 0.1f, 6f);
            bough.Leech = Num(p, "leech", bough.Leech, 0f, 1f);
            bough.Most = Num(p, "most", bough.Most, 1f, 500f);
            bough.Reach = Num(p, "reach", bough.Reach, 1f, 8f);
            bough.Angle = Num(p, "angle", bough.Angle, 10f, 180f);
            bough.Push = Num(p, "push", bough.Push, 0f, 400f);
            bough.Stagger = Num(p, "stagger", bough.Stagger, 0f, 20f);
            bough.Stamina = Num(p, "stamina", bough.Stamina, 0f, 100f);
            bough.Cooldown = Num(p, "cooldown", bough.Cooldown, 0f, 30f);
            bough.Look = LegendDefinitions.Str(p, "look", bough.Look);
            bough.Sound = LegendDefinitions.Str(p, "sound", bough.Sound);
            bough.Hit = LegendDefinitions.Str(p, "hit", bough.Hit);
            bough.Mend = LegendDefinitions.Str(p, "mend", bough.Mend);
            return bough;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var bough = state as BarrowBough;
            return bough == null ? "" : bough.Forge(shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var bough = state as BarrowBough;
            return bough == null ? "" : bough.Describe(item);
        }
    }
}
