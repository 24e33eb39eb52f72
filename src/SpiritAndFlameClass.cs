/*
 * Builds a SpiritAndFlame rule when Worn accepts the legend. DalretorSet applies the rule once
 * Pieces matching worn pieces are counted, adding a share of each outgoing hit as spirit and
 * scaling incoming fire.
 */
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Api;

namespace CysaRa.Content
{
    internal sealed class SpiritAndFlameClass : UlfhednarClass
    {
        internal const string Key = "spirit_and_flame";
        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Worn(legend, Key, problems)) return null;

            var rule = new SpiritAndFlame();
            rule.Set = LegendDefinitions.Str(p, "set", rule.Set);
            rule.Pieces = PackClass.Int(p, "pieces", rule.Pieces, 1, 4);
            rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 1f);
            rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 1f);
            // Multiplies fire reaching the wearer, so 0.6 turns 40 fire into 24.
            rule.FireTaken = PackClass.Num(p, "fire_taken", rule.FireTaken, 0.1f, 1f);
            rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is SpiritAndFlame rule ? rule.Describe(item) : "";
    }
}
