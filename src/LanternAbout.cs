using System;
using HarmonyLib;
namespace CysaRa.Content
{
 /// <summary>what each lantern ring's own power does, told in that ring's own tooltip under the power's own line.</summary>
[HarmonyPatch]
internal static class LanternAbout
{
    /// <summary>the line a power shows, blank where it has no line of its own</summary>
    internal static string Of(LanternPower power)
    {
        if (power == null)
        {
            return "";
        }
        string key = "lantern_ring_power_" + power.Id + "_about";
        string words = Loc.T(key);
        // A lookup that returns its own key is taken to mean no text exists, so the power shows no
        // line.
        return string.IsNullOrEmpty(words) || words == key ? "" : words;
    }

    /// <summary>
    /// Writes each power's line in a lantern ring's tooltip, right after the line that opens
    /// with the power's name, and nothing for a power that has no line.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(200)]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static void Told(ItemDrop.ItemData item, ref string __result)
    {
        // An empty tooltip is left as it is, with nothing to insert into.
        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        try
        {
            if (!LanternRing.IsRing(item) || !LanternPowers.On)
            {
                return;
            }
            // A colour with no power set adds nothing.
            LanternPower[] wanted = LanternPowers.SetOf(LanternRing.ColourOf(item));
            if (wanted == null)
            {
                return;
            }
            foreach (LanternPower power in wanted)
            {
                string words = Of(power);
                if (words.Length == 0)
                {
                    continue;
                }
                // the power's own line is found by the name it opens with
                string line = "\n" + power.Name + ": ";
                // An ordinal search is used, so the match does not depend on culture.
                int at = __result.IndexOf(line, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // the words go at the end of that line, before its colour closes where it
                    // closes first
                    int below = __result.IndexOf('\n', at + line.Length);
                    int close = __result.IndexOf("</color>", at + line.Length, StringComparison.Ordinal);
                    // Whichever comes first, the line break or the closing colour tag, ends the
                    // line. This keeps the added text outside the name's colour.
                    if (below < 0 || (close >= 0 && close < below))
                    {
                        below = close;
                    }
                    if (below < 0)
                    {
                        // If the line is the last one and has no closing tag, the text goes at the
                        // very end.
                        below = __result.Length;
                    }
                    // Each insertion moves later text, but each power searches the tooltip again,
                    // so its own line is still found.
                    __result = __result.Insert(below, "\n<color=#9fb0c0>   " + words + "</color>");
                }
            }
        }
        catch (Exception)
        {
            // leaves the game's own words standing
        }
    }
}
}
