/*
 * Builds a DragonWingbeat rule from a parameter map when Worn accepts the legend. DalretorSet uses
 * Up and Forward as the velocities it sets on a double-tapped airborne jump.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class DragonWingbeatClass : UlfhednarClass
    {
        internal const string Key = "dragon_wingbeat";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new DragonWingbeat();
            rule.Up = PackClass.Num(p, "up", rule.Up, 0f, 14f);
            rule.Forward = PackClass.Num(p, "forward", rule.Forward, 0f, 14f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 1f, 120f);
            // Read after Cooldown, which is its upper bound.
            rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 1f, rule.Cooldown);
            rule.Window = PackClass.Num(p, "window", rule.Window, 0.15f, 1f);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            return rule;
        }

        /// <summary>
        /// Dropping the class clears DalretorSet's transient state, including a half-finished
        /// double tap and the pending landing watch.
        /// </summary>
        internal override void Forget(Legend legend, object state) => DalretorSet.Calm();

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is DragonWingbeat rule ? rule.Describe(item) : "";
    }
}
