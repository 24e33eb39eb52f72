/*
 * Drives three bag-and-chest actions from key presses read in a postfix on the local player's
 * Update. It also handles a counted, confirmed trash of the dragged stack and a prefix that can
 * divert a moved stack to a neighbouring chest. Store all and the move prefix both ask
 * StorageRoutes for an onward chest: first one holding the item, then its labelled home, then a
 * related one. They claim ownership before moving anything through InventoryTools.Put. Restock
 * totals what each plain stack lacks per name and quality and pulls that amount from chests in
 * range. Both patches catch exceptions and log only the first; after that the key reader stops for
 * good, while the move prefix keeps falling back to the game's own move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Store all, Restock and Tidy, each on its own key. Store all empties the bag into
    // the open chest, passing items on to a neighbouring chest that suits them better;
    // Restock tops up stacks the bag already holds from nearby chests; Tidy puts stray
    // items back where their label says.
    //
    // Both bulk actions leave alone what the bag keeps, and restock only touches plain
    // stacks: nothing carrying custom data beyond MP_Favourite and MP_Slot.
    //
    // The keys are read here rather than bound with KeyboardShortcut.IsDown() in an Update.
    [HarmonyPatch]
    internal static class StorageTools
    {
        /// <summary>
        /// Set by the first exception in ReadKeys and never cleared here, so from then on the keys
        /// are ignored.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Only stops repeat logging; PassToNeighbour keeps trying after a failure.
        /// </summary>
        private static bool _moveFailed;
        /// <summary>
        /// Keeps the hand-over message to one log line, even though ReadKeys reads Aside on every
        /// local-player update.
        /// </summary>
        private static bool _toldAside;

        internal static bool Aside
        {
            get
            {
                // A non-null owner means another mod claims the quick_stack_store features; this
                // getter both reports that and logs the hand-over once.
                string owner = StepAside.AsideMod("quick_stack_store");
                if (owner != null && !_toldAside)
                {
                    _toldAside = true;
                    Plugin.Log.LogInfo(owner + " is loaded, so CysaRa leaves quick stack, sort, store all, restock, the inventory buttons and favourites to it. Everything comes back when it is gone.");
                }
                return owner != null;
            }
        }

        internal static bool ButtonsOn
        {
            // The buttons show only when the setting exists, is on, and no other mod has taken
            // these features.
            get { return Plugin.StorageButtons != null && Plugin.StorageButtons.Value && !Aside; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void ReadKeys(Player __instance)
        {
            // Runs after every Player.Update, so it filters down to the local player and does
            // nothing at all once _failed is set.
            if (__instance == null || __instance != Player.m_localPlayer || _failed) return;
            try
            {
                if (Aside) return; // another mod owns these keys
                bool storeAll = Plugin.StoreAllKey != null && Shortcuts.Down(Plugin.StoreAllKey.Value);
                // Keys are tried in a fixed order: store all, then restock, then tidy. If two are
                // pressed in the same frame, only the first runs.
                bool restock = !storeAll && Plugin.RestockKey != null && Shortcuts.Down(Plugin.RestockKey.Value);
                bool tidy = !storeAll && !restock && Plugin.TidyHouseKey != null && Shortcuts.Down(Plugin.TidyHouseKey.Value);
                if (!storeAll && !restock && !tidy) return;
                if (!InventoryTools.KeysFree()) return; // never on top of a UI or a name box

                if (storeAll) StoreAll(__instance);
                else if (restock) Restock(__instance);
                else Tidy(__instance);
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("Store all, restock or tidy tripped up. The game carries on, and this is only logged once. " + ex);
            }
        }

        // The labelled-chest key: hands the put-back to StorageRoutes and reports how
        // many items went back.
        internal static void Tidy(Player player)
        {
            // With both house routing and the label station off there is nothing to tidy by, so
            // only a notice is shown.
            if (!StorageRoutes.HouseOn && !LabelStation.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_house_off"));
                return;
            }
            int placed = StorageRoutes.Tidy(player);
            // A count of zero gets its own message; any other count goes through the plural
            // lookup.
            player.Message(MessageHud.MessageType.Center, placed == 0 ? Loc.T("stor_tidy_none") : Loc.Plural("stor_tidied", placed));
        }

        internal static void StoreAll(Player player)
        {
            Container chest = InventoryTools.OpenChest();
            // graves are left alone
            if (chest == null || chest.GetInventory() == null || chest.GetComponent<TombStone>() != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_open_chest"));
                return;
            }
            Inventory bag = player.GetInventory();
            // When ForeignSlots.Held returns true, this aborts without a message of its own.
            if (ForeignSlots.Held(player, bag)) return;

            // everything the bag does not keep
            List<ItemDrop.ItemData> loose = bag.GetAllItems().ToList().Where(i => !InventoryTools.Stays(bag, i, false)).ToList();
            if (loose.Count == 0) { player.Message(MessageHud.MessageType.Center, Loc.T("stor_store_nothing")); return; }

            // Someone else's chest is a proposal, never a removal.
            if (SharedChests.IsGuest(chest))
            {
                // Each loose stack is offered whole, with a slot of (-1, -1), and nothing is
                // counted as moved.
                foreach (ItemDrop.ItemData item in loose) SharedChests.GiveOne(chest, item, item.m_stack, new Vector2i(-1, -1));
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_store_sent"));
                return;
            }

            Inventory target = chest.GetInventory();
            // Ownership of the open chest is claimed before anything goes in; each neighbour gets
            // the same claim just before its own Put.
            InventoryTools.ClaimOwnership(chest);
            // A null list turns off all onward routing below, so every loose item is aimed at the
            // open chest.
            List<Container> neighbours = StorageRoutes.NeighboursOn ? new List<Container>(Nearby.Containers(chest.transform.position, Plugin.QuickStackRange.Value)) : null;
            int moved = 0, elsewhere = 0;
            // loose is a separate list, so items leaving the bag do not disturb this loop.
            foreach (ItemDrop.ItemData item in loose)
            {
                // An item is routed away only when the open chest holds nothing of that name or
                // StorageRoutes.Fits rejects it. A chest that already holds the item and fits it
                // keeps it.
                if (neighbours != null
                    && (!target.ContainsItemByName(item.m_shared.m_name) || !StorageRoutes.Fits(chest, item)))
                {
                    Container onward = StorageRoutes.Holding(item, neighbours, chest)
                                    ?? StorageRoutes.HomeFor(item, neighbours, chest)
                                    ?? StorageRoutes.Related(item, neighbours, chest);
                    if (onward != null)
                    {
                        InventoryTools.ClaimOwnership(onward);
                        int sent = InventoryTools.Put(onward.GetInventory(), bag, item);
                        elsewhere += sent;
                        // If the whole stack left the bag it is done; any remainder the neighbour
                        // could not take falls through to the open chest.
                        if (!bag.ContainsItem(item)) continue;
                    }
                }
                moved += InventoryTools.Put(target, bag, item);
            }

            // Zero in both counts means neither the open chest nor any neighbour took anything.
            if (moved + elsewhere == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_store_full"));
                return;
            }
            player.Message(MessageHud.MessageType.Center, elsewhere > 0
                ? Loc.T("stor_stored_passed", moved, elsewhere)
                : Loc.Plural("stor_stored", moved));
        }

        /// <summary>
        /// Gives the restock target for one stack. Ammo and consumables use their own settings, and
        /// every other type gets 0, which Restock treats as already full. With a max stack of 100,
        /// a setting of 50 gives 50, while 0 and 200 both give 100. A max stack below 1 counts as
        /// 1.
        /// </summary>
        private static int Cap(ItemDrop.ItemData item)
        {
            int full = Mathf.Max(1, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            int target;
            if (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                target = Plugin.RestockAmmoTo != null ? Plugin.RestockAmmoTo.Value : 0;
            else if (type == ItemDrop.ItemData.ItemType.Consumable)
                target = Plugin.RestockFoodTo != null ? Plugin.RestockFoodTo.Value : 0;
            else return 0;
            // 0 means full; never more than a full stack, whatever the file says
            return target > 0 ? Mathf.Min(target, full) : full;
        }

        // nothing a magic item or a mod wrote onto it, beyond how MP files it
        private static bool Plain(ItemDrop.ItemData item)
        {
            // An item with no custom data, or only the two MP keys, counts as plain; any other key
            // keeps it out of restock.
            if (item.m_customData == null || item.m_customData.Count == 0) return true;
            foreach (string key in item.m_customData.Keys)
                if (key != "MP_Favourite" && key != "MP_Slot") return false;
            return true;
        }

        // Top up what the bag already holds; no empty slot is ever opened.
        private static int TopUp(Inventory bag, ItemDrop.ItemData from, int take)
        {
            int done = 0;
            foreach (ItemDrop.ItemData held in bag.GetAllItems())
            {
                if (done >= take) break;
                // Only plain stacks with the same name, quality and world level as the source can
                // grow.
                if (held?.m_shared == null || held.m_shared.m_name != from.m_shared.m_name
                    || held.m_quality != from.m_quality || held.m_worldLevel != from.m_worldLevel
                    || !Plain(held)) continue;
                // Room is what the stack lacks under its cap, bounded by what is still to take.
                // Taking 30 into stacks of 80 and 90 with a cap of 100 gives 20 to the first, 10
                // to the second, and returns 30.
                int room = Mathf.Min(take - done, Mathf.Max(0, Cap(held) - held.m_stack));
                if (room <= 0) continue;
                held.m_stack += room;
                done += room;
            }
            // InventoryTools.Touch runs only when some stack actually grew.
            if (done > 0) InventoryTools.Touch(bag);
            return done;
        }

        internal static void Restock(Player player)
        {
            Inventory bag = player.GetInventory();
            if (ForeignSlots.Held(player, bag)) return;
            bool favouritesOnly = Plugin.RestockOnlyFavourites != null && Plugin.RestockOnlyFavourites.Value;
            Dictionary<(string Name, int Quality), int> wants = new Dictionary<(string Name, int Quality), int>();
            // What each stack in the bag still lacks, added up per name and quality.
            foreach (ItemDrop.ItemData held in bag.GetAllItems())
            {
                // Unstackable items and items with foreign custom data are never restocked.
                if (held?.m_shared == null || held.m_shared.m_maxStackSize <= 1 || !Plain(held)) continue;
                if (favouritesOnly && !Favourites.Is(held)) continue;
                int cap = Cap(held);
                if (cap <= held.m_stack) continue;
                var key = (held.m_shared.m_name, held.m_quality);
                wants.TryGetValue(key, out int have);
                // Two arrow stacks of 60 and 90 under a cap of 100 want 40 + 10 = 50 in total
                // under one key.
                wants[key] = have + (cap - held.m_stack);   // equal stacks in the bag add up
            }
            if (wants.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_restock_nothing"));
                return;
            }

            List<Container> pool = new List<Container>(Nearby.Containers(player.transform.position, Plugin.QuickStackRange.Value));
            // An open chest outside the range is added at the front; one already in range keeps
            // its place in the order Nearby gave.
            Container open = InventoryTools.OwnOpenChest();
            // draw from the chest in hand first
            if (open != null && !pool.Contains(open)) pool.Insert(0, open);

            // asked is fixed before any drawing, so the final message compares what arrived
            // against the original shortfall.
            int asked = wants.Values.Sum();
            int done = 0;
            foreach (Container c in pool)
            {
                Inventory inv = c?.GetInventory();
                if (inv == null) continue;
                // A chest someone else has open is skipped, unless it is the one in hand.
                if (c != open && SharedChests.InUseAnywhere(c)) continue;
                // Chests holding nothing still wanted are skipped before ownership is claimed, so
                // they are left untouched.
                if (!inv.GetAllItems().Any(i => i?.m_shared != null && Plain(i) &&
                    wants.TryGetValue((i.m_shared.m_name, i.m_quality), out int w) && w > 0)) continue;
                InventoryTools.ClaimOwnership(c);
                // Iterates a copy because RemoveItem changes the chest's item list during the
                // loop.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                {
                    if (item?.m_shared == null || !Plain(item)) continue;
                    var key = (item.m_shared.m_name, item.m_quality);
                    if (!wants.TryGetValue(key, out int need) || need <= 0) continue;
                    // TopUp is asked for at most this stack's size and the remaining need. It
                    // reports what the bag actually took, and only that much leaves the chest.
                    int sent = TopUp(bag, item, Mathf.Min(need, item.m_stack));
                    if (sent <= 0) continue;
                    inv.RemoveItem(item, sent);
                    // Lowering the need stops later stacks and chests from overfilling the same
                    // item.
                    wants[key] = need - sent;
                    done += sent;
                }
            }

            // There are three outcomes: nothing found reports the total asked, a shortfall reports
            // done out of asked, and a full top-up reports the count.
            string message = done == 0 ? Loc.T("stor_restock_none", asked)
                : done < asked ? Loc.T("stor_restock_part", done, asked)
                : Loc.T("stor_restock_full", done);
            player.Message(MessageHud.MessageType.Center, message);
        }

        // ---- trash with a count, and the send-on intercept -----------------------

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// These are reflective handles onto InventoryGui's drag state and drag setup. Any of them
        /// can be null, so every user checks before calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = SafeAccess.FieldRef<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = SafeAccess.FieldRef<InventoryGui, int>("m_dragAmount");
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDrag = SafeAccess.Call<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(typeof(InventoryGui), "SetupDragItem");

        internal static bool Dragging(InventoryGui gui)
        {
            // True only while the handle resolved and the GUI has a drag item.
            return gui != null && DragItem != null && DragItem(gui) != null;
        }

        // Asks before destroying the dragged amount, and offers to recycle it where that
        // is possible. Favourites, supporter legendaries, worn gear and quest items are
        // always spared.
        internal static void TrashDragged(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null || gui == null || DragItem == null || DragInventory == null || DragAmount == null) return;
            ItemDrop.ItemData item = DragItem(gui);
            Inventory from = DragInventory(gui);
            // With no dragged item, a hint is shown instead of acting.
            if (item?.m_shared == null) { player.Message(MessageHud.MessageType.Center, Loc.T("stor_trash_hint")); return; }
            // Only the bag goes through here.
            if (from != player.GetInventory()) { player.Message(MessageHud.MessageType.Center, Loc.T("stor_trash_bag_only")); return; }

            string thing = TrashAndRecycle.Name(item);
            if (Favourites.Is(item)) { player.Message(MessageHud.MessageType.Center, Loc.T("newest_fav_protected", thing)); return; }
            if (SupporterLegendaries.Is(item)) { player.Message(MessageHud.MessageType.Center, Loc.T("stor_legend_protected", thing)); return; }
            if (item.m_equipped || player.IsItemEquiped(item)) { player.Message(MessageHud.MessageType.Center, Loc.T("featb_trash_take_off", thing)); return; }
            if (item.m_shared.m_questItem) { player.Message(MessageHud.MessageType.Center, Loc.T("featb_trash_important", thing)); return; }

            // The amount is kept between 1 and the stack size: a drag amount of 0 becomes 1, and
            // 500 on a stack of 20 becomes 20.
            int amount = Mathf.Clamp(DragAmount(gui), 1, item.m_stack);
            // A whole stack is shown under its name as it is. A part reads as the count plus the
            // localized name, or the raw token when there is no localization.
            string what = amount >= item.m_stack ? thing : amount + " " + (Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name);
            bool recycle = Plugin.TrashRecycles != null && Plugin.TrashRecycles.Value && TrashAndRecycle.CanRecycle(player, item, amount);
            string title = Loc.T("stor_trash_title");
            string body = Loc.T(recycle ? "stor_trash_ask_recycle" : "stor_trash_ask", what);
            // Nothing is removed yet. The yes branch closes the popup and calls Confirmed with the
            // values captured here; the no branch only closes it.
            UnifiedPopup.Push(new YesNoPopup(title, body, delegate { UnifiedPopup.Pop(); Confirmed(gui, item, from, amount, recycle, what); }, delegate { UnifiedPopup.Pop(); }, false, false));
        }

        private static void Confirmed(InventoryGui gui, ItemDrop.ItemData item, Inventory from, int amount, bool recycle, string what)
        {
            Player player = Player.m_localPlayer;
            if (player == null || from == null || !from.ContainsItem(item)) return;   // gone, or moved since
            // Release the game's own drag before the stack leaves the bag.
            if (SetupDrag != null && gui != null) SetupDrag(gui, null, null, 1);
            // Recycling takes over the removal itself, so nothing further happens here.
            if (recycle) { TrashAndRecycle.Recycle(player, item, amount); return; }
            bool whole = amount >= item.m_stack;
            // A whole stack is removed as an object, while a part removes only that many; the
            // message shows only when removal reports success.
            bool gone = whole ? from.RemoveItem(item) : from.RemoveItem(item, amount);
            if (gone) player.Message(MessageHud.MessageType.TopLeft, Loc.T("featb_trash_done", what));
        }

        // Moving a stack from the bag into the open chest: when the chest neither holds
        // it nor is labelled for it, a neighbouring chest that holds, wants or relates to
        // it takes it instead. Where no neighbour fits, the game's own move goes ahead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static bool PassToNeighbour(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // In a Harmony prefix, returning true lets the game's MoveItemToThis run and returning
            // false skips it.
            try
            {
                Player player = Player.m_localPlayer;
                // Only stackable items moved out of the local player's bag, with routing on, are
                // considered; everything else goes the game's way untouched.
                if (!StorageRoutes.NeighboursOn || item?.m_shared == null || item.m_shared.m_maxStackSize <= 1
                    || player == null || fromInventory != player.GetInventory() || Plugin.QuickStackRange == null) return true;
                Container open = InventoryTools.OwnOpenChest();
                if (open == null || open.GetInventory() != __instance) return true;
                // The open chest keeps the stack if it already holds that name and the item fits.
                // It also keeps it if its label wants the item and it fits.
                if (__instance.ContainsItemByName(item.m_shared.m_name) && StorageRoutes.Fits(open, item)
                    || StorageRoutes.Labelled(open) && StorageRoutes.LabelWants(open, item) && StorageRoutes.Fits(open, item))
                    return true;
                List<Container> neighbours = new List<Container>(Nearby.Containers(open.transform.position, Plugin.QuickStackRange.Value));
                Container target = StorageRoutes.Holding(item, neighbours, open)
                                ?? StorageRoutes.HomeFor(item, neighbours, open)
                                ?? StorageRoutes.Related(item, neighbours, open);
                if (target == null) return true;

                string what = TrashAndRecycle.Name(item);
                InventoryTools.ClaimOwnership(target);
                // If nothing was placed, the game's own move goes ahead.
                if (InventoryTools.Put(target.GetInventory(), fromInventory, item) <= 0) return true;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("stor_neighbour_sent", what));
                // If all of it left, false skips the game's move. If a remainder is still in the
                // bag, true lets the game move it into the open chest.
                return fromInventory.ContainsItem(item);
            }
            catch (Exception ex)
            {
                if (!_moveFailed)
                {
                    _moveFailed = true;
                    Plugin.Log.LogError("Passing an item to a neighbouring chest tripped up, so it went in the chest you have open instead. This is only logged once. " + ex);
                }
                // On failure the prefix returns true, so the game's ordinary move still happens.
                return true;
            }
        }
    }
}
