/*
 * Lets the local player place one rune hearth without paying, through Harmony patches on Player,
 * Piece and Hud. When Waives holds, both a first-priority prefix and a last-priority postfix
 * report HaveRequirements as met. UpdatePlacement is used to relearn recipes so the hearth becomes
 * known. The placement patches count nesting depth so that only the outermost TryPlacePiece or
 * PlacePiece decides whether a placement is the free one. During such a placement, SetCreator on a
 * hearth tags its ZDO, sets _skip so the next ConsumeResources does nothing, and writes UsedKey,
 * which ends the offer.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// The first hearth a player places is free while a workbench is near.
    [HarmonyPatch]
    internal static class RuneHearthFree
    {
        /// <summary>
        /// Only the presence of this key in the player's custom data matters: once it exists, with
        /// any value, the free hearth is spent.
        /// </summary>
        internal const string UsedKey = "MP_RH_FirstFree";
        internal const string FreeKey = "MP_RH_Free";
        /// <summary>
        /// Hashed once; the hash is the ZDO key that marks a placed hearth as the free copy.
        /// </summary>
        internal static readonly int FreeHash = StringExtensionMethods.GetStableHashCode(FreeKey);

        /// <summary>
        /// Delegate to Player's UpdateKnownRecipesList; LearnNow checks it for null and gives up
        /// when it is missing.
        /// </summary>
        private static readonly Action<Player> Relearn =
            SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateKnownRecipesList");

        /// <summary>
        /// True only inside an outermost placement call for which Applies held; Mark reads it.
        /// </summary>
        private static bool _placing;
        /// <summary>
        /// Counts nested TryPlacePiece and PlacePiece entries so that an inner call neither resets
        /// nor clears _placing.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Set by Mark and cleared after ConsumeResources or UpdatePlacement, so at most one
        /// payment is skipped.
        /// </summary>
        private static bool _skip;
        private static float _lookedAt;
        private static Piece _hearth;

        /// <summary>
        /// A null custom data map counts as not owed, so no waiver is offered before the player's
        /// data exists.
        /// </summary>
        internal static bool Owed(Player player) =>
            LanternRing.On && player != null &&
            player.m_customData != null && !player.m_customData.ContainsKey(UsedKey);

        internal static bool Applies(Player player, Piece piece) =>
            player != null && player == Player.m_localPlayer && RuneHearth.IsHearth(piece) && Owed(player);

        internal static bool IsFreeCopy(Piece piece)
        {
            var view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // Missing or invalid views read as not free, and the ZDO flag defaults to false.
            return view != null && view.IsValid() && view.GetZDO().GetBool(FreeHash, false);
        }

        /// The waiver applies only when the workbench the recipe names is near and, for a DLC piece, the DLC
        /// is on.
        internal static bool Waives(Player player, Piece piece, Player.RequirementMode mode)
        {
            if (!Applies(player, piece) || !StationNear(player, piece)) return false;
            if (!string.IsNullOrEmpty(piece.m_dlc) &&
                (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(piece.m_dlc))) return false;
            // The IsKnown mode also needs the ring; every other mode is waived once the station
            // and DLC checks pass.
            return mode != Player.RequirementMode.IsKnown || LanternRing.HasRing(player);
        }

        internal static bool Skipping => _skip;

        private static bool StationNear(Player player, Piece piece)
        {
            // A recipe that names no station needs none nearby.
            if (piece.m_craftingStation == null) return true;
            // When the zone system has global key 27 set, the station search is skipped and the
            // check passes.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey((GlobalKeys)27)) return true;
            // Looks for a build station with the recipe's station name in range of the player's
            // position.
            return CraftingStation.HaveBuildStationInRange(
                piece.m_craftingStation.m_name, player.transform.position) != null;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static bool Waive(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (!Waives(__instance, piece, mode)) return true;
            __result = true;
            // Returning false skips the original method, and __result is already true.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void Affordable(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Runs last so that a false left by the original method or by earlier postfixes is
            // turned back to true when the waiver holds.
            if (!__result && Waives(__instance, piece, mode)) __result = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static void Learn(Player __instance)
        {
            // Throttled to one attempt per second, and only while the offer stands and the player
            // is in place mode.
            if (__instance != Player.m_localPlayer || Time.time - _lookedAt < 1f || !Owed(__instance) ||
                !__instance.InPlaceMode()) return;
            _lookedAt = Time.time;
            // Exceptions from relearning are swallowed so they cannot break the placement update.
            try { LearnNow(__instance); }
            catch (Exception) { }
        }

        internal static bool LearnNow(Player player)
        {
            var hearth = HearthPiece();
            // Returns false when the prefab is missing, the recipe is already known, the IsKnown
            // waiver fails or the delegate is absent.
            if (hearth == null || player.IsRecipeKnown(hearth.m_name) ||
                !Waives(player, hearth, Player.RequirementMode.IsKnown) || Relearn == null) return false;
            Relearn(player);
            return player.IsRecipeKnown(hearth.m_name);
        }

        internal static Piece HearthPiece()
        {
            // Retried on each call until the prefab is found, then cached.
            if (_hearth == null && ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab("MP_RuneHearth");
                _hearth = prefab != null ? prefab.GetComponent<Piece>() : null;
            }
            return _hearth;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void BeforeTry(Player __instance, Piece piece) => Enter(__instance, piece);

        /// A finalizer runs whatever PlacePiece threw: a throw past Leave would leave every later placement
        /// "free".
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static void DoneTry() => Leave();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void Before(Player __instance, Piece piece) => Enter(__instance, piece);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void Done() => Leave();

        private static void Enter(Player player, Piece piece)
        {
            // Only the first entry sets _placing; for example, TryPlacePiece calling PlacePiece
            // moves the depth from 0 to 1 (decides) and then from 1 to 2 (keeps).
            if (_depth++ == 0) _placing = Applies(player, piece);
        }

        private static void Leave()
        {
            // A Leave at depth zero is ignored, and only the return to zero clears _placing.
            if (_depth <= 0 || --_depth != 0) return;
            _placing = false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static bool Skip() => !_skip;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static void Paid() => _skip = false;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static void Settled() => _skip = false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static void Mark(Piece __instance)
        {
            if (!_placing || !RuneHearth.IsHearth(__instance)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().Set(FreeHash, true);
            _skip = true;
            // Writing UsedKey makes Owed false from now on, which ends the offer.
            if (Player.m_localPlayer != null) Player.m_localPlayer.m_customData[UsedKey] = "1";
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static bool NoRefund(Piece __instance) => !RuneHearth.IsHearth(__instance) || !IsFreeCopy(__instance);

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        private static void Show(Hud __instance, Piece piece)
        {
            if (__instance == null || !Applies(Player.m_localPlayer, piece)) return;
            var items = __instance.m_requirementItems;
            if (items != null)
            {
                // The row one past the last resource stays visible, for example rows 0 to 2 hidden
                // and row 3 kept with three resources; with no station or resources, -1 keeps no
                // row.
                var kept = piece.m_craftingStation != null && piece.m_resources != null
                    ? piece.m_resources.Length : -1;
                for (var i = 0; i < items.Length; ++i)
                {
                    var go = items[i];
                    if (go != null && i != kept) go.SetActive(false);
                }
            }
            var description = __instance.m_pieceDescription;
            if (description != null) description.text = Loc.T("rune_hearth_first_free");
        }
    }
}
