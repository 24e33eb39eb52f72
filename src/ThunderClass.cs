/*
 * Base class for the thunder powers with shared helpers. Shipped accepts a legend only when its
 * Slot is zero or less, and otherwise records a problem and returns false. Num and Int read a
 * value with a fallback and clamp it into a range; Str reads a string with a fallback.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class ThunderClass : LegendPowerClass
    {
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            // For example, a stored 50 with low 0 and high 30 comes back as 30.
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        protected static string Str(Dictionary<string, object> p, string key, string now)
        {
            return LegendDefinitions.Str(p, key, now);
        }
    }
}
