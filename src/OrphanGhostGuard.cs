using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The placement ghost left holding a prefab when the piece behind it was taken
    /// away, which threw a null error every frame until something else rebuilt it.
    /// </summary>
    /// <remarks>
    /// When the piece table answers with no selected prefab while a ghost still
    /// stands, the ghost is rebuilt before the game updates it.
    /// </remarks>
    [HarmonyPatch]
    internal static class OrphanGhostGuard
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, PieceTable> Table = SafeAccess.FieldRef<Player, PieceTable>("m_buildPieces");
        private static readonly Action<Player> RebuildGhost = SafeAccess.Call<Action<Player>>(typeof(Player), "SetupPlacementGhost");

        internal static int Dropped;

        internal static bool Orphan(GameObject ghost, PieceTable table)
        {
            // A ghost with no table counts as orphaned as well as one whose table has nothing
            // selected.
            return ghost != null && (table == null || table.GetSelectedPrefab() == null);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void DropOrphanGhost(Player __instance)
        {
            // Only the local player's ghost is checked; other players' updates pass untouched.
            if (Ghost == null || Table == null || RebuildGhost == null || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                if (!Orphan(Ghost(__instance), Table(__instance))) return;
                // The game's own setup is run again to rebuild the ghost for the current selection
                // before the update reads it.
                RebuildGhost(__instance);
                Dropped++;
                if (_said == false)
                {
                    _said = true;
                    Plugin.Log.LogInfo("A building ghost was left without a selected piece behind it, so it was taken down instead of erroring every frame. Said once.");
                }
            }
            catch (Exception e)
            {
                // A failure here only warns; the game's update still runs after the prefix.
                ServerFar.Warn("The orphan building ghost guard could not run", e);
            }
        }

        private static bool _said;
    }
}
