using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// Checks for item-safe. A character is filled with items in rows past 9 and CysaRa items,
/// saved through Player.Save, and the saved data is loaded into a stand-in player twice: once
/// with item-safe held back, to see what the game alone would keep, and once with it running,
/// where every item must come back exactly: same prefab, same stack, same cell, same worn flag.
internal static class PilotItemSafe
{
    private const string S = "itemsafe";
    private const string Section = "9 - Crafting and inventory", Beyond = "Bag rows past 9";
    private const string PanelAllowed = "Equipment and quick slots allowed";
    private const string Filler = "Wood";

    /// Value the server held before a check, to put back over the wire afterwards.
    private static object _beyondWas, _panelWas, _keepWas, _chestWas;

    /// ZNetView's static switch that keeps a new object's net view from initialising.
    private static readonly AccessTools.FieldRef<bool> ForceDisableInit = SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        yield return t.Run(S, "rows past 9 and CysaRa items leave the saved bag, a game without CysaRa never sees them, and a reload puts every one back in its cell and still worn", RoundTrip, 180f);
        yield return t.Run(S, "with Bag rows past 9 turned off the bag keeps every row and the reload still brings everything back", SlotsOff, 180f);
        yield return t.Run(S, "mp_itemsafe chest puts what the game cannot hold in a chest at your feet and keeps CysaRa items in the store", Rescue, 180f);
        yield return t.Run(S, "Rows that go away empty into a chest moves the leftovers of a lowered Bag rows past 9 into a chest after the wait", AutoChest, 180f);
        yield return t.Run(S, "an item waiting in the store comes back on its own once the bag has a free cell", Waiting, 120f);
    }

    /// A CysaRa item from the ObjectDB: a material if there is one, else the first that cannot be equipped.
    internal static string BoundPrefab()
    {
        if (ObjectDB.instance == null) return null;
        string other = null;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null || !ItemSafe.BoundName(prefab.name)) continue;
            if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return prefab.name;
            if (other == null && !drop.m_itemData.IsEquipable()) other = prefab.name;
        }
        return other;
    }

    /// An item at a chosen cell, wherever the grid is at the moment.
    private static ItemDrop.ItemData Put(Inventory bag, string prefab, int x, int y, int stack)
    {
        ItemDrop.ItemData item = PilotKit.Make(prefab, 1);
        if (item == null) return null;
        // Stacks are clamped to 1..max stack; a max of 0 still allows 1, so a stack of 20 on a
        // one-per-stack prefab becomes 1.
        item.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_gridPos = new Vector2i(x, y);
        // Added to the item list directly rather than through the add methods, so the item stays
        // at exactly this cell even past the current grid height.
        bag.GetAllItems().Add(item);
        return item;
    }

    /// Remembers the settings the checks change, sets them for the check and empties the bag.
    internal static IEnumerator Setup(TestPilot.Check c, int beyond)
    {
        _beyondWas = PilotKit.CfgGet(Section, Beyond);
        _panelWas = PilotKit.CfgGet(Section, PanelAllowed);
        _keepWas = PilotKit.CfgGet(Section, "Keep items safe without CysaRa");
        _chestWas = PilotKit.CfgGet(Section, "Rows that go away empty into a chest");
        PilotKit.Cfg(Section, "Keep items safe without CysaRa", true);
        yield return PilotKit.ServerCfg(Section, PanelAllowed, false, () => !EquipmentSlots.Allowed, c);
        yield return PilotKit.ServerCfg(Section, "Rows that go away empty into a chest", false, () => ItemSafe.EmptyIntoChest == null || !ItemSafe.EmptyIntoChest.Value, c);
        // Waiting for BagRows.Most to equal 9 + beyond means the server value has reached this
        // client before the bag is filled.
        yield return PilotKit.ServerCfg(Section, Beyond, beyond, () => BagRows.Most == 9 + beyond, c);
        PilotKit.ClearBag();
        // The store key is dropped so a left-over store from an earlier check cannot be restored
        // into this one.
        PilotKit.Me.m_customData.Remove("MP_ItemSafe");
        yield return PilotKit.Seconds(1.5f);
    }

    internal static IEnumerator Cleanup(TestPilot.Check c)
    {
        // AutoChest shortens AutoWait to 3 s; it is put back to 30 here so a failed check does not
        // leave the short wait in play.
        ItemSafe.AutoWait = 30f;
        ItemSafe.Hold = false;
        PilotKit.ClearBag();
        PilotKit.Me.m_customData.Remove("MP_ItemSafe");
        BagRows.Resize(PilotKit.Me, 4);
        // A null remembered value means the setting was not read, so it is left as the check set
        // it rather than overwritten.
        if (_keepWas != null) PilotKit.Cfg(Section, "Keep items safe without CysaRa", _keepWas);
        if (_chestWas != null) yield return PilotKit.ServerCfg(Section, "Rows that go away empty into a chest", _chestWas, () => true, null);
        if (_beyondWas != null) yield return PilotKit.ServerCfg(Section, Beyond, _beyondWas, () => true, null);
        if (_panelWas != null) yield return PilotKit.ServerCfg(Section, PanelAllowed, _panelWas, () => true, null);
        // The bag's rows are recomputed after the settings return, before the next check starts
        // from them.
        InventoryRows.Now();
        yield return PilotKit.Seconds(1.5f);
    }

    /// Filler across the first nine rows (one cell kept for a CysaRa item), a few items in
    /// rows 10 to 12 with a helmet worn if asked, and a second CysaRa item past row 9.
    internal static List<Kept> Fill(TestPilot.Check c, bool wear, out string bound)
    {
        Player p = PilotKit.Me;
        Inventory bag = PilotKit.Bag;
        bound = BoundPrefab();
        c.Put("bound_prefab", bound ?? "none");
        // Nine rows of eight cells are filled so the bag has no free cell in the rows the game
        // keeps; 6,2 is skipped only when a CysaRa prefab exists to go there.
        for (int y = 0; y < 9; y++)
            for (int x = 0; x < 8; x++)
                if (bound == null || x != 6 || y != 2) Put(bag, Filler, x, y, 10);
        if (bound != null) Put(bag, bound, 6, 2, 1);
        Put(bag, "Stone", 0, 9, 20);
        Put(bag, "AxeStone", 1, 9, 1);
        Put(bag, "ArrowFlint", 2, 10, 30);
        ItemDrop.ItemData helmet = Put(bag, "HelmetLeather", 3, 11, 1);
        if (bound != null) Put(bag, bound, 5, 11, 1);
        // Items are placed straight into the item list, so the grid is resized afterwards to 12
        // rows to cover the cells already used up to y = 11.
        BagRows.Resize(p, 12);
        // The helmet is worn only after the resize so that equipping finds it inside the grid.
        if (wear && helmet != null) p.EquipItem(helmet, false);
        // The snapshot is taken after equipping so Worn records the helmet as worn.
        return Snap(bag);
    }

    internal sealed class Kept { internal string Name; internal int Stack, Quality, X, Y; internal bool Worn, Bound; }

    /// Snapshot of what is in a bag, written as plain values.
    internal static List<Kept> Snap(Inventory bag)
    {
        List<Kept> all = new List<Kept>();
        foreach (ItemDrop.ItemData item in bag.GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            all.Add(new Kept { Name = item.m_dropPrefab.name, Stack = item.m_stack, Quality = item.m_quality, X = item.m_gridPos.x, Y = item.m_gridPos.y, Worn = item.m_equipped, Bound = ItemSafe.Bound(item) });
        }
        return all;
    }

    /// Count of snapped items not found as they were in a bag; first describes the first of them.
    internal static int Missing(List<Kept> want, Inventory bag, bool checkWorn, out string first)
    {
        first = "";
        int missing = 0;
        foreach (Kept w in want)
        {
            ItemDrop.ItemData item = bag.GetItemAt(w.X, w.Y);
            if (item?.m_dropPrefab != null && item.m_dropPrefab.name == w.Name && item.m_stack == w.Stack && item.m_quality == w.Quality && (!checkWorn || item.m_equipped == w.Worn)) continue;
            missing++;
            if (first.Length == 0) first = w.Name + " x" + w.Stack + " at " + w.X + "," + w.Y + (item == null ? " is gone" : " is now " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?") + " x" + item.m_stack + " worn " + item.m_equipped);
        }
        return missing;
    }

    /// How many snapped items the save should set aside: CysaRa items and those the game cannot hold.
    internal static int Expected(List<Kept> want)
    {
        int expected = 0;
        foreach (Kept w in want) if (w.Bound || !ItemSafeMath.GameHolds(w.X, w.Y, 9)) expected++;
        return expected;
    }

    /// A copy of the player prefab far below the tester, made with net view init switched off,
    /// for Player.Load to fill. Drop destroys it.
    internal static Player Preview()
    {
        GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
        if (prefab == null || ForceDisableInit == null) return null;
        bool was = ForceDisableInit();
        GameObject go;
        // The switch is static and shared by every object spawned meanwhile, so it is set only
        // around this one Instantiate and put back in finally even if Instantiate throws. The copy
        // lands 400 units below the tester so it cannot collide with or be seen near the live
        // character.
        try { ForceDisableInit() = true; go = Object.Instantiate(prefab, PilotKit.Me.transform.position + Vector3.down * 400f, Quaternion.identity); }
        finally { ForceDisableInit() = was; }
        Player preview = go.GetComponent<Player>();
        // A prefab without a Player component leaves a stray object behind unless it is destroyed
        // here; callers treat null as "no stand in player".
        if (preview == null) Object.DestroyImmediate(go);
        return preview;
    }

    internal static void Drop(Player look)
    {
        if (look != null) Object.DestroyImmediate(look.gameObject);
    }

    /// What the game itself would put in the character if it never heard of CysaRa: the
    /// loader's bag examined after Load with the restore held back.
    private static bool VanillaView(TestPilot.Check c, byte[] saved, int expected, string tag)
    {
        Player look = Preview();
        if (!c.Expect(look != null, tag + ": no stand in player to load the save into")) return false;
        try
        {
            // Hold keeps item-safe from restoring the store during this Load, so the bag shows
            // only what the game itself keeps. It is cleared again right after Load and once more
            // in finally, because a throwing Load would otherwise leave every later load held
            // back.
            ItemSafe.Hold = true;
            look.Load(new ZPackage(saved));
            ItemSafe.Hold = false;
            int far = 0, bound = 0;
            foreach (ItemDrop.ItemData item in look.GetInventory().GetAllItems())
            {
                if (!ItemSafeMath.GameHolds(item.m_gridPos.x, item.m_gridPos.y, 9)) far++;
                if (ItemSafe.Bound(item)) bound++;
            }
            // Counts the entries packed under the store key with the same "1" separator that
            // Waiting uses in Join; no key means nothing was set aside.
            int stored = look.m_customData.TryGetValue("MP_ItemSafe", out string value) ? ItemSafeMath.Split(value, "1").Count : 0;
            c.Put(tag + "_vanilla_items", look.GetInventory().GetAllItems().Count);
            c.Put(tag + "_vanilla_far", far);
            c.Put(tag + "_vanilla_bound", bound);
            c.Put(tag + "_stored", stored);
            c.Expect(far == 0, tag + ": the saved bag still has " + far + " item(s) the game would drop");
            c.Expect(bound == 0, tag + ": the saved bag still has " + bound + " CysaRa item(s) the game would delete");
            return c.Expect(stored == expected, tag + ": the store holds " + stored + " item(s), wanted " + expected);
        }
        finally { ItemSafe.Hold = false; Drop(look); }
    }

    /// The same save loaded with item-safe running: every snapped item must be back as it was.
    private static bool ModView(TestPilot.Check c, byte[] saved, List<Kept> want, string tag)
    {
        Player look = Preview();
        if (!c.Expect(look != null, tag + ": no stand in player to load the save into")) return false;
        try
        {
            look.Load(new ZPackage(saved));
            int missing = Missing(want, look.GetInventory(), true, out string first);
            c.Put(tag + "_back_items", look.GetInventory().GetAllItems().Count);
            c.Put(tag + "_restored", ItemSafe.LastBack);
            c.Put(tag + "_missing", missing);
            c.Expect(missing == 0, tag + ": " + missing + " item(s) did not come back as they were, first " + first);
            // After a load with room for everything the store key must be gone, so a leftover key
            // means items would be restored twice or kept waiting.
            c.Expect(!look.m_customData.ContainsKey("MP_ItemSafe"), tag + ": the store still holds items after a load with room for all of them");
            foreach (ItemDrop.ItemData item in look.GetInventory().GetAllItems())
                if (item.m_equipped) c.Expect(look.IsItemEquiped(item), tag + ": " + item.m_dropPrefab.name + " came back marked worn but is not worn");
            return missing == 0;
        }
        finally { Drop(look); }
    }

    /// Saves the live character; the live bag and its custom data must come out of it unchanged.
    internal static byte[] Save(TestPilot.Check c, List<Kept> want, string tag)
    {
        Player p = PilotKit.Me;
        ZPackage package = new ZPackage();
        p.Save(package);
        // Save must strip only the written package: the live bag is compared against the snapshot
        // taken before saving, worn flags included.
        int missing = Missing(want, PilotKit.Bag, true, out string first);
        c.Put(tag + "_stripped", ItemSafe.LastStripped);
        c.Expect(missing == 0, tag + ": saving changed the live bag, first " + first);
        c.Expect(!p.m_customData.ContainsKey("MP_ItemSafe"), tag + ": the store key stayed in the live character after saving");
        return package.GetArray();
    }

    private static IEnumerator RoundTrip(TestPilot.Check c)
    {
        yield return Setup(c, 3);
        List<Kept> want = Fill(c, true, out string bound);
        yield return PilotKit.Seconds(2.5f);
        c.Put("bag_rows", PilotKit.Bag.GetHeight());
        string first;
        int missing = Missing(want, PilotKit.Bag, true, out first);
        c.Expect(missing == 0, "CysaRa moved or dropped items before the save, first " + first);
        byte[] saved = Save(c, want, "full");
        // Worked number with a CysaRa item found: Stone, AxeStone, ArrowFlint, HelmetLeather
        // and the second CysaRa item sit past row 9, plus the CysaRa item at 6,2, giving
        // 6. Without one it is 4, as long as GameHolds treats rows 9 and up as outside 9 rows.
        c.Expect(ItemSafe.LastStripped == Expected(want), "the save set aside " + ItemSafe.LastStripped + " item(s), wanted " + Expected(want));
        VanillaView(c, saved, Expected(want), "full");
        // One frame between the two loads lets anything the first Preview left behind finish being
        // destroyed before the second is built.
        yield return null;
        ModView(c, saved, want, "full");
        InventoryRows.Now();
        yield return PilotKit.Seconds(1.5f);
        if (bound == null) c.Note("no CysaRa item prefab was found, so only the rows past 9 were checked");
        yield return Cleanup(c);
    }

    private static IEnumerator SlotsOff(TestPilot.Check c)
    {
        yield return Setup(c, 3);
        List<Kept> want = Fill(c, true, out _);
        yield return PilotKit.Seconds(2f);
        yield return PilotKit.ServerCfg(Section, Beyond, 0, () => BagRows.Most == 9, c);
        InventoryRows.Now();
        yield return PilotKit.Seconds(3f);
        c.Put("bag_rows_after_off", PilotKit.Bag.GetHeight());
        string first;
        int missing = Missing(want, PilotKit.Bag, true, out first);
        c.Expect(missing == 0, "turning Bag rows past 9 off moved or dropped " + missing + " item(s), first " + first);
        // Rows 10 to 12 still hold items, so with the setting off the bag must keep at least 12
        // rows rather than cut to 9.
        c.Expect(PilotKit.Bag.GetHeight() >= 12, "the bag let go of rows that still hold items");
        byte[] saved = Save(c, want, "off");
        VanillaView(c, saved, Expected(want), "off");
        yield return null;
        ModView(c, saved, want, "off");
        InventoryRows.Now();
        yield return PilotKit.Seconds(1.5f);
        yield return Cleanup(c);
    }

    private static Container ChestNear(Vector3 at)
    {
        foreach (TombStone chest in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            if (chest != null && ItemSafe.IsChest(chest) && Vector3.Distance(chest.transform.position, at) < 8f)
                return chest.GetComponent<Container>();
        return null;
    }

    private static IEnumerator Rescue(TestPilot.Check c)
    {
        yield return Setup(c, 3);
        List<Kept> want = Fill(c, true, out string bound);
        yield return PilotKit.Seconds(2f);
        Player p = PilotKit.Me;
        if (!ItemSafe.Steady(p)) { c.Skip("the tester is not standing on solid ground, so the chest is not made"); yield return Cleanup(c); yield break; }
        string summary = ItemSafe.Chest(p);
        c.Put("said", summary);
        yield return PilotKit.Seconds(1f);
        Container chest = ChestNear(p.transform.position);
        int expected = 0;
        // Unlike Expected, CysaRa items are left out: the chest takes only what the game
        // cannot hold and CysaRa items stay in the store.
        foreach (Kept w in want) if (!w.Bound && !ItemSafeMath.GameHolds(w.X, w.Y, 9)) expected++;
        if (c.Expect(chest != null, "no item-safe chest at the tester's feet"))
        {
            int items = chest.GetInventory().GetAllItems().Count;
            c.Put("chest_items", items);
            c.Expect(items == expected, "the chest holds " + items + " item(s), wanted " + expected);
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                c.Expect(!item.m_equipped && !p.IsItemEquiped(item), item.m_dropPrefab.name + " is still worn from the chest");
        }
        int left = 0;
        foreach (ItemDrop.ItemData item in PilotKit.Bag.GetAllItems())
            if (!ItemSafe.Bound(item) && !ItemSafeMath.GameHolds(item.m_gridPos.x, item.m_gridPos.y, 9)) left++;
        c.Expect(left == 0, left + " item(s) the game cannot hold are still in the bag");
        List<Kept> rest = Snap(PilotKit.Bag);
        byte[] saved = Save(c, rest, "rescued");
        // After the chest took the far items, only the two CysaRa items remain to be set
        // aside, at 6,2 and 5,11; none when no such prefab exists.
        VanillaView(c, saved, bound != null ? 2 : 0, "rescued");
        // The chest is emptied before removal so destroying it does not drop its items into the
        // world.
        if (chest != null) { chest.GetInventory().RemoveAll(); PilotKit.Remove(chest.gameObject); }
        yield return Cleanup(c);
    }

    /// Lowers Bag rows past 9 to 0 with the chest option on and waits up to 20 s for a chest
    /// holding the items that were past row 9, neither bound nor worn.
    private static IEnumerator AutoChest(TestPilot.Check c)
    {
        yield return Setup(c, 3);
        List<Kept> want = Fill(c, false, out _);
        yield return PilotKit.Seconds(2f);
        Player p = PilotKit.Me;
        if (!ItemSafe.Steady(p)) { c.Skip("the tester is not standing on solid ground, so the chest is not made"); yield return Cleanup(c); yield break; }
        ItemSafe.AutoWait = 3f;
        yield return PilotKit.ServerCfg(Section, "Rows that go away empty into a chest", true, () => ItemSafe.EmptyIntoChest != null && ItemSafe.EmptyIntoChest.Value, c);
        yield return PilotKit.ServerCfg(Section, Beyond, 0, () => BagRows.Most == 9, c);
        Container chest = null;
        // One try per second, at most 20, so the chest may appear any time after the 3 s AutoWait.
        for (float t = 0f; t < 20f && chest == null; t++)
        {
            yield return PilotKit.Seconds(1f);
            chest = ChestNear(p.transform.position);
        }
        int expected = 0;
        // The helmet is not worn in this check (Fill with wear false), so every non-CysaRa
        // item in rows 10 to 12 should reach the chest: Stone, AxeStone, ArrowFlint and
        // HelmetLeather, 4.
        foreach (Kept w in want) if (!w.Bound && !w.Worn && w.Y >= 9) expected++;
        if (c.Expect(chest != null, "no chest appeared within 20 s after Bag rows past 9 went to 0"))
        {
            int items = chest.GetInventory().GetAllItems().Count;
            c.Put("chest_items", items);
            c.Expect(items == expected, "the chest holds " + items + " item(s), wanted " + expected);
            chest.GetInventory().RemoveAll();
            PilotKit.Remove(chest.gameObject);
        }
        yield return Cleanup(c);
    }

    private static IEnumerator Waiting(TestPilot.Check c)
    {
        yield return Setup(c, 0);
        Player p = PilotKit.Me;
        Inventory bag = PilotKit.Bag;
        for (int y = 0; y < 9; y++) for (int x = 0; x < 8; x++) Put(bag, Filler, x, y, 10);
        // Exactly 9 rows of 72 filled cells, so the stored stone has nowhere to go on the first
        // pass.
        BagRows.Resize(p, 9);
        ItemDrop.ItemData stone = PilotKit.Make("Stone", 1);
        stone.m_stack = 7;
        stone.m_gridPos = new Vector2i(0, 0);
        p.m_customData["MP_ItemSafe"] = ItemSafeMath.Join(new[] { ItemSafe.Pack(stone) }, "1");
        // Soon asks item-safe for an early restore pass instead of waiting for the regular one.
        ItemSafe.Soon();
        yield return PilotKit.Seconds(2.5f);
        c.Expect(ItemSafe.Waiting(p).Count == 1, "the waiting item left the store with no free cell to go to");
        // Freeing 7,8, the last cell, checks that the stone goes to any free cell and not only to
        // its saved cell 0,0, which stays full.
        ItemDrop.ItemData left = bag.GetItemAt(7, 8);
        if (left != null) bag.RemoveItem(left);
        ItemSafe.Soon();
        yield return PilotKit.Seconds(2.5f);
        ItemDrop.ItemData back = bag.GetItemAt(7, 8);
        c.Put("came_back", back?.m_dropPrefab != null ? back.m_dropPrefab.name + " x" + back.m_stack : "nothing");
        c.Expect(back?.m_dropPrefab != null && back.m_dropPrefab.name == "Stone" && back.m_stack == 7, "the waiting stone did not come back into the free cell");
        c.Expect(ItemSafe.Waiting(p).Count == 0, "the store still holds the stone after it came back");
        yield return Cleanup(c);
    }
}
