using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>Bag rows past the game's own limit.
///
/// Pockets bought from a trader and a worn backpack add rows to the bag. A setting lifts the
/// game's limit of 9 rows, rows that still hold items are kept until they are empty, and a
/// character whose saved bag size grew past what it should have is set back once.
///
/// The inventory screen is scaled down to fit when the bag has more rows than the game's 9.</summary>
[HarmonyPatch]
internal static class BagRows
{
    /// <summary>The game's own number of rows.</summary>
    internal const int Game = 9;

    /// <summary>The most rows Bag rows past 9 can add on top of the game's 9.</summary>
    internal const int MostBeyond = 3;

    /// <summary>The most pocket rows that are counted.</summary>
    internal const int Hard = 12;

    private const int Vanilla = 4;

    private const string RowsKey = "invrows";

    private const string BaseKey = "MP_RowsBase";

    private const string QuickSlotsTrace = "eaqs_visible_rows";

    private const string SettledKey = "MP_RowsSettled";

    /// <summary>Whether the inventory screen is scaled down right now.</summary>
    private static bool _scaled;

    private static bool _toldForeign;

    /// <summary>The character whose saved bag size was already checked.</summary>
    private static Player _settled;

    /// <summary>How many resizes CysaRa itself has under way.</summary>
    private static int _own;

    /// <summary>The last short backpack warning, so it is only given once.</summary>
    private static string _toldShort;

    internal static bool OwnResize => _own > 0;

    internal static void Resize(Player player, int rows)
    {
        // While a slot mod is loaded, CysaRa does not resize the bag through this path.
        if (ForeignSlots.Loaded) return;
        // The count marks this resize as CysaRa's own for the prefix; the finally restores it
        // even when the game throws.
        _own++;
        try { player.SetInventorySize(rows); }
        finally { _own--; }
    }

    /// <summary>How many rows the setting allows beyond the game's 9.</summary>
    internal static int Beyond => Plugin.BagRowsBeyondNine != null
        ? Mathf.Clamp(Plugin.BagRowsBeyondNine.Value, 0, MostBeyond) : 0;

    /// <summary>How many rows the bag can hold in all.</summary>
    internal static int Most => Game + Beyond;

    /// <summary>Remembers the pockets a trader sells and how many rows each adds, once per key.</summary>
    internal static void Learn(Trader trader)
    {
        if (trader == null || trader.m_items == null) return;
        foreach (Trader.TradeItem item in trader.m_items)
        {
            if (!IsPocket(item) || string.IsNullOrEmpty(item.m_buyKey) || item.m_incrementAmount <= 0) continue;
            if (Pocket.ContainsKey(item.m_buyKey)) continue;
            Pocket[item.m_buyKey] = item.m_incrementAmount;
            Plugin.Log.LogInfo($"{trader.m_name} sells {item.m_buyKey}, which adds {item.m_incrementAmount} bag row(s), so CysaRa counts it with the other pocket rows.");
        }
    }

    /// <summary>A trade item is a pocket when it has no prefab and raises the game's row key.</summary>
    internal static bool IsPocket(Trader.TradeItem item) =>
        item != null && item.m_prefab == null && string.Equals(item.m_incrementKey, RowsKey, StringComparison.Ordinal);

