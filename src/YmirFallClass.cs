/*
 * Turns a catalogue row into YmirFall settings for that gesture. Attach has no shipping check and
 * always returns a new config, leaving problems untouched. Each field is read from its own key,
 * with the fresh object's value as the fallback, and two limits passed. Forge and Describe hand a
 * matching state to the config and return an empty string for any other state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The Ymir Fall gesture, read from a legend's catalogue row.</summary>
    internal sealed class YmirFallClass : GloveClass
    {
        internal const string Key = "ymir_fall";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems)
        {
            // The fallbacks for every key below are this fresh object's field values.
            YmirFall config = new YmirFall();
            config.Radius = Num(p, "radius", config.Radius, 2f, 30f);
            // Rings is read as a whole number with Int, with limits of 1 and 6.
            config.Rings = Int(p, "rings", config.Rings, 1, 6);
            config.Gap = Num(p, "gap", config.Gap, 0f, 1f);
            config.Share = Num(p, "share", config.Share, 0f, 3f);
            config.Outer = Num(p, "outer", config.Outer, 0f, 3f);
            config.Bonus = Num(p, "bonus", config.Bonus, 0f, 1f);
            config.Cap = Num(p, "cap", config.Cap, 0f, 3f);
            config.Push = Num(p, "push", config.Push, 0f, 500f);
            config.Stagger = Num(p, "stagger", config.Stagger, 0f, 20f);
            config.Stamina = Num(p, "stamina", config.Stamina, 0f, 100f);
            config.Cooldown = Num(p, "cooldown", config.Cooldown, 0f, 120f);
            config.Drop = Num(p, "drop", config.Drop, 2f, 40f);
            // Frost is the element when the row names none.
            config.Element = Kind(p, HitData.DamageType.Frost);
            config.Look = Str(p, "look", config.Look);
            config.Ring = Str(p, "ring", config.Ring);
            config.Sound = Str(p, "sound", config.Sound);
            config.Hit = Str(p, "hit", config.Hit);
            return config;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            YmirFall config = state as YmirFall;
            // A null state or a state of another type gives an empty string.
            return config == null ? "" : config.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            YmirFall config = state as YmirFall;
            return config == null ? "" : config.Describe(item);
        }
    }
}
