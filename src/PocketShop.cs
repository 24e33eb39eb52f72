/*
 * Adds notes and limits to the trader's store for its pocket rows, which are trade items that add
 * a row to the bag. BagRows decides which items count as pocket rows and gives each one a note and
 * a flag saying the purchase would add nothing. The postfix on FillList tags and greys those rows,
 * and the postfixes on SelectItem and UpdateBuyButton show the note on selection and on the buy
 * button. The prefix on BuySelectedItem refuses a useless purchase before the original runs. If
 * the sale goes ahead, it hands the item's key to the postfix, which resizes the bag once the game
 * has sold it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PocketShop
    {
        /// <summary>
        /// The last item whose note was shown as a message, compared by reference so that selecting
        /// the same row again stays silent. Opened clears it.
        /// </summary>
        private static Trader.TradeItem _told;

        /// <summary>
        /// May be null, and then MarkPockets does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> ListOf =
            SafeAccess.FieldRef<StoreGui, List<GameObject>>("m_itemList");

        /// <summary>Teaches the pocket rows of each trader as it starts.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), "Start")]
        private static void LearnPockets(Trader __instance)
        {
            BagRows.Learn(__instance);
        }

        /// <summary>
        /// Clears the last noted item so the note can be said again each time the store opens.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static void Opened()
        {
            _told = null;
        }

        /* Adds the note to the tooltip of each pocket row, and greys the name of a row that would
         * add nothing. */
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static void MarkPockets(StoreGui __instance)
        {
            Player player = Player.m_localPlayer;
            Trader trader = VillageStore.Open(__instance);
            List<GameObject> rows = ListOf != null ? ListOf(__instance) : null;
            if (player == null || trader == null || rows == null)
            {
                return;
            }
            BagRows.Learn(trader);

            List<Trader.TradeItem> items = trader.GetAvailableItems();
            // Row i is taken to show item i of GetAvailableItems. The loop stops at the shorter
            // list, so rows or items beyond it are skipped.
            for (int i = 0; i < items.Count && i < rows.Count; i++)
            {
                if (rows[i] == null || !BagRows.IsPocket(items[i]))
                {
                    continue;
                }
                bool wontHelp;
                string reason = BagRows.Note(player, items[i], out wontHelp);
                // With no note the row is left alone, even for the grey name.
                if (reason == null)
                {
                    continue;
                }
                UITooltip tip = rows[i].GetComponent<UITooltip>();
                if (tip != null)
                {
                    // The note goes after a blank line when the tooltip already has text, and
                    // replaces it when the tooltip is empty.
                    tip.m_text = string.IsNullOrEmpty(tip.m_text) ? reason : tip.m_text + "\n\n" + reason;
                }
                if (wontHelp)
                {
                    // The name label is found as a child called "name". A row without it keeps its
                    // colour.
                    Transform name = rows[i].transform.Find("name");
                    TMPro.TMP_Text title = name != null ? name.GetComponent<TMPro.TMP_Text>() : null;
                    if (title != null)
                    {
                        title.color = Color.grey;
                    }
                }
            }
        }

        /// <summary>Says the note once per selected row, when the row would add nothing.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        private static void SayWhenFull(StoreGui __instance)
        {
            Trader.TradeItem selected = VillageStore.Selected(__instance);
            Player player = Player.m_localPlayer;
            // Returns without a message when the item is the one already noted.
            if (selected == null || player == null || selected == _told || !BagRows.IsPocket(selected))
            {
                return;
            }
            bool wontHelp;
            string reason = BagRows.Note(player, selected, out wontHelp);
            // A message needs both a note and the flag, so an item that would still help is never
            // announced.
            if (!wontHelp || reason == null)
            {
                return;
            }
            // Recorded only after a message is actually sent.
            _told = selected;
            player.Message(MessageHud.MessageType.TopLeft, reason, 0, null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
        private static void WhyOnBuyButton(StoreGui __instance)
        {
            Trader.TradeItem selected = VillageStore.Selected(__instance);
            Player player = Player.m_localPlayer;
            if (selected == null || player == null || __instance.m_buyButton == null || !BagRows.IsPocket(selected))
            {
                return;
            }
            bool wontHelp;
            string reason = BagRows.Note(player, selected, out wontHelp);
            // When the item would help, the game's own tooltip is left as it is.
            if (!wontHelp)
            {
                return;
            }
            UITooltip tip = __instance.m_buyButton.GetComponent<UITooltip>();
            if (tip != null)
            {
                tip.m_text = reason;
            }
        }

        /// <summary>Stops the sale before any coins are taken.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static bool RefuseWhenFull(StoreGui __instance, out string __state)
        {
            // The Harmony state must be set on every path. Null tells GrowAtOnce there is nothing
            // to do.
            __state = null;
            Trader.TradeItem selected = VillageStore.Selected(__instance);
            Player player = Player.m_localPlayer;
            if (selected == null || player == null || !BagRows.IsPocket(selected))
            {
                return true;
            }
            bool wontHelp;
            string reason = BagRows.Note(player, selected, out wontHelp);
            Plugin.Detail("Buying " + selected.m_buyKey + " (+" + selected.m_incrementAmount
                          + " row) from Haldor: " + BagRows.Seen(player) + ". "
                          + (wontHelp ? "Refused before any coins were taken, because it would add no row." : "Allowed."));
            if (wontHelp)
            {
                player.Message(MessageHud.MessageType.Center, reason, 0, null);
                // Returning false skips the original BuySelectedItem, so no coins are taken.
                // Postfixes still run and see the null state.
                return false;
            }
            /* The key is handed to the postfix only when the player does not have it yet. */
            if (!string.IsNullOrEmpty(selected.m_buyKey) && !player.HaveUniqueKey(selected.m_buyKey))
            {
                __state = selected.m_buyKey;
            }
            return true;
        }

        /// <summary>Sizes the bag right after the game has sold the key.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static void GrowAtOnce(string __state)
        {
            Player player = Player.m_localPlayer;
            if (__state == null || player == null)
            {
                return;
            }
            // The key is still missing when the original did not complete the sale.
            if (!player.HaveUniqueKey(__state))
            {
                Plugin.Detail("The game did not sell " + __state + " (not enough coins, or nothing picked), so the bag is left as it is.");
                return;
            }
            Plugin.Detail("The game sold " + __state + " and set the bag itself: " + BagRows.Seen(player) + ".");
            // Runs only after the game has granted the key and set the bag itself, so the resize
            // sees the new row.
            InventoryRows.Now();
            Plugin.Detail("After CysaRa sized the bag for " + __state + ": " + BagRows.Seen(player) + ".");
        }
    }
}
