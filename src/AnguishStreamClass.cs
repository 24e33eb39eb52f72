/*
 * Builds an AnguishStream from a legend's parameter dictionary and hands it back as opaque state,
 * which the later Forget, Forge and Describe calls cast back to that type. If the state is null or
 * another type, they do nothing or return an empty string.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class AnguishStreamClass : AnguishClass
    {
        internal const string Key = "anguish_stream";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            AnguishStream s = new AnguishStream();
            // Each setting is read with the field's own value as the default and a low/high pair
            // as its range. Text settings are read through LegendDefinitions.Str with the same
            // defaulting.
            s.Window = Num(p, "window", s.Window, 0.3f, 10f);
            s.Most   = Int(p, "most",   s.Most,   2, 20);
            s.Step   = Num(p, "step",   s.Step,   0f, 1f);
            s.Final  = Num(p, "final",  s.Final,  1f, 4f);
            s.Look   = LegendDefinitions.Str(p, "look",  s.Look);
            s.Blaze  = LegendDefinitions.Str(p, "blaze", s.Blaze);
            s.Sound  = LegendDefinitions.Str(p, "sound", s.Sound);
            return s;
        }

        internal override void Forget(Legend legend, object state)
        {
            AnguishStream s = state as AnguishStream;
            // Only a real AnguishStream is told to forget; any other state is ignored.
            if (s != null) { s.Forget(); }
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            AnguishStream s = state as AnguishStream;
            // The `as` cast gives null for missing or foreign state, so the tooltip text falls
            // back to an empty string instead of throwing.
            return s == null ? "" : s.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AnguishStream s = state as AnguishStream;
            return s == null ? "" : s.Describe(item);
        }
    }
}
