using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The bounty board keeps the old sign's pivot at the board's own middle.
    /// While placing, a ghost whose pivot sits on a floor is lifted by the
    /// board's height, so the board stands on that floor; anywhere else it is
    /// left alone.
    /// </summary>
    [HarmonyPatch]
    internal static class BountyBoardPlacing
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void StandUp(Player __instance)
        {
            // The field may not have been found; then placement is left as the game has it.
            if (Ghost == null || __instance != Player.m_localPlayer) return;
            var ghost = Ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;
            // Only the bounty board's own ghost.
            if (ghost.name != "MP_BountyBoard") return;
            Vector3 at = ghost.transform.position;
            // Only a ghost whose pivot sits on a floor is raised; one on a wall keeps the game's
            // own placement.
            if (!BountyBoardModel.OnFloor(at)) return;
            // Lifted by 1.4 m, so the board's bottom lands at 0.8 m and the model's feet touch the
            // floor.
            ghost.transform.position = at + Vector3.up * BountyBoardModel.Lift;
        }
    }
}
