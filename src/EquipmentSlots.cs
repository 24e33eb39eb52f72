/*
 * Reserves rows at the bottom of the local player's inventory grid as a panel of typed cells.
 * Arrange sizes the bag, then either calls Lay, which moves items into cells and records the first
 * panel row in _base, the inventory in _inventory and the layout in _shape, or calls Unlay, which
 * returns them to the bag. ReservedFrom exposes that state, and the Harmony patches use it to keep
 * empty-slot searches and capacity to bag rows, refuse items a cell does not take and hide the
 * panel rows from the grid. Equip, drop, load, death and key hooks keep worn gear seated and cells
 * stocked, and the _gui, _loading, _dying, _arranging and _equipping guards keep those hooks off
 * each other's moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the class for Harmony's attribute-based patching; each patch method below names its
    /// own target method.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipmentSlots
    {
        internal const string Key = "MP_SlotsBase";         // first bag row the panel owns
        private const string RowsKey = "MP_RowsBase";       // bag height before the panel changed it
        internal const string OwnKey = "MP_Slot";           // which panel cell an item has been put into
        private const float Grace = 10f;                    // how long after loading, or after the panel stops being wanted, before the rows may go
        /// <summary>
        /// Upper bound when Arrange clamps the remembered pre-panel bag height to 1..4, and part of
        /// MostExtra; in SlotRows, Vanilla - 2 picks the third food cell (index 2).
        /// </summary>
        private const int Vanilla = 4;
        /// <summary>
        /// Column the third food cell moves to when the bag is wider than this many columns; see
        /// SlotRows.
        /// </summary>
        private const int FirstRow = 8;
        /// <summary>
        /// Right- and left-hand items held when a quick cell equipped _swapFor; Rearm puts them
        /// back on and clears all three.
        /// </summary>
        private static ItemDrop.ItemData _swapRight;
        private static ItemDrop.ItemData _swapLeft;
        private static ItemDrop.ItemData _swapFor;          // the item the hands were swapped for, so they can be put back

        /// <summary>
        /// These options are set from outside this class, and every read here checks for null
        /// first. Until they exist the panel falls back to three food cells, one ammo cell, one
        /// utility cell and no quick or misc cells.
        /// </summary>
        internal static PlayerOption<bool> TrinketSlot;
        internal static PlayerOption<bool> SecondAmmoSlot;
        internal static PlayerOption<int> QuickSlots;
        internal static ConfigEntry<KeyboardShortcut> Quick1Key;
        internal static ConfigEntry<KeyboardShortcut> Quick2Key;
        internal static ConfigEntry<KeyboardShortcut> Quick3Key;
        internal static ConfigEntry<KeyboardShortcut> Quick4Key;
        internal static ConfigEntry<KeyboardShortcut> Quick5Key;
        internal static ConfigEntry<KeyboardShortcut> Quick6Key;
        internal static ConfigEntry<KeyboardShortcut> EatFoodSlotsKey;         // every food cell at once
        internal static PlayerOption<bool> SecondUtilitySlot;
        internal static PlayerOption<int> MiscSlots;
        internal static Synced<bool> UnlockAsYouProgress;
        internal static PlayerOption<bool> RefillFromBag;
        internal static PlayerOption<bool> QuickSwapBack;

        /// <summary>
        /// One panel position. Kind and Index name it (Food index 1 is the second food cell), and
        /// Slot is its index in Cells, its bit in a Shape's Locked mask and its entry in Stocked. X
        /// and Row are relative to the first panel row, and they stay writable because SlotRows
        /// moves the third food cell with the bag width.
        /// </summary>
        internal sealed class Cell
        {
            public readonly Kind Kind;
            public readonly int Index;
            public readonly int Slot;                  // this cell's place in everything asked per cell
            public int X;
            public int Row;
            public readonly string Label;
            public Cell(Kind kind, int index, int slot, int x, int row, string label)
            { Kind = kind; Index = index; Slot = slot; X = x; Row = row; Label = label; }
        }

        /// <summary>
        /// The layout the panel is built for: per-kind counts and switches from the options, the
        /// bag Width, how many panel Rows fit, and Locked, with bit 1 &lt;&lt; Slot set for each
        /// cell not yet unlocked. Enabled and Fits judge cells against a Shape, so Lay can test a
        /// new layout before it commits it to _shape.
        /// </summary>
        private struct Shape
        {
            public int Food;
            public bool Ammo;
            public bool Ammo2;
            public bool Trinket;
            public bool Backpack;
            public int Quick;
            public int Utility;
            public int Misc;
            public int Locked;
            public int Rows;
            public int Width;
        }

        /// <summary>
        /// Built once from SlotMath.Spots in the same order, so Cells[i].Slot == i.
        /// </summary>
        internal static readonly Cell[] Cells = Build();

        // Inventory.Changed is private, so it is invoked by name.
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Field accessors into game classes; each use below checks the accessor for null before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory = SafeAccess.FieldRef<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = SafeAccess.FieldRef<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = SafeAccess.FieldRef<InventoryGui, int>("m_dragAmount");
        private static readonly HashSet<ItemDrop.ItemData> Off = new HashSet<ItemDrop.ItemData>();   // gear the panel tried to put on and could not
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityWorn = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        /// <summary>
        /// For each cell Slot, this holds the stackable item last seen in a food, ammo or quick
        /// cell. Restock refills a cell when that stack has left the inventory.
        /// </summary>
        private static readonly ItemDrop.ItemData[] Stocked = new ItemDrop.ItemData[SlotMath.Spots.Length];
        /// <summary>
        /// Reused buffer for QuickPressed, filled again from the six key options on each call.
        /// </summary>
        private static readonly ConfigEntry<KeyboardShortcut>[] QuickKeys = new ConfigEntry<KeyboardShortcut>[6];
        /// <summary>
        /// Timing bucket that QuickFood adds its run time to.
        /// </summary>
        private static readonly int QuickFoodTiming = Timing.Part("Quick food after Player.Update");

        private static float _loadedAt = -1f;         // when the last load began
        /// <summary>
        /// Holds -1 until the first layout after a load. LockedMask reads -1 as nothing locked, and
        /// Opened stays silent for it.
        /// </summary>
        private static int _lockedSeen = -1;          // which cells the panel last saw locked
        /// <summary>
        /// -1 means no panel is laid out. ReservedFrom also requires _inventory to be the local
        /// player's inventory before it hands this value out.
        /// </summary>
        private static int _base = -1;                // bag row the panel starts at
        private static Shape _shape;                  // what the panel was laid out on
        private static bool _squeezed;                // the panel got fewer rows than it asked for
        /// <summary>
        /// The inventory the panel was laid on. It is compared by reference, so another container
        /// never counts as the panel's.
        /// </summary>
        private static Inventory _inventory;
        private static int _guiRows = -1;             // the size the window is currently drawn to
        private static float _inactiveSince = -1f;    // when the panel stopped being wanted
        private static string _saidWhy;               // the last reason said why the panel is not there
        /// <summary>
        /// The bag height target that Arrange last warned about, so the rows-kept message shows
        /// once per target.
        /// </summary>
        private static int _warnedFor = -1;
        private static float _seen = -1f;             // when that reason was first worth saying
        /// <summary>
        /// Why the panel has no room. TellRoom sets it, Lay and Forget clear it, and NoPanelWhy
        /// prefers it over other reasons.
        /// </summary>
        private static string _roomNote;
        private static bool _roomShown;
        /// <summary>
        /// Time of the last no-panel message. Starting at -10 lets the first key press report at
        /// once; after that NoPanel waits 3 seconds between messages.
        /// </summary>
        private static float _noPanelSaid = -10f;
        /// <summary>
        /// One-shot flags for errors and log notes. Nothing in this class clears them, so each note
        /// is logged at most once per run.
        /// </summary>
        private static bool _keysFailed;
        private static bool _toldReclaimed;
        private static bool _toldStuckRows;
        private static bool _toldNoRoom;

        private sealed class Drag                     // the item that is mid-drag, and whether that drag began on a panel cell
        {
            public ItemDrop.ItemData Item;
            public bool FromCell;
        }

        private static bool _gui;                     // inside the window's own drag handling
        private static bool _dying;                   // inside Player.CreateTombStone
        private static bool _loading;                 // inside Player.Load
        /// <summary>
        /// Set while this class moves or unequips items itself, so the AddItem, equip and unequip
        /// hooks and the tidying code step aside. It is always reset in a finally block.
        /// </summary>
        private static bool _arranging;
        /// <summary>
        /// Depth of EquipItem calls on the local player, kept by EquipStarts and EquipEnds. CanTidy
        /// and TakenOffGoesToBag wait while it is above zero.
        /// </summary>
        private static int _equipping;

        /// <summary>
        /// False until the plugin's options exist. Wanted also needs the player's own switch.
        /// </summary>
        internal static bool Allowed => Plugin.EquipmentAndQuickSlotsAllowed != null && Plugin.EquipmentAndQuickSlotsAllowed.Value;

        internal static bool AnyItemInQuickSlots => Plugin.QuickSlotsAnyItem != null && Plugin.QuickSlotsAnyItem.Value;

        internal static bool TrinketOn => TrinketSlot != null && TrinketSlot.Value;
        internal static bool Wanted => Allowed && Plugin.EquipmentAndQuickSlots != null && Plugin.EquipmentAndQuickSlots.Value;
        internal static bool Progressive => UnlockAsYouProgress != null && UnlockAsYouProgress.Value;
        internal static bool Refills => RefillFromBag != null && RefillFromBag.Value;
        internal static bool SwapsBack => QuickSwapBack != null && QuickSwapBack.Value;

        /// <summary>
        /// Coins count as misc items; IsCoins matches them by drop prefab name or by shared item
        /// name.
        /// </summary>
        internal const string CoinsPrefab = "Coins";
        internal const string CoinsName = "$item_coins";

        /// <summary>
        /// Fills Cells once at type initialisation. Labels are localization keys, not display text.
        /// </summary>
        private static Cell[] Build()
        {
            var all = new Cell[SlotMath.Spots.Length];
            for (int i = 0; i < all.Length; i++)
            {
                var s = SlotMath.Spots[i];
                all[i] = new Cell((Kind)s.Kind, s.Index, i, s.X, s.Row, LabelOf((Kind)s.Kind, s.Index));
            }
            return all;
        }

        // Localization keys resolve at call time, so a language switch still picks the right words.
        private static string LabelOf(Kind kind, int index)
        {
            switch (kind)
            {
                case Kind.Helmet: return "slots_helmet";
                case Kind.Chest: return "slots_chest";
                case Kind.Legs: return "slots_legs";
                case Kind.Cape: return "slots_cape";
                case Kind.Utility: return index == 0 ? "slots_utility" : "slots_utility2";
                case Kind.Trinket: return "slots_trinket";
                case Kind.Backpack: return "slots_backpack";
                // Food index 0 gives slots_food1, so the keys count from one.
                case Kind.Food: return "slots_food" + (index + 1);
                case Kind.Ammo: return index == 0 ? "slots_ammo" : "slots_ammo2";
                case Kind.Quick: return "slots_quick" + (index + 1);
                default: return "slots_misc" + (index + 1);
            }
        }

        /// <summary>
        /// The order matters. IsGear treats every kind up to Trinket as worn, and Claim writes the
        /// numeric value into each item's OwnKey mark, so reordering changes what existing marks
        /// mean.
        /// </summary>
        internal enum Kind { Helmet, Chest, Legs, Cape, Utility, Trinket, Food, Ammo, Quick, Misc, Backpack }

        /// <summary>
        /// The second utility cell holds a spare utility item that is never worn.
        /// </summary>
        internal static bool Side(Cell cell) => cell != null && cell.Kind == Kind.Utility && cell.Index > 0;

        internal static ItemDrop.ItemData SideItem()
        {
            // Returns null unless the second utility cell is enabled and holds a utility-type
            // item.
            var cell = Find(Kind.Utility, 1); if (cell == null || !Enabled(cell)) return null;
            var item = ItemIn(cell); return item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility ? null : item;
        }

        internal static ItemDrop.ItemData PackItem()
        {
            var slot = Find(Kind.Backpack, 0); if (slot == null || !Enabled(slot)) return null;
            var pack = ItemIn(slot);
            return !Backpack.Is(pack) ? null : pack;
        }

        /// <summary>
        /// Handles a backpack sent to or from the backpack cell, only for the local player's own
        /// laid-out inventory and outside window drags, loading, death and this class's own moves.
        /// It returns true when it moved something; false leaves the action to the caller.
        /// </summary>
        internal static bool PackSlotTakes(Player player, ItemDrop.ItemData item)
        {
            if (_gui || _loading || _dying || _arranging || player == null || player != Player.m_localPlayer || !Backpack.Is(item)) return false;
            var cell = Find(Kind.Backpack, 0); var inventory = player.GetInventory();
            if (cell == null || !Enabled(cell) || _base < 0 || inventory == null || inventory != _inventory || !inventory.ContainsItem(item)) return false;
            var want = PosOf(cell);
            // If the pack is already in the cell, it steps out to the free bag cell nearest the
            // panel, because FreeCell with topFirst false searches from the last bag row. With the
            // bag full it stays, and false is returned.
            if (item.m_gridPos == want) { var free = FreeCell(inventory.GetWidth(), _base, false, Occupied(inventory, _base)); if (free.x < 0) return false; item.m_gridPos = free; Changed(inventory); return true; }
            var bare = inventory.GetItemAt(want.x, want.y);
            // An occupied cell is only swapped when it holds another backpack and the incoming
            // pack comes from a bag row. The old pack then takes the incoming pack's place.
            if (bare != null) { if (!Backpack.Is(bare) || item.m_gridPos.y >= _base) return false; bare.m_gridPos = item.m_gridPos; }
            item.m_gridPos = want;
            Changed(inventory);
            return true;
        }

        internal static bool SideSlotTakes(Player player, ItemDrop.ItemData item)
        {
            if (_gui || _loading || _dying || _arranging || player == null || player != Player.m_localPlayer || item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
            var cell = Find(Kind.Utility, 1); var inventory = player.GetInventory();
            // Only a utility item from a bag row moves, and only into an enabled second utility
            // cell.
            if (cell == null || !Enabled(cell) || _base < 0 || inventory == null || inventory != _inventory || !inventory.ContainsItem(item) || item.m_gridPos.y >= _base) return false;
            var owner = UtilityWorn != null ? UtilityWorn(player) : null; var want = PosOf(cell);
            // A different utility item must already be worn and the cell must be empty. Fits also
            // rejects an item whose name matches the worn one.
            if (owner == null || owner == item || inventory.GetItemAt(want.x, want.y) != null || !Fits(cell, item)) return false;
            item.m_gridPos = want; Changed(inventory); SideUtility.Refresh(player); return true;
        }

        internal static bool AtSide(Player player, ItemDrop.ItemData item)
        {
            // True only for an unequipped item standing exactly on the enabled second utility cell
            // of the panel's own inventory.
            var cell = Find(Kind.Utility, 1);
            return item != null && cell != null && _base >= 0 && _inventory != null && player != null && player.GetInventory() == _inventory && Enabled(cell)
                && item.m_gridPos.x == cell.X && item.m_gridPos.y == _base + cell.Row && !item.m_equipped && _inventory.ContainsItem(item);
        }

        private static bool Beaten(int tier)
        {
            // A tier of 0 or below, or one past the boss key table, needs no boss. Otherwise the
            // key counts when the player holds it or the world has it as a global key; with no
            // ZoneSystem yet, the tier counts as beaten.
            if (tier <= 0 || tier >= SlotMath.BossKeys.Length) return true;
            var key = SlotMath.BossKeys[tier];
            var player = Player.m_localPlayer;
            if (player != null && player.HaveUniqueKey(key)) return true;
            return ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(key);
        }

        // While the world is still arriving, the cells seen locked last stay locked.
        private static int LockedMask()
        {
            if (!Progressive) return 0;
            // During the first Grace seconds after a load the previous mask is kept, and -1
            // becomes 0, so nothing is locked yet.
            if (_loadedAt < 0f || Time.time - _loadedAt < Grace)
                return Mathf.Max(0, _lockedSeen);
            int mask = 0;
            // Each cell whose unlock tier is not beaten sets bit 1 << Slot; for example, Slot 9
            // adds 512.
            foreach (var c in Cells) if (!Beaten(SlotMath.Unlock((int)c.Kind, c.Index))) mask |= 1 << c.Slot;
            return mask;
        }

        /// <summary>
        /// Reads the committed _shape, so the answer only changes after Lay.
        /// </summary>
        internal static bool Locked(Cell cell) => cell != null && (_shape.Locked & (1 << cell.Slot)) != 0;

        /// <summary>
        /// Ignores locking: a locked cell is still drawn when it lies within the laid-out rows and
        /// columns and its option wants it.
        /// </summary>
        internal static bool Shown(Cell cell) => cell != null && cell.Row < _shape.Rows && cell.X < _shape.Width && Want(cell, _shape);

        internal static string LockNote(Cell cell)
        {
            int tier = cell != null ? SlotMath.Unlock((int)cell.Kind, cell.Index) : 0;
            // Returns an empty string when the cell has no boss tier.
            if (tier <= 0 || tier >= SlotMath.BossNames.Length) return "";
            var boss = Localization.instance != null ? Localization.instance.Localize(SlotMath.BossNames[tier]) : SlotMath.BossNames[tier];
            return Loc.T("slots_locked", boss);
        }

        internal static string ClosedWhy(Cell cell)
        {
            if (cell == null) return Loc.T("slots_no_slot");
            var name = Loc.T(cell.Label);
            // Reasons are tried in this order: an option switching the cell off, then a boss lock,
            // then the cell lying outside the rows or width the panel got. The generic message
            // covers anything else.
            if (!Want(cell, _shape))
            {
                var said = OffBy(cell, name);
                if (said != null) return said;
            }
            if ((_shape.Locked & (1 << cell.Slot)) != 0)
            {
                int tier = SlotMath.Unlock((int)cell.Kind, cell.Index);
                if (tier > 0 && tier < SlotMath.BossNames.Length)
                {
                    string boss = Localization.instance != null ? Localization.instance.Localize(SlotMath.BossNames[tier]) : SlotMath.BossNames[tier];
                    return Loc.T("slots_closed_locked", name, boss, SettingWords.Title("Slots unlock as you progress"));
                }
            }
            if (cell.Row >= _shape.Rows || cell.X >= _shape.Width) return Loc.T("slots_closed_rows", name, SettingWords.Title("Extra inventory rows"));
            return Loc.T("slots_closed");
        }

        // Names the setting that closed this cell, in its own words.
        private static string OffBy(Cell cell, string name)
        {
            switch (cell.Kind)
            {
                case Kind.Food: return Said(name, Plugin.FoodSlots);
                case Kind.Quick: return Said(name, QuickSlots);
                case Kind.Misc: return Said(name, MiscSlots);
                // The second ammo cell blames its own option only while the first ammo option is
                // on. Otherwise the first ammo option is named, since it turns both cells off.
                case Kind.Ammo: return cell.Index != 0 && Plugin.AmmoSlot != null && Plugin.AmmoSlot.Value ? Said(name, SecondAmmoSlot) : Said(name, Plugin.AmmoSlot);
                case Kind.Trinket: return Said(name, TrinketSlot);
                case Kind.Utility: return Said(name, SecondUtilitySlot);
                // The backpack cell gives no option reason when that option is missing or on.
                case Kind.Backpack: return Backpack.Slot == null || Backpack.Slot.Value ? null : Said(name, Backpack.Slot);
                default: return null;
            }
        }

        private static string Said<T>(string name, PlayerOption<T> option)
        {
            if (option == null || option.Entry == null) return null;
            var setting = SettingWords.Title(option.Entry.Definition.Key);
            string value = ValueWord(option.Value);
            // When the option follows the server and its effective value differs from the player's
            // local one, the message says so.
            if (option.FollowsServer && !EqualityComparer<T>.Default.Equals(option.Value, option.LocalValue))
                return Loc.T("slots_closed_server", name, setting, value);
            return Loc.T("slots_closed_setting", name, setting, value);
        }

        private static string ValueWord(object value)
        {
            if (value is bool b) return Loc.T(b ? "panel_on_lower" : "panel_off_lower");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Reports the cells that were locked before and are open now.
        private static void Opened(Player player, int before, int now)
        {
            // Skipped when no earlier mask is known (-1) and when nothing changed. Only cells that
            // went from locked to open and that the options want are named; for example, before
            // 0b110 and now 0b010 names the cell with Slot 2.
            if (player == null || before < 0 || now == before) return;
            var names = new List<string>();
            foreach (var cell in Cells)
            {
                int bit = 1 << cell.Slot;
                if ((before & bit) != 0 && (now & bit) == 0 && Want(cell, _shape)) names.Add(Loc.T(cell.Label));
            }
            if (names.Count <= 0) return;
            player.Message(MessageHud.MessageType.Center, Loc.T("slots_unlocked", string.Join(", ", names)));
            Plugin.Log.LogInfo("Equipment panel slots opened as the world moved on: " + string.Join(", ", names) + ".");
        }

        internal static int ReservedFrom(Inventory inventory)
        {
            // Returns the panel's first row, or -1 unless a layout exists for this very inventory
            // and that inventory belongs to the local player. The patches below start here, so
            // they leave containers and other players alone.
            if (_base < 0 || inventory == null || inventory != _inventory) return -1;
            var player = Player.m_localPlayer;
            if (player == null || player.GetInventory() != inventory) return -1;
            return _base;
        }

        internal static int SlotRowsFrom(Inventory inventory)   // _base when the panel owns the inventory, else the rows its saved key proves
        {
            int owned = ReservedFrom(inventory); if (owned >= 0) return owned;
            var player = Player.m_localPlayer;
            if (player == null || inventory == null || player.GetInventory() != inventory) return -1;
            // Without a live layout, the saved base row is trusted, raised to at least the bag
            // height that BagRows plans.
            int proved = BaseRow(player); if (proved < 0) return -1;
            return Mathf.Max(proved, BagRows.Planned(player, BagRows.Pockets(player), out _, out _));
        }

        internal static bool InSlots(Inventory inventory, ItemDrop.ItemData item) { int base_ = SlotRowsFrom(inventory); return base_ >= 0 && item != null && item.m_gridPos.y >= base_; }

        internal static int BaseRow(Player player)
        {
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return -1;
            if (_base >= 0 && inventory == _inventory && player == Player.m_localPlayer) return _base;
            // The live base wins for the local player; otherwise the saved Key is used when it
            // parses to 1..11. For example, a saved "5" gives 5, while "0" or "12" gives -1.
            if (player.m_customData.TryGetValue(Key, out var text) && int.TryParse(text, out var row) && row > 0 && row < 12) return row;
            return -1;
        }

        internal static bool Ours(Player player, ItemDrop.ItemData item)
        {
            // An item belongs to the panel when it carries the OwnKey mark and stands at or past
            // the base row. A mark left on an item in the bag does not count.
            if (item == null || item.m_customData == null || !item.m_customData.ContainsKey(OwnKey)) return false;
            int base_ = BaseRow(player); return base_ >= 0 && item.m_gridPos.y >= base_;
        }

        private static int OursTop(Player player, Inventory inventory)
        {
            // One past the highest row holding a panel item, or 0 when there is none. This is the
            // height the bag must keep so none of those items is cut off.
            int top = 0;
            if (inventory == null) return 0;
            foreach (var item in inventory.GetAllItems()) if (Ours(player, item)) top = Mathf.Max(top, item.m_gridPos.y + 1);
            return top;
        }

        private static void Claim(ItemDrop.ItemData item, Cell cell)
        {
            if (item == null || cell == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The mark is the kind's number and the index; for example, the second food cell gives
            // "6:1". It is only written when it differs from the current mark.
            var mark = ((int)cell.Kind) + ":" + cell.Index;
            if (!item.m_customData.TryGetValue(OwnKey, out var kept) || !string.Equals(kept, mark, StringComparison.Ordinal)) item.m_customData[OwnKey] = mark;
        }

        private static void Release(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(OwnKey);
        }

        // Tags every item that sits on a cell it fits, and untags the rest.
        private static void Mark(Inventory inventory)
        {
            if (_base < 0 || inventory == null || inventory != _inventory) return;
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null) continue;
                // Only positions in the panel rows can match a cell. A cell that is closed in
                // _shape counts as no fit.
                var cell = item.m_gridPos.y >= _base ? CellAt(item.m_gridPos.x, item.m_gridPos.y - _base) : null;
                if (cell != null && Enabled(cell) && Fits(cell, item)) Claim(item, cell); else Release(item);
            }
        }

        // Moves the panel's items that stand at or above `rows` back into the bag below it, without
        // dropping anything. Returns the height the bag still needs.
        internal static int StepOutOfRows(Player player, Inventory inventory, int rows)
        {
            // The early returns still give OursTop, so a caller never shrinks the bag below a
            // panel item. Nothing moves outside the local player's live inventory, during loading,
            // death or another rearrangement, or while an item is being dragged.
            if (inventory == null) return 0;
            if (player == null || player != Player.m_localPlayer || player.GetInventory() != inventory || _loading || _dying || _arranging || rows < 1) return OursTop(player, inventory);
            var gui = InventoryGui.instance;
            if (gui == null || DragItem != null && DragItem(gui) != null) return OursTop(player, inventory);   // mid-drag
            var stray = new List<ItemDrop.ItemData>();
            int highest = 0;
            // Collects marked items at or past `rows`. highest is the bag height they forced; for
            // example, an item at y 6 gives 7.
            foreach (var item in inventory.GetAllItems()) if (Ours(player, item) && item.m_gridPos.y >= rows) { stray.Add(item); highest = Mathf.Max(highest, item.m_gridPos.y + 1); }
            if (stray.Count == 0) return OursTop(player, inventory);
            var settled = Occupied(inventory, rows); int put = 0;
            _arranging = true;
            try
            {
                // Each stray item goes to the free cell under `rows` nearest the panel and loses
                // its mark. When the bag is full, the remaining items stay where they are.
                foreach (var item in stray) { var spot = FreeCell(inventory.GetWidth(), rows, false, settled); if (spot.x < 0) break; item.m_gridPos = spot; settled.Add(new ValueTuple<int, int>(spot.x, spot.y)); Release(item); put++; }
            }
            finally { _arranging = false; }
            int top = OursTop(player, inventory);
            // A live layout whose rows just lost items is dropped with StandDown, so the next
            // Arrange lays the panel out afresh.
            if (put > 0) { if (_base >= 0) StandDown(); Changed(inventory); }
            // Items still above `rows` keep the bag taller. The count in the warning is the stray
            // stacks that did not move.
            if (top > rows)
            {
                if (!_toldStuckRows) { _toldStuckRows = true; Plugin.Log.LogWarning("Your bag should be " + rows + " rows, but the equipment panel holds " + (stray.Count - put) + " item stack(s) that will not fit in those rows, so CysaRa keeps " + top + " rows rather than drop anything. Free up bag space and the rows go away on their own."); }
                return top;
            }
            if (put > 0 && !_toldReclaimed) { _toldReclaimed = true; Plugin.Log.LogInfo("Your bag had grown to " + highest + " rows because the equipment panel's own rows were counted as bag rows. CysaRa reclaimed " + (highest - rows) + " row(s) and moved " + put + " item stack(s) out of them into your bag. Nothing was dropped."); }
            return top;
        }

        internal static Cell CellAt(int x, int row)
        {
            // Row is relative to the first panel row. Returns null for a spot with no cell.
            foreach (var c in Cells) if (c.X == x && c.Row == row) return c;
            return null;
        }

        /// <summary>
        /// No panel means no rows; otherwise, the rows the enabled cells need at this width.
        /// </summary>
        internal static int PanelRows(int width) => Wanted ? SlotRows(width) : 0;

        internal static int RowOf(Kind kind, int index)
        {
            var c = Find(kind, index); return c == null ? 0 : c.Row;
        }

        internal static Cell Find(Kind kind, int index)
        {
            foreach (var c in Cells) if (c.Kind == kind && c.Index == index) return c;
            return null;
        }

        private static Shape Wants(int width)
        {
            // Rows starts at MostRows, so only the options and locks decide which cells exist; Lay
            // narrows Rows to what fits. Counts are clamped: food to 0..3, quick to 0..6 and misc
            // to 0..2.
            var shape = new Shape { Width = width, Rows = MostRows };
            shape.Food = Plugin.FoodSlots != null ? Mathf.Clamp(Plugin.FoodSlots.Value, 0, 3) : 3;
            shape.Ammo = Plugin.AmmoSlot == null || Plugin.AmmoSlot.Value;
            // The second ammo cell needs the first.
            shape.Ammo2 = shape.Ammo && SecondAmmoSlot != null && SecondAmmoSlot.Value;
            shape.Trinket = TrinketOn;
            shape.Quick = QuickSlots != null ? Mathf.Clamp(QuickSlots.Value, 0, 6) : 0;
            shape.Utility = SecondUtilitySlot != null && SecondUtilitySlot.Value ? 2 : 1;
            shape.Misc = MiscSlots != null ? Mathf.Clamp(MiscSlots.Value, 0, 2) : 0;
            shape.Backpack = Backpack.SlotOn;
            shape.Locked = LockedMask();
            return shape;
        }

        internal static bool Enabled(Cell cell) => Enabled(cell, _shape);   // what the panel was laid out on

        private static bool Enabled(Cell cell, Shape shape)
        {
            // A cell is usable only when it lies inside the shape's rows and width, is not locked,
            // and the options want it.
            if (cell == null || cell.Row >= shape.Rows || cell.X >= shape.Width) return false;
            if ((shape.Locked & (1 << cell.Slot)) != 0) return false;   // not unlocked yet
            return Want(cell, shape);
        }

        private static bool Want(Cell cell, Shape shape)
        {
            switch (cell.Kind)
            {
                case Kind.Food: return cell.Index < shape.Food;
                // The second ammo cell (index 1) also needs Ammo2.
                case Kind.Ammo: return shape.Ammo && (cell.Index == 0 || shape.Ammo2);
                case Kind.Trinket: return shape.Trinket;
                case Kind.Quick: return cell.Index < shape.Quick;
                // At least one utility cell always exists, whatever the option count.
                case Kind.Utility: return cell.Index < Mathf.Max(1, shape.Utility);
                case Kind.Misc: return cell.Index < shape.Misc;
                case Kind.Backpack: return shape.Backpack;
                default: return true;               // head, chest, legs and cape are always there
            }
        }

        internal static ItemDrop.ItemData ItemIn(Cell cell)
        {
            // Null when no panel is laid out; otherwise whatever stands at the cell's place in the
            // panel's inventory.
            return cell == null || _base < 0 || _inventory == null ? null : _inventory.GetItemAt(cell.X, _base + cell.Row);
        }

        private static Vector2i PosOf(Cell cell) => new Vector2i(cell.X, _base + cell.Row);

        private static bool IsGear(Cell cell) => cell != null && cell.Kind <= Kind.Trinket && !Side(cell);   // worn cells; the second utility cell is not worn

        // Whether the worn utility item has the same name as this one.
        private static bool TwinOfWorn(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            // The worn utility item comes from the player's field or, failing that, from the first
            // utility cell.
            var worn = player != null && UtilityWorn != null ? UtilityWorn(player) : null;
            if (worn == null) worn = ItemIn(Find(Kind.Utility, 0));
            // Compared by shared name, so two copies of the same item are twins, but an item is
            // not a twin of itself.
            return worn?.m_shared != null && worn != item && string.Equals(worn.m_shared.m_name, item.m_shared.m_name, StringComparison.Ordinal);
        }

        internal static bool Misc(ItemDrop.ItemData.ItemType type) => type == ItemDrop.ItemData.ItemType.Misc || type == ItemDrop.ItemData.ItemType.Trophy || type == ItemDrop.ItemData.ItemType.Fish;

        internal static bool IsCoins(ItemDrop.ItemData item) => item?.m_shared != null && ((item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, CoinsPrefab, StringComparison.Ordinal)) || string.Equals(item.m_shared.m_name, CoinsName, StringComparison.Ordinal));

        internal static bool Misc(ItemDrop.ItemData item) => item?.m_shared != null && (Misc(item.m_shared.m_itemType) || IsCoins(item));

        internal static bool Fits(Cell cell, ItemDrop.ItemData item) => Fits(cell, item, _shape);

        private static bool TrinketHasCell(Shape shape) => Enabled(Find(Kind.Trinket, 0), shape);

        private static bool Fits(Cell cell, ItemDrop.ItemData item, Shape shape)
        {
            if (cell == null || item?.m_shared == null) return false;
            var type = item.m_shared.m_itemType;
            switch (cell.Kind)
            {
                case Kind.Helmet: return type == ItemDrop.ItemData.ItemType.Helmet;
                case Kind.Chest: return type == ItemDrop.ItemData.ItemType.Chest;
                case Kind.Legs: return type == ItemDrop.ItemData.ItemType.Legs;
                case Kind.Cape: return type == ItemDrop.ItemData.ItemType.Shoulder;
                // The first utility cell also takes a trinket while no trinket cell is enabled in
                // this shape. The second takes only a utility item that is not a twin of the worn
                // one.
                case Kind.Utility: return cell.Index == 0 ? type == ItemDrop.ItemData.ItemType.Utility || (type == ItemDrop.ItemData.ItemType.Trinket && !TrinketHasCell(shape)) : Side(cell) && type == ItemDrop.ItemData.ItemType.Utility && !TwinOfWorn(item);
                case Kind.Misc: return Misc(item);
                case Kind.Trinket: return type == ItemDrop.ItemData.ItemType.Trinket;
                case Kind.Backpack: return Backpack.Is(item);
                // With AnyItemInQuickSlots on, food cells take anything; Belongs still limits what
                // is put back into them to real food.
                case Kind.Food: return AnyItemInQuickSlots || IsFood(item);
                case Kind.Quick: return true;
                // Only the ammo kind reaches here, and it takes both equipable and non-equipable
                // ammo.
                default: return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            }
        }

        // Where an item may be put back to: a food cell only takes real food here.
        internal static bool Belongs(Cell cell, ItemDrop.ItemData item)
        {
            return cell != null && cell.Kind == Kind.Food ? IsFood(item) : Fits(cell, item);
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            // Food means a consumable that restores health, stamina or eitr; other consumables do
            // not count.
            var shared = item?.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0);
        }

        private static bool WasIn(Cell cell, ItemDrop.ItemData item)
        {
            // True when the item's OwnKey mark names exactly this cell.
            return cell != null && item?.m_customData != null && item.m_customData.TryGetValue(OwnKey, out var val) && string.Equals(val, ((int)cell.Kind) + ":" + cell.Index, StringComparison.Ordinal);
        }

        private static Cell OwnCell(ItemDrop.ItemData item)
        {
            // Parses the "kind:index" mark back to its cell. A missing, malformed or unknown mark
            // gives null.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(OwnKey, out var val) || string.IsNullOrEmpty(val)) return null;
            var parts = val.Split(':');
            return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? Find((Kind)kind, index) : null;
        }

        internal static bool ReturnsTo(Inventory inventory, Vector2i pos, ItemDrop.ItemData item)
        {
            if (!CanSit(inventory, pos, item)) return false;
            int base_ = SlotRowsFrom(inventory);
            // A spot in the panel rows only takes an item back when the item's mark names that
            // cell. Bag spots, and inventories without panel rows, take whatever CanSit allows.
            return base_ < 0 || pos.y < base_ || WasIn(CellAt(pos.x, pos.y - base_), item);
        }

        internal static bool CanSit(Inventory inventory, Vector2i pos, ItemDrop.ItemData item)
        {
            int base_ = SlotRowsFrom(inventory);
            // Bag rows, and inventories with no panel rows, take anything. Rows proved only by the
            // saved key, with no live layout, take nothing.
            if (base_ < 0 || pos.y < base_) return true;
            if (ReservedFrom(inventory) < 0) return false;
            var cell = CellAt(pos.x, pos.y - base_);
            return cell != null && Enabled(cell) && Belongs(cell, item);
        }

        // A worn item standing in the bag, or on a cell that is not a gear cell.
        private static bool Astray(ItemDrop.ItemData item)
        {
            if (item.m_gridPos.y < _base) return true;
            var cell = CellAt(item.m_gridPos.x, item.m_gridPos.y - _base);
            // A food, ammo, quick or misc cell counts as astray. A gear cell, or a panel spot with
            // no cell, does not.
            return cell != null && (cell.Kind == Kind.Food || cell.Kind == Kind.Ammo || cell.Kind == Kind.Quick || cell.Kind == Kind.Misc);
        }

        private static Cell GearCellFor(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            // Returns the first gear cell in Cells order that takes the item, enabled or not.
            // IsGear excludes the second utility cell.
            foreach (var cell in Cells) if (IsGear(cell) && Fits(cell, item)) return cell;
            return null;
        }

        /// <summary>
        /// Calls the private Inventory.Changed through reflection with both arguments false. Does
        /// nothing if the method was not found.
        /// </summary>
        private static void Changed(Inventory inventory) => InventoryChanged?.Invoke(inventory, new object[] { false, false });

        private static void Forget()
        {
            // Drops every trace of the current layout and its messages; LoadStarts calls this when
            // a character is loaded.
            _squeezed = false;
            _shape = default;
            _inventory = null;
            _base = -1; _guiRows = -1; _inactiveSince = -1f; _saidWhy = null; _seen = -1f;
            _roomNote = null; _roomShown = false; Off.Clear();
        }

        internal static int MostRows => BagRows.Most;
        /// <summary>
        /// The extra rows the option may ask for; for example, MostRows 10 gives 5.
        /// </summary>
        internal static int MostExtra => MostRows - Vanilla - 1;

        internal static bool Arrange(Player player)
        {
            // Runs the whole layout pass for one player. Returns false when no inventory or rows
            // option exists, or when nothing is wanted or reserved. Otherwise it reports whether
            // rows are held for the panel.
            var inventory = player.GetInventory(); if (inventory == null || Plugin.ExtraInventoryRows == null) return false;
            bool want = Wanted;                         // the only switch that reserves rows for this panel
            // When another mod's panel owns bag rows, this one drops its layout but leaves items
            // and the saved key alone. It only says why if the player wants the panel.
            if (ForeignSlots.OwnsRows(player, inventory))     // another mod's panel holds bag rows: this one stands down
            {
                StandDown();
                if (want) { var other = ForeignSlots.RowMod; var owner = ForeignSlots.Mod; if (other != null) Tell(player, "slots_off_rows_named", other); else if (owner != null) Tell(player, "slots_off_rows_other", owner); else Tell(player, "slots_off_rows_mod"); }
                return player.m_customData.ContainsKey(Key);
            }

            int reserved = -1;
            if (player.m_customData.TryGetValue(Key, out var keyedText))
            {
                // A saved base row is dropped when it does not parse, is not positive, or reaches
                // the bag height with no marked item left. Otherwise it is capped at the height;
                // for example, a saved 6 on a 5-row bag gives 5.
                if (!int.TryParse(keyedText, out var keyedRow) || keyedRow <= 0 || keyedRow >= inventory.GetHeight() && !Tagged(inventory)) player.m_customData.Remove(Key);
                else reserved = Mathf.Min(keyedRow, inventory.GetHeight());
            }

            // Records when the panel stopped being wanted. Unlay, and the shrink further below,
            // wait Grace seconds after that before moving anything.
            if (want) _inactiveSince = -1f; else if (_inactiveSince < 0f) _inactiveSince = Time.time;
            if (reserved < 0 && !want)               // never asked for, and nothing held back
            { Hide(player); Tell(player); return false; }

            int cap = Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, MostExtra);
            // old is where the panel rows currently begin: the saved base row, or the whole grid
            // when no rows are held.
            int old = reserved >= 0 ? reserved : inventory.GetHeight();
            // rememberedRows is the bag height before any extra rows, held in RowsKey and clamped
            // to 1..4. It is stored the first time extra rows are asked for and rewritten only
            // when clamping changed it.
            int rememberedRows = 0; bool parked = player.m_customData.TryGetValue(RowsKey, out var parkedText) && int.TryParse(parkedText, out rememberedRows);
            if (parked) { rememberedRows = Mathf.Clamp(rememberedRows, 1, Vanilla); if (!string.Equals(parkedText, rememberedRows.ToString(), StringComparison.Ordinal)) player.m_customData[RowsKey] = rememberedRows.ToString(); }
            else { rememberedRows = Mathf.Clamp(old, 1, Vanilla); if (cap > 0) { player.m_customData[RowsKey] = rememberedRows.ToString(); parked = true; } }

            // The height to build the bag for, taken in BagRows.cs; a panel being shut asks for no rows.
            int target = BagRows.Plan(player, rememberedRows, cap, want ? SlotRows(inventory.GetWidth()) : 0);

            int keep = 0; var stowed = new List<ItemDrop.ItemData>();
            // Items at or past old are panel items to carry along (stowed), and those below set
            // keep, the rows the bag needs. Unmarked items past the old panel rows are ignored;
            // for example, with old 5 and 2 panel rows, that means anything unmarked at y 7 or
            // more.
            foreach (var item in inventory.GetAllItems()) { if (Stranger(item, old, inventory.GetWidth())) continue; if (item.m_gridPos.y >= old) stowed.Add(item); else keep = Mathf.Max(keep, item.m_gridPos.y + 1); }
            // top is the bag height that keeps every bag item, within 1..MostRows.
            int top = Mathf.Clamp(Mathf.Max(target, keep), 1, MostRows);
            int stuck = -1;
            // When bag items stand above target and tidying is allowed, they are moved down before
            // any rows are given up.
            if (top > target && CanTidy(player, inventory))
            {
                if (want)
                {
                    // widest is the tallest bag that still leaves room for every panel row; for
                    // example, MostRows 10 and 2 panel rows give 8.
                    int widest = Mathf.Max(target, MostRows - SlotRows(inventory.GetWidth()));
                    // Shrinking is tried to target first, then only as far as the panel needs,
                    // then by a single row. The first stop whose rows empty wins, and top is
                    // recomputed from what is left below old.
                    var stops = new[] { target, widest, MostRows - 1 };
                    foreach (var stop in stops)
                    {
                        if (stop >= top || stop < target) continue;
                        stuck = MakeRoom(player, inventory, stop, old, true, stop != target);
                        if (stuck == 0) { top = Mathf.Clamp(Mathf.Max(target, BagNeed(inventory, old)), 1, MostRows); break; }
                    }
                }
                else if (_inactiveSince < 0f || Time.time - _inactiveSince >= Grace)
                {
                    // Without the panel, once Grace has passed, the bag is cleared down to target
                    // across the whole grid. On success, the items left above the new top become
                    // the stowed list for Unlay.
                    int height = inventory.GetHeight(); stuck = MakeRoom(player, inventory, target, height, true, false);
                    if (stuck == 0) { top = Mathf.Clamp(Mathf.Max(target, BagNeed(inventory, height)), 1, MostRows); stowed.Clear(); foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.y >= top) stowed.Add(item); }
                }
                if (stuck > 0 && top > target && !_toldNoRoom) { _toldNoRoom = true; Plugin.Log.LogWarning("Your bag is " + top + " rows and should be " + target + ", but the rows past " + target + " hold things. CysaRa needs " + stuck + " more free bag cell(s) before it can give those rows up, so it keeps them and moves nothing. Free up bag space and the rows go away on their own."); }
            }
            // When rows must be kept above target, the player is told once per target.
            if (top > target && _warnedFor != target)
            { _warnedFor = target; player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("rest_rows_keep", top - target, top)); }

            if (want)
            {
                // A top above MostRows - 1 leaves no row for the panel. The panel is hidden, and a
                // counting-only MakeRoom run tells TellRoom how many stacks would have to go.
                if (top > MostRows - 1)    // no row left for the panel
                {
                    Hide(player);
                    if (stuck < 0) stuck = MakeRoom(player, inventory, MostRows - 1, old, false, true);
                    if (stuck > 0) TellRoom(player, stuck, top);
                    return reserved >= 0;
                }
                // Lay moves everything or nothing. On failure the panel hides and says it is
                // stuck, and a panel that got fewer rows than it needs says so.
                if (!Lay(player, inventory, old, top, stowed)) { Hide(player); Tell(player, "slots_stuck"); }
                else if (_squeezed) Tell(player, "slots_rows_tight", top);
                return true;
            }

            Tell(player);
            // Tell reports why the panel is off, then Unlay returns items to the bag.
            Unlay(player, inventory, old, top, stowed);
            // RowsKey is dropped once no extra rows are asked for, no base row is saved, and the
            // bag is back to its remembered height plus BagRows.Pockets. For example, remembered 3
            // with 1 pocket row needs height 5.
            if (cap == 0 & parked && inventory.GetHeight() == Mathf.Max(rememberedRows, Vanilla) + BagRows.Pockets(player) && !player.m_customData.ContainsKey(Key))
                player.m_customData.Remove(RowsKey);
            return true;
        }

        // Says why the panel is off, once per reason.
        private static void Tell(Player player, string stopper = null, params object[] args)
        {
            // Silent unless the player's own switch is on locally. An effective value that is off
            // while the local value is on gets its own reason. A disallowed feature first names
            // the mod that took it over, then a remote session, then the general case.
            if (player == null || Plugin.EquipmentAndQuickSlots == null || !Plugin.EquipmentAndQuickSlots.LocalValue) return;
            if (!Plugin.EquipmentAndQuickSlots.Value) { Why(player, "slots_off_option"); return; }
            if (!Allowed)
            {
                string other = StepAside.AsideMod("equipment_slots");
                if (other != null) Why(player, "slots_off_aside", other);
                else if (ConfigSync.RemoteSession) Why(player, "slots_off_server");
                else Why(player, "slots_off_allowed");
                return;
            }

            if (stopper != null) Why(player, stopper, args);
        }

        private static void TellRoom(Player player, int cells, int bag)
        {
            if (player == null || Plugin.EquipmentAndQuickSlots == null || !Plugin.EquipmentAndQuickSlots.LocalValue) return;
            // The note is kept for NoPanelWhy and shown in the centre the first time it comes up
            // while the inventory window is visible. The top-left message and the log go through
            // Say's once-per-reason rule.
            _roomNote = Loc.Plural("slots_room_note", cells);
            if (!_roomShown && InventoryGui.IsVisible())
            { _roomShown = true; player.Message(MessageHud.MessageType.Center, _roomNote); }
            Say(player, Loc.Plural("slots_off_room", cells, bag), Loc.En(cells == 1 ? "slots_off_room_one" : "slots_off_room_many", cells, bag));
        }

        /// <summary>
        /// Sends the localized text to the player and the English text to the log.
        /// </summary>
        private static void Why(Player player, string key, params object[] args) => Say(player, Loc.T(key, args), Loc.En(key, args));

        private static void Say(Player player, string text, string english)
        {
            // The options are read piece by piece, so nothing is said until they have had time to settle.
            if (_seen < 0f) { _seen = Time.time; return; }
            // The first call only starts the clock, and messages begin Grace seconds later; for
            // example, a reason first seen at 100 s is first shown at 110 s. After that, each
            // distinct text is shown once until Lay clears _saidWhy.
            if (Time.time - _seen < Grace) return;
            if (string.Equals(_saidWhy, text, StringComparison.Ordinal)) return;
            _saidWhy = text;
            player.Message(MessageHud.MessageType.TopLeft, text);
            Plugin.Log.LogWarning("Equipment and quick slots are turned on for this player. " + english);
        }

        /// <summary>
        /// Hide forgets the layout and redraws the window at the full bag height; StandDown only
        /// forgets the layout.
        /// </summary>
        private static void Hide(Player player) { _squeezed = false; _shape = default; _base = -1; _inventory = null; ApplyGuiRows(player); }

        private static void StandDown() { _squeezed = false; _shape = default; _base = -1; _inventory = null; }

        // The grid cells taken below a row, as (x, y).
        private static HashSet<ValueTuple<int, int>> Occupied(Inventory inventory, int belowRow)
        {
            var taken = new HashSet<ValueTuple<int, int>>();
            // Collects the positions of every item whose y is below belowRow, so free cells can be
            // found there.
            foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.y < belowRow) taken.Add(new ValueTuple<int, int>(item.m_gridPos.x, item.m_gridPos.y));
            return taken;
        }

        private static Vector2i FreeCell(int width, int rows, bool topFirst, HashSet<ValueTuple<int, int>> taken)
        {
            for (int r = 0; r < rows; r++)
            {
                // topFirst searches from row 0; otherwise the search starts at the last row, the
                // one next to the panel, so rows 3 checks y 2, then 1, then 0. Within a row it
                // goes left to right, and it returns (-1, -1) when every cell is taken.
                int y = topFirst ? r : rows - 1 - r;
                for (int x = 0; x < width; x++) if (!taken.Contains(new ValueTuple<int, int>(x, y))) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        // The panel's own items carry its key.
        private static bool Mine(ItemDrop.ItemData item) => item != null && item.m_customData != null && item.m_customData.ContainsKey(OwnKey);

        private static bool Tagged(Inventory inventory)
        {
            // Any marked item means the panel still holds something, so Arrange keeps its saved
            // base row.
            foreach (var item in inventory.GetAllItems()) if (Mine(item)) return true;
            return false;
        }

        // An item without the panel's key standing past the panel's rows belongs to someone else.
        private static bool Stranger(ItemDrop.ItemData item, int oldBase, int width) =>
            item != null && !Mine(item) && item.m_gridPos.y >= oldBase + SlotRows(width);

        private static int SlotRows(int width)
        {
            // The third food cell sits beside the others on a wide bag, else on the next row.
            var food3 = Find(Kind.Food, Vanilla - 2);
            // Calling SlotRows moves the shared third food cell. On a bag wider than 8 columns it
            // sits at column 8 of row 0, otherwise at column 0 of row 1.
            bool wide = width > FirstRow;
            if (food3 != null) { food3.X = wide ? FirstRow : 0; food3.Row = !wide ? 1 : 0; }
            var shape = Wants(width);
            int rows = 1;
            // Counts only the rows of enabled cells, so locked cells and cells the options turn
            // off add none. At least one row is returned.
            foreach (var cell in Cells) if (Enabled(cell, shape)) rows = Mathf.Max(rows, cell.Row + 1);
            return rows;
        }

        // The lowest bag row below oldBase that holds anything.
        private static int BagNeed(Inventory inventory, int oldBase)
        {
            int rows = 0;
            // Returns one past the highest occupied row below oldBase; for example, items at y 0
            // and 3 give 4.
            foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.y < oldBase) rows = Mathf.Max(rows, item.m_gridPos.y + 1);
            return rows;
        }

        internal static bool Tidy(Player player, Inventory inventory, int target)
        {
            // Only shrinks toward a target below the current height, and only when CanTidy allows
            // it. True when every stack in those rows found a place.
            if (player == null || inventory == null || target < 1 || target >= inventory.GetHeight() || !CanTidy(player, inventory)) return false;
            return MakeRoom(player, inventory, target, inventory.GetHeight(), true, false) == 0;
        }

        private static bool CanTidy(Player player, Inventory inventory)
        {
            if (player == null || player != Player.m_localPlayer || player.GetInventory() != inventory || _loading || _dying || _arranging || _gui || _equipping > 0) return false;
            // With another slot mod loaded, only a bag this panel owns is tidied.
            if (ForeignSlots.Loaded && ReservedFrom(inventory) < 0) return false;
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
            // The player's "invrows" unique key must equal the current height; otherwise rows are
            // left as they are.
            if (!player.TryGetUniqueKeyValue("invrows", out var text) || !int.TryParse(text, out var reserved) || reserved != inventory.GetHeight()) return false;
            var gui = InventoryGui.instance;
            if (gui == null || DragItem != null && DragItem(gui) != null) return false;   // an item is in hand
            return true;
        }

        private static bool Worn(Player player, ItemDrop.ItemData item) => item.m_equipped || player.IsItemEquiped(item);

        // Clears the rows from `target` up to `oldBase` by topping up matching stacks and moving the rest
        // into empty cells below `target`. Returns how many stacks could not be placed, or -1 when there
        // was nothing to move; with `apply` false it only counts.
        private static int MakeRoom(Player player, Inventory inventory, int target, int oldBase, bool apply, bool panel)
        {
            // Items below target are the bag, and items from target up to oldBase are the ones to
            // clear. Any item without shared data stops the whole run with -1.
            int width = inventory.GetWidth();
            var slots = new List<ItemDrop.ItemData>(); var fromRows = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) return -1;
                if (item.m_gridPos.y < target) slots.Add(item);
                else if (item.m_gridPos.y < oldBase) fromRows.Add(item);
            }
            if (fromRows.Count == 0) return -1;

            // Cleared items are handled row by row, left to right.
            fromRows.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));

            var taken = new HashSet<ValueTuple<int, int>>(); var room = new Dictionary<ItemDrop.ItemData, int>(); var toppable = new List<ItemDrop.ItemData>();
            foreach (var item in slots)
            {
                taken.Add(new ValueTuple<int, int>(item.m_gridPos.x, item.m_gridPos.y));
                // Only non-full stacks in the bag can be topped up; room holds how many more each
                // stack takes.
                if (item.m_shared.m_maxStackSize > 1 && item.m_stack < item.m_shared.m_maxStackSize) { room[item] = item.m_shared.m_maxStackSize - item.m_stack; toppable.Add(item); }
            }
            var free = new List<Vector2i>();
            // Free cells are listed from the row just under target down to row 0, so moved stacks
            // land nearest the cleared rows first.
            for (int y = target - 1; y >= 0; y--) for (int x = 0; x < width; x++) if (!taken.Contains(new ValueTuple<int, int>(x, y))) free.Add(new Vector2i(x, y));

            var plan = new List<ValueTuple<ItemDrop.ItemData, ItemDrop.ItemData, int>>();   // what to do with how much, gathered before anything is moved
            // Planning first means a counting run with apply false changes nothing, and nothing
            // moves unless every stack has a place.
            var into = new Dictionary<ItemDrop.ItemData, Vector2i>(); int next = 0, stuck = 0;
            foreach (var item in fromRows)
            {
                int left = item.m_stack;
                // Worn items are never split; they can only move whole.
                bool stacks = item.m_shared.m_maxStackSize > 1 && !Worn(player, item);
                if (stacks) foreach (var part in toppable)
                {
                    if (left <= 0) break;
                    if (part == item || room[part] <= 0 || !part.IsSameType(item)) continue;
                    // For example, 30 arrows being cleared and a bag stack of 90 out of 100 give a
                    // step of 10 into that stack, leaving 20 to take a free cell.
                    int moved = Mathf.Min(room[part], left); room[part] -= moved; left -= moved; plan.Add(new ValueTuple<ItemDrop.ItemData, ItemDrop.ItemData, int>(item, part, moved));
                }
                if (left <= 0) continue;
                // When no free cell is left the stack counts as stuck, and any stuck stack returns
                // before anything moves.
                if (next >= free.Count) { stuck++; continue; }
                into[item] = free[next++]; plan.Add(new ValueTuple<ItemDrop.ItemData, ItemDrop.ItemData, int>(item, null, left));
                if (stacks && left < item.m_shared.m_maxStackSize) { room[item] = item.m_shared.m_maxStackSize - left; toppable.Add(item); }   // now part of what other stacks will settle into
            }
            if (stuck > 0 || !apply) return stuck;

            int moved_whole = 0, topped = 0;
            _arranging = true;
            try
            {
                foreach (var step in plan)
                {
                    var item = step.Item1; var part = step.Item2; int count = step.Item3;
                    // Each step is checked again, since an earlier top-up may have emptied or
                    // removed the item.
                    if (!inventory.ContainsItem(item) || item.m_stack <= 0) continue;
                    // A whole move only happens when the planned cell is still empty, and the
                    // moved item loses its panel mark.
                    if (part == null) { var spot = into[item]; if (inventory.GetItemAt(spot.x, spot.y) == null) { item.m_gridPos = spot; Release(item); moved_whole++; } }
                    else if (inventory.ContainsItem(part) && part.m_gridPos.y < target && part.IsSameType(item))
                    { int before = item.m_stack; inventory.MoveItemToThis(inventory, item, Mathf.Min(count, item.m_stack), part.m_gridPos.x, part.m_gridPos.y); if (!inventory.ContainsItem(item) || item.m_stack < before) topped++; }
                }
                Changed(inventory);
            }
            finally { _arranging = false; }

            // Anything still in the cleared rows makes the result that count, so the caller keeps
            // those rows.
            int left2 = 0;
            foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.y >= target && item.m_gridPos.y < oldBase) left2++;
            Plugin.Log.LogInfo("Equipment slots needed bag rows " + (target + 1) + " to " + oldBase + ", which held " + fromRows.Count + " item stack(s). CysaRa moved " + moved_whole + " into empty cells higher up and topped up matching stacks " + topped + " time(s). Nothing was dropped or unequipped." + (left2 > 0 ? " " + left2 + " stack(s) are still down there, so the slots wait." : ""));
            if (left2 > 0) return left2;
            if (!panel && !_toldReclaimed) { _toldReclaimed = true; Plugin.Log.LogInfo("Your bag was " + oldBase + " rows and should be " + target + ", so CysaRa reclaimed " + (oldBase - target) + " row(s) and moved " + moved_whole + " item stack(s) up plus " + topped + " stack top up(s). Nothing was dropped."); }
            // With panel set, the player is told room was made; otherwise the reclaim is logged
            // once.
            if (panel) player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("slots_room_made", fromRows.Count));
            return 0;
        }

        // Lays the cells out on the rows above `bag`. Items that kept their cell move with it; the rest
        // go to a spare gear cell or a free bag cell. Nothing moves unless everything has somewhere to go.
        private static bool Lay(Player player, Inventory inventory, int oldBase, int bag, List<ItemDrop.ItemData> slotItems)
        {
            int width = inventory.GetWidth();
            int rows = SlotRows(width);
            // The shape is built for this width, with Rows cut to what fits under MostRows. For
            // example, bag 8, MostRows 10 and 3 wanted rows give 2 and set _squeezed.
            Shape shape = Wants(width);
            shape.Rows = Mathf.Max(0, Mathf.Min(rows, MostRows - bag));
            _squeezed = rows > shape.Rows;
            int panelRows = shape.Rows;

            var place = new Dictionary<ItemDrop.ItemData, Vector2i>();
            // settled starts with every bag item below oldBase and grows with each chosen spot, so
            // no two items are given the same cell.
            var settled = Occupied(inventory, oldBase);
            var stowed = new List<ItemDrop.ItemData>();
            foreach (var item in slotItems)
            {
                // An item keeps its cell, now counted from the new base row bag, when that cell is
                // still enabled, still takes it and is not already taken.
                var cell = CellAt(item.m_gridPos.x, item.m_gridPos.y - oldBase);
                var where = cell != null ? new Vector2i(cell.X, bag + cell.Row) : new Vector2i(-1, -1);
                if (cell != null && Enabled(cell, shape) && Fits(cell, item, shape) && !settled.Contains(new ValueTuple<int, int>(where.x, where.y))) { place[item] = where; settled.Add(new ValueTuple<int, int>(where.x, where.y)); }
                else stowed.Add(item);
            }

            foreach (var item in stowed)
            {
                // Items without a cell try a free gear or spare utility cell first, then the free
                // bag cell nearest the panel.
                var spare = SpareGearCell(item, shape, bag, settled);
                var at = spare != null ? new Vector2i(spare.X, bag + spare.Row) : FreeCell(width, bag, false, settled);
                if (at.x < 0) return false;    // nowhere to go, so Arrange steps back
                place[item] = at; settled.Add(new ValueTuple<int, int>(at.x, at.y));
            }
            // rising is the new grid height. Any item that would end at or past it, moved or not,
            // cancels the layout before anything moves.
            int rising = bag + panelRows;
            foreach (var item in inventory.GetAllItems()) { var at = place.TryGetValue(item, out var chosen) ? chosen : item.m_gridPos; if (at.y >= rising) return false; }

            bool changed = false; _arranging = true;
            try
            {
                foreach (var pair in place) if (pair.Key.m_gridPos != pair.Value) { pair.Key.m_gridPos = pair.Value; changed = true; }
                _inventory = inventory; _base = bag;
                // Unlocks are only announced after the load grace period, and _lockedSeen is
                // updated at the same time.
                if (Progressive && _loadedAt >= 0f && Time.time - _loadedAt >= Grace)
                {
                    Opened(player, _lockedSeen, shape.Locked); _lockedSeen = shape.Locked;
                }
                _shape = shape;
                Mark(inventory); _roomNote = null;
                if (!_squeezed) { _saidWhy = null; _seen = -1f; }   // so that it is said once if the options change afterwards
                // The base row is saved under Key, so BaseRow and the next Arrange find the panel
                // rows without a live layout.
                player.m_customData[Key] = bag.ToString();
                // A different height goes through BagRows.Resize; an unchanged one only needs the
                // window redrawn.
                if (inventory.GetHeight() != rising)
                {
                    Plugin.Detail("The equipment panel sizes the bag from " + inventory.GetHeight() + " to " + rising + " rows: " + bag + " bag row(s), of which " + BagRows.Pockets(player) + " from Haldor's pockets, and " + panelRows + " panel row(s) of the " + rows + " it wants, limit " + MostRows + ".");
                    BagRows.Resize(player, rising);
                }
                else ApplyGuiRows(player);
                if (changed) Changed(inventory);
            }
            finally { _arranging = false; }
            // Dress runs after the layout is committed, so gear standing in gear cells is worn at
            // once.
            Dress(player); return true;
        }

        private static Cell SpareGearCell(ItemDrop.ItemData item, Shape shape, int bag, HashSet<ValueTuple<int, int>> taken)
        {
            // Checks gear and second-utility cells in Cells order that are enabled in the new
            // shape, take the item, and are free at the new base.
            foreach (var cell in Cells)
                if ((IsGear(cell) || Side(cell)) && Enabled(cell, shape) && Fits(cell, item, shape) && !taken.Contains(new ValueTuple<int, int>(cell.X, bag + cell.Row))) return cell;
            return null;
        }

        // The panel is not wanted: whatever it holds goes back to the bag's own rows and the window is
        // given its full bag again.
        private static void Unlay(Player player, Inventory inventory, int oldBase, int bag, List<ItemDrop.ItemData> slotItems)
        {
            // Forgets the layout first, but items stay put until Grace seconds after the panel
            // stopped being wanted, so a brief toggle moves nothing.
            Hide(player);
            if (_inactiveSince >= 0f && Time.time - _inactiveSince < Grace) return;
            int width = inventory.GetWidth();
            var taken = Occupied(inventory, bag);
            bool restored = false; int unreturned = 0;
            foreach (var item in slotItems)
            {
                if (item.m_gridPos.y < bag) continue;                                             // already where it belongs
                if (ForeignSlots.Loaded && !Mine(item)) continue;                                 // another mod's to put back
                // Consumables are placed from the top row down; everything else from the row next
                // to the panel upward.
                var spot = FreeCell(width, bag, item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable, taken);
                if (spot.x < 0) { unreturned++; continue; }                                       // the bag is too full; it keeps its place
                item.m_gridPos = spot; Release(item); taken.Add(new ValueTuple<int, int>(spot.x, spot.y)); restored = true;
            }
            int top = 0;
            // top is one past the highest item anywhere. The bag is only resized when no item
            // stands past the new height.
            foreach (var item in inventory.GetAllItems()) top = Mathf.Max(top, item.m_gridPos.y + 1);
            int height = Mathf.Clamp(Mathf.Max(bag, top), 1, MostRows);
            if (unreturned == 0) player.m_customData.Remove(Key);
            else player.m_customData[Key] = Mathf.Max(oldBase, bag).ToString();   // still needed next time
            _arranging = true;
            try
            {
                if (restored) Changed(inventory);
                if (inventory.GetHeight() != height && top <= height) BagRows.Resize(player, height);
            }
            finally { _arranging = false; }
            ApplyGuiRows(player);
        }

        private static void ApplyGuiRows(Player player)   // Arrange changes the bag outside the window's own updates, so the window is told
        {
            if (InventoryGui.instance == null || player == null || player.GetInventory() == null) return;
            bool owned = ReservedFrom(player.GetInventory()) >= 0;
            // When another slot mod is loaded and this panel owns nothing, the window is left to
            // that mod.
            if (!owned && ForeignSlots.Loaded) return;
            // The window shows only the bag rows while the panel owns the inventory and
            // EquipmentPanel.Down is false, and the whole grid otherwise. The size is only pushed
            // when it changed.
            int rows = owned && !EquipmentPanel.Down ? _base : player.GetInventory().GetHeight();
            if (rows == _guiRows) return;
            _guiRows = rows;
            InventoryGui.instance.SetInventorySize(rows);
        }

        internal static void RevealRows(Player player)
        {
            // Clearing the cached size forces the next apply to push it.
            _guiRows = -1;
            ApplyGuiRows(player);
        }

        // Puts on the gear standing in the gear cells, and puts worn gear back into its cell.
        internal static void Dress(Player player)
        {
            var inventory = player.GetInventory(); if (ReservedFrom(inventory) < 0 || player.IsDead()) return;
            bool changed = false;
            foreach (var cell in Cells)
            {
                if (!IsGear(cell) || !Enabled(cell)) continue;
                // Skips items already worn, queued to be worn, or in Off after a failed try, so a
                // refused item is not retried on every call.
                var item = ItemIn(cell); if (item == null || !Fits(cell, item) || item.m_equipped || player.IsItemEquiped(item) || Off.Contains(item) || player.IsEquipActionQueued(item)) continue;
                if (player.InAttack() || player.InDodge() || (player.IsSwimming() && !player.IsOnGround())) break;     // the game's own rule for changing gear
                if (!player.EquipItem(item, true)) Off.Add(item);
            }
            // Worn gear standing in the bag, or in a food, ammo, quick or misc cell, is moved to
            // its gear cell.
            foreach (var item in inventory.GetAllItems()) if (item.m_equipped && Astray(item) && player.IsItemEquiped(item) && Seat(player, inventory, item)) changed = true;
            // The second utility cell and the backpack cell hold items unworn, so anything worn
            // from them is taken off. _arranging keeps the unequip hook from moving it.
            var side = Find(Kind.Utility, 1); var sideWorn = side != null && Enabled(side) ? ItemIn(side) : null;
            if (sideWorn != null && player.IsItemEquiped(sideWorn) && !player.InAttack())
            {
                _arranging = true;
                try { player.UnequipItem(sideWorn, false); }
                finally { _arranging = false; }
            }
            var packWorn = PackItem();
            if (packWorn != null && player.IsItemEquiped(packWorn) && !player.InAttack())
            {
                _arranging = true;
                try { player.UnequipItem(packWorn, false); }
                finally { _arranging = false; }
            }
            // Off keeps only items still in the inventory and still standing in their gear cell,
            // so moving one out or back lets Dress try again.
            Off.RemoveWhere(item => !inventory.ContainsItem(item) || GearCellFor(item) == null || item.m_gridPos != PosOf(GearCellFor(item)));
            Mark(inventory);
            if (Restock(player, inventory)) changed = true;
            if (changed) Changed(inventory);
            SideUtility.Refresh(player);
        }

        // A stack used up from a food, ammo or quick cell is refilled from a matching stack in the bag.
        private static bool Restock(Player player, Inventory inventory)
        {
            // Refills need the option on, with no window drop, death or load in progress and no
            // item in hand.
            bool free = Refills && !_gui && !_dying && !_loading && (DragItem == null || InventoryGui.instance == null || DragItem(InventoryGui.instance) == null);
            bool changed = false;
            foreach (var cell in Cells)
            {
                if (cell.Slot >= Stocked.Length) continue;
                // Only enabled food, ammo and quick cells are watched.
                var at = (cell.Kind == Kind.Food || cell.Kind == Kind.Ammo || cell.Kind == Kind.Quick) && Enabled(cell) ? ItemIn(cell) : null;
                var was = Stocked[cell.Slot];
                // A cell is refilled only when it is empty and the stackable item last seen there
                // has left the inventory altogether. A stack merely moved elsewhere triggers
                // nothing.
                if (free && at == null && was?.m_shared != null && was.m_shared.m_maxStackSize > 1 && !inventory.ContainsItem(was))
                {
                    var found = BagMatch(inventory, was);
                    if (found != null && Fits(cell, found)) { found.m_gridPos = PosOf(cell); Claim(found, cell); at = found; changed = true; }
                }
                // Each cell's current stackable item is remembered for the next call; a single
                // item or an empty cell records null.
                Stocked[cell.Slot] = at?.m_shared != null && at.m_shared.m_maxStackSize > 1 ? at : null;
            }
            return changed;
        }

        // The same item in the bag, unworn and not a favourite; the smallest stack first.
        private static ItemDrop.ItemData BagMatch(Inventory inventory, ItemDrop.ItemData was)
        {
            ItemDrop.ItemData found = null;
            foreach (var part in inventory.GetAllItems())
                if (part?.m_shared != null && part.m_gridPos.y < _base && !part.m_equipped && part.m_shared.m_name == was.m_shared.m_name && part.m_quality == was.m_quality && part.m_worldLevel == was.m_worldLevel && !Favourites.Is(part))
                    if (found == null || part.m_stack < found.m_stack) found = part;
            return found;
        }

        internal static bool SwapIntoAmmoSlot(Player player, ItemDrop.ItemData next, ItemDrop.ItemData current)
        {
            var inventory = player?.GetInventory();
            // Only ammo from a bag row is swapped in, and only while the panel owns the inventory.
            if (next?.m_shared == null || ReservedFrom(inventory) < 0 || !inventory.ContainsItem(next) || next.m_gridPos.y >= _base) return false;
            var cells = new List<Cell>();
            foreach (var cell in Cells)
            {
                if (cell.Kind != Kind.Ammo || !Enabled(cell) || !Fits(cell, next)) continue;
                if (current != null && ItemIn(cell) == current) cells.Insert(0, cell); else cells.Add(cell);   // the cell the current ammo sits in comes first
            }
            foreach (var cell in cells)
            {
                var held = ItemIn(cell);
                // A cell is usable when it is empty or holds ammo of the same ammo type. That ammo
                // takes the incoming stack's bag spot and loses its mark.
                if (held != null && (held.m_shared == null || held.m_shared.m_ammoType != next.m_shared.m_ammoType)) continue;
                _arranging = true;
                try
                {
                    if (held != null) { held.m_gridPos = next.m_gridPos; Release(held); }
                    next.m_gridPos = PosOf(cell);
                    Claim(next, cell);
                    // Recorded in Stocked, so Restock treats the new stack as the cell's own.
                    Stocked[cell.Slot] = next;
                    Changed(inventory);
                }
                finally { _arranging = false; }
                return true;
            }
            return false;
        }

        // Moves a worn item into its gear cell, sending whatever stood there to where the item was.
        private static bool Seat(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            var cell = GearCellFor(item); if (cell == null || !Enabled(cell)) return false;
            var want = PosOf(cell); if (item.m_gridPos == want) return false;
            var there = inventory.GetItemAt(want.x, want.y);
            // Never displaces another worn item.
            if (there != null && (there.m_equipped || player.IsItemEquiped(there))) return false;
            if (there != null)
            {
                var back = item.m_gridPos;
                // The displaced item goes where the worn one stood if it may sit there, otherwise
                // to the free bag cell nearest the panel. With none free, nothing moves.
                if (!CanSit(inventory, back, there)) { back = FreeCell(inventory.GetWidth(), _base, false, Occupied(inventory, _base)); if (back.x < 0) return false; }
                there.m_gridPos = back; Release(there);
            }
            item.m_gridPos = want; Claim(item, cell);
            return true;
        }

        private static int BagCount(Inventory inventory, int rows)
        {
            int count = 0;
            // Counts item stacks in rows below `rows`, which is the number of taken bag cells.
            foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.y < rows) count++;
            return count;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        private static bool BagCellsOnly(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // Searches only the bag rows, with the caller's topFirst choice, and skips the
            // original method.
            int bag = ReservedFrom(__instance); if (bag < 0) return true;
            __result = FreeCell(__instance.GetWidth(), bag, topFirst, Occupied(__instance, bag));
            return false;
        }

        // Moving everything in: items go back to the cell they came from when it still takes them, else into the bag.
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "MoveAll")]
        private static bool OnlyFittingThingsIntoSlots(Inventory __instance, Inventory fromInventory)
        {
            int bag = ReservedFrom(__instance);
            if (bag < 0 || fromInventory == null || fromInventory == __instance) return true;
            var left = new List<ItemDrop.ItemData>();
            // Iterates over a copy, because every move changes the source inventory's list.
            foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            {
                var home = OwnCell(item);
                // Food, ammo, quick and backpack items first go back to their marked cell when it
                // is enabled, takes them and is empty.
                if (home != null && ReturnsHome(home) && Enabled(home) && Belongs(home, item) && __instance.GetItemAt(home.X, bag + home.Row) == null
                    && __instance.MoveItemToThis(fromInventory, item, item.m_stack, home.X, bag + home.Row) && !fromInventory.ContainsItem(item)) continue;
                // An item whose source position lies in the panel rows keeps that position only if
                // it is its marked cell, still enabled, still taking it, and empty; otherwise it
                // is added to the bag.
                if (item.m_gridPos.y >= bag)
                {
                    var cell = CellAt(item.m_gridPos.x, item.m_gridPos.y - bag);
                    if (cell == null || !Enabled(cell) || !Belongs(cell, item) || !WasIn(cell, item) || __instance.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != null) { left.Add(item); continue; }
                }
                // Other items try their source position. Anything that fails is added with AddItem
                // and removed from the source only if that succeeds.
                if (!__instance.MoveItemToThis(fromInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y) && fromInventory.ContainsItem(item)) left.Add(item);
            }
            foreach (var item in left) if (fromInventory.ContainsItem(item) && __instance.AddItem(item)) fromInventory.RemoveItem(item);
            // Both inventories are told they changed, and the original method is skipped.
            Changed(__instance);
            Changed(fromInventory);
            return false;
        }

        internal static bool ReturnsHome(Cell cell) => cell != null && (cell.Kind == Kind.Food || cell.Kind == Kind.Ammo || cell.Kind == Kind.Quick || cell.Kind == Kind.Backpack);

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        private static bool OnlyWhatFitsIntoSlots(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result) => SlotTakes(__instance, item, x, y, ref __result);

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
        private static bool OnlyWhatFitsIntoSlotsAt(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result) => SlotTakes(__instance, item, pos.x, pos.y, ref __result);

        private static bool SlotTakes(Inventory inventory, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            int bag = ReservedFrom(inventory);
            // Additions into bag rows, or into an inventory without a panel, are not touched. This
            // class's own moves, loading, and window drags (checked in CheckSlotDrop) pass
            // through.
            if (bag < 0 || y < bag || item?.m_shared == null || _arranging || _loading || _gui) return true;
            var cell = CellAt(x, y - bag);
            // A panel cell accepts only an item it takes while enabled; otherwise the add reports
            // false and the original is skipped.
            if (cell != null && Enabled(cell) && Fits(cell, item)) return true;
            __result = false;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        private static void EmptyBagCells(Inventory __instance, ref int __result) { int bag = ReservedFrom(__instance); if (bag >= 0) __result = bag * __instance.GetWidth() - BagCount(__instance, bag); }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        private static void HaveBagCell(Inventory __instance, ref bool __result) { int bag = ReservedFrom(__instance); if (bag >= 0) __result = BagCount(__instance, bag) < bag * __instance.GetWidth(); }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "CanAddItem", typeof(ItemDrop.ItemData), typeof(int))]
        private static void RoomInBag(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            int bag = ReservedFrom(__instance); if (bag < 0 || item?.m_shared == null) return;
            // A stack of zero or less means the item's whole stack.
            if (stack <= 0) stack = item.m_stack;
            int empty = Mathf.Max(0, bag * __instance.GetWidth() - BagCount(__instance, bag));
            // Room is the free space in matching stacks plus a full stack per empty bag cell; for
            // example, 20 + 2 × 50 = 120 fits a stack of up to 120.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + empty * item.m_shared.m_maxStackSize >= stack;
        }

        // Ammo in an ammo cell is used before ammo anywhere else.
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "GetAmmoItem")]
        private static void AmmoSlotFirst(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
        {
            // The panel's ammo replaces whatever the game picked when a cell holds the named ammo
            // type and, if one is given, the named prefab.
            var slot = SlotAmmo(__instance, ammoName, matchPrefabName);
            if (slot != null) __result = slot;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "GetAmmoItem")]
        private static void EquippedAmmoYieldsToSlot(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // Ammo the local player already draws from an ammo cell is kept. Otherwise a cell
            // holding the same ammo type wins, whatever its prefab.
            if (__result?.m_shared == null || __instance != Player.m_localPlayer || InAmmoCell(__instance.GetInventory(), __result)) return;
            var slot = SlotAmmo(__instance.GetInventory(), __result.m_shared.m_ammoType, null);
            if (slot != null) __result = slot;
        }

        private static bool InAmmoCell(Inventory inventory, ItemDrop.ItemData item)
        {
            int bag = ReservedFrom(inventory);
            if (bag < 0 || item == null || item.m_gridPos.y < bag) return false;
            var where = CellAt(item.m_gridPos.x, item.m_gridPos.y - bag);
            return where != null && where.Kind == Kind.Ammo && Enabled(where) && ItemIn(where) == item;
        }

        private static ItemDrop.ItemData SlotAmmo(Inventory inventory, string ammoName, string prefab)
        {
            // Cells are searched in Cells order, so the first ammo cell wins when both hold
            // matching ammo.
            if (string.IsNullOrEmpty(ammoName) || ReservedFrom(inventory) < 0) return null;
            foreach (var cell in Cells)
                if (cell.Kind == Kind.Ammo && Enabled(cell))
                {
                    var ammo = ItemIn(cell);
                    if (ammo?.m_shared != null && ammo.m_shared.m_ammoType == ammoName && Fits(cell, ammo) && (prefab == null || ammo.m_dropPrefab != null && ammo.m_dropPrefab.name == prefab)) return ammo;
                }
            return null;
        }

        // The player's grid is drawn with the bag's height only, so the panel's rows are left out of it.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void HideSlotRows(InventoryGrid __instance, out int __state)
        {
            // __state -1 means the height was not changed. Only the player's own grid in the
            // inventory window is shrunk, and only while EquipmentPanel.Down is false.
            __state = -1;
            if (GridInventory == null) return;
            var inventory = GridInventory(__instance); var bag = ReservedFrom(inventory);
            if (bag < 0 || InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid || EquipmentPanel.Down) return;   // only the player's own grid
            __state = inventory.GetHeight(); inventory.SetHeight(bag);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static Exception ShowSlotRowsAgain(InventoryGrid __instance, int __state, Exception __exception)
        {
            // Runs even when UpdateGui throws, so the inventory always gets its height back.
            if (__state > 0 && GridInventory != null) GridInventory(__instance)?.SetHeight(__state);
            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "SetInventorySize")]
        private static void BagRowsOnScreen(Player __instance)
        {
            // The new full height is cached as the drawn size, so ApplyGuiRows only pushes a size
            // when the panel's bag rows differ from it.
            if (__instance != Player.m_localPlayer || __instance.GetInventory() == null) return;
            _guiRows = __instance.GetInventory().GetHeight();
            ApplyGuiRows(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Load", typeof(ZPackage))]
        private static void LoadStarts()
        {
            // Resets everything tied to the previous character, so nothing learned about the old
            // bag is applied to the loaded one. _loadedAt starts the grace period that LockedMask
            // and Lay use.
            _loading = true;
            Forget();                                // the bag it learned anything about is not this one
            _loadedAt = Time.time;
            _lockedSeen = -1;
            System.Array.Clear(Stocked, 0, Stocked.Length);
            _swapFor = null; _swapRight = null; _swapLeft = null;
            SideUtility.Forget();
        }

        /// <summary>
        /// Clears the loading flag even when Load throws.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Player), "Load", typeof(ZPackage))]
        private static Exception LoadEnds(Exception __exception) { _loading = false; return __exception; }

        /// <summary>
        /// While the tombstone is being made, the panel's own moves, tidying, refills and equip
        /// hooks hold still.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static void DyingStarts() { _dying = true; }

        /// <summary>
        /// Afterwards Off and Stocked are cleared, so nothing from before the death is retried or
        /// refilled.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static Exception DyingEnds(Exception __exception) { _dying = false; Off.Clear(); System.Array.Clear(Stocked, 0, Stocked.Length); return __exception; }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void EquipStarts(Humanoid __instance, out bool __state)
        {
            // Only the local player's calls count, and __state tells the finalizer whether to
            // count down.
            __state = __instance != null && __instance == Player.m_localPlayer;
            if (__state) _equipping++;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void WornGoesToItsSlot(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item == null || !(__instance is Player player) || player != Player.m_localPlayer) return;
            Off.Remove(item);                // put on later, it gets its cell back
            // Items equipped during this class's own work, loading, death or a window drop are
            // left where they are.
            if (_gui || _loading || _dying || _arranging) return;
            var inventory = player.GetInventory();
            if (ReservedFrom(inventory) < 0 || !item.m_equipped || !inventory.ContainsItem(item) || !Seat(player, inventory, item)) return;
            Changed(inventory);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static Exception EquipEnds(bool __state, Exception __exception)
        {
            if (__state) _equipping = Mathf.Max(0, _equipping - 1);
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static void WasWorn(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Records whether the item was actually worn before the call, so the postfix acts only
            // on a real removal.
            __state = item != null && __instance != null && __instance == Player.m_localPlayer && __instance.IsItemEquiped(item);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static void TakenOffGoesToBag(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            // Skipped while an EquipItem call is still running, so an unequip made inside an equip
            // leaves seating to the equip postfix.
            if (!__state || item == null || item.m_equipped || _gui || _dying || _loading || _arranging || _equipping > 0) return;
            var inventory = __instance.GetInventory();
            if (ReservedFrom(inventory) < 0 || !inventory.ContainsItem(item)) return;
            var cell = GearCellFor(item);
            // Only an item taken off while standing in its own gear cell is moved out, to the free
            // bag cell nearest the panel.
            if (cell == null || item.m_gridPos != PosOf(cell)) return;
            var spot = FreeCell(inventory.GetWidth(), _base, false, Occupied(inventory, _base));
            if (spot.x < 0) { Off.Add(item); return; }   // no room: it stays in its cell
            item.m_gridPos = spot; Release(item); Changed(inventory);
        }

        // Refuses a drop onto a closed cell, or of an item that does not fit the cell.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static bool CheckSlotDrop(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, bool __runOriginal, out Drag __state)
        {
            // _gui is set before any early return and cleared by the finalizer, so the AddItem
            // patches let the window's own move through. When another prefix has already skipped
            // the original, nothing is checked.
            __state = null; _gui = true;

            if (!__runOriginal) return true;
            var player = Player.m_localPlayer; if (player == null || grid == null) return true;
            var inventory = player.GetInventory();
            int bag = ReservedFrom(inventory);
            var dragged = DragItem != null ? DragItem(__instance) : null;
            if (bag < 0 || dragged?.m_shared == null) return true;
            var from = DragInventory != null ? DragInventory(__instance) : null;
            // FromCell records, for the postfix, whether the drag started in the panel rows of the
            // player's inventory.
            __state = new Drag { Item = dragged, FromCell = from == inventory && dragged.m_gridPos.y >= bag };

            if (grid.GetInventory() == inventory && pos.y >= bag)
            {
                var cell = CellAt(pos.x, pos.y - bag);
                if (cell == null || !Enabled(cell)) { player.Message(MessageHud.MessageType.Center, ClosedWhy(cell)); return false; }
                if (!Fits(cell, dragged)) { player.Message(MessageHud.MessageType.Center, Loc.T("slots_wrong", Loc.T(cell.Label))); return false; }
            }

            // Taking from a cell: what would be swapped back into it must fit there too.
            if (__state.FromCell && item?.m_shared != null && item != dragged && DragAmount != null && WouldSwap(item, dragged, DragAmount(__instance)))
            {
                // wanted is the cell the dragged item left, and the item travelling back into it
                // must fit there.
                var wanted = CellAt(dragged.m_gridPos.x, dragged.m_gridPos.y - bag);
                if (wanted != null && !Fits(wanted, item)) { player.Message(MessageHud.MessageType.Center, Loc.T("slots_wrong", Loc.T(wanted.Label))); return false; }
            }
            return true;
        }

        private static bool WouldSwap(ItemDrop.ItemData target, ItemDrop.ItemData dragged, int amount)
        {
            if (dragged.m_stack != amount) return false;   // a split never trades places
            // Different items always trade places. The same item swaps only when qualities differ
            // on an item that has qualities, or when it does not stack. For example, all 20 arrows
            // dropped on 10 of the same arrows merge instead.
            if (target.m_shared.m_name != dragged.m_shared.m_name) return true;
            return dragged.m_shared.m_maxQuality > 1 && target.m_quality != dragged.m_quality || target.m_shared.m_maxStackSize == 1;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static void AfterSlotDrop(Drag __state)
        {
            var player = Player.m_localPlayer; if (player == null) return;
            var inventory = player.GetInventory(); int bag = ReservedFrom(inventory); if (bag < 0) return;
            var dragged = __state?.Item;
            // Worn gear dragged out of its cell into a bag row is taken off; Dress then puts on
            // whatever now stands in the gear cells.
            if (__state != null && __state.FromCell && dragged != null && inventory.ContainsItem(dragged) && dragged.m_gridPos.y < bag && GearCellFor(dragged) != null && player.IsItemEquiped(dragged)) player.UnequipItem(dragged, true);
            Dress(player);
        }

        /// <summary>
        /// Clears _gui even when OnSelectedItem throws.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static Exception SlotDropDone(Exception __exception) { _gui = false; return __exception; }

        // The food and quick slot keys, read after Player.Update.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void QuickFood(Player __instance)
        {
            // The finally block records timing on every return path. Any exception is logged once
            // and swallowed, so Player.Update carries on.
            long began = Timing.Begin();
            try
            {
                if (__instance != Player.m_localPlayer || Plugin.QuickFood1Key == null) return;

                if (_base < 0) { if (AnySlotKey() && KeysFree()) NoPanel(__instance); return; }   // a key pressed with no panel is worth saying something about
                var kind = Kind.Food; int slot = Pressed(Plugin.QuickFood1Key) ? 0 : Pressed(Plugin.QuickFood2Key) ? 1 : Pressed(Plugin.QuickFood3Key) ? 2 : -1;   // food first, then quick
                if (slot < 0) { kind = Kind.Quick; slot = QuickPressed(); }
                // The eat-all key only counts when no single cell key is pressed.
                bool every = slot < 0 && Pressed(EatFoodSlotsKey);
                if (slot < 0 && !every) return;
                // Keys do nothing while chat, the console, a menu, text input, the map or a text
                // viewer is open.
                if (!KeysFree()) return;
                if (every) { EatFoodSlots(__instance); return; }
                Use(__instance, kind, slot);
            }
            catch (Exception e)
            {
                if (!_keysFailed) { _keysFailed = true; Plugin.Log.LogError("Quick food keys tripped up. The game carries on, and this is only logged once. " + e); }
            }
            finally { Timing.Add(QuickFoodTiming, began); }
        }

        private static bool AnySlotKey() => Pressed(Plugin.QuickFood1Key) || Pressed(Plugin.QuickFood2Key) || Pressed(Plugin.QuickFood3Key) || Pressed(EatFoodSlotsKey) || QuickPressed() >= 0;

        /// <summary>
        /// Prefers the room note, then the last reason said, then a default that names the extra
        /// rows option.
        /// </summary>
        internal static string NoPanelWhy() => !string.IsNullOrEmpty(_roomNote) ? _roomNote : !string.IsNullOrEmpty(_saidWhy) ? _saidWhy : Loc.T("slots_keys_no_panel", SettingWords.Title("Extra inventory rows"));

        private static void NoPanel(Player player)
        {
            // Only for players with the option on locally, and at most once every 3 seconds.
            if (Plugin.EquipmentAndQuickSlots == null || !Plugin.EquipmentAndQuickSlots.LocalValue || Time.time - _noPanelSaid < 3f) return;
            _noPanelSaid = Time.time; player.Message(MessageHud.MessageType.Center, NoPanelWhy());
        }

        private static int QuickPressed()
        {
            var keys = QuickKeys;
            // The key entries are copied in on each call, so entries assigned after start-up are
            // picked up. The first pressed index wins.
            keys[0] = Quick1Key; keys[1] = Quick2Key; keys[2] = Quick3Key; keys[3] = Quick4Key; keys[4] = Quick5Key; keys[5] = Quick6Key;
            for (int i = 0; i < keys.Length; i++) if (Pressed(keys[i])) return i;
            return -1;
        }

        internal static ConfigEntry<KeyboardShortcut> KeyFor(Kind kind, int index)
        {
            if (kind == Kind.Food) return index == 0 ? Plugin.QuickFood1Key : index == 1 ? Plugin.QuickFood2Key : index == 2 ? Plugin.QuickFood3Key : null;
            if (kind != Kind.Quick) return null;
            var keys = new[] { Quick1Key, Quick2Key, Quick3Key, Quick4Key, Quick5Key, Quick6Key };
            // The unsigned cast turns a negative index into a large one, so it is rejected along
            // with indexes past the end.
            return (uint)index < keys.Length ? keys[index] : null;
        }

        private static bool Steady(Player player) => player != null && player == Player.m_localPlayer && !player.IsDead() && !player.InCutscene() && !player.IsTeleporting();

        internal static bool Use(Player player, Kind kind, int slot)
        {
            // Does nothing unless the player is the local one, alive, not in a cutscene or
            // teleport, and a panel is laid out.
            if (!Steady(player) || _base < 0 || _inventory == null) return false;
            var cell = Find(kind, slot); if (cell == null) return false;
            if (!Enabled(cell)) { player.Message(MessageHud.MessageType.Center, ClosedWhy(cell)); return false; }
            var food = ItemIn(cell);
            if (food == null)
            {
                // Slots are numbered from one in the message.
                player.Message(MessageHud.MessageType.Center, Loc.T(kind == Kind.Quick || AnyItemInQuickSlots ? "slots_quick_empty" : "slots_food_empty", slot + 1));
                return false;
            }
            // Swapping back applies only to handheld items in quick cells, and only when the
            // option is on.
            bool swaps = kind == Kind.Quick && SwapsBack && Handheld(food);
            bool restore = swaps && player.IsItemEquiped(food);
            if (swaps && !restore) { _swapFor = food; _swapRight = player.RightItem; _swapLeft = player.LeftItem; }   // remembered, so the hands can be put back later
            player.UseItem(_inventory, food, true);
            // When the used item was worn and is the remembered swap, and the use leaves it
            // unequipped, Rearm puts the earlier hands back on.
            if (swaps && restore && _swapFor == food && !player.IsItemEquiped(food)) Rearm(player);
            // Eating from a food cell may empty it, so a refill is tried at once rather than
            // waiting for Dress.
            if (kind == Kind.Food && Restock(player, _inventory)) Changed(_inventory);
            return true;
        }

        private static bool Handheld(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            var type = item.m_shared.m_itemType;
            return item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch;
        }

        // Puts back on what the hands held before the quick slot swapped them.
        private static void Rearm(Player player)
        {
            // The memory is cleared first, so a failed re-equip is not retried. Only items still
            // carried and not already worn are put back on.
            var right = _swapRight; var left = _swapLeft;
            _swapFor = null; _swapRight = null; _swapLeft = null;
            var inventory = player.GetInventory(); bool back = false;
            foreach (var held in new[] { right, left })
            {
                if (held?.m_shared == null || inventory == null || !inventory.ContainsItem(held) || player.IsItemEquiped(held)) continue;
                if (player.EquipItem(held, true)) back = true;
            }
            if (back)
            {
                // The message names the right-hand item, or the left-hand one when the right was
                // empty.
                var shown = right ?? left;
                string name = shown?.m_shared?.m_name ?? "";
                if (Localization.instance != null) name = Localization.instance.Localize(name);
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("slots_swapped_back", name));
            }
        }

        internal static int EatFoodSlots(Player player)
        {
            if (!Steady(player) || _base < 0 || _inventory == null) return 0;
            int eaten = 0; bool saw = false;
            foreach (var cell in Cells)
            {
                if (cell.Kind != Kind.Food || !Enabled(cell)) continue;
                var food = ItemIn(cell);
                if (food?.m_shared == null || food.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                saw = true;
                if (food.m_shared.m_food <= 0f && food.m_shared.m_foodStamina <= 0f && food.m_shared.m_foodEitr <= 0f) continue;   // not a food
                if (!player.CanEat(food, false)) continue;
                int before = food.m_stack;
                player.UseItem(_inventory, food, true);
                // A use counts as eating when the stack shrank or vanished.
                if (!_inventory.ContainsItem(food) || food.m_stack < before) eaten++;
            }
            if (eaten > 0 && Restock(player, _inventory)) Changed(_inventory);
            // With nothing eaten, slots_food_full is shown if any food cell held a consumable, and
            // slots_food_none otherwise.
            if (eaten == 0) player.Message(MessageHud.MessageType.Center, Loc.T(saw ? "slots_food_full" : "slots_food_none"));
            return eaten;
        }

        private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return false;
            // A shortcut with no main key never counts as pressed.
            var shortcut = entry.Value; return shortcut.MainKey != KeyCode.None && Shortcuts.Down(shortcut);
        }

        private static bool KeysFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()) return false;
            return !(TextViewer.instance != null && TextViewer.instance.IsVisible());
        }
    }
}
