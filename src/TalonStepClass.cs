/*
 * Builds a TalonStep rule when Worn accepts the legend; DalretorSet lays its claw marks behind the
 * wearer each time a dodge begins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TalonStepClass : UlfhednarClass
    {
        internal const string Key = "talon_step";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new TalonStep();
            rule.Claws = PackClass.Int(p, "claws", rule.Claws, 1, 5);
            rule.Length = PackClass.Num(p, "length", rule.Length, 0.5f, 6f);
            // Lasts is cut into half-second ticks, so 3 gives six ticks, and Fire is the total
            // spread over them.
            rule.Lasts = PackClass.Num(p, "lasts", rule.Lasts, 0.5f, 10f);
            rule.Fire = PackClass.Num(p, "fire", rule.Fire, 0f, 300f);
            rule.GrownFire = PackClass.Num(p, "grown_fire", rule.GrownFire, rule.Fire, 400f);
            rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 0.5f, 60f);
            // Read after Cooldown, which is its upper bound.
            rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 0.5f, rule.Cooldown);
            rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        /// <summary>
        /// Dropping the class clears DalretorSet's transient state, including the dodge edge
        /// tracking.
        /// </summary>
        internal override void Forget(Legend legend, object state) => DalretorSet.Calm();

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is TalonStep rule ? rule.Describe(item) : "";
    }
}
