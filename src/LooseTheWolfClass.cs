/*
 * Reads the wolf fetter's settings from its record into a new LooseTheWolf state. Forgetting,
 * forging and describing are then handed to that state.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The wolf fetter. Its pull, its hold, its span, its tell and the words it speaks are all read from
    // the fetter's own record, falling back to the fetter's own defaults.

    internal sealed class LooseTheWolfClass : FetterClass
    {
        internal const string Key = "loose_the_wolf";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // No state is made when Shipped fails.
            if (!Shipped(legend, Key, problems)) return null;
            var x = new LooseTheWolf();
            x.Hold = Num(p, "hold", x.Hold, 0.2f, 4f);
            x.Toll = Num(p, "toll", x.Toll, 0.05f, 0.75f);
            x.Lasts = Num(p, "lasts", x.Lasts, 5f, 180f);
            // GrownLasts takes the Lasts just read as its lower bound argument, so Lasts must be
            // read first; GrownHealth and Health follow the same order.
            x.GrownLasts = Num(p, "grown_lasts", x.GrownLasts, x.Lasts, 240f);
            x.Health = Num(p, "health", x.Health, 50f, 20000f);
            x.GrownHealth = Num(p, "grown_health", x.GrownHealth, x.Health, 30000f);
            x.Size = Num(p, "size", x.Size, 0.5f, 5f);
            x.Share = Num(p, "share", x.Share, 0f, 6f);
            x.Reach = Num(p, "reach", x.Reach, 1f, 12f);
            x.Wolf = LegendDefinitions.Str(p, "wolf", x.Wolf);
            x.Rise = LegendDefinitions.Str(p, "rise", x.Rise);
            x.Howl = LegendDefinitions.Str(p, "howl", x.Howl);
            x.Bind = LegendDefinitions.Str(p, "bind", x.Bind);
            x.Bound = LegendDefinitions.Str(p, "bound", x.Bound);
            return x;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as LooseTheWolf)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var x = state as LooseTheWolf;
            // An empty string is returned when the state is not a LooseTheWolf.
            if (x == null) return "";
            return x.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var x = state as LooseTheWolf;
            // Nothing is described until the state's Made is set.
            return x != null && x.Made != null ? x.Describe(item, legend) : "";
        }
    }
}
