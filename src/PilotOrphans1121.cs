/*
 * Runs one registered test suite of seven checks on taking crafting materials from nearby chests,
 * locked chests, pausing those pulls, the pull summary, quick-stack at home, recycling inside a
 * chest, and features that sit out when other mods are present. Suite first saves the switches in
 * Touched, runs the checks one after another, and then writes the saved values back and clears the
 * pause flag. Most checks spawn their own pieces near the player and wait for them with Fresh.
 * Each records readings with Put, asserts with Expect, and removes what it spawned in a finally
 * block. All checks share global config and the static pause flag, so every check sets the
 * switches it relies on instead of trusting earlier ones.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotOrphans1121
    {
        /// <summary>
        /// Key under which the suite is registered, also passed as the suite name to every Run so
        /// all checks report under it.
        /// </summary>
        private const string S = "orphans1121";
        /// <summary>
        /// Section and name pairs read before the checks and written back after them; every switch
        /// the checks below set appears here, so none outlives the suite unless its saved value was
        /// null.
        /// </summary>
        private static readonly string[][] Touched = { new[] { "8 - Containers", "Craft from nearby chests" },
            new[] { "8 - Containers", "Crafting never takes" },
            new[] { "8 - Containers", "Locked chests" },
            new[] { "8 - Containers", "Locked chests keep crafting out" },
            new[] { "1 - Quality of Life", "Say what crafting took from chests" },
            new[] { "9 - Crafting and inventory", "Quick-stack at home" },
            new[] { "9 - Crafting and inventory", "Quick-stack takes the hotbar" },
            new[] { "9 - Crafting and inventory", "Recycling" },
            new[] { "9 - Crafting and inventory", "Recycle return" },
            new[] { "3 - Building", "Access modes" },
            new[] { "8 - Containers", "House chests" }
        };

        internal static void Register()
        {
            // Assigning by key replaces any suite already under this key, so a second Register
            // call only overwrites the entry.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // remember what every touched switch was, so each can be put back at the end
            var before = new Dictionary<string, object>();
            foreach (var d in Touched)
            {
                // Section and name are joined with a slash and split again at the first slash on
                // restore; none of the section names here contain one.
                before[d[0] + "/" + d[1]] = PilotKit.CfgGet(d[0], d[1]);
            }

            // Turned off for the whole run and only returned to its earlier value by the restore
            // loop below.
            PilotKit.Cfg("3 - Building", "Access modes", false);
            // Each Run is yielded before the next starts, so checks never overlap and each one
            // sees whatever switches the previous one left.
            yield return t.Run(S, "crafting never takes skips listed items, kinds and kinds of chest",
                c => NeverTakes(c), 90f);
            yield return t.Run(S, "locked chests keep crafting out only while the switch is on", c => LockedOut(c), 90f);
            yield return t.Run(S, "the pause key stops crafting from chests for you and starts it again",
                c => Pause(c), 90f);
            yield return t.Run(S, "what crafting took from chests is listed by name and amount", c => SayPulls(c));
            yield return t.Run(S, "quick-stack at home puts carried things away inside your ward and nowhere else",
                c => HomeStacks(c), 120f);
            yield return t.Run(S, "recycling a chest breaks its gear down into the same chest and leaves marked gear",
                c => RecycleChest(c), 120f);
            yield return t.Run(S, "the orphaned mods make the matching features sit out", c => StepsAside(c), 60f);

            foreach (var f in before)
            {
                // A switch whose saved value is null is skipped, so it keeps whatever the checks
                // last set it to.
                if (f.Value == null)
                {
                    continue;
                }

                // For example "8 - Containers/Locked chests" splits into section "8 - Containers"
                // and name "Locked chests".
                var slash = f.Key.IndexOf('/');
                PilotKit.Cfg(f.Key.Substring(0, slash), f.Key.Substring(slash + 1), f.Value);
            }

            // The pause flag is static and outlives the suite; it is toggled here with no player
            // only if a check left it on.
            if (CraftPullRules.Paused)
            {
                CraftPullRules.Toggle(null);
            }
        }

        /// <summary>
        /// Spawns a wooden chest, records the local player as its creator, and returns its
        /// Container or null; the spawned object is handed back separately so callers can remove it
        /// even when no Container was found.
        /// </summary>
        private static Container Chest(Player p, Vector3 at, out GameObject made)
        {
            made = PilotKit.Spawn("piece_chest_wood", at);
            made?.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            return made != null ? made.GetComponent<Container>() : null;
        }

        /// <summary>
        /// Read on every use, so each count searches the radius the setting holds at that moment.
        /// </summary>
        private static float Range => Plugin.ChestSearchRange.Value;

        /// <summary>
        /// Waits three frames and then 0.6 seconds of scaled game time, so freshly spawned pieces
        /// have time to settle before they are searched for.
        /// </summary>
        private static IEnumerator Fresh()
        {
            yield return PilotKit.Frames(3);
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>
        /// Fills a chest with 20 wood, 5 resin and 10 raspberries, then changes the never-take list
        /// from empty to "Resin, Food" (an item name plus a kind word), then to the chest's prefab
        /// name, then back to empty, reading counts after each change.
        /// </summary>
        private static IEnumerator NeverTakes(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            PilotKit.Cfg("8 - Containers", "Crafting never takes", "");
            var chest = Chest(p, PilotKit.Ahead(-2.5f), out var made);
            try
            {
                if (!c.Expect(chest != null, "no chest to test with"))
                {
                    yield break;
                }

                yield return Fresh();
                var inv = chest.GetInventory();
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 5);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 10);
                var from = p.transform.position;

                var open = CraftReserve.Count(from, Range, "$item_wood");
                var all = CraftReserve.Count(from, Range, "$item_resin");
                var berriesOpen = CraftReserve.Count(from, Range, "$item_raspberries");
                c.Put("open_wood_resin_berries", open + "/" + all + "/" + berriesOpen);
                // Compared with at least, not equals, because other chests in range may hold the
                // same items.
                c.Expect(open >= 20 && all >= 5 && berriesOpen >= 10, "with an empty list the chest does not count");

                PilotKit.Cfg("8 - Containers", "Crafting never takes", "Resin, Food");
                var wood = CraftReserve.Count(from, Range, "$item_wood");
                var resin = CraftReserve.Count(from, Range, "$item_resin");
                var berriesOff = CraftReserve.Count(from, Range, "$item_raspberries");
                var kept = CraftReserve.Kept(from, Range, "$item_resin");
                var taken = CraftReserve.Take(from, Range, "$item_resin", 3);
                c.Put("ruled_wood_resin_berries",
                    wood + "/" + resin + "/" + berriesOff + ", resin kept " + kept + ", took " + taken);

                // Compared exactly, because only the list changed between the two readings, and
                // wood is in neither list entry.
                c.Expect(wood == open, "wood should still count");
                // With resin listed, its count must be 0 and taking 3 must yield 0, while Kept
                // still reports the 5 resin that stays in the chest.
                c.Expect(resin == 0 && taken == 0 && kept >= 5, "resin by name was still offered or taken");
                c.Expect(berriesOff == 0, "raspberries should fall under the Food kind word");

                PilotKit.Cfg("8 - Containers", "Crafting never takes", "piece_chest_wood");
                var kindListed = Nearby.ForCrafting(from, Range).Contains(chest);
                c.Put("wood_chest_listed", kindListed);
                c.Expect(!kindListed, "a kind of chest in the list was still used");
                // The broader Containers search must still find the chest, since a listed chest
                // kind only leaves crafting and not quick stack or the other helpers.
                c.Expect(Nearby.Containers(from, Range).Contains(chest),
                    "the chest left quick stack and the other helpers too");

                PilotKit.Cfg("8 - Containers", "Crafting never takes", "");
                c.Expect(Nearby.ForCrafting(from, Range).Contains(chest),
                    "the chest did not come back when the list was emptied");
            }
            finally
            {
                // The list is emptied again even when an Expect failed or the check stopped early,
                // so later checks start with nothing excluded.
                PilotKit.Cfg("8 - Containers", "Crafting never takes", "");
                PilotKit.Remove(made);
            }
        }

        /// <summary>
        /// Locks the chest by writing a flag to its ZDO, then checks that crafting still sees it
        /// while the keep-out switch is off, stops seeing it once the switch is on, and that
        /// machines never see it.
        /// </summary>
        private static IEnumerator LockedOut(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            PilotKit.Cfg("8 - Containers", "Locked chests", true);
            PilotKit.Cfg("8 - Containers", "Locked chests keep crafting out", false);
            var chest = Chest(p, PilotKit.Ahead(-2.5f, 1.5f), out var made);
            try
            {
                if (!c.Expect(chest != null, "no chest to test with"))
                {
                    yield break;
                }

                yield return Fresh();
                var nv = chest.GetComponent<ZNetView>();
                nv.ClaimOwnership();
                nv.GetZDO().Set("MP_ChestLocked", true);
                var from = p.transform.position;

                var openCraft = Nearby.ForCrafting(from, Range).Contains(chest);
                var openStation = Nearby.ForMachines(from, Range).Contains(chest);
                PilotKit.Cfg("8 - Containers", "Locked chests keep crafting out", true);
                var shutCraft = Nearby.ForCrafting(from, Range).Contains(chest);
                // Hover text is read while the switch is on, and the next lines expect it to
                // contain the localized text for orph_lock_crafting.
                var label = chest.GetHoverText();

                c.Put("crafting_sees_it_off_on", openCraft + "/" + shutCraft);
                c.Put("machines_see_it", openStation);
                c.Expect(openCraft, "a locked chest left crafting with the switch off");
                c.Expect(!openStation, "stations still use a locked chest");
                c.Expect(!shutCraft, "a locked chest still fed crafting with the switch on");
                c.Expect(label.Contains(Loc.T("orph_lock_crafting")), "the chest does not say crafting leaves it alone");
            }
            finally
            {
                PilotKit.Cfg("8 - Containers", "Locked chests keep crafting out", false);
                PilotKit.Remove(made);
            }
        }

        /// <summary>
        /// Reads how much chest stone crafting counts while running, while paused and after a
        /// second toggle, expecting at least 15, then 0, then at least 15 again.
        /// </summary>
        private static IEnumerator Pause(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            // NoCost returns the earlier setting, which the finally block passes back.
            var freeBuild = PilotKit.NoCost(false);
            var chest = Chest(p, PilotKit.Ahead(-2.5f, -1.5f), out var made);
            try
            {
                if (!c.Expect(chest != null, "no chest to test with"))
                {
                    yield break;
                }

                yield return Fresh();
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 15);
                // Forget runs before the first and the last reading, but not before the paused
                // one.
                CraftingPatches.Forget();
                var running = CraftingPatches.ChestExtra(p, "$item_stone");

                // Toggling only when not already paused makes sure pause is on for the next
                // reading; the following Toggle then turns it off again.
                if (!CraftPullRules.Paused)
                {
                    CraftPullRules.Toggle(p);
                }

                var stopped = CraftingPatches.ChestExtra(p, "$item_stone");
                CraftPullRules.Toggle(p);
                CraftingPatches.Forget();
                var restarted = CraftingPatches.ChestExtra(p, "$item_stone");

                c.Put("stone_running_paused_again", running + "/" + stopped + "/" + restarted);
                c.Expect(running >= 15, "the chest stone did not count before the pause");
                c.Expect(stopped == 0, "chest stone still counted while paused");
                c.Expect(restarted >= 15 && !CraftPullRules.Paused, "the second press did not bring it back");
            }
            finally
            {
                // Clears the pause even if an Expect failed first, so crafting from chests is not
                // left stopped.
                if (CraftPullRules.Paused)
                {
                    CraftPullRules.Toggle(null);
                }

                PilotKit.NoCost(freeBuild);
                PilotKit.Remove(made);
            }
        }

        /// <summary>
        /// Notes 7 wood, 2 stone and 3 wood, then expects the summary to add the wood up to 10 and
        /// name it before stone, since 10 is more than 2; it has no finally, so the switch is reset
        /// only if nothing throws before its last line.
        /// </summary>
        private static void SayPulls(TestPilot.Check c)
        {
            PilotKit.Cfg("1 - Quality of Life", "Say what crafting took from chests", true);
            CraftPullRules.Note("$item_wood", 7);
            CraftPullRules.Note("$item_stone", 2);
            CraftPullRules.Note("$item_wood", 3);
            var said = CraftPullRules.Said();
            var wood = Localization.instance.Localize("$item_wood");
            c.Put("said", said);
            c.Expect(said.Contains(wood) && said.Contains("10"), "wood was not added up to 10");
            c.Expect(said.IndexOf(wood, System.StringComparison.Ordinal)
                     < said.IndexOf(Localization.instance.Localize("$item_stone"), System.StringComparison.Ordinal),
                "the biggest pull is not named first");
            PilotKit.Cfg("1 - Quality of Life", "Say what crafting took from chests", false);
        }

        /// <summary>
        /// Spawns a chest holding one flint and a lit ward owned by the player, gives the player 6
        /// flint, runs quick-stack at home once, and expects all carried flint to go into that
        /// chest; it then unlights the ward and expects home to end.
        /// </summary>
        private static IEnumerator HomeStacks(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("9 - Crafting and inventory", "Quick-stack at home", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Quick-stack takes the hotbar", true);
            GameObject wardGo = null;
            var chest = Chest(p, PilotKit.Ahead(-2f, 1f), out var made);
            try
            {
                if (!c.Expect(chest != null, "no chest to test with"))
                {
                    yield break;
                }

                // Read before the ward exists and only recorded, not asserted, since another ward
                // may already cover this spot.
                var before = HomeStack.AtHome(p);
                c.Put("home_before_ward", before);
                wardGo = PilotKit.Spawn("guard_stone", PilotKit.Ahead(-3f, -1.5f));
                wardGo?.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                yield return Fresh();
                var wardView = wardGo != null ? wardGo.GetComponent<ZNetView>() : null;
                if (!c.Expect(wardView != null && wardView.IsValid(), "no ward to stand in"))
                {
                    yield break;
                }

                wardView.ClaimOwnership();
                // The ward is lit by writing its enabled flag directly to the ZDO after claiming
                // ownership.
                wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 1);
                var had = PilotKit.CountOf("Flint");
                PilotKit.Give("Flint", 6);
                var carried = PilotKit.CountOf("Flint");

                var home = HomeStack.AtHome(p);
                var runsBefore = HomeStack.Runs;
                HomeStack.Run(p);
                yield return PilotKit.Frames(2);
                var left = PilotKit.CountOf("Flint");
                var inChest = chest.GetInventory().CountItems("$item_flint");

                c.Put("home_with_ward", home);
                c.Put("flint_carried_left_chest", carried + "/" + left + "/" + inChest);
                c.Expect(home, "standing in your own lit ward does not count as home");
                c.Expect(HomeStack.Runs == runsBefore + 1, "the run was not counted");
                // Worked example: with no flint carried at first, the player holds 6, the chest
                // already has 1, so after the run the player holds 0 and the chest at least 7.
                c.Expect(left == 0 && inChest >= (7 - had), "the flint did not go into the chest that holds flint");

                // Only the lit state changes; the ward stays in place, so the next AtHome reading
                // tells lit from unlit.
                wardView.GetZDO().Set(ZDOVars.s_enabled, false);
                c.Expect(!HomeStack.AtHome(p), "an unlit ward still counts as home");
            }
            finally
            {
                PilotKit.Remove(wardGo);
                PilotKit.Remove(made);
                // Only the at-home switch is reset here; the hotbar switch is left for the restore
                // loop in Suite.
                PilotKit.Cfg("9 - Crafting and inventory", "Quick-stack at home", false);
            }
        }

        /// <summary>
        /// Puts a plain club, a club marked through its custom data and one wood into a chest near
        /// a workbench with full return, and expects only the plain club to be listed and broken
        /// down, with its wood landing in the same chest.
        /// </summary>
        private static IEnumerator RecycleChest(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("9 - Crafting and inventory", "Recycling", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Recycle return", 1f);
            var bench = PilotKit.Spawn("piece_workbench", PilotKit.Ahead(3f, 2f));
            bench?.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            var chest = Chest(p, PilotKit.Ahead(-2f, -1f), out var made);
            try
            {
                if (!c.Expect(chest != null && bench != null, "no chest or workbench to test with"))
                {
                    yield break;
                }

                yield return Fresh();
                var inv = chest.GetInventory();
                var club = PilotKit.Make("Club");
                var marked = PilotKit.Make("Club");
                // The plain club gets an empty custom data map so the label built below can count
                // entries on both clubs.
                club.m_customData = new Dictionary<string, string>();
                marked.m_customData = new Dictionary<string, string> { ["MP_PilotMark"] = "1" };
                inv.AddItem(club);
                inv.AddItem(marked);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
                var woodBefore = inv.CountItems("$item_wood");

                var list = ChestRecycle.Recyclable(p, chest);
                c.Put("recyclable", string.Join(", ", list.Select(i => i.m_shared.m_name
                                                                    + (i.m_customData.Count > 0 ? " marked" : ""))));
                // Checked by reference, so a copy of the plain club or the marked club would fail.
                c.Expect(list.Count == 1 && ReferenceEquals(list[0], club),
                    "only the plain club should be up for recycling");

                var added = new Dictionary<string, int>(System.StringComparer.Ordinal);
                // Returns how many stacks were recycled, fills added with what came back keyed by
                // item name, and reports through spilled whether anything did not fit.
                var done = ChestRecycle.RecycleAll(p, chest, added, out var spilled);
                var clubsLeft = inv.CountItems("$item_club");
                var woodAfter = inv.CountItems("$item_wood");

                c.Put("done_clubs_wood", done + "/" + clubsLeft + "/" + woodBefore + ">" + woodAfter
                                         + (spilled ? " spilled" : ""));
                c.Expect(done == 1, "one stack should have been recycled");
                c.Expect(clubsLeft == 1, "the marked club should still be in the chest");
                c.Expect(woodAfter > woodBefore && added.ContainsKey("$item_wood"),
                    "the club's wood did not come back into the chest");
            }
            finally
            {
                PilotKit.Remove(made);
                PilotKit.Remove(bench);
            }
        }

        /// <summary>
        /// Checks that PackOrphans.Aside holds a rule for each expected id, then pretends two of
        /// those mods are present, reads whether recycling and quick-stack at home are off, stops
        /// pretending and expects both back on.
        /// </summary>
        private static IEnumerator StepsAside(TestPilot.Check c)
        {
            // Distinct collapses several rules sharing one id, so the list shows each id only
            // once.
            var ids = PackOrphans.Aside.Select(r => r.Id).Distinct().ToArray();
            c.Put("rules", string.Join(", ", ids));
            c.Expect(ids.Contains("recycle") && ids.Contains("auto_store") && ids.Contains("build_camera")
                     && ids.Contains("target_portal") && ids.Contains("server_characters")
                     && ids.Contains("dual_wield") && ids.Contains("groups") && ids.Contains("guilds"),
                "a rule for an orphaned mod is missing");

            PilotKit.Cfg("9 - Crafting and inventory", "Recycling", true);
            PilotKit.Cfg("9 - Crafting and inventory", "Quick-stack at home", true);
            StepAside.PretendFor("recycle", true);
            StepAside.PretendFor("auto_store", true);
            // Three frames pass after pretending, and again after stopping, before state is read,
            // giving the switch-over time to take effect.
            yield return PilotKit.Frames(3);
            // Asked with the same section-slash-name form that Suite uses for its saved switches.
            var recycleAside = StepAside.IsAside("9 - Crafting and inventory/Recycling");
            var chestOff = !ChestRecycle.On;
            var homeOff = !HomeStack.On;

            StepAside.PretendFor("recycle", false);
            StepAside.PretendFor("auto_store", false);
            yield return PilotKit.Frames(3);
            c.Put("recycle_aside_chest_off_home_off", recycleAside + "/" + chestOff + "/" + homeOff);
            c.Expect(recycleAside && chestOff, "Recycle_N_Reclaim did not make recycling sit out");
            c.Expect(homeOff, "AzuAutoStore did not make quick-stack at home sit out");
            c.Expect(ChestRecycle.On && HomeStack.On, "the features did not come back once the mods were gone");
            // Recycling is left on here; the restore loop in Suite puts it back.
            PilotKit.Cfg("9 - Crafting and inventory", "Quick-stack at home", false);
        }
    }
}
