/*
 * Builds an UnswornSprig state from a legend's parameters, but only after Shipped accepts the
 * legend under this key; otherwise Attach returns null. It reads six numbers and five strings,
 * each defaulting to the field's starting value. Forge passes the shared item data and the legend
 * to the state. Describe returns an empty string unless the state is an UnswornSprig whose Made is
 * set.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class UnswornSprigClass : MistletoeClass
    {
        internal const string Key = "unsworn_sprig";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }

            var sprig = new UnswornSprig();
            // In the ranges handed to Num, share has a lower bound of 0.05 rather than 0, and
            // gravity may range from 0 to 20.
            sprig.Share = Num(p, "share", sprig.Share, 0.05f, 3f);
            sprig.Speed = Num(p, "speed", sprig.Speed, 10f, 150f);
            sprig.Gravity = Num(p, "gravity", sprig.Gravity, 0f, 20f);
            sprig.Eitr = Num(p, "eitr", sprig.Eitr, 0f, 100f);
            sprig.Life = Num(p, "life", sprig.Life, 1f, 30f);
            sprig.Scale = Num(p, "scale", sprig.Scale, 0.2f, 4f);
            sprig.Source = LegendDefinitions.Str(p, "source", sprig.Source);
            sprig.Cast = LegendDefinitions.Str(p, "cast", sprig.Cast);
            sprig.Hit = LegendDefinitions.Str(p, "hit", sprig.Hit);
            sprig.Mark = LegendDefinitions.Str(p, "mark", sprig.Mark);
            sprig.Sound = LegendDefinitions.Str(p, "sound", sprig.Sound);
            return sprig;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var sprig = state as UnswornSprig;
            return sprig == null ? "" : sprig.Forge(shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var sprig = state as UnswornSprig;
            return sprig == null || sprig.Made == null ? "" : sprig.Describe(item);
        }
    }
}
