/*
 * Shared helpers for wyrm power classes: a check that refuses a legend set in a slot, and readers
 * that take numbers and colours from a parameter dictionary and clamp them.
 */
using System.Collections.Generic;

namespace CysaRa.Content
{
internal abstract class WyrmClass : LegendPowerClass
{
    /// <summary>
    /// Passes when Slot is 0 or below; otherwise adds a problem naming the legend and power and
    /// returns false.
    /// </summary>
    protected static bool Shipped(Legend legend, string name,
        List<string> problems)
    {
        if (legend.Slot <= 0)
        {
            return true;
        }
        problems.Add("legend " + legend.Id + " " + name + " makes a new network "
            + "prefab, so it works only on a shipped legendary, not in a slot");
        return false;
    }

    /// <summary>
    /// Reads the value with `now` as the default, then clamps it to low..high.
    /// </summary>
    protected static float Num(Dictionary<string, object> p, string key,
        float now, float low, float high)
    {
        return UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
    }

    protected static int Int(Dictionary<string, object> p, string key,
        int now, int low, int high)
    {
        return UnityEngine.Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
    }

    /// <summary>
    /// Needs a list of at least three values; each channel is clamped to 0..4 and alpha is 1.
    /// Anything else returns `now`.
    /// </summary>
    protected static UnityEngine.Color Tone(Dictionary<string, object> p,
        string key, UnityEngine.Color now)
    {
        List<object> values = LegendDefinitions.Obj(p, key) as List<object>;
        return values != null && values.Count >= 3
            ? new UnityEngine.Color(
                UnityEngine.Mathf.Clamp(LegendDefinitions.F(values[0]), 0f, 4f),
                UnityEngine.Mathf.Clamp(LegendDefinitions.F(values[1]), 0f, 4f),
                UnityEngine.Mathf.Clamp(LegendDefinitions.F(values[2]), 0f, 4f),
                1f)
            : now;
    }
}
}
