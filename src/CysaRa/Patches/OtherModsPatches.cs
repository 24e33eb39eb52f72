using HarmonyLib;

namespace CysaRa.Patches
{
    // The neighbours are looked at again as the local player spawns, so the overlap message reaches the player.
    [HarmonyPatch]
    internal static class OtherModsPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Spawned(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) OtherMods.OnSpawn();
        }
    }
}
