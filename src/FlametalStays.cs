using HarmonyLib;

namespace CysaRa.Content
{
    // With the setting on, the flametal leviathans (and any leviathan with "Lava" in its
    // name) neither react to hits nor leave.
    [HarmonyPatch]
    static class FlametalStays
    {
        static bool Holds(Leviathan leviathan) =>
            leviathan != null && Plugin.FlametalNeverSinks != null && Plugin.FlametalNeverSinks.Value &&
            (leviathan.m_leaveStat == PlayerProfile.Stats.ScourgesDefeated ||
             leviathan.gameObject.name.IndexOf("Lava", System.StringComparison.OrdinalIgnoreCase) >= 0);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Leviathan), "OnHit")]
        static bool KeepStill(Leviathan __instance) => !Holds(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Leviathan), "Leave")]
        static bool StayUp(Leviathan __instance) => !Holds(__instance);
    }
}
