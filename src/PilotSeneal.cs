/*
 * Runs in-game checks for the coin wallet and for map, compass, HUD, crafting and grave features,
 * with each suite registered by name in TestPilot.Suites. Each suite coroutine turns the features
 * on through On and then runs its checks one after another. Each check builds what it needs, such
 * as a trader, chests, portals, a boar or map pins, and reaches private members through Harmony's
 * Traverse and reflection. It records values with Put and asserts with Expect. Most wallet checks
 * first call Settle, which moves loose bag coins into the wallet so that gains can be read from
 * the wallet alone. Two pairs depend on order: walletwrite runs before a reload and walletcheck
 * after it, and in the death suite Die stores state in static fields that Grave reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>Tester suites for the coin wallet, stepping aside for SeneaL UI, and
    /// the map, compass and screen extras (clock, map zoom, map coordinates, compass
    /// pings, edge warnings).</summary>
    internal static class PilotSeneal
    {
        /// <summary>
        /// Name of the full suite in TestPilot.Suites, and the suite name passed to each of its
        /// checks.
        /// </summary>
        private const string S = "seneal";

        /// <summary>
        /// Assigning by key means that registering again replaces an earlier entry instead of
        /// adding a second one. walletwrite and walletcheck are separate suites so that a save and
        /// a reload can happen between them.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Seneal;
            TestPilot.Suites["walletwrite"] = WalletWrite;
            TestPilot.Suites["walletcheck"] = WalletCheck;
            TestPilot.Suites["death"] = Death;
        }

        /// <summary>Everything on for the round.</summary>
        internal static void On()
        {
            // Later checks rely on these values. ZoomCoords expects the minimum zoom to be a
            // quarter of the stored vanilla value because of the 4 set here. Health expects
            // "current / max" text from the Numbers mode. EdgeClock matches the clock against an
            // HH:mm time, in line with the 24h setting.
            PilotKit.Cfg("9 - Crafting and inventory", "Coin wallet", true);
            PilotKit.Cfg("1 - Quality of Life", "Round minimap", true);
            PilotKit.Cfg("1 - Quality of Life", "Map pin clusters", true);
            PilotKit.Cfg("1 - Quality of Life", "View cone on the map", true);
            PilotKit.Cfg("1 - Quality of Life", "Map pin style", "Shadow");
            PilotKit.Cfg("1 - Quality of Life", "Map pin colours", "By kind");
            PilotKit.Cfg("1 - Quality of Life", "Portal links on the map", true);
            PilotKit.Cfg("1 - Quality of Life", "Map coordinates for players", true);
            PilotKit.Cfg("1 - Quality of Life", "Map zooms closer", 4f);
            PilotKit.Cfg("1 - Quality of Life", "Compass", true);
            PilotKit.Cfg("1 - Quality of Life", "Compass markers", true);
            PilotKit.Cfg("1 - Quality of Life", "Pings on the compass", true);
            PilotKit.Cfg("1 - Quality of Life", "Health on creature bars", "Numbers");
            PilotKit.Cfg("1 - Quality of Life", "Pinned recipes", true);
            PilotKit.Cfg("1 - Quality of Life", "Grave puts your gear back on", true);
            PilotKit.Cfg("1 - Quality of Life", "Buy several at traders", true);
            PilotKit.Cfg("1 - Quality of Life", "Show chests used for crafting", true);
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            PilotKit.Cfg("1 - Quality of Life", "Unlocks in the Saga Book", true);
            PilotKit.Cfg("0 - Features", "Saga Book", true);
            PilotKit.Cfg("1 - Quality of Life", "Screen edge warnings", true);
            PilotKit.Cfg("1 - Quality of Life", "Clock", true);
            PilotKit.Cfg("1 - Quality of Life", "Clock shows real time", "24h");
        }

        private static IEnumerator Seneal(TestPilot t)
        {
            On();
            // The one-second wait gives the features time to respond to the new settings before
            // the first check runs.
            yield return new WaitForSeconds(1f);

            // Each check is yielded until it finishes, so the next one starts only after the
            // previous one has cleaned up. The trailing number goes to Run with each check;
            // HereOnly has no waits and is passed without one.
            yield return t.Run(S, "coin wallet takes picked up coins", WalletPickup, 30f);
            yield return t.Run(S, "coin wallet pays a trader", Trader, 60f);
            yield return t.Run(S, "coin wallet takes coins out of a chest", WalletChest, 60f);
            yield return t.Run(S, "stepping aside for SeneaL UI stays on this PC", HereOnly);
            yield return t.Run(S, "round minimap and view cone", Round, 30f);
            yield return t.Run(S, "pin clusters on the big map", Clusters, 30f);
            yield return t.Run(S, "pin colours stay steady", Colours, 30f);
            yield return t.Run(S, "portal links", Portals, 40f);
            yield return t.Run(S, "ping shows on the compass", Ping, 30f);
            yield return t.Run(S, "health numbers on creature bars", Health, 30f);
            yield return t.Run(S, "pinned recipes", Pinned, 30f);
            yield return t.Run(S, "chest trails", Trails, 30f);
            yield return t.Run(S, "unlocks log", Unlocks, 30f);
            yield return t.Run(S, "map zoom and coordinates", ZoomCoords, 30f);
            yield return t.Run(S, "edge warnings and clock", EdgeClock, 30f);
        }

        /// <summary>
        /// Sums the stack sizes of the inventory items that PilotKit.IsCoins accepts. It counts
        /// only loose coins in the bag, not the wallet, and an inventory with no coins gives 0.
        /// </summary>
        private static int Raw(Player p)
        {
            int sum = 0;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            {
                if (PilotKit.IsCoins(i))
                {
                    sum += i.m_stack;
                }
            }
            return sum;
        }

        /// <summary>
        /// Records the loose coin count as raw_before, then moves all of it into the wallet through
        /// CoinWallet's private Deposit method. With 40 loose coins and the wallet active, Held
        /// rises by 40 and Raw falls to 0. With the wallet off or no loose coins, nothing moves.
        /// </summary>
        private static void Settle(TestPilot.Check c, Player p)
        {
            int raw = Raw(p);
            c.Put("raw_before", raw);
            if (raw > 0 && CoinWallet.Active)
            {
                Traverse.Create(typeof(CoinWallet)).Method("Deposit", p, raw).GetValue();
            }
        }

        /// <summary>
        /// Drops a stack of 777 coins one step in front of the player and one unit up, then picks
        /// it up. Exactly 777 must reach the wallet and none may stay in the bag.
        /// </summary>
        private static IEnumerator WalletPickup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            c.Expect(CoinWallet.Active, "wallet not active");
            Settle(c, p);
            int before = CoinWallet.Held(p);

            ItemDrop drop = ItemDrop.DropItem(PilotKit.Make("Coins", 1), 777,
                p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            // The half second lets the dropped item settle in the world before Pickup is called on
            // it.
            yield return new WaitForSeconds(0.5f);
            p.Pickup(drop.gameObject, false, false);
            yield return new WaitForSeconds(1f);

            c.Put("held_gain", CoinWallet.Held(p) - before);
            c.Put("raw_in_bag", Raw(p));
            // The gain is measured from the Held value taken after Settle, so bag coins deposited
            // beforehand do not count towards the 777.
            c.Expect(CoinWallet.Held(p) - before == 777, "wallet grew by " + (CoinWallet.Held(p) - before) + ", want 777");
            c.Expect(Raw(p) == 0, Raw(p) + " coins stayed in the bag");

            // Counting coins in the inventory must include the wallet
            string name = PilotKit.Prefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The coin's shared name comes from the Coins prefab, so the count uses the same name
            // the inventory uses. Because the bag holds no loose coins, CountItems can only equal
            // Held if it includes the wallet: 500 held must read as 500.
            c.Put("count_items", p.GetInventory().CountItems(name));
            c.Expect(p.GetInventory().CountItems(name) == CoinWallet.Held(p), "CountItems does not include the wallet");
        }

        /// <summary>Opens a stocked trader first, so StoreGui has a real shop behind it.</summary>
        private static IEnumerator Trader(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Haldor is spawned four units ahead. If the object is missing or has no Trader
            // component, the check ends early with a failed expectation.
            GameObject who = PilotKit.Spawn("Haldor", PilotKit.Ahead(4f), 1);
            Trader trader = who != null ? who.GetComponent<Trader>() : null;
            if (!c.Expect(trader != null, "no Haldor to trade with"))
            {
                yield break;
            }
            yield return new WaitForSeconds(1f);

            Settle(c, p);
            // A wallet below 6000 is topped up through the private Set method; a larger wallet is
            // left as it is. The chosen offer costs at most 1000, so five purchases cost at most
            // 5000 and the wallet always covers them.
            if (CoinWallet.Held(p) < 6000)
            {
                Traverse.Create(typeof(CoinWallet)).Method("Set", p, 6000).GetValue();
            }

            StoreGui.instance.Show(trader);
            yield return new WaitForSeconds(1f);

            List<Trader.TradeItem> offers = trader.GetAvailableItems();
            // A real item for a little, with no unlock key: the check is about paying.
            Trader.TradeItem pick = offers != null
                ? offers.FirstOrDefault(e => string.IsNullOrEmpty(e.m_buyKey) && e.m_price <= 1000 && e.m_prefab != null)
                : null;
            // Records every offer as prefab:price, with ? for a missing prefab and * after items
            // that need an unlock key. For example, an item priced 620 behind a key shows as
            // name:620*, which helps explain why nothing was picked.
            c.Put("offers", offers != null
                ? string.Join(",", offers.Select(f => (f.m_prefab != null ? f.m_prefab.name : "?") + ":" + f.m_price + (string.IsNullOrEmpty(f.m_buyKey) ? "" : "*")).ToArray())
                : "none");
            // When no offer fits, the store is closed before leaving so that it does not stay open
            // for later checks.
            if (!c.Expect(pick != null, "no cheap trade item"))
            {
                StoreGui.instance.Hide();
                yield break;
            }

            // The choice is written straight into StoreGui's private m_selectedItem, so the
            // purchases below do not depend on clicking a row in the list.
            Traverse.Create(StoreGui.instance).Field("m_selectedItem").SetValue(pick);
            int walletBefore = CoinWallet.Held(p);
            // The item's current count, by shared name, is taken before buying so that got below
            // is the increase only.
            int have = p.GetInventory().CountItems(pick.m_prefab.m_itemData.m_shared.m_name);

            // The store with the wallet shown
            yield return PilotDev5.Shot("wallet_trader", c);

            for (int i = 0; i < 5; i++)
            {
                // Each of the five calls to the private BuySelectedItem is followed by a frame,
                // and half a second passes after the last one before anything is counted.
                Traverse.Create(StoreGui.instance).Method("BuySelectedItem").GetValue();
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);

            int got = p.GetInventory().CountItems(pick.m_prefab.m_itemData.m_shared.m_name) - have;
            c.Put("item", pick.m_prefab.name);
            c.Put("price", pick.m_price);
            c.Put("stack", pick.m_stack);
            c.Put("wallet_spent", walletBefore - CoinWallet.Held(p));
            c.Put("got", got);
            // Spend and gain both scale with the five purchases. An offer priced 60 in stacks of 1
            // must take 300 from the wallet and add 5 items. The same offer in stacks of 10 must
            // add 50 items.
            c.Expect(walletBefore - CoinWallet.Held(p) == 5 * pick.m_price, "wallet paid " + (walletBefore - CoinWallet.Held(p)) + " for five at " + pick.m_price);
            c.Expect(got == 5 * pick.m_stack, "bought " + got + ", want " + (5 * pick.m_stack));
            // Settle emptied the bag of coins beforehand, so any loose coins here came from the
            // purchases themselves.
            c.Expect(Raw(p) == 0, "raw coins appeared in the bag");
            // Only records whether an object named MP_CoinWallet exists in the scene; no
            // expectation rests on it.
            c.Put("button", GameObject.Find("MP_CoinWallet") != null);

            // Something to sell, and what selling it pays into the wallet
            if (PilotKit.Give("Ruby", 2) != null)
            {
                int before = CoinWallet.Held(p);
                Traverse.Create(StoreGui.instance).Method("SellItem").GetValue();
                yield return new WaitForSeconds(0.5f);
                c.Put("sold_gain", CoinWallet.Held(p) - before);
                c.Put("raw_after_sell", Raw(p));
            }

            // Closes the store and removes the spawned trader, whatever the expectations above
            // reported.
            StoreGui.instance.Hide();
            PilotKit.Remove(who);
        }

        /// <summary>
        /// Counts coins in a container by the drop prefab name Coins and adds up every matching
        /// stack. An empty container gives 0.
        /// </summary>
        private static int ChestCoins(Inventory box)
        {
            int sum = 0;
            foreach (ItemDrop.ItemData i in box.GetAllItems())
            {
                if (i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins")
                {
                    sum += i.m_stack;
                }
            }
            return sum;
        }

        /// <summary>
        /// Returns the first stack whose drop prefab is named Coins, or null when there is none.
        /// Each of the three moves below picks its stack this way.
        /// </summary>
        private static ItemDrop.ItemData CoinStack(Inventory box)
        {
            return box.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins");
        }

        /// <summary>
        /// Tests three ways coins leave a chest: quick move, drag and drop, and take all. A running
        /// total is kept alongside, so coins created or lost along the way show up at the end.
        /// </summary>
        private static IEnumerator WalletChest(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The chest is built two units ahead, and SetCreator then marks the local player as
            // the one who built it.
            GameObject chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(2f), 1);
            Container box = chest != null ? chest.GetComponent<Container>() : null;
            if (!c.Expect(box != null && box.GetInventory() != null, "could not build a chest"))
            {
                yield break;
            }
            chest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            yield return new WaitForSeconds(1f);

            Inventory inv = box.GetInventory();
            InventoryGui gui = InventoryGui.instance;
            // OnSelectedItem is looked up by reflection and invoked directly with a grid, an item,
            // a grid position and a modifier. These calls stand in for mouse clicks on the two
            // inventory panes.
            MethodInfo selected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
            InventoryGrid chestGrid = Traverse.Create(gui).Field("m_containerGrid").GetValue<InventoryGrid>();

            // What the round starts with, whatever lies in the bag and the wallet from before
            Settle(c, p);
            // total starts as wallet plus bag after Settle and grows by each amount put into the
            // chest. Starting from 500, it ends at 500 + 100 + 200 + 300 = 1100, which wallet, bag
            // and chest must hold together at the end.
            int total = CoinWallet.Held(p) + Raw(p);

            // 1) quick move (shift+click): chest to wallet
            inv.AddItem("Coins", 100, 1, 0, 0L, "");
            total += 100;
            // Showing the GUI with this container fills the private m_containerGrid, fetched
            // above, with the chest's items.
            gui.Show(box);
            yield return new WaitForSeconds(1f);
            ItemDrop.ItemData quick = CoinStack(inv);
            if (c.Expect(quick != null && selected != null && chestGrid != null, "no coins or grid to click"))
            {
                int before = CoinWallet.Held(p);
                // Modifier.Move stands for a shift-click on the chest stack. The frame after the
                // call passes before the wallet is read.
                selected.Invoke(gui, new object[] { chestGrid, quick, quick.m_gridPos, InventoryGrid.Modifier.Move });
                yield return null;
                c.Put("quick_move_gain", CoinWallet.Held(p) - before);
                c.Expect(CoinWallet.Held(p) - before == 100, "quick move put " + (CoinWallet.Held(p) - before) + " in the wallet, want 100");
                c.Expect(Raw(p) == 0, Raw(p) + " coins stayed in the bag after a quick move");
            }

            // 2) drag in the chest pane, then drop onto an empty slot of the player pane
            inv.AddItem("Coins", 200, 1, 0, 0L, "");
            total += 200;
            yield return null;
            ItemDrop.ItemData dragged = CoinStack(inv);
            // FindEmptySlot is asked for a free cell in the player's inventory. A negative x is
            // treated as no free cell, and the drag is then skipped with a failed expectation.
            Vector2i empty = Traverse.Create(p.GetInventory()).Method("FindEmptySlot", false).GetValue<Vector2i>();
            if (c.Expect(dragged != null && empty.x >= 0, "no coins to drag or no free cell"))
            {
                int before = CoinWallet.Held(p);
                // Two Select calls make the drag. The first picks up the chest stack; the second,
                // with no item and the empty cell, drops it on the player pane. A frame passes
                // after each call.
                selected.Invoke(gui, new object[] { chestGrid, dragged, dragged.m_gridPos, InventoryGrid.Modifier.Select });
                yield return null;
                selected.Invoke(gui, new object[] { gui.m_playerGrid, null, empty, InventoryGrid.Modifier.Select });
                yield return null;
                c.Put("drag_gain", CoinWallet.Held(p) - before);
                c.Expect(CoinWallet.Held(p) - before == 200, "dragging put " + (CoinWallet.Held(p) - before) + " in the wallet, want 200");
                c.Expect(Raw(p) == 0, Raw(p) + " coins stayed in the bag after a drag");
            }

            // 3) take all: coins with the rest, the rest still moves
            inv.AddItem("Coins", 300, 1, 0, 0L, "");
            // Five wood go in with the coins so that take all is also checked to move items other
            // than coins. Wood is counted before and exactly 5 more are expected after.
            inv.AddItem("Wood", 5, 1, 0, 0L, "");
            total += 300;
            yield return null;
            int wood = PilotKit.CountOf("Wood");
            int takeBefore = CoinWallet.Held(p);
            // OnTakeAll is private and is called through Traverse in place of the take-all button.
            Traverse.Create(gui).Method("OnTakeAll").GetValue();
            yield return null;
            c.Put("take_all_gain", CoinWallet.Held(p) - takeBefore);
            c.Expect(CoinWallet.Held(p) - takeBefore == 300, "take all put " + (CoinWallet.Held(p) - takeBefore) + " in the wallet, want 300");
            c.Expect(PilotKit.CountOf("Wood") - wood == 5, "take all did not bring the wood along");
            c.Expect(Raw(p) == 0, Raw(p) + " coins stayed in the bag after take all");

            // Nothing off the top of the chest, and nothing lost on the way
            int all = CoinWallet.Held(p) + Raw(p) + ChestCoins(inv);
            c.Put("coins_total", all);
            c.Expect(all == total, "wallet, bag and chest hold " + all + " coins, want " + total);
            c.Expect(ChestCoins(inv) == 0, ChestCoins(inv) + " coins left in the chest");

            // The inventory window is closed, and half a second passes before the chest is
            // removed.
            gui.Hide();
            yield return new WaitForSeconds(0.5f);
            PilotKit.Remove(chest);
        }

        // Step aside: stepping aside for SeneaL UI turns the wallet off here only.
        // The host keeps its switch and says so to its players.
        private static void HereOnly(TestPilot.Check c)
        {
            // The key joins the section and entry name with a slash, matching the Coin wallet
            // entry set in On.
            const string key = "9 - Crafting and inventory/Coin wallet";
            ConfigSync.ISyncedEntry entry = CoinWallet.Enabled;
            // Records whether the wallet was already stepped aside, so the finally block can put
            // back the state found at the start, whatever the expectations inside the try report.
            bool start = StepAside.IsAside(key);
            c.Put("local", CoinWallet.Enabled.LocalValue);
            c.Put("aside_now", start);
            // If the wallet is off in the local config, stepping aside has nothing to switch off,
            // so the check stops here.
            if (!c.Expect(CoinWallet.Enabled.LocalValue, "Coin wallet is not on in the cfg"))
            {
                return;
            }
            try
            {
                // With the last argument true, the local Value must turn off while SerializeInUse
                // still gives "true". On the next call, with false, the value sent must become
                // "false".
                ConfigSync.SetStepAside(key, true, true);
                c.Put("here_value", CoinWallet.Enabled.Value);
                c.Put("here_sent", entry.SerializeInUse());
                c.Expect(!CoinWallet.Enabled.Value, "the wallet still runs here while stepping aside for SeneaL UI");
                // What the host's players get must stay the host's own choice
                c.Expect(entry.SerializeInUse() == "true", "a host stepping aside for its own SeneaL UI would send " + entry.SerializeInUse() + " to its players");
                ConfigSync.SetStepAside(key, true, false);
                c.Put("world_sent", entry.SerializeInUse());
                c.Expect(entry.SerializeInUse() == "false", "stepping aside for a server mod no longer reaches the players");
            }
            finally
            {
                // Always passes true as the last argument when restoring, with the stepping-aside
                // flag that was found at the start.
                ConfigSync.SetStepAside(key, start, true);
            }
        }

        // --- two runs around a save and a reload -----------------------------

        private const int WalletCoins = 45000;

        /// <summary>The wallet holds coins, then a save.</summary>
        private static IEnumerator WalletWrite(TestPilot t)
        {
            On();
            yield return new WaitForSeconds(1f);
            yield return t.Run("walletwrite", "wallet holds more than the bag before saving", WalletFill, 60f);
        }

        private static IEnumerator WalletFill(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // ClearBagBut is given a predicate that selects items that are not coins, before the
            // wallet is set to 45000 through the private Set method.
            PilotKit.ClearBagBut(i => !PilotKit.IsCoins(i));
            // The mark is removed before the save so that the check afterwards can tell whether
            // saving left one behind.
            p.m_customData.Remove("CysaRa.WalletInBag");
            Traverse.Create(typeof(CoinWallet)).Method("Set", p, WalletCoins).GetValue();
            yield return null;
            c.Put("raw_before_save", Raw(p));
            c.Expect(Raw(p) == 0, Raw(p) + " coins still in the bag before the save");
            c.Put("held", CoinWallet.Held(p));

            Game.instance.SavePlayerProfile(false, false);
            // The two-second wait gives the save time to complete before the wallet, the bag and
            // the mark are read again.
            yield return new WaitForSeconds(2f);
            c.Put("held_after_save", CoinWallet.Held(p));
            c.Put("raw_after_save", Raw(p));
            c.Expect(CoinWallet.Held(p) == WalletCoins, "wallet changed across a save: " + CoinWallet.Held(p));
            c.Expect(Raw(p) == 0, Raw(p) + " coins left in the bag after the save");
            c.Expect(!p.m_customData.ContainsKey("CysaRa.WalletInBag"), "in-bag mark left after the save");
        }

        /// <summary>After a round trip: the same wallet back, no coins in the bag.</summary>
        private static IEnumerator WalletCheck(TestPilot t)
        {
            On();
            // Waits four seconds after switching the features on, longer than the other suites,
            // before the reloaded character is checked.
            yield return new WaitForSeconds(4f);
            yield return t.Run("walletcheck", "wallet count after a reload", c =>
            {
                Player p = PilotKit.Me;
                // Coins paid by add-ons are added to the wanted total. With 300 paid since
                // loading, wallet plus bag must come to 45300.
                int gift = CoinWallet.GivenByAddOns;
                c.Put("held", CoinWallet.Held(p));
                c.Put("raw", Raw(p));
                c.Put("given_by_add_ons", gift);
                string marked;
                // A missing in-bag mark is recorded as an empty string.
                c.Put("in_bag_mark", p.m_customData.TryGetValue("CysaRa.WalletInBag", out marked) ? marked : "");
                // An add-on may pay between this run and the one before it, and that
                // is the add-on working, not the round trip losing anything.
                c.Expect(CoinWallet.Held(p) + Raw(p) == WalletCoins + gift,
                    "wallet plus bag is " + (CoinWallet.Held(p) + Raw(p)) + ", want " + WalletCoins
                    + (gift > 0 ? " and " + gift + " the add-ons paid since loading" : ""));
                c.Expect(Raw(p) == 0, Raw(p) + " coins sit in the bag instead of the wallet");
            });
        }

        // --- minimap ---------------------------------------------------------

        private static IEnumerator Round(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            map.SetMapMode(Minimap.MapMode.Small);
            Player p = PilotKit.Me;
            // A few pins around the player
            for (int i = 0; i < 6; i++)
            {
                // Places six pins around the player. Their x offsets are -150, -90, -30, 30, 90
                // and 150, and their z offsets are -100, -60, -20, 20, 60 and 100, so pins fall on
                // both sides.
                map.AddPin(p.transform.position + new Vector3(i * 60f - 150f, 0f, i * 40f - 100f), Minimap.PinType.Icon3, "pilot " + i, false, false);
            }
            // Setting the private m_pinUpdateRequired flag makes the minimap rebuild its pins, and
            // the wait that follows gives it time to do so.
            Traverse.Create(map).Field("m_pinUpdateRequired").SetValue(true);
            yield return new WaitForSeconds(1.5f);

            // The round minimap is found through the parent of the small map image. That parent
            // must be named CysaRaRoundMinimap, and a rim named CysaRaRoundMinimapRim must exist
            // either anywhere in the scene or as a sibling of the mask.
            Transform small = map.m_mapImageSmall.transform.parent;
            c.Put("small_parent", small != null ? small.name : "");
            c.Expect(small != null && small.name == "CysaRaRoundMinimap", "minimap is not inside the round mask");
            c.Expect(GameObject.Find("CysaRaRoundMinimapRim") != null || (small != null && small.parent != null && small.parent.Find("CysaRaRoundMinimapRim") != null), "no round rim");
            c.Expect(map.m_smallMarker.Find("CysaRaViewCone") != null, "no view cone on the small marker");

            // The material actually drawn must match the map image's own material
            Material main = map.m_mapImageSmall.material;
            // GetMaterial(0) on the canvas renderer is the material actually drawn. A different
            // object still passes if its _zoom agrees within 0.0001 and its _mapCenter and _FogTex
            // match, so a copy that keeps up with the original is accepted.
            Material draw = map.m_mapImageSmall.canvasRenderer.GetMaterial(0);
            bool same = main != null && draw != null &&
                        (draw == main ||
                         Mathf.Abs(draw.GetFloat("_zoom") - main.GetFloat("_zoom")) < 0.0001f &&
                         draw.GetVector("_mapCenter") == main.GetVector("_mapCenter") &&
                         draw.GetTexture("_FogTex") == main.GetTexture("_FogTex"));
            // Records -1 when no material is drawn or the drawn material has no _zoom.
            c.Put("round_zoom", draw != null && draw.HasProperty("_zoom") ? draw.GetFloat("_zoom") : -1f);
            c.Expect(same, "round minimap draws a stale copy of the map material");

            yield return PilotDev5.Shot("map_round_minimap", c);

            // Off again: restored
            PilotKit.Cfg("1 - Quality of Life", "Round minimap", false);
            yield return new WaitForSeconds(1f);
            c.Put("parent_off", map.m_mapImageSmall.transform.parent.name);
            c.Expect(map.m_mapImageSmall.transform.parent.name != "CysaRaRoundMinimap", "round minimap did not undo");
            PilotKit.Cfg("1 - Quality of Life", "Round minimap", true);
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Clusters(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            // Five pins close together
            Vector3 at = PilotKit.Me.transform.position + new Vector3(30f, 0f, 30f);
            for (int i = 0; i < 5; i++)
            {
                // Five pins half a unit apart span two units along x, a spacing small enough for
                // the big map to merge them into one badge.
                map.AddPin(at + new Vector3(i * 0.5f, 0f, 0f), Minimap.PinType.Icon1, "stack " + i, false, false);
            }
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(1.5f);
            // The pin refresh is forced after the switch to the large map and its wait, so the
            // clustering runs against the large map.
            Traverse.Create(map).Field("m_pinUpdateRequired").SetValue(true);
            yield return new WaitForSeconds(1f);

            // The badge is drawn on the icon, and the merged neighbours are hidden
            var badged = PilotDev5.Get<HashSet<Minimap.PinData>>(typeof(MapLooks), "Badged");
            var hidden = PilotDev5.Get<HashSet<Minimap.PinData>>(typeof(MapLooks), "Hidden");
            c.Put("badged", badged?.Count ?? -1);
            c.Put("hidden", hidden?.Count ?? -1);
            string shown = "";
            if (badged != null)
            {
                foreach (Minimap.PinData pin in badged)
                {
                    // A badge is a child named CysaRaPinCount on the pin's UI element. Its text is
                    // read from a legacy Text or a TMP_Text, and ? is recorded when neither
                    // exists.
                    Transform b = pin.m_uiElement != null ? pin.m_uiElement.Find("CysaRaPinCount") : null;
                    Text legacy = b != null ? b.GetComponentInChildren<Text>() : null;
                    TMP_Text tmp = b != null ? b.GetComponentInChildren<TMP_Text>() : null;
                    shown += (legacy != null ? legacy.text : tmp != null ? tmp.text : "?") + " ";
                }
            }
            c.Put("badges", shown);
            // Only at least one badge is required; the hidden count is recorded without an
            // expectation.
            c.Expect(badged != null && badged.Count >= 1, "no cluster badge on the big map");

            yield return PilotDev5.Shot("map_pin_clusters", c);
            map.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>A pin's colour must not drift each time the map redraws.</summary>
        private static IEnumerator Colours(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            Minimap.PinData pin = map.AddPin(PilotKit.Me.transform.position + new Vector3(5f, 0f, 5f),
                Minimap.PinType.Icon0, "tint", false, false);
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(1f);

            List<float> seen = new List<float>();
            // Forces six redraws, 0.3 seconds apart. After each one, if the pin has an icon, the
            // sum of its red, green and blue goes into seen.
            for (int i = 0; i < 6; i++)
            {
                Traverse.Create(map).Field("m_pinUpdateRequired").SetValue(true);
                yield return new WaitForSeconds(0.3f);
                if (pin.m_iconElement != null)
                {
                    Color col = pin.m_iconElement.color;
                    seen.Add(col.r + col.g + col.b);
                }
            }
            c.Put("brightness", string.Join(",", seen.Select(f => f.ToString("0.###", CultureInfo.InvariantCulture)).ToArray()));
            // Only the first and last readings are compared, within 0.02: sums of 2.400 and 2.415
            // pass, while 2.400 and 2.430 fail. Fewer than two readings also fail.
            c.Expect(seen.Count >= 2 && Mathf.Abs(seen[0] - seen[seen.Count - 1]) < 0.02f, "pin colour drifts each redraw");
            map.SetMapMode(Minimap.MapMode.Small);
        }

        // --- portal links ----------------------------------------------------

        private static IEnumerator Portals(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Two portals with the same tag
            GameObject a = PilotKit.Spawn("portal_wood", PilotKit.Ahead(6f, -4f), 1);
            GameObject b = PilotKit.Spawn("portal_wood", PilotKit.Ahead(40f, 10f), 1);
            if (!c.Expect(a != null && b != null, "could not build portals"))
            {
                yield break;
            }
            yield return new WaitForSeconds(1f);

            foreach (GameObject g in new[] { a, b })
            {
                // Writes the tag pilotlink straight into each portal's ZDO, through its ZNetView,
                // so both carry the same tag.
                g.GetComponent<TeleportWorld>().GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "pilotlink");
            }
            // Scan, then gather
            Traverse.Create(typeof(PortalLinks)).Method("Scan").GetValue();
            Traverse.Create(typeof(PortalLinks)).Method("Gather").GetValue();
            IDictionary seen = PilotDev5.Get<IDictionary>(typeof(PortalLinks), "Seen");
            IList known = PilotDev5.Get<IList>(typeof(PortalLinks), "Known");
            c.Put("seen", seen != null ? seen.Count : -1);
            c.Put("known", known != null ? known.Count : -1);
            c.Expect(seen != null && seen.Count >= 2, "portal links saw fewer than two portals");

            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(1f);
            // Layer is called with the large map image and must return a RectTransform. The map is
            // switched back to small and both portals are removed afterwards.
            var layer = Traverse.Create(typeof(PortalLinks)).Method("Layer", Minimap.instance.m_mapImageLarge).GetValue<RectTransform>();
            c.Expect(layer != null, "no portal link layer");
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            PilotKit.Remove(a);
            PilotKit.Remove(b);
        }

        // --- ping on the compass --------------------------------------------

        private static IEnumerator Ping(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 at = p.transform.position + p.transform.forward * 20f;
            // The ping is sent through the game's chat at a point 20 units in front of the player.
            Chat.instance.SendPing(at);
            yield return new WaitForSeconds(1f);

            Traverse.Create(typeof(WorldPing)).Field("_nextLook").SetValue(0f);
            // The private _nextLook is set to 0 and WorldPing.Tick is then called directly, so the
            // ping is looked for without waiting for a regular update.
            WorldPing.Tick();
            yield return new WaitForSeconds(0.5f);

            // Compass holds extra markers in its private Extra dictionary. Any key starting with
            // mp_ping_ counts as the ping having arrived. The dictionary size is recorded, or -1
            // when it cannot be read.
            IDictionary extra = Traverse.Create(typeof(Compass)).Field("Extra").GetValue<IDictionary>();
            bool found = false;
            if (extra != null)
            {
                foreach (object k in extra.Keys)
                {
                    if (k.ToString().StartsWith("mp_ping_", StringComparison.Ordinal))
                    {
                        found = true;
                    }
                }
            }
            c.Put("compass_extra", extra != null ? extra.Count : -1);
            c.Expect(found, "the ping did not reach the compass");

            yield return PilotDev5.Shot("ping_compass", c);
        }

        // --- health numbers --------------------------------------------------

        private static IEnumerator Health(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // A boar is spawned four units ahead through PilotDev5.Foe. Without one, the check
            // ends early.
            Character foe = PilotDev5.Foe("Boar", 4f);
            if (!c.Expect(foe != null, "no boar"))
            {
                yield break;
            }
            yield return new WaitForSeconds(0.5f);

            // Hurt it and face it, and keep refreshing the bar's hover timer so the
            // bar stays up.
            foe.Damage(PilotKit.Hit(p, 3f, 0f, HitData.HitType.PlayerHit));
            PilotDev5.Face(p, foe.transform.position);
            yield return new WaitForSeconds(0.5f);
            c.Put("hovered", p.GetHoverCreature() == foe);

            object hud = null;
            // Looks up the boar's entry in EnemyHud's private m_huds ten times, 0.1 seconds apart,
            // and zeroes its m_hoverTimer whenever the entry is found. hud keeps the result of the
            // last lookup.
            for (int i = 0; i < 10; i++)
            {
                IDictionary huds = EnemyHud.instance != null
                    ? Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue<IDictionary>() : null;
                hud = huds != null && huds.Contains(foe) ? huds[foe] : null;
                if (hud != null)
                {
                    Traverse.Create(hud).Field("m_hoverTimer").SetValue(0f);
                }
                yield return new WaitForSeconds(0.1f);
            }
            // The bar is the entry's m_gui object, and the numbers are expected at
            // Health/CysaRaHealthNumbers inside it, active and carrying a TMP_Text.
            GameObject bar = hud != null ? Traverse.Create(hud).Field("m_gui").GetValue<GameObject>() : null;
            c.Put("bar_shown", bar != null && bar.activeSelf);

            Transform numbers = bar != null ? bar.transform.Find("Health/CysaRaHealthNumbers") : null;
            TMP_Text found = numbers != null && numbers.gameObject.activeSelf ? numbers.GetComponent<TMP_Text>() : null;
            // Both values are rounded up, so a boar at 7.2 of 10 health must read "8 / 10".
            string want = Mathf.CeilToInt(foe.GetHealth()) + " / " + Mathf.CeilToInt(foe.GetMaxHealth());
            c.Put("text", found != null ? found.text : "");
            c.Put("want", want);
            c.Expect(found != null && found.text == want, "bar shows '" + (found != null ? found.text : "nothing") + "', want '" + want + "'");

            yield return PilotDev5.Shot("health_numbers", c);
            // The same text component is read again after switching to Percent, and the result is
            // only recorded. Numbers is then restored and the boar removed.
            PilotKit.Cfg("1 - Quality of Life", "Health on creature bars", "Percent");
            yield return new WaitForSeconds(0.5f);
            c.Put("percent_text", found != null ? found.text : "");
            PilotKit.Cfg("1 - Quality of Life", "Health on creature bars", "Numbers");
            PilotKit.Remove(foe.gameObject);
        }

        // --- pinned recipe ---------------------------------------------------

        private static IEnumerator Pinned(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Toggle is called with Club here to pin it, and again after the screenshot to take
            // the pin off.
            Traverse.Create(typeof(PinnedRecipes)).Method("Toggle", "Club").GetValue();
            string data;
            c.Put("data", p.m_customData.TryGetValue("CysaRa.PinnedRecipes", out data) ? data : "");
            // The pin must be stored in the character's custom data under CysaRa.PinnedRecipes, as
            // a string containing Club.
            c.Expect(data != null && data.Contains("Club"), "pin not stored on the character");

            // Show(null) opens the inventory window without a container, and a second is allowed
            // for the recipe list to fill.
            InventoryGui.instance.Show(null);
            yield return new WaitForSeconds(1f);
            IList recipes = Traverse.Create(InventoryGui.instance).Field("m_availableRecipes").GetValue<IList>();
            string first = "";
            if (recipes != null && recipes.Count > 0)
            {
                // Each entry in the private m_availableRecipes exposes its recipe through a Recipe
                // property read by reflection. The first entry's item name must be Club.
                Recipe r = Traverse.Create(recipes[0]).Property("Recipe").GetValue<Recipe>();
                first = r != null && r.m_item != null ? r.m_item.name : "";
            }
            c.Put("recipes", recipes != null ? recipes.Count : -1);
            c.Put("first", first);
            c.Expect(first == "Club", "pinned recipe is not first, first is " + first);

            yield return PilotDev5.Shot("pinned_recipe", c);
            Traverse.Create(typeof(PinnedRecipes)).Method("Toggle", "Club").GetValue();
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.5f);
        }

        // --- chest trails ----------------------------------------------------

        private static IEnumerator Trails(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The workbench goes 1.6 units ahead and the chest at Ahead(5f, 3f), both marked as
            // built by the local player. The chest receives 20 wood a second later.
            GameObject bench = PilotKit.Spawn("piece_workbench", PilotKit.Ahead(1.6f), 1);
            GameObject chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(5f, 3f), 1);
            if (!c.Expect(bench != null && chest != null, "could not build bench and chest"))
            {
                yield break;
            }
            chest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            bench.GetComponent<Piece>().SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            yield return new WaitForSeconds(1f);
            chest.GetComponent<Container>().GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");

            // At the bench with its window open, or looking at it: the trail is what
            // proves the crafting reached the chest.
            p.SetCraftingStation(bench.GetComponent<CraftingStation>());
            InventoryGui.instance.Show(null);
            yield return new WaitForSeconds(1.5f);
            ChestTrails.Tick();
            // If the window did not open, the private m_hovering is pointed at the bench and Tick
            // runs again, and a note records that this fallback was used.
            if (!InventoryGui.IsVisible())
            {
                Traverse.Create(p).Field("m_hovering").SetValue(bench);
                ChestTrails.Tick();
                c.Note("crafting window did not open in the test, used looking at the bench");
            }
            // Trails are LineRenderer components under an object named CysaRaChestTrails, and at
            // least one is expected. The station, the chests within ChestSearchRange and the
            // craft-from-chests setting are recorded to explain a failure.
            GameObject group = GameObject.Find("CysaRaChestTrails");
            int lines = 0;
            if (group != null)
            {
                foreach (LineRenderer unused in group.GetComponentsInChildren<LineRenderer>()) lines++;
            }
            c.Put("station", p.GetCurrentCraftingStation() != null ? p.GetCurrentCraftingStation().name : "none");
            c.Put("nearby_chests", Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value).Count);
            c.Put("craft_nearby", Plugin.CraftFromNearbyChests.Value);
            c.Put("gui_visible", InventoryGui.IsVisible());
            c.Put("trails", lines);
            yield return null;
            c.Expect(lines >= 1, "no trail to the chest");

            yield return PilotDev5.Shot("chest_trails", c);
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.5f);
            PilotKit.Remove(chest);
            PilotKit.Remove(bench);
        }

        // --- unlocks ---------------------------------------------------------

        private static IEnumerator Unlocks(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Forget Obsidian first, so learning it is new
            HashSet<string> known = Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>();
            ItemDrop.ItemData probe = PilotKit.Make("Obsidian");
            if (known != null)
            {
                known.Remove(probe.m_shared.m_name);
            }
            // The log is read before and after Obsidian is learned; a log that grew passes
            // outright.
            List<UnlockLog.Entry> before = UnlockLog.Read(p);
            int beforeCount = before.Count;
            p.AddKnownItem(probe);
            yield return null;

            List<UnlockLog.Entry> after = UnlockLog.Read(p);
            int count = after.Count;
            // newEntry covers a log whose count did not change. It passes when the last entry's
            // Token is Obsidian's shared name and the list differs from before: a log of 20 that
            // stays at 20 with Obsidian now last counts as written.
            bool newEntry = count > 0 && count == beforeCount &&
                            after[count - 1].Token == probe.m_shared.m_name &&
                            !after.SequenceEqual(before);
            c.Put("before", beforeCount);
            c.Put("after", count);
            c.Put("full_log_shifted", newEntry);
            c.Expect(count > beforeCount || newEntry, "learning Obsidian wrote no unlock");
            // Name turns the last entry into readable text for the record, from a fresh read of
            // the log.
            c.Put("last", count > 0 ? UnlockLog.Name(UnlockLog.Read(p)[count - 1]) : "");

            // The private SagaBook.Open is called with the arguments shown and the unlocks
            // chapter. The chapter actually shown is read back from the private _chapter,
            // recorded, and the book is closed after the screenshot.
            Traverse.Create(typeof(SagaBook)).Method("Open", 't', Vector3.zero, "unlocks").GetValue();
            yield return new WaitForSeconds(1f);
            c.Put("chapter", PilotDev5.Get<string>(typeof(SagaBook), "_chapter"));
            yield return PilotDev5.Shot("unlocks_page", c);
            SagaBook.Close();
        }

        private static IEnumerator ZoomCoords(TestPilot.Check c)
        {
            // Tick runs once before _vanilla and m_minZoom are read. With the factor of 4 from On,
            // a _vanilla of 0.01 must give a minimum zoom of 0.0025, within 0.001. A _vanilla of 0
            // or below fails.
            MapZoom.Tick();
            float vanilla = PilotDev5.Get<float>(typeof(MapZoom), "_vanilla");
            c.Put("vanilla", vanilla);
            c.Put("min_zoom", Minimap.instance.m_minZoom);
            c.Expect(vanilla > 0f && Mathf.Abs(Minimap.instance.m_minZoom - vanilla / 4f) < 0.001f, "map zoom not four times closer");

            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(1f);
            // The private AdminTools.MapTick is called on the large map. The object named
            // CysaRaMapCoordinates must then be active in the hierarchy, and the text of its Text
            // child is recorded.
            Traverse.Create(typeof(AdminTools)).Method("MapTick").GetValue();
            yield return new WaitForSeconds(0.5f);
            GameObject coords = GameObject.Find("CysaRaMapCoordinates");
            c.Put("coords_shown", coords != null && coords.activeInHierarchy);
            Text found = coords != null ? coords.GetComponentInChildren<Text>() : null;
            c.Put("coords_text", found != null ? found.text : "");
            c.Expect(coords != null && coords.activeInHierarchy, "no coordinates on the big map");
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        private static IEnumerator EdgeClock(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // God mode goes off and health is set to a fifth of the maximum. Two Ticks, half a
            // second apart, must leave CysaRaEdgeWarnings active.
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth() * 0.2f);
            EdgeWarnings.Tick();
            yield return new WaitForSeconds(0.5f);
            EdgeWarnings.Tick();
            GameObject edges = GameObject.Find("CysaRaEdgeWarnings");
            c.Put("edge", edges != null && edges.activeInHierarchy);
            c.Expect(edges != null && edges.activeInHierarchy, "no red edges at 20% health");
            yield return PilotDev5.Shot("edge_warning", c);
            // The player is healed and god mode is turned back on so that later runs start whole.
            PilotKit.Heal(p);
            p.SetGodMode(true);

            // Reads the private ClockHud.Text, treating null as empty. The text must end with the
            // current HH:mm or the minute before, which covers a minute turning between the two
            // reads: text showing 12:59 read at 13:00 still passes.
            string clock = Traverse.Create(typeof(ClockHud)).Method("Text").GetValue<string>() ?? "";
            c.Put("clock", clock);
            c.Expect(clock.EndsWith(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                     clock.EndsWith(DateTime.Now.AddMinutes(-1).ToString("HH:mm", CultureInfo.InvariantCulture), StringComparison.Ordinal),
                "clock line has no real time");
        }

        // --- death with gear -------------------------------------------------

        private static readonly string[] Gear = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "SwordBronze" };
        /// <summary>
        /// The death spot, the coin count and the graves already present live in static fields
        /// because Die and Grave are separate checks; Grave reads what Die stored.
        /// </summary>
        private static Vector3 _diedAt;
        private static int _coinsAtDeath;
        private static readonly HashSet<TombStone> _oldStones = new HashSet<TombStone>();

        private static IEnumerator Death(TestPilot t)
        {
            On();
            yield return new WaitForSeconds(1f);
            yield return t.Run("death", "die with gear and a full wallet", Die, 120f);
            // Die leaves the tester dead, so EnsureAlive must come between the two checks before
            // Grave can run.
            yield return t.EnsureAlive("death");
            yield return t.Run("death", "grave gives the gear back on and the coins", Grave, 120f);
        }

        private static IEnumerator Die(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Old graves of earlier runs would be mistaken for this one, by position
            int cleared = 0;
            // Graves within 40 units of the player are removed. Every grave still standing goes
            // into _oldStones, so Grave can match only a grave made by this death.
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (ts != null && Vector3.Distance(ts.transform.position, p.transform.position) < 40f)
                {
                    PilotKit.Remove(ts.gameObject);
                    cleared++;
                }
            }
            c.Put("old_graves_cleared", cleared);
            _oldStones.Clear();
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (ts != null)
                {
                    _oldStones.Add(ts);
                }
            }

            // Gear and coins
            PilotKit.ClearBag();
            foreach (string g in Gear)
            {
                ItemDrop.ItemData it = PilotKit.Give(g, 1, 1);
                if (it != null)
                {
                    p.EquipItem(it, false);
                }
            }
            PilotKit.Give("Wood", 30, 1);
            PilotKit.Give("Resin", 10, 1);
            Traverse.Create(typeof(CoinWallet)).Method("Set", p, 1234).GetValue();
            _coinsAtDeath = 1234;
            yield return new WaitForSeconds(1f);
            // Records the drop prefab names of the equipped items, for comparison with worn_after
            // in Grave.
            c.Put("worn", string.Join(",", p.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab.name).ToArray()));
            _diedAt = p.transform.position;

            // God mode goes off only just before the hit: a single 99999-point hit of undefined
            // type, landed at the player's own position.
            p.SetGodMode(false);
            // Straight damage, enough to kill
            HitData hit = new HitData();
            hit.m_damage.m_damage = 99999f;
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_point = p.transform.position;
            p.Damage(hit);
            yield return new WaitForSeconds(2f);
            c.Put("dead", p.IsDead());
            c.Put("wallet_after_death", CoinWallet.Held(p));
            c.Expect(p.IsDead(), "the tester did not die");
            // After the death, the wallet must be empty and the CysaRa.GraveWorn key must exist.
            c.Expect(CoinWallet.Held(p) == 0, "wallet kept " + CoinWallet.Held(p) + " coins through the death");
            c.Expect(p.m_customData.ContainsKey("CysaRa.GraveWorn"), "worn gear not remembered for the grave");
        }

        private static IEnumerator Grave(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // God mode comes back on before teleporting to within 3 units of the recorded death
            // spot.
            p.SetGodMode(true);
            yield return PilotDev5.TeleportNear(_diedAt, c, 3f);

            TombStone stone = null;
            // Among graves not in _oldStones and within 20 units of the death spot, the nearest
            // one is kept. If none is found, the check ends.
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (ts != null && !_oldStones.Contains(ts) && Vector3.Distance(ts.transform.position, _diedAt) < 20f)
                {
                    if (stone == null || Vector3.Distance(ts.transform.position, _diedAt) < Vector3.Distance(stone.transform.position, _diedAt))
                    {
                        stone = ts;
                    }
                }
            }
            if (!c.Expect(stone != null, "no grave near " + _diedAt))
            {
                yield break;
            }
            Container box = stone.GetComponent<Container>();
            // Counts the grave's coins by the Coins prefab's shared name; the grave must hold
            // exactly the 1234 coins the wallet had.
            string coin = PilotKit.Prefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int inGrave = box.GetInventory().CountItems(coin);
            c.Put("coins_in_grave", inGrave);
            c.Expect(inGrave == _coinsAtDeath, "grave holds " + inGrave + " coins, want " + _coinsAtDeath);

            int walletBefore = CoinWallet.Held(p);
            c.Put("wallet_before_taking", walletBefore);
            // TakeAll is called for the player, and two seconds pass before the worn gear and the
            // coins are read.
            bool took = box.TakeAll(p);
            yield return new WaitForSeconds(2f);

            List<string> worn = p.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab.name).ToList();
            c.Put("took", took);
            c.Put("worn_after", string.Join(",", worn.ToArray()));
            foreach (string g in Gear)
            {
                c.Expect(worn.Contains(g), g + " is not back on");
            }

            // The coins go into the wallet, not the bag
            c.Put("wallet", CoinWallet.Held(p));
            c.Put("raw_coins", Raw(p));
            c.Put("coins_left_in_grave", box != null && box.GetInventory() != null ? box.GetInventory().CountItems(coin) : 0);
            // The wallet must grow by exactly the 1234 from the grave: 50 before taking it means
            // 1284 after. No loose coins may appear, and the GraveWorn key must be gone.
            c.Expect(CoinWallet.Held(p) - walletBefore == _coinsAtDeath, "wallet holds " + CoinWallet.Held(p) + " after taking the grave, want " + (walletBefore + _coinsAtDeath) + " (" + walletBefore + " before it and " + _coinsAtDeath + " from it)");
            c.Expect(Raw(p) == 0, Raw(p) + " coins from the grave sit in the bag instead of the wallet");
            c.Expect(!p.m_customData.ContainsKey("CysaRa.GraveWorn"), "grave key left behind");
            yield return PilotDev5.Shot("grave_gear_back", c);
        }
    }
}
