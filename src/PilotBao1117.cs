using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CysaRa.Content
{
    // Live checks for 1.117 next to Brivovel Absolute Overhaul and Monster
    // Mayhem, with a look at which other Brivovel mods are loaded. The craft list
    // and screen runs also put screenshots under the shots folder. Settings are
    // restored afterwards.
    internal static class PilotBao1117
    {
        private const string S = "bao1117";
        private const string Cost = "chestcost";
        private const string CostPiece = "piece_workbench";

        // The newer checks on their own, under their own tag.
        private const string S26 = "bao1126";

        private const string SupportKey = "3 - Building/Support numbers while building";
        private const string CrouchKey = "2 - Player/Smaller body when crouching";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites[Cost] = CostSuite;
            TestPilot.Suites[S26] = Suite1126;
        }

        // What it costs to build, and where the materials come from, on their
        // own so a trace stays small.
        private static IEnumerator CostSuite(TestPilot t)
        {
            yield return t.Run(Cost, "crafting from nearby chests stays ours next to Brivovel", c =>
            {
                StaysOurs(c);
            });
            yield return t.Run(Cost, "placing a piece takes exactly its cost across bag and chests", c => ExactCost(c),
                timeout: 240f);
        }

        // Brivovel has no chest crafting of its own, so ours never steps aside
        // for it.
        private static void StaysOurs(TestPilot.Check c)
        {
            bool asideKept = StepAside.IsAside("8 - Containers/Craft from nearby chests");
            c.Put("bao_loaded", Bao);
            c.Put("craft_chests_aside", asideKept);
            c.Expect(!OtherMods.BaoAside.Any(r => r.Keys.Contains("8 - Containers/Craft from nearby chests")),
                "a Brivovel rule puts crafting from nearby chests aside, but Brivovel has no chest crafting of its own");
            if (Bao)
            {
                c.Expect(!asideKept, "crafting from nearby chests stepped aside next to Brivovel");
            }
        }

        private static string Status(Player p)
        {
            return Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());
        }

        private static GameObject Ghost(Player p)
        {
            return Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
        }

        private static bool GhostValid(Player p)
        {
            return Ghost(p) != null && Status(p) == "Valid";
        }

        // Turns a quarter at a time and steps the pitch until the ghost is
        // valid or the angles run out. The last status is recorded.
        private static IEnumerator AimForValid(Player p, TestPilot.Check c, string label)
        {
            // The pitch order starts at 20 and fans out either side, so the nearest usable angles
            // are tried first. Each pitch gets up to 15 frames to turn the ghost valid before the
            // next one is tried.
            var pitches = new[] {20f, 15f, 25f, 30f, 12f, 35f, 10f};
            int turn = 0;
            // At most four quarter turns, so the loop gives up after facing each way once. A ghost
            // that never turns valid leaves the last status in the trace instead of failing here.
            while (turn < 4 && !GhostValid(p))
            {
                // Turn 0 faces straight ahead, and turns 1 to 3 face 90, 180 and 270 degrees
                // around.
                PilotKit.Aim(Quaternion.Euler(0f, 90f * turn, 0f) * Vector3.forward);
                foreach (float pitch in pitches)
                {
                    // The pitch is written straight into the player's look field, so the next
                    // frame's placement update aims the ghost with it.
                    Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
                    for (int i = 0; i < 15 && !GhostValid(p); i++)
                    {
                        yield return null;
                    }
                    if (GhostValid(p))
                    {
                        break;
                    }
                }
                turn++;
            }
            c.Put(label + "_ghost", Status(p));
        }

        // The placement call the hammer runs each frame.
        private static readonly MethodInfo Placement = AccessTools.Method(typeof(Player), "UpdatePlacement");

        // The real placement call with the press just made and the tool ready,
        // so it places at once. Returns false when the call is gone or the tool
        // was not used.
        private static bool Click(Player p)
        {
            if (Placement == null)
            {
                return false;
            }
            Traverse pt = Traverse.Create(p);
            float now = Time.time;
            // The press time is set to now so the placement call reads it as a fresh click.
            pt.Field("m_placePressedTime").SetValue(now);
            // The last tool use is moved 10 seconds back so any tool cooldown has run out before
            // the call.
            pt.Field("m_lastToolUseTime").SetValue(now - 10f);
            // Stamina is topped up so a placement that costs stamina cannot fail for lack of it.
            p.AddStamina(p.GetMaxStamina());
            Placement.Invoke(p, new object[] {true, Time.deltaTime});
            // The tool use time only moves up to now when the placement went through, so this is
            // what tells a placement from a call that did nothing.
            return pt.Field("m_lastToolUseTime").GetValue<float>() >= now;
        }

        // ---- the count of an item across the bag and the nearby chests -------

        private static int InChests(Player p, string shared)
        {
            // This counts every container in range, locked or not, so it can differ from what
            // crafting is allowed to take from.
            return Nearby.CountIn(Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value), shared);
        }

        // True when a nearby chest is locked, since a locked chest keeps
        // crafting's hands off it. Nothing here reads or writes Brivovel state.
        private static bool LockMark(Container chest)
        {
            ZNetView view = chest != null ? Nearby.ViewOf(chest) : null;
            // A chest with no valid network view always counts as unlocked.
            return view != null && view.IsValid() && view.GetZDO().GetBool("MP_ChestLocked", false);
        }

        private static Dictionary<Container, int> PerChest(Player p, string shared)
        {
            // Keyed by container, so each chest is counted once even when the search returns it
            // more than once.
            Dictionary<Container, int> perChest = new Dictionary<Container, int>();
            foreach (Container chest in Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value))
            {
                if (chest != null && chest.GetInventory() != null)
                {
                    perChest[chest] = chest.GetInventory().CountItems(shared);
                }
            }
            return perChest;
        }

        private static int OnGround(Vector3 around, string shared, float range)
        {
            int count = 0;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                // Stacks are matched by their shared name, the same key the inventory counts use,
                // not by prefab name.
                if (drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == shared &&
                    (drop.transform.position - around).sqrMagnitude <= range * range)
                {
                    count += drop.m_itemData.m_stack;
                }
            }
            return count;
        }

        // What was around and what each nearby chest lost, so a trace says where
        // a material came from and why one was skipped.
        private static string ChestLines(Player p, Container ours, Dictionary<Container, int> before,
            Dictionary<Container, int> after)
        {
            // These are the chests crafting would actually draw from. Any chest in range that is
            // not in this list is marked skipped.
            List<Container> considered = Nearby.ForCrafting(p.transform.position, Plugin.ChestSearchRange.Value);
            List<string> lines = new List<string>();
            // The union keeps a chest that only shows up before or only after the placement, for
            // example one that was removed or spawned in between.
            foreach (Container chest in before.Keys.Union(after.Keys))
            {
                if (chest == null)
                {
                    continue;
                }
                // TryGetValue leaves the count at 0 when the chest is missing on one side, so a
                // chest that vanished reads as "n>0".
                before.TryGetValue(chest, out int was);
                after.TryGetValue(chest, out int now);
                lines.Add((chest == ours ? "test " : "") + Utils.GetPrefabName(chest.gameObject) + " at " +
                    Vector3.Distance(chest.transform.position, p.transform.position).ToString("0.0") + " m" +
                    (LockMark(chest) ? " locked" : "") + (considered.Contains(chest) ? "" : " skipped by crafting") +
                    ", " + was + ">" + now);
            }
            return string.Join("; ", lines.ToArray());
        }

        // ---- what the build cost adds up to, from the bag alone, the chests
        //      alone, and both ------------------------------------------------

        // The toggles the cost patch looks at, and what the cost run sets them to.
        private static readonly string[][] CostSettings = new[]
        {
            new[] {"8 - Containers", "Craft from nearby chests"},
            new[] {"8 - Containers", "Crafting leaves in chests"},
            new[] {"8 - Containers", "Crafting leaves per item"},
            new[] {"3 - Building", "Free building"},
            new[] {"3 - Building", "Builder plans"},
            new[] {"3 - Building", "Build area width"},
            new[] {"3 - Building", "Build area length"},
            new[] {"8 - Containers", "Crafting never takes"},
            new[] {"8 - Containers", "Locked chests keep crafting out"},
            new[] {"8 - Containers", "Chests collect items on the ground"},
            new[] {"8 - Containers", "Chests pass items to neighbours"},
            new[] {"8 - Containers", "Stations use nearby chests"},
            new[] {"9 - Crafting and inventory", "Quick-stack at home"},
            new[] {"6 - World", "Dropped items tidy into chests"}
        };

        /// <summary>
        /// Each value belongs to the setting at the same index in CostSettings, so the two arrays
        /// have to stay the same length and in the same order. For example, index 0 turns crafting
        /// from nearby chests on and index 5 sets the build area width to 1.
        /// </summary>
        private static readonly object[] CostValues =
        {
            true, 0, "", false, false, 1, 1, "", false, false, false, false, false, false
        };

        // A workbench built next to one chest and put through the real placement
        // call with the toggles the patch looks at set as asked. The chest
        // always holds enough, so whatever the bag lacks has to come from it.
        private static IEnumerator ExactCost(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 spot = PilotDev5.FlatLand(p.transform.position, c);
            yield return PilotDev5.TeleportNear(spot, c, 0f);
            // With the no-cost cheat on, placing would take nothing and every count check would
            // fail. The cheat is only switched off here and is not switched back on afterwards.
            if (p.NoCostCheat())
            {
                p.ToggleNoPlacementCost();
            }
            // Our toggles are put back afterwards.
            object[] was = CostSettings.Select(s => PilotKit.CfgGet(s[0], s[1])).ToArray();
            // Builder plans are turned off for the run and put back in the finally block.
            bool planning = Plans.Active;
            Plans.Active = false;
            GameObject chestGo = null;
            try
            {
                // The settings are applied inside the try, so the finally block restores them even
                // when a yield cuts the run short.
                for (int i = 0; i < CostSettings.Length; i++)
                {
                    PilotKit.Cfg(CostSettings[i][0], CostSettings[i][1], CostValues[i]);
                }
                // An empty bag, so only what each case puts in it counts toward the bag side.
                PilotKit.ClearBag();
                ItemDrop.ItemData hammer = PilotKit.Give("Hammer");
                p.EquipItem(hammer);
                chestGo = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(-2.5f));
                // The chest is given our player as its creator, so any check on who owns the chest
                // lets crafting use it.
                chestGo?.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                // Gives the spawned chest time to settle and register before the nearby search
                // runs.
                yield return new WaitForSeconds(1.5f);
                Container chest = chestGo != null ? chestGo.GetComponent<Container>() : null;
                GameObject bench = PilotKit.Prefab(CostPiece);
                Piece piece = bench?.GetComponent<Piece>();
                // Stops early when there is nothing with a positive cost to measure. The finally
                // block still removes the chest and restores the settings.
                if (!c.Expect(chest != null && piece != null && piece.m_resources != null &&
                    piece.m_resources.Any(r => r != null && r.m_amount > 0 && r.m_resItem != null),
                    "no chest or no workbench with a cost to place"))
                {
                    yield break;
                }
                c.Put("cost", string.Join(", ",
                    piece.m_resources.Where(r => r != null && r.m_resItem != null)
                        .Select(r => r.m_amount + " " + r.m_resItem.name).ToArray()));
                // The chests in range, and how many of them are locked, for
                // the trace.
                List<Container> nearby = Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value);
                c.Put("chests_in_range", nearby.Count);
                c.Put("chests_locked_in_range", nearby.Count(LockMark));
                c.Put("chest_lock_on", ChestLock.On);
                c.Expect(p.SetSelectedPiece(piece), "the workbench could not be picked in the hammer");
                // With a cost of 5, the short case carries 2 (integer division) and the chest has
                // to give 3.
                yield return OneCase(c, p, piece, chest, "short", need => need / 2, false);
                // With a cost of 5, bag_enough carries 6, so the bag covers it all and the chest
                // gives nothing.
                yield return OneCase(c, p, piece, chest, "bag_enough", need => need + 1, false);
                // chest_only leaves nothing in the bag, so the whole cost has to come from the
                // chest.
                yield return OneCase(c, p, piece, chest, "chest_only", need => 0, false);
                // bag_full carries nothing of the material but fills every free slot, so the chest
                // has to cover the cost even with no room in the bag.
                yield return OneCase(c, p, piece, chest, "bag_full", need => 0, true);
            }
            finally
            {
                PilotKit.Remove(chestGo);
                for (int i = 0; i < CostSettings.Length; i++)
                {
                    // A null means the setting could not be read, so it is left as the run set it
                    // instead of being written as null.
                    if (was[i] != null)
                    {
                        PilotKit.Cfg(CostSettings[i][0], CostSettings[i][1], was[i]);
                    }
                }
                Plans.Active = planning;
            }
        }

        // One way of holding the materials: each cost item is put in the bag as
        // asked, the bag is filled up with a filler when it is meant to be full,
        // and the placement then has to add up to the cost exactly across both.
        // The materials always sit in the chest as well, so the chest is never
        // the missing part.
        private static IEnumerator OneCase(TestPilot.Check c, Player p, Piece piece, Container chest,
            string label, Func<int, int> carry, bool fill)
        {
            Inventory bag = p.GetInventory();
            Inventory box = chest.GetInventory();
            List<Piece.Requirement> needs =
                piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amount > 0).ToList();
            foreach (Piece.Requirement requirement in needs)
            {
                string shared = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Both sides are emptied of this material first, so what was left over from the
                // previous case cannot count toward this one.
                bag.RemoveItem(shared, bag.CountItems(shared));
                box.RemoveItem(shared, box.CountItems(shared));
                int backpack = carry(requirement.m_amount);
                if (backpack > 0)
                {
                    PilotKit.Give(requirement.m_resItem.name, backpack);
                }
                // The chest always gets the cost plus 3. With a cost of 5 it holds 8, so every
                // case has enough between the bag and the chest.
                box.AddItem(requirement.m_resItem.name, requirement.m_amount + 3);
            }
            // The filler has to be an item the workbench does not need, or filling the bag would
            // change the material counts. It is null when all three names are in the cost, and
            // then no filling is done.
            string filler = new[] {"Resin", "Flint", "Feathers"}.FirstOrDefault(f =>
                needs.All(r => r.m_resItem.name != f));
            if (fill && filler != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(filler);
                // Falls back to stacks of 1 when the prefab is missing, but then it may need more
                // than the 200 tries to fill the bag.
                int stack = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize : 1;
                // The 200 cap stops the loop when Give cannot fill a slot and the empty slot count
                // never reaches zero.
                for (int i = 0; i < 200 && bag.GetEmptySlots() > 0; i++)
                {
                    PilotKit.Give(filler, stack);
                }
                c.Put(label + "_empty_slots", bag.GetEmptySlots());
            }
            // Gives any container or item updates time to settle before the "before" counts are
            // taken.
            yield return new WaitForSeconds(0.6f);
            Dictionary<string, int> bagBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name,
                r => bag.CountItems(r.m_resItem.m_itemData.m_shared.m_name));
            Dictionary<string, int> chestBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name,
                r => InChests(p, r.m_resItem.m_itemData.m_shared.m_name));
            // The counts per chest are kept so the trace can show which chest paid.
            Dictionary<string, Dictionary<Container, int>> heldBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name,
                r => PerChest(p, r.m_resItem.m_itemData.m_shared.m_name));
            Dictionary<string, int> groundBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name,
                r => OnGround(p.transform.position, r.m_resItem.m_itemData.m_shared.m_name, Plugin.ChestSearchRange.Value + 5f));
            // A failed expectation is only logged here. The placement is still tried, so the trace
            // shows what happened.
            c.Expect(p.HaveRequirements(piece, Player.RequirementMode.CanBuild), label +
                ": the bag and the chest together do not cover the workbench");
            p.SetSelectedPiece(piece);
            // One frame for the hammer to pick up the new selection before it is read back.
            yield return null;
            c.Expect(p.GetSelectedPiece() == piece, label + ": the hammer has " +
                (p.GetSelectedPiece() != null ? p.GetSelectedPiece().name : "nothing") + " picked, not the workbench");

            yield return AimForValid(p, c, label);
            // The pieces that already exist are noted, so the new workbench can be told apart from
            // any that were there before.
            HashSet<Piece> before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
            bool placed = Click(p);
            yield return new WaitForSeconds(0.6f);
            GameObject ghost = Ghost(p);
            // The new piece must be a workbench that was not there before, is not the ghost and is
            // within 15 m, which keeps out other workbenches in the loaded world.
            Piece built = UnityEngine.Object.FindObjectsOfType<Piece>().FirstOrDefault(x =>
                !before.Contains(x) && x.gameObject != ghost &&
                Utils.GetPrefabName(x.gameObject) == CostPiece &&
                Vector3.Distance(x.transform.position, p.transform.position) < 15f);
            c.Put(label + "_placed", placed);
            if (c.Expect(placed && built != null, label + ": the hammer did not place the workbench, ghost " + Status(p)))
            {
                foreach (Piece.Requirement requirement in needs)
                {
                    string shared = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int bagAfter = bag.CountItems(shared);
                    int chestAfter = InChests(p, shared);
                    int fromBag = bagBefore[shared] - bagAfter;
                    int fromChest = chestBefore[shared] - chestAfter;
                    // The bag is expected to be drawn from first. With a cost of 5 and 2 in the
                    // bag, it wants 2 from the bag and 3 from the chests.
                    int wantFromBag = Mathf.Min(bagBefore[shared], requirement.m_amount);
                    c.Put(label + "_" + requirement.m_resItem.name, "bag " + bagBefore[shared] + ">" + bagAfter +
                        ", chests " + chestBefore[shared] + ">" + chestAfter + ", cost " + requirement.m_amount);
                    c.Put(label + "_" + requirement.m_resItem.name + "_chests",
                        ChestLines(p, chest, heldBefore[shared], PerChest(p, shared)));
                    c.Put(label + "_" + requirement.m_resItem.name + "_ground", groundBefore[shared] + ">" +
                        OnGround(p.transform.position, shared, Plugin.ChestSearchRange.Value + 5f));
                    // Checks the total first, so too much or too little taken is reported apart
                    // from the wrong split.
                    c.Expect(fromBag + fromChest == requirement.m_amount, label + ": " + requirement.m_resItem.name +
                        " cost " + (fromBag + fromChest) + " in all instead of " + requirement.m_amount);
                    c.Expect(fromBag == wantFromBag && fromChest == requirement.m_amount - wantFromBag,
                        label + ": " + requirement.m_resItem.name + " came " + fromBag + " from the bag and " +
                        fromChest + " from chests, want " + wantFromBag + " and " + (requirement.m_amount - wantFromBag));
                }
            }
            // The built workbench is removed even when the checks failed, so the next case places
            // into the same space.
            if (built != null)
            {
                PilotKit.Remove(built.gameObject);
            }
            if (fill && filler != null)
            {
                // The filler is removed by its shared name, since the bag counts items by that
                // name.
                string name = ObjectDB.instance.GetItemPrefab(filler)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
                if (name != null)
                {
                    bag.RemoveItem(name, bag.CountItems(name));
                }
            }
            // Lets the world settle before the next case counts again.
            yield return new WaitForSeconds(0.6f);
        }

        // ---- who is here -----------------------------------------------------

        private static bool Bao => OtherMods.Loaded("brivovel.astafaraios.BrivovelAbsoluteOverhaul");

        // Brivovel's config entry by section and key, to stop and start the
        // feature its own switch turns on. Null when the entry is not there.
        private static ConfigEntryBase BaoEntry(string section, string key)
        {
            // Null when Brivovel is not loaded or its plugin object was not created.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelAbsoluteOverhaul", out PluginInfo info) || info?.Instance == null)
            {
                return null;
            }
            ConfigDefinition definition = new ConfigDefinition(section, key);
            return info.Instance.Config.ContainsKey(definition) ? info.Instance.Config[definition] : null;
        }

        // A class inside Brivovel's own assembly, by its namespaced name.
        private static Type BaoType(string name)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelAbsoluteOverhaul", out PluginInfo info) || info?.Instance == null)
            {
                return null;
            }
            return info.Instance.GetType().Assembly.GetType(name, false);
        }

        // One of the counters in Brivovel's crafting cache, read by name. -1 when
        // the counter is not there.
        private static long BaoCount(string field)
        {
            Type cache = BaoType("Brivovel.Features.Interface.InterfacePerformanceCache");
            object box = cache != null ? AccessTools.Field(cache, field)?.GetValue(null) : null;
            // Only a long value counts. A missing field, a missing class or a field of another
            // type all give -1.
            return box is long hits ? hits : -1L;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "who is here", c =>
            {
                c.Put("bao_loaded", Bao);
                c.Put("cache_setting", BaoEntry("31 - Interface - Performance", "Enable Crafting UI Refresh Cache")?.BoxedValue);
            });

            // Our crafting extras on, and some materials in the bag.
            PilotKit.Cfg("1 - Quality of Life", "Crafting search", true);
            PilotKit.Cfg("1 - Quality of Life", "Craft category tabs", true);
            PilotKit.Cfg("1 - Quality of Life", "Craft sort button", true);
            // Materials so the workbench list has recipes that can be crafted. They stay in the
            // bag after the suite.
            foreach (string[] stack in new[] {new[] {"Wood", "80"}, new[] {"Stone", "40"}, new[] {"LeatherScraps", "10"}, new[] {"DeerHide", "10"}, new[] {"Flint", "20"}, new[] {"Resin", "20"}})
            {
                PilotKit.Give(stack[0], int.Parse(stack[1]));
            }
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "craft list stays full through refreshes, search and tabs", c => CraftList(c, true),
                timeout: 60f);

            // And once with ours off, so only Brivovel is working on the list.
            PilotKit.Cfg("1 - Quality of Life", "Crafting search", false);
            PilotKit.Cfg("1 - Quality of Life", "Craft category tabs", false);
            PilotKit.Cfg("1 - Quality of Life", "Craft sort button", false);
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "craft list stays full with our crafting extras off", c => CraftList(c, false),
                timeout: 60f);

            yield return t.Run(S, "twin features step aside only while the Brivovel one is on", c => Twinned(c),
                timeout: 120f);

            yield return t.Run(S, "repair: Brivovel's repair all stands back when ours charges", c =>
            {
                Type ours = BaoType("Brivovel.Crafting.RepairService");
                MethodBase repairAll = ours != null ? AccessTools.Method(ours, "RepairAll") : null;
                HarmonyLib.Patches patched = repairAll != null ? Harmony.GetPatchInfo(repairAll) : null;
                bool bridged = patched != null && patched.Prefixes.Any(p =>
                    (p.PatchMethod.DeclaringType?.FullName ?? "").StartsWith("CysaRa", StringComparison.Ordinal));
                c.Put("repair_all_found", repairAll != null);
                c.Put("our_bridge_hooked", bridged);
                if (Bao)
                {
                    c.Expect(repairAll != null, "Brivovel's RepairService.RepairAll is gone");
                    c.Expect(bridged, "our repair bridge is not on Brivovel's repair all");
                }
            });

            yield return t.Run(S, "new compat strings in the game language", c =>
            {
                List<string> missing = new[]
                {
                    "compat_ov_brivovel_hud", "compat_ov_brivovel_unlocks", "compat_ov_brivovel_ship_pins",
                    "compat_ov_brivovel_wisplight", "compat_ov_brivovel_torch",
                    "rest_aside_bao_area_repair", "rest_aside_bao_paths", "rest_aside_bao_food_curve",
                    "rest_aside_bao_shield", "rest_aside_bao_crossbow", "rest_aside_bao_arrows", "rest_aside_bao_bees"
                }.Where(k => string.IsNullOrEmpty(Loc.T(k)) || Loc.T(k) == k).ToList();
                c.Put("missing", string.Join(",", missing.ToArray()));
                c.Expect(missing.Count == 0, "strings missing in the game language");
            });

            // The 1.117 checks also run here under this suite's tag. Suite1126 runs them alone
            // under its own tag.
            yield return Checks1126(t, S);

            yield return CostSuite(t);
        }

        // ---- the craft list under Brivovel's cached rows ----------------------

        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly MethodInfo UpdateCraftingPanel =
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

        private static int Count()
        {
            // -1 means the recipe list could not be read at all, which keeps it apart from an
            // empty list.
            if (!(Available?.GetValue(InventoryGui.instance) is System.Collections.IList list))
            {
                return -1;
            }
            return list.Count;
        }

        // How many of the delivered rows still have their button showing on
        // screen.
        private static int Shown()
        {
            if (!(Available?.GetValue(InventoryGui.instance) is System.Collections.IList list) || list.Count == 0)
            {
                return 0;
            }
            // The row type is read from the first element, so all rows are taken to share it.
            PropertyInfo elementOf = AccessTools.Property(list[0].GetType(), "InterfaceElement");
            int shown = 0;
            foreach (object element in list)
            {
                // A row counts only when its button is active on screen. A destroyed button reads
                // as null and is not counted.
                if ((elementOf?.GetValue(element) as GameObject) is GameObject g && g != null && g.activeInHierarchy)
                {
                    shown++;
                }
            }
            return shown;
        }

        private static void Refresh()
        {
            // The false is passed as the method's only argument.
            UpdateCraftingPanel?.Invoke(InventoryGui.instance, new object[] {false});
        }

        // Opens the crafting window at a workbench, refreshes it, closes and
        // opens it again, and checks the full list is still there after each
        // step. With the crafting extras on it also drives the search and the
        // tabs.
        private static IEnumerator CraftList(TestPilot.Check c, bool mpFeatures)
        {
            GameObject go = PilotKit.Spawn(CostPiece, PilotKit.Ahead(1.4f));
            if (!c.Expect(go != null, "no workbench"))
            {
                yield break;
            }
            yield return new WaitForSeconds(1.5f);
            CraftingStation station = go.GetComponentInChildren<CraftingStation>();
            if (station != null)
            {
                // The use distance is raised to at least 8 and the roof and fire rules are lifted,
                // so a workbench spawned in open ground can still be used.
                station.m_useDistance = Mathf.Max(station.m_useDistance, 8f);
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                station.Interact(PilotKit.Me, false, false);
            }
            yield return new WaitForSeconds(0.6f);
            // Falls back to opening the window by hand when the interaction did not open it.
            if (!InventoryGui.IsVisible())
            {
                PilotKit.Me.SetCraftingStation(station);
                InventoryGui.instance.Show(null, 3);
            }
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(InventoryGui.IsVisible(), "crafting window did not open"))
            {
                PilotKit.Remove(go);
                yield break;
            }

            c.Put("bao_cache_found", RecipeButtonPool.OthersFound);
            // These counters are read before the steps, so only the change during this run is
            // reported.
            long skippedBefore = BaoCount("_recipeSkipped");
            int told = RecipeButtonPool.OthersToldToRebuild;
            int full = Count();
            int shown = Shown();
            c.Put("full", full);
            c.Put("full_shown", shown);
            // A list of 3 or fewer rows would make losing rows too small to notice.
            c.Expect(full > 3, "the workbench list is nearly empty to begin with");

            List<string> steps = new List<string>();
            int worst = full;

            // A few refreshes in a row, each checked for the full list.
            for (int i = 0; i < 4; i++)
            {
                Refresh();
                yield return null;
                int count = Count();
                int on = Shown();
                steps.Add("refresh" + i + "=" + count + "/" + on);
                // The worst reading keeps the lower of the recipe count and the visible rows, so
                // rows that are there but hidden also count as lost.
                worst = Mathf.Min(worst, Mathf.Min(count, on));
            }

            // Close and reopen, which rebuilds the window from scratch.
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.4f);
            InventoryGui.instance.Show(null, 3);
            yield return new WaitForSeconds(0.8f);
            steps.Add("reopen=" + Count() + "/" + Shown());
            worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));

            if (mpFeatures)
            {
                // Our search, through the handler the search box runs. A search
                // for wood has to leave some rows and no more than the full list.
                Traverse search = Traverse.Create(typeof(CraftSearch));
                search.Method("OnChanged", new[] {typeof(string)}, new object[] {"wood"}).GetValue();
                yield return null;
                int filtered = Count();
                steps.Add("search_wood=" + filtered + "/" + Shown());
                c.Expect(filtered > 0 && filtered <= full, "search for wood shows nothing or more than the full list");
                // Clearing the search must bring back the full list, and that is folded into the
                // worst reading.
                search.Method("OnChanged", new[] {typeof(string)}, new object[] {""}).GetValue();
                yield return null;
                steps.Add("search_cleared=" + Count() + "/" + Shown());
                worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));

                // Building tab through the same pick the button runs.
                Traverse tabs = Traverse.Create(typeof(CraftCategories));
                tabs.Method("Pick", new[] {typeof(int)}, new object[] {1}).GetValue();
                yield return null;
                steps.Add("tab1=" + Count() + "/" + Shown());
                tabs.Method("Pick", new[] {typeof(int)}, new object[] {0}).GetValue();
                yield return null;
                steps.Add("tab_all=" + Count() + "/" + Shown());
                worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));
            }

            c.Put("steps", string.Join(" ", steps.ToArray()));
            c.Put("worst", worst);
            c.Put("bao_skipped", BaoCount("_recipeSkipped") - skippedBefore);
            c.Put("we_told_bao", RecipeButtonPool.OthersToldToRebuild - told);
            c.Put("last_kept", RecipeButtonPool.Kept);
            // Every step has to show at least the full list from the start. The filtered search
            // and the building tab are left out of this on purpose.
            c.Expect(worst >= full, "the craft list lost rows after a refresh (" + worst + " of " + full + ")");
            if (Bao)
            {
                // Next to Brivovel, at least one rebuild request to its cache has to have gone out
                // during the run.
                c.Expect(RecipeButtonPool.OthersToldToRebuild > told,
                    "we never told Brivovel's cache to rebuild");
            }
            yield return Snap(mpFeatures ? "bao_craft_extras" : "bao_craft_plain");

            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.6f);
            PilotKit.Remove(go);
        }

        // A twin of ours only steps aside while Brivovel is here, and our path
        // speed comes back when Brivovel's path travel is switched off while the
        // game runs, then steps aside again when it is switched back.
        private static IEnumerator Twinned(TestPilot.Check c)
        {
            yield return new WaitForSeconds(3f);   // let the rules catch up
            List<string> now = new List<string>();
            foreach (string[] twin in Twins)
            {
                // The third entry of each twin is our setting key, as section/name.
                bool aside = StepAside.IsAside(twin[2]);
                // Only the part after the slash is kept for the short report.
                now.Add(twin[2].Substring(twin[2].IndexOf('/') + 1) + "=" + (aside ? "aside" : "ours"));
                // This expects every twin aside exactly when Brivovel is loaded, whatever Brivovel's
                // own switches are set to.
                c.Expect(aside == Bao, twin[2] + (Bao ? " did not step aside next to Brivovel" : " stepped aside with no Brivovel"));
            }
            c.Put("with_bao_on", string.Join(", ", now.ToArray()));
            if (!Bao)
            {
                yield break;   // the switching is only worth proving with Brivovel there
            }

            ConfigEntryBase paths = BaoEntry("20 - Quality of Life - Paths", "Enable Path Travel");
            if (!c.Expect(paths != null, "Brivovel's Enable Path Travel not found"))
            {
                yield break;
            }
            object was = paths.BoxedValue;
            // Brivovel's path switch is turned off while the game runs. The 6 second waits give the
            // step-aside rules time to notice.
            paths.BoxedValue = false;
            yield return new WaitForSeconds(6f);
            bool backToUs = !StepAside.IsAside("2 - Player/Path speed multiplier") && !StepAside.IsAside("2 - Player/Ground effects");
            // The food curve stands for the twins tied to other switches. It has to stay aside
            // while only paths are off.
            bool othersStay = StepAside.IsAside("2 - Player/Food decay curve");
            // The switch is put back before the checks are written, so a failed expectation does
            // not leave Brivovel changed.
            paths.BoxedValue = was;
            yield return new WaitForSeconds(6f);
            bool asideAgain = StepAside.IsAside("2 - Player/Path speed multiplier");
            c.Put("paths_back_to_us_when_bao_off", backToUs);
            c.Put("food_curve_still_aside", othersStay);
            c.Put("paths_aside_again", asideAgain);
            c.Expect(backToUs, "our path speed stayed aside after Brivovel's paths were turned off");
            c.Expect(othersStay, "the food curve came back when only paths were turned off");
            c.Expect(asideAgain, "our path speed did not step aside again");
        }

        // A screenshot by name under the suite's shots folder, taken at the end
        // of the frame.
        private static IEnumerator Snap(string name)
        {
            yield return new WaitForEndOfFrame();
            // Two folders above the output folder, then shots and this suite's tag. Both suite
            // tags save under bao1117.
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            System.IO.Directory.CreateDirectory(dir);
            // The capture type is looked up by name, so nothing is saved when the screen capture
            // module cannot be found, and no error is raised.
            System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?
                .GetMethod("CaptureScreenshot", new[] {typeof(string)})?
                .Invoke(null, new object[] {System.IO.Path.Combine(dir, name + ".png")});
            // Real time, so the wait still runs when the game's time scale is paused or slowed.
            yield return new WaitForSecondsRealtime(0.8f);
        }

        // ---- mods that were not here when this ran before 1.117 --------------

        private static bool Bmm => OtherMods.Loaded("brivovel.astafaraios.BrivovelMonsterMayhem");

        private static IEnumerator Suite1126(TestPilot t)
        {
            yield return Checks1126(t, S26);
        }

        // The 1.117 checks for the mods that were not here when this ran before.
        private static IEnumerator Checks1126(TestPilot t, string tag)
        {
            yield return t.Run(tag, "which Brivovel mods are here", c =>
            {
                c.Put("bao", VersionOf("brivovel.astafaraios.BrivovelAbsoluteOverhaul"));
                foreach (string guid in BrivovelFamily)
                {
                    // The short name after the last dot is used as the key in the report.
                    c.Put(guid.Substring(guid.LastIndexOf('.') + 1), VersionOf(guid));
                }
                c.Put("gates", OtherMods.GateSignature());
            });

            yield return t.Run(tag, "new twins step aside only while the Brivovel side is on", c => Twinned1126(c),
                timeout: 120f);

            yield return t.Run(tag, "warning lines know when the Brivovel side is on", c => Warnings(c));

            yield return t.Run(tag, "a named chest warns next to Brivovel's chest labels", c => ChestNameWarning(c),
                timeout: 60f);

            yield return t.Run(tag, "spearfishing leaves thrown spears to Brivovel", c => SpearsLeft(c));

            yield return t.Run(tag, "Brivovel's short tooltips and the CysaRa lines", c => Tooltips(c),
                timeout: 60f);

            yield return t.Run(tag, "no game method carries a transpiler from both mods", c => PatchClash(c));

            yield return t.Run(tag, "Brivovel hooks CysaRa reaches into are still there", c => Bridges(c));

            yield return t.Run(tag, "Monster Mayhem leaves CysaRa creatures alone and keeps its own tames", c => MayhemLeavesOurs(c),
                timeout: 60f);

            yield return t.Run(tag, "chest, map and Brivovel station screens for a look", c => Screens(c),
                timeout: 120f);

            yield return t.Run(tag, "new compat strings in the game language", c =>
            {
                List<string> missing = Strings1126.Where(k =>
                    string.IsNullOrEmpty(Loc.T(k)) || Loc.T(k) == k).ToList();
                c.Put("missing", string.Join(",", missing.ToArray()));
                c.Expect(missing.Count == 0, "strings missing in the game language");
            });
        }

        private static string VersionOf(string guid)
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info?.Metadata != null
                ? info.Metadata.Version.ToString()
                : "not loaded";
        }

        private static ConfigEntryBase EntryOf(string guid, string section, string key)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info?.Instance == null)
            {
                return null;
            }
            ConfigDefinition definition = new ConfigDefinition(section, key);
            return info.Instance.Config.ContainsKey(definition) ? info.Instance.Config[definition] : null;
        }

        // True when a mod's own switch is there and on.
        private static bool Wanted(string guid, string section, string key)
        {
            ConfigEntryBase entry = EntryOf(guid, section, key);
            return entry != null && OtherMods.Truthy(entry.BoxedValue, fallback: true);
        }

        // True when the user put the twin's rule id in NeverStepAsideFor, or
        // turned stepping aside off altogether.
        private static bool Kept(string id)
        {
            // A missing setting counts as stepping aside on.
            bool stepAside = Plugin.StepAsideForOtherMods == null || Plugin.StepAsideForOtherMods.Value;
            string keep = Plugin.NeverStepAsideFor?.Value ?? "";
            // Entries may be split by comma or semicolon and are compared trimmed and without
            // case. An empty list keeps nothing.
            return !stepAside || keep.Split(new[] {',', ';'}).Any(x =>
                string.Equals(x.Trim(), id, StringComparison.OrdinalIgnoreCase));
        }

        // One twin, judged against the switch that owns it. It is not expected
        // aside when the user keeps the rule.
        private static void Judge(TestPilot.Check c, List<string> report, string guid,
            StepAside.Rule[] rules, string[] twin)
        {
            // The rule is found by our setting key. Its Id is what the user lists to keep the
            // rule.
            StepAside.Rule rule = rules.FirstOrDefault(r => r.Keys.Contains(twin[2]));
            if (!c.Expect(rule != null, "no step aside rule holds " + twin[2]))
            {
                return;
            }
            bool expected = OtherMods.Loaded(guid) && Wanted(guid, twin[0], twin[1]) &&
                (twin[2] != SupportKey || Wanted(guid, twin[0], "Show Support")) && !Kept(rule.Id);
            bool aside = StepAside.IsAside(twin[2]);
            // Shown as "missing" when the switch cannot be found.
            object switchNow = EntryOf(guid, twin[0], twin[1])?.BoxedValue;
            report.Add(twin[2].Substring(twin[2].IndexOf('/') + 1) + "=" + (aside ? "aside" : "ours") + " (" + (switchNow ?? "missing") + ")");
            c.Expect(aside == expected, twin[2] + (expected ? " did not step aside while " : " stepped aside although ") +
                twin[0] + "/" + twin[1] + " is " + (switchNow ?? "missing"));
        }

        private static IEnumerator Twinned1126(TestPilot.Check c)
        {
            yield return new WaitForSeconds(3f);   // let the rules catch up
            List<string> report = new List<string>();
            foreach (string[] twin in Twins1126)
            {
                Judge(c, report, "brivovel.astafaraios.BrivovelAbsoluteOverhaul", OtherMods.BaoAside, twin);
            }
            foreach (string[] twin in BmmTwins)
            {
                Judge(c, report, "brivovel.astafaraios.BrivovelMonsterMayhem", OtherMods.BmmAside, twin);
            }
            c.Put("twins", string.Join(", ", report.ToArray()));
            // No flip when the user keeps the rule, since it never steps aside and could not
            // follow the switch.
            if (Bao && !Kept("bao_crouch"))
            {
                yield return Flip(c, "brivovel.astafaraios.BrivovelAbsoluteOverhaul", "27 - Quality of Life - Sneak", "Adjust Crouched Collider",
                    CrouchKey, "crouch");
            }
            if (Bmm && !Kept("bmm_deer"))
            {
                yield return Flip(c, "brivovel.astafaraios.BrivovelMonsterMayhem", "31 - Deer", "Enable Deer Taming",
                    "6 - World/Tameable deer", "deer");
            }
        }

        // Switches their switch while the game runs and watches our copy of the
        // twin follow it, then puts the switch back the way it was.
        private static IEnumerator Flip(TestPilot.Check c, string guid, string section, string key,
            string ours, string label)
        {
            ConfigEntryBase entry = EntryOf(guid, section, key);
            if (!c.Expect(entry != null, section + "/" + key + " not found"))
            {
                yield break;
            }
            object was = entry.BoxedValue;
            // A switch value that cannot be read as true or false is taken as on, the same
            // fallback Wanted uses.
            bool wasOn = OtherMods.Truthy(was, fallback: true);
            entry.BoxedValue = !wasOn;
            yield return new WaitForSeconds(6f);
            // Ours should be aside exactly when their switch is now on, which is the opposite of
            // how it started.
            bool flipped = StepAside.IsAside(ours) == !wasOn;
            // The switch is put back before the second wait, so the checks below see the restore.
            entry.BoxedValue = was;
            yield return new WaitForSeconds(6f);
            bool back = StepAside.IsAside(ours) == wasOn;
            c.Put(label + "_follows_their_switch", flipped);
            c.Put(label + "_back_after", back);
            c.Expect(flipped, ours + " did not follow " + section + "/" + key + " when it was switched");
            c.Expect(back, ours + " did not come back when " + section + "/" + key + " was put back");
        }

        // ---- what changes once their side is on ------------------------------

        // Every warning line of every neighbour by its id, read from OtherMods
        // by name.
        private static Dictionary<string, OtherMods.Overlap> AllOverlaps()
        {
            Dictionary<string, OtherMods.Overlap> all = new Dictionary<string, OtherMods.Overlap>(StringComparer.Ordinal);
            // The neighbour list is read by name through reflection. When it cannot be read, the
            // result is empty and every warning line shows as missing.
            if (AccessTools.Field(typeof(OtherMods), "Neighbours")?.GetValue(null) is OtherMods.Neighbour[] ns)
            {
                foreach (OtherMods.Neighbour n in ns)
                {
                    foreach (OtherMods.Overlap o in n.Overlaps)
                    {
                        // A later neighbour with the same warning id replaces the earlier one.
                        all[o.Id] = o;
                    }
                }
            }
            return all;
        }

        // A warning line's live reading, true when the reading throws.
        private static bool Theirs(OtherMods.Overlap overlap)
        {
            try
            {
                return overlap.Theirs();
            }
            catch (Exception)
            {
                // A reading that throws counts as the other side being on.
                return true;
            }
        }

        // The warning lines report against the switch on the other side.
        private static void Warnings(TestPilot.Check c)
        {
            Dictionary<string, OtherMods.Overlap> all = AllOverlaps();
            List<string> states = new List<string>();
            foreach (string[] pair in BaoOverlaps.Concat(BmmOverlaps))
            {
                if (!c.Expect(all.TryGetValue(pair[0], out OtherMods.Overlap overlap), "no warning line " + pair[0]))
                {
                    continue;
                }
                bool theirs = Theirs(overlap);
                states.Add(pair[0] + "=" + (theirs ? "on" : "off"));
                string neighbour = pair[0].StartsWith("bmm_", StringComparison.Ordinal)
                    ? "brivovel.astafaraios.BrivovelMonsterMayhem"
                    : "brivovel.astafaraios.BrivovelAbsoluteOverhaul";
                // With the neighbour missing, every warning has to be off, whatever it is.
                if (!OtherMods.Loaded(neighbour))
                {
                    c.Expect(!theirs, pair[0] + " says the other side is on with the mod missing");
                    continue;
                }
                // The bed warning has no switch behind it and must stand whenever Brivovel is
                // loaded.
                if (pair[0] == "brivovel_double_bed")
                {
                    c.Expect(theirs, "the dragon bed warning is off with Brivovel loaded");
                }
                else if (pair[0] == "brivovel_spears" || pair[0] == "brivovel_cooking" || pair[0] == "brivovel_hoe" ||
                    pair[0] == "brivovel_trash" || pair[0] == "brivovel_chest_names" || pair[0] == "brivovel_coords" ||
                    pair[0] == "bmm_bosses" || pair[0] == "bmm_mounts" || pair[0] == "bmm_doors")
                {
                    c.Expect(theirs == Wanted(neighbour, pair[1], pair[2]), pair[0] + " does not follow " + pair[1] + "/" + pair[2]);
                }
            }
            c.Put("warnings", string.Join(", ", states.ToArray()));
            c.Put("tooltips_fold", OtherMods.BaoFoldsTooltips());
            c.Put("raids_held", OtherMods.BmmHoldsRaids());
        }

        // Our chest names on, so the warning has to stand exactly when
        // Brivovel's chest labels are on too. The setting is put back afterwards.
        private static IEnumerator ChestNameWarning(TestPilot.Check c)
        {
            object was = PilotKit.CfgGet("8 - Containers", "Chest names");
            PilotKit.Cfg("8 - Containers", "Chest names", true);
            yield return new WaitForSeconds(1f);
            // Refresh is called after the wait so the warning list is built with chest names on.
            OtherMods.Refresh();

            bool labels = Bao && Wanted("brivovel.astafaraios.BrivovelAbsoluteOverhaul", "27 - Quality of Life - Chests", "Enable Chest Labels");
            OtherMods.Found found = OtherMods.All.FirstOrDefault(f => f.Guid == "brivovel.astafaraios.BrivovelAbsoluteOverhaul");
            bool warned = found != null && found.Active.Any(o => o.Id == "brivovel_chest_names");
            c.Put("bao_found", found != null);
            c.Put("chest_names_warned", warned);
            c.Put("key_clashes", found != null ? string.Join(" | ", found.KeyClashes.ToArray()) : "");
            c.Put("summary", OtherMods.Summary() ?? "");
            // The warning has to stand exactly when Brivovel is loaded and its chest labels are on.
            c.Expect(warned == labels, labels ? "no chest name warning with both chest namers on" :
                "a chest name warning with Brivovel's labels off or Brivovel missing");

            if (was != null)
            {
                PilotKit.Cfg("8 - Containers", "Chest names", was);
            }
            yield return new WaitForSeconds(0.5f);
            OtherMods.Refresh();
        }

        // Spearfishing counts thrown spears, arrows and bolts. Next to Brivovel's
        // fishing it leaves spears to that and keeps the rest. On its own it
        // counts all three.
        private static void SpearsLeft(TestPilot.Check c)
        {
            Traverse t = Traverse.Create(typeof(Spearfishing));
            bool spears = t.Method("Throws", new[] {typeof(Skills.SkillType)}, new object[] {Skills.SkillType.Spears}).GetValue<bool>();
            bool arrows = t.Method("Throws", new[] {typeof(Skills.SkillType)}, new object[] {Skills.SkillType.Bows}).GetValue<bool>();
            bool bolts = t.Method("Throws", new[] {typeof(Skills.SkillType)}, new object[] {Skills.SkillType.Crossbows}).GetValue<bool>();
            // A missing switch counts as on, but only when Brivovel is loaded.
            bool fishingOn = Bao && Wanted("brivovel.astafaraios.BrivovelAbsoluteOverhaul", "01 - Features", "Fishing & Throwing");
            c.Put("brivovel_fishing", fishingOn);
            c.Put("our_spears", spears);
            c.Put("our_arrows", arrows);
            c.Put("our_bolts", bolts);
            c.Expect(spears == !fishingOn, fishingOn ? "Spearfishing still catches with thrown spears next to Brivovel's own" :
                "Spearfishing left spears out with no Brivovel fishing on");
            c.Expect(arrows && bolts, "Spearfishing stopped catching with arrows or bolts");
        }

        // A Brivovel item, known by its _bal ending, that does not stack.
        private static ItemDrop.ItemData BrivovelItem()
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                // Only unstackable items are used, so the tooltip is that of a single item.
                if (prefab != null && prefab.name.EndsWith("_bal", StringComparison.Ordinal) && prefab.GetComponent<ItemDrop>() != null)
                {
                    ItemDrop.ItemData item = PilotKit.Make(prefab.name);
                    if (item?.m_shared != null && item.m_shared.m_maxStackSize <= 1)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        // With our source line on, the tooltip as shown and, next to Brivovel,
        // in its detailed style. The detailed one may not be shorter when
        // Brivovel folds, and the tooltip warning has to agree with the folding.
        // Both switches are put back.
        private static IEnumerator Tooltips(TestPilot.Check c)
        {
            // Falls back to the iron sword when no Brivovel item is loaded.
            ItemDrop.ItemData item = BrivovelItem() ?? PilotKit.Make("SwordIron");
            if (!c.Expect(item != null, "no item to build a tooltip for"))
            {
                yield break;
            }
            object was = PilotKit.CfgGet("1 - Quality of Life", "Say which mod added a thing");
            PilotKit.Cfg("1 - Quality of Life", "Say which mod added a thing", true);
            yield return new WaitForSeconds(0.5f);

            // The tooltip is read in whatever style is set now.
            string shown = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel) ?? "";
            string full = shown;
            ConfigEntryBase style = Bao ? EntryOf("brivovel.astafaraios.BrivovelAbsoluteOverhaul", "31 - Interface - Tooltips", "BAO Tooltip Display Style") : null;
            if (style != null && style.SettingType.IsEnum)
            {
                object before = style.BoxedValue;
                try
                {
                    // Detailed is read by name. A style type without that name throws, the error
                    // is recorded, and full stays equal to shown.
                    style.BoxedValue = Enum.Parse(style.SettingType, "Detailed");
                    full = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel) ?? "";
                }
                catch (Exception e)
                {
                    c.Put("style_error", e.Message);
                }
                finally
                {
                    // The style is always put back, even when reading the tooltip threw.
                    style.BoxedValue = before;
                }
            }

            bool folds = OtherMods.BaoFoldsTooltips();
            bool ourSourceWarned = AllOverlaps().TryGetValue("brivovel_tooltips", out OtherMods.Overlap overlap) && Theirs(overlap);
            c.Put("item", item.m_dropPrefab != null ? item.m_dropPrefab.name : "?");
            c.Put("folds", folds);
            c.Put("lines_shown", shown.Split('\n').Length);
            c.Put("lines_full", full.Split('\n').Length);
            // Our source line is recognised by its color code in the tooltip text.
            c.Put("our_line_in_full", full.Contains("#9b8bbf"));
            c.Put("our_line_shown", shown.Contains("#9b8bbf"));
            c.Expect(folds == ourSourceWarned, "the tooltip warning and Brivovel's folding disagree");
            // Only checked when Brivovel folds. Otherwise the two tooltips can differ in length
            // either way.
            c.Expect(!folds || full.Length >= shown.Length, "the detailed tooltip came out shorter than the folded one");

            if (was != null)
            {
                PilotKit.Cfg("1 - Quality of Life", "Say which mod added a thing", was);
            }
        }

        // Which side owns a patch, by the assembly it was written in, since one
        // method is usually patched by the same mod more than once.
        private static string OwnerSide(HarmonyLib.Patch p)
        {
            Assembly a = p?.PatchMethod?.DeclaringType?.Assembly;
            if (a == null)
            {
                return "";
            }
            // Our own patches are found by their assembly being this plugin's.
            if (a == typeof(Plugin).Assembly)
            {
                return "mp";
            }
            // Any assembly whose name starts with Brivovel counts as that side. Patches from any
            // other mod give an empty side and are left out.
            return (a.GetName().Name ?? "").StartsWith("Brivovel", StringComparison.Ordinal) ? "brivovel" : "";
        }

        // Counts the methods that carry a transpiler from both mods, which is
        // the clash a prefix duplicate check is not watching for.
        private static void PatchClash(TestPilot.Check c)
        {
            List<string> transpiled = new List<string>();
            List<string> canSkip = new List<string>();
            int shared = 0;
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
                if (info == null)
                {
                    continue;
                }
                HashSet<string> owners = new HashSet<string>(info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Select(OwnerSide).Where(s => s.Length > 0));
                // Methods with patches from only one of the two sides are skipped.
                if (owners.Count < 2)
                {
                    continue;
                }
                shared++;
                string name = method.DeclaringType?.Name + "." + method.Name;
                if (info.Transpilers.Any(p => OwnerSide(p) == "mp") && info.Transpilers.Any(p => OwnerSide(p) == "brivovel"))
                {
                    transpiled.Add(name);
                }
                // Two boolean prefixes on one method both get the chance to skip
                // it. That alone is how the two mods step around each other, so
                // it is counted rather than failed, since a deliberate pair of
                // hand-offs looks exactly like it from here.
                bool ourBlocker = info.Prefixes.Any(p => OwnerSide(p) == "mp" && p.PatchMethod.ReturnType == typeof(bool));
                bool theirBlocker = info.Prefixes.Any(p => OwnerSide(p) == "brivovel" && p.PatchMethod.ReturnType == typeof(bool));
                if (ourBlocker && theirBlocker)
                {
                    canSkip.Add(name);
                }
            }
            c.Put("methods_patched_by_both", shared);
            c.Put("both_may_skip", canSkip.Count);
            // Only the first 40 names go in the trace, so the line stays short.
            c.Put("both_may_skip_list", string.Join(", ", canSkip.Take(40).ToArray()));
            c.Put("both_transpile", string.Join(", ", transpiled.ToArray()));
            // Only transpilers from both sides fail the check, since two rewrites of the same code
            // may step on each other.
            c.Expect(transpiled.Count == 0, "a game method is rewritten by a transpiler from both mods: " +
                string.Join(", ", transpiled.ToArray()));
        }

        // The two Brivovel hooks CysaRa calls into by name. Neither exists
        // when Brivovel is not loaded, and that must stay survivable.
        private static void Bridges(TestPilot.Check c)
        {
            c.Put("bao_loaded", Bao);
            if (!Bao)
            {
                return;
            }
            Type cache = BaoType("Brivovel.Features.Interface.InterfacePerformanceCache");
            Type repair = BaoType("Brivovel.Crafting.RepairService");
            MethodInfo invalidate = cache != null ? AccessTools.Method(cache, "InvalidateRecipeSignature") : null;
            MethodInfo repairAll = repair != null ? AccessTools.Method(repair, "RepairAll") : null;
            c.Put("recipe_cache", invalidate != null);
            c.Put("repair_all", repairAll != null);
            // The rebuild call has to be static and take no arguments, since it is called with
            // neither an instance nor arguments.
            c.Expect(invalidate != null && invalidate.IsStatic && invalidate.GetParameters().Length == 0,
                "Brivovel's crafting cache rebuild call moved, so the craft list handshake no longer finds it");
            c.Expect(repairAll != null, "Brivovel's repair all moved, so our repair bridge no longer finds it");

            // The same for the Mayhem methods the creature guard hooks, which
            // are found by name, so a renamed one shows up here.
            if (!Bmm)
            {
                return;
            }
            MethodBase owns = MayhemKeepsOff.OwnerTarget();
            MethodBase stance = MayhemKeepsOff.StanceTarget();
            MethodBase mounts = MayhemKeepsOff.MountTarget();
            MethodBase riding = MayhemKeepsOff.RiddenTarget();
            c.Put("mayhem_owner_check", owns != null);
            c.Put("mayhem_stances", stance != null);
            c.Put("mayhem_saddles", mounts != null);
            c.Put("mayhem_riding", riding != null);
            c.Expect(owns != null && stance != null && mounts != null && riding != null,
                "a Monster Mayhem method the creature guard hooks has moved, so CysaRa creatures may get its stances again");
        }

        private static GameObject OurTamePrefab()
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            // MP_Horse is tried first. Otherwise the first tameable prefab with its own AI that
            // carries our name is used.
            GameObject horse = ZNetScene.instance.GetPrefab("MP_Horse");
            if (horse != null && horse.GetComponent<Tameable>() != null)
            {
                return horse;
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && ServerOnlyMode.OurName(prefab.name) &&
                    prefab.GetComponent<Tameable>() != null && prefab.GetComponent<BaseAI>() != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        // Asks the guard the same question Mayhem's patches ask, so the check
        // follows whichever creatures get guarded instead of naming a prefab.
        private static bool Owned(MethodBase owns, GameObject go)
        {
            // Any result that is not a true bool, including a missing method, counts as not owned.
            return owns != null && go != null && owns.Invoke(null, new object[] {go}) is bool b && b;
        }

        // Checks the guard claims a creature of ours and not a plain wolf,
        // spawns one of ours to see Mayhem's stance keeper stays off it, then a
        // wolf to show Mayhem still looks after what it should. Everything put
        // in the world here is removed again.
        private static IEnumerator MayhemLeavesOurs(TestPilot.Check c)
        {
            c.Put("bmm_loaded", Bmm);
            if (!Bmm)
            {
                yield break;
            }
            bool applied = MayhemKeepsOff.Applied;
            c.Put("guard_in_place", applied);
            c.Expect(applied, "the guard that keeps Monster Mayhem off CysaRa creatures is not in place");
            MethodBase owns = MayhemKeepsOff.OwnerTarget();
            GameObject ours = OurTamePrefab();
            GameObject wolf = PilotKit.Prefab("Wolf");
            bool weOwnOurs = Owned(owns, ours);
            bool weOwnWolf = Owned(owns, wolf);
            c.Put("our_prefab", ours != null ? ours.name : "none");
            c.Put("ours_left_alone", weOwnOurs);
            c.Put("wolf_left_alone", weOwnWolf);
            // Passes when we have no tameable creature of our own to test with.
            c.Expect(ours == null || weOwnOurs, "Monster Mayhem still treats " + (ours != null ? ours.name : "?") + " as one of its tames");
            c.Expect(!weOwnWolf, "Monster Mayhem was told to leave wolves alone too");

            // By the prefab, so no troll has to be in the world.
            GameObject troll = PilotKit.Prefab("Troll");
            Tameable trollTame = troll != null ? troll.GetComponent<Tameable>() : null;
            MethodBase stances = MayhemKeepsOff.StanceTarget();
            // Only checked when we made trolls tameable. A null stance result means Mayhem's
            // stances are held back.
            if (trollTame != null && stances != null && MayhemKeepsOff.MadeByUs("Troll"))
            {
                object barred = stances.Invoke(null, new object[] {trollTame});
                c.Put("troll_has_mayhem_stances", barred != null);
                c.Expect(barred == null, "a troll CysaRa made tameable still gets Monster Mayhem's roam and stay only stances");
            }

            bool taming = Wanted("brivovel.astafaraios.BrivovelMonsterMayhem", "30 - Creature Taming", "Enabled");
            c.Put("mayhem_taming", taming);
            if (ours != null)
            {
                GameObject made = PilotKit.Spawn(ours.name, PilotKit.Ahead(3f));
                yield return new WaitForSeconds(1.5f);
                // The spawned creature is removed in finally, even when a check throws.
                try
                {
                    Tameable tame = made != null ? made.GetComponent<Tameable>() : null;
                    // The component is looked up by its type name, so this works without a
                    // reference to Mayhem.
                    bool keeper = made != null && made.GetComponent("TamedStanceController") != null;
                    c.Put("our_creature_spawned", made != null);
                    c.Put("our_creature_has_stance_keeper", keeper);
                    c.Put("our_creature_commandable", tame != null && tame.m_commandable);
                    c.Expect(made == null || !keeper, ours.name + " got Monster Mayhem's stance keeper, which clears its follow target");
                }
                finally
                {
                    PilotKit.Remove(made);
                }
            }

            // The wolf is placed 2 to the side of where our creature stood, so the two spawns do
            // not overlap.
            GameObject meadow = PilotKit.Spawn("Wolf", PilotKit.Ahead(3f, 2f));
            yield return new WaitForSeconds(1.5f);
            try
            {
                bool keeper = meadow != null && meadow.GetComponent("TamedStanceController") != null;
                c.Put("wolf_has_stance_keeper", keeper);
                // Only meaningful when Mayhem is taking wolves on, since it
                // looks after nothing at all when that switch is off.
                c.Expect(!taming || meadow == null || keeper,
                    "Monster Mayhem no longer looks after wolves, so the guard reaches too far");
            }
            finally
            {
                PilotKit.Remove(meadow);
            }
            c.Put("kept_creatures", MayhemKeepsOff.CreaturesKept);
            c.Put("kept_tames", MayhemKeepsOff.TamesKept);
            c.Put("kept_saddles", MayhemKeepsOff.SaddlesKept);
        }

        // A chest, the large map and a few Brivovel stations opened with our
        // extras on, with a screenshot of each for a look. Restores every
        // setting after.
        private static IEnumerator Screens(TestPilot.Check c)
        {
            string[][] settings = new[]
            {
                new[] {"9 - Crafting and inventory", "Storage buttons"}, new[] {"9 - Crafting and inventory", "Trash items"},
                new[] {"1 - Quality of Life", "Map coordinates for players"}, new[] {"1 - Quality of Life", "Map pin search"},
                new[] {"1 - Quality of Life", "Crafting search"}, new[] {"1 - Quality of Life", "Craft category tabs"},
                new[] {"1 - Quality of Life", "Craft sort button"}, new[] {"1 - Quality of Life", "Show grow timers"}
            };
            object[] was = settings.Select(s => PilotKit.CfgGet(s[0], s[1])).ToArray();
            List<GameObject> made = new List<GameObject>();
            try
            {
                foreach (string[] s in settings)
                {
                    // Every setting is turned on for the screenshots. The originals were read
                    // above and go back in finally.
                    PilotKit.Cfg(s[0], s[1], true);
                }
                yield return new WaitForSeconds(1f);

                GameObject chestGo = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(2f));
                made.Add(chestGo);
                yield return new WaitForSeconds(1f);
                Container chest = chestGo != null ? chestGo.GetComponent<Container>() : null;
                if (chest != null)
                {
                    chest.GetInventory().AddItem("Wood", 30);
                    chest.GetInventory().AddItem("Stone", 20);
                    // The chest is opened directly rather than by interacting, so no distance or
                    // access rule can stop it.
                    InventoryGui.instance.Show(chest, 1);
                    yield return new WaitForSeconds(1.5f);
                    c.Put("chest_open", InventoryGui.IsVisible());
                    yield return Snap("bao1126_chest");
                    InventoryGui.instance.Hide();
                    yield return new WaitForSeconds(0.6f);
                }

                if (Minimap.instance != null)
                {
                    Traverse.Create(Minimap.instance).Method("SetMapMode", new[] {typeof(Minimap.MapMode)}, new object[] {Minimap.MapMode.Large}).GetValue();
                    yield return new WaitForSeconds(1.5f);
                    c.Put("map_search_aside", StepAside.IsAside("1 - Quality of Life/Map pin search"));
                    yield return Snap("bao1126_map");
                    // The map goes back to small so it does not cover the later screenshots.
                    Traverse.Create(Minimap.instance).Method("SetMapMode", new[] {typeof(Minimap.MapMode)}, new object[] {Minimap.MapMode.Small}).GetValue();
                    yield return new WaitForSeconds(0.6f);
                }

                // Two Brivovel stations, skipped when they are not in this game.
                foreach (string station in new[] {"piece_fletcher_bal", "piece_alchemylab_bal"})
                {
                    // Stations whose prefab is not in the game are recorded and skipped.
                    if (PilotKit.Prefab(station) == null)
                    {
                        c.Put(station, "not in this game");
                        continue;
                    }
                    GameObject go = PilotKit.Spawn(station, PilotKit.Ahead(1.6f));
                    made.Add(go);
                    yield return new WaitForSeconds(1.5f);
                    CraftingStation cs = go != null ? go.GetComponentInChildren<CraftingStation>() : null;
                    if (cs != null)
                    {
                        cs.m_useDistance = Mathf.Max(cs.m_useDistance, 8f);
                        cs.m_craftRequireRoof = false;
                        cs.m_craftRequireFire = false;
                        cs.Interact(PilotKit.Me, false, false);
                    }
                    else if (go != null)
                    {
                        // Pieces without a crafting station are opened through whatever they can
                        // be interacted with.
                        go.GetComponentInChildren<Interactable>()?.Interact(PilotKit.Me, false, false);
                    }
                    yield return new WaitForSeconds(1.5f);
                    c.Put(station, InventoryGui.IsVisible() ? "open" : "did not open");
                    yield return Snap("bao1126_" + station);
                    if (InventoryGui.IsVisible())
                    {
                        InventoryGui.instance.Hide();
                    }
                    yield return new WaitForSeconds(0.6f);
                }
            }
            finally
            {
                // Every object spawned here is in this list, so all of them are removed even when
                // the run stops partway.
                foreach (GameObject g in made)
                {
                    PilotKit.Remove(g);
                }
                for (int i = 0; i < settings.Length; i++)
                {
                    if (was[i] != null)
                    {
                        PilotKit.Cfg(settings[i][0], settings[i][1], was[i]);
                    }
                }
            }
        }

        // The Brivovel switch and our twin behind it, so the check can read both
        // and tell how ours judged the other.
        private static readonly string[][] Twins = new[]
        {
            new[] {"29 - Quality of Life - Area Repair", "Enable Area Repair", "3 - Building/Area repair radius"},
            new[] {"20 - Quality of Life - Paths", "Enable Path Travel", "2 - Player/Path speed multiplier"},
            new[] {"16 - Survival - Food", "Enable Gentler Food Decay", "2 - Player/Food decay curve"},
            new[] {"32 - Combat - Quality of Life", "Auto Equip Recent Shield", "4 - Combat/Shield follows weapon"},
            new[] {"32 - Combat - Quality of Life", "Keep Crossbow and Grappling Hook Loaded", "4 - Combat/Keep crossbows loaded"},
            new[] {"01 - Features", "Fishing & Throwing", "4 - Combat/Arrow recovery chance"},
            new[] {"28 - Farming & Water", "Enable Beehive Pollination", "5 - Production/Beehives speed up crops"}
        };

        // 1.117's twins and their switches. The support numbers also need
        // Brivovel's Show Support switch on before they step aside.
        private static readonly string[][] Twins1126 = new[]
        {
            new[] {"27 - Quality of Life - Sneak", "Adjust Crouched Collider", CrouchKey},
            new[] {"31 - Movement", "Enable Contextual Ledge Climb", "2 - Player/Hop out of water"},
            new[] {"27 - Quality of Life - Advanced", "Enable Terrain Reset", "3 - Building/Reset ground on the hoe"},
            new[] {"32 - Combat - Shield Bash", "Enable Shield Bash", "4 - Combat/Tower shield bash"},
            new[] {"27 - Quality of Life - Interface", "Enable Map Pin Search", "1 - Quality of Life/Map pin search"},
            new[] {"27 - QoL - Building Health", "Enable Hammer Health Display", SupportKey}
        };

        // Mayhem's taming switches against their twins.
        private static readonly string[][] BmmTwins = new[]
        {
            new[] {"31 - Deer", "Enable Deer Taming", "6 - World/Tameable deer"},
            new[] {"32 - Hare", "Enable Hare Taming", "6 - World/Tameable hares"}
        };

        // Each pair is our warning line and the option on the other side that
        // makes it appear. An empty switch is one the line reports flat out.
        private static readonly string[][] BaoOverlaps = new[]
        {
            new[] {"brivovel_double_bed", "", ""},
            new[] {"brivovel_chest_names", "27 - Quality of Life - Chests", "Enable Chest Labels"},
            new[] {"brivovel_hoe", "27 - QoL - Hoe Radius", "Enabled"},
            new[] {"brivovel_trash", "27 - QoL - Inventory", "Enable Discard Item"},
            new[] {"brivovel_storage", "27 - Quality of Life - Quick Store", "Enable Quick Store"},
            new[] {"brivovel_grow_timers", "28 - Farming & Water - Interface", "Show Plant Growth Time"},
            new[] {"brivovel_station_timers", "27 - Quality of Life - Interface", "Show Station Details"},
            new[] {"brivovel_coords", "27 - QoL - Map Coordinates", "Enable Coordinates Overlay"},
            new[] {"brivovel_tooltips", "31 - Interface - Tooltips", "Enable BAO Tooltip Presentation"},
            new[] {"brivovel_spears", "01 - Features", "Fishing & Throwing"},
            new[] {"brivovel_cooking", "18 - Cooking", "Enable Perfect Meals"}
        };

        /// <summary>
        /// A warning id starting with bmm_ is how Warnings tells a Mayhem line from a Brivovel one.
        /// </summary>
        private static readonly string[][] BmmOverlaps = new[]
        {
            new[] {"bmm_doors", "12 - Monster AI", "Enable Monster Door Interaction"},
            new[] {"bmm_mounts", "30 - Creature Taming", "Enabled"},
            new[] {"bmm_bosses", "20 - Boss Combat", "Enable Nearby Player Scaling"},
            new[] {"bmm_feeding", "30 - Creature Taming", "Enable Animal Container Feeding"},
            new[] {"bmm_tame_any", "30 - Creature Taming", "Enabled"},
            new[] {"bmm_raids", "10 - Creature Systems", "Minimum Players For Random Events"}
        };

        // The keys added in 1.117, so the check catches one that was left out.
        private static readonly string[] Strings1126 =
        {
            "compat_ov_brivovel_double_bed", "compat_ov_bmm_mounts", "compat_ov_bmm_doors", "compat_ov_brivovel_chest_names",
            "compat_ov_brivovel_hoe", "compat_ov_brivovel_trash", "compat_ov_brivovel_storage", "compat_ov_brivovel_grow_timers",
            "compat_ov_brivovel_station_timers", "compat_ov_brivovel_coords", "compat_ov_brivovel_tooltips",
            "compat_ov_brivovel_spears", "compat_ov_brivovel_cooking", "compat_ov_bmm_bosses", "compat_ov_bmm_feeding",
            "compat_ov_bmm_tame_any", "compat_ov_bmm_raids",
            "rest_aside_bao_crouch", "rest_aside_bao_ledge", "rest_aside_bao_reset_ground", "rest_aside_bao_shield_bash",
            "rest_aside_bao_map_search", "rest_aside_bao_support", "rest_aside_bmm_deer", "rest_aside_bmm_hares",
            "compat_ov_brivovel_ship_pins"
        };

        private static readonly string[] BrivovelFamily =
        {
            "brivovel.astafaraios.BrivovelMonsterMayhem", "brivovel.astafaraios.BrivovelHumanoidRandomizer",
            "brivovel.astafaraios.BrivovelConstructions", "brivovel.astafaraios.BrivovelFurnitureReborn"
        };
    }
}
