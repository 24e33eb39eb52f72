using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>The shared base of the mistletoe's powers.</summary>
    internal abstract class MistletoeClass : LegendPowerClass
    {
        /// <summary>
        /// A power that makes a new network prefab works only on a shipped legendary,
        /// not in a slot.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // A slot of zero or less counts as a shipped legendary, and the check passes.
            if (legend.Slot <= 0) return true;
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            // The value read is clamped to low..high, so a definition can never push a number out
            // of that range.
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }
}
