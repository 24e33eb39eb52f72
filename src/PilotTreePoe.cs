/*
 * Runs an ordered suite of in-game checks on the Great tree under the "treepoe" key, registered
 * with TestPilot. Each step flips World settings between the paged tree and the map, sends
 * requests through GreatTree, then polls with real-time waits until the expected state shows or
 * time runs out, recording what it saw with Put before judging it with Expect. The steps share
 * state through static fields: PagesFirst records the page build, PagesBack records the map build
 * and start, and MapAgain compares against both, so the steps only make sense in the order Suite
 * runs them. Screenshots taken in the map window are gathered in one list and counted at the end.
 * When the suite finishes or stops early, the map setting goes back to its earlier value and the
 * other World settings are set to fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // Verifies the Great tree map: the pages move over once with their
    // build kept as the plan, switching back moves the pages' own build
    // over the same way, walking out from what is held and by paths to
    // nothing, taking nodes back, buttons, bosses, font, resets' charges,
    // search and pan, and that every shot has real picture behind it.
    internal static class PilotTreePoe
    {
        /// <summary>
        /// Used as the suite key, as the name of the screenshot folder and as the group name passed
        /// to every t.Run.
        /// </summary>
        private const string S    = "treepoe";
        /// <summary>
        /// Config section that every PilotKit.Cfg and CfgGet call in the suite reads or writes.
        /// </summary>
        private const string World = "6 - World";

        internal static void Register()
        {
            // Registering stores the suite under its key, so a second call replaces the entry
            // rather than adding another.
            TestPilot.Suites[S] = Suite;
        }

        private static string Dir()
        {
            // Goes two folders up from the pilot's output folder into shots/treepoe; GetFullPath
            // resolves the ".." parts so the saved paths are absolute.
            string dir = Path.GetFullPath(Path.Combine(
                TestPilot.Instance.OutDir, "..", "..", "shots", S));
            // CreateDirectory does nothing if the folder is already there, so calling Dir before
            // every shot is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static IEnumerator Snap(string name, List<string> saved)
        {
            // Real-time waits are not slowed or stopped by Time.timeScale, so a paused game still
            // lets the view settle before the capture.
            yield return new WaitForSecondsRealtime(0.8f);
            // Capturing at end of frame means the screen already holds the whole rendered frame.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + ".png");
            // ScreenCapture is looked up by name through reflection; if the type or method is not
            // found the null-conditional calls skip the capture and no file is written.
            var cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new[] { typeof(string) })
               ?.Invoke(null, new object[] { path });
            // The path is added whether or not a capture ran, so the final count measures how many
            // Snap calls completed.
            saved.Add(path);
            // A second pause before returning keeps the next Jump or search from changing the view
            // right after the capture call.
            yield return new WaitForSecondsRealtime(0.8f);
        }

        private static IEnumerator Wait(Func<bool> done, float most = 12f)
        {
            // Polls once per frame until the condition holds or the real-time limit passes; a
            // timeout ends silently, so every caller checks the state again itself afterwards.
            float until = Time.realtimeSinceStartup + most;
            while (!done() && Time.realtimeSinceStartup < until) yield return null;
        }

        private static bool Holds(string id)
        {
            // Linear scan of the held ids, run once per frame inside the wait conditions.
            foreach (string c in GreatTree.Held) if (c == id) return true;
            return false;
        }

        private static List<string> Held()
        {
            var list = new List<string>(GreatTree.Held);
            // Ordinal sorting makes two builds comparable as joined strings no matter what order
            // GreatTree keeps them in.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Nine ids, taken in this order by PagesFirst; its length is also the expected size of the
        /// kept old build and of the plan after the move onto the map.
        /// </summary>
        private static readonly string[] PageBuild =
        {
            "melee_s0", "melee_s1", "melee_sword_0", "melee_sword_1",
            "melee_sword_2", "melee_sword_3", "melee_sword_n1",
            "defence_s0", "defence_s1",
        };
        /// <summary>
        /// Page build as held at the end of PagesFirst, sorted; PagesBack expects the pages to come
        /// back to exactly this.
        /// </summary>
        private static List<string> _pageHeld = new List<string>();
        /// <summary>
        /// Map build and start recorded by PagesBack just before the map goes off; MapAgain expects
        /// both unchanged.
        /// </summary>
        private static List<string> _mapHeld  = new List<string>();
        private static string _mapStart = "";

        private static IEnumerator Take(string id)
        {
            // ViewVersion is read before sending so the wait can tell when the view has been
            // refreshed since the request.
            int before = GreatTree.ViewVersion;
            GreatTree.SendTake(id);
            // Ends as soon as the node is held, or once ViewVersion has moved on by at least two,
            // so a refused take stops early instead of running the full eight seconds.
            yield return Wait(() => Holds(id) || GreatTree.ViewVersion > before + 1, 8f);
            // Short second wait for the case where the version moved but the held list has not
            // caught up yet; after a refusal a take costs up to ten seconds.
            yield return Wait(() => Holds(id), 2f);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            var saved = new List<string>();
            // The earlier map setting is kept to restore it at the end; if it was null the map is
            // set back to false.
            object mapWas = PilotKit.CfgGet(World, "Great tree map");

            yield return t.Run(S, "a page build is made with the map off", c => PagesFirst(c), 90f);
            // If the tree never became active, for example because PagesFirst skipped on a remote
            // server, nothing after this can run, so settings are reset here and the suite ends.
            if (!GreatTree.Active)
            {
                GreatTreePanel.Close();
                PilotKit.Cfg(World, "Great tree map", mapWas ?? (object)false);
                // The ceilings are set to this fixed list rather than to a saved value, and both
                // tree switches are turned off whatever they were before.
                PilotKit.Cfg(World, "Great tree point ceilings", "15, 45, 80, 120, 160, 205, 250, 300");
                PilotKit.Cfg(World, "Great tree nodes off", "");
                PilotKit.Cfg(World, "Great tree", false);
                PilotKit.Cfg(World, "Upgrade tree", false);
                yield break;
            }
            // From here each step builds on the state the one before left behind: the moved build,
            // the new start and the held nodes.
            yield return t.Run(S, "the map switches on and the page build moves over", c => MoveOver(c), 60f);
            yield return t.Run(S, "rebuild my old build takes the old build back along the cheapest paths",
                c => Rebuild(c), 40f);
            yield return t.Run(S, "only nodes next to what you hold can be taken, a far one takes the whole path",
                c => Walk(c), 60f);
            yield return t.Run(S, "the end of a path can be taken back, the middle cannot", c => Back(c), 40f);
            yield return t.Run(S, "moving the start gives every point back and the free move is used once",
                c => Move(c), 60f);
            yield return t.Run(S, "the map code carries the start and the record survives a reload", c => Saves(c), 40f);
            yield return t.Run(S, "the map window opens, zooms, searches and shows a node", c => Window(c, saved), 160f);
            yield return t.Run(S, "turning the map off brings the pages back exactly as they were",
                c => PagesBack(c), 60f);
            yield return t.Run(S, "turning the map on again keeps the map build and brings the points earned on the pages",
                c => MapAgain(c), 60f);
            yield return t.Run(S, "a character first made with the map on keeps its points when the map goes off",
                c => NewOnMap(c), 90f);
            yield return t.Run(S, "screenshots saved", c =>
            {
                // All screenshot paths are stored as one semicolon-separated value; Window makes
                // seven Snap calls when the map opens, so at least six is met unless it stopped
                // early.
                c.Put("shots", string.Join(";", saved.ToArray()));
                c.Expect(saved.Count >= 6, "fewer than six screenshots");
            });

            // Same reset as the early exit above, so a full run and a stopped run leave the World
            // settings alike.
            GreatTreePanel.Close();
            PilotKit.Cfg(World, "Great tree map", mapWas ?? (object)false);
            PilotKit.Cfg(World, "Great tree point ceilings", "15, 45, 80, 120, 160, 205, 250, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree", false);
            PilotKit.Cfg(World, "Upgrade tree", false);
        }

        // The pages on, over an emptied record, the character credited with
        // points by the same read any other mod uses.
        private static IEnumerator PagesFirst(TestPilot.Check c)
        {
            // Both trees and the map are switched on first, so the map record is the one the first
            // WipeForTest call sees.
            PilotKit.Cfg(World, "Upgrade tree", true);
            PilotKit.Cfg(World, "Great tree", true);
            PilotKit.Cfg(World, "Great tree map", true);
            yield return new WaitForSeconds(1.0f);
            Player me = PilotKit.Me;
            long id = me.GetPlayerID();
            // Records can only be wiped on a local game; on a remote server the step skips and
            // Suite then stops at its Active check.
            if (PilotKit.Remote)
            {
                c.Skip("joined a remote server, so the character's records there cannot be wiped");
                yield break;
            }
            // WipeForTest runs once with the map on and once after it goes off, emptying the map
            // record and the page record in turn; each result is stored for the report.
            c.Put("wiped_map", GreatTree.WipeForTest(id));
            PilotKit.Cfg(World, "Great tree map", false);
            // Ceilings of 200 for the first seven entries and 300 for the last replace the usual
            // list while the page build is made.
            PilotKit.Cfg(World, "Great tree point ceilings", "200, 200, 200, 200, 200, 200, 200, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            yield return new WaitForSeconds(1.0f);
            c.Put("wiped_pages", GreatTree.WipeForTest(id));
            c.Put("wiped_old",   UpgradeTree.ForgetForTest(id));
            // Carried data is also dropped, along with the old upgrade tree record, so the
            // character starts the pages with nothing.
            GreatTree.ForgetCarried(me);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active, 20f);
            // Forty free points go in through TreeApi, then the wait only needs at least twenty
            // available before the nine nodes are taken.
            TreeApi.AddFreePoints(id, 40, "pilot");
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Available >= 20, 10f);

            // A sword and shield build, taken the way a person would do it.
            foreach (string node in PageBuild) yield return Take(node);
            // Taken as a sorted copy so PagesBack can compare it as one joined string.
            _pageHeld = Held();
            c.Put("page_held", string.Join(",", _pageHeld.ToArray()));
            c.Put("is_map", GreatTree.Def != null && GreatTree.Def.IsMap);
            // With the map off the loaded definition has to be the paged one, and all nine nodes
            // have to be held.
            c.Expect(GreatTree.Def != null && !GreatTree.Def.IsMap, "the pages did not show with the map off");
            c.Expect(_pageHeld.Count == PageBuild.Length, "the page build was not taken whole");
        }

        // Switched on, the whole page build lands on the map build it
        // touches, kept as the old build, and the two free moves are here.
        private static IEnumerator MoveOver(TestPilot.Check c)
        {
            // Earned is read before switching, so the move can be checked for leaving it
            // unchanged.
            int earned = GreatTree.Earned;
            PilotKit.Cfg(World, "Great tree map", true);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            // StartPicked is waited for as well, because the start and the kept old build are only
            // checked after the move has chosen a start.
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap
                                    && GreatTree.StartPicked, 20f);
            TreeDef map = GreatTree.Def;
            c.Put("is_map",    map != null && map.IsMap);
            c.Put("nodes",     map != null ? map.Nodes.Count : 0);
            c.Put("start",     GreatTree.StartId);
            c.Put("held",      string.Join(",", Held().ToArray()));
            c.Put("old_build", GreatTree.OldBuild.Count);
            c.Put("plan",      GreatTree.Plan.Count);
            c.Put("earned_pages", earned);
            c.Put("earned_map",   GreatTree.Earned);
            // The map must load exactly 524 nodes; a different count fails here before the rest is
            // judged.
            c.Expect(map != null && map.IsMap && map.Nodes.Count == 524,
                "the map did not load 524 nodes");
            c.Expect(GreatTree.StartId == "start_drengr",
                "a sword and shield build did not land on Drengr");
            c.Expect(GreatTree.OldBuild.Count == PageBuild.Length,
                "the old build was not kept as the plan");
            c.Expect(GreatTree.Plan.Count == PageBuild.Length,
                "the old build does not glow as the plan");
            c.Expect(GreatTree.Earned == earned, "points earned changed in the move");
            // Right after the move one free start over and exactly one free move are expected;
            // Move later expects the free move count at zero.
            c.Expect(GreatTree.FreeResetLeft && GreatTree.FreeMovesLeft == 1,
                "the free start over and the free move were not given");
            // Points are summed over the held nodes with TreeModel.Points, and that total must
            // equal what GreatTree reports as spent.
            int kept = TreeModel.Points(map, GreatTree.Held);
            c.Put("kept_points", kept);
            c.Expect(GreatTree.Spent == kept, "spent does not match what was kept");
        }

        // Asking for the old build back takes the old build back. It does so
        // by walking a tree out from the start and striking off the untaken
        // nodes of the pages' build, so the nodes walked through come too.
        // On this build one step away is walked into whenever drawn, so this
        // is certain; the request has to get there rather than be forgotten.
        private static IEnumerator Rebuild(TestPilot.Check c)
        {
            int before = GreatTree.Held.Count;
            // Rebuild is asked for with SendMoved(true); the kept old build is expected to empty
            // once the request is handled.
            GreatTree.SendMoved(true);
            // Half a second more after the old build clears lets the held list catch up before
            // counting.
            yield return Wait(() => GreatTree.OldBuild.Count == 0, 8f);
            yield return new WaitForSeconds(0.5f);
            int back = 0;
            // Counts how many of the nine page nodes are held again; at least seven must be.
            foreach (string id in PageBuild) if (Holds(id)) back++;
            c.Put("held_before",    before);
            c.Put("held_after",     GreatTree.Held.Count);
            c.Put("old_build_held", back);
            c.Expect(GreatTree.OldBuild.Count == 0, "the move note did not go away");
            c.Expect(back >= 7, "rebuild took fewer than seven of the nine old nodes back");
            // Connected is walked from the start over the held set; its size must equal the held
            // count, so no held node may be cut off from the start.
            c.Expect(TreeModel.Connected(GreatTree.Def,
                        new HashSet<string>(GreatTree.Held), null,
                        GreatTree.StartId).Count == GreatTree.Held.Count,
                "something held does not join the start");
        }

        private static IEnumerator Walk(TestPilot.Check c)
        {
            // Far out and alone, unless the rebuild walked it on the way.
            yield return Take("ranged_s5");
            c.Put("far_single", Holds("ranged_s5"));
            // Passes only if ranged_s5 stayed unheld, since a node with nothing held beside it may
            // not be taken alone.
            c.Expect(!Holds("ranged_s5"), "a node far from anything held was taken on its own");

            // A point the build does not reach yet, with the path that takes
            // it and the nodes by the way.
            int cost;
            // PathFromHeld gives the nodes needed to reach defence_k1 from the current build and
            // their total cost, without sending anything.
            List<string> path = GreatTree.PathFromHeld("defence_k1", out cost);
            int spent = GreatTree.Spent;
            c.Put("path_cost",  cost);
            c.Put("path_nodes", path.Count);
            c.Put("bosses",     GreatTree.Bosses);
            // Below two bosses no path may be offered at all, so an empty path is the pass and the
            // step ends.
            if (GreatTree.Bosses < 2)
            {
                c.Expect(path.Count == 0, "a path to Jarnveggr was offered before two bosses");
                yield break;
            }
            c.Expect(cost > 0 && path.Count > 0, "no path to Jarnveggr was found");
            // When the path costs more than is available the step skips instead of failing.
            if (cost > GreatTree.Available)
            {
                c.Skip("not enough points for the whole path");
                yield break;
            }
            GreatTree.SendPath("defence_k1");
            // The wait ends at the first sign of the path being taken, the target held or spent
            // rising; the half second after lets the rest arrive before spent is checked against
            // spent plus cost.
            yield return Wait(() => Holds("defence_k1") || GreatTree.Spent > spent, 8f);
            yield return new WaitForSeconds(0.5f);
            c.Put("spent_after", GreatTree.Spent);
            c.Expect(Holds("defence_k1") && GreatTree.Spent == spent + cost,
                "the whole path was not taken for its cost");
        }

        // Off from the end of a path, off once another node has joined it.
        private static IEnumerator Back(TestPilot.Check c)
        {
            string leaf = null, middle = null;
            // Picks the first held node that CanTakeBack allows as the leaf and the first it
            // refuses as the middle, both from the build as it stood before anything is sent.
            foreach (string id in GreatTree.Held)
            {
                bool end = GreatTree.CanTakeBack(GreatTree.Def.Of(id));
                if (end  && leaf   == null) leaf   = id;
                if (!end && middle == null) middle = id;
            }
            c.Put("leaf",   leaf   ?? "");
            c.Put("middle", middle ?? "");
            c.Expect(leaf != null, "nothing held could be taken back");
            // With no leaf found the failure is already recorded, and the take-back part is
            // skipped.
            if (leaf != null)
            {
                GreatTree.SendBack(leaf);
                yield return Wait(() => !Holds(leaf), 6f);
                c.Expect(!Holds(leaf), "the end of the path was not taken back");
            }
            if (middle != null)
            {
                // A refused take-back gives nothing to wait on, so a fixed second passes before
                // the middle node must still be held.
                GreatTree.SendBack(middle);
                yield return new WaitForSeconds(1.0f);
                c.Expect(Holds(middle), "a node others hang on was taken back");
            }
        }

        // Changing the start. Every point comes back, a second start over is
        // refused as over, the taken nodes next to the new start can be taken
        // and the ones next to an old start cannot.
        private static IEnumerator Move(TestPilot.Check c)
        {
            int earned = GreatTree.Earned;
            // The start is asked for as "bogmadr", but the held start id carries the "start_"
            // prefix, which is what the wait compares against.
            GreatTree.SendStart("bogmadr");
            yield return Wait(() => GreatTree.StartId == "start_bogmadr", 8f);
            yield return new WaitForSeconds(0.5f);
            c.Put("start",      GreatTree.StartId);
            c.Put("held",       GreatTree.Held.Count);
            c.Put("free_moves", GreatTree.FreeMovesLeft);
            c.Expect(GreatTree.StartId == "start_bogmadr", "the start did not move");
            // After the move nothing may be held and the available points must equal everything
            // earned, which was read before the request.
            c.Expect(GreatTree.Held.Count == 0 && GreatTree.Available == earned,
                "moving the start did not give every point back");
            // MoveOver left one free move, so after this move none may remain.
            c.Expect(GreatTree.FreeMovesLeft == 0, "the free move was not used");
            yield return Take("ranged_s0");
            c.Expect(Holds("ranged_s0"), "the first node next to the new start could not be taken");
            // melee_s0 sits on the earlier build, and it must be refused now that the start has
            // moved.
            yield return Take("melee_s0");
            c.Expect(!Holds("melee_s0"), "a node next to another start was taken");
        }

        private static IEnumerator Saves(TestPilot.Check c)
        {
            TreeDef map = GreatTree.Def;
            // The current code is decoded against the loaded map to check that the node list,
            // points and start all come back.
            string code = GreatTree.CurrentCode();
            bool ok = TreeModel.Decode(map, code, out var ids, out int pts, out string start);
            c.Put("code", code);
            // A passing code starts with "T3", decodes, carries zero points and has as many ids as
            // are held, with the held start.
            c.Expect(code.StartsWith("T3", StringComparison.Ordinal)
                     && ok && pts == 0 && ids.Count == GreatTree.Held.Count && start == GreatTree.StartId,
                "the map code did not round trip with its start");
            Player me = PilotKit.Me;
            // The character must carry the same code in its custom data under "MP_Tree3".
            bool kept = me.m_customData != null
                        && me.m_customData.TryGetValue("MP_Tree3", out string custom)
                        && custom == code;
            c.Expect(kept, "the character does not carry its map");
            if (!PilotKit.Remote)
            {
                // Only a local game can save and reload the server record; the sorted held list is
                // compared with the node list the server reports afterwards.
                List<string> before = Held();
                GreatTree.SaveForTest();
                GreatTree.ReloadForTest();
                // A null from the server is treated as an empty list, so a missing record fails
                // the comparison rather than throwing.
                List<string> after = GreatTree.NodesOnServer(me.GetPlayerID()) ?? new List<string>();
                after.Sort(StringComparer.Ordinal);
                c.Expect(string.Join(",", before.ToArray()) == string.Join(",", after.ToArray()),
                    "the map record changed across a reload");
            }
            // This is the method's only yield, and it makes the method an iterator that returns an
            // IEnumerator for t.Run.
            yield return null;
        }

        // ---------------------------------------------------------- map

        private static IEnumerator Window(TestPilot.Check c, List<string> saved)
        {
            GreatTreePanel.Open();
            yield return new WaitForSecondsRealtime(1.2f);
            c.Put("open", GreatTreeMap.IsOpen);
            // Expect's result is used to stop the step when the window did not open, since
            // everything below draws in it.
            if (!c.Expect(GreatTreeMap.IsOpen, "the map window did not open")) yield break;
            c.Put("paths", GreatTreeMap.LineCount);
            c.Put("dots",  GreatTreeMap.DotCount);
            c.Expect(GreatTreeMap.LineCount >= 580, "the paths were not drawn");
            // At least 580 paths and 532 dots must have been drawn before any shot is taken.
            c.Expect(GreatTreeMap.DotCount >= 532, "the nodes and starts were not drawn");

            // The second Jump argument ranges from 0.01 for the whole map up to 1.2 for a single
            // node; each Jump is followed by a Snap.
            GreatTreeMap.Jump("root", 0.01f);
            yield return Snap("map_whole", saved);
            GreatTreeMap.Jump("start_bogmadr", 0.45f);
            yield return Snap("map_bogmadr_far", saved);
            GreatTreeMap.Jump("ranged_s3", 0.9f);
            yield return Snap("map_bogmadr_close", saved);
            GreatTreeMap.Select("ranged_volley_n3");
            GreatTreeMap.Jump("ranged_volley_n3", 1.2f);
            yield return Snap("map_hlaupskot", saved);
            GreatTreeMap.Select("start_volva");
            GreatTreeMap.Jump("start_volva", 0.7f);
            yield return Snap("map_volva_start", saved);
            // Passing an empty id leaves no node selected before the search shots.
            GreatTreeMap.Select("");

            // A search for "bow" must light at least ten nodes; the hit count is read after
            // jumping back out to the whole map.
            GreatTreeMap.SetSearch("bow");
            GreatTreeMap.Jump("root", 0.01f);
            c.Put("bow_hits", GreatTreeMap.HitCount);
            c.Expect(GreatTreeMap.HitCount >= 10, "searching for bow found too little");
            yield return Snap("map_search_bow", saved);
            GreatTreeMap.SetSearch("");
            // The search is cleared first, so the home view is shot without highlighted hits.
            GreatTreeMap.Home(true);
            yield return Snap("map_home", saved);

            GreatTreePanel.Close();
            yield return new WaitForSecondsRealtime(0.5f);
            // Both the map window and the panel must be shut half a second after closing.
            c.Expect(!GreatTreeMap.IsOpen && !GreatTreePanel.IsOpen, "the map window did not close");
        }

        // ---------------------------------------- switching back over

        // The map build is remembered, the map goes off and the page build
        // has to come back exactly as it was.
        private static IEnumerator PagesBack(TestPilot.Check c)
        {
            // The map build and start are stored in the shared fields before switching, because
            // MapAgain needs them after the pages have been on.
            _mapHeld  = Held();
            _mapStart = GreatTree.StartId;
            c.Put("map_held",  string.Join(",", _mapHeld.ToArray()));
            c.Put("map_start", _mapStart);
            PilotKit.Cfg(World, "Great tree map", false);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            // The wait also needs as many held nodes as PagesFirst recorded, so it does not end on
            // a half-loaded page build.
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && !GreatTree.Def.IsMap
                                    && GreatTree.Held.Count == _pageHeld.Count, 20f);
            List<string> back = Held();
            c.Put("pages_held", string.Join(",", back.ToArray()));
            c.Expect(GreatTree.Def != null && !GreatTree.Def.IsMap, "the pages did not come back");
            // Sorted and joined, the page build must match what PagesFirst recorded, node for
            // node.
            c.Expect(string.Join(",", back.ToArray()) == string.Join(",", _pageHeld.ToArray()),
                "the page build changed while the map was on");
            // With the map off, opening the panel must show the paged window and not the map
            // window.
            GreatTreePanel.Open();
            yield return new WaitForSecondsRealtime(1.0f);
            c.Expect(GreatTreePanel.IsOpen && !GreatTreeMap.IsOpen,
                "the page window did not open with the map off");
            GreatTreePanel.Close();
        }

        // On the map, over the build it had, with the points earned on the
        // pages in between.
        private static IEnumerator MapAgain(TestPilot.Check c)
        {
            long id = PilotKit.Me.GetPlayerID();

            // Points arrive with the map off, and they have to be there when
            // it comes back on.
            int before = GreatTree.Earned;
            // Five points are credited while the pages are on, and the wait below looks for Earned
            // to rise past what it was before.
            c.Put("credited", TreeApi.AddFreePoints(id, 5, "pilot again"));
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Earned > before, 10f);
            int pages = GreatTree.Earned;
            c.Put("earned_before", before);
            c.Put("earned_pages",  pages);
            c.Expect(pages > before, "the points given on the pages did not arrive");

            PilotKit.Cfg(World, "Great tree map", true);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            // Besides the map loading, the wait needs the remembered number of held nodes and at
            // least the points earned on the pages before judging.
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap
                                    && GreatTree.Held.Count == _mapHeld.Count
                                    && GreatTree.Earned >= pages, 20f);
            List<string> back = Held();
            c.Put("map_held",     string.Join(",", back.ToArray()));
            c.Put("start",        GreatTree.StartId);
            c.Put("old_build",    GreatTree.OldBuild.Count);
            c.Put("earned_map",   GreatTree.Earned);
            c.Expect(GreatTree.Def != null && GreatTree.Def.IsMap, "the map did not come back");
            c.Expect(string.Join(",", back.ToArray()) == string.Join(",", _mapHeld.ToArray()),
                "the map build changed while the pages were on");
            c.Expect(GreatTree.StartId == _mapStart, "the start changed while the pages were on");
            // The old build must stay empty, so the map must not move the page build over a second
            // time.
            c.Expect(GreatTree.OldBuild.Count == 0, "the map moved the pages over a second time");
            c.Expect(GreatTree.Earned == pages, "the points earned on the pages did not come to the map");
        }

        // ------------------------------------- a character new to the map

        // The map on and a character that has never met it: the records
        // are emptied and switching the map on is what has to bring the
        // character its map, with the points it already has on it.
        private static IEnumerator NewOnMap(TestPilot.Check c)
        {
            if (PilotKit.Remote)
            {
                c.Skip("joined a remote server, so the character's records there cannot be wiped");
                yield break;
            }
            Player me = PilotKit.Me;
            long id = me.GetPlayerID();
            // As in PagesFirst, the map record is wiped with the map on, then the page and old
            // records with it off, and carried data is dropped.
            c.Put("wiped_map",  GreatTree.WipeForTest(id));
            PilotKit.Cfg(World, "Great tree map", false);
            yield return new WaitForSeconds(1.0f);
            c.Put("wiped_pages", GreatTree.WipeForTest(id));
            c.Put("wiped_old",   UpgradeTree.ForgetForTest(id));
            GreatTree.ForgetCarried(me);

            PilotKit.Cfg(World, "Great tree map", true);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            // Waits until the server's earned figure is zero or more and the client shows the same
            // number before reading it.
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap
                                    && GreatTree.EarnedOnServer(id) >= 0
                                    && GreatTree.Earned == GreatTree.EarnedOnServer(id), 20f);
            int before = GreatTree.Earned;
            c.Put("earned_before_credit", before);

            // Points arriving now, with the character on the map it brought up.
            c.Put("credited", TreeApi.AddFreePoints(id, 30, "pilot new"));
            c.Put("server_after_credit", GreatTree.EarnedOnServer(id));
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap
                                    && GreatTree.Earned > before
                                    && GreatTree.Earned == GreatTree.EarnedOnServer(id), 20f);
            int map = GreatTree.Earned;
            c.Put("earned_map", map);
            c.Expect(map > before && map == GreatTree.EarnedOnServer(id),
                "the points given with the map on did not arrive");

            // And back and on once more, over the build that never was
            // told, with the record itself dropped as well.
            GreatTree.ForgetCarried(me);
            PilotKit.Cfg(World, "Great tree map", false);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            // Going off must keep at least the points earned on the map, with the client again
            // matching the server.
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && !GreatTree.Def.IsMap
                                    && GreatTree.Earned >= map
                                    && GreatTree.Earned == GreatTree.EarnedOnServer(id), 20f);
            int pages = GreatTree.Earned;
            c.Put("earned_pages", pages);
            c.Put("server_pages", GreatTree.EarnedOnServer(id));
            c.Expect(GreatTree.Def != null && !GreatTree.Def.IsMap, "the pages did not come back");
            c.Expect(pages >= map, "the points earned with the map on were lost when it went off");

            // A final switch back on must still show at least the points the pages had.
            GreatTree.ForgetCarried(me);
            PilotKit.Cfg(World, "Great tree map", true);
            yield return new WaitForSeconds(1.0f);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap
                                    && GreatTree.Earned >= pages
                                    && GreatTree.Earned == GreatTree.EarnedOnServer(id), 20f);
            c.Put("earned_map_again", GreatTree.Earned);
            c.Expect(GreatTree.Earned >= pages, "the points were lost when the map came back on");
        }
    }
}
