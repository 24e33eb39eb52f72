/*
 * Builds a Grafting state from a legend's parameters and routes the forge, tooltip and forget
 * hooks to it. Attach always returns a new object, reading one integer, seven numbers and three
 * strings, each falling back on the field's starting value. Forget passes the call on to the state
 * and does nothing when the state is not a Grafting.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GraftingClass : MistletoeClass
    {
        internal const string Key = "grafting";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var graft = new Grafting();
            // Most goes through Int rather than Num, with bounds 1 and 16. Several of the
            // following ranges are small fractions; grow, for example, tops out at 0.05.
            graft.Most = Int(p, "most", graft.Most, 1, 16);
            graft.Per = Num(p, "per", graft.Per, 0f, 0.2f);
            graft.Reach = Num(p, "reach", graft.Reach, 0f, 0.1f);
            graft.Spread = Num(p, "spread", graft.Spread, 0f, 0.2f);
            graft.Radius = Num(p, "radius", graft.Radius, 1f, 16f);
            graft.Idle = Num(p, "idle", graft.Idle, 1f, 60f);
            graft.Prune = Num(p, "prune", graft.Prune, 0.2f, 30f);
            graft.Grow = Num(p, "grow", graft.Grow, 0f, 0.05f);
            graft.Shoot = LegendDefinitions.Str(p, "shoot", graft.Shoot);
            graft.Sound = LegendDefinitions.Str(p, "sound", graft.Sound);
            graft.Seed = LegendDefinitions.Str(p, "seed", graft.Seed);
            return graft;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as Grafting)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var graft = state as Grafting;
            return graft == null ? "" : graft.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var graft = state as Grafting;
            return graft == null ? "" : graft.Describe(item);
        }
    }
}
