using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using CysaRa.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Live checks for the crafting windows in the Hall and Classic styles -
    // the workbench and rune bench windows, the recipe rows and requirement
    // chips, the missing-requirement lines, the crafting header and the tame
    // window. Every window is screenshotted.
    internal static class PilotCraftUi
    {
        private const string S = "craftui";

        // The workbench spawned for the rebuild check, kept open between
        // checks so the length of an open window does not matter. Null once
        // the check has closed it.
        private static GameObject _bench;

        // Whether open sky may stand in for a roof - the station config this
        // suite switches on for the header check and puts back afterwards.
        private const string OpenSkySection = "3 - Building";
        private const string OpenSkyKey = "Stations without roof or fire";

        internal static void Register()
        {
            // The suite is stored by key, so registering again replaces it instead of adding a
            // second copy.
            TestPilot.Suites[S] = Suite;
        }

        // Screenshots land in a shots folder two levels above the pilot's
        // output, one folder per suite.
        private static string Dir()
        {
            // The folder is created on every call. CreateDirectory does nothing when the folder
            // already exists.
            string d = Path.GetFullPath(Path.Combine(
                TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(d);
            return d;
        }

        // Full-screen capture, straight from Unity.
        private static IEnumerator Snap(string name, List<string> saved)
        {
            // The capture is taken at the end of the frame, so the UI for this frame is already
            // drawn.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + ".png");
            // ScreenCapture is looked up by name, so when its module cannot be found no file is
            // written and the run goes on.
            Type screen = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            MethodInfo shot = screen != null
                ? screen.GetMethod("CaptureScreenshot", new[] { typeof(string) })
                : null;
            shot?.Invoke(null, new object[] { path });
            saved.Add(path);
            // Realtime is used, so the wait holds even if the game is paused while a window is
            // open. It gives the capture time to be written before the next step.
            yield return new WaitForSecondsRealtime(0.8f);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            List<string> saved = new List<string>();
            // NoCost returns the earlier setting. It is switched off for the run and put back at
            // the end of the suite.
            bool free = PilotKit.NoCost(false);

            // The tame window needs tame skills switched on.
            PilotKit.Cfg("6 - World", "Tame skills", true);

            // Enough material to craft every recipe the benches list, so no
            // row shows a greyed out button that would look like a style bug.
            string[][] stock =
            {
                new[] { "Wood", "60" }, new[] { "Stone", "30" },
                new[] { "LeatherScraps", "8" }, new[] { "DeerHide", "6" },
                new[] { "Flint", "12" }, new[] { "Resin", "10" },
                new[] { "Feathers", "10" }, new[] { "Raspberry", "5" },
            };
            foreach (string[] s in stock)
            {
                PilotKit.Give(s[0], int.Parse(s[1]));
            }
            // A short wait lets the given items reach the inventory before any window reads it.
            yield return new WaitForSeconds(1f);

            // Both gate layouts, each in its own style.
            foreach (string style in new[] { "Hall", "Classic" })
            {
                PilotKit.Cfg("1 - Quality of Life", "Interface style", style);
                yield return new WaitForSeconds(1f);
                string tag = style.ToLowerInvariant();

                yield return t.Run(S, "workbench window " + tag,
                    c => Station(c, "piece_workbench", tag + "_workbench", saved), 40f);
                yield return t.Run(S, "rune bench window " + tag,
                    c => Station(c, "MP_RuneBench", tag + "_runebench", saved), 40f);

                yield return t.Run(S, "recipe rows stay put after rebuilds " + tag,
                    c => Rebuilds(c, tag, saved), 60f);
                yield return t.Run(S, "missing lines follow the bag " + tag,
                    c => Flips(c, tag, saved), 60f);

                // The counts run from 4 to 6, so the spare slots beyond the fourth are tested both
                // empty and full.
                foreach (int count in new[] { 4, 5, 6 })
                {
                    yield return t.Run(S, count + " requirements all show " + tag,
                        c => Requirements(c, count, tag, saved), 60f);
                }

                yield return t.Run(S, "tame window " + tag,
                    c => Tame(c, tag, saved), 60f);
            }

            // Header, Craft and the matching Style button, one look per style.
            yield return t.Run(S, "crafting header follows the style",
                c => Header(c, saved), 60f);

            // Back to the default so the next suite opens on clean settings.
            PilotKit.Cfg("1 - Quality of Life", "Interface style", "Classic");

            yield return t.Run(S, "screenshots saved", c =>
            {
                c.Put("shots", string.Join(";", saved.ToArray()));
                c.Expect(saved.Count > 0, "no screenshots");
            });

            PilotKit.NoCost(free);
        }

        // Open a station, check the window, and leave it open for a screenshot.
        private static IEnumerator Station(TestPilot.Check c, string prefab, string name, List<string> saved)
        {
            GameObject go = PilotKit.Spawn(prefab, PilotKit.Ahead(1.4f));
            if (!c.Expect(go != null, "no " + prefab))
            {
                yield break;
            }
            yield return new WaitForSeconds(1.5f);

            CraftingStation station = go.GetComponentInChildren<CraftingStation>();
            c.Put("station", station != null);
            if (station != null)
            {
                float d = Vector3.Distance(PilotKit.Me.transform.position, station.transform.position);
                c.Put("distance", d.ToString("0.00"));
                c.Put("use_distance", station.m_useDistance.ToString("0.00"));

                // Keep the station within reach whatever radius the server
                // config allows - a window is checked where it stands.
                station.m_useDistance = Mathf.Max(station.m_useDistance, d + 4f);

                // A check opens a window where it stands, with no roof over
                // it. Record what the station asks for, then allow crafting
                // here without roof or fire.
                c.Put("needs_roof", station.m_craftRequireRoof);
                c.Put("needs_fire", station.m_craftRequireFire);
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;

                // Open it the way a player does - pressing Use on it.
                station.Interact(PilotKit.Me, false, false);
                yield return new WaitForSeconds(0.5f);
                c.Put("opened_by_interact", InventoryGui.IsVisible());

                // Fall back to opening it directly if Use did not.
                if (!InventoryGui.IsVisible())
                {
                    PilotKit.Me.SetCraftingStation(station);
                    // This is a direct open for when Use did not open the window. The station is
                    // set first so the panel lists its recipes.
                    InventoryGui.instance.Show(null, 3);
                }
            }

            yield return new WaitForSeconds(2f);
            c.Put("at_station", PilotKit.Me.GetCurrentCraftingStation() != null);
            c.Put("visible", InventoryGui.IsVisible());
            // The screenshots are still taken after a failure, so a broken window is captured too.
            c.Expect(InventoryGui.IsVisible(), "crafting window did not open");

            // Note any single letter drawn on its own, screenshot the window,
            // then pick another recipe and screenshot it again.
            LoneKeys(c);
            yield return Snap(name, saved);
            PickSecond(c);
            yield return new WaitForSeconds(1f);
            yield return Snap(name + "_second", saved);

            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(1f);
            // The spawned station is removed after the window is hidden, so no window stays bound
            // to a destroyed station.
            PilotKit.Remove(go);
        }

        // Open the workbench window and leave it open, so a check can close it
        // again once it is done. Returns with the window open, or with
        // _bench null if the workbench did not spawn.
        private static IEnumerator OpenBench(TestPilot.Check c)
        {
            _bench = PilotKit.Spawn("piece_workbench", PilotKit.Ahead(1.4f));
            if (_bench == null)
            {
                yield break;
            }
            yield return new WaitForSeconds(1.5f);
            CraftingStation station = _bench.GetComponentInChildren<CraftingStation>();
            if (station != null)
            {
                station.m_useDistance = Mathf.Max(station.m_useDistance,
                    Vector3.Distance(PilotKit.Me.transform.position, station.transform.position) + 4f);

                // The check crafts with no roof or fire over the bench.
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                station.Interact(PilotKit.Me, false, false);
                yield return new WaitForSeconds(0.5f);
                if (!InventoryGui.IsVisible())
                {
                    PilotKit.Me.SetCraftingStation(station);
                    InventoryGui.instance.Show(null, 3);
                }
            }
            yield return new WaitForSeconds(1.5f);
            c.Put("visible", InventoryGui.IsVisible());
        }

        private static IEnumerator CloseBench()
        {
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
            yield return new WaitForSeconds(1f);
            PilotKit.Remove(_bench);
            // The field is cleared, so Unroof does nothing once the bench is gone.
            _bench = null;
        }

        // Materials for the throw-away recipes, in the order they are added.
        private static readonly string[][] Costs =
        {
            new[] { "Wood", "2" }, new[] { "Stone", "2" }, new[] { "Flint", "2" },
            new[] { "Resin", "2" }, new[] { "Feathers", "2" }, new[] { "DeerHide", "1" },
        };

        // A throw-away recipe that makes a club from the first count entries
        // of Costs. Created per check and destroyed with it, so the tab never
        // stays on a recipe the real list does not hold.
        private static Recipe Fake(int count)
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "MP_PilotRows" + count;
            // A missing Club prefab would throw here.
            r.m_item = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_minStationLevel = 1;
            r.m_craftingStation = null;
            List<Piece.Requirement> res = new List<Piece.Requirement>();
            // A count above the length of Costs is capped at six requirements, so Fake(7) builds
            // the same recipe as Fake(6).
            for (int i = 0; i < count && i < Costs.Length; i++)
            {
                Piece.Requirement q = new Piece.Requirement();
                q.m_resItem = ObjectDB.instance.GetItemPrefab(Costs[i][0]).GetComponent<ItemDrop>();
                q.m_amount = int.Parse(Costs[i][1]);
                q.m_recover = true;
                res.Add(q);
            }
            r.m_resources = res.ToArray();
            return r;
        }

        // Set the panel's selected recipe through the private field the game
        // itself sets when a recipe is picked.
        private static bool Select(InventoryGui gui, Recipe recipe)
        {
            FieldInfo f = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
            // Returns false when the field cannot be found, so the caller can fail its check
            // instead of throwing.
            if (f == null)
            {
                return false;
            }
            // The default tuple has a null recipe - the same tab the panel holds
            // when nothing is picked.
            object v = recipe == null
                ? Activator.CreateInstance(f.FieldType)
                : Activator.CreateInstance(f.FieldType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new object[] { recipe, null, null, true }, null);
            f.SetValue(gui, v);
            return true;
        }

        private static void Span(RectTransform rect, bool across, out float low, out float high)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            low = across ? Mathf.Min(corners[0].x, corners[2].x) : Mathf.Min(corners[0].y, corners[2].y);
            high = across ? Mathf.Max(corners[0].x, corners[2].x) : Mathf.Max(corners[0].y, corners[2].y);
        }

        // The biggest overlap, in pixels, between two rects that lie side by
        // side (true) or one above the other (false).
        private static float Overlap(List<RectTransform> rects, bool across)
        {
            List<Vector2> spans = new List<Vector2>();
            foreach (RectTransform r in rects)
            {
                Span(r, across, out float a, out float b);
                spans.Add(new Vector2(a, b));
            }
            spans.Sort((a, b) => a.x.CompareTo(b.x));
            // Starting at zero means one rect, or none, reports no overlap.
            float worst = 0f;
            for (int i = 1; i < spans.Count; i++)
            {
                // Spans are sorted by their low edge, so each span is compared only with the one
                // before it. A positive value means the earlier span reaches past the later one's
                // start. For example, spans 10–50 and 48–90 give 50 − 48 = 2 px. Rects that merely
                // touch, or have a gap between them, give zero or less and never raise worst above
                // 0.
                worst = Mathf.Max(worst, spans[i - 1].y - spans[i].x);
            }
            return worst;
        }

        // Select a recipe the game itself does not list, with four to six
        // requirements, and check every requirement shows its chip on its own
        // and that the chips do not run over one another or out of their row.
        private static IEnumerator Requirements(TestPilot.Check c, int count, string tag, List<string> saved)
        {
            yield return OpenBench(c);
            InventoryGui gui = InventoryGui.instance;
            if (!c.Expect(InventoryGui.IsVisible(), "crafting window did not open"))
            {
                yield return CloseBench();
                yield break;
            }

            Recipe recipe = Fake(count);
            c.Put("requirements", recipe.m_resources.Length);
            c.Expect(Select(gui, recipe), "could not pick the test recipe");
            yield return new WaitForSeconds(0.8f);

            GameObject[] slots = gui.m_recipeRequirementList;
            c.Put("slots", slots.Length);
            List<RectTransform> shown = new List<RectTransform>();
            int empty_extra = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null || !slots[i].activeInHierarchy)
                {
                    continue;
                }
                Transform icon = slots[i].transform.Find("res_icon");
                if (icon != null && icon.gameObject.activeSelf)
                {
                    // Each slot counts as a requirement only while its icon is active. An active
                    // slot without an icon is counted as a stray chip only from the fifth slot on.
                    shown.Add((RectTransform)slots[i].transform);
                }
                else if (i >= 4)
                {
                    // An unused spare slot - it must stay empty.
                    empty_extra++;
                }
            }

            c.Put("shown", shown.Count);
            c.Put("empty_extra_chips", empty_extra);
            c.Expect(shown.Count == count,
                "showed " + shown.Count + " of " + count + " requirements");
            c.Expect(empty_extra == 0, empty_extra + " empty extra chips show");

            float overlap = Overlap(shown, true);
            c.Put("overlap_px", overlap.ToString("0.0"));
            // Up to 1 px is allowed for chips that share an edge.
            c.Expect(overlap <= 1f, "requirement chips overlap by " + overlap.ToString("0.0") + " px");

            // Every chip has to land inside the row it is drawn on.
            if (shown.Count > 0)
            {
                RectTransform row = shown[0].parent as RectTransform;
                if (row != null)
                {
                    Span(row, true, out float left, out float right);
                    Span(shown[0], true, out float first, out float _);
                    Span(shown[shown.Count - 1], true, out float _, out float last);
                    // The 2 px of slack on each side allows for rounding at the row edges.
                    bool inside = first >= left - 2f && last <= right + 2f;
                    c.Put("inside", inside);
                    c.Expect(inside, "requirement chips run outside their row");
                }
            }
            yield return Snap(tag + "_rows" + count, saved);

            // Max has to buy as much as the bag and the chests can pay for, and
            // the craft queue has to start that many.
            int expected = int.MaxValue;
            Inventory inv = PilotKit.Me.GetInventory();
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                // Chest contents count as well as the bag, so the expected number matches what Max
                // is asked to cover.
                int have = inv.CountItems(name) + CraftingPatches.ChestExtra(PilotKit.Me, name);
                expected = Mathf.Min(expected, have / r.m_amount);
            }
            // The count is held to 1–100, so a recipe nothing can pay for still expects 1, and a
            // big stock expects no more than 100. For example, 60 wood at 2 each and 30 stone at 2
            // each give min(30, 15) = 15.
            expected = Mathf.Clamp(expected, 1, 100);
            object most = AccessTools.Method(typeof(HallCrafting), "MostYouCanMake")?.Invoke(null, new object[] { gui });
            c.Put("max_expected", expected);
            object selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe")?.GetValue(gui);
            Recipe picked = selected == null
                ? null
                : Traverse.Create(selected).Field("Recipe").GetValue<Recipe>()
                    ?? Traverse.Create(selected).Property("Recipe").GetValue<Recipe>();
            c.Put("selected_recipe", picked != null ? picked.name : "none");
            c.Put("test_recipe", recipe.name);
            // Record what the game itself sees, so a mismatch can be traced.
            c.Put("no_cost_cheat", PilotKit.Me.NoCostCheat());
            c.Put("no_craft_cost_key", ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            c.Put("have_for_expected", PilotKit.Me.HaveRequirements(recipe, false, 1, expected));
            c.Put("have_for_one_more", PilotKit.Me.HaveRequirements(recipe, false, 1, expected + 1));
            c.Put("max", most);
            // The pattern match fails when MostYouCanMake is absent or returns something other
            // than an int, and that fails the check too.
            c.Expect(most is int mi && mi == expected,
                "Max gave " + most + ", the bag and chests hold enough for " + expected);
            if (most is int amount && HallCrafting.On)
            {
                // Only the Hall style has the queue amount, so the check is skipped in Classic.
                HallCrafting.Amount = amount;
                yield return new WaitForSeconds(0.3f);
                c.Put("queue_amount", HallCrafting.QueueAmount);
                // A Max of 0 or 1 is not checked against the queue. Only larger amounts have to
                // reach it unchanged.
                c.Expect(amount <= 1 || HallCrafting.QueueAmount == amount,
                    "the craft queue would make " + HallCrafting.QueueAmount + ", Max said " + amount);
            }

            // Take the test tab back off the panel before the window closes, so
            // it cannot repaint with a recipe the list does not hold.
            Select(gui, null);
            UnityEngine.Object.Destroy(recipe);
            yield return CloseBench();
        }

        // Force list rebuilds - the way a recycled recipe widget is shared
        // between rows - and check every row kept its own height and its
        // sections never overlap a recipe row.
        private static IEnumerator Rebuilds(TestPilot.Check c, string tag, List<string> saved)
        {
            yield return OpenBench(c);
            InventoryGui gui = InventoryGui.instance;
            Action<InventoryGui, bool> rebuild = SafeAccess.Call<Action<InventoryGui, bool>>(
                typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
            if (!c.Expect(InventoryGui.IsVisible() && rebuild != null, "crafting window did not open"))
            {
                yield return CloseBench();
                yield break;
            }

            // Recycled widgets are the whole point of this check - force a
            // few list rebuilds and look at every row afterwards.
            for (int i = 0; i < 6; i++)
            {
                // Yielding a frame between rebuilds lets each rebuild be drawn before the next one
                // reuses the widgets.
                rebuild.Invoke(gui, false);
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);

            IList pairs = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes")?.GetValue(gui) as IList;
            // The property lookup below reads pairs[0], so an empty list has to leave the check
            // first.
            if (pairs == null || pairs.Count == 0)
            {
                c.Expect(false, "no recipes listed");
                yield return CloseBench();
                yield break;
            }
            // The element property is looked up once, from the first pair. Every pair is assumed
            // to have the same type.
            PropertyInfo elementProp = AccessTools.Property(pairs[0].GetType(), "InterfaceElement");
            List<RectTransform> rows = new List<RectTransform>();
            int maxMissing = 0;
            // lowRow starts at MaxValue and highRow at zero, so the first row sets both.
            float lowRow = float.MaxValue, highRow = 0f;
            foreach (object pair in pairs)
            {
                GameObject element = elementProp?.GetValue(pair) as GameObject;
                if (element == null || !element.activeInHierarchy)
                {
                    continue;
                }
                RectTransform rt = (RectTransform)element.transform;
                rows.Add(rt);
                lowRow = Mathf.Min(lowRow, rt.rect.height);
                highRow = Mathf.Max(highRow, rt.rect.height);

                int missing = 0;
                foreach (Transform ch in element.transform)
                {
                    if (ch.name == "HallMissing")
                    {
                        missing++;
                    }
                }
                maxMissing = Mathf.Max(maxMissing, missing);
            }

            c.Put("rows", rows.Count);
            c.Put("row_height_low", lowRow.ToString("0.0"));
            c.Put("row_height_high", highRow.ToString("0.0"));
            c.Put("missing_labels_on_one_row", maxMissing);
            // A recycled row that collects a second missing line shows up here as a count above
            // one.
            c.Expect(maxMissing <= 1, "a recipe row carries " + maxMissing + " missing lines");
            // Rows may differ in height by up to 12.5 px before a rebuild counts as having grown
            // one.
            c.Expect(highRow - lowRow <= 12.5f, "recipe rows grew to " + highRow.ToString("0.0") + " from " + lowRow.ToString("0.0"));

            float overlap = Overlap(rows, false);
            c.Put("overlap_px", overlap.ToString("0.0"));
            c.Expect(overlap <= 1f, "recipe rows overlap by " + overlap.ToString("0.0") + " px");
            if (HallCrafting.On)
            {
                Judge(c, gui, "rebuilt");
            }
            yield return Snap(tag + "_rebuilt", saved);

            yield return CloseBench();
        }

        // The pair list, for the misfiling check.
        private static IList Pairs(InventoryGui gui)
        {
            return AccessTools.Field(typeof(InventoryGui), "m_availableRecipes")?.GetValue(gui) as IList;
        }

        // The pair a recipe shows under, taken from the list itself - the
        // crafting pair, not an upgrade pair that carries an item.
        private static object PairOf(InventoryGui gui, Recipe recipe, out int index)
        {
            index = -1;
            IList pairs = Pairs(gui);
            if (pairs == null || pairs.Count == 0 || recipe == null)
            {
                return null;
            }
            PropertyInfo recipeProp = AccessTools.Property(pairs[0].GetType(), "Recipe");
            PropertyInfo dataProp = AccessTools.Property(pairs[0].GetType(), "ItemData");
            for (int i = 0; i < pairs.Count; i++)
            {
                // Pairs that carry ItemData are upgrade entries. Only the plain crafting entry for
                // the recipe matches.
                if (recipeProp?.GetValue(pairs[i]) as Recipe != recipe || dataProp?.GetValue(pairs[i]) != null)
                {
                    continue;
                }
                // The index is the list position that SetRecipe expects.
                index = i;
                return pairs[i];
            }
            return null;
        }

        private static GameObject RowOf(object pair)
        {
            return pair == null
                ? null
                : AccessTools.Property(pair.GetType(), "InterfaceElement")?.GetValue(pair) as GameObject;
        }

        // The one missing-requirements line a row carries, or null.
        private static TMP_Text MissingLine(GameObject row)
        {
            if (row == null)
            {
                return null;
            }
            TMP_Text found = null;
            foreach (Transform ch in row.transform)
            {
                // If more than one active line exists, the last one wins. The rebuild check counts
                // duplicates separately.
                if (ch.name == "HallMissing" && ch.gameObject.activeSelf)
                {
                    found = ch.GetComponent<TMP_Text>();
                }
            }
            return found;
        }

        private static bool Counted(GameObject row)
        {
            TMP_Text name = row != null ? row.transform.Find("name")?.GetComponent<TMP_Text>() : null;
            // A row counts as showing a count only when its name text holds this exact coloured
            // bracket markup. Any change to that markup in the Hall style has to be made here too.
            return name != null && name.text.IndexOf("<color=#9cc36f>[", StringComparison.Ordinal) >= 0;
        }

        // Every live section header under the list.
        private static List<TMP_Text> Heads(InventoryGui gui)
        {
            List<TMP_Text> heads = new List<TMP_Text>();
            if (gui.m_recipeListRoot == null)
            {
                return heads;
            }
            foreach (Transform ch in gui.m_recipeListRoot)
            {
                if (ch.name != "HallRecipeHead" || !ch.gameObject.activeInHierarchy)
                {
                    continue;
                }
                TMP_Text t = ch.GetComponent<TMP_Text>();
                if (t != null)
                {
                    heads.Add(t);
                }
            }
            return heads;
        }

        // The header that sits over a row - the nearest one at or above its
        // top edge, which is the section the row belongs to.
        private static string HeadOver(List<TMP_Text> heads, GameObject row)
        {
            if (row == null)
            {
                return null;
            }
            Span((RectTransform)row.transform, false, out _, out float high);
            string best = null;
            float bestGap = float.MaxValue;
            foreach (TMP_Text h in heads)
            {
                Span((RectTransform)h.transform, false, out float low, out _);
                // A header is a candidate only if its bottom is at or above the row's top, with 1
                // px of slack. The smallest such gap wins, so the header closest above the row is
                // taken. For example, headers with bottoms 20 px and 200 px above the row pick the
                // 20 px one.
                float gap = low - high;
                if (gap >= -1f && gap < bestGap)
                {
                    bestGap = gap;
                    best = h.text;
                }
            }
            return best;
        }

        // The deepest a section header draws down into a recipe row, in
        // pixels, across the lot. Zero when no header overlaps any row.
        private static float HeadsOverRows(InventoryGui gui, List<RectTransform> rows)
        {
            float worst = 0f;
            foreach (TMP_Text head in Heads(gui))
            {
                Span((RectTransform)head.transform, false, out float top, out float bottom);
                foreach (RectTransform r in rows)
                {
                    Span(r, false, out float low, out float high);
                    worst = Mathf.Max(worst,
                        Mathf.Min(bottom, high) - Mathf.Max(top, low));
                }
            }
            return worst;
        }

        // Every row with a missing line under a header other than the missing
        // one, or with a count while it carries a missing line or sits outside
        // the ready section; and how many missing lines name neither a
        // material their recipe needs nor its station.
        private static int WrongHeads(InventoryGui gui, out int foreign)
        {
            foreign = 0;
            int misfiled = 0;
            IList pairs = Pairs(gui);
            if (pairs == null || pairs.Count == 0)
            {
                return 0;
            }
            List<TMP_Text> heads = Heads(gui);
            string ready = Loc.T("hall_ready");
            string missing = Loc.T("hall_missing_head");
            PropertyInfo recipeProp = AccessTools.Property(pairs[0].GetType(), "Recipe");
            foreach (object pair in pairs)
            {
                GameObject row = RowOf(pair);
                if (row == null || !row.activeInHierarchy)
                {
                    continue;
                }
                string head = HeadOver(heads, row) ?? "";
                TMP_Text label = MissingLine(row);

                // Header text is compared by prefix, so a header that adds a suffix such as a
                // number still matches its section.
                if (label != null && !head.StartsWith(missing, StringComparison.Ordinal))
                {
                    misfiled++;
                }
                // A counted row is misfiled if it also carries a missing line, or if it does not
                // sit under the ready header. One row can therefore add two to the total.
                if (Counted(row) && (label != null || !head.StartsWith(ready, StringComparison.Ordinal)))
                {
                    misfiled++;
                }
                if (label != null)
                {
                    // The line is true only when it names a material the
                    // recipe needs or its station.
                    Recipe recipe = recipeProp?.GetValue(pair) as Recipe;
                    // A row whose recipe cannot be read is not counted as foreign.
                    if (recipe?.m_resources != null)
                    {
                        bool truthful = false;
                        foreach (Piece.Requirement r in recipe.m_resources)
                        {
                            if (r?.m_resItem != null
                                && label.text.IndexOf(Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name), StringComparison.Ordinal) >= 0)
                            {
                                truthful = true;
                            }
                        }
                        // The station name is checked only when no material name matched. A line
                        // that names the too-low bench is still true.
                        if (!truthful && recipe.m_craftingStation != null
                            && label.text.IndexOf(Localization.instance.Localize(recipe.m_craftingStation.m_name), StringComparison.Ordinal) >= 0)
                        {
                            truthful = true;
                        }
                        if (!truthful)
                        {
                            foreign++;
                        }
                    }
                }
            }
            return misfiled;
        }

        // Judge every header against every row at the same moment.
        private static void Judge(TestPilot.Check c, InventoryGui gui, string phase)
        {
            int heads = Heads(gui).Count;
            c.Put(phase + "_heads", heads);
            // With no headers there is nothing to judge, which is always the case in the Classic
            // style.
            if (heads == 0)
            {
                return;
            }
            IList pairs = Pairs(gui);
            List<RectTransform> rows = new List<RectTransform>();
            if (pairs != null)
            {
                foreach (object pair in pairs)
                {
                    GameObject row = RowOf(pair);
                    if (row != null && row.activeInHierarchy)
                    {
                        rows.Add((RectTransform)row.transform);
                    }
                }
            }
            float over = HeadsOverRows(gui, rows);
            int misfiled = WrongHeads(gui, out int foreign);
            c.Put(phase + "_heads_over_rows_px", over.ToString("0.0"));
            c.Put(phase + "_rows_under_wrong_head", misfiled);
            c.Put(phase + "_missing_lines_naming_other_things", foreign);
            c.Expect(over <= 1f, phase + ": a section header overlaps a recipe row by " + over.ToString("0.0") + " px");
            c.Expect(misfiled == 0, phase + ": " + misfiled + " recipe rows sit under the wrong header or show a count with a missing line");
            c.Expect(foreign == 0, phase + ": " + foreign + " missing lines name things their recipe does not need");
        }

        // The Flinthead arrow's row has to follow the bag on its own: with
        // every material it shows a count and no missing line, with the flint
        // gone it says flint is missing, with the flint back the count
        // returns. A workbench too low has to be named on the missing line.
        // The bag, the known recipes and the preview setting go back after.
        private static IEnumerator Flips(TestPilot.Check c, string tag, List<string> saved)
        {
            if (!HallCrafting.On)
            {
                c.Put("skipped", "missing lines and section headers only exist in the Hall style");
                yield break;
            }
            Player me = PilotKit.Me;
            Inventory inv = me.GetInventory();
            GameObject arrow = ObjectDB.instance.GetItemPrefab("ArrowFlint");
            Recipe recipe = arrow != null ? ObjectDB.instance.GetRecipe(arrow.GetComponent<ItemDrop>().m_itemData) : null;
            if (!c.Expect(recipe != null && recipe.m_resources != null, "no Flinthead arrow recipe"))
            {
                yield break;
            }

            // Teach the recipe for the check, and forget it afterwards if it
            // was not known before.
            HashSet<string> known = AccessTools.Field(typeof(Player), "m_knownRecipes")?.GetValue(me) as HashSet<string>;
            // HashSet.Add returns false when the recipe was already known. Only a recipe taught
            // here is forgotten at the end.
            bool learned = known != null && known.Add(recipe.m_item.m_itemData.m_shared.m_name);

            // What the bag held before, then enough for one craft.
            Dictionary<string, int> before = new Dictionary<string, int>();
            string flint = null;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Requirements that cost nothing at quality 1 are left out of both the snapshot
                // and the top-up.
                if (r?.m_resItem == null || r.GetAmount(1) <= 0)
                {
                    continue;
                }
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                if (r.m_resItem.name == "Flint")
                {
                    flint = name;
                }
                // The count is taken only once per material, so a material listed twice keeps its
                // first count as the level to restore.
                if (!before.ContainsKey(name))
                {
                    before[name] = inv.CountItems(name);
                }
                // Only the shortfall is added. For example, needing 4 and holding 1 gives 3.
                int lack = r.GetAmount(1) - inv.CountItems(name);
                if (lack > 0)
                {
                    PilotKit.Give(r.m_resItem.name, lack);
                }
            }

            // The preview setting is read before it is forced on, so the player's value can be put
            // back after the window closes.
            bool preview = CraftPreview.Enabled != null && CraftPreview.Enabled.Value;
            PilotKit.Cfg("1 - Quality of Life", "Crafting item preview", true);
            Action<InventoryGui, bool> rebuild = SafeAccess.Call<Action<InventoryGui, bool>>(
                typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
            yield return OpenBench(c);

            InventoryGui gui = InventoryGui.instance;
            TMP_Text hover = Hud.instance != null ? Hud.instance.m_hoverName : null;
            c.Put("hover_text_while_open", hover != null && hover.isActiveAndEnabled ? hover.text : "hidden");
            // The hover label is taken before the window is judged. It must be hidden while the
            // window is open and enabled again after the window closes.
            c.Expect(hover == null || !hover.isActiveAndEnabled, "the station hover text shows through while the crafting window is open");
            CraftingStation station = me.GetCurrentCraftingStation();
            // The level includes extensions, so the too-low step below asks for exactly one more
            // level than the bench really has.
            int level = station != null ? station.GetLevel(true) : 1;
            int minLevel = recipe.m_minStationLevel;
            c.Put("bench_level", level);
            c.Put("arrow_level", recipe.GetRequiredStationLevel(1));
            // The required level is lowered to 1 so the ready and short steps depend only on
            // materials. The real value is kept in minLevel and put back after every step.
            recipe.m_minStationLevel = 1;

            if (c.Expect(InventoryGui.IsVisible() && rebuild != null && flint != null, "crafting window did not open or the arrow needs no flint"))
            {
                rebuild.Invoke(gui, false);
                yield return new WaitForSeconds(0.5f);
                object pair = PairOf(gui, recipe, out int index);
                if (c.Expect(pair != null, "Flinthead arrow is not listed at the workbench"))
                {
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe")?.Invoke(gui, new object[] { index, true });
                    yield return new WaitForSeconds(0.3f);

                    // Every material in the bag: a count and no missing line.
                    GameObject row = RowOf(PairOf(gui, recipe, out _));
                    c.Put("ready_counted", Counted(row));
                    c.Put("ready_missing_line", MissingLine(row)?.text ?? "none");
                    c.Put("ready_name_text", row?.transform.Find("name")?.GetComponent<TMP_Text>()?.text ?? "none");
                    c.Put("ready_have", me.HaveRequirements(recipe, false, 1, 1));
                    c.Expect(Counted(row) && MissingLine(row) == null, "a craftable Flinthead arrow shows no count or shows a missing line");
                    Judge(c, gui, "ready");
                    yield return new WaitForSeconds(0.5f);
                    PreviewTitle(c, gui);
                    yield return Snap(tag + "_flip_ready", saved);

                    // Take the flint out of the bag. With flint in the chests
                    // the arrow stays craftable, so the flip is skipped.
                    inv.RemoveItem(flint, inv.CountItems(flint), -1, true);
                    int inChests = CraftingPatches.ChestExtra(me, flint);
                    c.Put("flint_in_chests", inChests);
                    // If chests still hold flint, the arrow stays craftable and the short and back
                    // steps would prove nothing.
                    if (inChests <= 0)
                    {
                        // No rebuild is forced here. The row has to pick up the change to the bag
                        // by itself within this wait.
                        yield return new WaitForSeconds(1.8f);
                        row = RowOf(PairOf(gui, recipe, out _));
                        TMP_Text missing = MissingLine(row);
                        c.Put("short_missing_line", missing?.text ?? "none");
                        c.Put("short_counted", Counted(row));
                        c.Expect(missing != null && missing.text.IndexOf(Localization.instance.Localize(flint), StringComparison.Ordinal) >= 0,
                            "with no flint the arrow does not say flint is missing, without a rebuild by hand");
                        c.Expect(!Counted(row), "with no flint the arrow still shows a count");
                        Judge(c, gui, "short");
                        yield return Snap(tag + "_flip_short", saved);

                        // Flint back in the bag.
                        foreach (Piece.Requirement r in recipe.m_resources)
                        {
                            if (r?.m_resItem != null && r.m_resItem.name == "Flint")
                            {
                                PilotKit.Give("Flint", r.GetAmount(1));
                            }
                        }
                        yield return new WaitForSeconds(1.8f);
                        row = RowOf(PairOf(gui, recipe, out _));
                        c.Put("back_flint_in_bag", inv.CountItems(flint));
                        c.Put("back_have", me.HaveRequirements(recipe, false, 1, 1));
                        // This wraps the selected tuple as a pair to get its row. After a rebuild
                        // it has to point at the arrow's own row, not at a recycled one.
                        GameObject picked = RowOf(AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe")?.GetValue(gui));
                        c.Put("back_selected_name", picked?.transform.Find("name")?.GetComponent<TMP_Text>()?.text ?? "none");
                        c.Expect(picked != null && picked == row, "after the list rebuilt, the selected recipe points at another recipe's row");
                        c.Put("back_counted", Counted(row));
                        c.Put("back_missing_line", MissingLine(row)?.text ?? "none");
                        c.Expect(Counted(row) && MissingLine(row) == null, "with flint back the arrow keeps a missing line or loses its count");
                        Judge(c, gui, "back");
                    }

                    // A workbench one level too low has to be named.
                    if (station != null)
                    {
                        // This asks for one level above what the bench has, so the only thing the
                        // row can be missing is the station.
                        recipe.m_minStationLevel = level + 1;
                        yield return new WaitForSeconds(1.8f);
                        row = RowOf(PairOf(gui, recipe, out _));
                        TMP_Text low = MissingLine(row);
                        c.Put("low_missing_line", low?.text ?? "none");
                        c.Expect(low != null && low.text.IndexOf(Localization.instance.Localize(station.m_name), StringComparison.Ordinal) >= 0,
                            "with the workbench too low the arrow does not say which workbench level it needs");
                        // The level is reset at once so the restore below starts from a known
                        // value.
                        recipe.m_minStationLevel = 1;
                    }
                }
            }

            // The required level is put back even when the window never opened.
            recipe.m_minStationLevel = minLevel;
            yield return CloseBench();

            c.Put("hover_text_after_close", hover != null && hover.enabled);
            c.Expect(hover == null || hover.enabled, "the station hover text stays hidden after the crafting window closed");
            PilotKit.Cfg("1 - Quality of Life", "Crafting item preview", preview);
            foreach (KeyValuePair<string, int> kv in before)
            {
                int now = inv.CountItems(kv.Key);
                // Only what the top-up added beyond the snapshot is removed. Items the player
                // already had stay.
                if (now > kv.Value)
                {
                    inv.RemoveItem(kv.Key, now - kv.Value, -1, true);
                }
            }
            // Flint removed during the short step and not given back is topped up to the snapshot
            // count.
            if (flint != null && before.TryGetValue(flint, out int had) && inv.CountItems(flint) < had)
            {
                PilotKit.Give("Flint", had - inv.CountItems(flint));
            }
            if (learned)
            {
                known.Remove(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }

        // The item preview's title shrinks to fit, and where the preview and
        // the equipment panel share the same height on screen, the two do not
        // overlap side by side.
        private static void PreviewTitle(TestPilot.Check c, InventoryGui gui)
        {
            Transform preview = gui.m_inventoryRoot != null ? gui.m_inventoryRoot.Find("CysaRaCraftPreview") : null;
            c.Put("preview_shown", preview != null && preview.gameObject.activeInHierarchy);
            if (preview == null || !preview.gameObject.activeInHierarchy)
            {
                return;
            }
            TMP_Text title = preview.Find("Title")?.GetComponent<TMP_Text>();
            if (title != null)
            {
                // The mesh is updated first so that isTextOverflowing reflects the text as it is
                // now, not the previous layout.
                title.ForceMeshUpdate(false, false);
                c.Put("preview_title", title.text);
                c.Put("preview_title_fits", !title.isTextOverflowing);
                c.Expect(title.enableAutoSizing && !title.isTextOverflowing, "the preview title does not shrink to fit");
            }
            RectTransform equipment = EquipmentPanel.LayoutRect;
            if (equipment != null && equipment.gameObject.activeInHierarchy)
            {
                float across = Overlap(new List<RectTransform> { (RectTransform)preview, equipment }, true);
                Span((RectTransform)preview, false, out float low, out float high);
                Span(equipment, false, out float otherLow, out float otherHigh);
                // The two panels only count as touching when their vertical spans share more than
                // 1 px. Side-by-side overlap is judged only then.
                bool sameHeight = Mathf.Min(high, otherHigh) - Mathf.Max(low, otherLow) > 1f;
                c.Put("preview_over_equipment_px", sameHeight ? across.ToString("0.0") : "0");
                c.Expect(!sameHeight || across <= 1f, "the item preview sits under the equipment panel by " + across.ToString("0.0") + " px");
            }
        }

        // Note every single letter drawn on its own in any live text, with
        // where it sits in the hierarchy.
        private static void LoneKeys(TestPilot.Check c)
        {
            List<string> found = new List<string>();
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            {
                if (t != null && t.isActiveAndEnabled)
                {
                    Lone(t.transform, t.text, found);
                }
            }
            foreach (Text t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (t != null && t.isActiveAndEnabled)
                {
                    Lone(t.transform, t.text, found);
                }
            }
            c.Put("lone_keys", string.Join(" | ", found.ToArray()));
        }

        private static void Lone(Transform where, string raw, List<string> found)
        {
            // Rich-text tags are removed before the length test, so a tagged single character
            // still counts as one letter.
            string text = System.Text.RegularExpressions.Regex.Replace(raw ?? "", "<[^>]+>", "").Trim();
            if (text.Length != 1 || !char.IsLetter(text[0]))
            {
                return;
            }
            List<string> path = new List<string>();
            // The path is capped at seven names, nearest first and then reversed, so deep
            // hierarchies give a short root-to-leaf tail.
            for (Transform t = where; t != null && path.Count < 7; t = t.parent)
            {
                path.Add(t.name);
            }
            path.Reverse();
            found.Add(text + "@" + string.Join("/", path.ToArray()));
        }

        private static void PickSecond(TestPilot.Check c)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                IList pairs = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes")?.GetValue(gui) as IList;
                // With fewer than two recipes there is no "second" view to capture.
                if (pairs == null || pairs.Count < 2)
                {
                    return;
                }

                // Prefer a recipe that cannot be crafted, else the fourth one.
                int index = Mathf.Min(3, pairs.Count - 1);
                PropertyInfo canCraft = AccessTools.Property(pairs[0].GetType(), "CanCraft");
                for (int i = 0; i < pairs.Count && canCraft != null; i++)
                {
                    object v = canCraft.GetValue(pairs[i]);
                    if (v is bool b && !b)
                    {
                        index = i;
                        break;
                    }
                }

                object pair = pairs[index];
                AccessTools.Method(typeof(InventoryGui), "SetRecipe")?.Invoke(gui, new object[] { index, true });

                Recipe recipe = AccessTools.Property(pair.GetType(), "Recipe")?.GetValue(pair) as Recipe;
                c.Put("picked", recipe != null ? recipe.name : "none");
                c.Put("picked_can_craft", canCraft != null ? canCraft.GetValue(pair) : "unknown");
                c.Put("craft_button_on", gui.m_craftButton != null && gui.m_craftButton.interactable);
            }
            catch (Exception e)
            {
                c.Put("pick_error", e.Message);
            }
        }

        // Header, Craft button and the Style button are dressed when the
        // window opens, so the look has to be taken from an open window.
        private static IEnumerator Header(TestPilot.Check c, List<string> saved)
        {
            // Open sky stands in for a roof while this check runs; the
            // players' own setting goes back afterwards.
            object openSky = PilotKit.CfgGet(OpenSkySection, OpenSkyKey);
            PilotKit.Cfg(OpenSkySection, OpenSkyKey, true);
            // A finally block in an iterator runs when enumeration finishes or the enumerator is
            // disposed. That puts the setting back even if the check stops early.
            try
            {
                yield return HeaderLooks(c, saved);
            }
            finally
            {
                // When the original value could not be read, the setting is left switched on.
                if (openSky != null)
                {
                    PilotKit.Cfg(OpenSkySection, OpenSkyKey, openSky);
                }
            }
        }

        // Let the open workbench craft with no roof or fire again after a
        // style switch.
        private static void Unroof()
        {
            CraftingStation bench = _bench != null ? _bench.GetComponentInChildren<CraftingStation>() : null;
            if (bench != null)
            {
                bench.m_craftRequireRoof = false;
                bench.m_craftRequireFire = false;
            }
        }

        // Take the header and Craft button look in the Classic style, switch
        // to Hall and check its look, then switch back and check nothing of
        // the Hall look stayed behind.
        private static IEnumerator HeaderLooks(TestPilot.Check c, List<string> saved)
        {
            // Classic first - the button the game builds for itself is what
            // the Hall button has to look like, and it is still here.
            PilotKit.Cfg("1 - Quality of Life", "Interface style", "Classic");
            yield return new WaitForSeconds(1f);
            yield return OpenBench(c);
            InventoryGui gui = InventoryGui.instance;
            if (!c.Expect(InventoryGui.IsVisible(), "crafting window did not open"))
            {
                yield return CloseBench();
                yield break;
            }

            // One recipe the character can afford and one it cannot.
            Recipe ready = Affordable(gui, true);
            Recipe broke = Affordable(gui, false);
            c.Put("ready_recipe", ready != null ? ready.name : "none");
            c.Put("short_recipe", broke != null ? broke.name : "none");
            // A workbench with nothing unaffordable still lets the rest run. Choose and the Drift
            // steps skip a null recipe.
            c.Expect(broke != null, "no recipe at the workbench the character cannot afford, so the greyed out Craft button goes unchecked");

            Dictionary<string, string> gameReady = null, gameShort = null;
            if (Choose(gui, ready))
            {
                yield return new WaitForSeconds(0.6f);
                gameReady = CraftLook(gui, ready);
                Report(c, "game_ready_", gameReady);
            }
            if (Choose(gui, broke))
            {
                yield return new WaitForSeconds(0.6f);
                gameShort = CraftLook(gui, broke);
                Report(c, "game_short_", gameShort);
            }

            // A recipe with variants - the Style button only exists for those.
            c.Put("variant_recipe", PickVariant(gui));
            yield return new WaitForSeconds(0.8f);

            Dictionary<string, string> game = HeaderLook(gui);
            Report(c, "game_", game);
            c.Expect(!Hallish(game, out string stray), "with the Classic style the header carries the Hall look: " + stray);
            if (gameReady != null)
            {
                c.Expect(!Hallish(gameReady, out string straySet), "with the Classic style the Craft button carries the Hall look: " + straySet);
            }
            if (gameShort != null)
            {
                c.Expect(!Hallish(gameShort, out string strayShort), "with the Classic style the greyed out Craft button carries the Hall look: " + strayShort);
            }

            // Now switch to Hall - the panel rebuilds and the look comes back.
            PilotKit.Cfg("1 - Quality of Life", "Interface style", "Hall");
            yield return new WaitForSeconds(1.5f);
            // Roof and fire are cleared again after the style switch, before the Craft button is
            // judged.
            Unroof();
            c.Put("hall_on", HallCrafting.On);
            // Expect returns its condition, so the Hall-only checks below run only when the style
            // really came on.
            bool hall = c.Expect(HallCrafting.On, "the Hall style did not come on");
            if (hall)
            {
                Report(c, "hall_", HeaderLook(gui));
                HallHeader(c, gui);
            }
            yield return Snap("hall_header", saved);
            if (hall && Choose(gui, ready))
            {
                yield return new WaitForSeconds(0.6f);
                Report(c, "hall_ready_", CraftLook(gui, ready));
                HallCraft(c, gui, "ready");
            }
            if (hall && Choose(gui, broke))
            {
                yield return new WaitForSeconds(0.6f);
                Report(c, "hall_short_", CraftLook(gui, broke));
                c.Expect(gui.m_craftButton == null || !gui.m_craftButton.interactable,
                    "the Craft button is not greyed out for a recipe the character cannot afford");
                HallCraft(c, gui, "short");
                yield return Snap("hall_craft_greyed", saved);
            }

            // And back to Classic - everything has to give the game's own look
            // back, not keep odd pieces of the Hall one, not on this recipe and
            // not on any other.
            PilotKit.Cfg("1 - Quality of Life", "Interface style", "Classic");
            yield return new WaitForSeconds(1.5f);
            Unroof();
            List<string> drift = new List<string>();
            // Each recipe is judged against the look recorded for that same recipe in Classic, so
            // a differing tint from affordability is not counted as drift.
            if (gameShort != null && Choose(gui, broke))
            {
                yield return new WaitForSeconds(0.6f);
                Drift("short_", gameShort, CraftLook(gui, broke), drift);
            }
            if (gameReady != null && Choose(gui, ready))
            {
                yield return new WaitForSeconds(0.6f);
                Drift("ready_", gameReady, CraftLook(gui, ready), drift);
            }
            // The variant recipe is picked again so the Style button is shown and the header can
            // be compared like for like.
            PickVariant(gui);
            yield return new WaitForSeconds(0.8f);
            Drift("", game, HeaderLook(gui), drift);
            c.Put("drift_after_off", string.Join(" | ", drift.ToArray()));
            c.Expect(drift.Count == 0, "with the style off again the header or the Craft button did not go back to the game's look: " + string.Join(" | ", drift.ToArray()));
            yield return Snap("classic_header", saved);
            yield return CloseBench();
        }

        private static void Report(TestPilot.Check c, string prefix, Dictionary<string, string> look)
        {
            foreach (KeyValuePair<string, string> kv in look)
            {
                c.Put(prefix + kv.Key, kv.Value);
            }
        }

        // Every entry of the earlier look that reads differently now.
        private static void Drift(string prefix, Dictionary<string, string> was, Dictionary<string, string> now, List<string> drift)
        {
            foreach (KeyValuePair<string, string> kv in was)
            {
                // A key missing from the new look reads as null and so is counted as drift.
                now.TryGetValue(kv.Key, out string current);
                if (current != kv.Value)
                {
                    drift.Add(prefix + kv.Key + " " + kv.Value + " -> " + current);
                }
            }
        }

        // The first crafting recipe in the list that can (or cannot) be made.
        private static Recipe Affordable(InventoryGui gui, bool can)
        {
            IList pairs = Pairs(gui);
            if (pairs == null || pairs.Count == 0)
            {
                return null;
            }
            PropertyInfo recipeProp = AccessTools.Property(pairs[0].GetType(), "Recipe");
            PropertyInfo dataProp = AccessTools.Property(pairs[0].GetType(), "ItemData");
            PropertyInfo canProp = AccessTools.Property(pairs[0].GetType(), "CanCraft");
            foreach (object pair in pairs)
            {
                Recipe recipe = recipeProp?.GetValue(pair) as Recipe;
                // Upgrade entries carry ItemData and are skipped, so only plain crafting recipes
                // are returned.
                if (recipe is null || dataProp?.GetValue(pair) != null)
                {
                    continue;
                }
                // A pair without a readable CanCraft never matches either way.
                if (canProp?.GetValue(pair) is bool b && b == can)
                {
                    return recipe;
                }
            }
            return null;
        }

        // Pick a recipe the way the game does when its row is clicked.
        private static bool Choose(InventoryGui gui, Recipe recipe)
        {
            if (recipe == null || PairOf(gui, recipe, out int index) == null)
            {
                return false;
            }
            AccessTools.Method(typeof(InventoryGui), "SetRecipe")?.Invoke(gui, new object[] { index, true });
            return true;
        }

        // The Craft button's look, with what the game decides it from.
        private static Dictionary<string, string> CraftLook(InventoryGui gui, Recipe recipe)
        {
            Dictionary<string, string> look = new Dictionary<string, string>();
            Player me = PilotKit.Me;
            CraftingStation station = me != null ? me.GetCurrentCraftingStation() : null;
            // The inputs the game uses to decide the button are recorded with the look, so a
            // difference can be traced to its cause.
            look["craft_can_afford"] = (me != null && recipe != null && me.HaveRequirements(recipe, false, 1, 1)).ToString();
            look["craft_station_usable"] = (station != null && station.CheckUsable(me, false)).ToString();
            look["craft_station_needs_roof"] = (station != null && station.m_craftRequireRoof).ToString();
            Button button = gui.m_craftButton;
            if (button == null)
            {
                look["craft_button"] = "none";
                return look;
            }
            Image image = button.image;
            look["craft_sprite"] = SpriteName(image);
            look["craft_drawn"] = image != null && image.overrideSprite != null ? image.overrideSprite.name : "empty";
            look["craft_transition"] = button.transition.ToString();
            look["craft_interactable"] = button.interactable.ToString();
            // This is the renderer colour, which is the tint actually drawn after the transition,
            // not the image's base colour.
            look["craft_tint"] = image != null ? Ink(image.canvasRenderer.GetColor()) : "none";
            TextLook(look, "craft_text", button.GetComponentInChildren<TMP_Text>(true));
            return look;
        }

        // The Craft button and the category tabs wear the Hall pictures and
        // tint, greyed out with the Hall grey when the button cannot be used.
        private static void HallCraft(TestPilot.Check c, InventoryGui gui, string phase)
        {
            Button button = gui.m_craftButton;
            if (!c.Expect(button != null && button.image != null, phase + ": no Craft button"))
            {
                return;
            }
            Image image = button.image;
            Sprite drawn = image.overrideSprite;
            c.Expect(image.sprite == HallStyle.ButtonSprite && drawn == HallStyle.ButtonSprite,
                phase + ": the Craft button shows " + (drawn != null ? drawn.name : "nothing") + " instead of the Hall button");
            c.Expect(button.transition == Selectable.Transition.ColorTint, phase + ": the Craft button still swaps to the game's pictures");
            Color tint = image.canvasRenderer.GetColor();
            ColorBlock colors = button.colors;
            if (button.interactable)
            {
                // Under ColorTint the drawn colour is the state colour times colorMultiplier.
                // Normal, highlighted and selected are all accepted, because the button may hold
                // focus after it is picked.
                c.Expect(Same(tint, colors.normalColor * colors.colorMultiplier)
                    || Same(tint, colors.highlightedColor * colors.colorMultiplier)
                    || Same(tint, colors.selectedColor * colors.colorMultiplier),
                    phase + ": the Craft button is tinted " + Ink(tint) + " while it can be pressed");
            }
            else
            {
                // When greyed, the tint has to match the disabled colour, and that colour has to
                // be the Hall grey itself.
                c.Expect(Same(tint, colors.disabledColor * colors.colorMultiplier) && Same(colors.disabledColor, HallCrafting.GreyedTint),
                    phase + ": the greyed out Craft button is tinted " + Ink(tint) + " instead of the Hall grey");
            }

            Button[] tabs = CraftCategories.Tabs;
            if (tabs == null)
            {
                return;
            }
            List<string> off = new List<string>();
            foreach (Button tab in tabs)
            {
                if (tab == null || tab.image == null)
                {
                    continue;
                }
                Sprite shown = tab.image.overrideSprite;
                // A tab passes only if it uses ColorTint and shows either the Hall chip or the
                // Hall button sprite.
                if (tab.transition != Selectable.Transition.ColorTint
                    || (shown != HallStyle.ChipSprite && shown != HallStyle.ButtonSprite))
                {
                    off.Add(tab.name + "=" + (shown != null ? shown.name : "nothing"));
                }
            }
            c.Put(phase + "_category_tabs_off_style", string.Join(" | ", off.ToArray()));
            c.Expect(off.Count == 0, phase + ": category tabs show the game's pictures: " + string.Join(" | ", off.ToArray()));
        }

        // Pick the first crafting recipe whose item has variants, and say which.
        private static string PickVariant(InventoryGui gui)
        {
            try
            {
                IList pairs = Pairs(gui);
                if (pairs == null || pairs.Count == 0)
                {
                    return "none";
                }
                PropertyInfo recipeProp = AccessTools.Property(pairs[0].GetType(), "Recipe");
                PropertyInfo dataProp = AccessTools.Property(pairs[0].GetType(), "ItemData");
                for (int i = 0; i < pairs.Count; i++)
                {
                    Recipe recipe = recipeProp?.GetValue(pairs[i]) as Recipe;
                    // Only items with more than one variant get a Style button.
                    if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_variants > 1
                        && dataProp?.GetValue(pairs[i]) == null)
                    {
                        AccessTools.Method(typeof(InventoryGui), "SetRecipe")?.Invoke(gui, new object[] { i, true });
                        return recipe.name;
                    }
                }
            }
            catch (Exception e)
            {
                return "error " + e.Message;
            }
            return "none";
        }

        // The line under the Craft and Upgrade tabs.
        private static Image TabBorder(InventoryGui gui)
        {
            Transform tabs = gui.m_tabCraft != null ? gui.m_tabCraft.transform.parent : null;
            Transform border = tabs != null ? tabs.Find("TabBorder") : null;
            return border != null ? border.GetComponent<Image>() : null;
        }

        // The Hall chip behind the station level, when it shows.
        private static Image LevelChip(InventoryGui gui)
        {
            RectTransform root = gui.m_craftingStationLevelRoot;
            Transform chip = root != null ? root.Find("HallLevelChip") : null;
            // An inactive chip counts as absent, so the Classic look reads it as "none".
            return chip != null && chip.gameObject.activeSelf ? chip.GetComponent<Image>() : null;
        }

        private static TMP_Text VariantLabel(InventoryGui gui)
        {
            return gui.m_variantButton != null ? gui.m_variantButton.GetComponentInChildren<TMP_Text>(true) : null;
        }

        private static string SpriteName(Image image)
        {
            if (image == null)
            {
                return "none";
            }
            return image.sprite != null ? image.sprite.name : "empty";
        }

        private static string Ink(Color color)
        {
            return ColorUtility.ToHtmlStringRGBA(color);
        }

        private static void TextLook(Dictionary<string, string> look, string key, TMP_Text text)
        {
            if (text == null)
            {
                look[key] = "none";
                return;
            }
            look[key + "_font"] = text.font != null ? text.font.name : "empty";
            look[key + "_color"] = Ink(text.color);
            look[key + "_style"] = text.fontStyle.ToString();
            look[key + "_size"] = text.fontSize.ToString("0.0");
            look[key + "_spacing"] = text.characterSpacing.ToString("0.0");
        }

        // The header's look: level badge, level chip and number, station
        // name, the line under the tabs and the Style button.
        private static Dictionary<string, string> HeaderLook(InventoryGui gui)
        {
            Dictionary<string, string> look = new Dictionary<string, string>();
            Image badge = gui.m_craftingStationLevelRoot != null ? gui.m_craftingStationLevelRoot.GetComponent<Image>() : null;
            look["level_badge_sprite"] = SpriteName(badge);
            look["level_badge_color"] = badge != null ? Ink(badge.color) : "none";
            look["level_chip"] = SpriteName(LevelChip(gui));
            TextLook(look, "level_number", gui.m_craftingStationLevel);
            TextLook(look, "station_name", gui.m_craftingStationName);
            Image border = TabBorder(gui);
            look["tab_border_sprite"] = SpriteName(border);
            look["tab_border_color"] = border != null ? Ink(border.color) : "none";
            Button style = gui.m_variantButton;
            look["style_button_sprite"] = SpriteName(style != null ? style.image : null);
            look["style_button_transition"] = style != null ? style.transition.ToString() : "none";
            TextLook(look, "style_button_text", VariantLabel(gui));
            look["style_button_shown"] = (style != null && style.gameObject.activeInHierarchy).ToString();
            return look;
        }

        // Whether any part of a look names one of this mod's own assets.
        private static bool Hallish(Dictionary<string, string> look, out string stray)
        {
            List<string> found = new List<string>();
            foreach (KeyValuePair<string, string> kv in look)
            {
                // Any value naming a sprite or asset with this prefix belongs to the Hall look.
                // Plain game names never match.
                if (kv.Value.StartsWith("CysaRa_", StringComparison.Ordinal))
                {
                    found.Add(kv.Key + "=" + kv.Value);
                }
            }
            stray = string.Join(" | ", found.ToArray());
            return found.Count > 0;
        }

        private static bool Same(Color a, Color b)
        {
            // Each channel may differ by less than 0.01, which allows for float rounding in
            // multiplied colours.
            return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f
                && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;
        }

        // Every piece of the header wears the Hall look.
        private static void HallHeader(TestPilot.Check c, InventoryGui gui)
        {
            Image badge = gui.m_craftingStationLevelRoot != null ? gui.m_craftingStationLevelRoot.GetComponent<Image>() : null;
            // In Hall the badge keeps a white sprite with close to zero alpha. The picture is
            // hidden, not removed.
            c.Expect(badge == null || (badge.sprite == HallStyle.WhiteSprite && badge.color.a < 0.01f),
                "the station level badge still shows the game's picture");
            Image chip = LevelChip(gui);
            // With a level root present, the chip must exist and wear the Hall chip sprite.
            c.Expect(gui.m_craftingStationLevelRoot == null || (chip != null && chip.sprite == HallStyle.ChipSprite),
                "the station level has no Hall chip behind its number");
            TMP_Text level = gui.m_craftingStationLevel;
            c.Expect(level == null || (level.font == HallStyle.HeadingFont(level) && Same(level.color, HallStyle.Gold)),
                "the station level number keeps the game's font or colour");
            TMP_Text name = gui.m_craftingStationName;
            c.Expect(name == null || (name.font == HallStyle.HeadingFont(name) && Same(name.color, HallStyle.Gold)),
                "the station name keeps the game's font or colour");
            Image border = TabBorder(gui);
            c.Put("tab_border_found", border != null);
            c.Expect(border == null || (border.sprite == HallStyle.WhiteSprite && Same(border.color, HallStyle.GoldDim)),
                "the line under the Craft and Upgrade tabs keeps the game's look");
            Button style = gui.m_variantButton;
            c.Expect(style == null || (style.image != null && style.image.sprite == HallStyle.ChipSprite
                && style.transition == Selectable.Transition.ColorTint),
                "the Style button keeps the game's look");
            TMP_Text label = VariantLabel(gui);
            c.Expect(label == null || Same(label.color, HallStyle.Bone), "the Style button text keeps the game's colour");
        }

        // Tame a boar, name it, open its tame window and screenshot it.
        private static IEnumerator Tame(TestPilot.Check c, string tag, List<string> saved)
        {
            GameObject boar = PilotKit.Spawn("Boar", PilotKit.Ahead(3.5f), 2);
            if (!c.Expect(boar != null, "no boar"))
            {
                yield break;
            }
            yield return new WaitForSeconds(1.5f);
            // The tame is triggered through the private Tame method, because the boar is not fed.
            Traverse.Create(boar.GetComponent<Tameable>()).Method("Tame").GetValue();
            yield return new WaitForSeconds(1f);
            boar.GetComponent<Tameable>().SetText("Gullin");
            yield return new WaitForSeconds(1f);
            TameWindow.Open(boar.GetComponent<Character>());
            // The long wait gives the window time to build before the visibility check and the
            // screenshot.
            yield return new WaitForSeconds(2.5f);
            c.Put("open", TameWindow.IsOpen);
            c.Expect(TameWindow.IsOpen, "tame window did not open");
            yield return Snap(tag + "_tame", saved);
            TameWindow.Close();
            yield return new WaitForSeconds(0.5f);
            PilotKit.Remove(boar);
        }
    }
}
