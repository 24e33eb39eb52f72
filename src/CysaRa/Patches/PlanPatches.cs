using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    ///   What a plan is allowed to do and not do.
    /// </summary>
    [HarmonyPatch]
    static class PlanPatches
    {
        /// <summary>
        /// Only the local setting is read; a null config entry counts as switched off, so planning
        /// stays off until the entry is bound.
        /// </summary>
        static bool Planning
        {
            get { return Content.Plans.Active && Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value; }
        }

        /// <summary>
        ///   No shortfall and no red placement while planning.
        ///   Skipped for pieces that shape the ground, pieces that move
        ///   and boards, and when the game only asks whether a piece is known.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        static void PlansAreFree(Piece __0, Player.RequirementMode __1, ref bool __result)
        {
            // The IsKnown mode only asks whether the piece shows up in the build menu, so
            // answering true here would list pieces the player never learned.
            if (__1 == Player.RequirementMode.IsKnown) return;
            // Ground shapers, moving pieces and boards are never plans, so they keep their real
            // cost and their real placement colour.
            if (!Planning || ShapesGround(__0) || Content.Plans.Moves(__0) || Content.BuildSites.IsBoard(__0)) return;
            __result = true;
        }

        // Nothing is taken for a plan that is placed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        static bool PlansCostNothing()
        {
            // The prefix takes no arguments, so the piece being paid for is taken to be the local
            // player's selected piece.
            Piece piece = Player.m_localPlayer != null ? Player.m_localPlayer.GetSelectedPiece() : null;
            // PlacingPiece confines the skip to an actual placement; a resource charge at any
            // other time goes through as usual.
            if (!Planning || !BuildPatches.PlacingPiece || ShapesGround(piece)) return true;
            if (Content.Plans.Moves(piece) || Content.BuildSites.IsBoard(piece)) return true;
            // Returning false skips the original method, so nothing leaves the inventory.
            return false;
        }

        /// <summary>
        ///   A plan of Level Ground or Clear Area would otherwise change
        ///   the ground, which is the one thing a plan must never do.
        ///   Tools that change the ground put a TerrainOp or a
        ///   TerrainModifier on the piece.
        /// </summary>
        static bool ShapesGround(Piece piece)
        {
            return piece != null && (piece.GetComponent<TerrainOp>() != null || piece.GetComponent<TerrainModifier>() != null);
        }

        // Nothing to find in a plan and nothing to take.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Pickable), "Interact")]
        static bool PlansCannotBePicked(Pickable __instance, ref bool __result)
        {
            // Anything NeverGives does not match runs the game's own pick unchanged.
            if (!WorldTweakPatches.NeverGives(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// The pick request can arrive by RPC without Interact running here, so it is refused on
        /// its own as well.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        static bool PlansGiveNothingWhenPicked(Pickable __instance)
        {
            return !WorldTweakPatches.NeverGives(__instance);
        }

        // After the other mods have had their word, so none of theirs
        // shows "Take" on something that cannot be taken.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        static void PlansOfferNoPickup(Pickable __instance, ref string __result)
        {
            // An empty hover text hides the whole prompt, not just the word "Take".
            if (WorldTweakPatches.NeverGives(__instance)) __result = "";
        }

        // A chest in a plan would otherwise open and be filled with the
        // player's things.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "Interact")]
        static bool PlanChestsStayShut(Container __instance, ref bool __result)
        {
            // Setting the result to false and skipping the original leaves the chest shut with no
            // inventory shown.
            if (!Content.Plans.IsPlan(__instance)) return true;
            __result = false;
            return false;
        }

        // Only what the local player places while planning; pieces that
        // move and boards stay real.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        static void NewPieceIsAPlan(Piece __instance, long uid)
        {
            // Only a piece created by the local player during a placement it started is marked, so
            // pieces that other players place, and pieces created outside placement, are left as
            // they are.
            if (!Planning || !BuildPatches.PlacingPiece || Player.m_localPlayer == null || uid != Player.m_localPlayer.GetPlayerID()) return;
            if (Content.Plans.Moves(__instance)) return;
            if (BuildSites.IsBoard(__instance)) return;
            Content.Plans.Mark(__instance);
        }

        // Applied when the plan comes back into being, whether it was
        // just placed or loaded with the world.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "Awake")]
        static void LoadedPlanLooksLikeOne(Piece __instance)
        {
            // Awake runs for every piece, so anything that is not a plan returns at once.
            if (!Content.Plans.IsPlan(__instance)) return;
            if (Content.Plans.Moves(__instance))
            {
                // A plan that moves is stranded rather than given the plan look.
                Content.Plans.Strand(__instance);
            }
            else
            {
                Content.Plans.Apply(__instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        static void ForgetPiece(Piece __instance)
        {
            // Runs for every destroyed piece, plan or not, so Forget has to accept pieces it never
            // marked.
            Content.Plans.Forget(__instance);
        }

        // A plan takes no damage.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        static bool PlansTakeNoDamage(WearNTear __instance)
        {
            // Returning false skips the original, so no hit on a plan ever reaches its health.
            return !Content.Plans.IsPlan(__instance);
        }

        // While planning, plans may hold other plans, so overlapping
        // another plan does not leave the new one red and refusing to
        // be placed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static void PlansHoldPlansWhilePlanning(Player __instance, out bool __state)
        {
            // The flag is kept in __state so the postfix only clears what this prefix set; a
            // remote player's ghost update never toggles the shared setting.
            __state = Planning && __instance == Player.m_localPlayer;
            if (__state) Content.Plans.LetPlansHoldPlans(true);
        }

        /// <summary>
        /// The allowance has to end with the ghost update, otherwise plans would go on holding
        /// plans outside placement.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static void PlansHoldNothingAfterwards(bool __state)
        {
            // Leaving this unset would let real pieces overlap plans everywhere.
            if (__state) Content.Plans.LetPlansHoldPlans(false);
        }

        // Nor does a plan wear down or fall.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        static bool PlansNeverFall(WearNTear __instance, ref bool __result)
        {
            // A false result tells the caller that no damage was applied.
            if (!Content.Plans.IsPlan(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Damage coming from other clients arrives by this RPC, so it is refused here as well as
        /// in Damage.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        static bool PlansTakeNoRemoteDamage(WearNTear __instance)
        {
            return !Content.Plans.IsPlan(__instance);
        }

        // Deleting a plan gives nothing back, because nothing went in.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), "DropResources")]
        static bool PlansRefundNothing(Piece __instance)
        {
            // Skipping the original means the plan gives no items back when it is removed.
            return !Content.Plans.IsPlan(__instance);
        }
    }
}
