/*
 * Builds a CoiledWyrm rule from a parameter map when Worn accepts the legend, and returns null
 * otherwise; DalretorSet reads the rule to fire the low-health coil. Each grown value is read
 * after its base, because it uses the base as a bound.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class CoiledWyrmClass : UlfhednarClass
    {
        internal const string Key = "coiled_wyrm";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new CoiledWyrm();
            // Below is a fraction of maximum health, and DalretorSet fires the coil only at or
            // under it.
            rule.Below = PackClass.Num(p, "below", rule.Below, 0.05f, 0.9f);
            rule.Heal = PackClass.Num(p, "heal", rule.Heal, 0f, 1f);
            rule.GrownHeal = PackClass.Num(p, "grown_heal", rule.GrownHeal, rule.Heal, 1f);
            rule.Radius = PackClass.Num(p, "radius", rule.Radius, 1f, 20f);
            rule.GrownRadius = PackClass.Num(p, "grown_radius", rule.GrownRadius, rule.Radius, 30f);
            rule.Spirit = PackClass.Num(p, "spirit", rule.Spirit, 0f, 500f);
            rule.GrownSpirit = PackClass.Num(p, "grown_spirit", rule.GrownSpirit, rule.Spirit, 800f);
            rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 300f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 10f, 1800f);
            // The grown cooldown takes the base cooldown as its upper bound, the reverse of the
            // other grown values, so Cooldown must be read first.
            rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 10f, rule.Cooldown);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is CoiledWyrm rule ? rule.Describe(item) : "";
    }
}
