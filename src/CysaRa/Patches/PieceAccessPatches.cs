using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // Who may use the things a building is made of, and in what order the game's own answers are read.
    [HarmonyPatch]
    internal static class PieceAccessPatches
    {
        // Every routed RPC passes this gate first, so refused requests can be stopped.
        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static bool ServerGate(ZRpc rpc, ZPackage pkg)
        {
            return PieceAccess.Gate(rpc, pkg);
        }

        // Chests and doors listen for changes to their access settings.
        [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
        private static void ListenOnChest(Container __instance)
        {
            PieceAccess.Listen(PieceAccess.ViewOf(__instance));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Door), "Awake")]
        private static void ListenOnDoor(Door __instance)
        {
            PieceAccess.Listen(PieceAccess.ViewOf(__instance));
            PieceAccess.ListenLock(PieceAccess.ViewOf(__instance));
        }

        // A newly placed piece gets its default access from its builder.
        [HarmonyPostfix, HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void DefaultOnPlace(Piece __instance, long uid)
        {
            PieceAccess.Placed(__instance, uid);
        }

        // The game's own answer is handed to the access rules, which may change it.
        [HarmonyPostfix, HarmonyPatch(typeof(Container), "CheckAccess")]
        private static void ModeDecides(Container __instance, long playerID, ref bool __result)
        {
            __result = PieceAccess.CheckAccessResult(__instance, playerID, __result);
        }

        // Open, stack and take-all requests from another peer are marked while they run.
        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static void OpenAskStarts(long uid) { PieceAccess.BeginRemote(uid); }
        /// <summary>
        /// A finalizer so the mark is always cleared, even if the RPC throws.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static void OpenAskEnds(long uid) { PieceAccess.EndRemote(uid); }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static void StackAskStarts(long uid) { PieceAccess.BeginRemote(uid); }
        [HarmonyFinalizer, HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static void StackAskEnds(long uid) { PieceAccess.EndRemote(uid); }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static void TakeAskStarts(long uid) { PieceAccess.BeginRemote(uid); }
        [HarmonyFinalizer, HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static void TakeAskEnds(long uid) { PieceAccess.EndRemote(uid); }

        // On the local player's side, a refused open, take-all, stack-all or door use is stopped
        // before the game acts on it.
        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Container), "Interact")]
        private static bool ChestOpen(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // A hold press, and any character but the local player, take the game's own path.
            if (hold || !PieceAccess.On || character == null || character != Player.m_localPlayer)
            {
                return true;
            }
            var view = PieceAccess.ViewOf(__instance);
            if (PieceAccess.LocalMay(view, false))
            {
                return true;
            }
            PieceAccess.Refused(character, view, false);
            // Reported as handled so the game does nothing further with the refused open.
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Container), "TakeAll")]
        private static bool ChestTakeAll(Container __instance, Humanoid character, ref bool __result)
        {
            if (!PieceAccess.On || character == null || character != Player.m_localPlayer)
            {
                return true;
            }
            var view = PieceAccess.ViewOf(__instance);
            if (PieceAccess.LocalMay(view, false))
            {
                return true;
            }
            PieceAccess.Refused(character, view, false);
            // False here means nothing was taken.
            __result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Container), "StackAll")]
        private static bool ChestStackAll(Container __instance)
        {
            if (!PieceAccess.On || Player.m_localPlayer == null)
            {
                return true;
            }
            var view = PieceAccess.ViewOf(__instance);
            if (PieceAccess.LocalMay(view, false))
            {
                return true;
            }
            // StackAll has no character, so the refusal is shown to the local player.
            PieceAccess.Refused(Player.m_localPlayer, view, false);
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(Door), "Interact")]
        private static bool DoorUse(Door __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold || !PieceAccess.On || character == null || character != Player.m_localPlayer)
            {
                return true;
            }
            var view = PieceAccess.ViewOf(__instance);
            if (PieceAccess.LocalMay(view, false))
            {
                return true;
            }
            PieceAccess.Refused(character, view, true);
            __result = true;
            return false;
        }

        // Taking a piece down follows the same access rules, after the game's own check has passed.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static void RemoveFollowsAccess(Player __instance, Piece piece, ref bool __result)
        {
            // Can only turn a yes into a no; a removal the game refused stays refused.
            if (!__result || !PieceAccess.On || piece == null)
            {
                return;
            }
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            var view = piece.GetComponent<ZNetView>();
            // The true flag asks for the stricter removal check rather than plain use.
            if (!PieceAccess.LocalMay(view, true))
            {
                PieceAccess.RefusedRemove(__instance, view);
                __result = false;
            }
        }

        // Low priority, so the access note is added after other hover text.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Container), "GetHoverText")]
        private static void ChestHover(Container __instance, ref string __result)
        {
            __result = PieceAccess.Hover(PieceAccess.ViewOf(__instance), __result);
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Door), "GetHoverText")]
        private static void DoorHover(Door __instance, ref string __result)
        {
            __result = PieceAccess.Hover(PieceAccess.ViewOf(__instance), __result);
        }

        // The mode key is read after the player's own update.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void AccessKey(Player __instance)
        {
            PieceAccess.KeyPressed(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetAccess()
        {
            PieceAccess.Reset();
        }
    }
}
