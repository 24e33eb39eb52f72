/*
 * Registers two in-game TestPilot suites that check how this mod behaves when the Brivovel
 * overhaul plugin may also be loaded. The "bao1117" suite opens a spawned workbench and counts
 * crafting rows through refreshes, a reopen, search and category tabs. It then checks that twinned
 * features step aside only while Brivovel is loaded, that a repair prefix is hooked and that
 * compat strings are translated, and it ends by running the cost suite. The "chestcost" suite
 * checks that chest crafting stays with this mod, then places a workbench with the hammer four
 * times and compares bag and chest counts with the piece cost. ExactCost saves and restores every
 * setting it changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotBao1117
    {
        /// <summary>
        /// Private recipe list of the inventory GUI, read by Count and Shown; the null-conditional
        /// reads there keep a missing field from throwing.
        /// </summary>
        private static readonly FieldInfo Available =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        /// <summary>
        /// Called by Refresh with a single false argument to rebuild the crafting panel on demand.
        /// </summary>
        private static readonly MethodInfo UpdateCraftingPanel =
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        /// <summary>
        /// Driven directly by Click to run one placement frame with the place input held.
        /// </summary>
        private static readonly MethodInfo Placement =
            AccessTools.Method(typeof(Player), "UpdatePlacement");

        /// <summary>
        /// Suite key in TestPilot.Suites, also the group name of every check in Suite and the name
        /// of the screenshot folder.
        /// </summary>
        private const string S = "bao1117";
        /// <summary>
        /// Separate key, so the cost checks can run without the crafting-list suite.
        /// </summary>
        private const string Cost = "chestcost";
        /// <summary>
        /// Prefab placed in ExactCost; the same name picks the newly built piece out of the scene
        /// afterwards.
        /// </summary>
        private const string CostPiece = "piece_workbench";

        /// <summary>
        /// This mod's settings forced during ExactCost; entry i pairs with CostValues[i], so both
        /// arrays must keep the same length and order.
        /// </summary>
        private static readonly string[][] CostSettings = new[]
        {
            new[] { "8 - Containers", "Craft from nearby chests" },
            new[] { "8 - Containers", "Crafting leaves in chests" },
            new[] { "8 - Containers", "Crafting leaves per item" },
            new[] { "3 - Building", "Free building" },
            new[] { "3 - Building", "Builder plans" },
            new[] { "3 - Building", "Build area width" },
            new[] { "3 - Building", "Build area length" },
            new[] { "8 - Containers", "Crafting never takes" },
            new[] { "8 - Containers", "Locked chests keep crafting out" },
            new[] { "8 - Containers", "Chests collect items on the ground" },
            new[] { "8 - Containers", "Chests pass items to neighbours" },
            new[] { "8 - Containers", "Stations use nearby chests" },
            new[] { "9 - Crafting and inventory", "Quick-stack at home" },
            new[] { "6 - World", "Dropped items tidy into chests" },
        };

        /// <summary>
        /// For example, index 0 turns chest crafting on, index 3 turns free building off and
        /// indices 5 and 6 set the build area to 1 by 1.
        /// </summary>
        private static readonly object[] CostValues =
            { true, 0, "", false, false, 1, 1, "", false, false, false, false, false, false };

        internal static void Register()
        {
            // Suite ends by yielding CostSuite, so running this key also covers the cost checks.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites[Cost] = CostSuite;
        }

        /// <summary>
        /// Re-evaluated on every read, so a plugin state change during a run is picked up.
        /// </summary>
        private static bool Bao => OtherMods.Loaded("brivovel.astafaraios.BrivovelAbsoluteOverhaul");

        /// <summary>
        /// Gives -1 when the field is missing or not a list, so full stays at -1 and the full &gt;
        /// 3 check fails rather than passing on an empty list.
        /// </summary>
        private static int Count()
        {
            if (!(Available?.GetValue(InventoryGui.instance) is IList list)) return -1;
            return list.Count;
        }

        /// <summary>
        /// Counts only entries whose InterfaceElement object is active, so a row that exists in the
        /// list but is hidden is not counted. The property is looked up on the first entry's type
        /// and reused for all entries. With 30 entries and 28 active rows, for example, it returns
        /// 28.
        /// </summary>
        private static int Shown()
        {
            if (!(Available?.GetValue(InventoryGui.instance) is IList list) || list.Count == 0) return 0;
            PropertyInfo iface = AccessTools.Property(list[0].GetType(), "InterfaceElement");
            int shown = 0;
            foreach (object entry in list)
            {
                GameObject go = iface?.GetValue(entry) as GameObject;
                if (go != null && go.activeInHierarchy) shown++;
            }
            return shown;
        }

        private static void Refresh()
        {
            // If the method was not found, this does nothing and the refresh steps simply measure
            // the unchanged panel.
            UpdateCraftingPanel?.Invoke(InventoryGui.instance, new object[] { false });
        }

        /// <summary>
        /// worst keeps the lowest row count seen at any step, and the final expectation needs worst
        /// &gt;= full. For example, with full 30, a refresh that gives 30/29 makes worst 29 and
        /// fails with "29 of 30". mpFeatures adds the search and tab steps.
        /// </summary>
        private static IEnumerator CraftList(TestPilot.Check c, bool mpFeatures)
        {
            GameObject go = PilotKit.Spawn("piece_workbench", PilotKit.Ahead(1.4f), 1);
            if (!c.Expect(go != null, "no workbench")) yield break;
            yield return new WaitForSeconds(1.5f);
            CraftingStation station = go.GetComponentInChildren<CraftingStation>();
            if (station != null)
            {
                // The use distance is raised to at least 8 and the roof and fire needs are
                // cleared, so Interact can open the window wherever the bench landed.
                station.m_useDistance = Mathf.Max(station.m_useDistance, 8f);
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                station.Interact(PilotKit.Me, false, false);
            }
            yield return new WaitForSeconds(0.6f);
            // Fallback when Interact did not open the window: the station is bound to the player
            // and the GUI is shown directly.
            if (!InventoryGui.IsVisible())
            {
                PilotKit.Me.SetCraftingStation(station);
                InventoryGui.instance.Show(null, 3);
            }
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(InventoryGui.IsVisible(), "crafting window did not open"))
            {
                // The bench is removed before leaving, so a failed open does not leave a station
                // behind for the later steps.
                PilotKit.Remove(go);
                yield break;
            }
            // Brivovel's counters are snapshotted here, so the puts after the steps report only
            // this pass's deltas.
            c.Put("bao_cache_found", Patches.RecipeButtonPool.OthersFound);
            long skippedBefore = BaoCount("_recipeSkipped");
            int told = Patches.RecipeButtonPool.OthersToldToRebuild;

            int full = Count(), shown = Shown();
            c.Put("full", full);
            c.Put("full_shown", shown);
            // With three or fewer rows, the worst >= full comparison would say little, so this
            // flags a list that is nearly empty to begin with.
            c.Expect(full > 3, "the workbench list is nearly empty to begin with");

            var steps = new List<string>();
            int worst = full;
            // Four forced refreshes, each followed by one frame, so the panel can rebuild before
            // the rows are counted.
            for (int i = 0; i < 4; i++)
            {
                Refresh();
                yield return null;
                int h = Count(), hs = Shown();
                steps.Add($"refresh{i}={h}/{hs}");
                // Taking the smaller of the list count and the active-row count means that hidden
                // rows count as lost too.
                worst = Mathf.Min(worst, Mathf.Min(h, hs));
            }
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.4f);
            // Hiding and showing again tests a fresh open, not only in-place refreshes.
            InventoryGui.instance.Show(null, 3);
            yield return new WaitForSeconds(0.8f);
            steps.Add($"reopen={Count()}/{Shown()}");
            worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));

            if (mpFeatures)
            {
                // Calls CraftSearch's static OnChanged as if "wood" were typed. The filtered count
                // is not folded into worst, because a search should shrink the list; it must only
                // stay between 1 and full.
                Traverse search = Traverse.Create(typeof(CraftSearch));
                search.Method("OnChanged", new Type[] { typeof(string) }, new object[] { "wood" }).GetValue();
                yield return null;
                int found = Count();
                steps.Add($"search_wood={found}/{Shown()}");
                c.Expect(found > 0 && found <= full, "search for wood shows nothing or more than the full list");
                search.Method("OnChanged", new Type[] { typeof(string) }, new object[] { "" }).GetValue();
                yield return null;
                steps.Add($"search_cleared={Count()}/{Shown()}");
                // Only the cleared search is folded into worst, since that count must be back to
                // full.
                worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));
                Traverse tabs = Traverse.Create(typeof(CraftCategories));
                // Tab 1 may legitimately show fewer rows, so only the return to tab 0 is folded
                // into worst.
                tabs.Method("Pick", new Type[] { typeof(int) }, new object[] { 1 }).GetValue();
                yield return null;
                steps.Add($"tab1={Count()}/{Shown()}");
                tabs.Method("Pick", new Type[] { typeof(int) }, new object[] { 0 }).GetValue();
                yield return null;
                steps.Add($"tab_all={Count()}/{Shown()}");
                worst = Mathf.Min(worst, Mathf.Min(Count(), Shown()));
            }
            c.Put("steps", string.Join(" ", steps.ToArray()));
            c.Put("worst", worst);
            // With Brivovel absent, both reads give -1, so the delta is 0.
            c.Put("bao_skipped", BaoCount("_recipeSkipped") - skippedBefore);
            c.Put("we_told_bao", Patches.RecipeButtonPool.OthersToldToRebuild - told);
            c.Put("last_kept", Patches.RecipeButtonPool.Kept);
            c.Expect(worst >= full, $"the craft list lost rows after a refresh ({worst} of {full})");
            if (Bao)
            {
                // Next to Brivovel, every pass must tell its crafting cache to rebuild at least
                // once more.
                c.Expect(Patches.RecipeButtonPool.OthersToldToRebuild > told,
                    "we never told Brivovel's cache to rebuild");
            }
            // The screenshot name depends on the mode, so the two passes do not overwrite each
            // other.
            yield return Snap(mpFeatures ? "bao_craft_extras" : "bao_craft_plain");
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(0.6f);
            PilotKit.Remove(go);
        }

        private static IEnumerator Snap(string name)
        {
            // Capture happens at the end of the frame, so the picture shows the rendered UI.
            yield return new WaitForEndOfFrame();
            // The folder is two levels above the output directory, under shots and then the suite
            // key.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(dir);
            // ScreenCapture is resolved by name at run time; if that type or method cannot be
            // found, the ?. chain skips the capture without an error.
            Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
                ?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })
                ?.Invoke(null, new object[] { Path.Combine(dir, name + ".png") });
            // Realtime wait, so the pause does not depend on the game's time scale.
            yield return new WaitForSecondsRealtime(0.8f);
        }

        // The twinned features, each with its Brivovel setting. Turning Brivovel's setting off
        // must bring ours back, so the checks wait out the step-aside tracker.
        private static readonly string[][] Twins = new[]
        {
            new[] { "29 - Quality of Life - Area Repair", "Enable Area Repair", "3 - Building/Area repair radius" },
            new[] { "20 - Quality of Life - Paths", "Enable Path Travel", "2 - Player/Path speed multiplier" },
            new[] { "16 - Survival - Food", "Enable Gentler Food Decay", "2 - Player/Food decay curve" },
            new[] { "32 - Combat - Quality of Life", "Auto Equip Recent Shield", "4 - Combat/Shield follows weapon" },
            new[] { "32 - Combat - Quality of Life", "Keep Crossbow and Grappling Hook Loaded", "4 - Combat/Keep crossbows loaded" },
            new[] { "01 - Features", "Fishing & Throwing", "4 - Combat/Arrow recovery chance" },
            new[] { "28 - Farming & Water", "Enable Beehive Pollination", "5 - Production/Beehives speed up crops" },
        };

        /// <summary>
        /// The opening 3 second wait gives the step-aside tracker time to settle. Each Twins entry
        /// holds Brivovel's section and key, then this mod's "section/key" id given to StepAside.
        /// who records the part after the slash, for example "Path speed multiplier=aside".
        /// </summary>
        private static IEnumerator Twinned(TestPilot.Check c)
        {
            yield return new WaitForSeconds(3f);
            var who = new List<string>();
            foreach (string[] t in Twins)
            {
                bool aside = StepAside.IsAside(t[2]);
                who.Add(t[2].Substring(t[2].IndexOf('/') + 1) + "=" + (aside ? "aside" : "ours"));
                // A twin must be aside exactly when Brivovel is loaded, neither more nor less.
                c.Expect(aside == Bao, t[2] + (Bao ? " did not step aside next to Brivovel" : " stepped aside with no Brivovel"));
            }
            c.Put("with_bao_on", string.Join(", ", who.ToArray()));
            if (!Bao) yield break;

            // One twin off at a time: its Brivovel setting off brings ours back while the
            // others stay aside, and the setting back on hands it over again.
            ConfigEntryBase paths = BaoEntry("20 - Quality of Life - Paths", "Enable Path Travel");
            if (!c.Expect(paths != null, "Brivovel's Enable Path Travel not found")) yield break;
            object was = paths.BoxedValue;
            // Turning the setting off and then waiting 6 seconds gives the tracker time to notice
            // the change.
            paths.BoxedValue = false;
            yield return new WaitForSeconds(6f);
            // Path travel covers two of this mod's settings, so both must be back before this
            // counts as a return.
            bool backToUs = !StepAside.IsAside("2 - Player/Path speed multiplier")
                && !StepAside.IsAside("2 - Player/Ground effects");
            // The food curve is a control: its Brivovel twin is untouched, so it must stay aside.
            bool othersStay = StepAside.IsAside("2 - Player/Food decay curve");
            // The original value is put back before the checks run, so a failed expectation cannot
            // leave Brivovel's paths off.
            paths.BoxedValue = was;
            // A second 6 second wait before checking that the restored setting hands path speed
            // back.
            yield return new WaitForSeconds(6f);
            bool asideAgain = StepAside.IsAside("2 - Player/Path speed multiplier");
            c.Put("paths_back_to_us_when_bao_off", backToUs);
            c.Put("food_curve_still_aside", othersStay);
            c.Put("paths_aside_again", asideAgain);
            c.Expect(backToUs, "our path speed stayed aside after Brivovel's paths were turned off");
            c.Expect(othersStay, "the food curve came back when only paths were turned off");
            c.Expect(asideAgain, "our path speed did not step aside again");
        }

        private static ConfigEntryBase BaoEntry(string section, string key)
        {
            // Gives null when Brivovel is absent or has no instance, so callers fall back to their
            // not-found path.
            if (!Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelAbsoluteOverhaul", out PluginInfo baoInfo)
                || baoInfo?.Instance == null) return null;
            var def = new ConfigDefinition(section, key);
            // Looks up the entry by section and key; a definition missing from Brivovel's config
            // gives null.
            return baoInfo.Instance.Config.ContainsKey(def) ? baoInfo.Instance.Config[def] : null;
        }

        private static Type BaoType(string name)
        {
            if (!Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelAbsoluteOverhaul", out PluginInfo baoInfo)
                || baoInfo?.Instance == null) return null;
            // Searches Brivovel's plugin assembly by full type name; passing false makes a missing
            // type return null instead of throwing.
            return baoInfo.Instance.GetType().Assembly.GetType(name, false);
        }

        private static long BaoCount(string field)
        {
            Type t = BaoType("Brivovel.Features.Interface.InterfacePerformanceCache");
            // Reads a static long counter; gives -1 when the type or field is missing or is not a
            // long, and CraftList relies on that -1 when it computes deltas.
            return AccessTools.Field(t, field)?.GetValue(null) is long n ? n : -1;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "who is here", c =>
            {
                c.Put("bao_loaded", Bao);
                // null when Brivovel or its cache setting is absent.
                c.Put("cache_setting", BaoEntry("31 - Interface - Performance", "Enable Crafting UI Refresh Cache")?.BoxedValue);
            });
            // The three crafting extras are turned on for the first craft-list pass and off for
            // the second, so both modes are measured.
            PilotKit.Cfg("1 - Quality of Life", "Crafting search", true);
            PilotKit.Cfg("1 - Quality of Life", "Craft category tabs", true);
            PilotKit.Cfg("1 - Quality of Life", "Craft sort button", true);
            // The materials are given so that the workbench list has recipes to show; the amounts
            // are stored as strings and parsed.
            foreach (string[] give in new[] { new[] { "Wood", "80" }, new[] { "Stone", "40" }, new[] { "LeatherScraps", "10" }, new[] { "DeerHide", "10" }, new[] { "Flint", "20" }, new[] { "Resin", "20" } })
                PilotKit.Give(give[0], int.Parse(give[1]));
            yield return new WaitForSeconds(1.0f);
            yield return t.Run(S, "craft list stays full through refreshes, search and tabs", c => CraftList(c, true), 60f);
            PilotKit.Cfg("1 - Quality of Life", "Crafting search", false);
            PilotKit.Cfg("1 - Quality of Life", "Craft category tabs", false);
            PilotKit.Cfg("1 - Quality of Life", "Craft sort button", false);
            yield return new WaitForSeconds(1.0f);
            yield return t.Run(S, "craft list stays full with our crafting extras off", c => CraftList(c, false), 60f);
            yield return t.Run(S, "twin features step aside only while the Brivovel one is on", c => Twinned(c), 120f);

            yield return t.Run(S, "repair: Brivovel's repair all stands back when ours charges", c =>
            {
                Type repair = BaoType("Brivovel.Crafting.RepairService");
                // Each lookup checks the one before it, so with Brivovel absent this records false
                // values without throwing; the expectations below apply only when Brivovel is
                // loaded.
                MethodBase repairAll = repair != null ? AccessTools.Method(repair, "RepairAll") : null;
                HarmonyLib.Patches info = repairAll != null ? Harmony.GetPatchInfo(repairAll) : null;
                // The repair bridge counts as hooked only when a prefix on RepairAll is declared
                // in a type whose full name starts with CysaRa.
                bool hosted = info != null && info.Prefixes.Any(p => (p.PatchMethod.DeclaringType?.FullName ?? "")
                    .StartsWith("CysaRa", StringComparison.Ordinal));
                c.Put("repair_all_found", repairAll != null);
                c.Put("our_bridge_hooked", hosted);
                if (Bao)
                {
                    c.Expect(repairAll != null, "Brivovel's RepairService.RepairAll is gone");
                    c.Expect(hosted, "our repair bridge is not on Brivovel's repair all");
                }
            });
            yield return t.Run(S, "new compat strings in the game language", c =>
            {
                var missing = new[] { "compat_ov_brivovel_hud", "compat_ov_brivovel_unlocks", "compat_ov_brivovel_ship_pins",
                    "compat_ov_brivovel_wisplight", "compat_ov_brivovel_torch",
                    "rest_aside_bao_area_repair", "rest_aside_bao_paths", "rest_aside_bao_food_curve",
                    "rest_aside_bao_shield", "rest_aside_bao_crossbow", "rest_aside_bao_arrows", "rest_aside_bao_bees" }
                    .Where(k => string.IsNullOrEmpty(Loc.T(k)) || Loc.T(k) == k).ToList();
                c.Put("missing", string.Join(",", missing.ToArray()));
                c.Expect(missing.Count == 0, "strings missing in the game language");
            });
            yield return CostSuite(t);
        }

        private static IEnumerator CostSuite(TestPilot t)
        {
            yield return t.Run(Cost, "crafting from nearby chests stays ours next to Brivovel", c => StaysOurs(c));
            // This is the longest check, since it sets up the plot and runs four placement cases.
            yield return t.Run(Cost, "placing a piece takes exactly its cost across bag and chests", c => ExactCost(c), 240f);
        }

        private static void StaysOurs(TestPilot.Check c)
        {
            bool aside = StepAside.IsAside("8 - Containers/Craft from nearby chests");
            c.Put("bao_loaded", Bao);
            c.Put("craft_chests_aside", aside);
            // No Brivovel step-aside rule may name chest crafting, whether or not Brivovel is
            // loaded.
            c.Expect(!OtherMods.BaoAside.Any(r => r.Keys.Contains("8 - Containers/Craft from nearby chests")),
                "a Brivovel rule puts crafting from nearby chests aside, but Brivovel has no chest crafting of its own");
            if (Bao)
            {
                // Next to Brivovel, crafting from nearby chests must stay with this mod.
                c.Expect(!aside, "crafting from nearby chests stepped aside next to Brivovel");
            }
        }

        private static string Status(Player p)
        {
            // The status is converted to text, so GhostValid can compare the enum name "Valid".
            return Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());
        }

        private static GameObject Ghost(Player p)
        {
            return Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
        }

        private static bool GhostValid(Player p)
        {
            // Needs both a live ghost and the status "Valid"; a null ghost counts as invalid
            // whatever the status says.
            return Ghost(p) != null && Status(p) == "Valid";
        }

        private static IEnumerator AimForValid(Player p, TestPilot.Check c, string label)
        {
            // Tries up to 4 yaw directions 90 degrees apart and, in each, these seven pitches,
            // giving each pitch up to 15 frames, and stops at the first valid ghost. The worst
            // case is 4 × 7 × 15 = 420 frames. The last status is recorded either way.
            float[] pitches = { 20f, 15f, 25f, 30f, 12f, 35f, 10f };
            for (int turn = 0; turn < 4 && !GhostValid(p); turn++)
            {
                PilotKit.Aim(Quaternion.Euler(0f, 90f * turn, 0f) * Vector3.forward);
                foreach (float pitch in pitches)
                {
                    Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
                    for (int i = 0; i < 15 && !GhostValid(p); i++) yield return null;
                    if (GhostValid(p)) break;
                }
            }
            c.Put(label + "_ghost", Status(p));
        }

        /// <summary>
        /// Marks place as pressed now, pushes the last tool use 10 seconds into the past and fills
        /// stamina before running one placement update. Success is read as the last tool use time
        /// having moved to now or later. Gives false when UpdatePlacement was not found.
        /// </summary>
        private static bool Click(Player p)
        {
            if (Placement == null) return false;
            Traverse self = Traverse.Create(p);
            float now = Time.time;
            self.Field("m_placePressedTime").SetValue(now);
            self.Field("m_lastToolUseTime").SetValue(now - 10f);
            p.AddStamina(p.GetMaxStamina());
            Placement.Invoke(p, new object[] { true, Time.deltaTime });
            return self.Field("m_lastToolUseTime").GetValue<float>() >= now;
        }

        private static int InChests(Player p, string shared)
        {
            // Totals the item over every container within the chest search range, whether or not
            // crafting would use that chest.
            return Nearby.CountIn(Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value), shared, -1);
        }

        private static bool LockMark(Container chest)
        {
            ZNetView view = chest != null ? Nearby.ViewOf(chest) : null;
            // The lock is read from the chest's ZDO flag; a chest with no valid view counts as
            // unlocked.
            return view != null && view.IsValid() && view.GetZDO().GetBool("MP_ChestLocked", false);
        }

        /// <summary>
        /// Per-container counts for ChestLines; containers with no inventory are left out.
        /// </summary>
        private static Dictionary<Container, int> PerChest(Player p, string shared)
        {
            var counts = new Dictionary<Container, int>();
            foreach (Container box in Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value))
            {
                if (box != null && box.GetInventory() != null)
                    counts[box] = box.GetInventory().CountItems(shared);
            }
            return counts;
        }

        private static int OnGround(Vector3 around, string shared, float range)
        {
            int total = 0;
            // Scans every ItemDrop in the scene and compares squared distance against range
            // squared, so it checks whether a placement spilled materials onto the ground.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null) continue;
                if (drop.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_name != shared) continue;
                if ((drop.transform.position - around).sqrMagnitude <= range * range)
                    total += drop.m_itemData.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Writes one line per chest seen before or after, using the union of keys; a missing side
        /// reads as 0 through TryGetValue. Each line marks the test chest and shows distance, lock
        /// and whether crafting skips the chest, for example "test piece_chest_wood at 2.5 m,
        /// 13&gt;8".
        /// </summary>
        private static string ChestLines(Player p, Container ours, Dictionary<Container, int> before, Dictionary<Container, int> after)
        {
            List<Container> forCrafting = Nearby.ForCrafting(p.transform.position, Plugin.ChestSearchRange.Value);
            var lines = new List<string>();
            foreach (Container box in before.Keys.Union(after.Keys))
            {
                if (box == null) continue;
                before.TryGetValue(box, out int was);
                after.TryGetValue(box, out int now);
                lines.Add((box == ours ? "test " : "") + Utils.GetPrefabName(box.gameObject)
                    + " at " + Vector3.Distance(box.transform.position, p.transform.position).ToString("0.0") + " m"
                    + (LockMark(box) ? " locked" : "")
                    + (forCrafting.Contains(box) ? "" : " skipped by crafting")
                    + ", " + was + ">" + now);
            }
            return string.Join("; ", lines.ToArray());
        }

        private static IEnumerator ExactCost(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Moves to flat ground first, so that AimForValid can find a valid spot.
            Vector3 plot = PilotDev5.FlatLand(p.transform.position, c);
            yield return PilotDev5.TeleportNear(plot, c, 0f);
            // Turns off the no-cost cheat; otherwise the placement would take nothing and every
            // count would read zero.
            if (p.NoCostCheat()) p.ToggleNoPlacementCost();
            // Old values are saved before anything changes; the finally block restores only those
            // that were read as non-null.
            object[] was = new object[CostSettings.Length];
            for (int i = 0; i < CostSettings.Length; i++)
                was[i] = PilotKit.CfgGet(CostSettings[i][0], CostSettings[i][1]);
            bool planning = Plans.Active;
            // Builder plans are switched off for the run and restored in finally.
            Plans.Active = false;
            GameObject chestGo = null;
            try
            {
                for (int i = 0; i < CostSettings.Length; i++)
                    PilotKit.Cfg(CostSettings[i][0], CostSettings[i][1], CostValues[i]);
                PilotKit.ClearBag();
                ItemDrop.ItemData hammer = PilotKit.Give("Hammer");
                p.EquipItem(hammer);
                chestGo = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(-2.5f), 1);
                // Sets this player as the chest's creator, so it counts as built by the player.
                chestGo?.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                yield return new WaitForSeconds(1.5f);
                Container chest = chestGo != null ? chestGo.GetComponent<Container>() : null;
                Piece piece = PilotKit.Prefab(CostPiece)?.GetComponent<Piece>();
                // Leaving here with yield break still runs the finally block, so the settings and
                // the chest are cleaned up.
                if (!c.Expect(chest != null && piece != null && piece.m_resources != null
                    && piece.m_resources.Any(r => r != null && r.m_resItem != null && r.m_amount > 0),
                    "no chest or no workbench with a cost to place")) yield break;

                c.Put("cost", string.Join(", ", piece.m_resources
                    .Where(r => r != null && r.m_resItem != null)
                    .Select(r => $"{r.m_amount} {r.m_resItem.name}").ToArray()));
                // The range and lock figures are recorded only for diagnosis.
                List<Container> rangePool = Nearby.Containers(p.transform.position, Plugin.ChestSearchRange.Value);
                c.Put("chests_in_range", rangePool.Count);
                c.Put("chests_locked_in_range", rangePool.Count(LockMark));
                c.Put("chest_lock_on", ChestLock.On);
                c.Expect(p.SetSelectedPiece(piece), "the workbench could not be picked in the hammer");

                // Four cases, using a cost of 10 as an example. short puts 10/2 = 5 in the bag,
                // bag_enough puts 11 there, and chest_only and bag_full put none there, with
                // bag_full also filling every free slot. In each case the chest covers the rest.
                yield return OneCase(c, p, piece, chest, "short",
                    need => need / 2, false);
                yield return OneCase(c, p, piece, chest, "bag_enough",
                    need => need + 1, false);
                yield return OneCase(c, p, piece, chest, "chest_only",
                    _ => 0, false);
                yield return OneCase(c, p, piece, chest, "bag_full",
                    _ => 0, true);
            }
            finally
            {
                PilotKit.Remove(chestGo);
                for (int i = 0; i < CostSettings.Length; i++)
                    if (was[i] != null) PilotKit.Cfg(CostSettings[i][0], CostSettings[i][1], was[i]);
                Plans.Active = planning;
            }
        }

        /// <summary>
        /// For each requirement, the bag and the test chest are first emptied of that item. The bag
        /// then gets carry(amount), and the chest gets amount + 3, so the chest alone always covers
        /// the cost. Other chests in range still count in InChests.
        /// </summary>
        private static IEnumerator OneCase(TestPilot.Check c, Player p, Piece piece,
            Container chest, string label, Func<int, int> carry, bool fill)
        {
            Inventory bag = p.GetInventory();
            Inventory chestInv = chest.GetInventory();
            var needs = piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amount > 0).ToList();
            foreach (Piece.Requirement r in needs)
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                bag.RemoveItem(name, bag.CountItems(name), -1, true);
                chestInv.RemoveItem(name, chestInv.CountItems(name), -1, true);
                int brought = carry(r.m_amount);
                if (brought > 0) PilotKit.Give(r.m_resItem.name, brought);
                chestInv.AddItem(r.m_resItem.name, r.m_amount + 3, 1, 0, 0L, "", false, false);
            }
            // The filler is the first name that is not itself a requirement, so filling the bag
            // does not change any material count.
            string filler = new[] { "Resin", "Flint", "Feathers" }
                .FirstOrDefault(f => needs.All(r => r.m_resItem.name != f));
            if (fill && filler != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(filler);
                int stack = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize : 1;
                // Gives full stacks until no slot is empty, with a cap of 200 gives.
                for (int i = 0; i < 200 && bag.GetEmptySlots() > 0; i++) PilotKit.Give(filler, stack);
                c.Put(label + "_empty_slots", bag.GetEmptySlots());
            }
            yield return new WaitForSeconds(0.6f);
            // Snapshots are taken after the 0.6 second wait and keyed by each item's shared name,
            // matching the names the counters use.
            Dictionary<string, int> heldBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name, r => bag.CountItems(r.m_resItem.m_itemData.m_shared.m_name));
            Dictionary<string, int> chestBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name, r => InChests(p, r.m_resItem.m_itemData.m_shared.m_name));
            Dictionary<string, Dictionary<Container, int>> perChestBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name, r => PerChest(p, r.m_resItem.m_itemData.m_shared.m_name));

            Dictionary<string, int> groundBefore = needs.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name,
                r => OnGround(p.transform.position, r.m_resItem.m_itemData.m_shared.m_name, Plugin.ChestSearchRange.Value + 5f));

            // Expected to hold, since the chest alone holds cost + 3.
            bool have = p.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            c.Expect(have, label + ": the bag and the chest together do not cover the workbench");
            p.SetSelectedPiece(piece);
            yield return null;
            Piece picked = p.GetSelectedPiece();
            c.Expect(picked == piece, label + ": the hammer has " + (picked != null ? picked.name : "nothing") + " picked, not the workbench");
            yield return AimForValid(p, c, label);
            // Pieces that already exist are recorded, so the new workbench is found as the one
            // missing from this set. It must not be the ghost, must carry the workbench prefab
            // name and must lie within 15 m.
            HashSet<Piece> before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
            bool placed = Click(p);
            yield return new WaitForSeconds(0.6f);
            GameObject ghost = Ghost(p);
            Piece made = UnityEngine.Object.FindObjectsOfType<Piece>()
                .FirstOrDefault(x => !before.Contains(x)
                    && (UnityEngine.Object)x.gameObject != (UnityEngine.Object)ghost
                    && Utils.GetPrefabName(x.gameObject) == CostPiece
                    && Vector3.Distance(x.transform.position, p.transform.position) < 15f);
            c.Put(label + "_placed", placed);
            if (c.Expect(placed && made != null, label + ": the hammer did not place the workbench, ghost " + Status(p)))
            {
                foreach (Piece.Requirement r in needs)
                {
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    int now = bag.CountItems(name), inNow = InChests(p, name);
                    int takenFromBag = heldBefore[name] - now, takenFromChests = chestBefore[name] - inNow;
                    // The rule checked is bag first, up to what it held, with the rest taken from
                    // chests. For a cost of 10, a bag of 5 gives 5 and 5, a bag of 11 gives 10 and
                    // 0, and an empty bag gives 0 and 10.
                    int shouldBag = Mathf.Min(heldBefore[name], r.m_amount);
                    c.Put(label + "_" + r.m_resItem.name, $"bag {heldBefore[name]}>{now}, chests {chestBefore[name]}>{inNow}, cost {r.m_amount}");
                    c.Put(label + "_" + r.m_resItem.name + "_chests", ChestLines(p, chest, perChestBefore[name], PerChest(p, name)));
                    string ground = groundBefore[name] + ">" + OnGround(p.transform.position, name, Plugin.ChestSearchRange.Value + 5f);
                    c.Put(label + "_" + r.m_resItem.name + "_ground", ground);
                    c.Expect(takenFromBag + takenFromChests == r.m_amount,
                        label + ": " + r.m_resItem.name + " cost " + (takenFromBag + takenFromChests) + " in all instead of " + r.m_amount);
                    c.Expect(takenFromBag == shouldBag && takenFromChests == r.m_amount - shouldBag,
                        label + ": " + r.m_resItem.name + " came " + takenFromBag + " from the bag and "
                        + takenFromChests + " from chests, want " + shouldBag + " and " + (r.m_amount - shouldBag));
                }
            }
            // The placed bench is removed before the next case, so it cannot be matched again and
            // counts start clean.
            if (made != null) PilotKit.Remove(made.gameObject);
            if (fill && filler != null)
            {
                // The filler is removed by its shared name, because the bag counts items by that
                // name rather than by the prefab name.
                string kit = ObjectDB.instance.GetItemPrefab(filler)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
                if (kit != null) bag.RemoveItem(kit, bag.CountItems(kit), -1, true);
            }
            yield return new WaitForSeconds(0.6f);
        }
    }
}
