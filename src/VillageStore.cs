using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // A side panel over the vanilla store when the shop is a village trader's: tabs that filter
    // the list, a sell tab listing the player's valuables, and the village's trade terms.
    internal static class VillageStore
    {
        private static readonly string[] TabKeys =
        {
            "vstore_tab_all", "vstore_tab_materials", "vstore_tab_food", "vstore_tab_gear",
            "vstore_tab_special", "vstore_tab_resale", "vstore_tab_sell",
        };

        internal const int AllTab = 0, MaterialsTab = 1, FoodTab = 2, GearTab = 3, SpecialTab = 4, ResaleTab = 5, SellTab = 6;
        private const int TabCount = 7;

        // StoreGui's own fields for the open trader, the picked item and the list rows, and the
        // method that redraws the list.
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderOf =
            SafeAccess.FieldRef<StoreGui, Trader>("m_trader");
        private static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> SelectedOf =
            SafeAccess.FieldRef<StoreGui, Trader.TradeItem>("m_selectedItem");
        private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> ListOf =
            SafeAccess.FieldRef<StoreGui, List<GameObject>>("m_itemList");
        // Reading a void with no arguments - fine through Invoke.
        private static readonly MethodInfo Fill = AccessTools.Method(typeof(StoreGui), "FillList");
        private static readonly List<ItemDrop.ItemData> Valuables = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Counts of list rows per tab, indexed by the tab constants. AllTab counts every non-sell
        /// row, and SellTab is set only by SellList.
        /// </summary>
        private static readonly int[] Counts = new int[TabCount];

        private static readonly Button[] TabButtons = new Button[TabCount];
        private static readonly Text[] TabLabels = new Text[TabCount];
        private static readonly Outline[] TabRings = new Outline[TabCount];
        private static GameObject _panel;
        private static Text _terms, _heading;
        /// <summary>
        /// The picked tab, always within AllTab..SellTab. It goes back to AllTab whenever a village
        /// shop opens and on Reset.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Holds the store's own buy caption while the sell caption replaces it. It is null when
        /// nothing needs putting back.
        /// </summary>
        private static string _buyLabel;

        internal static int Tab { get { return _tab; } }

        private static string CoinName()
        {
            StoreGui gui = StoreGui.instance;
            ItemDrop coin = gui != null ? gui.m_coinPrefab : null;
            return coin != null && coin.m_itemData != null && coin.m_itemData.m_shared != null ? coin.m_itemData.m_shared.m_name : "$item_coins";
        }

        /// <summary>
        /// Destroys the panel and forgets every handle and count, so the next Shown builds the
        /// panel again from scratch.
        /// </summary>
        internal static void Reset()
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null; _terms = null; _heading = null; _tab = AllTab; _buyLabel = null;
            for (int i = 0; i < TabCount; i++) { TabButtons[i] = null; TabLabels[i] = null; TabRings[i] = null; Counts[i] = 0; }
        }

        // The shop wasn't opened by this class, so read it the way StoreGui does.
        internal static Trader Open(StoreGui gui)
        {
            if (gui == null) return null;
            // If the m_trader field can't be found, this falls back to the trader VillageTrade
            // recorded as opened.
            return TraderOf != null ? TraderOf(gui) : VillageTrade.Opened;
        }

        internal static Trader.TradeItem Selected(StoreGui gui)
        {
            return gui != null && SelectedOf != null ? SelectedOf(gui) : null;
        }

        internal static void ClearSelection(StoreGui gui)
        {
            if (gui != null && SelectedOf != null) SelectedOf(gui) = null;
        }

        // True while a village's shop is up on its sell tab.
        internal static bool Selling
        {
            get
            {
                StoreGui gui = StoreGui.instance;
                return _tab == SellTab && gui != null && VillageTrade.Ours(Open(gui));
            }
        }

        // Redraws the store list and the panel, e.g. after a sale.
        internal static void Refill()
        {
            StoreGui gui = StoreGui.instance;
            // The redraw is used only for a village's shop, so other traders' lists are left
            // alone.
            if (gui == null || Fill == null || !VillageTrade.Ours(Open(gui))) return;
            // FillList takes no arguments, so null is passed. A throw inside it is logged, and the
            // panel is still redescribed.
            try { Fill.Invoke(gui, null); }
            catch (Exception ex) { Plugin.Log.LogWarning("The village store list could not be redrawn: " + ex.Message); }
            Describe();
        }

        // The first valuable in the player's inventory that isn't the coin, or null.
        internal static ItemDrop.ItemData Offered()
        {
            Player player = Player.m_localPlayer;
            if (player == null || StoreGui.instance == null) return null;
            string coin = CoinName();
            // Valuables is a shared buffer, cleared before each fill so stale items from the last
            // call don't linger.
            Valuables.Clear();
            player.GetInventory().GetValuableItems(Valuables);
            foreach (ItemDrop.ItemData item in Valuables)
                if (item != null && item.m_shared != null && item.m_shared.m_name != coin) return item;
            return null;
        }

        // The player's valuable of this prefab and this exact stack size, or null.
        internal static ItemDrop.ItemData Sellable(string prefab, int stack)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(prefab)) return null;
            string coin = CoinName();
            Valuables.Clear();
            player.GetInventory().GetValuableItems(Valuables);
            foreach (ItemDrop.ItemData item in Valuables)
                if (item != null && item.m_shared != null && item.m_shared.m_name != coin && item.m_stack == stack
                    && NameOf(item) == prefab) return item;
            return null;
        }

        internal static string NameOf(ItemDrop.ItemData item)
        {
            GameObject prefab = item != null ? item.m_dropPrefab : null;
            return prefab != null ? prefab.name : "";
        }

        // Which tab an item belongs to: kind 1 is special, kind 2 resale; otherwise materials,
        // food, or gear for everything else. An item without shared data counts as a material.
        internal static int TabOf(ItemDrop drop, int kind)
        {
            if (kind == 1) return SpecialTab;
            if (kind == 2) return ResaleTab;
            // With no shared data the type falls back to Material, so the item lands on the
            // materials tab.
            ItemDrop.ItemData.ItemType t = drop?.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.Material;
            if (t == ItemDrop.ItemData.ItemType.Material) return MaterialsTab;
            if (t == ItemDrop.ItemData.ItemType.Consumable) return FoodTab;
            return GearTab;
        }

        // The tab counts, rebuilt each time the list is filled.
        internal static void ClearTally() { for (int i = 0; i < TabCount; i++) Counts[i] = 0; }

        internal static void Tally(int tab)
        {
            Counts[AllTab]++;
            // The sell rows are counted in SellList instead, and All is counted above. That leaves
            // only the middle tabs.
            if (tab > AllTab && tab < SellTab) Counts[tab]++;
        }

        internal static bool Shows(int tab) { return _tab == AllTab || _tab == tab; }

        // The sell tab's list: the player's valuables, priced at their value times the village's
        // sell rate. Nothing when the village doesn't buy, is hostile or has no tier.
        internal static void SellList(List<Trader.TradeItem> items, VillageTrade.Seen seen)
        {
            // This is reset first so a closed or hostile village shows a sell count of zero.
            Counts[SellTab] = 0;
            Player player = Player.m_localPlayer;
            if (player == null || seen == null || !seen.Buys || seen.Hostile || seen.Tier == (int)VillageTier.None) return;
            string coin = CoinName();
            Valuables.Clear();
            player.GetInventory().GetValuableItems(Valuables);
            foreach (ItemDrop.ItemData item in Valuables)
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name != coin && item.m_dropPrefab != null)
                {
                    ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    // The price is value × stack × sell rate, rounded and never below 1. For
                    // example, value 20, stack 3 and rate 0.45 give 27.
                    int price = Mathf.Max(1, Mathf.RoundToInt(item.m_shared.m_value * item.m_stack * seen.Sell));
                    items.Add(VillageTrade.Item(drop, item.m_stack, price));
                    Counts[SellTab]++;
                }
            }
        }

        // The shop opened: show the panel for a village trader, hide it otherwise.
        internal static void Shown(StoreGui gui, Trader trader)
        {
            if (!VillageTrade.Ours(trader))
            {
                if (_panel != null) _panel.SetActive(false);
                return;
            }
            // Every opening starts on All, so the sell tab's state never carries over from an
            // earlier visit.
            _tab = AllTab;
            // The panel is built once and then reused. Build fails headless or without the custom
            // GUI layer, and then nothing is shown.
            if (_panel == null && !Build()) return;
            _panel.SetActive(true);
            Describe();
        }

        // Hides the panel once the store closes or shows another trader.
        internal static void Watch(StoreGui gui)
        {
            // If the panel isn't showing there is nothing to hide, which keeps this per-frame
            // check cheap.
            if (_panel == null || !_panel.activeSelf) return;
            if (!StoreGui.IsVisible() || !VillageTrade.Ours(Open(gui))) _panel.SetActive(false);
        }

        private static bool Build()
        {
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return false;
            GUIManager g = GUIManager.Instance;
            // The panel is anchored at 80% across and half-way down; the rows inside are anchored
            // to its top centre.
            Vector2 side = new Vector2(0.8f, 0.5f), top = new Vector2(0.5f, 1f);
            Vector2 size = new Vector2(330f, 640f);
            _panel = g.CreateWoodpanel(GUIManager.CustomGUIFront.transform, side, side, Vector2.zero, size.x, size.y, false);
            PanelScale.Attach((RectTransform)_panel.transform, size, 0.3f, null);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);
            _heading = Label(g.CreateText(Loc.T("vstore_title"), _panel.transform, top, top, new Vector2(0f, -36f),
                g.NorseBold, 24, g.ValheimOrange, true, Color.black, 300f, 36f, false), TextAnchor.MiddleCenter);
            // One button a tab, under the heading; the ring marks the picked one.
            for (int i = 0; i < TabCount; i++)
            {
                // Each listener needs its own copy of the index. Capturing i directly would make
                // every button pick TabCount.
                int tab = i;
                GameObject made = g.CreateButton(Loc.T(TabKeys[i]), _panel.transform, top, top, new Vector2(0f, -82f - i * 40f), 270f, 34f);
                Button button = made != null ? made.GetComponent<Button>() : null;
                // A button that fails to build leaves its three slots null, and every later user
                // checks for null.
                if (button == null) continue;
                button.onClick.AddListener(() => Pick(tab));
                TabButtons[i] = button;
                TabLabels[i] = made.GetComponentInChildren<Text>(true);
                Outline ring = made.AddComponent<Outline>();
                ring.effectColor = new Color(1f, 0.64f, 0.1f, 1f);
                ring.effectDistance = new Vector2(3f, -3f);
                ring.enabled = false;
                TabRings[i] = ring;
            }
            _terms = Label(g.CreateText("", _panel.transform, top, top, new Vector2(0f, -470f),
                g.AveriaSerif, 15, g.ValheimBeige, true, Color.black, 296f, 300f, false), TextAnchor.UpperLeft);
            // The terms shrink to fit the space under the tabs.
            if (_terms != null)
            {
                RectTransform terms = _terms.rectTransform;
                // The terms box is moved up to 364 below the top and cut to 260 tall. That fits
                // under the seventh tab, which ends near 364 (82 + 6×40 + 17).
                terms.pivot = new Vector2(0.5f, 1f); terms.anchoredPosition = new Vector2(0f, -364f); terms.sizeDelta = new Vector2(296f, 260f);
                _terms.verticalOverflow = VerticalWrapMode.Truncate; _terms.resizeTextForBestFit = true; _terms.resizeTextMinSize = 10; _terms.resizeTextMaxSize = 15;
            }
            return true;
        }

        private static Text Label(GameObject made, TextAnchor anchor)
        {
            Text text = made != null ? made.GetComponent<Text>() : null;
            if (text == null) return null;
            text.alignment = anchor; text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        private static void Pick(int tab)
        {
            _tab = Mathf.Clamp(tab, AllTab, SellTab);
            ClearSelection(StoreGui.instance);
            VillageTrade.ShowOffers();
        }

        private static string Percent(float scale) { return Mathf.RoundToInt(scale * 100f).ToString(CultureInfo.InvariantCulture); }

        // Tab captions with their counts, the heading with the nearby village's name, and the terms.
        private static void Describe()
        {
            // Nothing is drawn while the panel is hidden. Shown calls this again after activating
            // it.
            if (_panel == null || !_panel.activeSelf) return;
            VillageTrade.Seen seen = VillageTrade.Shelf;
            // These conditions mirror SellList's, so the sell tab is enabled only when it can list
            // something.
            bool sells = seen != null && seen.Buys && !seen.Hostile && seen.Tier > 0;
            for (int i = 0; i < TabCount; i++)
            {
                if (TabRings[i] != null) TabRings[i].enabled = i == _tab;
                if (TabLabels[i] != null)
                    TabLabels[i].text = i == SellTab && !sells ? Loc.T("vstore_tab_sell_closed")
                        : Loc.T("vstore_tab_count", Loc.T(TabKeys[i]), Counts[i]);
                if (TabButtons[i] != null)
                    TabButtons[i].interactable = i == SellTab ? sells : i == AllTab || Counts[i] > 0 || i == _tab;
            }
            // The nearby village's name on the heading while VillageTalk is on; the plain title otherwise.
            if (_heading != null)
            {
                VillageLife.Known known = Player.m_localPlayer != null ? VillageLife.KnownNear(Player.m_localPlayer.transform.position, 40f) : null;
                _heading.text = known != null && VillageTalk.On ? Loc.T("vstore_title_of", VillageLore.Shown(known.Centre, known.Start)) : Loc.T("vstore_title");
            }
            if (_terms != null) _terms.text = Terms(seen);
        }

        // The village's trade terms as text.
        private static string Terms(VillageTrade.Seen seen)
        {
            if (seen == null) return "";
            StringBuilder text = new StringBuilder();
            if (seen.Hostile)
            {
                // The clan-specific hostile line is used only when the oath system is on and the
                // clan refuses the player's oath. Otherwise the general hostile line is shown.
                bool forsworn = Oaths.On && FactionBook.Refuses(seen.Clan, Oaths.Of(Player.m_localPlayer));
                text.Append(forsworn ? Loc.T("vstore_hostile", Oaths.Name(seen.Clan)) : Loc.T("vstore_hostile_realm"));
                return text.ToString();
            }
            if (seen.Scaled) text.Append(Loc.T("vstore_standing", Village.StandingWord(seen.Tier), seen.Standing)).Append('\n');
            // The level line receives both the level and twice the level. For example, level 3
            // passes 3 and 6.
            if (seen.Level > 0) text.Append(Loc.T("vstore_level", seen.Level, seen.Level * 2)).Append('\n');
            if (seen.Kin) text.Append(Loc.T("vstore_kin", Oaths.Name(seen.Clan))).Append('\n');
            text.Append(Loc.T("vstore_pay", Percent(seen.Buy)));
            if (seen.Buys)
            {
                text.Append('\n').Append(Loc.T("vstore_paid", Percent(seen.Sell)));
                text.Append('\n').Append(Loc.T("vstore_purse", seen.Purse));
            }
            // Special is empty until the places grow such stock - say that instead of leaving a silence.
            if (Counts[SpecialTab] == 0) text.Append('\n').Append(Loc.T(VillageLife.GrowthOn ? "vstore_special_later" : "vstore_special_none"));
            if (_tab == SellTab) text.Append('\n').Append(Loc.T("vstore_sell_hint"));
            return text.ToString();
        }

        // On the sell tab the list rows get a white icon and name and a green price.
        internal static void Listed(StoreGui gui)
        {
            // The row colours change only on a village's sell tab. Other stores keep the list's
            // own styling.
            if (!Selling) return;
            List<GameObject> items = ListOf != null ? ListOf(gui) : null;
            if (items == null) return;
            foreach (GameObject element in items)
                if (element != null)
                {
                    Transform iconChild = element.transform.Find("icon");
                    Image icon = iconChild != null ? iconChild.GetComponent<Image>() : null;
                    if (icon != null) icon.color = Color.white;
                    Transform nameChild = element.transform.Find("name");
                    TMP_Text name = nameChild != null ? nameChild.GetComponent<TMP_Text>() : null;
                    if (name != null) name.color = Color.white;
                    // The price may sit deeper than a direct child, so it is searched for
                    // recursively, unlike icon and name.
                    Transform priceChild = Utils.FindChild(element.transform, "price");
                    TMP_Text price = priceChild != null ? priceChild.GetComponent<TMP_Text>() : null;
                    if (price != null) price.color = new Color(0.55f, 0.9f, 0.45f, 1f);
                }
        }

        // On a village's sell tab the buy button reads sell and works only with a pick; anywhere
        // else the button gets its own caption back.
        internal static void BuyButton(StoreGui gui)
        {
            if (gui == null || gui.m_buyButton == null) return;
            TMP_Text label = gui.m_buyButton.GetComponentInChildren<TMP_Text>(true);
            if (VillageTrade.Ours(Open(gui)) && _tab == SellTab)
            {
                if (label != null)
                {
                    // The original caption is saved only on the first swap, so repeat calls don't
                    // store the sell caption over it.
                    if (_buyLabel == null) _buyLabel = label.text;
                    label.text = Loc.T("vstore_sell_button");
                }
                // Selling needs a picked row. Without one the button stays disabled.
                gui.m_buyButton.interactable = Selected(gui) != null;
                UITooltip tip = gui.m_buyButton.GetComponent<UITooltip>();
                if (tip != null) tip.m_text = "";
            }
            else if (label != null && _buyLabel != null) { label.text = _buyLabel; _buyLabel = null; }
        }
    }
}
