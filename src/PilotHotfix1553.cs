/*
 * Registers four test suites with TestPilot under names that select them (chest stack counts,
 * quest tracker, enchanting text fit and legendary finisher count), and also holds a
 * grave-and-food-slot suite that runs in its own order. Each suite coroutine sets options through
 * PilotKit.Cfg, waits for them to apply, then hands a check coroutine to t.Run with a time limit.
 * The checks spawn objects, open game windows and measure UI geometry in world space. They record
 * readings with c.Put, record pass or fail with c.Expect, and save screenshots through Screen. Die
 * and Take share _diedAt and OldStones, so Die must run before Take.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class PilotHotfix1553
    {
        /// <summary>
        /// Position where Die kills the player. Take teleports back near this point and only
        /// accepts a grave within 20 units of it.
        /// </summary>
        private static Vector3 _diedAt;

        /// <summary>
        /// Indexer assignment into TestPilot.Suites replaces any earlier entry with the same name
        /// instead of throwing, so calling this twice is harmless.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["chestcounts"] = ChestCounts;
            TestPilot.Suites["questtracker"] = Tracker;
            TestPilot.Suites["enchantfit"] = EnchantFit;
            TestPilot.Suites["finishercount"] = FinisherCount;
        }

        /// <summary>
        /// Turns the finisher growth option on and waits a second for it to take hold. It then runs
        /// the check with a 120 s limit and turns the option off again afterwards.
        /// </summary>
        private static IEnumerator FinisherCount(TestPilot t)
        {
            PilotKit.Cfg("6 - World", "Legendary finisher needs growth", true);
            yield return new WaitForSecondsRealtime(1f);
            yield return t.Run("finishercount", "the finisher line counts each kill within half a second",
                c => Finisher(c), 120f);
            PilotKit.Cfg("6 - World", "Legendary finisher needs growth", false);
        }

        /// <summary>
        /// Equips a woken legendary bow and kills three boars with one bow hit each. After every
        /// kill it polls once per frame, for up to half a second of real time, until the growth
        /// counter moves and the finisher label contains the new remaining count.
        /// </summary>
        private static IEnumerator Finisher(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            AdminPanel.Close();
            PilotKit.ClearBag();
            ItemDrop.ItemData bow = PilotKit.Give("MP_Legend_ZeroBow", 1, 1);
            if (!c.Expect(bow != null, "no MP_Legend_ZeroBow")) yield break;
            // The bow gets this custom-data flag before it is equipped, so the flag is already
            // present when the equip runs.
            bow.m_customData["MP_legend_woke"] = "1";
            p.EquipItem(bow, true);
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("fill", LegendCharge.FillHeld());
            yield return new WaitForSecondsRealtime(1f);

            // _word is a private static Text on LegendCharge, read through Harmony's Traverse. If
            // it is null, the check below fails and the run stops before the per-kill loop uses
            // it.
            Text word = Traverse.Create(typeof(LegendCharge)).Field("_word").GetValue<Text>();
            c.Put("earned", LegendGrowth.FinisherEarned(bow));
            c.Put("line_start", word != null ? word.text : "none");
            // The label must already show the starting remaining count. Without this baseline, a
            // later match could not be tied to the new count.
            if (!c.Expect(word != null && word.text.Contains(LegendGrowth.FinisherLeft(bow)),
                    "the finisher line is not showing the count")) yield break;

            List<string> times = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                // The second argument runs -1, 0 and 1 over the three passes, so no two boars are
                // spawned at the same point.
                GameObject made = PilotKit.Spawn("Boar", PilotKit.Ahead(4f, i - 1f), 1);
                Character victim = made != null ? made.GetComponent<Character>() : null;
                if (!c.Expect(victim != null, "no boar")) yield break;
                yield return new WaitForSecondsRealtime(0.5f);

                // Read just before the hit, so any change in Fed during the polling window belongs
                // to this kill alone.
                int before = LegendGrowth.Fed(bow);
                HitData hit = PilotKit.Hit(p, 0f, 0f, HitData.HitType.PlayerHit);
                // 99999 pierce makes one hit lethal. The ranged flag and Bows skill mark it as a
                // bow shot by the player, so the kill is made the way a normal bow kill would be.
                hit.m_damage.m_pierce = 99999f;
                hit.m_ranged = true;
                hit.m_skill = Skills.SkillType.Bows;
                hit.m_point = victim.GetCenterPoint();
                victim.Damage(hit);

                // The window uses the real-time clock, so the 0.5 s is not stretched or shrunk by
                // time scale. For example, if Fed goes from 3 to 4 on the fifth frame, want
                // becomes FinisherLeft at that moment, and seen is set on the first frame where
                // the label contains it.
                float start = Time.realtimeSinceStartup;
                string want = null;
                bool seen = false;
                while (Time.realtimeSinceStartup - start < 0.5f)
                {
                    yield return null;
                    if (LegendGrowth.Fed(bow) != before)
                    {
                        want = LegendGrowth.FinisherLeft(bow);
                        if (word.text.Contains(want)) { seen = true; break; }
                    }
                }

                // The line is logged whether or not the kill passed, with the elapsed seconds, so
                // a slow or missing update can be read from the report.
                times.Add("kill " + (i + 1) + ": fed " + before + " to " + LegendGrowth.Fed(bow)
                    + ", line '" + word.text + "' after " + (Time.realtimeSinceStartup - start).ToString("0.000") + " s");
                // Neither Expect ends the loop, so a failing kill is recorded and the remaining
                // boars are still tested.
                c.Expect(LegendGrowth.Fed(bow) > before, "kill " + (i + 1) + " did not count toward growth");
                c.Expect(seen, "kill " + (i + 1) + ": the line did not show " + (want ?? "the new count") + " within half a second");

                // let this one's message clear so the next held reading is its own
                yield return new WaitForSecondsRealtime(0.5f);
                want = null;
            }
            c.Put("kills", string.Join(" | ", times.ToArray()));

            // The screenshot is taken while the bow is still equipped and its label is up; the bow
            // is unequipped only afterwards.
            yield return Screen("finisher_count", c);
            p.UnequipItem(bow, true);
        }

        private static string ShotDir()
        {
            // The ".." steps one folder up from OutDir, so shots land in shots/hotfix1553 beside
            // the output folder. CreateDirectory does nothing when the folder already exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "hotfix1553"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Waits for end of frame so the UI is fully drawn, then names the file after the shot and
        /// the run's Tag. It captures through reflection and records either the path or "(not
        /// written)" depending on whether the file exists afterwards.
        /// </summary>
        internal static IEnumerator Screen(string name, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            // 1.61.52 - CaptureScreenshot lives in UnityEngine.ScreenCaptureModule in
            // Unity 2022, which the game does not ship; reaching for it by name here
            // failed to resolve on the server at -batchmode -nographics. Look it up
            // instead, and the capture just does not happen where there is no screen.
            Type cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            // The null-conditional skips Invoke when the string-only CaptureScreenshot overload is
            // not found, so the capture step ends quietly either way.
            if (cap != null)
                cap.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })
                   ?.Invoke(null, new object[] { path });
            // The pause gives the capture time to reach disk before File.Exists is checked.
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("shot_" + name, File.Exists(path) ? path : "(not written)");
        }

        /// <summary>
        /// GetWorldCorners fills corners clockwise from bottom-left, so index 0 is the minimum and
        /// index 2 the maximum. This holds only while the rect is unrotated.
        /// </summary>
        private static Rect World(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// Runs the chest check at two GUI scales and across several chest prefabs. It then
        /// switches on the reinforced chest feature and an 8x10 wood chest size, waiting 4 s after
        /// each change before spawning. At the end it puts the size option and GUI scale back.
        /// </summary>
        private static IEnumerator ChestCounts(TestPilot t)
        {
            yield return t.Run("chestcounts", "stack counts sit under their icons in a chest, gui scale 1",
                c => Chest(c, 1f, "piece_chest_wood"), 120f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in a chest, gui scale 1.5",
                c => Chest(c, 1.5f, "piece_chest_wood"), 120f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in a reinforced chest",
                c => Chest(c, 1f, "piece_chest"), 120f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in a black metal chest",
                c => Chest(c, 1f, "piece_chest_blackmetal"), 120f);

            PilotKit.Cfg("0 - Features", "Reinforced chest", true);
            yield return new WaitForSecondsRealtime(4f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in the 8x4 Reinforced Chest",
                c => Chest(c, 1f, "MP_ChestReinforced"), 120f);

            PilotKit.Cfg("8 - Containers", "Wood chest size", "8x10");
            yield return new WaitForSecondsRealtime(4f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in an 8x10 wood chest",
                c => Chest(c, 1f, "piece_chest_wood"), 120f);
            yield return t.Run("chestcounts", "stack counts sit under their icons in an 8x10 wood chest, gui scale 1.5",
                c => Chest(c, 1.5f, "piece_chest_wood"), 120f);
            PilotKit.Cfg("8 - Containers", "Wood chest size", "");
            GuiScaler.SetScale(1f);
        }

        /// <summary>
        /// Spawns the chest, fills it with six stacks and a sword, opens it and takes a screenshot.
        /// It then reads the container grid's elements and checks where each stack's count text is
        /// actually drawn relative to its cell.
        /// </summary>
        private static IEnumerator Chest(TestPilot.Check c, float scale, string prefab)
        {
            Player p = PilotKit.Me;
            AdminPanel.Close();
            GuiScaler.SetScale(scale);

            GameObject chest = PilotKit.Spawn(prefab, PilotKit.Ahead(1.5f, 0f), 1);
            if (!c.Expect(chest != null, "no " + prefab)) yield break;
            yield return new WaitForSecondsRealtime(1f);

            Container cont = chest.GetComponentInChildren<Container>();
            Inventory box = cont.GetInventory();
            string[] want = { "Wood", "Stone", "Resin", "Coins", "Flint", "LeatherScraps" };
            int[] amounts = { 50, 37, 12, 999, 5, 1 };
            for (int i = 0; i < want.Length; i++)
            {
                ItemDrop.ItemData stack = PilotKit.Make(want[i], 1);
                // Prefabs that PilotKit.Make cannot build are skipped, so the chest may hold fewer
                // than six stacks. The later check asks for at least five counts.
                if (stack == null) continue;
                // Clamps each requested amount to the item's own maximum stack. For example, the
                // 999 Coins stays 999 only if that item's max allows it.
                stack.m_stack = Mathf.Min(amounts[i], stack.m_shared.m_maxStackSize);
                box.AddItem(stack);
            }
            ItemDrop.ItemData tool = PilotKit.Make("SwordBronze", 1);
            if (tool != null) box.AddItem(tool);

            c.Put("chest_size", box.GetWidth() + "x" + box.GetHeight());

            // Opens the container view. The 3 s wait lets the grid lay out before it is
            // photographed and measured.
            InventoryGui.instance.Show(cont, 1);
            yield return new WaitForSecondsRealtime(3f);
            c.Put("chest_open", InventoryGui.instance.IsContainerOpen());
            yield return Screen("chest_counts_" + prefab + "_" + box.GetWidth() + "x" + box.GetHeight() + "_s" + scale.ToString("0.0"), c);
            // Read again after the shot, so the report shows whether the capture step closed the
            // chest.
            c.Put("chest_open_after_shot", InventoryGui.instance.IsContainerOpen());

            // geometry, not pixels: measure where the counts are drawn
            List<InventoryElement> cells = Traverse.Create(
                Traverse.Create(InventoryGui.instance).Field("m_containerGrid").GetValue<InventoryGrid>()
            ).Field("m_elements").GetValue<List<InventoryElement>>();

            int seen = 0;
            List<string> wrong = new List<string>();
            List<string> all = new List<string>();
            foreach (ItemDrop.ItemData item in box.GetAllItems())
            {
                InventoryElement cell = cells.FirstOrDefault(
                    x => x != null && x.Position == item.m_gridPos);
                // Cells with no count label, or with a disabled one, are skipped and do not add to
                // seen.
                if (cell == null || cell.m_amount == null || !cell.m_amount.enabled) continue;
                seen++;

                Rect cellRect = World(cell.GetElementRectTransform());
                Rect iconRect = World(cell.m_icon.rectTransform);
                // ForceMeshUpdate rebuilds the TextMeshPro mesh so textBounds describes the
                // current text. textBounds is in the label's local space, so both corners go
                // through TransformPoint before being compared with the world-space cell rect.
                cell.m_amount.ForceMeshUpdate();
                Bounds bounds = cell.m_amount.textBounds;
                Vector3 lo = cell.m_amount.rectTransform.TransformPoint(bounds.min);
                Vector3 hi = cell.m_amount.rectTransform.TransformPoint(bounds.max);
                Rect textRect = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
                string line = item.m_shared.m_name + " '" + cell.m_amount.text + "' cell " + cellRect
                    + " icon " + iconRect + " text " + textRect + " align " + cell.m_amount.alignment
                    + " wrap " + cell.m_amount.enableWordWrapping + " size " + cell.m_amount.fontSize;
                all.Add(line);

                // under the icon, inside the cell
                bool under = textRect.xMin >= cellRect.xMin - 2f && textRect.xMax <= cellRect.xMax + 2f
                          && textRect.yMin >= cellRect.yMin - 2f && textRect.yMax <= cellRect.center.y + 2f;
                if (!under) wrong.Add(line);
            }
            c.Put("counts_checked", seen);
            c.Put("counts", string.Join("\n", all.ToArray()));
            c.Put("counts_wrong", string.Join("\n", wrong.ToArray()));
            // Checked after all reads, so a chest that closed partway is reported alongside the
            // measurements it spoiled.
            c.Expect(InventoryGui.instance.IsContainerOpen(), "the chest closed before the counts were read");
            c.Expect(seen >= 5, "only " + seen + " stack counts found in the chest");
            c.Expect(wrong.Count == 0, wrong.Count + " stack counts are not under their icons");

            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1f);
            PilotKit.Remove(chest);
        }

        // .....food slots and the grave..............................
        private static IEnumerator GraveFood(TestPilot t)
        {
            // Enables equipment and quick slots, the backpack and grave gear restore, and leaves
            // "Quick slots take any item" off. It then runs FoodOnly, Die, EnsureAlive and Take in
            // that order; Take depends on the _diedAt and OldStones that Die sets.
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots allowed", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Equipment and quick slots", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Quick slots take any item", false);
            PilotKit.Cfg("9 - Crafting and inventory", "Backpack", true);
            PilotKit.Cfg("1 - Quality of Life", "Grave puts your gear back on", true);
            yield return new WaitForSecondsRealtime(2f);

            yield return t.Run("gravefood", "food slots refuse what is not food",
                c => FoodOnly(c), 60f);
            yield return t.Run("gravefood", "die with a full backpack and food in the food slots",
                c => Die(c), 120f);
            yield return t.EnsureAlive("gravefood");
            yield return t.Run("gravefood", "the grave puts bag things back in the bag and food in the food slots",
                c => Take(c), 120f);
        }

        /// <summary>
        /// Null-safe. An item counts as food only if it is a Consumable with a positive health,
        /// stamina or eitr food value; a consumable with all three at zero is not food.
        /// </summary>
        private static bool IsFood(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        /// <summary>
        /// Callers treat a null result as a missing food slot.
        /// </summary>
        private static EquipmentSlots.Cell Food(int i)
        {
            return EquipmentSlots.Find(EquipmentSlots.Kind.Food, i);
        }

        /// <summary>
        /// First bag row of the slot cells. An item in a slot cell sits at grid y = Base() +
        /// slot.Row, and callers treat a negative value as having no slots.
        /// </summary>
        private static int Base()
        {
            return EquipmentSlots.SlotRowsFrom(PilotKit.Bag);
        }

        private static IEnumerator FoodOnly(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            yield return new WaitForSecondsRealtime(1f);

            EquipmentSlots.Cell slot = Food(0);
            int baseY = Base();
            c.Put("base", baseY);
            if (!c.Expect(slot != null && baseY >= 0, "no food slot")) yield break;
            // For example, with base 6, slot.Row 1 and slot.X 2, the food slot is bag cell (2,7).
            Vector2i spot = new Vector2i(slot.X, baseY + slot.Row);

            ItemDrop.ItemData sword = PilotKit.Make("SwordBronze", 1);
            ItemDrop.ItemData mead = PilotKit.Make("MeadHealthMinor", 1);
            ItemDrop.ItemData meat = PilotKit.Make("CookedMeat", 1);

            // CanSit (bag and position) and Fits (slot alone) are recorded separately, so the
            // report shows which of the two accepts an item.
            c.Put("sword_sits", EquipmentSlots.CanSit(PilotKit.Bag, spot, sword));
            c.Put("mead_sits", EquipmentSlots.CanSit(PilotKit.Bag, spot, mead));
            c.Put("meat_sits", EquipmentSlots.CanSit(PilotKit.Bag, spot, meat));
            c.Put("sword_fits", EquipmentSlots.Fits(slot, sword));
            c.Put("mead_fits", EquipmentSlots.Fits(slot, mead));
            c.Put("meat_fits", EquipmentSlots.Fits(slot, meat));

            // Tries a real AddItem at the food cell. A sword that was added is removed again
            // wherever it landed, so later runs start clean; the check only fails if it landed
            // exactly on the food cell.
            bool added = PilotKit.Bag.AddItem(sword, spot);
            c.Put("sword_added_at_food", added && sword.m_gridPos == spot);
            if (added) PilotKit.Bag.RemoveItem(sword);

            c.Expect(!EquipmentSlots.Fits(slot, sword) && !EquipmentSlots.CanSit(PilotKit.Bag, spot, sword), "a sword fits a food slot");
            c.Expect(!EquipmentSlots.Fits(slot, mead) && !EquipmentSlots.CanSit(PilotKit.Bag, spot, mead), "a mead fits a food slot");
            c.Expect(EquipmentSlots.Fits(slot, meat) && EquipmentSlots.CanSit(PilotKit.Bag, spot, meat), "cooked meat does not fit a food slot");
            c.Expect(!added || sword.m_gridPos != spot, "AddItem at a food slot took a sword");
        }

        /// <summary>
        /// Sorts by y*100 + x, which is reading order while the bag is narrower than 100. Each
        /// entry is "x,y:name", with * marking equipped items; the name comes from the drop prefab
        /// when there is one, otherwise from the shared name.
        /// </summary>
        private static string Layout(Inventory inv)
        {
            return string.Join(" ", inv.GetAllItems()
                .OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x)
                .Select(i => i.m_gridPos.x + "," + i.m_gridPos.y + ":"
                    + (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)
                    + (i.m_equipped ? "*" : "")).ToArray());
        }

        /// <summary>
        /// Snapshots existing tombstones so the grave made by this death can be told apart from
        /// older ones. It then equips a backpack and bronze gear, puts five-stacks into the three
        /// food cells, fills the remaining bag rows, records the layout and kills the player.
        /// </summary>
        private static IEnumerator Die(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            OldStones.Clear();
            foreach (TombStone stone in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (stone != null) OldStones.Add(stone);
            }
            PilotKit.ClearBag();
            yield return new WaitForSecondsRealtime(1f);

            ItemDrop.ItemData back = PilotKit.Give("MP_Backpack", 1, 3);
            c.Put("backpack", back != null);
            if (back != null) p.EquipItem(back, false);
            foreach (string armour in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "SwordBronze" })
            {
                ItemDrop.ItemData gear = PilotKit.Give(armour, 1, 1);
                if (gear != null) p.EquipItem(gear, false);
            }
            yield return new WaitForSecondsRealtime(2f);

            Inventory bag = PilotKit.Bag;
            int baseY = Base();
            // Read after the 2 s wait, so the base row and bag height reflect the backpack and
            // gear just equipped.
            c.Put("base_before", baseY);
            c.Put("bag_height", bag.GetHeight());

            string[] food = { "CookedMeat", "Raspberry", "QueensJam" };
            for (int i = 0; i < 3; i++)
            {
                EquipmentSlots.Cell slot = Food(i);
                ItemDrop.ItemData f = PilotKit.Make(food[i], 1);
                if (slot != null && f != null && baseY >= 0)
                {
                    f.m_stack = 5;   // top the stack up, not just the 1 it is made with
                    bag.AddItem(f, new Vector2i(slot.X, baseY + slot.Row));
                }
            }
            // fill the rest of the bag so it has to overflow into the normal rows
            string[] other = { "MeadHealthMinor", "Hammer", "MeadStaminaMinor", "Torch", "Wood", "AxeBronze", "Resin", "PickaxeAntler" };
            int oi = 0;
            // Every empty cell from row 4 up to the row before baseY gets the next name in turn;
            // oi modulo the list length wraps around, so the ninth filled cell gets
            // MeadHealthMinor again. When baseY is 4 or less, nothing is added.
            for (int y = 4; y < baseY; y++)
            {
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    if (bag.GetItemAt(x, y) == null)
                    {
                        ItemDrop.ItemData o = PilotKit.Make(other[oi++ % other.Length], 1);
                        if (o != null) bag.AddItem(o, new Vector2i(x, y));
                    }
                }
            }

            c.Put("cells", string.Join(" ", EquipmentSlots.Cells.Select(k => k.Kind.ToString() + k.Index + "@" + k.X + "," + k.Row).ToArray()));
            yield return new WaitForSecondsRealtime(1f);
            c.Put("layout_before", Layout(bag));
            c.Put("empty_before", bag.GetEmptySlots());

            // The death point is stored before the hit. God mode is switched off so the 99999
            // damage lands, and the scaled-time wait gives the death time to play out.
            _diedAt = p.transform.position;
            p.SetGodMode(false);
            HitData hit = new HitData();
            hit.m_damage.m_damage = 99999f;
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_point = p.transform.position;
            p.Damage(hit);
            yield return new WaitForSeconds(2f);
            c.Expect(p.IsDead(), "the tester did not die");
        }

        /// <summary>
        /// Turns god mode on, teleports back near _diedAt and picks a grave that is not in
        /// OldStones and lies within 20 units; if several match, the last one enumerated wins. It
        /// takes everything, then checks what ended up in each slot cell.
        /// </summary>
        private static IEnumerator Take(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            yield return PilotDev5.TeleportNear(_diedAt, c, 3f);
            yield return new WaitForSecondsRealtime(3f);

            TombStone grave = null;
            foreach (TombStone stone in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (stone != null && !OldStones.Contains(stone)
                    && Vector3.Distance(stone.transform.position, _diedAt) < 20f)
                    grave = stone;
            }
            if (!c.Expect(grave != null, "no grave")) yield break;

            Container box = grave.GetComponent<Container>();
            c.Put("grave_layout", Layout(box.GetInventory()));
            c.Put("base_after_respawn", Base());
            c.Put("bag_after_respawn", Layout(PilotKit.Bag));

            // The 4 s wait lets the taken items settle into the bag before the layout is read.
            box.TakeAll(p);
            yield return new WaitForSecondsRealtime(4f);

            Inventory bag = PilotKit.Bag;
            int baseY = Base();
            c.Put("base_after", baseY);
            c.Put("layout_after", Layout(bag));
            // Unity's overloaded == reports a destroyed grave as null, so an emptied and removed
            // grave prints "gone" instead of throwing.
            c.Put("left_in_grave", box == null || box.GetInventory() == null ? "gone" : Layout(box.GetInventory()));

            List<string> wrong = new List<string>();
            foreach (EquipmentSlots.Cell slot in EquipmentSlots.Cells)
            {
                // A food cell holding something that is not food is wrong, and any item at all in
                // a quick or misc cell is also counted as wrong. Cells are skipped when baseY is
                // negative.
                ItemDrop.ItemData item = baseY < 0 ? null : bag.GetItemAt(slot.X, baseY + slot.Row);
                if (item == null) continue;
                if (slot.Kind == EquipmentSlots.Kind.Food && !IsFood(item)) wrong.Add(slot.Kind.ToString() + slot.Index + ":" + item.m_shared.m_name);
                if (slot.Kind == EquipmentSlots.Kind.Quick || slot.Kind == EquipmentSlots.Kind.Misc) wrong.Add(slot.Kind.ToString() + slot.Index + ":" + item.m_shared.m_name);
            }
            int food_in = 0;
            // Counts how many of the first three food cells hold food after the take; at least two
            // of the three are required.
            for (int i = 0; i < 3; i++)
            {
                EquipmentSlots.Cell slot = Food(i);
                ItemDrop.ItemData item = slot != null && baseY >= 0 ? bag.GetItemAt(slot.X, baseY + slot.Row) : null;
                if (item != null && IsFood(item)) food_in++;
            }
            c.Put("food_back_in_slots", food_in);
            c.Put("not_food_in_food_slots", string.Join(",", wrong.ToArray()));
            c.Expect(wrong.Count == 0, "slots hold things that were in the bag: " + string.Join(", ", wrong.ToArray()));
            c.Expect(food_in >= 2, "only " + food_in + " food went back into the food slots");

            // Show with no container opens the player's own inventory, so the restored food slots
            // are on screen for the shot.
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(3f);
            yield return Screen("grave_food_slots", c);
            InventoryGui.instance.Hide();
        }

        // .....quest tracker under the status bar and F10 over it........
        private static IEnumerator Tracker(TestPilot t)
        {
            // Runs the single tracker check with a 120 s limit.
            yield return t.Run("questtracker", "Ydalir tracker clear of status effects and listed in F10",
                c => TrackerCheck(c), 120f);
        }

        /// <summary>
        /// Fills the status-effect list and sets a trial target if that type is loaded. It checks
        /// that the tracker is a HUD layout piece, that its text area overlaps no visible
        /// status-effect graphic, and that an F10 offset really moves it.
        /// </summary>
        private static IEnumerator TrackerCheck(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Cfg("1 - Quality of Life", "Move HUD pieces", true);

            // status effects so the list is full
            string[] wanted = { "Rested", "Shelter", "CampFire", "Wet", "Potion_health_minor", "Potion_stamina_minor", "Cold" };
            // Each effect is added by the stable hash of its name.
            foreach (string name in wanted)
                p.GetSEMan().AddStatusEffect(name.GetStableHashCode(), true, 0, 0f, -1);

            // TrialRoad is found by name through AccessTools, so the check still runs when that
            // type is absent. When it is found, the ElderId result is passed to Point with
            // Vector3.zero, and Guide is recorded.
            Type lodge = AccessTools.TypeByName("CysaRa.Lodge.TrialRoad");
            if (lodge != null)
            {
                string elder = Traverse.Create(lodge).Method("ElderId", new object[] { p }).GetValue<string>();
                Traverse.Create(lodge).Method("Point", new object[] { p, elder, Vector3.zero }).GetValue();
                c.Put("guide", Traverse.Create(lodge).Property("Guide").GetValue<string>());
            }
            c.Put("lodge_loaded", lodge != null);

            yield return new WaitForSecondsRealtime(4f);

            // of the pieces HudLayout tracks - one that is drawn but
            // missing from that list cannot be moved by F10
            HudLayout.Spot spot = HudLayout.All.FirstOrDefault(s => s.Id == "addon_hud_quest_tracker");
            c.Put("spots", string.Join(",", HudLayout.All.Select(s => s.Id).ToArray()));
            c.Expect(spot != null, "the tracker is not a HUD layout piece");

            Type trackerType = AccessTools.TypeByName("CysaRa.Lodge.QuestTracker");
            GameObject root = trackerType == null ? null
                : Traverse.Create(trackerType).Field("_root").GetValue<GameObject>();
            c.Put("tracker_shown", root != null && root.activeInHierarchy);
            if (!c.Expect(root != null && root.activeInHierarchy, "the tracker is not showing")) yield break;

            Text text = root.GetComponent<Text>();
            c.Put("tracker_text", text != null ? text.text : "");
            // measured over the lines of text, not the whole rect; the whole rect
            // is measured only when there is no text to measure
            Vector3[] corners = new Vector3[4];
            root.transform.GetComponent<RectTransform>().GetWorldCorners(corners);
            Rect whole = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
            // The text's preferred height is scaled into world units by lossyScale.y and capped at
            // the rect's height; the rect is then cut down to that strip at its top. For example,
            // a 300-high rect, preferredHeight 60 and scale 1.5 give a top strip 90 high.
            float lines = Mathf.Min(whole.height,
                text != null ? text.preferredHeight * root.transform.lossyScale.y : whole.height);
            Rect rect = Rect.MinMaxRect(whole.xMin, whole.yMax - lines, whole.xMax, whole.yMax);

            RectTransform bars = Hud.instance.m_statusEffectListRoot;
            List<string> hits = new List<string>();
            // The false argument leaves out inactive children. Disabled graphics, nearly
            // transparent ones (alpha 0.01 or less) and empty texts are skipped too, so only
            // visible parts can count as covered.
            foreach (Graphic g in bars.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.enabled || g.color.a <= 0.01f) continue;
                Text other = g as Text;
                if (other != null && string.IsNullOrEmpty(other.text)) continue;
                Rect r = World(g.rectTransform);
                if (r.Overlaps(rect)) hits.Add(g.name + " " + r);
            }
            c.Put("tracker_rect", rect.ToString());
            c.Put("overlaps", string.Join("\n", hits.ToArray()));

            yield return Screen("tracker_hud", c);
            c.Expect(hits.Count == 0, "the tracker covers " + hits.Count + " status effect parts");

            // and F10 can move it
            HudLayoutEditor.Open();
            yield return new WaitForSecondsRealtime(2f);
            yield return Screen("tracker_f10", c);
            HudLayout.Mover mover = HudLayout.Found("addon_hud_quest_tracker");
            c.Put("mover", mover != null);
            Vector2 before = root.transform.GetComponent<RectTransform>().anchoredPosition;
            HudLayout.SetOffset("addon_hud_quest_tracker", new Vector2(-300f, -200f));
            yield return new WaitForSecondsRealtime(1.5f);
            Vector2 after = root.transform.GetComponent<RectTransform>().anchoredPosition;
            c.Put("moved_from_to", before + " " + after);
            c.Expect((after - before).magnitude > 50f, "F10 did not move the tracker");
            HudLayoutEditor.Close(false);
            HudLayout.Reset("addon_hud_quest_tracker");
            yield return new WaitForSecondsRealtime(1f);
        }

        // .....enchanting window text fits, every language................
        private static IEnumerator EnchantFit(TestPilot t)
        {
            // Enables rarity and enchanting, then runs the window check once per language. use is
            // the per-iteration value the lambda captures, and the language is restored after the
            // last run.
            PilotKit.Cfg("6 - World", "Loot rarity", true);
            PilotKit.Cfg("6 - World", "Enchanting", true);
            yield return new WaitForSecondsRealtime(1f);
            foreach (string lang in Languages)
            {
                string use = lang;
                yield return t.Run("enchantfit", "enchanting window text fits, " + use,
                    c => Enchant(c, use), 150f);
            }
            PilotLanguage.Restore();
        }

        /// <summary>
        /// Graves that existed before Die, filled there and read in Take, so an older grave near
        /// the death point is not mistaken for the new one.
        /// </summary>
        private static readonly HashSet<TombStone> OldStones = new HashSet<TombStone>();
        private static readonly string[] Languages = { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

        /// <summary>
        /// Lays the label's text out again with vertical overflow allowed and measures its
        /// preferred height, then divides by pixelsPerUnit to get rect units. Boxes under 1 unit in
        /// either direction and empty labels pass. For example, a 40-high box that needs 44 fails
        /// with "needs 44 of 40 at size N".
        /// </summary>
        private static bool Fits(UnityEngine.UI.Text label, out string why)
        {
            why = null;
            Vector2 box = label.rectTransform.rect.size;
            if (box.x < 1f || box.y < 1f || string.IsNullOrEmpty(label.text)) return true;

            TextGenerationSettings settings = label.GetGenerationSettings(box);
            // With overflow allowed the generator reports the full height instead of clipping to
            // the box, so text that spills shows up as extra height.
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            if (label.resizeTextForBestFit)
            {
                // With best fit on, the font is pinned to the size the label actually drew at,
                // raised to at least its minimum, so the measurement matches what is on screen
                // rather than shrinking again.
                settings.resizeTextForBestFit = false;
                settings.fontSize = Mathf.Max(label.resizeTextMinSize,
                    label.cachedTextGenerator.fontSizeUsedForBestFit);
            }
            // A fresh TextGenerator is used, so the label's own cached generator is left as it
            // was.
            float needed = new TextGenerator().GetPreferredHeight(label.text, settings) / label.pixelsPerUnit;
            if (needed > box.y + 1.5f)
            {
                why = "'" + label.text.Replace("\n", " | ") + "' needs " + needed.ToString("0")
                    + " of " + box.y.ToString("0") + " at size " + settings.fontSize;
                return false;
            }
            return true;
        }

        // rows written on top of each other
        private static List<string> Overlaps(GameObject panel)
        {
            // Looks only at direct-child Text objects with text. Each pair is tested once (j
            // starts after i); a pair is reported when their anchoredPositions are within 2 units
            // (squared distance under 4) and they share the same alignment. Size and bounds are
            // not compared.
            List<string> bad = new List<string>();
            List<UnityEngine.UI.Text> texts = panel.GetComponentsInChildren<UnityEngine.UI.Text>()
                .Where(x => x.transform.parent == panel.transform && !string.IsNullOrEmpty(x.text)).ToList();
            for (int i = 0; i < texts.Count; i++)
            {
                for (int j = i + 1; j < texts.Count; j++)
                {
                    Vector2 a = texts[i].rectTransform.anchoredPosition;
                    Vector2 b = texts[j].rectTransform.anchoredPosition;
                    if ((a - b).sqrMagnitude < 4f && texts[i].alignment == texts[j].alignment)
                        bad.Add(texts[i].text + " / " + texts[j].text);
                }
            }
            return bad;
        }

        /// <summary>
        /// Switches language and spawns the table, then picks the first of five items that, after
        /// being given three marks and having every removable mark stripped, has no marks and a
        /// free place. It opens the crafting view at that table and shows the enchant window. It
        /// checks the rows for overlap, switches to Inscribe and checks that every text fits its
        /// box.
        /// </summary>
        private static IEnumerator Enchant(TestPilot.Check c, string lang)
        {
            Player p = PilotKit.Me;
            AdminPanel.Close();
            PilotLanguage.Use(lang);
            yield return new WaitForSecondsRealtime(1f);

            GameObject table = PilotKit.Spawn("MP_EnchantTable", PilotKit.Ahead(1.8f, 0f), 1);
            if (!c.Expect(table != null, "no MP_EnchantTable prefab")) yield break;
            PilotKit.NoCost(false);
            PilotKit.ClearBag();
            ItemDrop.ItemData sword = null;
            foreach (string prefab in new[] { "ArmorIronChest", "HelmetIron",
                "ArmorIronLegs", "ShieldBronzeBuckler", "SwordIron" })
            {
                ItemDrop.ItemData got = PilotKit.Carry(PilotKit.Make(prefab, 1));
                if (got == null) continue;
                LootRarity.Give(got, 3);
                // ToList copies the marks first, so removing them does not change the collection
                // being looped over.
                foreach (LootRarity.MarkLine ml in LootRarity.MarksOf(got).ToList())
                    if (LootRarity.CanRemove(got, ml.Code)) LootRarity.RemoveMark(got, ml.Code);
                if (LootRarity.MarksOf(got).Count == 0 && LootRarity.FreeSlots(got) > 0)
                {
                    // The first item that qualifies is kept under this variable and the loop
                    // stops; it may be armour or a shield as well as the sword. Items that fail
                    // are taken back out of the bag.
                    sword = got;
                    c.Put("test_item", prefab);
                    break;
                }
                PilotKit.Bag.RemoveItem(got);
            }
            if (!c.Expect(sword != null, "no item could be left with no marks and free places")) yield break;
            PilotKit.Give("MP_Runestone", 200, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("marks_left", LootRarity.MarksOf(sword).Count);
            c.Put("free", LootRarity.FreeSlots(sword));
            c.Expect(LootRarity.MarksOf(sword).Count == 0 && LootRarity.FreeSlots(sword) > 0,
                "the test sword should have no marks and free places");

            CraftingStation station = table.GetComponentInChildren<CraftingStation>();
            c.Put("station", station != null);
            if (station != null)
            {
                // Roof and fire requirements are turned off on the spawned station, and the
                // station is made current before the inventory opens.
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                p.SetCraftingStation(station);
                InventoryGui.instance.Show(null, 3);
            }
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("at_station", p.GetCurrentCraftingStation() != null);
            c.Put("inventory_open", InventoryGui.IsVisible());

            Traverse.Create(typeof(EnchantPanel)).Field("_crafting").SetValue(false);
            yield return new WaitForSecondsRealtime(1f);
            EnchantPanel.Show(sword);
            yield return new WaitForSecondsRealtime(1f);
            GameObject panel = Traverse.Create(typeof(EnchantPanel)).Field("_panel").GetValue<GameObject>();
            if (!c.Expect(panel != null, "the enchanting window did not open")) yield break;

            List<string> mark_overlaps = Overlaps(panel);
            c.Put("overlaps_marks", string.Join("\n", mark_overlaps.ToArray()));
            c.Expect(mark_overlaps.Count == 0, "texts drawn on top of each other: " + string.Join("; ", mark_overlaps.ToArray()));
            yield return Screen("enchant_marks_" + lang, c);

            // and with the options in it
            Traverse.Create(typeof(EnchantPanel)).Method("Pick", new object[] {
                Traverse.Create(typeof(EnchantPanel)).Field("_act").GetValue().GetType().GetField("Inscribe").GetValue(null) }).GetValue();
            yield return new WaitForSecondsRealtime(1f);
            // _panel is read again after Pick, so the object measured is whatever the field holds
            // now.
            panel = Traverse.Create(typeof(EnchantPanel)).Field("_panel").GetValue<GameObject>();
            // ForceUpdateCanvases plus one frame lets layout settle, so the rect sizes and
            // best-fit sizes that Fits reads are current.
            Canvas.ForceUpdateCanvases();
            yield return null;

            List<string> spill = new List<string>();
            int options = 0;
            foreach (UnityEngine.UI.Text text in panel.GetComponentsInChildren<UnityEngine.UI.Text>())
            {
                // A text under a Button that contains a line break is counted as one inscription
                // option.
                if (text.GetComponentInParent<UnityEngine.UI.Button>() != null && text.text.Contains("\n")) options++;
                string why;
                if (!Fits(text, out why)) spill.Add(why);
            }
            c.Put("options", options);
            c.Put("spill", string.Join("\n", spill.ToArray()));
            yield return Screen("enchant_inscribe_" + lang, c);

            c.Expect(options > 0, "no inscription options shown");
            // Only the first four spill messages go into the failure text; the full list is in
            // "spill".
            c.Expect(spill.Count == 0, spill.Count + " texts spill past their box: " + string.Join("; ", spill.Take(4).ToArray()));

            // The window is closed and the table removed, so the next language starts from a fresh
            // table.
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1f);
            PilotKit.Remove(table);
        }
    }
}
