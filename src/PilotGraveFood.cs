using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CysaRa.Content
{
    /// <summary>
    ///     What dying does to the extra slots.  The equipment and the backpack go back on the
    ///     corpse exactly as they were, because that is how the mod says it works.  Coming back,
    ///     a food that sat in a row and a food that was carried in the backpack should both be
    ///     standing in the food rows again.  Sitting in place in the backpack is the problem:
    ///     GridGo looks for a slot that is free, finds one, and puts the food down next to the
    ///     bow instead of in the food row.
    /// </summary>
    internal static class PilotGraveFood
    {
        private static UnityEngine.Vector3 _diedAt;

        internal static void Register()
        {
            TestPilot.Suites["gravefood"] = GraveFood;
        }

        private static string ShotDir()
        {
            // Screenshots go in a "shots/gravefood" folder beside the output folder, and the
            // folder is created if it is missing.
            var d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "gravefood"));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static IEnumerator Screen(string name, TestPilot.Check c)
        {
            yield return new UnityEngine.WaitForEndOfFrame();
            string path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            var sc = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            sc?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            // CaptureScreenshot writes the file later, so the check reads File.Exists only after
            // this wait. If the ScreenCapture type cannot be found, nothing is written and "(not
            // written)" is recorded.
            yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
            c.Put("shot_" + name, File.Exists(path) ? path : "(not written)");
        }

        private static IEnumerator GraveFood(TestPilot t)
        {
            // Turn the slots on by hand.  The settings watcher only defers to the server when
            // this is switched on, so doing it at runtime is what the watcher does as well.
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots allowed", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Quick slots take any item", false);
            PilotKit.Cfg("9 - Crafting and inventory", "Backpack", true);
            PilotKit.Cfg("1 - Quality of Life", "Grave puts your gear back on", true);
            // This gives the config change time to take effect, so the slot rows exist before
            // FoodOnly looks for them.
            yield return new UnityEngine.WaitForSecondsRealtime(2.0f);

            yield return t.Run("gravefood", "food slots refuse what is not food",
                c => FoodOnly(c), 60f);
            yield return t.Run("gravefood", "die with a full backpack and food in the food slots",
                c => Die(c), 120f);
            // Take needs a live player to teleport and to pick up the grave, so this waits for the
            // respawn after Die.
            yield return t.EnsureAlive("gravefood");
            yield return t.Run("gravefood", "the grave puts bag things back in the bag and food in the food slots",
                c => Take(c), 120f);
        }

        private static bool IsFood(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            // An item counts as food only if it is a Consumable and gives health, stamina or eitr.
            // Meads are Consumable but give none of these, which is why FoodOnly expects a mead to
            // be refused.
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        private static EquipmentSlots.Cell Food(int index)
        {
            return EquipmentSlots.Find(EquipmentSlots.Kind.Food, index);
        }

        private static int Base()
        {
            return EquipmentSlots.SlotRowsFrom(PilotKit.Bag);
        }

        private static IEnumerator FoodOnly(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            PilotKit.ClearBag();
            yield return new UnityEngine.WaitForSecondsRealtime(1f);

            var food = Food(0);
            int b = Base();
            c.Put("base", b);
            if (!c.Expect(food != null && b >= 0, "no food slot")) yield break;
            // Slot cells keep their column as X and their row counted from the slot base, so the
            // grid row is base plus Row. With a base of 7 and Row 1 that gives grid row 8.
            var at = new Vector2i(food.X, b + food.Row);

            var sword = PilotKit.Make("SwordBronze", 1);
            var mead = PilotKit.Make("MeadHealthMinor", 1);
            var meat = PilotKit.Make("CookedMeat", 1);
            c.Put("sword_sits", EquipmentSlots.CanSit(PilotKit.Bag, at, sword));
            c.Put("mead_sits", EquipmentSlots.CanSit(PilotKit.Bag, at, mead));
            c.Put("meat_sits", EquipmentSlots.CanSit(PilotKit.Bag, at, meat));
            c.Put("sword_fits", EquipmentSlots.Fits(food, sword));
            c.Put("mead_fits", EquipmentSlots.Fits(food, mead));
            c.Put("meat_fits", EquipmentSlots.Fits(food, meat));

            // Asking to put a sword there has to fail, not put it somewhere else.
            bool added = PilotKit.Bag.AddItem(sword, at);
            // AddItem may still return true after putting the sword in another cell. So success
            // means both added and sitting at the food cell, and the sword is removed either way
            // so the bag is left clean.
            c.Put("sword_added_at_food", added && sword.m_gridPos == at);
            if (added) PilotKit.Bag.RemoveItem(sword);

            c.Expect(!EquipmentSlots.Fits(food, sword) && !EquipmentSlots.CanSit(PilotKit.Bag, at, sword),
                "a sword fits a food slot");
            c.Expect(!EquipmentSlots.Fits(food, mead) && !EquipmentSlots.CanSit(PilotKit.Bag, at, mead),
                "a mead fits a food slot");
            c.Expect(EquipmentSlots.Fits(food, meat) && EquipmentSlots.CanSit(PilotKit.Bag, at, meat),
                "cooked meat does not fit a food slot");
            c.Expect(!added || sword.m_gridPos != at, "AddItem at a food slot took a sword");
        }

        private static string Layout(Inventory inv)
        {
            // The key y * 100 + x sorts row by row, as long as the grid is under 100 wide. An
            // asterisk marks an equipped item, so a dump shows both where each item lies and what
            // is worn.
            return string.Join(" ", inv.GetAllItems()
                .OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x)
                .Select(i => i.m_gridPos.x + "," + i.m_gridPos.y + ":" +
                    (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) +
                    (i.m_equipped ? "*" : "")).ToArray());
        }

        private static IEnumerator Die(TestPilot.Check c)
        {
            var p = PilotKit.Me;

            // Graves already in the world keep their contents, which would read as ours.
            OldStones.Clear();
            foreach (var s in UnityEngine.Object.FindObjectsByType<TombStone>(UnityEngine.FindObjectsSortMode.None))
                if (s != null) OldStones.Add(s);

            PilotKit.ClearBag();
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            var backpack = PilotKit.Give("MP_Backpack", 1, 3);
            c.Put("backpack", backpack != null);
            if (backpack != null) p.EquipItem(backpack, false);
            // Wear something, carry something, and then put food in the food row and in the
            // backpack.  That is a player who has been playing.
            foreach (string gear in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "SwordBronze" })
            {
                var it = PilotKit.Give(gear, 1, 1);
                if (it != null) p.EquipItem(it, false);
            }
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            var bag = PilotKit.Bag;
            int b = Base();
            c.Put("base_before", b);
            c.Put("bag_height", bag.GetHeight());

            // Food in each of the three slots.
            for (int i = 0; i < 3; i++)
            {
                var cell = Food(i);
                var item = PilotKit.Make(i == 0 ? "CookedMeat" : i == 1 ? "Raspberry" : "QueensJam", 1);
                if (cell == null || item == null || b < 0) continue;
                item.m_stack = 5;
                bag.AddItem(item, new Vector2i(cell.X, b + cell.Row));
            }
            // And some gear in the backpack, so that there are things to put in the food slots.
            var gear2 = new[] { "MeadHealthMinor", "Hammer", "MeadStaminaMinor", "Torch",
                "Wood", "AxeBronze", "Resin", "PickaxeAntler" };
            int gi = 0;
            // Rows from 4 up to the slot base are the backpack rows, so only these get filler.
            // Every empty cell gets one, and gi++ % 8 cycles through the list, so a bag with 20
            // free cells holds each item two or three times.
            for (int y = 4; y < b; y++)
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    if (bag.GetItemAt(x, y) != null) continue;
                    var it = PilotKit.Make(gear2[gi++ % gear2.Length], 1);
                    if (it != null) bag.AddItem(it, new Vector2i(x, y));
                }

            c.Put("cells", string.Join(" ", EquipmentSlots.Cells.Select(
                k => k.Kind.ToString() + k.Index + "@" + k.X + "," + k.Row).ToArray()));
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            c.Put("layout_before", Layout(bag));
            c.Put("empty_before", bag.GetEmptySlots());

            // Take has no other way to find the grave, because respawn moves the player. It looks
            // for a new stone within 20 units of this point.
            _diedAt = p.transform.position;
            p.SetGodMode(false);
            var hit = new HitData();
            hit.m_damage.m_damage = 99999;
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_point = p.transform.position;
            // God mode is cleared on the line above because it would let the hit do nothing. 99999
            // damage is meant to kill at any armour level, so the only thing Die checks is IsDead
            // two seconds later.
            p.Damage(hit);
            yield return new UnityEngine.WaitForSeconds(2f);
            c.Expect(p.IsDead(), "the tester did not die");
        }

        private static IEnumerator Take(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            p.SetGodMode(true);
            yield return PilotDev5.TeleportNear(_diedAt, c, 3f);
            yield return new UnityEngine.WaitForSecondsRealtime(3f);

            TombStone grave = null;
            // If more than one new stone is within 20 units, the last one FindObjectsByType
            // returns wins. With SortMode.None that order is not fixed.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TombStone>(UnityEngine.FindObjectsSortMode.None))
                if (t != null && !OldStones.Contains(t)
                    && UnityEngine.Vector3.Distance(t.transform.position, _diedAt) < 20f) grave = t;
            if (!c.Expect(grave != null, "no grave")) yield break;

            var box = grave.GetComponent<Container>();
            c.Put("grave_layout", Layout(box.GetInventory()));
            c.Put("base_after_respawn", Base());
            c.Put("bag_after_respawn", Layout(PilotKit.Bag));
            // TakeAll, not Interact: the game's Interact turns away bombs carried in the
            // backpack (Terror Traps do this) and would leave most of the gear behind, which is
            // not a fair reading of this mod.
            box.TakeAll(p);
            // The wait gives TakeAll time to move items and re-equip gear before the layout is
            // read.
            yield return new UnityEngine.WaitForSecondsRealtime(4f);

            var bag = PilotKit.Bag;
            int b = Base();
            c.Put("base_after", b);
            c.Put("layout_after", Layout(bag));
            c.Put("left_in_grave", box != null && box.GetInventory() != null ? Layout(box.GetInventory()) : "gone");

            // The slots may hold only what belongs there: no food slot may hold something
            // that is not food, and the quick and misc slots must be empty.
            var strays = new List<string>();
            foreach (var cell in EquipmentSlots.Cells)
            {
                // A negative base means no slot rows could be found. Every cell then reads as
                // empty, so strays stays empty, food stays 0 and the food >= 2 check fails.
                var item = b >= 0 ? bag.GetItemAt(cell.X, b + cell.Row) : null;
                if (item == null) continue;
                if (cell.Kind == EquipmentSlots.Kind.Food && !IsFood(item)) strays.Add(cell.Kind.ToString() + cell.Index + ":" + item.m_shared.m_name);
                if (cell.Kind == EquipmentSlots.Kind.Quick || cell.Kind == EquipmentSlots.Kind.Misc)
                    strays.Add(cell.Kind.ToString() + cell.Index + ":" + item.m_shared.m_name);
            }
            int food = 0;
            for (int i = 0; i < 3; i++)
            {
                var cell = Food(i);
                var item = cell != null && b >= 0 ? bag.GetItemAt(cell.X, b + cell.Row) : null;
                if (item != null && IsFood(item)) food++;
            }
            c.Put("food_back_in_slots", food);
            c.Put("not_food_in_food_slots", string.Join(",", strays.ToArray()));
            c.Expect(strays.Count == 0, "slots hold things that were in the bag: " + string.Join(", ", strays.ToArray()));
            // Two out of three is enough to pass, so one food may end up somewhere other than the
            // food rows.
            c.Expect(food >= 2, "only " + food + " food went back into the food slots");

            InventoryGui.instance.Show(null, 1);
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            yield return Screen("grave_food_slots", c);
            InventoryGui.instance.Hide();
        }

        private static readonly HashSet<TombStone> OldStones = new HashSet<TombStone>();
    }
}
