/*
 * Adds repair and recycle tabs to the strip that holds a crafting station's Craft and Upgrade
 * tabs, each opening a panel that lists matching inventory items as buttons. A postfix on
 * InventoryGui.Update drives everything through Step: it reads the synced settings, rebuilds tabs
 * when the InventoryGui instance changes, lays them out with Place, and rebuilds the panel with
 * Build when a hash from Signature changes, checking at most every 0.3 seconds. Repairing sets
 * _only so the GetWornItems postfix narrows the game's worn list to one item while the game's
 * private RepairOneItem runs by reflection. Recycling needs two clicks on the same row within four
 * seconds. All state is static, and any exception in a frame turns the feature off until restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The repair and recycle tabs come in at a crafting station's side, next
    /// to the game's own Craft and Upgrade tabs.
    ///
    /// <para>Repairing runs the game's own repair of one item, with
    /// <c>GetWornItems</c> answering for one piece at the time, so it spends
    /// what that would spend. The list offers the worn pieces this station can
    /// repair, the most worn first.</para>
    ///
    /// <para>Recycling asks first: the first click on a row arms it for a few
    /// seconds, and a second click on the same row recycles the item.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class StationTabs
    {
        /// <summary>
        /// Vertical step between list rows; the page buttons also subtract it from their width.
        /// </summary>
        private const float RowHeight = 40f;
        /// <summary>
        /// Space left between neighbouring tabs and before the right-hand limit in Place.
        /// </summary>
        private const float TabGap = 6f;

        /// <summary>
        /// A null setting counts as off in RepairOn and RecycleOn.
        /// </summary>
        internal static Synced<bool> RepairTab;
        internal static Synced<bool> RecycleTab;

        /// <summary>
        /// True only during RepairJust's call into RepairOneItem, because _only is set just for
        /// that span.
        /// </summary>
        internal static bool Picking => _only != null;

        private static bool RepairOn => RepairTab != null && RepairTab.Value;

        /// <summary>
        /// The recycle tab also needs the plugin-wide recycling setting, not just its own.
        /// </summary>
        private static bool RecycleOn => RecycleTab != null && RecycleTab.Value
                                         && Plugin.RecyclingEnabled != null && Plugin.RecyclingEnabled.Value;

        /// <summary>
        /// These are looked up once by reflection and may be null. RepairJust then does nothing,
        /// CanRepair answers false, and UpdateRepair is skipped.
        /// </summary>
        private static readonly MethodInfo RepairOneItem = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        private static readonly MethodInfo CanRepairMethod = AccessTools.Method(typeof(InventoryGui), "CanRepair",
            new[] { typeof(ItemDrop.ItemData) });
        private static readonly MethodInfo UpdateRepair = AccessTools.Method(typeof(InventoryGui), "UpdateRepair");

        /// <summary>
        /// While set, the GetWornItems postfix keeps only this item in the list.
        /// </summary>
        private static ItemDrop.ItemData _only;

        /// <summary>
        /// The InventoryGui the tabs were built on. A different instance makes Step drop the tabs
        /// and hook the new one.
        /// </summary>
        private static InventoryGui _owner;
        private static Button _repairTab;
        private static Button _recycleTab;
        private static TMP_Text _repairLabel;
        private static TMP_Text _recycleLabel;
        /// <summary>
        /// Label colours captured when a tab is made, so a tab that stops being the open one
        /// returns to its own colour.
        /// </summary>
        private static Color _repairColour = Color.white;
        private static Color _recycleColour = Color.white;

        private static GameObject _panel;
        /// <summary>
        /// Which panel is open. None means no panel.
        /// </summary>
        private static Mode _mode;
        private static int _page;
        /// <summary>
        /// The Signature value the current panel was built from. Setting it to 0 forces a rebuild
        /// on the next check.
        /// </summary>
        private static int _signature;
        /// <summary>
        /// Unscaled time before which Step skips the signature check. Setting it to 0 makes the
        /// next frame check.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// The recycle row waiting for its confirming click, valid until _armedUntil.
        /// </summary>
        private static ItemDrop.ItemData _armed;
        private static float _armedUntil;
        /// <summary>
        /// Latched on the first exception in Frame and never cleared.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// One list entry: the item for its icon, the button text, the click action, and whether it
        /// is drawn in the armed colour.
        /// </summary>
        private sealed class Row
        {
            public ItemDrop.ItemData Item;
            public string Text;
            public Action Click;
            public bool Armed;
        }

        /// <summary>
        /// Repairs one piece and no other. Valheim's repair reads the worn
        /// pieces from the one place, so asking that place to answer for a
        /// single item is how the offer list is narrowed without writing a
        /// second repair. Anything else the inventory holds is answered as
        /// it was.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "GetWornItems")]
        private static void OnlyThisOne(List<ItemDrop.ItemData> worn)
        {
            // With _only null the game's list passes through untouched. Otherwise only the
            // reference-equal item stays, so if that item is not worn the list comes back empty.
            if (_only != null && worn != null)
            {
                worn.RemoveAll(i => i != _only);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void Hidden()
        {
            // Closing the inventory takes the panel down but leaves the tabs to Step.
            Close();
        }

        /// <summary>
        /// Draws the two tabs and the panel that belongs to whichever is open.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Frame(InventoryGui __instance)
        {
            // After one failure the whole feature stays inert for the rest of the session.
            if (_failed)
            {
                return;
            }

            try
            {
                Step(__instance);
            }
            catch (Exception error)
            {
                // The flag is set before cleanup, and the panel and tabs are then removed.
                _failed = true;
                Plugin.Log.LogError("The repair and recycle tabs tripped up and are off until the game restarts. " + error);
                Close();
                Drop();
            }
        }

        private static void Step(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            // With neither tab on there is nothing to do.
            if (!RepairOn && !RecycleOn)
            {
                // Both tabs are switched off here. Cleanup runs only while something is still
                // built, so later frames return at once.
                if (_repairTab != null || _recycleTab != null || _panel != null)
                {
                    Close();
                    Drop();
                }
                return;
            }

            Player player = Player.m_localPlayer;
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            // The tabs belong only while the inventory shows, the player is at a station, the
            // crafting panel is active, and an Upgrade tab exists to copy size and height from.
            bool open = InventoryGui.IsVisible() && station != null && gui.m_crafting != null
                        && gui.m_crafting.gameObject.activeInHierarchy && gui.m_tabUpgrade != null;

            // The first frame also lands here because _owner starts null. Old tabs are destroyed
            // and the new GUI's Craft and Upgrade tabs get Close listeners.
            if (_owner != gui)
            {
                Close();
                Drop();
                _owner = gui;
                Hook(gui);
            }

            bool repairWanted = open && RepairOn;
            // _squeezed comes from the previous frame's Place. When two tabs would be too narrow,
            // repair keeps its place and recycle is hidden.
            bool recycleWanted = open && RecycleOn && !(_squeezed && repairWanted);
            // Tabs are made once, on demand, as copies of the game's tab through
            // CraftSort.TabLike. A click toggles their mode.
            if (repairWanted && _repairTab == null)
            {
                _repairTab = CraftSort.TabLike(gui, "CysaRaRepairTab",
                    () => Toggle(Mode.Repair));
                _repairLabel = Label(_repairTab);
                _repairColour = _repairLabel != null ? _repairLabel.color : Color.white;
            }

            if (recycleWanted && _recycleTab == null)
            {
                _recycleTab = CraftSort.TabLike(gui, "CysaRaRecycleTab",
                    () => Toggle(Mode.Recycle));
                _recycleLabel = Label(_recycleTab);
                _recycleColour = _recycleLabel != null ? _recycleLabel.color : Color.white;
            }

            // Both tabs are restated every frame, and the open one turns orange.
            Show(_repairTab, _repairLabel, repairWanted, Loc.T("stab_repair_tab"),
                _mode == Mode.Repair, _repairColour);
            Show(_recycleTab, _recycleLabel, recycleWanted, Loc.T("stab_recycle_tab"),
                _mode == Mode.Recycle, _recycleColour);

            // An arm that has run out is cleared. _signature and _nextLook are zeroed so the row's
            // confirm text is rebuilt away at once.
            if (_armed != null && Time.unscaledTime > _armedUntil)
            {
                _armed = null;
                _signature = 0;
                _nextLook = 0f;
            }

            // A panel whose tab is no longer wanted, for example after leaving the station,
            // closes.
            if ((_mode == Mode.Repair && !repairWanted) || (_mode == Mode.Recycle && !recycleWanted))
            {
                Close();
            }

            if (!open)
            {
                return;
            }

            // The flags passed in reflect the settings and whether the tab exists, not whether it
            // shows. _squeezed is therefore judged on both tabs even while recycle is hidden.
            Place(gui, RepairOn && _repairTab != null, RecycleOn && _recycleTab != null);

            // Throttles the signature check, which walks the whole inventory, to once every 0.3
            // seconds.
            if (_mode == Mode.None || Time.unscaledTime < _nextLook)
            {
                return;
            }

            _nextLook = Time.unscaledTime + 0.3f;
            int now = Signature(player);
            // Build stores the new signature itself. Equal signatures with a live panel mean
            // nothing to redraw.
            if (_panel == null || now != _signature)
            {
                Build(gui, player);
            }
        }

        /// <summary>
        /// Clicking the game's own Craft or Upgrade tab takes the panel down.
        /// </summary>
        private static void Hook(InventoryGui gui)
        {
            // These listeners stay on this GUI's buttons. Step calls Hook only when the owner
            // changes.
            if (gui.m_tabCraft != null)
            {
                gui.m_tabCraft.onClick.AddListener(Close);
            }
            if (gui.m_tabUpgrade != null)
            {
                gui.m_tabUpgrade.onClick.AddListener(Close);
            }
        }

        /// <summary>
        /// Returns the tab's TextMeshPro label, which may be inactive, or null when the tab or the
        /// label is missing.
        /// </summary>
        private static TMP_Text Label(Button tab)
        {
            TMP_Text text = tab != null ? tab.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null)
            {
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                // Autosizing keeps a long name legible on a narrow tab.
                text.fontSizeMax = text.fontSize;
                // With font size 18 the text may shrink to 12. With font size 10 the min and max
                // are both 10, so it cannot shrink.
                text.fontSizeMin = Mathf.Min(text.fontSize, 12f);
                text.enableAutoSizing = true;
            }
            return text;
        }

        /// <summary>
        /// Sets a tab on or off, its text, and which tab is the open one. The
        /// tab is left interactable for the whole time it shows.
        /// </summary>
        private static void Show(Button tab, TMP_Text label, bool want, string text, bool open, Color colour)
        {
            if (tab == null)
            {
                return;
            }

            // SetActive is called only when the state differs, since this runs every frame.
            if (tab.gameObject.activeSelf != want)
            {
                tab.gameObject.SetActive(want);
            }

            if (!want)
            {
                return;
            }

            if (label != null && label.text != text)
            {
                label.text = text;
            }

            if (!tab.interactable)
            {
                tab.interactable = true;
            }

            if (label != null)
            {
                // The open tab uses Valheim orange. Others get the colour captured at creation.
                Color wanted = open ? GUIManager.Instance.ValheimOrange : colour;
                if (label.color != wanted)
                {
                    label.color = wanted;
                }
            }
        }

        /// <summary>
        /// Scratch buffers reused every frame so Place allocates nothing.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Button> Placing = new List<Button>();
        private static Transform _tabsParent;
        /// <summary>
        /// -1 cannot match a child count, so the first Place call always scans the strip.
        /// </summary>
        private static int _tabsCount = -1;
        private static readonly List<Transform> Enchants = new List<Transform>();

        /// <summary>
        /// Only the most recently hooked enchantment button is remembered.
        /// </summary>
        private static Button _hookedEnchant;
        /// <summary>
        /// Set when two tabs would each get under 84 units of width. Step reads it on the next
        /// frame.
        /// </summary>
        private static bool _squeezed;

        /// <summary>
        /// Puts the tabs in a row in the Craft and Upgrade tabs' own strip,
        /// right of the rightmost tab already there. Positions are restated
        /// every frame. The enchantment tabs are looked for again whenever the
        /// strip gains or loses a child.
        /// </summary>
        private static void Place(InventoryGui gui, bool repairWanted, bool recycleWanted)
        {
            // The strip is the Upgrade tab's parent. Without a RectTransform parent nothing is
            // placed.
            RectTransform strip = gui.m_tabUpgrade.transform.parent as RectTransform;
            if (strip == null)
            {
                return;
            }

            // Layout starts right of the Upgrade tab, or right of the Craft tab when Upgrade is
            // hidden.
            RectTransform right = (gui.m_tabUpgrade.gameObject.activeSelf || gui.m_tabCraft == null
                ? gui.m_tabUpgrade.transform
                : gui.m_tabCraft.transform) as RectTransform;

            // The strip is rescanned if it changed, its child count changed, or a cached
            // enchantment tab was destroyed or moved elsewhere.
            bool changed = strip != _tabsParent || strip.childCount != _tabsCount;
            for (int i = 0; i < Enchants.Count && !changed; i++)
            {
                changed = Enchants[i] == null || Enchants[i].parent != strip;
            }
            if (changed)
            {
                _tabsParent = strip;
                _tabsCount = strip.childCount;
                Enchants.Clear();
                for (int i = 0; i < _tabsCount; i++)
                {
                    Transform child = strip.GetChild(i);
                    // Enchantment tabs are recognised only by this exact object name.
                    if (child.name == "CysaRaEnchantTab")
                    {
                        Enchants.Add(child);
                    }
                }
            }

            foreach (Transform child in Enchants)
            {
                Button button = child.GetComponent<Button>();
                // Only the last button hooked is remembered, so with two or more enchantment tabs
                // a tab may be hooked again; its earlier Close listener is removed first.
                if (button != null && button != _hookedEnchant)
                {
                    // An enchantment tab opens its own panel, so a repair or
                    // recycle panel already open closes.
                    button.onClick.RemoveListener(Close);
                    button.onClick.AddListener(Close);
                    _hookedEnchant = button;
                }

                // The rightmost active enchantment tab, by local x, becomes the anchor the new
                // tabs follow.
                if (child.gameObject.activeSelf && child.localPosition.x > right.localPosition.x)
                {
                    right = child as RectTransform;
                }
            }

            // The tabs keep left of the sort-tab row when it stands in the
            // strip, and left of the crafting panel's right edge when it does
            // not.
            float limit = float.MaxValue;
            RectTransform showing = CraftSort.Showing;
            if (showing != null && showing.parent == strip)
            {
                showing.GetWorldCorners(Corners);
                // Corners[0] is the sort row's bottom-left and Corners[2] the crafting panel's
                // top-right. Each is converted into strip-local x, less one gap.
                limit = strip.InverseTransformPoint(Corners[0]).x - TabGap;
            }
            else if (gui.m_crafting != null)
            {
                gui.m_crafting.GetWorldCorners(Corners);
                limit = strip.InverseTransformPoint(Corners[2]).x - TabGap;
            }

            List<Button> tabs = Placing;
            tabs.Clear();
            if (_repairTab != null && _repairTab.gameObject.activeSelf)
            {
                tabs.Add(_repairTab);
            }
            if (_recycleTab != null && _recycleTab.gameObject.activeSelf)
            {
                tabs.Add(_recycleTab);
            }
            if (tabs.Count == 0)
            {
                return;
            }

            // gap is the anchor's right edge plus TabGap. With an anchor at x 100, pivot 0.5 and
            // width 80, gap is 100 + 40 + 6 = 146.
            float rightEdge = right.rect.width;
            float gap = right.localPosition.x + (1f - right.pivot.x) * rightEdge + TabGap;
            float width = gui.m_tabUpgrade.GetComponent<RectTransform>().rect.width;
            if (limit < float.MaxValue)
            {
                // With limit 300 and gap 146, (300 - 146 - 6) / 2 = 74, which is under 84, so the
                // pair is squeezed. Width becomes the smaller of the Upgrade tab's width and an
                // equal share of the room.
                _squeezed = repairWanted && recycleWanted && (limit - gap - TabGap) / 2f < 84f;
                width = Mathf.Min(width, (limit - gap - TabGap * (tabs.Count - 1)) / tabs.Count);
            }
            else
            {
                _squeezed = false;
            }
            // The 48-unit floor wins over the limit, so tabs can run past it.
            width = Mathf.Max(width, 48f);
            RectTransform upper = gui.m_tabUpgrade.transform as RectTransform;
            foreach (Button tab in tabs)
            {
                RectTransform rect = tab.transform as RectTransform;
                Vector2 size = new Vector2(width, upper.rect.height);
                if (rect.sizeDelta != size)
                {
                    rect.sizeDelta = size;
                }

                // x puts each tab's left edge at gap whatever its pivot. y lines its centre and
                // height up with the Upgrade tab, allowing for differing pivots.
                Vector3 at = new Vector3(gap + rect.pivot.x * width,
                    upper.localPosition.y + (rect.pivot.y - upper.pivot.y) * upper.rect.height,
                    upper.localPosition.z);
                if (rect.localPosition != at)
                {
                    rect.localPosition = at;
                }

                gap += width + TabGap;
            }
            // Cleared so the shared list holds no button references between frames.
            tabs.Clear();
        }

        private static void Toggle(Mode mode)
        {
            // Clicking the open tab closes its panel. Clicking the other tab switches to it on
            // page 0.
            if (_mode == mode)
            {
                Close();
            }
            else
            {
                Close();
                _mode = mode;
                _page = 0;
                // _panel is null after Close, so the next Step builds immediately.
                _nextLook = 0f;
                _armed = null;
            }
        }

        /// <summary>
        /// Closes only the panel. The tabs stay, and Drop removes those. It is also hooked to the
        /// game's and the enchantment tabs' clicks.
        /// </summary>
        internal static void Close()
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
            }
            _panel = null;
            _mode = Mode.None;
            _armed = null;
        }

        /// <summary>
        /// InventoryGui is rebuilt from its prefab when the scene moves on, and
        /// the tabs hang off it, so a change of owner is a new set of tabs.
        /// </summary>
        private static void Drop()
        {
            if (_repairTab != null)
            {
                UnityEngine.Object.Destroy(_repairTab.gameObject);
            }
            if (_recycleTab != null)
            {
                UnityEngine.Object.Destroy(_recycleTab.gameObject);
            }
            _repairTab = null;
            _recycleTab = null;
            _repairLabel = null;
            _recycleLabel = null;
            // Forgetting the owner makes the next Step treat the GUI as new and hook it again.
            _owner = null;
        }

        private static int Signature(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Mode, page and armed item are mixed in, so switching page or arming a row changes
            // the hash.
            int value = (int)_mode * 7919 + _page * 31 + (_armed != null ? _armed.GetHashCode() : 0);

            if (inventory == null)
            {
                return value;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Item order matters to the hash, and so do stack, equipped state and durability
                // in tenths. Durabilities of 45.04 and 45.06 give 450 and 451 and differ, while
                // 45.01 and 45.04 both give 450.
                value = value * 397 + item.GetHashCode();
                value = value * 31 + item.m_stack;
                value = value * 31 + Mathf.RoundToInt(item.m_durability * 10f);
                value = value * 31 + (item.m_equipped ? 1 : 0);
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null)
            {
                // Moving to another station or a station level change also forces a rebuild.
                value = value * 31 + station.GetInstanceID() + station.GetLevel(true);
            }
            return value;
        }

        private static bool CanRepair(InventoryGui gui, ItemDrop.ItemData item)
        {
            // Calls the game's private per-item check for the current station, and answers false
            // if it was not found.
            return CanRepairMethod != null && (bool)CanRepairMethod.Invoke(gui, new object[] { item });
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            // Falls back to the raw name token when no localisation exists.
            return Localization.instance == null
                ? item.m_shared.m_name
                : Localization.instance.Localize(item.m_shared.m_name);
        }

        private static void Build(InventoryGui gui, Player player)
        {
            // Recorded before building, so the panel matches the state it was drawn from.
            _signature = Signature(player);
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }

            RectTransform parent = gui.m_crafting;
            RectTransform tabsRect = gui.m_tabUpgrade.transform as RectTransform;
            Vector3[] corners = new Vector3[4];
            tabsRect.GetWorldCorners(corners);
            // The bottom of the Upgrade tab in the crafting panel's space. beside is how far it
            // sits below the panel's top, plus 4, clamped between 0 and half the panel height.
            float tabsTop = parent.InverseTransformPoint(corners[0]).y;
            float beside = Mathf.Clamp(parent.rect.yMax - tabsTop + 4f, 0f, parent.rect.height * 0.5f);

            _panel = new GameObject("CysaRaStationTab", typeof(RectTransform));
            _panel.layer = gui.m_crafting.gameObject.layer;

            RectTransform rect = (RectTransform)_panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 6f);
            // Fills the crafting panel with a 6-unit margin and starts below the tab strip.
            rect.offsetMax = new Vector2(-6f, -beside);
            // Drawn last so it covers the game's crafting content. The raycast-catching background
            // keeps clicks from reaching it.
            rect.SetAsLastSibling();

            Image background = _panel.AddComponent<Image>();
            background.color = new Color(0.09f, 0.07f, 0.05f, 0.97f);
            background.raycastTarget = true;

            float width = Mathf.Max(200f, parent.rect.width - 12f);
            float height = Mathf.Max(200f, parent.rect.height - beside - 6f);

            List<Row> rows;
            string note;
            if (_mode == Mode.Repair)
            {
                rows = RepairRows(gui, player, out note);
            }
            else
            {
                rows = RecycleRows(player, out note);
            }

            Text(Loc.T(_mode == Mode.Repair ? "stab_repair_title" : "stab_recycle_title"),
                new Vector2(0f, -22f), width - 30f, 34f, 22, GUIManager.Instance.ValheimOrange);
            Text(note, new Vector2(0f, -54f), width - 30f, 34f, 14, Color.white);

            const float listTop = 86f;
            // A 500-unit-high panel gives floor(370 / 40) = 9 rows per page, so 20 rows make 3
            // pages.
            int perPage = Mathf.Max(1, Mathf.FloorToInt((height - 130f) / RowHeight));
            int pages = Mathf.Max(1, Mathf.CeilToInt(rows.Count / (float)perPage));
            // The page is clamped so a list that shrank does not leave an empty page showing.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            for (int i = 0; i < perPage; i++)
            {
                int index = _page * perPage + i;
                if (index >= rows.Count)
                {
                    break;
                }

                Row row = rows[index];
                // Rows start 86 below the top and step down by RowHeight. The 32-unit icon sits 17
                // lower, centred on the 34-high button.
                float at = -listTop - RowHeight * i;
                Icon(row.Item, new Vector2(-width / 2f + 30f, at - 17f));
                Press(row.Text, new Vector2(18f, at), width - 84f, row.Click, row.Armed);
            }

            if (pages > 1)
            {
                float at = -height + 46f;
                // The page buttons capture this build's page count. Zeroing the signature and
                // _nextLook rebuilds on the next frame.
                Press(Loc.T("stab_prev"), new Vector2(-width / 4f - 10f, at), width / 2f - RowHeight, () =>
                {
                    _page = Mathf.Max(0, _page - 1);
                    _nextLook = 0f;
                    _signature = 0;
                }, false);
                Press(Loc.T("stab_next", _page + 1, pages), new Vector2(width / 4f + 10f, at), width / 2f - RowHeight, () =>
                {
                    _page = Mathf.Min(pages - 1, _page + 1);
                    _nextLook = 0f;
                    _signature = 0;
                }, false);
            }
        }

        private static List<Row> RepairRows(InventoryGui gui, Player player, out string note)
        {
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            // _only is null here, so the postfix leaves the full worn list.
            player.GetInventory().GetWornItems(worn);

            List<ItemDrop.ItemData> offers = worn
                .Where(i => i != null && i.m_shared != null && CanRepair(gui, i))
                .OrderBy(i => i.m_durability / Mathf.Max(0.01f, i.GetMaxDurability()))
                .ToList();

            // Worn pieces this station cannot repair. With 5 worn and 3 repairable, the note
            // mentions 2.
            int hidden = worn.Count - offers.Count;
            note = offers.Count == 0
                ? Loc.T("stab_repair_none")
                : Loc.T("stab_repair_help");
            if (hidden > 0)
            {
                note += " " + Loc.T("stab_repair_elsewhere", hidden);
            }

            List<Row> rows = new List<Row>();
            foreach (ItemDrop.ItemData item in offers)
            {
                ItemDrop.ItemData target = item;
                // Floored, so 37.9 of 100 shows as 37.
                int percent = Mathf.FloorToInt(100f * item.m_durability / Mathf.Max(0.01f, item.GetMaxDurability()));
                rows.Add(new Row
                {
                    Item = item,
                    Text = Loc.T("stab_repair_row", ItemName(item), percent),
                    Click = () => RepairJust(target)
                });
            }
            return rows;
        }

        private static List<Row> RecycleRows(Player player, out string note)
        {
            List<Row> rows = new List<Row>();
            if (_armed != null && Time.unscaledTime > _armedUntil)
            {
                _armed = null;
            }

            // A copied list is walked. Protected items and those TrashAndRecycle will not recycle
            // here are left out.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
            {
                if (item == null || item.m_shared == null || TrashAndRecycle.Protected(item))
                {
                    continue;
                }
                if (!TrashAndRecycle.CanRecycle(player, item, 0))
                {
                    continue;
                }

                string yields = TrashAndRecycle.Preview(item);
                ItemDrop.ItemData target = item;
                // The armed row shows the confirm text. A row with an empty yield preview gets the
                // nothing text.
                bool armed = _armed == item;
                string name = TrashAndRecycle.Name(item);
                rows.Add(new Row
                {
                    Item = item,
                    Armed = armed,
                    Text = armed
                        ? Loc.T("stab_recycle_sure", name)
                        : yields.Length == 0 ? Loc.T("stab_recycle_row_nothing", name) : Loc.T("stab_recycle_row", name, yields),
                    Click = () => RecycleJust(target)
                });
            }

            note = rows.Count == 0 ? Loc.T("stab_recycle_none") : Loc.T("stab_recycle_help");
            return rows;
        }

        private static void RepairJust(ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // The item is checked against the inventory again, since the panel may be up to 0.3
            // seconds stale.
            if (gui == null || player == null || RepairOneItem == null || item == null || !player.GetInventory().ContainsItem(item))
            {
                return;
            }

            // During this call the game's repair sees only this item as worn. finally clears _only
            // even if the call throws, so later GetWornItems calls are not narrowed.
            _only = item;
            try
            {
                RepairOneItem.Invoke(gui, null);
            }
            finally
            {
                _only = null;
            }

            // Refreshes the game's own repair display. The durability change alters the signature,
            // so the next check rebuilds the list.
            UpdateRepair?.Invoke(gui, null);
            _nextLook = 0f;
        }

        private static void RecycleJust(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null || !player.GetInventory().ContainsItem(item))
            {
                return;
            }

            // A first click, a click on a different row, or a click after expiry arms the row for
            // four seconds. The armed item is part of the signature, so the row redraws as a
            // confirmation.
            if (_armed != item || Time.unscaledTime > _armedUntil)
            {
                _armed = item;
                _armedUntil = Time.unscaledTime + 4f;
                _nextLook = 0f;
                return;
            }

            // Only a second click on the same armed item within the window reaches the recycle.
            _armed = null;
            TrashAndRecycle.Recycle(player, item, 0);
            _nextLook = 0f;
        }

        private static void Text(string text, Vector2 at, float width, float height, int size, Color colour)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 corner = new Vector2(0.5f, 1f);
            // Anchored at the panel's top centre, with at measured from there.
            Text label = gui.CreateText(text, _panel.transform, corner, corner, at,
                    gui.AveriaSerifBold, size, colour, true, Color.black, width, height, false)
                .GetComponent<Text>();
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleCenter;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
                // Labels ignore raycasts so they never take clicks meant for buttons.
                label.raycastTarget = false;
            }
        }

        private static void Icon(ItemDrop.ItemData item, Vector2 at)
        {
            Sprite sprite = null;
            try
            {
                // An icon that throws or is missing means the row shows no icon.
                sprite = item.GetIcon();
            }
            catch (Exception)
            {
                sprite = null;
            }

            if (sprite == null)
            {
                return;
            }

            GameObject holder = new GameObject("Icon", typeof(RectTransform)) { layer = _panel.layer };
            RectTransform rect = (RectTransform)holder.transform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(32f, 32f);
            rect.anchoredPosition = at;

            Image image = holder.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        private static void Press(string text, Vector2 at, float width, Action click, bool armed)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 corner = new Vector2(0.5f, 1f);
            GameObject button = gui.CreateButton(text, _panel.transform, corner, corner, at, width, 34f);
            RectTransform rect = (RectTransform)button.transform;
            // The pivot is moved to the top centre after creation and the position reapplied, so
            // at marks the button's top edge.
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = at;

            Button element = button.GetComponent<Button>();
            if (element != null)
            {
                element.onClick.AddListener(() => click());
            }

            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.resizeTextForBestFit = false;
                label.fontSize = 15;
                // Rich text is off, so item names show literally.
                label.supportRichText = false;
                label.alignment = TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
                if (armed)
                {
                    // The armed row's text turns orange-red to mark the pending confirm.
                    label.color = new Color(1f, 0.55f, 0.3f, 1f);
                }
            }
        }

        /// <summary>
        /// The numeric values feed Signature, and None means no panel is open.
        /// </summary>
        private enum Mode
        {
            None = 0,
            Repair = 1,
            Recycle = 2
        }
    }
}
