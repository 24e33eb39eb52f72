using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Loosens the game's placement rules, each behind its own synced option: building inside the spawn stones' no-build area and inside every other
/// no-build location, storage that skips the clipping test, ordinary pieces that skip the clipping, blocking, player and station extension checks,
/// and such pieces on tilted surfaces.
/// </summary>
[HarmonyPatch]
internal static class BuildNearPlaces
{
    /// <summary>Allows building inside the spawn stones' no-build area.</summary>
    internal static Synced<bool> SpawnStones = null!;

    /// <summary>
    /// Allows building inside every other no-build location.
    /// </summary>
    internal static Synced<bool> Altars = null!;

    /// <summary>
    /// Lets a piece that holds a container skip the ghost clipping test.
    /// </summary>
    internal static Synced<bool> LooseChests = null!;

    /// <summary>
    /// Lets an ordinary piece (see <see cref="LooseFits"/>) skip the ghost clipping test, its block radius, the check against players and the check
    /// against other station extensions while it is being placed.
    /// </summary>
    internal static Synced<bool> LoosePieces = null!;

    /// <summary>
    /// Lets an ordinary piece that is normally refused on tilted surfaces be placed on one.
    /// </summary>
    internal static Synced<bool> Slopes = null!;

    private const string StartTemple = "StartTemple";

    private static int _placing;
    /// <summary>
    /// This is a counter rather than a flag, so a nested or re-entered UpdatePlacement does not
    /// close the window early.
    /// </summary>
    internal static bool Placing => _placing > 0;

    private static bool Stones => SpawnStones != null && SpawnStones.Value;
    private static bool Others => Altars != null && Altars.Value;
    private static bool Chests => LooseChests != null && LooseChests.Value;

    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

    private static readonly AccessTools.FieldRef<System.Collections.Generic.List<Location>> All =
        SafeAccess.StaticFieldRef<System.Collections.Generic.List<Location>>(typeof(Location), "s_allLocations");

