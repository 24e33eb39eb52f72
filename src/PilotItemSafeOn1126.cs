using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa.Content
{
    /// <summary>
    /// Keep items safe without CysaRa. It starts on, and a save keeps every item the game itself
    /// would not keep in a store in the character file, which is put back into the bag on the next load.
    /// </summary>
    internal static class PilotItemSafeOn1126
    {
        private const string S = "itemsafeon1126";

        /// <summary>
        /// The marker the one time switch on for old configs leaves in the config folder.
        /// </summary>
        private const string Marker = "cysara.keep-items-safe-1640.txt";

        /// <summary>
        /// The object database's items by hash, so one prefab can be taken out for a while.
        /// </summary>
        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemByHash =
            SafeAccess.FieldRef<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "Keep items safe without CysaRa starts on, and the one time switch on for old configs left its marker", Starts);
            yield return t.Run(S, "a save keeps every CysaRa item and every item past the game's rows exactly once, seen without CysaRa and with it", Once, 180f);
            yield return t.Run(S, "with the part of CysaRa that makes an item off, it waits in the store, a save while it waits keeps it once, and it comes back once", PartOff, 180f);
            yield return t.Run(S, "a second save of the bag inside one character save writes the store once, and a load in the middle of the save puts nothing back", TwiceInOneSave, 180f);
            yield return t.Run(S, "while another slot mod owns the rows, only CysaRa items in the game's own rows go into the store", Foreign);
        }

        private static void Starts(TestPilot.Check c)
        {
            if (!c.Expect(ItemSafe.Keep != null, "Keep items safe without CysaRa is not bound"))
            {
                return;
            }
            c.Put("default", (object)ItemSafe.Keep.DefaultValue);
            c.Put("value", (object)ItemSafe.Keep.Value);
            c.Expect((bool)ItemSafe.Keep.DefaultValue, "Keep items safe without CysaRa does not start on");
            // The marker is looked for only in the config folder, under this exact file name.
            bool marked = File.Exists(Path.Combine(Paths.ConfigPath, Marker));
            c.Put("marker", (object)marked);
            c.Expect(marked, "the one time switch on left no " + Marker + " in the config folder");
        }

        /// <summary>
        /// The whole path. A full bag is saved, loaded once without CysaRa, where what the game would
        /// not keep waits in the store, and once with it, where everything comes back and the store is empty.
        /// </summary>
        private static IEnumerator Once(TestPilot.Check c)
        {
            yield return PilotItemSafe.Setup(c, 3);
            List<PilotItemSafe.Kept> want = PilotItemSafe.Fill(c, true, out string bound);
            yield return PilotKit.Seconds(2.5f);
            Dictionary<int, int> start = Totals(PilotKit.Bag, null);
            byte[] saved = PilotItemSafe.Save(c, want, "once");
            int expected = PilotItemSafe.Expected(want);
            Player one = PilotItemSafe.Preview();
            if (c.Expect(one != null, "no stand in player to load the save into"))
            {
                try
                {
                    // With Hold set, the load is judged as it would be without CysaRa: what
                    // the game would not keep must stay in the store and must not come back into
                    // the bag.
                    ItemSafe.Hold = true;
                    one.Load(new ZPackage(saved));
                    // Hold is cleared right after the load so Waiting and the checks run normally.
                    // The finally clears it again in case Load throws.
                    ItemSafe.Hold = false;
                    List<string> left = ItemSafe.Waiting(one);
                    c.Put("without_stored", (object)left.Count);
                    c.Expect(left.Count == expected, "without CysaRa the store holds " + left.Count + " item(s), wanted " + expected);
                    // Together with the store count above, this shows that each such item was
                    // moved, not copied.
                    c.Expect(Unheld(one.GetInventory()) == 0, "without CysaRa the saved bag still has items the game would drop or delete");
                    Same(c, start, Totals(one.GetInventory(), left), "without");
                }
                finally
                {
                    ItemSafe.Hold = false;
                    PilotItemSafe.Drop(one);
                }
            }
            yield return null;
            Player two = PilotItemSafe.Preview();
            if (c.Expect(two != null, "no stand in player to load the save into"))
            {
                try
                {
                    two.Load(new ZPackage(saved));
                    List<string> left = ItemSafe.Waiting(two);
                    c.Put("with_left", (object)left.Count);
                    // The bag has room for everything here, so any entry left in the store means
                    // an item failed to come back.
                    c.Expect(left.Count == 0, "with CysaRa " + left.Count + " item(s) stayed in the store with room for all of them");
                    Same(c, start, Totals(two.GetInventory(), left), "with");
                    int miss = PilotItemSafe.Missing(want, two.GetInventory(), true, out string first);
                    c.Expect(miss == 0, "with CysaRa " + miss + " item(s) did not come back as they were, first " + first);
                }
                finally
                {
                    PilotItemSafe.Drop(two);
                }
            }
            // Without a bound prefab, Fill only filled rows past the game's own, so the
            // CysaRa item path went unchecked. This is noted, not failed.
            if (bound == null)
            {
                c.Note("no CysaRa item prefab was found, so only the rows past 9 were checked");
            }
            yield return PilotItemSafe.Cleanup(c);
        }

        /// <summary>
        /// The part that makes a CysaRa item, switched off by taking its prefab out of the object
        /// database for one load. The item then waits in the store and is not in the bag, a save while it
        /// waits writes it to the store once, and with the part back on it comes back once.
        /// </summary>
        private static IEnumerator PartOff(TestPilot.Check c)
        {
            yield return PilotItemSafe.Setup(c, 3);
            List<PilotItemSafe.Kept> want = PilotItemSafe.Fill(c, true, out string bound);
            yield return PilotKit.Seconds(2.5f);
            Dictionary<int, GameObject> byHash = ItemByHash != null && ObjectDB.instance != null ? ItemByHash(ObjectDB.instance) : null;
            // Zero only when there is no bound prefab. The guard below skips the test before zero
            // could be used as a key.
            int boundHash = bound != null ? bound.GetStableHashCode() : 0;
            GameObject parked = null;
            if (bound == null || byHash == null || !byHash.TryGetValue(boundHash, out parked) || parked == null)
            {
                c.Skip("no CysaRa item prefab to switch off was found");
                yield return PilotItemSafe.Cleanup(c);
                yield break;
            }
            Player me = PilotKit.Me;
            Inventory bag = PilotKit.Bag;
            Dictionary<int, int> start = Totals(bag, null);
            // This counts stacks, not items. Each stack is one store entry, so it is compared with
            // entry counts, not stack sizes.
            int boundCount = System.Linq.Enumerable.Count(want, k => k.Name == bound);
            c.Put("bound_stacks", (object)boundCount);
            byte[] saved = PilotItemSafe.Save(c, want, "partoff");
            List<string> missing = new List<string>();
            Player one = PilotItemSafe.Preview();
            if (!c.Expect(one != null, "no stand in player to load the save into"))
            {
                yield return PilotItemSafe.Cleanup(c);
                yield break;
            }
            try
            {
                try
                {
                    // The prefab is taken out only for this one load. The finally puts it back
                    // even if Load throws, so the object database is never left without it for
                    // later checks or the live game.
                    byHash.Remove(boundHash);
                    one.Load(new ZPackage(saved));
                }
                finally
                {
                    // This puts back the same GameObject that was taken out, under the same hash,
                    // so lookups after this load see the database unchanged.
                    byHash[boundHash] = parked;
                }
                missing = ItemSafe.Waiting(one);
                int shown = System.Linq.Enumerable.Count(one.GetInventory().GetAllItems(), i =>
                    i?.m_dropPrefab != null && i.m_dropPrefab.name == bound);
                c.Put("off_waiting", (object)missing.Count);
                c.Expect(shown == 0, "with the part off, " + shown + " CysaRa item(s) still came back into the bag");
                // The store must hold exactly the CysaRa stacks and nothing else. An entry
                // that does not read back has hash zero and fails the All.
                c.Expect(missing.Count == boundCount && System.Linq.Enumerable.All(missing, e => HashOf(e) == boundHash),
                    "with the part off, the store holds " + missing.Count + " item(s), wanted only the " + boundCount + " CysaRa item(s)");
                Same(c, start, Totals(one.GetInventory(), missing), "off");
                int miss = PilotItemSafe.Missing(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(want, k => k.Name != bound)),
                    one.GetInventory(), true, out string first);
                c.Expect(miss == 0, "with the part off, " + miss + " other item(s) did not come back as they were, first " + first);
            }
            finally
            {
                PilotItemSafe.Drop(one);
            }
            // boundWaiting stays null when nothing waited. Then no second save is made, and the
            // check on second fails the test.
            string boundWaiting = ItemSafeMath.Join(missing, "1");
            List<ItemDrop.ItemData> boundItems = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(bag.GetAllItems(), i => i?.m_dropPrefab != null && i.m_dropPrefab.name == bound));
            byte[] second = null;
            string viaSave = null;
            if (boundWaiting != null)
            {
                // The waiting CysaRa items are taken out of the live bag so the save sees
                // them only through the store, as after a load with the part off. If they stayed,
                // the save would write them once from the bag and once from the store.
                foreach (ItemDrop.ItemData item in boundItems)
                {
                    bag.GetAllItems().Remove(item);
                }
                // The store key is filled by hand with what waited after the load with the part
                // off. The save must keep it as it is and must not add the bag's copies a second
                // time.
                me.m_customData["MP_ItemSafe"] = boundWaiting;
                try
                {
                    ZPackage pack = new ZPackage();
                    me.Save(pack);
                    second = pack.GetArray();
                    // This reads the key after the save, so a save that rewrites the live store
                    // shows up as a mismatch below.
                    me.m_customData.TryGetValue("MP_ItemSafe", out viaSave);
                }
                finally
                {
                    // The key and the items are restored in the finally so the live character
                    // leaves this test with its own bag and no store key, even if Save throws.
                    me.m_customData.Remove("MP_ItemSafe");
                    foreach (ItemDrop.ItemData item in boundItems)
                    {
                        // The Contains guard keeps an item from being added twice if the save
                        // already put it back.
                        if (!bag.GetAllItems().Contains(item))
                        {
                            bag.GetAllItems().Add(item);
                        }
                    }
                }
                c.Expect(viaSave == boundWaiting, "saving changed what waits in the live store");
            }
            if (!c.Expect(second != null, "no save was made while the CysaRa items waited"))
            {
                yield return PilotItemSafe.Cleanup(c);
                yield break;
            }
            yield return null;
            Player two = PilotItemSafe.Preview();
            if (c.Expect(two != null, "no stand in player to load the second save into"))
            {
                try
                {
                    // The same hold as in Once: this load shows what the second save's store holds
                    // before anything is put back.
                    ItemSafe.Hold = true;
                    two.Load(new ZPackage(second));
                    ItemSafe.Hold = false;
                    List<string> back = ItemSafe.Waiting(two);
                    int left = System.Linq.Enumerable.Count(back, e => HashOf(e) == boundHash);
                    c.Put("second_stored", (object)back.Count);
                    c.Put("second_bound", (object)left);
                    c.Expect(left == boundCount, "after a save while they waited, the store holds the CysaRa item " + left + " time(s), wanted " + boundCount);
                    c.Expect(back.Count == PilotItemSafe.Expected(want), "after a save while they waited, the store holds " + back.Count + " item(s), wanted " + PilotItemSafe.Expected(want));
                    Same(c, start, Totals(two.GetInventory(), back), "waited");
                }
                finally
                {
                    ItemSafe.Hold = false;
                    PilotItemSafe.Drop(two);
                }
            }
            yield return null;
            // With the part back on, the save made while the items waited brings them back into the
            // bag and leaves the store empty.
            Player three = PilotItemSafe.Preview();
            if (c.Expect(three != null, "no stand in player to load the second save into"))
            {
                try
                {
                    // This is the second save again, now with the part on. The bound items that
                    // waited must come back just as the others do.
                    three.Load(new ZPackage(second));
                    List<string> back = ItemSafe.Waiting(three);
                    c.Expect(back.Count == 0, "with the part back on, " + back.Count + " item(s) stayed in the store");
                    Same(c, start, Totals(three.GetInventory(), back), "back");
                    int miss = PilotItemSafe.Missing(want, three.GetInventory(), true, out string first);
                    c.Expect(miss == 0, "with the part back on, " + miss + " item(s) did not come back as they were, first " + first);
                }
                finally
                {
                    PilotItemSafe.Drop(three);
                }
            }
            yield return PilotItemSafe.Cleanup(c);
        }

        /// <summary>
        /// A bag saved twice inside one character save writes the store once, and a load in the middle
        /// of the save puts nothing back into the bag.
        /// </summary>
        private static IEnumerator TwiceInOneSave(TestPilot.Check c)
        {
            yield return PilotItemSafe.Setup(c, 3);
            List<PilotItemSafe.Kept> want = PilotItemSafe.Fill(c, true, out string _);
            Player me = PilotKit.Me;
            Inventory bag = PilotKit.Bag;
            // The first four slots of the top row are emptied before the snapshot, so rest and
            // expected describe the bag as it is actually saved.
            for (int x = 0; x < 4; x++)
            {
                ItemDrop.ItemData item = bag.GetItemAt(x, 0);
                if (item != null)
                {
                    bag.RemoveItem(item);
                }
            }
            yield return PilotKit.Seconds(2.5f);
            List<PilotItemSafe.Kept> rest = PilotItemSafe.Snap(bag);
            int expected = PilotItemSafe.Expected(rest);
            int before = bag.GetAllItems().Count;
            int once = -1;
            int twice = -1;
            int during = -1;
            // Saving and Saved bracket one character save. The bag is saved twice inside the
            // bracket, and the store count must stay the same after the second save. A doubled
            // count would bring items back twice on load.
            ItemSafe.Saving(me);
            try
            {
                bag.Save(new ZPackage());
                once = ItemSafe.Waiting(me).Count;
                bag.Save(new ZPackage());
                twice = ItemSafe.Waiting(me).Count;
                // Restore runs while the save is still open. Anything it adds to the bag is an
                // item that is already there, so the count must not change.
                ItemSafe.Restore(me);
                during = bag.GetAllItems().Count;
            }
            finally
            {
                // Saved runs in the finally so the bracket always closes and the store key does
                // not stay on the live character.
                ItemSafe.Saved(me);
            }
            c.Put("expected", (object)expected);
            c.Put("once", (object)once);
            c.Put("twice", (object)twice);
            c.Put("bag_before", (object)before);
            c.Put("bag_during", (object)during);
            c.Expect(once == expected, "the first save of the bag put " + once + " item(s) in the store, wanted " + expected);
            c.Expect(twice == expected, "the second save of the bag left " + twice + " item(s) in the store, wanted " + expected + ", so a load would bring some back twice");
            c.Expect(during == before, "a load in the middle of the save put " + (during - before) + " item(s) into the bag that were still there");
            c.Expect(!me.m_customData.ContainsKey("MP_ItemSafe"), "the store key stayed in the live character after the save");
            // And the bag is exactly as it was.
            int unchanged = PilotItemSafe.Missing(rest, bag, true, out string first);
            c.Expect(unchanged == 0, "the save changed the live bag, first " + first);
            yield return PilotItemSafe.Cleanup(c);
        }

        /// <summary>
        /// While another slot mod owns the rows past the game's own, CysaRa leaves what sits there
        /// to that mod, so a CysaRa item goes into the store only from the game's own rows.
        /// </summary>
        private static void Foreign(TestPilot.Check c)
        {
            string prefab = PilotItemSafe.BoundPrefab();
            ItemDrop.ItemData mine = At(PilotKit.Make("Stone", 1), 2, 1);
            ItemDrop.ItemData theirs = At(PilotKit.Make("Stone", 1), 2, 10);
            if (!c.Expect(mine != null && theirs != null, "no Stone item to check with"))
            {
                return;
            }
            // The 9 is the number of rows the game keeps itself, the same bound Unheld uses. Row 1
            // is inside it and row 10 is past it. true means CysaRa owns the extra rows,
            // false means another slot mod does.
            c.Expect(!ItemSafe.Stashes(mine, 9, true) && !ItemSafe.Stashes(mine, 9, false), "a plain item in the game's own rows went into the store");
            c.Expect(ItemSafe.Stashes(theirs, 9, true), "with CysaRa's own rows, a plain item past the game's rows is not kept");
            c.Expect(!ItemSafe.Stashes(theirs, 9, false), "while another slot mod owns the rows, a plain item in its rows went into the store");
            if (prefab == null)
            {
                c.Skip("no CysaRa item prefab was found");
                return;
            }
            c.Put("bound_prefab", prefab);
            ItemDrop.ItemData ours = At(PilotKit.Make(prefab, 1), 2, 1);
            ItemDrop.ItemData past = At(PilotKit.Make(prefab, 1), 2, 10);
            c.Expect(ItemSafe.Stashes(ours, 9, true) && ItemSafe.Stashes(past, 9, true), "with CysaRa's own rows, a CysaRa item is not kept wherever it sits");
            c.Expect(ItemSafe.Stashes(ours, 9, false), "while another slot mod owns the rows, a CysaRa item in the game's own rows is not kept");
            // Past the game's rows, a CysaRa item is left to the other mod even though it is
            // a CysaRa item.
            c.Expect(!ItemSafe.Stashes(past, 9, false), "while another slot mod owns the rows, a CysaRa item in its slots went into the store, where that mod's own backup could bring it back a second time");
        }

        /// <summary>
        /// Sets where the item sits.
        /// </summary>
        private static ItemDrop.ItemData At(ItemDrop.ItemData item, int x, int y)
        {
            if (item != null)
            {
                item.m_gridPos = new Vector2i(x, y);
            }
            return item;
        }

        /// <summary>
        /// How many of a bag's items the game would not keep: CysaRa items and items past the
        /// game's own rows.
        /// </summary>
        private static int Unheld(Inventory bag)
        {
            int n = 0;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                // An item counts when it is a CysaRa item anywhere or any item outside the
                // game's 9 rows. After a held load this must be zero, since all such items should
                // be in the store.
                if (item?.m_dropPrefab != null && (ItemSafe.Bound(item) || !ItemSafeMath.GameHolds(item.m_gridPos.x, item.m_gridPos.y, 9)))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The object database hash of what a store entry is for, or zero when it does not read back.
        /// </summary>
        private static int HashOf(string entry)
        {
            return Read(entry, out int hash, out _) ? hash : 0;
        }

        /// <summary>
        /// Reads the prefab hash and the stack of one store entry.
        /// </summary>
        private static bool Read(string entry, out int hash, out int stack)
        {
            hash = 0;
            stack = 0;
            try
            {
                ZPackage pack = new ZPackage(entry);
                // An entry is read as a version int, then a ushort count, then one item. A count
                // below 1 means the entry holds no item.
                int version = pack.ReadInt();
                if (pack.ReadUShort() < 1)
                {
                    return false;
                }
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                hash = ItemDrop.ItemData.Load(pack, item, (Version.Item)version);
                stack = item.m_stack;
                // A hash of zero is treated as unreadable, so HashOf and Totals never mix a real
                // prefab with the zero key.
                return hash != 0;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a stack of something to the running totals.
        /// </summary>
        private static void Add(Dictionary<int, int> totals, int hash, int stack)
        {
            totals.TryGetValue(hash, out int have);
            totals[hash] = have + stack;
        }

        /// <summary>
        /// Every item the bag holds, the store read back too, as a tally of how many came from each
        /// prefab. An entry that does not read back counts once under zero.
        /// </summary>
        private static Dictionary<int, int> Totals(Inventory bag, List<string> entries)
        {
            Dictionary<int, int> totals = new Dictionary<int, int>();
            if (bag != null)
            {
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    if (item?.m_dropPrefab != null)
                    {
                        // Stacks add up per prefab. For example, Stone stacks of 3 and 2 give
                        // Stone 5. This lets the bag plus the store be compared with the start
                        // even when stacks are split or moved.
                        Add(totals, item.m_dropPrefab.name.GetStableHashCode(), item.m_stack);
                    }
                }
            }
            if (entries != null)
            {
                foreach (string kept in entries)
                {
                    if (Read(kept, out int hash, out int stack))
                    {
                        Add(totals, hash, stack);
                    }
                    else
                    {
                        // An unreadable entry still counts once under key zero. That key is never
                        // in the start tally, so Same reports it as "appeared" and does not drop
                        // it silently.
                        Add(totals, 0, 1);
                    }
                }
            }
            return totals;
        }

        private static string Name(int hash)
        {
            // Hash zero is never looked up; it names the unreadable entries.
            GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return prefab != null ? prefab.name : (hash != 0 ? hash.ToString() : "an unreadable entry");
        }

        /// <summary>
        /// Checks that the bag and the store together hold exactly what was saved.
        /// </summary>
        private static bool Same(TestPilot.Check c, Dictionary<int, int> want, Dictionary<int, int> got, string tag)
        {
            List<string> off = new List<string>();
            // The check runs both ways. Every saved prefab must reach the same total, and a prefab
            // that was not saved is reported separately. For example, a want of Stone 5 against a
            // got of Stone 4 and Wood 2 gives "Stone 5 became 4" and "Wood x2 appeared".
            foreach (KeyValuePair<int, int> pair in want)
            {
                got.TryGetValue(pair.Key, out int have);
                if (have != pair.Value)
                {
                    off.Add(Name(pair.Key) + " " + pair.Value + " became " + have);
                }
            }
            foreach (KeyValuePair<int, int> pair in got)
            {
                if (!want.ContainsKey(pair.Key))
                {
                    off.Add(Name(pair.Key) + " x" + pair.Value + " appeared");
                }
            }
            c.Put(tag + "_counts_off", (object)off.Count);
            return c.Expect(off.Count == 0, tag + ": the bag and the store together do not hold what was saved, " + string.Join(", ", off.ToArray()));
        }
    }
}
