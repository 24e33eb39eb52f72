/*
 * Lets a chest that is already in use be shared rather than refused. On the owner's side, the
 * request RPC prefixes call SharedChests.Invite instead of the game's handler. On the guest's
 * side, while SharedChests.Guest is the GUI's current container, this code draws the chest and
 * turns every item click, take-all and stack-all into a request to the owner. Interact, StackAll
 * and TakeAll postfixes note each ask, and a routed-RPC prefix lets SharedChests drop RPCs. All
 * GUI access goes through private field refs and delegates, and if any of them is null, Ready is
 * false and every GUI hook falls back to the game.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // A chest that is in use is shared with the asking player instead of
    // refused; while a shared chest is on screen, its clicks ask the owner.
    [HarmonyPatch]
    internal static class SharedChestPatches
    {
        /// <summary>
        /// Private InventoryGui members, bound once. Ready requires all of them.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Dragged =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DraggedFrom =
            SafeAccess.FieldRef<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DraggedAmount =
            SafeAccess.FieldRef<InventoryGui, int>("m_dragAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ChestGrid =
            SafeAccess.FieldRef<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> Anim =
            SafeAccess.FieldRef<InventoryGui, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> FirstDraw =
            SafeAccess.FieldRef<InventoryGui, bool>("m_firstContainerUpdate");
        private static readonly System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int> HoldItem =
            SafeAccess.Call<System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(typeof(InventoryGui), "SetupDragItem");
        private static readonly System.Action<InventoryGui> Close =
            SafeAccess.Call<System.Action<InventoryGui>>(typeof(InventoryGui), "CloseContainer");

        // The private pieces every shared hook needs; any of them missing
        // leaves the game's own behaviour untouched.
        private static bool Ready
        {
            get { return Current != null && Dragged != null && DraggedFrom != null && DraggedAmount != null
                && ChestGrid != null && Anim != null && FirstDraw != null && HoldItem != null && Close != null; }
        }

        // True only while the chest on screen is a loaned guest.
        private static bool Sharing(InventoryGui gui)
        {
            // The guest check is a reference comparison between the GUI's current container and
            // SharedChests.Guest.
            return Ready && SharedChests.On && SharedChests.Guest != null && gui != null
                && Current(gui) == SharedChests.Guest;
        }

        // Ask the owner instead of rejecting. False means "let the game
        // decide".
        private static bool ShareInstead(Container container, long uid, string rpc)
        {
            // Sharing needs the feature on, a shareable chest, and a request from another player.
            if (!SharedChests.On || SharedChests.View == null || !SharedChests.Shareable(container)
                || uid == ZNet.GetUID()) return false;
            var nview = SharedChests.View(container);
            // Only the owner of a chest that is already in use invites. In every other case the
            // game handles the request.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !container.IsInUse()) return false;
            return SharedChests.Invite(container, uid, rpc);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "Awake")]
        private static void ListenOnEveryChest(Container __instance)
        {
            SharedChests.Register(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static bool OnlyTheRealSender(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg)
        {
            // Returning false skips the game's dispatch of this routed RPC.
            return SharedChests.SenderIsReal(__instance, rpc, pkg);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static void NoteOpenAsked(Container __instance, bool hold)
        {
            // Hold interactions are not noted.
            if (!hold) SharedChests.NoteAsked(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
        private static void NoteStackAsked(Container __instance) { SharedChests.NoteAsked(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "TakeAll")]
        private static void NoteTakeAsked(Container __instance) { SharedChests.NoteAsked(__instance); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static bool ShareRatherThanRefuse(Container __instance, long uid)
        {
            // A successful invite returns false here, which skips the game's handler and so its
            // refusal.
            return !ShareInstead(__instance, uid, "MP_SharedOpen2");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static bool ShareTheStacking(Container __instance, long uid)
        {
            return !ShareInstead(__instance, uid, "MP_SharedStackAllNow2");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static bool ShareTheTaking(Container __instance, long uid)
        {
            return !ShareInstead(__instance, uid, "MP_SharedTakeAllNow2");
        }

        // The shared chest is drawn with a decorated name; false when
        // not sharing, so the game's own frame runs unchanged.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static bool DrawSharedChest(InventoryGui __instance, Player player)
        {
            if (!Sharing(__instance) || player == null) return true;
            Animator anim = Anim(__instance);
            // Returning false while hidden still keeps the game's frame from drawing the guest
            // chest.
            if (anim == null || !anim.GetBool("visible")) return false;
            Container chest = SharedChests.Guest;
            Inventory inventory = chest.GetInventory();
            if (inventory == null) return false;
            __instance.m_container.gameObject.SetActive(true);
            // The grid is drawn from the guest chest's inventory, with the currently dragged item
            // passed along.
            ChestGrid(__instance).UpdateInventory(inventory, null, Dragged(__instance));
            __instance.m_containerName.text = Localization.instance.Localize(inventory.GetName())
                + "  <color=#C8A24A>" + Loc.T("rest_shared_tag") + "</color>";
            // The grid view is reset only on the first draw after opening.
            if (FirstDraw(__instance))
            {
                ChestGrid(__instance).ResetView();
                FirstDraw(__instance) = false;
            }
            // This applies the same auto-close distance that the GUI uses.
            if (Vector3.Distance(chest.transform.position, player.transform.position) > __instance.m_autoCloseDistance)
            {
                Close(__instance);
            }
            return false;
        }

        // Everything that would move items in the shared chest asks the
        // owner instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static bool AskRatherThanTake(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            if (!Sharing(__instance) || grid == null) return true;
            Player player = Player.m_localPlayer;
            Container chest = SharedChests.Guest;
            if (player == null || player.IsTeleporting() || chest.GetInventory() == null) return true;
            bool fromChest = grid.GetInventory() == chest.GetInventory();

            ItemDrop.ItemData drag = Dragged(__instance);
            if (drag != null)
            {
                // A drop onto the player's own grid is left to the game. A drop onto the chest
                // gives items only if the drag came from the player's inventory.
                if (!fromChest) return true;
                if (DraggedFrom(__instance) == player.GetInventory())
                    SharedChests.GiveOne(chest, drag, DraggedAmount(__instance), pos);
                // The drag is cleared whether or not anything was given, and the game's handler is
                // skipped.
                HoldItem(__instance, null, null, 1);
                return false;
            }

            if (fromChest)
            {
                // A split click on a stack of 7 asks for 3 through integer division. A single item
                // asks for 1, and a click on an empty chest slot does nothing.
                if (item != null)
                    SharedChests.AskForOne(chest, item, mod == InventoryGrid.Modifier.Split && item.m_stack > 1
                        ? item.m_stack / 2 : item.m_stack);
                return false;
            }

            // A move click from the player's own bag gives the whole stack.
            if (mod == InventoryGrid.Modifier.Move && item != null)
            {
                SharedChests.GiveOne(chest, item, item.m_stack, new Vector2i(-1, -1));
                return false;
            }
            // Other clicks in the player's own bag, such as picking up to drag, run the game's
            // handler.
            return true;
        }

        // Items in the shared chest cannot be used from there.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static bool NoUsingFromASharedChest(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!Sharing(__instance) || grid == null || item == null) return true;
            // Right-clicks on the player's own inventory still work while sharing.
            if (grid.GetInventory() != SharedChests.Guest.GetInventory()) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("rest_shared_use_first"));
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        private static bool AskForEverything(InventoryGui __instance)
        {
            if (!Sharing(__instance) || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) return true;
            // Any dragged item is cleared before asking for the whole chest.
            HoldItem(__instance, null, null, 1);
            SharedChests.AskForEverything(SharedChests.Guest);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
        private static bool SendTheStacks(InventoryGui __instance)
        {
            if (!Sharing(__instance) || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) return true;
            HoldItem(__instance, null, null, 1);
            // As with take-all, the drag is cleared and the game's stack-all is replaced by a
            // request to the owner.
            SharedChests.StackIntoIt(SharedChests.Guest);
            return false;
        }
    }
}
