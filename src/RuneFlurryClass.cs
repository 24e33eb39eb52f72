/*
 * Builds a RuneFlurry settings object from a legend's catalogue row and hands it to forging and
 * descriptions. Attach has no shipping check, so it always returns a config and never adds to the
 * problems list. Counts are read with Int and other values with Num, each with the fresh object's
 * value as the fallback, and two limits passed. Forge and Describe cast the state and give an
 * empty string for anything else.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Rune Flurry gesture, read from a legend's catalogue row.
    /// </summary>
    internal sealed class RuneFlurryClass : GloveClass
    {
        internal const string Key = "rune_flurry";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems)
        {
            RuneFlurry config = new RuneFlurry();
            // Int takes whole-number limits, so a chain is given between 2 and 30 presses.
            config.Chain = Int(p, "chain", config.Chain, 2, 30);
            config.Window = Num(p, "window", config.Window, 0.5f, 10f);
            config.Blows = Int(p, "blows", config.Blows, 1, 20);
            config.Gap = Num(p, "gap", config.Gap, 0.02f, 0.5f);
            config.Share = Num(p, "share", config.Share, 0f, 2f);
            config.Burst = Num(p, "burst", config.Burst, 0f, 3f);
            config.Radius = Num(p, "radius", config.Radius, 0.5f, 12f);
            config.Push = Num(p, "push", config.Push, 0f, 400f);
            config.Stagger = Num(p, "stagger", config.Stagger, 0f, 20f);
            // The fallback element is the legend's own element, so legend must not be null here.
            config.Element = Kind(p, legend.Element);
            config.Tap = Str(p, "tap", config.Tap);
            config.Look = Str(p, "look", config.Look);
            config.Sound = Str(p, "sound", config.Sound);
            return config;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            RuneFlurry config = state as RuneFlurry;
            // Forge here takes no legend, only the config itself.
            return config == null ? "" : config.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RuneFlurry config = state as RuneFlurry;
            return config == null ? "" : config.Describe(item);
        }
    }
}
