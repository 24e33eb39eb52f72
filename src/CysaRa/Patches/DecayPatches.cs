using HarmonyLib;

namespace CysaRa.Patches
{
    // How rain wears a piece down, read each time a piece's wear is worked out.
    //
    // When Content.Waterproofing says a piece is kept dry, its rain timer is set to now, so the
    // rain does not wear it.
    [HarmonyPatch]
    internal static class DecayPatches
    {
        /// <summary>
        /// Null if the field is missing, and then rain wears pieces as in the game.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> RainTimer =
            SafeAccess.FieldRef<WearNTear, float>("m_rainTimer");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static void HoldOffTheRain(WearNTear __instance, float time)
        {
            if (__instance == null || RainTimer == null) return;
            // Setting the timer to the current time makes the piece count as having only just been
            // rained on.
            if (Content.Waterproofing.HoldRain(__instance, time, RainTimer(__instance)))
                RainTimer(__instance) = time;
        }

        // After the game's own wear, rain keeps at what Content.RainWreck lets it wear, and a
        // waterproofed piece takes its tint.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static void RainWearsOn(WearNTear __instance, float time)
        {
            Content.RainWreck.AfterWear(__instance, time);
            Content.RainWreck.TintIfSealed(__instance);
        }
    }
}
