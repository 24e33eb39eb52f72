/*
 * Lets the player mark items in their own bag as favourites by storing a key in each item's custom
 * data, which is toggled by clicking a slot while a configured shortcut is held. After each grid
 * redraw, the slots holding favourites are worked out as indices, and a gold frame child on each
 * slot element is shown or hidden; frames are built only when first needed and are cached per
 * element. When the player stacks from their bag into another inventory, the game's stack-all is
 * replaced by a loop that leaves favourites, reserved-slot items and another mod's items behind.
 * That loop moves everything else the target already holds, then raises change events on both
 * inventories.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the player star items in their own bag. Starred items stay behind when
    /// stacking into a chest and are outlined with a gold frame in the grid.
    /// </summary>
    [HarmonyPatch]
    internal static class Favourites
    {
        /// <summary>
        /// Only the presence of this key in the item's custom data counts; the stored value is
        /// never read.
        /// </summary>
        internal const string Mark = "MP_Favourite";
        private const string FrameName = "MP_FavouriteFrame";
        private const float Thickness = 2f;
        /// <summary>
        /// Cap on cached frame entries: reaching it first prunes dead entries, and if the cache is
        /// still full it is emptied. Frames already built stay as children and are found again by
        /// name.
        /// </summary>
        private const int MostFrames = 1024;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.2f, 1f);

        /// <summary>
        /// Reflected accessors for private game fields; every use checks the accessor for null
        /// before invoking it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            SafeAccess.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
            SafeAccess.FieldRef<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Invoked by reflection with two false arguments to raise the inventory's change
        /// notification.
        /// </summary>
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// Scratch set of slot indices, cleared and refilled on each DrawFrames call.
        /// </summary>
        private static readonly HashSet<int> Shown = new HashSet<int>();
        private static readonly Dictionary<InventoryElement, Transform> Frames =
            new Dictionary<InventoryElement, Transform>();
        private static readonly List<InventoryElement> Stale = new List<InventoryElement>();

        /// <summary>
        /// Removes entries whose element or frame has been destroyed. Destroyed Unity objects
        /// compare equal to null, and the separate list is needed because the dictionary cannot
        /// change while it is enumerated.
        /// </summary>
        private static void Prune()
        {
            Stale.Clear();
            foreach (var kv in Frames)
            {
                if (kv.Key == null || kv.Value == null) Stale.Add(kv.Key);
            }
            foreach (var element in Stale) Frames.Remove(element);
            Stale.Clear();
            // If every entry is still alive, the cache is emptied outright so that it never grows
            // past the cap.
            if (Frames.Count >= MostFrames) Frames.Clear();
        }

        internal static bool On => Plugin.FavouriteItems != null && Plugin.FavouriteItems.Value;

        /// <summary>
        /// Returns false whenever the feature is off, so turning it off stops both the frames and
        /// the keeping without erasing the stored marks.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item) =>
            On && item?.m_customData != null && item.m_customData.ContainsKey(Mark);

        private static bool HasAny(Inventory inventory)
        {
            foreach (var item in inventory.GetAllItems()) if (Is(item)) return true;
            return false;
        }

        /// <summary>
        /// Clicking an item in the player's own bag while the favourite shortcut is held
        /// toggles its star instead of picking it up.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static bool ToggleOnClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning true lets the game's own click run, so any missing piece falls back to the
            // normal pick-up.
            if (!On || item?.m_shared == null || grid == null || Plugin.FavouriteItemKey == null) return true;
            var shortcut = Plugin.FavouriteItemKey.Value;
            // An unbound shortcut (KeyCode.None) turns the toggle off entirely.
            if (shortcut.MainKey == KeyCode.None || !Shortcuts.Held(shortcut)) return true;

            var player = Player.m_localPlayer;
            // Only the player's own bag is affected; clicks in chests and other grids behave as
            // usual.
            if (player == null || DragItem == null || grid.GetInventory() != player.GetInventory()) return true;
            // Holding an item and clicking a slot means something else to Valheim.
            if (DragItem(__instance) != null) return true;

            Toggle(player, item);
            // Returning false skips the original, so the item is not picked up by this click.
            return false;
        }

        private static void Toggle(Player player, ItemDrop.ItemData item)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            var name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            // Remove both tests for the mark and clears it: a starred item loses its star, while
            // an unstarred one gets the key with "1".
            if (item.m_customData.Remove(Mark))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("newest_fav_off", name));
            }
            else
            {
                item.m_customData[Mark] = "1";
                player.Message(MessageHud.MessageType.Center, Loc.T("newest_fav_on", name));
            }
            // Tells the bag's listeners about the edit, since only the custom data changed.
            InventoryChanged?.Invoke(player.GetInventory(), new object[] { false, false });
        }

        /// <summary>
        /// After the grid redraws, shows a frame on every slot that holds a favourite
        /// and hides it on the rest.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void DrawFrames(InventoryGrid __instance)
        {
            var elements = Elements?.Invoke(__instance);
            var inventory = GridInventory?.Invoke(__instance);
            if (elements == null || inventory == null) return;

            var draw = On;
            // Off with no frames ever made: nothing to take down.
            if (!draw && Frames.Count == 0) return;

            // With drawing off, the set stays empty, so every frame below is hidden.
            Shown.Clear();
            if (draw)
            {
                var width = inventory.GetWidth();
                foreach (var item in inventory.GetAllItems())
                {
                    // Assumes elements are laid out row by row: with width 8, an item at (3, 2)
                    // maps to index 2 * 8 + 3 = 19.
                    if (Is(item)) Shown.Add(item.m_gridPos.y * width + item.m_gridPos.x);
                }
            }

            for (var i = 0; i < elements.Count; i++) ShowFrame(elements[i], Shown.Contains(i));
        }

        internal static void ShowFrame(InventoryElement element, bool show)
        {
            if (element == null) return;

            // On a cache miss, an existing child with the frame name is reused before a new one is
            // built, for example after the cache was cleared.
            if (!Frames.TryGetValue(element, out var transform) || transform == null)
            {
                transform = element.transform.Find(FrameName);
                if (transform == null)
                {
                    // A missing frame needs no building just to stay hidden.
                    if (!show) return;
                    transform = Frame(element.transform);
                }
                // Makes room before inserting, so the cache stays under the cap.
                if (Frames.Count >= MostFrames) Prune();
                Frames[element] = transform;
            }

            if (transform.gameObject.activeSelf != show) transform.gameObject.SetActive(show);
            if (show)
            {
                // Moving the frame to the end of the children draws it on top of the slot's icon
                // and text.
                transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Builds a box stretched over the slot and inset by 1 unit on each side, with four bars
        /// that each hug one edge.
        /// </summary>
        private static Transform Frame(Transform parent)
        {
            var root = new GameObject(FrameName, typeof(RectTransform));
            var box = (RectTransform)root.transform;
            box.SetParent(parent, false);
            box.anchorMin = Vector2.zero;
            box.anchorMax = Vector2.one;
            box.offsetMin = new Vector2(1f, 1f);
            box.offsetMax = new Vector2(-1f, -1f);

            // Top bar reaches down by Thickness; the next three hug the bottom (reaching up), the
            // left (reaching right) and the right (reaching left).
            Bar(box, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -Thickness), Vector2.zero);
            Bar(box, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, Thickness));
            Bar(box, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(Thickness, 0f));
            Bar(box, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-Thickness, 0f), Vector2.zero);

            return root.transform;
        }

        private static void Bar(RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var obj = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;

            var image = obj.GetComponent<Image>();
            image.color = Gold;
            // Turning off raycasts lets clicks pass through the frame to the slot beneath.
            image.raycastTarget = false;
        }

        private static string _saidStacked;

        private static void SayStacked(int all, int kept, int reserved, int foreign, int wanted, int moved, int bag)
        {
            // Joining all counts into one key means a repeat of the same result, such as
            // 12/2/0/0/3/3/4, is logged only once.
            var key = all + "/" + kept + "/" + reserved + "/" + foreign + "/" + wanted + "/" + moved + "/" + bag;
            if (_saidStacked == key) return;
            _saidStacked = key;
            Plugin.Detail("Place stacks: CysaRa did this one itself rather than letting the game do it. Of " +
                          all + " item(s) in your bag it left " + kept + " as favourites, " + reserved +
                          " in reserved slots and " + foreign + " to " + (ForeignSlots.Mod ?? "another slots mod") +
                          ", found " + wanted + " the chest already had and moved " + moved +
                          ". Your bag is read as " + bag + " row(s). If " + foreign + " looks far too high, " +
                          "that is the bug: the other mod's slots are being read wrongly and nothing will stack.");
        }

        /// <summary>
        /// Replaces the game's stack-all from the player's bag when there is something to
        /// keep: favourites, items in reserved equipment slots and items held by another
        /// slots mod stay in the bag; everything else the chest already has is moved.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        private static bool PlaceStacksKeepsFavourites(
            Inventory __instance, Inventory fromInventory, bool message, ref int __result)
        {
            var player = Player.m_localPlayer;
            // Only stacking from the local player's bag is handled here; every other case goes to
            // the game's method.
            if (player == null || fromInventory == null || fromInventory != player.GetInventory()) return true;
            if (StorageTools.Aside) return true;
            // Nothing to keep: the game's own call stands untouched.
            if (!(On && HasAny(fromInventory)) &&
                EquipmentSlots.ReservedFrom(fromInventory) < 0 &&
                !ForeignSlots.Guarding(fromInventory)) return true;

            // When ForeignSlots.Unreadable reports the bag, the game's own stack-all runs instead.
            if (ForeignSlots.Unreadable(fromInventory)) return true;

            // A copy is needed because items are removed from the bag while the loop runs.
            var items = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
            var before = __instance.CountItems(null, -1, true);
            var kept = 0;
            var reserved = 0;
            var foreign = 0;
            var wanted = 0;
            var moved = 0;
            foreach (var item in items)
            {
                // The checks run in this order, so an item that fits several categories is counted
                // under the first one only.
                if (Is(item)) { kept++; continue; }
                if (EquipmentSlots.InSlots(fromInventory, item)) { reserved++; continue; }
                if (ForeignSlots.Owns(fromInventory, item)) { foreign++; continue; }
                // Only items whose name the target already holds, and that are not equipped, are
                // candidates.
                if (!__instance.ContainsItemByName(item.m_shared.m_name) ||
                    player.IsItemEquiped(item)) continue;
                wanted++;
                // A failed add leaves the item in the bag, so it counts as wanted but not as
                // moved.
                if (!__instance.AddItem(item)) continue;
                fromInventory.RemoveItem(item);
                moved++;
            }
            SayStacked(items.Count, kept, reserved, foreign, wanted, moved, ForeignSlots.Bag(fromInventory));

            // The count of stacked items is the target's difference: from 10 before to 25 after
            // gives 15.
            var stacked = __instance.CountItems(null, -1, true) - before;
            if (message)
            {
                player.Message(MessageHud.MessageType.Center,
                    stacked > 0 ? "$msg_stackall " + stacked : "$msg_stackall_none");
            }
            InventoryChanged?.Invoke(__instance, new object[] { false, false });
            InventoryChanged?.Invoke(fromInventory, new object[] { false, false });

            if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.ItemsStacked, 1f, false);
            __result = stacked;
            // Setting __result and returning false replaces the game's call with this count.
            return false;
        }
    }
}