    private static readonly System.Collections.Generic.HashSet<string> Told =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Opens Placing for as long as the local player's UpdatePlacement runs. A finalizer closes it again, so every way out of the method is covered.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static void PlacingStarts(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            _placing++;
        }
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static Exception? PlacingEnds(Exception? __exception, Player __instance)
    {
        // The guard against going below zero keeps an unmatched finalizer from leaving the counter
        // negative.
        if (__instance == Player.m_localPlayer && _placing > 0)
        {
            _placing--;
        }

        return __exception;
    }

    /// <summary>
    /// While placing, answers the no-build check itself: a no-build location containing the point refuses it only if its kind is not allowed. Each
    /// allowed location is logged once.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    private static bool LetThemBuild(Vector3 point, ref bool __result)
    {
        // Outside the local player's placement, the game's own check runs unchanged, including for
        // other callers.
        if (_placing <= 0 || (!Stones && !Others) || All == null)
        {
            return true;
        }

        List<Location>? all = All();
        if (all == null)
        {
            return true;
        }

        bool keep = false;
        foreach (Location location in all)
        {
            // The zero radius and the true argument make IsInside test the location's own no-build
            // shape without extra margin.
            if (location == null || !location.m_noBuild || !location.IsInside(point, 0f, true))
            {
                continue;
            }

            // GetPrefabName strips the instance suffix so the name matches StartTemple and dedups
            // per kind in Told.
            string name = Utils.GetPrefabName(location.gameObject.name);
            bool stone = name == StartTemple;

            if ((stone && Stones) || (!stone && Others))
            {
                if (Told.Add(name))
                {
                    Plugin.Log.LogInfo($"Building is let near {name}, which the game keeps free of building, because {(stone ? "Build near the spawn stones" : "Build in no-build places")} is on.");
                }

                continue;
            }

            // One disallowed location is enough to refuse, even if allowed ones also contain the
            // point.
            keep = true;
            break;
        }

        // If nothing refused, this is false even when no location contained the point, the same as
        // the unpatched outcome.
        __result = keep;
        return false;
    }

    /// <summary>
    /// Skips the ghost clipping test for a loose piece, or for anything holding a container when storage is let in.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.TestGhostClipping))]
    private static bool ChestsSqueezeIn(GameObject ghost, ref bool __result)
    {
        if (ghost == null)
        {
            return true;
        }

        // A loose piece is checked first on its own terms, then any piece that holds a container.
        if (!(Loose && LooseFits(ghost.GetComponent<Piece>())) &&
            !(Chests && ghost.GetComponentInChildren<Container>(true) != null))
        {
            return true;
        }

        __result = false;
        return false;
    }

    private static bool Loose => LoosePieces != null && LoosePieces.Value;

    /// <summary>An ordinary piece: not a cultivated-ground, ground, repair or remove piece, and not a plant.</summary>
    private static bool LooseFits(Piece? piece) => piece != null && !piece.m_cultivatedGroundOnly && !piece.m_groundPiece && !piece.m_repairPiece && !piece.m_removePiece &&
        piece.GetComponent<Plant>() == null;

    // The ghost piece's own block radius, remembered per ghost so it can be put back when the piece no longer counts as loose.
    private static float _ghostBlock;
    /// <summary>
    /// Tracked by reference, so switching back to an earlier ghost re-reads its radius, which may
    /// already have been zeroed for a loose piece.
    /// </summary>
    private static Piece? _ghostPiece;
    private static bool _ghosting;
    private static Piece? _sloped;

    /// <summary>
    /// Before the local player's ghost is updated, a loose piece gets a block radius of zero and the player and extension checks are switched off for
    /// this update; any other piece gets its own block radius back. With slopes allowed, an ordinary piece's tilt rule is lifted until the update ends.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static void GhostStarts(Player __instance)
    {
        _ghosting = false;
        if (__instance != Player.m_localPlayer || Ghost == null)
        {
            return;
        }

        GameObject? ghost = Ghost(__instance);
        Piece? piece = ghost != null ? ghost.GetComponent<Piece>() : null;
        if (piece == null)
        {
            // Clearing this makes the next real ghost count as new and record its radius afresh.
            _ghostPiece = null;
            return;
        }

        // A new ghost piece: remember its own block radius.
        if (piece != _ghostPiece)
        {
            _ghostPiece = piece;
            _ghostBlock = piece.m_blockRadius;
        }

        bool loose = Loose && LooseFits(piece);

        // Non-loose pieces are restored every update, so turning LoosePieces off mid-session gives
        // the radius back.
        piece.m_blockRadius = loose ? 0f : _ghostBlock;
        _ghosting = loose;

        // Lifted only for this update; the finalizer puts it back.
        if (Slopes != null && Slopes.Value && piece.m_notOnTiltingSurface && LooseFits(piece))
        {
            // This mutates the ghost's Piece, so it must be restored in the finalizer; otherwise
            // the ghost would keep tilting allowed.
            piece.m_notOnTiltingSurface = false;
            _sloped = piece;
        }
    }

    /// <summary>Closes the window again whatever happened, and gives a piece its tilt rule back.</summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static Exception? GhostEnds(Exception? __exception)
    {
        // _ghosting being cleared here confines the player and extension overrides to the span of
        // UpdatePlacementGhost.
        _ghosting = false;
        if (_sloped != null)
        {
            // It is always set back to true, which was its value when lifted, since only pieces
            // with the rule set are lifted.
            _sloped.m_notOnTiltingSurface = true;
            _sloped = null;
        }

        return __exception;
    }

    /// <summary>
    /// While a loose piece's ghost is being updated, players never stand in its way.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.CheckPlacementGhostVSPlayers))]
    private static bool PlayersInTheWay(ref bool __result)
    {
        if (!_ghosting)
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// While a loose piece's ghost is being updated, another station extension in range does not refuse it.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange))]
    private static bool ExtensionsSideBySide(ref bool __result)
    {
        // Extension checks outside a loose ghost update are left to the game.
        if (!_ghosting)
        {
            return true;
        }

        __result = false;
        return false;
    }
}
