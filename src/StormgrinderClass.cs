using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Shared piece for the grinder trio: clamping the numbers and counts they all read.
    internal abstract class StormgrinderClass : LegendPowerClass
    {
        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, fallback), low, high);
        }

        protected static int Count(Dictionary<string, object> p, string key, int fallback, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, fallback), low, high);
        }
    }
}
