/*
 * Builds the TidyMind state for the tidy_mind key from the pack. Attach yields no state when Worn
 * rejects the legend, and Describe delegates to the state or returns an empty string when the
 * state is of another type.
 */
using System.Collections.Generic;

namespace CysaRa.Content;

// The tidy_mind class: only on a worn piece - marks nearby loot and softens the stagger of hits taken.

internal sealed class TidyMindClass : UlfhednarClass
{
    internal const string Key = "tidy_mind";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        if (!Worn(legend, Key, problems))
        {
            return null;
        }
        TidyMind rule = new TidyMind();
        rule.Reach = Num(p, "reach", rule.Reach, 2f, 40f);
        rule.Stagger = Num(p, "stagger", rule.Stagger, 0f, 0.9f);
        // The Stagger read just above is passed as the lower bound, so stagger has to be read
        // before grown_stagger.
        rule.GrownStagger = Num(p, "grown_stagger", rule.GrownStagger, rule.Stagger, 0.9f);
        rule.Every = Num(p, "every", rule.Every, 1f, 30f);
        rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
        return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is TidyMind tidy ? tidy.Describe(item) : "";
    }
}
