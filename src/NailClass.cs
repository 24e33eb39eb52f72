/*
 * Gives the nailed legendary's power classes a shared slot check and readers that clamp numbers
 * taken from a definition.
 */
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// Shared helpers for the nailed legendary's power classes.
    /// </summary>
    internal abstract class NailClass : LegendPowerClass
    {
        /// <summary>
        /// A slot of zero or below passes; any other slot adds a problem naming the legend and
        /// power and returns false.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name
                       + " makes a new network prefab, so it works only on a shipped"
                       + " legendary, not in a slot");
            return false;
        }

        protected static float Num(Dictionary<string, object> p, string key, float now,
                                   float low, float high)
        {
            // Whatever is read is held within low and high, so with 0.2 and 3 a read of 5 gives 3.
            return UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now,
                                 int low, int high)
        {
            return UnityEngine.Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }
}
