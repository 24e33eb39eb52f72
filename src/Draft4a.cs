/*
 * Binds two fetter kinds, keyed "dulled_edges" and "volvas_weight", to their state objects. Attach
 * makes a fresh state and reads each tuning value from the parameter dictionary p by key. Each
 * read passes the state's own value as the default, and the numeric ones also pass a lower and
 * upper bound. The state goes back as a plain object, and Forge, Describe and, for the second kind
 * only, Forget later receive it again and pass the work on to it.
 */
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content
{
    internal sealed class DulledEdgesClass : NeedFetterClass
    {
        internal const string Key = "dulled_edges";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Dull has the narrowest range, 0 to 0.8, and the boss_lasts bounds (0.5 to 15) are half
        /// those of lasts (1 to 30); most is the one whole-number setting here.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new DulledEdges();
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 3f);
            state.Radius = Num(p, "radius", state.Radius, 3f, 30f);
            state.Most = Int(p, "most", state.Most, 1, 24);
            state.Share = Num(p, "share", state.Share, 0f, 3f);
            state.Lasts = Num(p, "lasts", state.Lasts, 1f, 30f);
            state.BossLasts = Num(p, "boss_lasts", state.BossLasts, 0.5f, 15f);
            state.Dull = Num(p, "dull", state.Dull, 0f, 0.8f);
            state.Push = Num(p, "push", state.Push, 0f, 300f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 120f);
            state.Whirl = Str(p, "whirl", state.Whirl);
            state.Ring = Str(p, "ring", state.Ring);
            state.Mark = Str(p, "mark", state.Mark);
            state.Sound = Str(p, "sound", state.Sound);
            return state;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A state of any other type, or null, yields an empty string instead of an exception.
            var s = state as DulledEdges;
            return s == null ? "" : s.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var s = state as DulledEdges;
            return s == null ? "" : s.Describe(item);
        }
    }

    internal sealed class VolvasWeightClass : NeedFetterClass
    {
        internal const string Key = "volvas_weight";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            var state = new VolvasWeight();
            // Chain is read as a whole number from 2 to 12, so a chain always needs at least two
            // links.
            state.Chain = Int(p, "chain", state.Chain, 2, 12);
            state.Window = Num(p, "window", state.Window, 0.5f, 10f);
            state.Radius = Num(p, "radius", state.Radius, 3f, 40f);
            state.Life = Num(p, "life", state.Life, 1f, 30f);
            state.Crit = Num(p, "crit", state.Crit, 0f, 3f);
            state.Swing = Str(p, "swing", state.Swing);
            state.Found = Str(p, "found", state.Found);
            state.Give = Str(p, "give", state.Give);
            state.Sound = Str(p, "sound", state.Sound);
            return state;
        }
        /// <summary>
        /// Only this kind overrides Forget; the null-conditional call turns a state of another type
        /// into a no-op.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as VolvasWeight)?.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var s = state as VolvasWeight;
            return s == null ? "" : s.Forge();
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            var s = state as VolvasWeight;
            return s == null ? "" : s.Describe(item);
        }
    }
}
