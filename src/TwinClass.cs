/*
 * Reads the settings of the pair's two power classes, twin blades and twin throw, from a
 * definition dictionary and stores each one on the legend's shared twin state. The first class to
 * attach creates that state through TwinOf, and the second adds its part to the same object.
 * Attach parses and clamps the values and hands back a state object. Forge later receives that
 * object and passes the prefab work to it, returning an empty string when the state is missing or
 * of another type. Forget drops the whole twin state, so forgetting either class also clears the
 * other's part; the blades class first resets the legend fields it set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The pair's power classes. Each keeps its part on the legend's shared twin state,
    /// and forgetting a part lets go of that state.
    /// </summary>
    internal abstract class TwinClass : LegendPowerClass
    {
        /// <summary>
        /// The state is created lazily, so whichever class attaches first makes it and the other
        /// adds its part alongside.
        /// </summary>
        protected static LegendTwin TwinOf(Legend legend)
        {
            if (legend.Twin == null)
            {
                legend.Twin = new LegendTwin();
            }
            return legend.Twin;
        }

        /// <summary>
        /// A legend with a Slot above zero fails the check, and zero or below passes. On failure
        /// the message carries the legend id and the power name, and the caller builds no state.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot > 0)
            {
                problems.Add("legend " + legend.Id + " " + name
                    + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects a list of at least three numbers under the key, read as red, green and blue with
        /// alpha forced to 1, and any extra entries are ignored. A missing key, a value that is not
        /// a list or fewer than three entries yields the fallback: [1, 0.5, 0] gives opaque orange,
        /// while [1, 0.5] gives the fallback.
        /// </summary>
        protected static Color Tone(Dictionary<string, object> p, string key, Color fallback)
        {
            List<object> rgb = LegendDefinitions.Obj(p, key) as List<object>;
            if (rgb == null || rgb.Count < 3)
            {
                return fallback;
            }
            return new Color(LegendDefinitions.F(rgb[0]), LegendDefinitions.F(rgb[1]), LegendDefinitions.F(rgb[2]), 1f);
        }

        /// <summary>
        /// Clears the entire shared twin state, not only this class's part.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            legend.Twin = null;
        }
    }

    // ---------------------------------------------------------------- Twin blades

    internal sealed class TwinBladesClass : TwinClass
    {
        internal override string Name { get { return "twin_blades"; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Skin and both halo colours start from the defaults of a fresh TwinBlades, so a key
            // absent from the definition keeps that default.
            TwinBlades blades = new TwinBlades();
            blades.Skin = LegendDefinitions.Str(p, "skin", blades.Skin);
            blades.EmberHalo = Tone(p, "ember_halo", blades.EmberHalo);
            blades.RimeHalo = Tone(p, "rime_halo", blades.RimeHalo);
            TwinOf(legend).Blades = blades;

            // The halo is each hand's colour.
            legend.HaloParts.Clear();
            // Because the list was just cleared, re-attaching replaces the two entries rather than
            // stacking more, and Ember always comes before Rime.
            legend.HaloParts.Add(new KeyValuePair<string, Color>("Ember", blades.EmberHalo));
            legend.HaloParts.Add(new KeyValuePair<string, Color>("Rime", blades.RimeHalo));

            // These settings fall back to what the legend already holds, so a missing key keeps
            // the current value. Clamping bounds the results: imbue 6 becomes 4, and imbue_head
            // -0.2 becomes 0.
            legend.Imbue = Mathf.Clamp(LegendDefinitions.Num(p, "imbue", legend.Imbue), 0f, 4f);
            legend.ImbueHead = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_head", legend.ImbueHead), 0f, 1f);
            legend.EmberFirst = LegendDefinitions.Bool(p, "ember_first", legend.EmberFirst);
            legend.Hush.Clear();
            legend.Hush.AddRange(LegendDefinitions.Strings(p, "hush"));
            legend.ImbueLife = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_life", legend.ImbueLife), 0f, 20f);
            legend.ImbueLocal = LegendDefinitions.Bool(p, "imbue_local", legend.ImbueLocal);
            legend.ImbueFlip = LegendDefinitions.Bool(p, "imbue_flip", legend.ImbueFlip);
            legend.ImbueToward = LegendDefinitions.Bool(p, "imbue_toward", legend.ImbueToward);
            // Copies the first side into a static on the patch class, where it chooses the side
            // each new chain opens with. Being one static for every twin legend, the last attach
            // sets it for all of them.
            ZeroTwinAxes.EmberFirst = legend.EmberFirst;
            legend.ElementParts.Clear();
            // ember_left defaults to false, which puts Ember in the right hand; Rime always takes
            // the other hand, and this choice is also copied to a static.
            bool emberLeft = LegendDefinitions.Bool(p, "ember_left", false);
            ZeroTwinAxes.EmberOnLeft = emberLeft;
            Add(legend, "Ember", LegendDefinitions.Str(p, "ember_element", ""), emberLeft, problems);
            Add(legend, "Rime", LegendDefinitions.Str(p, "rime_element", ""), !emberLeft, problems);

            return blades;
        }

        /// <summary>
        /// An empty or missing element name adds no part and reports no problem. The name is parsed
        /// as a damage type with Blunt as the fallback and then mapped to a kind index. Any index
        /// below 3 is reported as unknown and skipped, so a side can end up with no element part.
        /// </summary>
        private static void Add(Legend legend, string part, string element, bool left, List<string> problems)
        {
            if (string.IsNullOrEmpty(element))
            {
                return;
            }
            int element5 = LootRarity.KindIndex(LegendDefinitions.Bite(element, HitData.DamageType.Blunt));
            if (element5 < 3)
            {
                problems.Add("legend " + legend.Id + " twin_blades does not know the element " + element + " for its " + part + " side");
                return;
            }
            legend.ElementParts.Add(new LegendElementPart
            {
                Part = part,
                Kind = element5,
                Left = left
            });
        }

        /// <summary>
        /// Puts the legend fields that Attach set back to fixed values, and empties the element
        /// parts and the hush list, before the base drops the shared state.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            legend.ElementParts.Clear();
            legend.Imbue = 1f;
            legend.ImbueHead = 0.62f;
            legend.EmberFirst = true;
            legend.Hush.Clear();
            legend.ImbueLife = 0f;
            legend.ImbueLocal = false;
            legend.ImbueFlip = false;
            legend.ImbueToward = true;
            base.Forget(legend, state);
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // Only the state object returned by Attach passes this cast; anything else yields an
            // empty string.
            TwinBlades blades = state as TwinBlades;
            if (blades == null) return "";
            return blades.Forge(prefab, shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Reports the item's fire and frost together, rounded: 12.4 fire plus 7.3 frost shows
            // as 20.
            HitData.DamageTypes d = item.GetDamage();
            return Loc.T("legend_power_zero_blades", Mathf.RoundToInt(d.m_fire + d.m_frost));
        }
    }

    // ---------------------------------------------------------------- Twin throw

    internal sealed class TwinThrowClass : TwinClass
    {
        internal override string Name { get { return "twin_throw"; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Returning null here leaves the shared twin state untouched.
            if (!Shipped(legend, Name, problems))
            {
                return null;
            }

            TwinThrow throwing = new TwinThrow();
            // Each number falls back to the TwinThrow default and is then clamped. For example,
            // range 100 becomes 80, and speed 2 becomes 5.
            throwing.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", throwing.Range), 4f, 80f);
            throwing.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", throwing.Speed), 5f, 120f);
            throwing.BackSpeed = Mathf.Clamp(LegendDefinitions.Num(p, "back_speed", throwing.BackSpeed), 5f, 120f);
            throwing.BackShare = Mathf.Clamp(LegendDefinitions.Num(p, "back_share", throwing.BackShare), 0f, 2f);
            throwing.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", throwing.Radius), 0.05f, 4f);
            throwing.Stamina = Mathf.Clamp(LegendDefinitions.Num(p, "stamina", throwing.Stamina), 0f, 100f);
            throwing.Angle = Mathf.Clamp(LegendDefinitions.Num(p, "angle", throwing.Angle), 0f, 45f);
            throwing.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", throwing.Share), 0f, 3f);
            throwing.Spin = Mathf.Clamp(LegendDefinitions.Num(p, "spin", throwing.Spin), 0f, 4000f);
            throwing.Meet = Mathf.Clamp01(LegendDefinitions.Num(p, "meet", throwing.Meet));
            throwing.Carrier = LegendDefinitions.Str(p, "carrier", throwing.Carrier);
            throwing.EmberLook = LegendDefinitions.Str(p, "ember_look", throwing.EmberLook);
            throwing.RimeLook = LegendDefinitions.Str(p, "rime_look", throwing.RimeLook);
            throwing.EmberGlow = Tone(p, "ember_glow", throwing.EmberGlow);
            throwing.RimeGlow = Tone(p, "rime_glow", throwing.RimeGlow);
            // Storing the throw on the shared state lets the patch class reach its melee attack
            // through the held item.
            TwinOf(legend).Throw = throwing;
            return throwing;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TwinThrow throwing = state as TwinThrow;
            if (throwing == null) return "";
            return throwing.Forge(prefab, shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TwinThrow throwing = state as TwinThrow;
            // Describes the throw only when its EmberRule and that rule's Made are both set;
            // otherwise it returns an empty string.
            return throwing != null && throwing.EmberRule != null && throwing.EmberRule.Made != null
                ? throwing.Describe(item) : "";
        }
    }
}
