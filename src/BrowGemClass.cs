/*
 * Reads the brow gem's settings from a parameter map into a BrowGem rule, but only when Worn
 * accepts the legend; otherwise nothing is attached. Describe hands off to the rule when the state
 * is one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BrowGemClass : UlfhednarClass
    {
        internal const string Key = "brow_gem";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new BrowGem();
            rule.Lasts = PackClass.Num(p, "lasts", rule.Lasts, 1f, 30f);
            rule.Bonus = PackClass.Num(p, "bonus", rule.Bonus, 0f, 1f);
            // GrownBonus uses the Bonus read just above as its lower bound, so Bonus must be read
            // first.
            rule.GrownBonus = PackClass.Num(p, "grown_bonus", rule.GrownBonus, rule.Bonus, 1f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is BrowGem rule ? rule.Describe(item) : "";
    }
}
