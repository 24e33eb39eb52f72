using HarmonyLib;

namespace CysaRa.Patches
{
    // A postfix rather than a rewrite of the ghost-placement step: the game's ghost
    // position is the starting point, and the snaps move it from there.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class WorldGridPatches
    {
        [HarmonyPostfix]
        private static void SnapToTheGrid(Player __instance)
        {
            // Order matters: each snap starts from where the previous one left the ghost, and the
            // grid snap is applied last.
            Content.SignSnapPoints.AfterGhost(__instance);
            Content.TargetSnapPoints.AfterGhost(__instance);
            Content.WorldGrid.AfterGhost(__instance);
        }
    }
}
