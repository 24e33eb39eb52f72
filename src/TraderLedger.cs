/*
 * Changes a trader's stock after the game builds it. Items waiting on an unbeaten boss are
 * removed, and configured extra goods and recently sold items are added, so the player can buy
 * those back for a limited time. The store window also gets an opt-in button that repairs worn
 * gear for coins. The GetAvailableItems postfix re-parses both config texts only when they change,
 * then edits the result list in place. The sell and buy patches each pair a prefix that captures
 * state with a postfix that checks whether coins or items actually moved. The mend button is
 * cloned when the window opens and refreshed from the window's Update. All state is static and
 * shared across every trader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// A trader's window: what she carries besides her own list, what of it waits for a boss,
    /// what she remembers having sold, and whether yours can still be mended.
    ///
    /// Extra goods are entries of Trader:Item:Stack:Price with an optional :Boss, where the item
    /// is a prefab name registered in ObjectDB. Entries that cannot be read yet are held back
    /// and reported with one warning.
    ///
    /// Buyback keeps what was sold to a trader for a configured number of minutes of game time.
    /// It is off until configured.
    /// </summary>
    [HarmonyPatch]
    internal static class TraderLedger
    {
        /// <summary>
        /// Every path reads these through a null check first, so an unset value leaves its feature
        /// inactive.
        /// </summary>
        internal static Synced<string> ExtraGoods;
        internal static Synced<string> BossLocks;
        internal static Synced<int> BuybackMinutes;
        internal static Synced<int> RepairCoins;
        /// <summary>
        /// Once the ledger holds more than this many entries, AfterSell drops the oldest first.
        /// </summary>
        private const int MostRemembered = 24;

        /// <summary>
        /// Redraw invokes this to rebuild the visible list; if the method is not found, Redraw does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo Fill = AccessTools.Method(typeof(StoreGui), "FillList");

        // ---- the trader's own list, and what of it is registered for a boss ----

        private sealed class Good { public string Trader, Key; public Trader.TradeItem Item; }

        /// <summary>
        /// Trader holds the squashed prefab name, so it is compared with NameOf. Until is a
        /// Time.time deadline.
        /// </summary>
        private sealed class Sold { public string Trader; public float Until; public Trader.TradeItem Item; }

        private static readonly List<Good> Goods = new List<Good>();
        /// <summary>
        /// Maps an item prefab's GameObject name, ignoring case, to the key that BossGates.KeyOf
        /// returned for it.
        /// </summary>
        private static readonly Dictionary<string, string> Locks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ReadGoods keeps the text and the ObjectDB it last parsed with. It parses again when
        /// either changes, so entries that could not resolve before the database existed are
        /// retried once it loads.
        /// </summary>
        private static string _goodsText;
        private static string _locksText;
        private static ObjectDB _goodsDb;
        /// <summary>
        /// Extend and Opened share this flag, so after the first warning from either one, later
        /// faults from both stay silent.
        /// </summary>
        private static bool _toldFault;

        /// <summary>
        /// Every patch here skips a missing trader and any trader for which VillageTrade.Ours is
        /// true.
        /// </summary>
        private static bool Off(Trader trader) { return trader == null || VillageTrade.Ours(trader); }

        // Lowercased, with spaces, underscores and the $npc prefix taken out, so names compare loosely.
        private static string Squash(string text) { return (text ?? "").Replace(" ", "").Replace("_", "").Replace("$npc", "").ToLowerInvariant(); }
        /// <summary>
        /// For example, a prefab named "Haldor" gives "haldor", which is then compared with
        /// squashed config text.
        /// </summary>
        private static string NameOf(Trader trader) { return Squash(Utils.GetPrefabName(trader.gameObject)); }

        // How a trader is asked for: by name or by her prefab, whole or in part; "all", "any" and
        // "every" ask for every trader.
        private static bool Serves(string wanted, Trader trader)
        {
            // The wanted text has already been squashed, so "All" or "EVERY" match here too.
            if (wanted == "all" || wanted == "any" || wanted == "every") return true;
            var prefab = NameOf(trader);
            var name = Squash(trader.m_name);
            // A partial name matches any trader whose squashed prefab or display name contains it.
            // For example, "hal" matches "haldor".
            return prefab == wanted || name == wanted || prefab.Contains(wanted) || name.Contains(wanted);
        }

        /// <summary>
        /// Returns null if ObjectDB is not loaded, the name is empty, or the prefab has no
        /// ItemDrop. Callers treat null as an entry they cannot read.
        /// </summary>
        private static ItemDrop ItemOf(string prefab)
        {
            var db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(prefab)) return null;
            var go = db.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        // A trade entry built in code, with every text field set to empty.
        private static Trader.TradeItem Make(ItemDrop item, int stack, int price)
        {
            // Clamps the stack to at least 1 and the price to at least 0, so a stack of 0 becomes
            // 1 and a price of -5 becomes 0.
            return new Trader.TradeItem
            {
                m_prefab = item,
                m_stack = Mathf.Max(1, stack),
                m_price = Mathf.Max(0, price),
                m_requiredGlobalKey = "",
                m_buyPlayerEffects = new EffectList(),
                m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
            };
        }

        private static void ReadGoods()
        {
            string text = ExtraGoods?.Value ?? "";
            // Nothing to do unless the text or the ObjectDB instance has changed since the last
            // parse.
            if (text == _goodsText && ReferenceEquals(_goodsDb, ObjectDB.instance)) return;
            _goodsText = text;
            _goodsDb = ObjectDB.instance;
            Goods.Clear();

            var held = new List<string>();
            foreach (var entry in BossGates.Entries(text))
            {
                // Haldor:Wood:50:25 splits into trader "haldor", item Wood, stack 50 and price 25,
                // with no fifth part for a boss.
                var part = entry.Split(':');
                if (part.Length < 4 || !int.TryParse(part[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stack)
                    || !int.TryParse(part[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var price))
                {
                    held.Add(entry);
                    continue;
                }
                var item = ItemOf(part[1].Trim());
                if (item == null) { held.Add(entry); continue; }
                // The fifth part, when present, is turned into a boss key by BossGates.KeyOf, and
                // Extend checks that key with BossGates.Beaten.
                Goods.Add(new Good { Trader = Squash(part[0]), Key = part.Length > 4 ? BossGates.KeyOf(part[4]) : "", Item = Make(item, stack, price) });
            }
            // The warning is held back while ObjectDB is missing, because at that point every item
            // is unresolvable. Those entries are parsed again once the database appears.
            if (held.Count > 0 && _goodsDb != null)
                Plugin.Log.LogWarning("Trader extra goods could not read " + held.Count + " entr" + (held.Count == 1 ? "y" : "ies") + ": " + string.Join(", ", held.ToArray())
                    + ". Each one is Trader:Item:Stack:Price, with an optional :Boss on the end, and the item has to be the prefab name, like Haldor:Wood:50:25.");
        }

        private static void ReadLocks()
        {
            string text = BossLocks?.Value ?? "";
            // Locks only hold names and keys, with no item lookups, so a change in the text is the
            // only reason to parse again.
            if (text == _locksText) return;
            _locksText = text;
            Locks.Clear();
            foreach (var entry in BossGates.Entries(text))
            {
                int at = entry.IndexOf(':');
                // Splits at the first colon only, and ignores entries with nothing before or after
                // it. A later entry for the same item overwrites an earlier one.
                if (at > 0 && at < entry.Length - 1) Locks[entry.Substring(0, at).Trim()] = BossGates.KeyOf(entry.Substring(at + 1));
            }
        }

        private static bool Locked(Trader.TradeItem item)
        {
            if (item?.m_prefab == null || Locks.Count == 0) return false;
            return Locks.TryGetValue(item.m_prefab.gameObject.name, out var key) && !BossGates.Beaten(key);
        }

        // After the game's own list is made: what waits for an unbeaten boss is taken out, and the
        // extra goods and what was sold to this trader for buyback are added.
        [HarmonyPostfix, HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static void Extend(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (__result == null || Off(__instance)) return;
            try
            {
                ReadLocks();
                // Only the game's own entries are filtered here, because the extra goods and
                // buyback items are added after this step.
                if (Locks.Count > 0) __result.RemoveAll(Locked);
                ReadGoods();
                foreach (var good in Goods)
                    if (Serves(good.Trader, __instance) && BossGates.Beaten(good.Key) && !__result.Contains(good.Item)) __result.Add(good.Item);
                if (Ledger.Count > 0)
                {
                    float now = Time.time;
                    // Expired entries are pruned on each list build. Setting the buyback minutes
                    // to zero, or leaving them unset, clears the whole ledger.
                    Ledger.RemoveAll(s => s.Until < now || BuybackMinutes == null || BuybackMinutes.Value <= 0);  // went away, or is switched off
                    string who = NameOf(__instance);
                    foreach (var sold in Ledger)
                        if (sold.Trader == who) __result.Add(sold.Item);
                }
            }
            catch (Exception error)
            {
                if (_toldFault) return;
                _toldFault = true;
                Plugin.Log.LogWarning("The trader's extra goods could not be added this time, so the trader shows the game's own list: " + error.Message);
            }
        }

        // ---- buyback ----

        [HarmonyPrefix, HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void BeforeSell(StoreGui __instance, out ItemDrop.ItemData __state)
        {
            // A null state makes AfterSell do nothing, which covers buyback being off and traders
            // that are skipped.
            __state = null;
            var trader = VillageStore.Open(__instance);
            if (BuybackMinutes == null || BuybackMinutes.Value <= 0 || Off(trader)) return;
            // Captures the offered item before the sale, since AfterSell needs to see whether it
            // has left the inventory.
            __state = VillageStore.Offered();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static void AfterSell(StoreGui __instance, ItemDrop.ItemData __state)
        {
            var player = Player.m_localPlayer;
            var trader = VillageStore.Open(__instance);
            // The item is recorded only if the captured item is gone from the inventory, meaning
            // the sale went through.
            if (__state == null || player == null || trader == null || player.GetInventory().GetAllItems().Contains(__state)) return;
            var prefab = ItemOf(VillageStore.NameOf(__state));
            if (prefab == null) return;  // no prefab to sell it back as
            // The buyback price is the item's value times its stack: value 5 and stack 10 cost 50.
            // The entry lasts BuybackMinutes × 60 seconds of Time.time.
            Ledger.Add(new Sold
            {
                Trader = NameOf(trader),
                Until = Time.time + BuybackMinutes.Value * 60f,
                Item = Make(prefab, __state.m_stack, __state.m_shared.m_value * __state.m_stack),
            });
            while (Ledger.Count > MostRemembered) Ledger.RemoveAt(0);
            // Rebuilds the list so the new buyback entry shows up at once.
            Redraw(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static void BeforeBuy(StoreGui __instance, out Sold __state)
        {
            __state = null;
            var selected = VillageStore.Selected(__instance);
            if (selected == null || Ledger.Count == 0) return;
            foreach (var sold in Ledger)
                if (ReferenceEquals(sold.Item, selected))
                {
                    // Stores the coin count before the purchase in a shared field. AfterBuy
                    // compares against it, so this relies on the prefix and postfix of one
                    // purchase running back to back.
                    __state = sold;
                    var player = Player.m_localPlayer;
                    _coinsBefore = player != null ? player.GetInventory().CountItems(CoinName(__instance), -1, true) : 0;
                    return;
                }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static void AfterBuy(StoreGui __instance, Sold __state)
        {
            var player = Player.m_localPlayer;
            if (__state == null || player == null || __state.Item.m_prefab == null) return;
            // Taken off the ledger only once coins were actually paid for it.
            if (player.GetInventory().CountItems(CoinName(__instance), -1, true) >= _coinsBefore && __state.Item.m_price > 0) return;
            // Reached when coins went down, or when the entry's price is zero; a zero-price entry
            // is dropped whatever happened to the coins.
            Ledger.Remove(__state);
            Redraw(__instance);
        }

        private static void Redraw(StoreGui gui)
        {
            if (gui == null || Fill == null) return;
            try { Fill.Invoke(gui, null); }
            catch (Exception error) { Plugin.Log.LogDebug("The trader list could not be redrawn after a buyback: " + error.Message); }
        }

        // ---- mend what is worn (opt-in) ----

        private static readonly List<Sold> Ledger = new List<Sold>();

        private static UnityEngine.UI.Button _mend;
        private static TMPro.TMP_Text _mendLabel;
        private static UITooltip _mendTip;
        private const string ButtonName = "MP_TraderMend";
        private static int _coinsBefore;
        private static float _nextMend;

        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
        private static void Opened(StoreGui __instance)
        {
            try { EnsureButton(__instance); }
            catch (Exception error)
            {
                if (_toldFault) return;
                _toldFault = true;
                Plugin.Log.LogWarning("The trader's mend button could not be made: " + error.Message);
            }
        }

        private static void EnsureButton(StoreGui gui)
        {
            if (gui == null || gui.m_sellButton == null) return;
            // The existing button is reused while it sits under the same parent; a new window gets
            // a new clone.
            if (_mend != null && _mend.transform.parent == gui.m_sellButton.transform.parent) return;
            // Cloned off the window's own sell button, with its gamepad hints taken off.
            var go = UnityEngine.Object.Instantiate(gui.m_sellButton.gameObject, gui.m_sellButton.transform.parent);
            go.name = ButtonName;
            foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) pad.m_hint.SetActive(false);
                // Without this, the clone would keep the sell button's gamepad bindings and hint.
                UnityEngine.Object.Destroy(pad);
            }
            _mend = go.GetComponent<UnityEngine.UI.Button>();
            // Replacing the event removes the click handlers copied from the sell button, so a
            // click runs only Mend.
            _mend.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            _mend.onClick.AddListener(Mend);
            // Placed just above the sell button.
            var sell = gui.m_sellButton.transform as RectTransform;
            var mine = go.transform as RectTransform;
            // Placed one button height plus 6 units higher. A 40-high sell button puts this one 46
            // above it.
            if (sell != null && mine != null) mine.anchoredPosition = sell.anchoredPosition + new Vector2(0, sell.rect.height + 6f);
            _mendLabel = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            _mendTip = go.GetComponent<UITooltip>();
            // Starts hidden, and KeepButton decides when to show it.
            go.SetActive(false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "Update")]
        private static void KeepButton(StoreGui __instance)
        {
            if (_mend == null) return;
            var player = Player.m_localPlayer;
            var trader = VillageStore.Open(__instance);
            bool show = RepairCoins != null && RepairCoins.Value > 0 && player != null && !Off(trader) && StoreGui.IsVisible();
            // Resetting the throttle makes the first frame after a show or hide refresh straight
            // away.
            if (_mend.gameObject.activeSelf != show) { _mend.gameObject.SetActive(show); _nextMend = 0f; }
            if (!show) return;
            float now = Time.unscaledTime;
            if (now < _nextMend) return;
            // Refreshes at most every quarter second of unscaled time, so it keeps working while
            // game time is paused.
            _nextMend = now + 0.25f;
            // With mend set to false, this only counts the worn pieces and their total price,
            // without changing anything.
            int worn = Worn(player, 0, false, out int cost);
            int coins = player.GetInventory().CountItems(CoinName(__instance), -1, true);
            // Clickable when at least the cheapest worn piece is affordable, even if the full set
            // is not.
            _mend.interactable = worn > 0 && coins >= Cheapest(player);
            if (_mendLabel != null) _mendLabel.text = Loc.T("trader_mend_button");
            if (_mendTip != null) _mendTip.m_text = worn > 0 ? Loc.T("trader_mend_tip", worn, cost) : Loc.T("trader_mend_nothing");
        }

        private static string CoinName(StoreGui gui)
        {
            var prefab = gui != null ? gui.m_coinPrefab : null;
            // Falls back to "$item_coins" when the window has no coin prefab.
            return prefab != null && prefab.m_itemData?.m_shared != null ? prefab.m_itemData.m_shared.m_name : "$item_coins";
        }

        /// <summary>
        /// For example, RepairCoins 10 and quality 3 give a price of 30.
        /// </summary>
        private static int Price(ItemDrop.ItemData item)
        {
            // Per quality level, so a higher-quality piece costs more to mend.
            return Mathf.Max(1, RepairCoins.Value) * Mathf.Max(1, item.m_quality);
        }

        private static bool Worn(ItemDrop.ItemData item)
        {
            // Only items that use durability and are below their maximum count as worn.
            return item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        }

        private static int Cheapest(Player player)
        {
            // int.MaxValue is the result when nothing is worn; Mend uses that to choose its
            // message.
            int cheapest = int.MaxValue;
            foreach (var item in player.GetInventory().GetAllItems())
                if (Worn(item)) cheapest = Mathf.Min(cheapest, Price(item));
            return cheapest;
        }

        // What would be mended for what: equipped pieces first, and when mending, a piece too dear
        // for what is left of the budget is skipped.
        private static int Worn(Player player, int budget, bool mend, out int cost)
        {
            cost = 0;
            int count = 0;
            var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            // Sorts by m_equipped descending, so equipped pieces come first. The order within each
            // group is not fixed.
            items.Sort((a, b) => b.m_equipped.CompareTo(a.m_equipped));
            foreach (var item in items)
            {
                if (!Worn(item)) continue;
                int price = Price(item);
                if (mend)
                {
                    // Greedy: a piece too dear is skipped, but cheaper ones after it are still
                    // mended. With a budget of 25 and prices 30, 10, 10, the two 10s are mended
                    // for 20.
                    if (cost + price > budget) continue;
                    item.m_durability = item.GetMaxDurability();
                }
                cost += price;
                count++;
            }
            return count;
        }

        private static void Mend()
        {
            var player = Player.m_localPlayer;
            var gui = StoreGui.instance;
            var trader = VillageStore.Open(gui);
            if (player == null || gui == null || Off(trader) || RepairCoins == null || RepairCoins.Value <= 0) return;
            // Makes the next Update refresh the button's state and tooltip.
            _nextMend = 0f;
            string coin = CoinName(gui);
            int coins = player.GetInventory().CountItems(coin, -1, true);
            // The whole coin count is the budget, so the total spent never goes over what the
            // player holds.
            int count = Worn(player, coins, true, out int spent);
            if (count <= 0)
            {
                // If Cheapest returns int.MaxValue, nothing was worn. Otherwise, every worn piece
                // cost more than the coins on hand.
                player.Message(MessageHud.MessageType.Center, Loc.T(Cheapest(player) == int.MaxValue ? "trader_mend_nothing" : "trader_mend_poor"), 0, null);
                return;
            }
            // Coins are taken only after the durability has already been restored.
            if (spent > 0) player.GetInventory().RemoveItem(coin, spent, -1, true);
            gui.m_sellEffects.Create(gui.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("trader_mended", Localization.instance.Localize(trader.m_name), count, spent), 0, null);
        }
    }
}
