/*
 * Applies the building options as Harmony prefixes, postfixes and finalizers around the game's
 * placement, removal and support checks. One depth counter goes up in the prefixes of
 * TryPlacePiece, UpdatePlacement and PlacePiece and down in their finalizers, which lets the
 * ConsumeResources prefix tell a placement from any other spend. Two other flags are set in a
 * prefix and put back in the matching finalizer: the ghost piece's dungeon flag around
 * UpdatePlacementGhost, and the player's no-cost flag around RemovePiece. On CheckCanRemovePiece
 * the refusal flag is cleared at Priority.First and read at Priority.Low, so a prefix that runs
 * between the two can call RefuseRemoval and keep the refusal.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Free Building: placing a piece costs no resources and every piece counts as
    // affordable.
    //
    // Build in caves and crypts: the placement ghost's piece is let into dungeons
    // while the ghost is updated, and building inside an interior is allowed unless
    // a boss fight is on there.
    //
    // Remove without a station: the workbench check on removal is waived.
    //
    // Ignore Stability: every piece counts as supported.
    [HarmonyPatch]
    internal static class BuildPatches
    {
        /// <summary>
        /// Both accessors are checked against null before they are called. CloseTheStationGate
        /// makes the one exception, and it only calls PlacementCost after OpenTheStationGate has
        /// already used it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, bool> PlacementCost =
            SafeAccess.FieldRef<Player, bool>("m_noPlacementCost");

        /// <summary>
        /// Counts nested entries into the three placement methods. Finalizers run even when the
        /// original throws, so a failed placement still brings the count back down.
        /// </summary>
        private static int _placementDepth;
        /// <summary>
        /// The ghost piece whose m_allowedInDungeons was switched on for a single
        /// UpdatePlacementGhost call. It is cleared again in that call's finalizer.
        /// </summary>
        private static Piece _dungeonPiece;
        private static bool _dungeonPieceWasAllowed;
        /// <summary>
        /// Set by RefuseRemoval during one CheckCanRemovePiece call and cleared at the start of the
        /// next call.
        /// </summary>
        private static bool _ownRefusal;
        /// <summary>
        /// True only when OpenTheStationGate turned m_noPlacementCost on by itself. Because of
        /// this, the finalizer never clears a flag that was already set before the call.
        /// </summary>
        private static bool _costWasWaived;
        /// <summary>
        /// Keeps the interior message to a single log line.
        /// </summary>
        private static bool _toldInterior;

        // True only while a piece is being placed, so resources are skipped for
        // placement alone.
        internal static bool PlacingPiece
        {
            get { return _placementDepth > 0; }
        }

        // Either Free Building or removal without a station is on.
        internal static bool StationWaived
        {
            // && binds tighter than ||, so this reads as FreeBuilding, or else the removal option
            // exists and is on.
            get { return Plugin.FreeBuilding.Value || Plugin.RemoveWithoutStation != null && Plugin.RemoveWithoutStation.Value; }
        }

        // Called when a removal has been refused elsewhere, so the refusal is not
        // waived below.
        internal static void RefuseRemoval()
        {
            _ownRefusal = true;
        }

        /// <summary>
        /// The finalizer returns void, so any exception thrown by TryPlacePiece is passed on
        /// unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void BeforeTryPlacePiece(Piece piece)
        {
            _placementDepth++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void AfterTryPlacePiece()
        {
            _placementDepth--;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void BeforeUpdatePlacementGhost(Player __instance)
        {
            // The state from the previous call is cleared first, so a stale piece is never
            // switched back.
            _dungeonPiece = null;
            _dungeonPieceWasAllowed = false;

            if (Plugin.BuildInDungeons == null || !Plugin.BuildInDungeons.Value) return;
            if (PlacementGhost == null) return;
            if (__instance == null) return;

            GameObject ghost = PlacementGhost(__instance);
            Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
            // A piece that is already allowed in dungeons is left alone and not recorded, so the
            // finalizer will not turn its flag off.
            if (piece == null || piece.m_allowedInDungeons) return;

            _dungeonPiece = piece;
            _dungeonPieceWasAllowed = true;
            piece.m_allowedInDungeons = true;
        }

        /// <summary>
        /// Priority.Last runs this postfix after the other postfixes, so it sees their answer. It
        /// only turns true into false, and only when all of these hold: the option is on, the point
        /// is inside an interior, the local player is in place mode, and no boss dungeon is active
        /// at the point.
        /// </summary>
        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void InteriorsAreOpen(Vector3 point, ref bool __result)
        {
            if (!__result) return;
            if (Plugin.BuildInDungeons == null || !Plugin.BuildInDungeons.Value) return;
            if (!Character.InInterior(point)) return;

            Player local = Player.m_localPlayer;
            if (local == null || !local.InPlaceMode()) return;

            if (Location.IsInsideActiveBossDungeon(point)) return;

            __result = false;
            if (!_toldInterior)
            {
                _toldInterior = true;
                Plugin.Log.LogInfo("Build in caves and crypts: building is let inside a cave or crypt, " +
                    "which the game counts as part of its no build place. A boss room stays closed while its boss fight is on.");
            }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static void AfterUpdatePlacementGhost()
        {
            // Turns the flag off again, so the piece is allowed in dungeons only while
            // UpdatePlacementGhost runs.
            if (_dungeonPieceWasAllowed && _dungeonPiece != null)
            {
                _dungeonPiece.m_allowedInDungeons = false;
            }
            _dungeonPiece = null;
            _dungeonPieceWasAllowed = false;
        }

        /// <summary>
        /// UpdatePlacement also counts as placing, so a ConsumeResources call made during it is
        /// skipped as well when Free Building is on.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static void BeforeUpdatePlacement()
        {
            _placementDepth++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static void AfterUpdatePlacement()
        {
            _placementDepth--;
        }

        /// <summary>
        /// Depths add up when these calls nest, for example 1 and then 2. PlacingPiece stays true
        /// until the outermost finalizer brings the count back to 0.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void BeforePlacePiece()
        {
            _placementDepth++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void AfterPlacePiece()
        {
            _placementDepth--;
        }

        // With Free Building on, a placement is not marked as cheated unless the
        // no-cost cheat is on.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void FreeBuildTakesNoMark(Player __instance, ref bool cheated)
        {
            // Example: with Free Building on and the no-cost cheat off, cheated becomes false.
            // With the cheat on, it stays true. A null player counts as having the cheat off.
            if (cheated && FreeBuildSpendsNothing(Plugin.FreeBuilding.Value, __instance != null && __instance.NoCostCheat()))
                cheated = false;
        }

        internal static bool FreeBuildSpendsNothing(bool freeBuilding, bool noCostCheat)
        {
            return freeBuilding && !noCostCheat;
        }

        /// <summary>
        /// __1 is the second argument, the RequirementMode. The IsKnown mode is left to the game,
        /// so the set of known pieces does not change; every other mode reports true.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void AlwaysAffordable(Player.RequirementMode __1, ref bool __result)
        {
            if (__1 != Player.RequirementMode.IsKnown && Plugin.FreeBuilding.Value)
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        private static bool SkipResourceCost()
        {
            // Returning false skips ConsumeResources. This happens only when Free Building is on
            // and a placement is under way; any other call still pays.
            return !Plugin.FreeBuilding.Value || !PlacingPiece;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ForgetLastRefusal()
        {
            _ownRefusal = false;
        }

        /// <summary>
        /// __runOriginal is false when an earlier prefix has already skipped the original, and
        /// returning it keeps that choice. Otherwise __result is set to true and false is returned,
        /// so the game's own check does not run.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool RemoveWithoutStation(Piece piece, ref bool __result, bool __runOriginal)
        {
            if (_ownRefusal || !StationWaived || BoatKeepsItsWorkbench(piece)) return __runOriginal;
            __result = true;
            return false;
        }

        // With the boat workbench option on, a ship's pieces keep the game's own
        // workbench check.
        internal static bool BoatKeepsItsWorkbench(Piece piece)
        {
            if (Plugin.BoatRepairNeedsWorkbench == null || !Plugin.BoatRepairNeedsWorkbench.Value) return false;
            if (piece == null) return false;
            // True when the option is on and either the piece itself or one of its parents carries
            // a Ship.
            return piece.GetComponent<Ship>() != null || piece.GetComponentInParent<Ship>() != null;
        }

        // While the station is waived, the local player's removal runs with no
        // placement cost set, and the flag is put back afterwards.
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void OpenTheStationGate(Player __instance)
        {
            _costWasWaived = false;
            // Only the local player's removal is changed; for anyone else the flag stays as it is.
            if (__instance != Player.m_localPlayer) return;
            if (PlacementCost == null || !StationWaived) return;
            // If the flag is already on, it is left alone and not recorded.
            if (PlacementCost(__instance)) return;
            _costWasWaived = true;
            PlacementCost(__instance) = true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyFinalizer]
        private static void CloseTheStationGate(Player __instance)
        {
            // The finalizer also runs when RemovePiece throws, so the flag is put back in every
            // case.
            if (_costWasWaived && __instance != null)
            {
                PlacementCost(__instance) = false;
            }
            _costWasWaived = false;
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveSupport))]
        [HarmonyPostfix]
        private static void AlwaysSupported(ref bool __result)
        {
            // While the option is on, this applies to every WearNTear support check.
            if (Plugin.IgnoreStability.Value)
            {
                __result = true;
            }
        }
    }
}
