/*
 * Routes a drawer's Interact, UseItem and GetHoverText calls to ItemDrawers and sizes its grid
 * before Container.Awake. After Awake it registers the drawer in ItemDrawers.ByInventory, so the
 * Inventory patches can look it up from an inventory. Those patches run only when
 * ItemDrawers.Guarded finds a drawer. They then limit it to ItemDrawers.Stacks stacks, take only
 * what Accepts allows, and send items that do not stack to Bank. A prefix and finalizer on
 * Inventory.Load keep ItemDrawers.Loading set to the inventory being loaded, and restore the one
 * before so nested loads unwind.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Sends a drawer's container calls to ItemDrawers, and keeps the game's
    // inventory methods from treating a drawer like an ordinary chest.
    [HarmonyPatch]
    internal static class ItemDrawerPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static void SizeTheDrawer(Container __instance)
        {
            if (ItemDrawers.IsDrawer(__instance))
            {
                // Set before the original Awake runs. Width is fixed at 8, and the height is at
                // least Rows, so a larger prefab height is kept.
                __instance.m_width = 8;
                __instance.m_height = Mathf.Max(__instance.m_height, ItemDrawers.Rows);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static void KnowTheDrawer(Container __instance)
        {
            // A postfix, because the inventory only exists after the original Awake. The map is
            // keyed by the inventory object.
            if (__instance.GetInventory() != null && ItemDrawers.IsDrawer(__instance))
                ItemDrawers.ByInventory[__instance.GetInventory()] = __instance;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static void DrawerDropsTodaysCost(Piece __instance)
        {
            // A prefix, so CurrentCost runs before the piece drops its resources.
            if (__instance != null && __instance.GetComponent<ItemDrawer>() != null)
                ItemDrawers.CurrentCost(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
        private static void DrawerDropsBank(Container __instance)
        {
            if (ItemDrawers.IsDrawer(__instance)) ItemDrawers.DropBank(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static bool DrawerInteract(Container __instance, Humanoid character, bool hold, bool alt,
            ref bool __result, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, this passes that on and leaves
            // __result alone.
            if (!__runOriginal || !ItemDrawers.IsDrawer(__instance)) return __runOriginal;
            __result = ItemDrawers.Interact(__instance, character, hold, alt);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.UseItem))]
        private static bool DrawerUseItem(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!ItemDrawers.IsDrawer(__instance)) return true;
            __result = ItemDrawers.UseItem(__instance, user, item);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static bool DrawerHoverText(Container __instance, ref string __result)
        {
            if (!ItemDrawers.IsDrawer(__instance)) return true;
            __result = ItemDrawers.Hover(__instance);
            return false;
        }

        // Remember which inventory is loading, and put the previous one back
        // as every level ends, even when the load throws.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new System.Type[] { typeof(ZPackage) })]
        private static void LoadingStarts(Inventory __instance, out Inventory __state)
        {
            // __state hands the previous value to LoadingEnds.
            __state = ItemDrawers.Loading;
            ItemDrawers.Loading = __instance;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new System.Type[] { typeof(ZPackage) })]
        private static void LoadingEnds(Inventory __state) { ItemDrawers.Loading = __state; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItemByName))]
        private static void DrawerRemembersItem(Inventory __instance, string name, ref bool __result)
        {
            // This can only turn a false answer into true, never the other way.
            if (!__result && ItemDrawers.Remembers(__instance, name)) __result = true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static bool DrawerCanAdd(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            Container drawer;
            if (!ItemDrawers.Guarded(__instance, out drawer)) return true;
            // A stack of zero or less means the item's whole stack. For example, stack -1 on a
            // stack of 20 needs room for 20.
            int need = stack <= 0 ? (item == null ? 0 : item.m_stack) : stack;
            __result = ItemDrawers.Room(drawer, __instance, item) >= need;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData) })]
        private static bool DrawerAdd(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Container drawer;
            if (!ItemDrawers.Guarded(__instance, out drawer)) return true;
            if (ItemDrawers.Accepts(drawer, item))
            {
                // A stackable item goes in the usual way; anything else
                // goes to the drawer's bank.
                if (item.m_shared.m_maxStackSize > 1) return true;
                __result = ItemDrawers.Bank(drawer, item);
            }
            else __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        private static bool DrawerAddAt(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            Container drawer;
            if (!ItemDrawers.Guarded(__instance, out drawer)) return true;
            if (ItemDrawers.Accepts(drawer, item) && item.m_shared.m_maxStackSize > 1)
            {
                // A full drawer still fails, unless the slot already holds a stack.
                if (__instance.GetItemAt(pos.x, pos.y) != null || __instance.GetAllItems().Count < ItemDrawers.Stacks)
                    return true;
            }
            // Items that do not stack, or are not accepted, cannot be placed at a position. This
            // overload has no bank route.
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static bool DrawerAddInto(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            Container drawer;
            if (!ItemDrawers.Guarded(__instance, out drawer)) return true;
            if (ItemDrawers.Accepts(drawer, item) && item.m_shared.m_maxStackSize > 1)
            {
                // The same rule as DrawerAddAt, for the overload that takes x and y.
                if (__instance.GetItemAt(x, y) != null || __instance.GetAllItems().Count < ItemDrawers.Stacks)
                    return true;
            }
            __result = false;
            return false;
        }

        // A configured row count can leave room in the grid, which must not
        // count as room once the drawer holds all the stacks it takes.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot), new[] { typeof(bool) })]
        private static void DrawerSlots(Inventory __instance, ref Vector2i __result)
        {
            Container drawer;
            // (-1, -1) is returned as "no empty slot" once the stack limit is reached.
            if (ItemDrawers.Guarded(__instance, out drawer) && __instance.GetAllItems().Count >= ItemDrawers.Stacks)
                __result = new Vector2i(-1, -1);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        private static void DrawerEmptySlots(Inventory __instance, ref int __result)
        {
            Container drawer;
            if (ItemDrawers.Guarded(__instance, out drawer))
                __result = Mathf.Max(0, Mathf.Min(__result, ItemDrawers.Stacks - __instance.GetAllItems().Count));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        private static void DrawerHaveEmptySlot(Inventory __instance, ref bool __result)
        {
            Container drawer;
            if (ItemDrawers.Guarded(__instance, out drawer))
                __result = __result && __instance.GetAllItems().Count < ItemDrawers.Stacks;
        }
    }
}
