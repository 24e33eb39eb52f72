/*
 * Reads one catalogue row into a Ginnungagap settings object for the gesture, then lets forging
 * and item descriptions use it. Attach returns null when the Shipped check fails. Otherwise it
 * starts from a fresh object's defaults and reads each number through Num with two limits, and
 * each name through Str. The two damage elements come from text through LegendDefinitions.Bite.
 * Forget ignores its arguments and calls MagicGloves.Drop. Forge and Describe return an empty
 * string when the state is not a Ginnungagap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The Ginnungagap gesture, read from a legend's catalogue row.</summary>
    internal sealed class GinnungagapClass : GloveClass
    {
        internal const string Key = "ginnungagap";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems)
        {
            // The problems list goes to Shipped, so the reason for a refusal is recorded there,
            // and nothing further is read from the row.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            // Every fallback below is this new object's own field value, so a row with no keys
            // gives the default gesture.
            Ginnungagap config = new Ginnungagap();
            config.Grow = Num(p, "grow", config.Grow, 0.5f, 10f);
            config.Least = Num(p, "least", config.Least, 0f, 5f);
            config.Stamina = Num(p, "stamina", config.Stamina, 0f, 300f);
            config.Eitr = Num(p, "eitr", config.Eitr, 0f, 300f);
            config.Cooldown = Num(p, "cooldown", config.Cooldown, 1f, 600f);
            config.Speed = Num(p, "speed", config.Speed, 2f, 60f);
            config.Gravity = Num(p, "gravity", config.Gravity, 0f, 10f);
            config.Range = Num(p, "range", config.Range, 5f, 120f);
            config.Radius = Num(p, "radius", config.Radius, 2f, 40f);
            config.Share = Num(p, "share", config.Share, 0f, 12f);
            config.Floor = Num(p, "floor", config.Floor, 0.05f, 1f);
            config.Push = Num(p, "push", config.Push, 0f, 800f);
            config.Stagger = Num(p, "stagger", config.Stagger, 0f, 20f);
            config.Height = Num(p, "height", config.Height, 0.5f, 6f);
            config.Size = Num(p, "size", config.Size, 0.5f, 8f);
            config.Hurt = Num(p, "hurt", config.Hurt, 0.01f, 1f);
            // Fire and frost unless the row names other elements.
            config.First = LegendDefinitions.Bite(Str(p, "element", "fire"), HitData.DamageType.Fire);
            // The second element is read from the "second" key as text. Frost is passed to Bite
            // both as the text fallback and as the type fallback.
            config.Second = LegendDefinitions.Bite(Str(p, "second", "frost"), HitData.DamageType.Frost);
            config.Source = Str(p, "source", config.Source);
            config.Gather = Str(p, "gather", config.Gather);
            config.Build = Str(p, "build", config.Build);
            config.Blast = Str(p, "blast", config.Blast);
            config.Nova = Str(p, "nova", config.Nova);
            config.Ring = Str(p, "ring", config.Ring);
            config.Boom = Str(p, "boom", config.Boom);
            config.Launch = Str(p, "launch", config.Launch);
            return config;
        }

        /// <summary>
        /// The legend and the state are not used. Dropping goes through MagicGloves no matter which
        /// legend is forgotten.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            MagicGloves.Drop();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            Ginnungagap config = state as Ginnungagap;
            return config == null ? "" : config.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Ginnungagap config = state as Ginnungagap;
            // Describe here takes the legend as well as the item. The other gesture classes pass
            // only the item.
            return config == null ? "" : config.Describe(item, legend);
        }
    }
}
