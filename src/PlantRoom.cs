using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets plants grow with only a share of the free room the game asks for around them.
    /// </summary>
    [HarmonyPatch]
    internal static class PlantRoom
    {
        // The least share of the room a plant can be set to need.
        internal const float Least = 0.25f;

        /// <summary>
        /// Set from outside this file; while it is null every plant keeps the game's full room.
        /// </summary>
        internal static Synced<float> Share;
        private static bool _told;

        /// <summary>
        /// How much of the room plants ask for.
        /// </summary>
        internal static float Factor
        {
            // Clamped on read, so a synced value of 0.1 still reads as 0.25 and one of 3 as 1.
            get { return Share != null ? Mathf.Clamp(Share.Value, Least, 1f) : 1f; }
        }

        /// <summary>
        /// The radius a plant really gets for its kind's base <paramref name="radius"/>, with the
        /// factor clamped between Least and 1.
        /// </summary>
        internal static float Scaled(float radius, float factor)
        {
            return radius * Mathf.Clamp(factor, Least, 1f);
        }

        // Scaled once, as each plant wakes.
        [HarmonyPostfix, HarmonyPatch(typeof(Plant), "Awake")]
        private static void LessRoom(Plant __instance)
        {
            float f = Factor;
            // At 1 nothing is scaled, so plants keep exactly the game's own radii.
            if ((Object)__instance == (Object)null || f >= 1f)
            {
                return;
            }
            // Both radii, the plant's own and the one for vines.
            __instance.m_growRadius = Scaled(__instance.m_growRadius, f);
            __instance.m_growRadiusVines = Scaled(__instance.m_growRadiusVines, f);
            // Logged for the first plant only, not once per plant that wakes.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("Room plants need is " + Mathf.RoundToInt(f * 100f)
                    + "%, so crops and saplings need that share of the game's room around them to grow.");
            }
        }
    }
}
