/*
 * Runs in-game checks on what a player keeps through death and through a client–dedicated server
 * session. OldGrave and OwnGrave make tombstones, one spawned directly and one from a real death,
 * and read them through Graves and the shared PilotKeepState. Mixed and MixedBack chain timed
 * steps: the first run leaves state in a per-world file, and the second run reads that file back
 * after the server restarts. Client and server talk over routed RPCs. Ask sends a version-3
 * package with a fresh token, and Asked on the server checks the version and replies with Answer.
 * Told then files the reply in Answers under its token, where Ask polls for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using static CysaRa.Content.TestPilot;

namespace CysaRa.Content
{
    /// <summary>
    /// Pilot checks on what a player keeps: a tombstone made outside a death, a real
    /// death that buries a marked bag item, and a mixed run against a dedicated server
    /// whose helper answers over routed RPCs.
    /// </summary>
    internal static partial class PilotKeepAll1126
    {
        /// <summary>A tombstone made outside a death: it gets no stamp and is not read for this sweep or another's.</summary>
        private static IEnumerator OldGrave(Check c, PilotKeepState st)
        {
            Player p = PilotKit.Me;
            // Falls back to the player's own tombstone prefab when the lookup by name gives
            // nothing.
            GameObject prefab = PilotKit.Prefab("Player_tombstone") ?? p.m_tombstone;
            if (!c.Expect(prefab != null, "no tombstone prefab")) yield break;
            // a few metres ahead, just above the ground
            Vector3 spot = p.transform.position + p.transform.forward * 4f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            // Gives the new object one frame before its components are read.
            yield return null;
            Container tomb = go.GetComponent<Container>();
            TombStone stones = go.GetComponent<TombStone>();
            ZNetView view = go.GetComponent<ZNetView>();
            ItemDrop.ItemData one = GraveItem(OldGraveId);
            // The AddItem call sits inside the expectation, so a refused add stops the check just
            // like a missing component does.
            if (!c.Expect(tomb != null && stones != null && view != null && view.IsValid() && one != null && tomb.GetInventory().AddItem(one),
                "could not make a tombstone holding a marked item"))
                yield break;
            // Sets up the grave with the tester's own name and ID so it looks like theirs, even
            // though no death happened and nothing should have stamped it.
            stones.Setup(Game.instance.GetPlayerProfile().GetName(), Game.instance.GetPlayerProfile().GetPlayerID());
            yield return new WaitForSeconds(1f);

            // The empty default means "no stamp", which is what the check expects.
            string stamp = view.GetZDO().GetString("MPTestGrave", "");
            bool marked = HoldsMarked(view.GetZDO());
            // Counts the items read while st holds no deaths, which must be zero.
            int before = Graves(st, false).Count;
            // Briefly adds a foreign death and grave stamp, then reads in both modes to check that
            // the unstamped grave is not taken as belonging to them.
            st.Deaths.Add("a death in another sweep");
            st.Graves.Add("elsewhere-1");
            bool alsoElsewhere = Graves(st, false).ContainsKey(OldGraveId)
                || Graves(st, true).ContainsKey(OldGraveId);
            // Clear empties both lists entirely, so this step relies on st holding nothing of its
            // own here. OwnGrave later expects exactly one death and one grave.
            st.Deaths.Clear();
            st.Graves.Clear();

            c.Put("old_stamp", stamp);
            c.Put("old_holds_marked", marked);
            c.Put("found_without_a_death", before);
            c.Put("found_with_another_sweeps_death", alsoElsewhere);
            c.Expect(stamp.Length == 0, "a tombstone made outside a death got a stamp: " + stamp);
            c.Expect(marked, "the old tombstone does not show its marked item, so it would never be cleared");
            c.Expect(before == 0, before + " item(s) read from tombstones although nobody died in this sweep");
            c.Expect(!alsoElsewhere, "the old tombstone was read for a death in another sweep");
        }

        /// <summary>The own, marked item in the bag, a death for real, and a tombstone that carries it.</summary>
        private static IEnumerator OwnGrave(TestPilot t, Check c, PilotKeepState st)
        {
            Player p = PilotKit.Me;
            Vector3 back = p.transform.position;
            // Keeps only ring items and coins, so apart from those the marked item is the only
            // thing in the bag.
            PilotKit.ClearBagBut(i => LanternRing.IsRing(i) || PilotKit.IsCoins(i));
            ItemDrop.ItemData make = GraveItem(OwnGraveId);
            if (!c.Expect(make != null && PilotKit.Bag.AddItem(make), "could not put a marked item in the bag")) yield break;
            // Finds the item actually in the bag by its Mark entry equal to OwnGraveId, instead of
            // trusting the object that was handed to AddItem.
            ItemDrop.ItemData own = PilotKit.Bag.GetAllItems()
                .FirstOrDefault(i => i.m_customData != null && i.m_customData.TryGetValue(Mark, out string id) && id == OwnGraveId);
            if (!c.Expect(own != null, "the marked item is not in the bag")) yield break;
            // Recorded before the death; it is the reference that the buried copy is compared
            // against later.
            PilotKeepItem want = Record(own, "bag");
            SinceNow();
            // A snapshot of the death counter; the wait loop below ends as soon as the counter
            // moves past it.
            int deaths = PilotDeathWatch.Deaths;
            // God mode off and a 1,000,000-damage hit, so the blow is fatal.
            p.SetGodMode(false);
            HitData kill = new HitData();
            kill.m_damage.m_damage = 1000000f;
            kill.m_point = p.GetCenterPoint();
            kill.m_hitType = HitData.HitType.Undefined;
            p.Damage(kill);
            // Polls every 0.25 s for up to 30 s, which is at most 120 polls.
            for (float w = 0f; w < 30f && PilotDeathWatch.Deaths == deaths; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            bool died = PilotDeathWatch.Deaths > deaths;
            c.Put("died", died);
            if (died) {
                // A 2 s pause after the death before the deaths and graves are read.
                yield return new WaitForSeconds(2f);
                TakeDeaths(st, null);
                Dictionary<string, ItemDrop.ItemData> now = Graves(st, false);
                Dictionary<string, ItemDrop.ItemData> again = Graves(st, true);
                c.Put("deaths", st.Deaths.Count);
                c.Put("stamps", string.Join(",", st.Graves.ToArray()));
                c.Put("found", string.Join(",", now.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray()));
                c.Put("found_after_reload", string.Join(",", again.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray()));
                // Exactly one death and one grave stamp must have been recorded for this sweep.
                c.Expect(st.Deaths.Count == 1 && st.Graves.Count == 1, "the death or the tester's tombstone was not recorded");
                c.Expect(now.ContainsKey(OwnGraveId) && again.ContainsKey(OwnGraveId), "the bag item in the tester's own tombstone was not found");
                // OldGraveId belongs to the unstamped grave from OldGrave; it must not appear in
                // either read.
                c.Expect(!now.ContainsKey(OldGraveId) && !again.ContainsKey(OldGraveId), "the tombstone from another sweep was read");
                if (now.TryGetValue(OwnGraveId, out ItemDrop.ItemData same)) {
                    List<string> problems = new List<string>();
                    List<string> diffs = new List<string>();
                    // Item splits the comparison into problems (real mismatches) and diffs
                    // (notes). The same item counts as passing when there are no problems and a
                    // diff mentions Grave, meaning only its place changed.
                    Item(want, same, Grave, problems, diffs);
                    c.Put("same_item_problems", problems.Count);
                    c.Put("same_item_notes", Short(diffs, 400));
                    c.Expect(problems.Count == 0 && diffs.Any(s => s.Contains(Grave)),
                        "the buried item is not checked as the same item with only its place changed: " + Short(problems.Concat(diffs), 400));
                    // Makes a record from the found item and then changes two fields: a stack of 1
                    // becomes 2, and the crafter name gets a suffix. Comparing this record with
                    // the same item must report at least two problems, one for each change.
                    PilotKeepItem changed = Record(same, "bag");
                    changed.Stack = want.Stack + 1;
                    changed.CrafterName = want.CrafterName + " the Other";
                    List<string> therein = new List<string>();
                    Item(changed, same, Grave, therein, new List<string>());
                    c.Put("changed_item_problems", therein.Count);
                    c.Expect(therein.Count >= 2, "a buried item with another stack and crafter was not reported: " + Short(therein, 400));
                }
                // A separate probe check fed one death; the phase must then end as FAIL.
                TestPilot.Check phase = new TestPilot.Check("keepall1126grave", "probe");
                Deaths(phase, st, 1);
                c.Put("phase_after_a_death", phase.Status);
                c.Put("phase_says", TestPilot.Short(string.Join(" | ", phase.Notes.ToArray()), MostLines));
                c.Expect(phase.Status == "FAIL", "a death in the sweep does not fail the phase");
            } else {
                c.Fail("the tester did not die within 30 s of a killing blow");
                // Without a death the tester is still alive, so god mode goes straight back on.
                if (PilotKit.Me != null) PilotKit.Me.SetGodMode(true);
            }
            // Runs on both paths; afterwards the tester gets god mode back and returns to the spot
            // saved before the kill.
            yield return t.EnsureAlive("keepall1126grave");
            if (PilotKit.Me != null) {
                PilotKit.Me.SetGodMode(true);
                yield return PilotDev5.TeleportNear(back, c, 0f);
            }
        }

        // ----- keepall1126mixed: this game and the server both configured -----

        /// <summary>
        /// -mptest-serve: start the helper on the server that answers a joined
        /// client's keepall1126mixed questions.
        /// </summary>
        internal static void Serve()
        {
            // Only one helper per process; repeated calls do nothing.
            if (PilotKeepServe.Instance != null) return;
            GameObject go = new GameObject("CysaRaKeepMixedServe");
            // Keeps the helper object across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            PilotKeepServe instance = go.AddComponent<PilotKeepServe>();
            PilotKeepServe.Instance = instance;
            // The helper's Watch joins the BepInEx log listeners, so the server can later report
            // the log lines it has seen.
            BepInEx.Logging.Logger.Listeners.Add(instance.Watch);
            Plugin.Log.LogWarning("[MPTEST] keepall1126mixed helper awake (-mptest-serve): this game tells a joined admin running keepall1126mixed its CysaRa and Megin registry, the marked test items it holds and its Missing prefab log lines");
        }

        /// <summary>Spot this game's log by its own listener, not only on a server whose console copies it here.</summary>
        private static void Watching()
        {
            // The same once-only guard for this game's own log watcher.
            if (_watch != null) return;
            _watch = new PilotKeepWatch();
            BepInEx.Logging.Logger.Listeners.Add(_watch);
        }

        /// <summary>Where keepall1126mixed leaves the state keepall1126mixedback checks.</summary>
        private static string MixedPath(TestPilot t)
        {
            // Named by world: a world called Test gives keepall1126mixed-Test.txt, so MixedBack
            // finds the file only for the same world.
            return Path.Combine(t.OutDir, "keepall1126mixed-" + t.WorldName + ".txt");
        }

        /// <summary>keepall1126mixed from the configured client against the configured still-running dedicated server.</summary>
        private static IEnumerator Mixed(TestPilot t)
        {
            Watching();
            // Off a remote server, one skipped check is the whole run.
            if (!PilotKit.Remote)
                yield return t.Run("keepall1126mixed", "joined a dedicated server", c =>
                    c.Skip("this suite joins a dedicated server with every feature off while this game has them on; run it with isolated.py join, docs/KEEPALL-MIXED.md has the commands"));
            else {
                yield return t.Run("keepall1126mixed", "joined a dedicated server", c => Do(c, Joined), 120f);
                // Set only inside the discovery lambda; while it stays null the later steps have
                // nothing to test, so the run ends.
                PilotKeepMap map = null;
                yield return t.Run("keepall1126mixed", "features and their things, found in the code", c =>
                    Do(c, k => { map = PilotKeepScan.Discover(); Coverage(t, k, map); }), 600f);
                if (map == null) yield break;
                // The toggled features' ids; they are sent to the server and used to pick items.
                List<string> ids = map.Toggled().Select(f => f.Id).ToList();
                PilotKeepAnswer told = null;
                // told can stay null after a timeout, and later steps still receive it as it is.
                yield return t.Run("keepall1126mixed", "the server helper answers", c => Helper(c, ids, a => told = a), 90f);
                // One state shared by every later step and written out by KeepMixed for the second
                // run.
                PilotKeepState st = new PilotKeepState();
                yield return t.Run("keepall1126mixed", "every feature with things on here and off at the server", c => Do(c, k => Sides(k, map, told, st)), 120f);
                yield return t.Run("keepall1126mixed", "this game and the server register the same things", c => Do(c, k => Registries(t, k, PilotKeepScan.Kinds(), told, st, "joined")), 120f);
                List<KeyValuePair<string, string>> picks = null;
                yield return t.Run("keepall1126mixed", "one item for every feature with items", c => Do(c, k => picks = Picks(t, k, map, told, st)), 120f);
                // With no items picked there is nothing to carry or drop.
                if (picks == null || picks.Count == 0) yield break;
                yield return t.Run("keepall1126mixed", "items carried in the bag keep their data with the server's settings", c => Carry(t, c, picks), 900f);
                yield return t.Run("keepall1126mixed", "the same items dropped near the world centre, where the server loads them", c => Drop(c, st, picks), 600f);
                yield return t.Run("keepall1126mixed", "dropped items kept on this side", c => Kept(t, c, st, "dropped"), 300f);
                yield return t.Run("keepall1126mixed", "dropped items kept on the server side", c => Held(t, c, st, ids, "look", "dropped"), 120f);
                // Asks the server to save the world with the drops in it, so the restarted server
                // can load them in MixedBack.
                yield return t.Run("keepall1126mixed", "the server saves its world with them", c => Held(t, c, st, ids, "save", "saved"), 120f);
                yield return t.Run("keepall1126mixed", "no Missing prefab lines in the server LogOutput", c => ServerLog(t, c, st, ids, "joined"), 120f);
                yield return t.Run("keepall1126mixed", "no Missing prefab lines in this game's log", c => Do(c, k => OwnLog(t, k, st, "joined")), 120f);
                yield return t.Run("keepall1126mixed", "the items left in the bag to carry through logging out", c => Do(c, k => Pack(k, st, picks)), 120f);
                yield return t.Run("keepall1126mixed", "state kept for keepall1126mixedback", c => Do(c, k => KeepMixed(t, k, st)), 120f);
            }
        }

        /// <summary>keepall1126mixedback after the dedicated server restarts cleanly and loads the saved drop locations.</summary>
        private static IEnumerator MixedBack(TestPilot t)
        {
            Watching();
            if (!PilotKit.Remote)
                yield return t.Run("keepall1126mixedback", "joined a dedicated server", c =>
                    c.Skip("this suite joins the restarted dedicated server after keepall1126mixed; docs/KEEPALL-MIXED.md has the commands"));
            else {
                // Turns auto pickup off and keeps the old setting; it is restored on both exits
                // below.
                bool pickup = AutoPickup(false);
                string path = MixedPath(t);
                PilotKeepState st = null;
                yield return t.Run("keepall1126mixedback", "state from keepall1126mixed", c => Do(c, k => {
                    // Load gives null when the file is missing; the step is then skipped and the
                    // run ends.
                    st = PilotKeepState.Load(path);
                    if (st == null) { k.Skip("no " + Path.GetFileName(path) + "; run keepall1126mixed against the same server world first"); return; }
                    k.Put("dropped_items", st.Things.Values.Count(x => x.Kind == "drop"));
                    k.Put("left_in_the_bag", st.Items.Values.Count(i => i.Where == "bag"));
                    k.Put("features", st.Features.Count);
                    k.Put("gone_in_the_first_launch", st.Gone.Count);
                }), 120f);
                if (st == null) { AutoPickup(pickup); yield break; }
                // The ids come from the saved state, not from a new discovery, so both runs ask
                // about the same features.
                List<string> ids = st.Features.Select(f => f.Id).ToList();
                PilotKeepAnswer told = null;
                yield return t.Run("keepall1126mixedback", "the server helper answers after its restart", c => Helper(c, ids, a => told = a), 90f);
                // Passes a null state to Registries, so this comparison records nothing into st.
                yield return t.Run("keepall1126mixedback", "this game and the server register the same things after the restart", c => Do(c, k => { Again(k, st, told); Registries(t, k, PilotKeepScan.Kinds(), told, null, "restart"); }), 120f);
                yield return t.Run("keepall1126mixedback", "items left in the bag are still there after logging out and back in", c => Do(c, k => Unpacked(t, k, st)), 120f);
                yield return t.Run("keepall1126mixedback", "zones around the drop ground loaded", c => Zones(c, st), 300f);
                yield return t.Run("keepall1126mixedback", "dropped items kept on this side after the server restart", c => Kept(t, c, st, "restart"), 300f);
                yield return t.Run("keepall1126mixedback", "dropped items kept on the server side after its restart", c => Held(t, c, st, ids, "look", "restart"), 120f);
                yield return t.Run("keepall1126mixedback", "no Missing prefab lines in the server LogOutput since its restart", c => ServerLog(t, c, st, ids, "restart"), 120f);
                yield return t.Run("keepall1126mixedback", "no Missing prefab lines in this game's log", c => Do(c, k => OwnLog(t, k, st, "restart")), 120f);
                yield return t.Run("keepall1126mixedback", "test items cleared and the world saved", c => ClearMixed(c, path, ids), 300f);
                AutoPickup(pickup);
            }
        }

        /// <summary>What this game knows of the server it joined.</summary>
        private static void Joined(Check c)
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            c.Put("server_peer", server != null ? server.m_uid.ToString(CultureInfo.InvariantCulture) : "none");
            c.Put("admin_here", ZNet.instance.LocalPlayerIsAdminOrHost());
            c.Put("cysara", "1.66.1");
            c.Put("megin", LodgeVersion());
            c.Expect(server != null, "connected to a server but there is no server peer");
        }

        /// <summary>Asks the server helper for up to 45 s, then says what it answered or that it never did.</summary>
        private static IEnumerator Helper(Check c, List<string> ids, Action<PilotKeepAnswer> done)
        {
            PilotKeepAnswer told = null;
            // Waits 45 s; done is called even with null so the caller can see the timeout.
            yield return Ask("look", ids, a => told = a, 45f);
            done(told);
            if (told == null) {
                c.Fail("the server never answered in 45 s, so its registry, its items and its log stay unknown. The server needs BepInEx/config/cysara-testpilot.flag holding -mptest-serve before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands");
                yield break;
            }
            c.Put("server_cysara", told.Version);
            // An empty string from the server means that library is not loaded there.
            c.Put("server_megin", told.Megin.Length > 0 ? told.Megin : "not loaded");
            c.Put("dedicated", told.Dedicated);
            c.Put("admin_on_server", told.Admin);
            c.Put("server_registry", told.Kinds.Count);
            c.Put("server_settings_known", told.Settings.Count + "/" + ids.Count);
            c.Put("server_holds_marked", told.Held.Count);
            c.Put("server_log_events_seen", told.Seen);
            c.Put("server_log", told.LogPath);
            c.Expect(told.Dedicated, "the answer came from a game that is not a dedicated server");
            c.Expect(told.Version == "1.66.1", "the server runs CysaRa " + told.Version + " and this game 1.66.1");
            c.Expect(told.Megin == LodgeVersion(), "the server runs Megin " + told.Megin + " and this game " + LodgeVersion());
            // Fails the check but still lets the step finish reporting.
            if (!told.Admin) c.Fail("the test character is not an admin on the server, so it keeps its log lines and will not save on request. The server needs BepInEx/config/cysara-testpilot.flag holding -mptest-serve before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands");
        }

        /// <summary>Registers once for the server helper's answers; false when there is no RPC manager to register with.</summary>
        private static bool Listen()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            // Registration is tied to one ZRoutedRpc instance; a new instance is registered again,
            // while the same one is skipped.
            if (ReferenceEquals(rpc, _told)) return true;
            try {
                rpc.Register(TellRpc, (Action<long, ZPackage>)Told);
            } catch (Exception e) {
                TestPilot.Log("could not listen for the server helper: " + e.Message);
            }
            // Set even when Register threw, so that instance is never retried and Listen still
            // returns true.
            _told = rpc;
            return true;
        }

        /// <summary>An answer, kept by its token, only ever from the server.</summary>
        private static void Told(long sender, ZPackage pkg)
        {
            // Anything not sent by the server, or a null package, is dropped.
            if (!ConfigSync.FromServer(sender) || pkg == null) return;
            try {
                PilotKeepAnswer told = PilotKeepAnswer.Read(pkg);
                // Keyed by token; a second answer with the same token replaces the first.
                if (told != null) Answers[told.Token] = told;
            } catch (Exception e) {
                TestPilot.Log("the server helper's answer could not be read: " + e.Message);
            }
        }

        /// <summary>Routes a question to the server and waits up to <paramref name="wait"/> s for its answer.</summary>
        private static IEnumerator Ask(string kind, List<string> ids, Action<PilotKeepAnswer> done, float wait = 30f)
        {
            PilotKeepAnswer told = null;
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (Listen() && peer != null) {
                // A 32-character hex token without dashes that ties the reply to this question.
                string token = Guid.NewGuid().ToString("N");
                ZPackage pkg = new ZPackage();
                // Layout: version 3, then token, kind, id count and ids. Asked reads them in
                // exactly this order.
                pkg.Write(3);
                pkg.Write(token);
                pkg.Write(kind);
                pkg.Write(ids.Count);
                foreach (string id in ids) pkg.Write(id);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskRpc, pkg);
                // Realtime 0.5 s polls, so a 45 s wait is at most 90 polls, unaffected by the
                // game's time scale.
                for (float w = 0f; w < wait && !Answers.ContainsKey(token); w += 0.5f)
                    yield return new WaitForSecondsRealtime(0.5f);
                // Removed once taken; an answer that arrives after the wait stays in Answers under
                // its token.
                if (Answers.TryGetValue(token, out told)) Answers.Remove(token);
            }
            // done gets null when there is no RPC manager, no server peer, or no answer in time.
            done(told);
        }

        /// <summary>A question from a joined client, answered on the server.</summary>
        internal static void Asked(long sender, ZPackage pkg)
        {
            // Answers only on the server itself, and only with a package and an RPC manager.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || ZRoutedRpc.instance == null) return;
            try {
                // A version other than 3 gets no reply at all, so the asking client simply times
                // out.
                if (pkg.ReadInt() != 3) {
                    Plugin.Log.LogWarning("[MPTEST] keepall1126mixed helper got a question from another build of CysaRa, so it does not answer; give the game and the server the same build");
                    return;
                }
                string token = pkg.ReadString();
                string kind = pkg.ReadString();
                int count = pkg.ReadInt();
                List<string> ids = new List<string>();
                // Reads at most 5000 ids, even when the count says more.
                for (int i = 0; i < count && i < 5000; i++) ids.Add(pkg.ReadString());
                // Admin status decides whether the server saves and whether log lines are sent.
                bool admin = AdminPanel.IsAdmin(sender);
                bool saved = false;
                string note = "";
                if (kind == "save") {
                    if (!admin) note = "the asking player is not on the server's adminlist.txt";
                    else {
                        // The save counts only if the newest write time in the world folder moves
                        // forward across the save call.
                        long before = WorldWritten();
                        ZNet.instance.Save(true, false, false);
                        long after = WorldWritten();
                        saved = after > before;
                        if (!saved) note = "ZNet.Save returned but nothing in the world's save folder got newer (newest file " + When(after) + " UTC), so the save did not reach the disk; the server's LogOutput says why: Skipping world save, World save blocked or Error saving world";
                    }
                }
                // A reply always goes back to the asker, including a non-admin or a failed save,
                // with the reason in note.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellRpc, Answer(token, admin, ids, saved, note));
                if (kind == "save" && !saved)
                    Plugin.Log.LogWarning("[MPTEST] keepall1126mixed helper answered save for peer " + sender + " without a save: " + note);
                else
                    Plugin.Log.LogInfo("[MPTEST] keepall1126mixed helper answered " + kind + " for peer " + sender + (saved ? ", world saved" : ""));
            } catch (Exception e) {
                Plugin.Log.LogWarning("[MPTEST] keepall1126mixed helper could not answer: " + e.Message);
            }
        }

        /// <summary>Everything the game needs to judge keepall1126mixed, read on the server's main thread.</summary>
        private static ZPackage Answer(string token, bool admin, List<string> ids, bool saved, string note)
        {
            // Field order here must match what PilotKeepAnswer.Read expects, starting with the
            // same version 3 and the echoed token.
            ZPackage pkg = new ZPackage();
            pkg.Write(3);
            pkg.Write(token);
            pkg.Write("1.66.1");
            pkg.Write(LodgeVersion());
            pkg.Write(ZNet.instance.IsDedicated());
            pkg.Write(admin);
            pkg.Write(saved);
            pkg.Write(note);
            pkg.Write(WorldWritten());
            List<KeyValuePair<string, string>> asked = new List<KeyValuePair<string, string>>();
            foreach (string id in ids) {
                int slash = id.IndexOf('/');
                // Each id is split at its first slash into the part before and the part after. An
                // id with no slash, or one starting with a slash, is left out.
                if (slash > 0 && FileOf(id.Substring(0, slash), id.Substring(slash + 1)) != null)
                    asked.Add(new KeyValuePair<string, string>(id, ConfigSync.EffectiveValue(id) ?? Value(id.Substring(0, slash), id.Substring(slash + 1))));
            }
            pkg.Write(asked.Count);
            foreach (KeyValuePair<string, string> kv in asked) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            Dictionary<string, string> kinds = PilotKeepScan.Kinds();
            pkg.Write(kinds.Count);
            foreach (KeyValuePair<string, string> kv in kinds) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // Sorted by key with ordinal comparison and capped at MostFileLines, so the list order
            // is stable between answers.
            List<KeyValuePair<string, ZDO>> marked = Marked().OrderBy(kv => kv.Key, StringComparer.Ordinal).Take(MostFileLines).ToList();
            pkg.Write(marked.Count);
            foreach (KeyValuePair<string, ZDO> kv in marked) {
                ZDO z = kv.Value;
                int hash = z.GetPrefab();
                pkg.Write(kv.Key);
                pkg.Write(hash);
                // Tells the client whether the item's prefab hash resolves to a prefab on the
                // server.
                pkg.Write(ZNetScene.instance != null && ZNetScene.instance.GetPrefab(hash) != null);
                pkg.Write(z.GetPosition());
                pkg.Write(z.GetOwner());
                pkg.Write(z.m_uid.ToString());
                ItemDrop.ItemData it = ItemOf(z);
                // A flag written before the item fields, so the reader knows whether they follow.
                pkg.Write(it != null);
                if (it != null) {
                    pkg.Write(it.m_stack);
                    pkg.Write(it.m_quality);
                    pkg.Write(it.m_variant);
                    pkg.Write(it.m_worldLevel);
                    pkg.Write(it.m_durability);
                    pkg.Write(it.m_crafterID);
                    // A null crafter name is sent as empty, as are null custom data values below.
                    pkg.Write(it.m_crafterName ?? "");
                    pkg.Write(it.m_customData.Count);
                    foreach (KeyValuePair<string, string> dd in it.m_customData) { pkg.Write(dd.Key); pkg.Write(dd.Value ?? ""); }
                }
            }
            PilotKeepWatch watch = PilotKeepServe.Instance?.Watch;
            Dictionary<string, int> none = new Dictionary<string, int>(StringComparer.Ordinal);
            // Log lines go only to an admin; others get an empty set, though the seen and error
            // counts are always written.
            WriteLines(pkg, admin && watch != null ? watch.Lines() : none);
            pkg.Write(watch != null ? watch.Seen : 0);
            pkg.Write(watch != null ? watch.Errors : 0);
            WriteLines(pkg, admin && watch != null ? watch.ErrorLines() : none);
            // The server's own LogOutput.log under the BepInEx root.
            string sourceLog = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            int matched = 0;
            bool complete = false;
            // Only an admin's question makes the server scan the file; otherwise matched stays 0
            // and complete stays false.
            Dictionary<string, int> matches = admin ? Matching(sourceLog, out matched, out complete) : none;
            pkg.Write(sourceLog);
            pkg.Write(complete);
            pkg.Write(matched);
            WriteLines(pkg, matches);
            return pkg;
        }
    }
}
