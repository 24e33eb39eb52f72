using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Before each food update, records in Now whether that update will do its once-a-second work.
    [HarmonyPatch(typeof(Player))]
    internal static class FoodTick
    {
        // True when the food update will do its full work this call: it is forced, the timer cannot be read,
        // there is no player, or the timer rolls over during this update.
        internal static bool Will(Player player, float dt, bool forceUpdate)
        {
            // The timer rolls over when the time already gathered plus this frame's share reaches
            // one: 0.95 plus 0.1 at a food rate of 0.5 gives 1.0, so the full work runs.
            return forceUpdate || Timer is null || player == null || Timer(player) + dt * Game.m_foodRate >= 1f;
        }

        /// <summary>
        /// First priority makes Now set before any other prefix on the food update reads it.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch("UpdateFood")]
        private static void Before(Player __instance, float dt, bool forceUpdate)
        {
            Now = Will(__instance, dt, forceUpdate);
        }

        /// <summary>
        /// If the field cannot be bound, Timer is null and Will always answers true.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> Timer = SafeAccess.FieldRef<Player, float>("m_foodUpdateTimer");
        /// <summary>
        /// True until the first food update, so readers that run before then act as if the full
        /// work is due.
        /// </summary>
        internal static bool Now = true;
    }
}
