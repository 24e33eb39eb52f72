/*
 * Lets the player trash or recycle the item under the cursor with the configured keys, but only
 * while the inventory screen is showing. Tick finds the hovered item in the player's own grid or
 * on the equipment panel, and refuses favourited, supporter-legendary and misc-slot items before
 * passing the item to Trash or Recycle. Trash needs two presses on the same item within the arming
 * window, tracked in the shared _armedItem/_armedUntil pair, which most refusals and every recycle
 * attempt clear. Recycle checks the recipe and crafting station, removes whole crafts' worth of
 * the item, then pays back materials worked out by Yield, with Give placing them in the inventory
 * or dropping them on the ground. CanRecycle, Preview and Protected expose the same checks and
 * arithmetic to other callers without acting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Trash and recycle, from the configurable keys.  Trash deletes the hovered
    /// item for good.  Recycle breaks it back into part of what it was built from,
    /// at whatever crafting station its recipe needs.  Favourited items, supporter
    /// legendaries and misc-slot items are never touched.
    /// </summary>
    internal static class TrashAndRecycle
    {
        // Trashing is irreversible, so the first press only arms it and a second
        // press within this window confirms.
        private const float ArmSeconds = 3f;
        /// <summary>
        /// Compared by reference, so arming one stack never confirms another. It is cleared
        /// whenever the inventory screen is hidden, on each protection refusal and on any recycle
        /// attempt.
        /// </summary>
        private static ItemDrop.ItemData _armedItem;
        /// <summary>
        /// Measured in Time.time seconds; it only has meaning while _armedItem is set.
        /// </summary>
        private static float _armedUntil;

        /// <summary>
        /// Both method handles come from reflection and may be null; Hovered then returns null, so
        /// the keys do nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo HoveredElement =
            AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        private static readonly System.Reflection.MethodInfo ElementPos =
            AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
        /// <summary>
        /// A null field handle is checked for before use, both here and for DragItem below.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
            SafeAccess.FieldRef<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        /// <summary>Trash or recycle the item the cursor is over, from a key.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Hiding the screen disarms, so after reopening, the first press arms again instead of
            // deleting.
            if (player == null || InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                _armedItem = null;
                return;
            }

            // Trash needs both its toggle and its key. Recycle only needs its key, because Recycle
            // checks RecyclingEnabled itself and can tell the player it is off. If both keys are
            // down in the same frame, trash wins.
            bool trash = Plugin.TrashItems != null && Plugin.TrashItems.Value &&
                         Shortcuts.Down(Plugin.TrashItemKey.Value);
            bool recycle = Plugin.RecycleItemKey != null && Shortcuts.Down(Plugin.RecycleItemKey.Value);
            if (!trash && !recycle)
            {
                return;
            }

            // Never while something is being dragged, and never over a text box.
            if (!KeysFree())
            {
                return;
            }
            // An unresolved drag field counts as "can't tell", so nothing happens rather than
            // acting on a dragged item.
            if (DragItem == null || DragItem.Invoke(InventoryGui.instance) != null)
            {
                return;
            }

            ItemDrop.ItemData item = Hovered(player);
            if (item == null || item.m_shared == null)
            {
                return;
            }

            // These three refusals match Protected and run before either action. The prefix test
            // on the slot id is ordinal, so it is case-sensitive.
            if (Favourites.Is(item))
            {
                _armedItem = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("newest_fav_protected", Name(item)));
                return;
            }
            if (SupporterLegendaries.Is(item))
            {
                _armedItem = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_legend_protected", Name(item)));
                return;
            }
            if (SlotsApi.GetSlotId(item) is var slot && slot != null && slot.StartsWith("misc", StringComparison.Ordinal))
            {
                _armedItem = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("slots_misc_protected", Name(item)));
                return;
            }

            if (trash)
            {
                Trash(player, item);
                return;
            }

            Recycle(player, item);
        }

        /// <summary>
        /// False while chat has focus or the console, menu or a text input is open, so typing a key
        /// letter never trashes anything.
        /// </summary>
        private static bool KeysFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (global::Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The item the cursor is over, in the player's own grid or on the
        /// equipment panel.
        /// </summary>
        private static ItemDrop.ItemData Hovered(Player player)
        {
            // Only the player grid is read; items in an open container grid can never be picked.
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            if (grid == null || GridInventory == null || HoveredElement == null || ElementPos == null)
            {
                return null;
            }
            Inventory inventory = GridInventory.Invoke(grid);
            // Reference check that the grid is showing this player's inventory.
            if (inventory == null || inventory != player.GetInventory())
            {
                return null;
            }
            object element = HoveredElement.Invoke(grid, null);
            if (element == null)
            {
                // Nothing hovered in the grid: the equipment panel may still be.
                return EquipmentPanel.Hovered();
            }
            // A hovered element that maps to a negative coordinate is treated as being off the
            // grid.
            Vector2i pos = (Vector2i)ElementPos.Invoke(grid, new[] { element });
            if (pos.x < 0 || pos.y < 0)
            {
                return null;
            }
            return inventory.GetItemAt(pos.x, pos.y);
        }

        /// <summary>
        /// For example, a stack of 5 whose name localizes to "Wood" gives "5 Wood", and a single
        /// item gives "Wood". The raw name token is used if localization isn't ready.
        /// </summary>
        internal static string Name(ItemDrop.ItemData item)
        {
            string localized = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            return item.m_stack > 1 ? item.m_stack + " " + localized : localized;
        }

        private static string KeyName(BepInEx.Configuration.KeyboardShortcut shortcut) => shortcut.ToString();

        // ---- Trash ---------------------------------------------------------------

        private static void Trash(Player player, ItemDrop.ItemData item)
        {
            // Equipped and quest items are refused and disarmed before the arming step, so they
            // can never reach removal.
            if (item.m_equipped || player.IsItemEquiped(item))
            {
                _armedItem = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_trash_take_off", Name(item)));
                return;
            }
            if (item.m_shared.m_questItem)
            {
                _armedItem = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_trash_important", Name(item)));
                return;
            }

            // A different item, or an expired window, arms afresh. For example, a press at t=10
            // arms until 13; a second press on the same item at 12.5 deletes it, while a press at
            // 13.2 re-arms until 16.2. The test is strictly greater, so a press at exactly 13
            // still confirms.
            if (_armedItem != item || Time.time > _armedUntil)
            {
                _armedItem = item;
                _armedUntil = Time.time + ArmSeconds;
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("featb_trash_confirm", KeyName(Plugin.TrashItemKey.Value), Name(item)));
                return;
            }

            // The arm is spent before removal; if RemoveItem fails, nothing is reported and the
            // next press must arm again.
            _armedItem = null;
            string name = Name(item);
            Inventory inventory = player.GetInventory();
            if (inventory.RemoveItem(item))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("featb_trash_done", name));
            }
        }

        // ---- Recycle -------------------------------------------------------------

        /// <summary>Whether an item can be recycled at all.</summary>
        internal static bool CanRecycle(Player player, ItemDrop.ItemData item, int amount = 0)
        {
            // Runs the same gates as Recycle but returns false without any message. It does not
            // check favourites, legendaries or misc slots; callers use Protected for those.
            if (player == null || item == null || item.m_shared == null || Plugin.RecyclingEnabled == null || !Plugin.RecyclingEnabled.Value)
            {
                return false;
            }
            if (item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem)
            {
                return false;
            }
            Recipe rc = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (rc == null || rc.m_resources == null || rc.m_resources.Length == 0 || rc.m_requireOnlyOneIngredient)
            {
                return false;
            }
            // A null station means the recipe needs none. Otherwise a station of that name must be
            // in build range of the player.
            CraftingStation station = rc.GetRequiredStation(item.m_quality);
            if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) == null)
            {
                return false;
            }
            // For example, a stack of 7 with recipe amount 2 and amount 0 gives 7/2 = 3 crafts,
            // which is true. With amount 1, it gives 1/2 = 0, which is false. A recipe amount of 0
            // or less counts as 1.
            int crafts = (amount <= 0 ? item.m_stack : Mathf.Min(amount, item.m_stack)) / Mathf.Max(1, rc.m_amount);
            return crafts > 0;
        }

        /// <summary>
        /// The key path always recycles as much of the whole stack as whole crafts allow.
        /// </summary>
        private static void Recycle(Player player, ItemDrop.ItemData item)
        {
            Recycle(player, item, 0);
        }

        /// <summary>Recycles the whole crafts out of `amount` pieces (0 = the whole stack).</summary>
        internal static void Recycle(Player player, ItemDrop.ItemData item, int amount)
        {
            // Clears any pending trash arm even when recycling is then refused.
            _armedItem = null;

            if (Plugin.RecyclingEnabled == null || !Plugin.RecyclingEnabled.Value)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_off"));
                return;
            }
            if (item.m_equipped || player.IsItemEquiped(item))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_take_off", Name(item)));
                return;
            }
            if (item.m_shared.m_questItem)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_cant", Name(item)));
                return;
            }

            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0 ||
                recipe.m_requireOnlyOneIngredient)
            {
                // A base item, or one of a list of alternatives that cannot be
                // taken apart reliably — better to say so than guess.
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_no_recipe", Name(item)));
                return;
            }

            // The recipe names the station it needs; the player has to be
            // standing at that one.
            CraftingStation station = recipe.GetRequiredStation(item.m_quality);
            if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) == null)
            {
                string where = Localization.instance != null
                    ? Localization.instance.Localize(station.m_name)
                    : station.m_name;
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_station", where, Name(item)));
                return;
            }

            // For example, with createsPer 2 and a stack of 7, there are 3 crafts, so 6 pieces are
            // removed and 1 stays in the inventory.
            int createsPer = Mathf.Max(1, recipe.m_amount);
            int crafts = (amount <= 0 ? item.m_stack : Mathf.Min(amount, item.m_stack)) / createsPer;
            if (crafts <= 0)
            {
                // The message carries createsPer, the smallest count that makes one craft.
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_need", createsPer));
                return;
            }

            // Worked out while the item is still in the inventory, from its current quality.
            List<(ItemDrop prefab, int amount)> yield = Yield(recipe, item, crafts);
            // When the whole stack goes, this is Name(item) with its own count prefix; otherwise
            // it is the removed count plus the localized name, e.g. "6 Wood" out of 7.
            string name = crafts * createsPer >= item.m_stack ? Name(item) : (crafts * createsPer) + " " + (Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name);

            Inventory inventory = player.GetInventory();
            // Removing the whole stack takes the item object itself; a partial removal takes only
            // the count. If removal fails, no materials are given.
            bool removed = crafts * createsPer >= item.m_stack
                ? inventory.RemoveItem(item)
                : inventory.RemoveItem(item, crafts * createsPer);
            if (!removed)
            {
                return;
            }

            System.Text.StringBuilder got = new System.Text.StringBuilder();
            bool dropped = false;
            // Every material is listed in the message even if some of it was dropped; dropped only
            // chooses the "full" wording.
            foreach ((ItemDrop prefab, int count) in yield)
            {
                if (!Give(player, inventory, prefab, count))
                {
                    dropped = true;
                }
                string itemName = Localization.instance != null
                    ? Localization.instance.Localize(prefab.m_itemData.m_shared.m_name)
                    : prefab.m_itemData.m_shared.m_name;
                if (got.Length > 0)
                {
                    got.Append(", ");
                }
                got.Append(count).Append(' ').Append(itemName);
            }

            // Reached, after removal, when every material floors to zero, for example with a
            // return share of 0.
            if (yield.Count == 0)
            {
                // Nothing comes back, so say that rather than "you got nothing".
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_nothing", name));
                return;
            }

            player.Message(MessageHud.MessageType.Center,
                Loc.T(dropped ? "featb_recycle_done_full" : "featb_recycle_done", name, got.ToString()));
        }

        /// <summary>What a recipe's build pays back for crafts of it, by material.</summary>
        internal static List<(ItemDrop prefab, int amount)> Yield(Recipe recipe, ItemDrop.ItemData item, int crafts)
        {
            // The configured share is clamped to 0–1. For example, 0.5 returns half.
            float share = Mathf.Clamp01(Plugin.RecycleReturn.Value);
            // A quality below 1 is counted as 1.
            int quality = Mathf.Max(1, item.m_quality);
            List<(ItemDrop, int)> result = new List<(ItemDrop, int)>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                // Null entries, entries without an item and upgrader-only resources add nothing.
                if (req == null || req.m_resItem == null || req.m_upgraderResource)
                {
                    continue;
                }
                int perCraft = 0;
                // For example, if GetAmount gives 10 at quality 1 and 5 at quality 2, a quality-2
                // item counts 15 per craft. With 3 crafts at share 0.5, that is floor(22.5) = 22.
                for (int q = 1; q <= quality; q++)
                {
                    // Every quality level up to the item's own was paid for,
                    // so count from quality 1.
                    perCraft += req.GetAmount(q);
                }
                // Flooring drops fractions, and materials that come to 0 are left out, so the list
                // can be shorter than the recipe.
                int back = Mathf.FloorToInt(perCraft * crafts * share);
                if (back > 0)
                {
                    result.Add((req.m_resItem, back));
                }
            }
            return result;
        }

        /// <summary>What recycling the whole stack would give back — for the tooltip.</summary>
        internal static string Preview(ItemDrop.ItemData item)
        {
            // Returns "" without a recipe. It skips Recycle's toggle, station, equipped and
            // single-ingredient checks, so it only shows the arithmetic. A stack smaller than one
            // craft gives 0 crafts and an empty string.
            Recipe recipe = ObjectDB.instance != null && item != null && item.m_shared != null
                ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || recipe.m_resources == null)
            {
                return "";
            }
            int createsPer = Mathf.Max(1, recipe.m_amount);
            int crafts = item.m_stack / createsPer;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach ((ItemDrop prefab, int amount) in Yield(recipe, item, crafts))
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                string name = Localization.instance != null
                    ? Localization.instance.Localize(prefab.m_itemData.m_shared.m_name)
                    : prefab.m_itemData.m_shared.m_name;
                text.Append(amount).Append(' ').Append(name);
            }
            return text.ToString();
        }

        /// <summary>Whether an item must never be trashed or recycled.</summary>
        internal static bool Protected(ItemDrop.ItemData item)
        {
            // A null item or null shared data counts as protected, so callers never act on it.
            if (item == null || item.m_shared == null || Favourites.Is(item) || SupporterLegendaries.Is(item))
            {
                return true;
            }
            string slot = SlotsApi.GetSlotId(item);
            return slot != null && slot.StartsWith("misc", StringComparison.Ordinal);
        }

        /// <summary>
        /// Puts one material stack into the inventory, dropping anything that does
        /// not fit on the ground.  Returns whether it all went in.
        /// </summary>
        private static bool Give(Player player, Inventory inventory, ItemDrop prefab, int amount)
        {
            // Splits the amount into stacks no larger than the material's maximum, which is at
            // least 1. For example, 120 pieces with a maximum of 50 become 50, 50 and 20.
            int maxStack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            bool whole = true;
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, maxStack);
                amount -= stack;
                // Each stack is tried on its own, so a stack that doesn't fit is dropped while
                // later stacks are still offered to the inventory.
                if (inventory.CanAddItem(prefab.gameObject, stack) && inventory.AddItem(prefab.gameObject, stack))
                {
                    continue;
                }
                whole = false;
                // No room: drop it where the player stands, as the game does.
                Transform t = player.transform;
                // Spawned one unit forward of and one unit above the player, unrotated, then set
                // to the stack's count.
                GameObject dropped = UnityEngine.Object.Instantiate(
                    prefab.gameObject, t.position + t.forward + Vector3.up, Quaternion.identity);
                ItemDrop drop = dropped.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    drop.SetStack(stack);
                }
            }
            // False if any stack ended up on the ground.
            return whole;
        }
    }
}
