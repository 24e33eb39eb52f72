using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Buying several at a merchant at once, opt in: click what you want, then Shift-click the
    /// buy button for five or Ctrl-click it for up to twenty, stopping when the coins run out.
    /// A plain click is the game's own. The prefix repeats the game's own purchase and
    /// swallows the button's own handler for that click.
    /// </summary>
    [HarmonyPatch]
    internal static class TraderLots
    {
        internal const string SettingKey = "1 - Quality of Life/Buy several at traders";
        internal static PlayerOption<bool> Enabled;

        private static readonly MethodInfo BuySelected = AccessTools.Method(typeof(StoreGui), "BuySelectedItem");
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
        private static bool _buying;
        /// <summary>
        /// Aside turns the option off without changing its stored value.
        /// </summary>
        private static bool On { get { return Enabled != null && Enabled.Value && !Enabled.Aside; } }

        private const int ShiftLots = 5;
        private const int MostLots = 20;

        [HarmonyPrefix, HarmonyPatch(typeof(StoreGui), "OnBuyItem")]
        private static bool BuySeveral(StoreGui __instance)
        {
            // _buying stops the repeated purchases below from being caught by this prefix again;
            // returning true leaves the click to the game.
            if (_buying || !On || BuySelected == null || Selected == null || __instance == null || __instance.m_coinPrefab == null) return true;
            bool wantMost = Keys.Held(KeyCode.LeftControl) || Keys.Held(KeyCode.RightControl);
            bool wanted = wantMost || Keys.Held(KeyCode.LeftShift) || Keys.Held(KeyCode.RightShift);
            if (!wanted) return true;  // a plain click: the game's own purchase, prompt and all
            var player = Player.m_localPlayer;
            var item = Selected.GetValue(__instance) as Trader.TradeItem;
            // Goods with a buy key are left to the game's own single purchase.
            if (player == null || item == null || item.m_prefab == null || !string.IsNullOrEmpty(item.m_buyKey)) return true;
            string coin = __instance.m_coinPrefab.m_itemData.m_shared.m_name;
            int cap = wantMost ? MostLots : ShiftLots;
            int done = 0;
            _buying = true;
            try
            {
                for (int i = 0; i < cap; i++)
                {
                    // The loop ends if the selection changed during a purchase.
                    if (!ReferenceEquals(Selected.GetValue(__instance), item)) break;
                    int before = player.GetInventory().CountItems(coin);
                    BuySelected.Invoke(__instance, null);
                    if (player.GetInventory().CountItems(coin) >= before) break;  // nothing was paid: the game's own end
                    done++;
                }
            }
            catch (Exception error) { Plugin.Log.LogWarning("Buy several at traders stopped: " + error.Message); }
            finally { _buying = false; }
            // A single purchase gets no extra message, just the game's own.
            if (done > 1)
            {
                string name = Localization.instance != null ? Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) : item.m_prefab.name;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("traderlots_bought", done, name), 0, null);
            }
            // The game's handler is always skipped once a modifier was held, even if nothing could
            // be bought.
            return false;
        }
    }
}