    /// <summary>The rows the bag is planned at, warning once when a worn backpack's rows do not
    /// all fit.</summary>
    internal static int Plan(Player player, int rowsBase, int extra, int panel)
    {
        int backpack = Backpack.Rows(player);
        int worn = backpack > 0 ? Backpack.WornRow(player) : 0;
        int plan = RowMath.Bag(rowsBase, extra, Haldor(player), backpack, panel, worn, Most, out int fit);
        if (backpack <= fit)
        {
            _toldShort = null;
            return plan;
        }
        // Rows the panel holds: at least its own count, and one past the worn row so the
        // backpack's row is not covered.
        int reserved = panel > 0 ? Mathf.Max(panel, worn + 1) : 0;
        // The warning key joins every number shown, so a repeat is skipped until any of them
        // changes.
        string told = $"{backpack}/{fit}/{plan}/{reserved}/{Most}";
        if (_toldShort != told && player == Player.m_localPlayer)
        {
            _toldShort = told;
            // Rows the bag already takes beyond what the backpack may still add.
            int denied = plan - fit;
            Plugin.Log.LogWarning($"Your backpack could add {backpack} bag row(s) but has room for {fit}: the bag already takes {denied} of the {Most} rows allowed and the equipment panel keeps {reserved} of its own. CysaRa works this out once and holds it, so the bag does not grow and shrink. Lower Extra inventory rows, raise Bag rows past 9, or turn off the panel's lower slots to give the pack its rows.");
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("backpack_rows_short", backpack, fit, denied, Most, reserved));
        }
        return plan;
    }

    /// <summary>The rows the bought pockets add.</summary>
    internal static int Haldor(Player player)
    {
        if (player == null) return 0;
        int rows = 0;
        foreach (KeyValuePair<string, int> pocket in Pocket)
        {
            if (player.HaveUniqueKey(pocket.Key)) rows += pocket.Value;
        }
        // The clamp keeps the pocket rows at most Hard, however many keys are owned.
        return Mathf.Clamp(rows, 0, Hard);
    }

    /// <summary>The rows the bought pockets and a worn backpack add together.</summary>
    internal static int Pockets(Player player)
    {
        if (player == null) return 0;
        int rows = 0;
        foreach (KeyValuePair<string, int> pocket in Pocket)
        {
            if (player.HaveUniqueKey(pocket.Key)) rows += pocket.Value;
        }
        rows += Backpack.Rows(player);
        return Mathf.Clamp(rows, 0, Hard);
    }

    /// <summary>The rows CysaRa should hold the bag at, with one row less of the limit when the
    /// equipment panel takes its own.</summary>
    internal static int Want(int rowsBase, int extra, int pockets, bool slots) =>
        RowMath.Want(rowsBase, extra, pockets, slots ? Most - 1 : Most);

    /// <summary>A line that tells what CysaRa sees in the bag and what it plans.</summary>
    internal static string Seen(Player player)
    {
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null) return "no local bag";
        string gameKey = player.TryGetUniqueKeyValue(RowsKey, out string marked) ? marked : "unset";
        string saved = player.m_customData.TryGetValue(BaseKey, out string remembered) ? remembered : $"unset, so {Vanilla}";
        List<string> pockets = new List<string>();
        foreach (KeyValuePair<string, int> pocket in Pocket)
        {
            pockets.Add($"{pocket.Key} {(player.HaveUniqueKey(pocket.Key) ? "owned" : "not owned")} (+{pocket.Value})");
        }
        int extra = Plugin.ExtraInventoryRows == null ? 0 : Plugin.ExtraInventoryRows.Value;
        int pockets0 = Pockets(player);
        int planned = Planned(player, pockets0, out bool slots, out bool foreign);
        return $"bag {inventory.GetWidth()} x {inventory.GetHeight()}, game {RowsKey} {gameKey}, rows base {saved}, Extra inventory rows {extra} (used {Mathf.Clamp(extra, 0, EquipmentSlots.MostExtra)}), pockets {string.Join(", ", pockets)} so {pockets0} pocket row(s), equipment panel {(slots ? $"on, rows from {EquipmentSlots.BaseRow(player)}" : "off")}, another mod owns the rows {(foreign ? $"yes ({ForeignSlots.Others() ?? "unnamed"})" : "no")}, limit {Most} (Bag rows past 9 {Beyond}){(slots ? " less 1 for the panel" : "")}, so CysaRa plans {planned} bag row(s)";
    }

    /// <summary>The rows CysaRa would settle the bag at for the given pocket rows, from the
    /// saved rows base, Extra inventory rows and whether the equipment panel is on.</summary>
    internal static int Planned(Player player, int pockets, out bool slots, out bool foreign)
    {
        Inventory inventory = player.GetInventory();
        foreign = ForeignSlots.OwnsRows(player, inventory);
        slots = EquipmentSlots.Wanted && !foreign;
        int extra = Plugin.ExtraInventoryRows == null ? 0 : Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, EquipmentSlots.MostExtra);
        int rowsBase = Vanilla;
        if (player.m_customData.TryGetValue(BaseKey, out string saved) && int.TryParse(saved, out int parsed))
        {
            // A saved base outside 1 to 4 is clamped, so a broken value cannot push the bag past
            // the game's base.
            rowsBase = Mathf.Clamp(parsed, 1, Vanilla);
        }
        return Want(rowsBase, extra, pockets, slots);
    }

    /// <summary>The message for a pocket on sale: how many bag rows there will be when there is
    /// room, or why the pocket cannot add any once there is not.</summary>
    internal static string Note(Player player, Trader.TradeItem item, out bool blocked)
    {
        blocked = false;
        if (player == null || player.GetInventory() == null || !IsPocket(item)) return null;
        int pockets = Pockets(player);
        int rows = Planned(player, pockets, out bool slots, out bool foreign);
        if (foreign) return null;
        // A pocket with no amount is still treated as adding one row, so its note compares against
        // a real growth.
        int adding = Math.Max(1, item.m_incrementAmount);
        int after = Planned(player, pockets + adding, out slots, out foreign);
        // Shown only when the pocket would really raise the planned rows; at the limit the pocket
        // is marked blocked.
        if (after > rows) return Loc.T("pockets_adds", rows, after);
        blocked = true;
        string note = Loc.T(slots ? "pockets_full_slots" : "pockets_full", Most);
        return Beyond >= MostBeyond ? note : note + " " + Loc.T("pockets_raise");
    }

    private static readonly MethodInfo IntClamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(int), typeof(int), typeof(int) });

    private static readonly MethodInfo CeilingMethod = AccessTools.Method(typeof(BagRows), nameof(Ceiling));

    private static readonly Dictionary<string, int> Pocket = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "invslot1", 1 },
        { "invslot2", 1 },
    };

    /// <summary>The rows that still hold items past the height asked for, so the limit keeps them.
    /// Cleared at the start and end of every resize.</summary>
    private static int _need;

    /// <summary>The row limit that stands in for the game's 9: the game's 9 while another mod owns
    /// the rows, otherwise the setting's limit or the rows that still hold items.</summary>
    private static int Ceiling() => OtherRows() ? 9 : Mathf.Max(Most, _need);

    /// <summary>Whether another mod keeps its slots in the bag's rows, told once in the log.</summary>
    private static bool OtherRows()
    {
        string mod = ForeignSlots.Mod;
        if (mod == null) return false;
        if (!_toldForeign)
        {
            _toldForeign = true;
            Plugin.Log.LogInfo($"{mod} keeps its own slots in rows at the bottom of your bag, so CysaRa leaves the bag's height to the game and to that mod. While it is loaded CysaRa does not hold rows open for items, does not lift the game's limit of {Game} rows, and does not size the inventory screen.");
        }
        return true;
    }

    internal static void Settle(Player player, Inventory inventory)
    {
        if (player == null || inventory == null || player == _settled || player != Player.m_localPlayer || player.IsDead()) return;
        if (player.m_customData.ContainsKey(SettledKey)) { _settled = player; return; }
        bool foreign = ForeignSlots.Loaded;
        // Only a character with the quick slots trace and no equipment panel rows is trimmed, and
        // never while a mod owning rows is known; everything else is left untouched.
        if (ForeignSlots.RowMod != null || !foreign && (EquipmentSlots.Wanted || EquipmentSlots.BaseRow(player) >= 0 || !player.m_customData.ContainsKey(QuickSlotsTrace)))
        {
            return;
        }
        if (!player.TryGetUniqueKeyValue(RowsKey, out string raw) || !int.TryParse(raw, out int height)) return;
        // The bitwise | evaluates both sides, which is harmless here since the right side is a
        // plain bool.
        int expected = RowMath.Floor(Plugin.ExtraInventoryRows == null | foreign ? 0 : Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, EquipmentSlots.MostExtra), Pockets(player));
        if (height <= expected)
        {
            _settled = player;
            player.m_customData[SettledKey] = "1";
            return;
        }
        bool reading = foreign && ForeignSlots.ReadsQuickSlots(inventory);
        int quickSlots = 0;
        if (reading)
        {
            int bar = ForeignSlots.Bag(inventory);
            // Zero or int.MaxValue means the other mod's bar row could not be read, so the bag is
            // left as is rather than cut at a wrong row.
            if (bar < 1 || bar == int.MaxValue) return;
            quickSlots = RowMath.ForeignExtra(height, bar);
        }
        int newHeight = inventory.GetHeight();
        int moved = reading
            ? MoveDown(inventory, expected + quickSlots, height + quickSlots, item => !ForeignSlots.Owns(inventory, item))
            : MoveDown(inventory, expected, Mathf.Min(height, newHeight), item => true);
        int occupied = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null) continue;
            // Without the other mod, only items above the saved height count, since rows past it
            // are the ones being cut.
            if (reading ? !ForeignSlots.Owns(inventory, item) : item.m_gridPos.y < height) occupied = Mathf.Max(occupied, item.m_gridPos.y + 1);
        }
        _settled = player;
        int keep = RowMath.Settled(height, expected, occupied, quickSlots);
        if (keep > expected)
        {
            Plugin.Log.LogWarning($"This character's saved bag size had grown to {height} rows, past the {expected} that the game, Haldor's pockets and Extra inventory rows give, and the bag has no free cell left for what sits in the rows past {expected}. It keeps {keep} rows for now and tries again the next time you load in; free some bag space to let it finish.");
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("pockets_settle_wait", height, expected));
            // When every row still holds items the keep equals the saved height, so there is
            // nothing to cut and the check runs again on the next load.
            if (keep >= height) return;
        }
        else player.m_customData[SettledKey] = "1";
        string oldSource = foreign
            ? $"{ForeignSlots.Mod} is loaded, and CysaRa from 1.46.0 until 1.49.0 counted that mod's slot rows as bag rows and raised the size to keep them, which drew empty rows under the bag."
            : $"This character was played with Equipment and Quick Slots, and CysaRa from 1.46.0 until 1.49.0 raised the size to keep that mod's slot rows. The game keeps that size in the character after the mod is gone.";
        Plugin.Log.LogWarning($"This character's saved bag size had grown to {height} rows, past the {expected} that the game, Haldor's pockets and Extra inventory rows give. {oldSource} It is set back to {keep} rows. {(moved > 0 ? $"{moved} item stack(s) in the rows that went away were moved up into free bag cells." : "Nothing had to move.")} Nothing was dropped.");
        // With the other mod reading the quick slots the size goes through the game so that mod
        // moves its rows; otherwise rows are cut directly.
        if (reading) ResizeOnce(player, keep);
        else CutRows(player, inventory, keep, height);
        player.Message(MessageHud.MessageType.TopLeft, moved > 0 ? Loc.T("pockets_settled_moved", height, keep, moved) : Loc.T("pockets_settled", height, keep));
    }

    /// <summary>Resizes the bag as CysaRa's own change, also while another mod is loaded.</summary>
    private static void ResizeOnce(Player player, int rows)
    {
        _own++;
        try { player.SetInventorySize(rows); }
        finally { _own--; }
    }

    /// <summary>Trims the rows from the bottom and shrinks the size to match the settled rows.</summary>
    private static void CutRows(Player player, Inventory inventory, int target, int saved)
    {
        int rows = saved - target;
        int height = inventory.GetHeight();
        // Stops when the live grid is already shorter than the cut would need, so the height never
        // drops below the target.
        if (rows <= 0 || height - rows < target) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items past the saved height belong to rows kept below the bag and slide up by the
            // cut; e.g. saved 7, target 5: an item at row 8 moves to row 6.
            if (item != null && item.m_gridPos.y >= saved) item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y - rows);
        }
        inventory.SetHeight(height - rows);
        player.AddUniqueKeyValue(RowsKey, target.ToString());
        Changed?.Invoke(inventory, false, false);
        InventoryGui gui = InventoryGui.instance;
        if (gui != null) gui.SetInventorySize(height - rows);
    }

    /// <summary>
    /// Moves each movable stack in the rows from <paramref name="from"/> up to
    /// <paramref name="below"/> into the first free cell above <paramref name="from"/>, and stops
    /// once no free cell is left. Nothing is deleted.
    /// </summary>
    private static int MoveDown(Inventory inventory, int from, int below, Func<ItemDrop.ItemData, bool> movable)
    {
        int width = inventory.GetWidth();
        HashSet<(int, int)> taken = new HashSet<(int, int)>();
        List<ItemDrop.ItemData> sinking = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null) continue;
            // Every cell above from counts as taken once an item sits there, so moved stacks never
            // land on one another.
            if (item.m_gridPos.y < from) taken.Add((item.m_gridPos.x, item.m_gridPos.y));
            else if (item.m_gridPos.y < below && movable(item)) sinking.Add(item);
        }
        int moved = 0;
        foreach (ItemDrop.ItemData item in sinking)
        {
            Vector2i free = new Vector2i(-1, -1);
            for (int row = 0; row < from && free.x < 0; row++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!taken.Contains((x, row))) { free = new Vector2i(x, row); break; }
                }
            }
            // Stacks that find no free cell stay put, so nothing is dropped; the caller's row
            // count keeps them.
            if (free.x < 0) break;
            item.m_gridPos = free;
            taken.Add((free.x, free.y));
            moved++;
        }
        if (moved > 0) Changed?.Invoke(inventory, false, false);
        return moved;
    }

    /// <summary>Swaps the game's limit of 9 rows, where it is handed to Mathf.Clamp, for a call to
    /// <see cref="Ceiling"/>.</summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    private static IEnumerable<CodeInstruction> OurLimit(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        int done = 0;
        for (int i = 0; i + 1 < code.Count; i++)
        {
            // Only a literal 9 handed straight to the int overload of Mathf.Clamp is swapped, so
            // other uses of 9 in the method stay as they are; the call replaces the load in place,
            // so the stack still carries one int into Clamp.
            if (IntClamp != null && CeilingMethod != null && code[i].LoadsConstant(9L) && code[i + 1].Calls(IntClamp))
            {
                code[i].opcode = OpCodes.Call;
                code[i].operand = CeilingMethod;
                done++;
            }
        }
        if (done == 0) Plugin.Log.LogWarning("Bag rows past 9 found no row limit in the game's bag code, so bags stay at the game's own limit.");
        return code;
    }

    /// <summary>Keeps the rows that still hold items when the bag is asked to shrink, so nothing is
    /// dropped, and tells the player once per height.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    private static void KeepFilledRows(Player __instance, ref int rows)
    {
        // Cleared first so a height kept for an earlier resize never lifts the limit of this one.
        _need = 0;
        Inventory backpack = __instance != null ? __instance.GetInventory() : null;
        // While another mod owns the slot rows, the bag's height is left to the game and that mod.
        if (backpack == null || OtherRows()) return;
        int below = 0;
        int ours = 0;
        foreach (ItemDrop.ItemData item in backpack.GetAllItems())
        {
            if (item == null) continue;
            if (EquipmentSlots.Ours(__instance, item)) ours = Mathf.Max(ours, item.m_gridPos.y + 1);
            else below = Mathf.Max(below, item.m_gridPos.y + 1);
        }
        int fit = Mathf.Clamp(rows, 0, Most);
        // Only on CysaRa's own resize, and only when just the panel's slots sit past the new
        // height, are those slots stepped out of the rows, so a shrink is not held open by the
        // panel alone.
        if (ours > fit && below <= fit && OwnResize) ours = EquipmentSlots.StepOutOfRows(__instance, backpack, fit);
        int need = Math.Max(below, ours);
        if (need <= fit) return;
        _need = need;
        if (_toldKept != need)
        {
            _toldKept = need;
            Plugin.Log.LogWarning($"Your bag was asked to hold {fit} rows, but items sit down to row {need}, so it keeps {need} rows and nothing is dropped. A row goes away only once it is empty. The limit here is {Most} rows, set by Bag rows past 9.");
            if (__instance == Player.m_localPlayer)
            {
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.T("pockets_kept", need, Most));
            }
        }
        // The limit was already swapped for Ceiling, which reads _need, so the game's own clamp
        // lets this height through; _need is cleared again in the finalizer.
        rows = RowMath.Kept(rows, need, Most);
    }

    /// <summary>Clears the captured value when Player stopped early too, so nothing later reads a
    /// stale height.</summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    private static Exception LimitDone(Exception __exception)
    {
        // A finalizer runs even when SetInventorySize throws or a prefix skips it, so _need cannot
        // leak into a later resize.
        _need = 0;
        return __exception;
    }

    private static RectTransform GridRect(InventoryGui gui) => gui != null && gui.m_playerGrid != null
        ? gui.m_playerGrid.transform as RectTransform : null;

    /// <summary>
    /// Puts the grid back where it sat before the last resize when nothing has moved it since, so
    /// the grid reads the same at every size. The first time for a screen, and whenever the rect is
    /// no longer where the last resize left it, the rect as it stands becomes the start instead.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetInventorySize))]
    private static void GridFromStart(InventoryGui __instance)
    {
        RectTransform rect = GridRect(__instance);
        if (rect == null) return;
        // A new screen, or the first resize, takes the rect as it stands as the start and restores
        // nothing.
        if (_gridFor != __instance)
        {
            _gridFor = __instance;
            _gridMin = rect.offsetMin;
            _gridMax = rect.offsetMax;
            _gridSettled = false;
            return;
        }
        if (!_gridSettled) return;
        // A rect that moved since the last settled resize was moved by someone else, so its new
        // place becomes the start.
        if (rect.offsetMin != _gridMinAfter || rect.offsetMax != _gridMaxAfter)
        {
            _gridMin = rect.offsetMin;
            _gridMax = rect.offsetMax;
            return;
        }
        rect.offsetMin = _gridMin;
        rect.offsetMax = _gridMax;
    }

    /// <summary>Reads where the grid was left once the size has settled, tells once in the log when
    /// another mod moved it, and remembers the settled rect so the next resize can tell who moved it.</summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetInventorySize))]
    private static void GridAfter(InventoryGui __instance)
    {
        RectTransform rect = GridRect(__instance);
        if (rect == null || _gridFor != __instance) return;
        if (!_toldGrid && (rect.offsetMin != _gridMin || rect.offsetMax != _gridMax))
        {
            _toldGrid = true;
            Plugin.Log.LogInfo("Another mod moves the bag grid when the bag changes size, so CysaRa starts the grid from where it first sat before every resize. The bag looks the same after a backpack change as after a fresh load.");
        }
        _gridMinAfter = rect.offsetMin;
        _gridMaxAfter = rect.offsetMax;
        _gridSettled = true;
    }

    /// <summary>The rows the inventory screen was last sized for.</summary>
    private static int _guiRows = -1;

    private static readonly Action<Inventory, bool, bool> Changed =
        SafeAccess.Call<Action<Inventory, bool, bool>>(typeof(Inventory), "Changed", typeof(bool), typeof(bool));

    private static readonly AccessTools.FieldRef<InventoryGui, float> PanelBase = SafeAccess.FieldRef<InventoryGui, float>("m_playerHeight");

    private static readonly AccessTools.FieldRef<InventoryGui, float> RowHeight = SafeAccess.FieldRef<InventoryGui, float>("m_invGridHeight");

    private static readonly Vector3[] FitCorners = new Vector3[4];

    /// <summary>The height the bag was last kept at for its items, so the warning is only given
    /// once per height.</summary>
    private static int _toldKept = -1;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetInventorySize))]
    private static void GuiRows(InventoryGui __instance, int rows)
    {
        _guiRows = rows;
        Fit(__instance);
    }

    /// <summary>Fits the panel again when a chest's grid is updated under it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static void KeepChestInView(InventoryGui __instance) => Fit(__instance);

    private static int ShownRows(InventoryGui gui, RectTransform panel)
    {
        if (PanelBase == null || RowHeight == null) return _guiRows;
        float rows = RowHeight(gui);
        if (rows < 1f) return _guiRows;
        // Rows read back from the panel height: the game's base of 4 plus each extra row's height;
        // e.g. 200 extra units at 40 per row gives 9.
        return 4 + Mathf.RoundToInt((panel.sizeDelta.y - PanelBase(gui)) / rows);
    }

    /// <summary>
    /// Shrinks the player panel so the bag, and an open chest under it, fit on the screen, down to
    /// half size at most, and puts it back to full size once the bag has the game's 9 rows or fewer.
    /// </summary>
    private static void Fit(InventoryGui gui)
    {
        RectTransform panel = gui != null ? gui.m_player : null;
        if (panel == null) return;
        int shown = ShownRows(gui, panel);
        // Once shown at 9 rows or fewer and not scaled, the panel is left alone so other scaling
        // is not undone.
        if (shown <= Game && !_scaled) return;
        float target = 1f;
        if (shown > Game)
        {
            RectTransform parent = panel.parent as RectTransform;
            if (parent != null)
            {
                Rect room = PanelScale.Room(parent);
                panel.GetWorldCorners(FitCorners);
                // The room from the panel's top edge down to the bottom of the screen, against the
                // height of its content, counting an open chest's grid.
                float bottom = parent.InverseTransformPoint(FitCorners[1]).y;
                Rect rect = panel.rect;
                float top = rect.yMin;
                RectTransform container = gui.m_container;
                if (container != null && container.gameObject.activeSelf)
                {
                    container.GetWorldCorners(FitCorners);
                    // Corner 0 is the bottom left of the chest grid, which can reach below the
                    // panel itself.
                    top = Mathf.Min(top, panel.InverseTransformPoint(FitCorners[0]).y);
                }
                float content = rect.yMax - top;
                float available = bottom - room.yMin - Margin;
                if (content > 1f && available > 1f && content > available)
                {
                    // Never below half size; e.g. 600 units of room for 800 of content gives 0.75.
                    target = Mathf.Clamp(available / content, 0.5f, 1f);
                }
            }
        }
        // Writes the scale only when it changed, so a redraw each update is not forced.
        if (Mathf.Abs(panel.localScale.x - target) > 0.001f || Mathf.Abs(panel.localScale.y - target) > 0.001f)
        {
            panel.localScale = new Vector3(target, target, 1f);
        }
        _scaled = target < 1f;
    }

    /// <summary>Room kept between the panel's content and the bottom of the screen.</summary>
    private const float Margin = 8f;

    /// <summary>The screen whose grid rect is remembered, and that rect as it sat before resizes.</summary>
    private static InventoryGui _gridFor;

    private static Vector2 _gridMin;

    private static Vector2 _gridMax;

    /// <summary>Whether the rect has settled after a resize of the current screen.</summary>
    private static bool _gridSettled;

    private static Vector2 _gridMinAfter;

    private static Vector2 _gridMaxAfter;

    private static bool _toldGrid;
}
