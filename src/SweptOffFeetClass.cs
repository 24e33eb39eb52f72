/*
 * Builds a state for the swept_off_their_feet key holding only a push value, and lets Describe
 * delegate to it. No Forge or Forget is overridden here.
 */
using System.Collections.Generic;

namespace CysaRa.Content;

// The swept_off_their_feet class: reads the push share from the pack.

internal sealed class SweptOffFeetClass : PackClass
{
    internal const string Key = "swept_off_their_feet";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        SweptOffFeet rule = new SweptOffFeet();
        rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 2f);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SweptOffFeet swept ? swept.Describe(item) : "";
    }
}
