/*
 * Builds the TidyMind rule used by TelroriaSet's drop scan and stagger cut, reading reach,
 * stagger, interval and look from p.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
  internal sealed class TidyMindClass : UlfhednarClass
  {
    internal const string Key = "tidy_mind";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      // A failed UlfhednarClass.Worn check returns null, so no rule state is attached.
      if (!UlfhednarClass.Worn(legend, Key, problems)) return null;
      var rule = new TidyMind();
      rule.Reach = PackClass.Num(p, "reach", rule.Reach, 2f, 40f);
      rule.Stagger = PackClass.Num(p, "stagger", rule.Stagger, 0f, 0.9f);
      // grown_stagger is floored by the stagger just read and capped at 0.9.
      rule.GrownStagger = PackClass.Num(p, "grown_stagger", rule.GrownStagger, rule.Stagger, 0.9f);
      rule.Every = PackClass.Num(p, "every", rule.Every, 1f, 30f);
      rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
      return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as TidyMind;
      return rule == null ? "" : rule.Describe(item);
    }
  }
}
