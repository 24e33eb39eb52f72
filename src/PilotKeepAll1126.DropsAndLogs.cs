/*
 * Runs the drop-and-check steps of the keep-all mixed test. Drop lays each pick out on a square
 * grid as a world item and tags each ZDO with an id such as md000. Pack puts picks in the tester's
 * bag under mk ids. Both record a mirror of each item's data in the shared PilotKeepState, and
 * Drop also stores a PilotKeepThing there. Kept compares the marked ZDOs this client sees with
 * those records, and Held asks the server the same question, with an optional save first.
 * ServerLog and OwnLog gather Missing prefab and invalid prefab lines, merge them by highest
 * count, label them through Explain, and fail when any are found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class PilotKeepAll1126
    {
        /// <summary>
        /// keepall1126mixedprepare. Drops every pick once as a world object, away from the
        /// tester so nothing is picked back up, and records what each drop should hold.
        /// </summary>
        private static System.Collections.IEnumerator Drop(TestPilot.Check c, PilotKeepState st, List<KeyValuePair<string, string>> picks)
        {
            // Records where the tester stood before any teleport; HasStart flags that Start now
            // holds a real value.
            Player me = PilotKit.Me;
            st.Start = me.transform.position;
            st.HasStart = true;

            // The grid is sized as a near-square: cols = ceil(sqrt(n)), at least 1 so zero picks
            // cannot divide by zero, and rows is a ceiling division. For 10 picks, cols = 4 and
            // rows = 3, so half = 4 * DropGap / 2, half the side of a square that covers every
            // cell.
            int cols = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(picks.Count)));
            int rows = (picks.Count + cols - 1) / cols;
            float half = Mathf.Max(cols, rows) * PilotKeepAll1126.DropGap / 2f;
            // The area is the grid's centre, and every drop position below lies within ±half of it
            // on X and Z.
            Vector3 area = DropGround(c, half);

            st.Area = area;
            st.HasArea = true;
            // Auto pickup is switched off before the teleport so the tester does not collect drops
            // as they appear.
            AutoPickup(false);
            PilotDev5.Day();
            yield return PilotDev5.TeleportNear(area, c, half + 8f);
            // Waits in one-second steps until both the zone of the east waiting point and the zone
            // of the grid's south-west corner are loaded. After 60 tries it carries on without
            // failing, then allows 3 more seconds.
            for (float w = 0f; w < 60f && (!ZoneSystem.instance.IsZoneLoaded(area + new Vector3(half + 8f, 0f, half)) || !ZoneSystem.instance.IsZoneLoaded(area - new Vector3(half, 0f, half))); w += 1f)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
            yield return new WaitForSecondsRealtime(3f);

            // The tester waits outside the grid, east of the drops.
            Vector3 away = area + new Vector3(half + 8f, 0f, 0f);
            // The spot is put 0.3 m above the terrain so the tester lands on the ground rather
            // than inside it.
            away.y = ZoneSystem.instance.GetGroundHeight(away) + 0.3f;
            yield return PilotKit.MoveTo(away);
            // This is the XZ distance from the grid centre minus half, so a tester who reached the
            // target half + 8 m east measures about 8. A value under 4 m only adds a note and does
            // not fail.
            float offDrops = Utils.DistanceXZ(me.transform.position, area) - half;
            c.Put("tester_off_the_drops", PilotKit.F(offDrops));
            if (offDrops < 4f)
            {
                c.Note("the tester stands only " + PilotKit.F(offDrops) + " m from the drops; auto pickup is off for the rest of this launch, but the next launch starts next to them");
            }
            // Marked objects left from an earlier run are cleared before new ones are placed,
            // because ids restart at md000 on each call.
            c.Put("leftovers_removed", RemoveMarked());
            yield return new WaitForSecondsRealtime(1f);

            // MakeItem fills counts, and they are reported as data_<key> once all drops are made.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> failed = new List<string>();
            int dropped = 0;

            for (int i = 0; i < picks.Count; i++)
            {
                string item = picks[i].Value;
                // The id is "md" plus the pick index in three digits, for example md007. The index
                // advances even when a pick fails, so ids can skip numbers.
                string id = "md" + i.ToString("000", CultureInfo.InvariantCulture);
                ItemDrop.ItemData data = MakeItem(item, id, i, counts);
                if (data == null)
                {
                    failed.Add(item + " (could not be made)");
                    continue;
                }
                // Picks fill the grid row by row: column i % cols and row i / cols, each DropGap
                // apart, starting 0.7 m in from the -half corner. With cols = 4, i = 5 gives
                // column 1, row 1.
                Vector3 at = area + new Vector3(-half + 0.7f + (i % cols) * PilotKeepAll1126.DropGap, 0f, -half + 0.7f + (i / cols) * PilotKeepAll1126.DropGap);
                float ground;
                // The height comes from the solid surface when GetSolidHeight finds one, and from
                // the terrain otherwise. The extra 0.4 m lets the item settle onto it.
                at.y = (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000) ? ground : ZoneSystem.instance.GetGroundHeight(at)) + 0.4f;

                ItemDrop drop = null;
                // If DropItem throws, the message is recorded and drop stays null, so the check
                // below also adds a "no world object" entry for the same item.
                try { drop = ItemDrop.DropItem(data, 0, at, Quaternion.identity); }
                catch (Exception e) { failed.Add(item + " (" + e.Message + ")"); }

                ZNetView view = (drop != null) ? drop.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    failed.Add(item + " (no world object)");
                    continue;
                }
                // The id tied to the ZDO here is the key the later checks look up in Marked's
                // result.
                MarkZdo(drop.gameObject, id);
                // The mirror is taken from drop.m_itemData, the data as the dropped object holds
                // it, and it is what Kept and Held compare against.
                PilotKeepItem mirror = Record(drop.m_itemData, "ground");
                st.Items[id] = mirror;
                PilotKeepThing thing = new PilotKeepThing();
                thing.Id = id;
                thing.Kind = "drop";
                thing.Prefab = item;
                thing.At = at;
                thing.Moves = true;
                // The uid is kept as text so Explain can recognise log lines that name this ZDO.
                // The pick's key is stored as its feature.
                thing.Data["uid"] = view.GetZDO().m_uid.ToString();
                thing.Data["feature"] = picks[i].Key;
                st.Things[id] = thing;
                dropped++;
                // Yields one frame after every tenth drop so a long pick list does not stall a
                // single frame.
                if (i % 10 == 9) yield return null;
            }

            // Drops may roll or fall after spawning, so each recorded position is replaced with
            // where its ZDO came to rest. Kept measures movement from this settled spot.
            yield return new WaitForSecondsRealtime(4f);
            Dictionary<string, ZDO> again = Marked();
            foreach (PilotKeepThing thing in st.Things.Values)
            {
                ZDO zdo;
                if (again.TryGetValue(thing.Id, out zdo)) thing.At = zdo.GetPosition();
            }
            // Gives the server time before the summary is written.
            yield return new WaitForSecondsRealtime(PilotKeepAll1126.ServerWait);

            c.Put("dropped", dropped.ToString() + "/" + picks.Count.ToString());
            c.Put("grid", cols.ToString() + "x" + rows.ToString());
            foreach (var kv in counts) c.Put("data_" + kv.Key, kv.Value);
            if (failed.Count > 0)
            {
                c.Put("failed", Short(failed, PilotKeepAll1126.MostFileLines));
                c.Fail(failed.Count.ToString() + " item(s) could not be dropped: " + Short(failed, 700));
            }
            // Partial failures are already reported above; this fails only when no drop at all was
            // made.
            c.Expect(dropped > 0, "nothing was dropped");
        }

        /// <summary>
        /// keepall1126mixedback: reads the ZDOs this side holds for the drops and compares
        /// them with what was dropped.
        /// </summary>
        private static System.Collections.IEnumerator Kept(TestPilot T, TestPilot.Check c, PilotKeepState st, string phase)
        {
            // Holds the marked ZDOs that this client currently holds, keyed by the ids given in
            // Drop.
            Dictionary<string, ZDO> world = Marked();
            List<string> problems = new List<string>();
            List<string> notes = new List<string>();
            Dictionary<string, int> lostByFeature = new Dictionary<string, int>(StringComparer.Ordinal);
            int kept = 0;
            // Only drops are checked, in ordinal id order, so the problem list and table come out
            // in the same order on every run.
            foreach (PilotKeepThing thing in st.Things.Values.Where(x => x.Kind == "drop").OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                string name = thing.Id + " " + thing.Prefab;
                // A drop counts as kept only if checking it added no problem; notes do not count
                // against it.
                int before = problems.Count;
                PilotKeepItem mirror;
                st.Items.TryGetValue(thing.Id, out mirror);

                ZDO zdo;
                if (!world.TryGetValue(thing.Id, out zdo))
                {
                    // An empty RegisteredOff is treated as unknown, so the extra server-deleted
                    // text appears only when the list is filled and lacks this prefab.
                    bool registered = st.RegisteredOff.Count == 0 || st.RegisteredOff.ContainsKey(thing.Prefab);
                    problems.Add(name + ": gone from the world" + (registered ? "" : ", its prefab is not registered on the server so the server deleted it"));
                }
                else
                {
                    // The prefab is compared by GetStableHashCode of the recorded name, because a
                    // ZDO stores only the hash.
                    if (zdo.GetPrefab() != thing.Prefab.GetStableHashCode())
                    {
                        problems.Add(name + ": now a different prefab " + zdo.GetPrefab());
                    }
                    float moved = Vector3.Distance(zdo.GetPosition(), thing.At);
                    // Movement over 2 m is only noted, since drops are expected to move a little.
                    if (moved > 2f) notes.Add(name + ": moved " + moved.ToString("0.0", CultureInfo.InvariantCulture) + " m");
                    // A saved ZDO without a live object is a problem only when its zone is loaded;
                    // in an unloaded zone no instance is expected.
                    if (Live(zdo) == null && ZoneSystem.instance.IsZoneLoaded(zdo.GetPosition()))
                    {
                        problems.Add(name + ": saved but not in the world although its zone is loaded");
                    }
                    // Without a recorded mirror the item data is not compared, but the prefab and
                    // presence checks above still apply.
                    if (mirror != null)
                    {
                        // the drop's own item data, on the drop's own ZDO
                        ItemDrop.ItemData held = ItemOf(zdo);
                        if (held == null) { problems.Add(name + ": its item data is gone from the world object"); }
                        else Item(mirror, held, "ground", problems, notes);
                    }
                }
                if (problems.Count == before) kept++;
                else Lost(lostByFeature, st, thing.Prefab);
            }
            c.Put("phase", phase);
            c.Put("kept", kept.ToString() + "/" + st.Things.Values.Count(x => x.Kind == "drop").ToString());
            c.Put("problems", problems.Count);
            c.Put("notes", notes.Count);
            if (lostByFeature.Count > 0) c.Put("lost_by_feature", Short(lostByFeature.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value.ToString()), 3000));
            if (notes.Count > 0) c.Put("notes_list", Short(notes, 3000));
            Table(T, c, "mixedground-" + phase, problems.Select(h => "problem\t" + h).Concat(notes.Select(s => "note\t" + s)));
            if (problems.Count > 0)
            {
                c.Put("problems_list", Short(problems, 4000));
                c.Fail(problems.Count.ToString() + " dropped item(s) lost or changed on this side: " + Short(problems, 900));
            }
            yield break;
        }

        /// <summary>
        /// keepall1126mixed1server / keepall1126mixed2server: ask the server what it still
        /// holds, and with kind "save" have it save its world first.
        /// </summary>
        private static System.Collections.IEnumerator Held(TestPilot T, TestPilot.Check c, PilotKeepState st, List<string> ids, string kind, string phase)
        {
            // Stays 0 for kinds other than "save", so the written-time checks below are skipped.
            long before = 0;
            if (kind == "save")
            {
                // the world file's own timestamp before the server saves, so a server that
                // only answered still counts as not having written its World save
                PilotKeepAnswer look = null;
                yield return Ask("look", ids, a => look = a, 30f);
                before = (look != null) ? look.Written : 0L;
            }
            PilotKeepAnswer answer = null;
            // Waits up to 60 s for the reply. If the server stays silent, answer is still null and
            // the check fails without comparing anything.
            yield return Ask(kind, ids, a => answer = a, 60f);
            if (answer == null)
            {
                c.Fail("the server did not answer, so what it holds is unknown. The server needs BepInEx/config/cysara-testpilot.flag holding -mptest-serve before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands");
                yield break;
            }
            if (kind == "save")
            {
                c.Put("saved", answer.Saved);
                c.Put("world_written_before", PilotKeepAll1126.When(before));
                c.Put("world_written_after", PilotKeepAll1126.When(answer.Written));
                c.Put("world_file_changed", answer.Written > before);
                // Two failures are kept apart: the server refusing to save, and the server
                // claiming a save while the file time did not advance. The comparison of holdings
                // below still runs after either.
                if (!answer.Saved)
                {
                    c.Fail("the server did not save its world, so restarting it now would lose every drop: " + answer.SaveNote);
                }
                else if (answer.Written == 0 || answer.Written <= before)
                {
                    c.Fail("the server says it saved, but nothing in its world's save folder got newer, so the save did not reach the disk and restarting it now would lose every drop; its LogOutput says why: Skipping world save, World save blocked or Error saving world");
                }
            }
            List<string> problems = new List<string>();
            List<string> notes = new List<string>();
            Dictionary<string, int> lostByFeature = new Dictionary<string, int>(StringComparer.Ordinal);
            int kept = 0;
            foreach (PilotKeepThing thing in st.Things.Values.Where(x => x.Kind == "drop").OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                string name = thing.Id + " " + thing.Prefab;
                int had = problems.Count;
                PilotKeepItem mirror;
                st.Items.TryGetValue(thing.Id, out mirror);
                PilotKeepHeld held;
                // The server's answer is keyed by the same md ids given in Drop.
                if (!answer.Held.TryGetValue(thing.Id, out held))
                {
                    // answer.Kinds lists the prefabs the server knows; the extra text names the
                    // likely cause when this one is absent.
                    problems.Add(name + ": the server does not hold it" + (answer.Kinds.ContainsKey(thing.Prefab) ? "" : ", its prefab is not registered there"));
                }
                else
                {
                    if (held.Prefab != thing.Prefab.GetStableHashCode())
                    {
                        problems.Add(name + ": the server holds a different prefab " + held.Prefab);
                    }
                    // Known is checked separately from the hash: a matching hash can still name a
                    // prefab the server cannot instantiate.
                    if (!held.Known)
                    {
                        problems.Add(name + ": the server holds it but has no such prefab, so the server deletes it as soon as it loads that ground");
                    }
                    if (held.Item == null)
                    {
                        problems.Add(name + ": the server holds no item data for it");
                    }
                    else if (mirror != null)
                    {
                        Item(mirror, held.Item, "ground", problems, notes);
                    }
                }
                if (problems.Count == had) kept++;
                else Lost(lostByFeature, st, thing.Prefab);
            }
            c.Put("phase", phase);
            c.Put("server_holds", kept.ToString() + "/" + st.Things.Values.Count(x => x.Kind == "drop").ToString());
            c.Put("problems", problems.Count);
            c.Put("notes", notes.Count);
            if (lostByFeature.Count > 0) c.Put("lost_by_feature", Short(lostByFeature.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value.ToString()), 3000));
            if (notes.Count > 0) c.Put("notes_list", Short(notes, 3000));
            Table(T, c, "mixedserver-" + phase, problems.Select(h => "problem\t" + h).Concat(notes.Select(s => "note\t" + s)));
            if (problems.Count > 0)
            {
                c.Put("problems_list", Short(problems, 4000));
                c.Fail(problems.Count.ToString() + " dropped item(s) lost or changed on the server side: " + Short(problems, 900));
            }
        }

        /// <summary>
        /// keepall1126mixedserverlog: holds CysaRa to the server's own log. The lines
        /// the server reports to an admin and every server log file found beside this game
        /// are read, and each distinct Missing prefab or invalid prefab line fails the check.
        /// </summary>
        private static System.Collections.IEnumerator ServerLog(TestPilot T, TestPilot.Check c, PilotKeepState st, List<string> ids, string phase)
        {
            PilotKeepAnswer answer = null;
            // A 30 s look request. When there is no answer, only the log files on this machine are
            // searched.
            yield return Ask("look", ids, a => answer = a, 30f);

            // Hash names and test uids are built once and used by Explain to label every line.
            Dictionary<int, string> names = HashNames();
            Dictionary<string, string> uids = Uids(st);
            Dictionary<string, int> all = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> sources = new List<string>();
            bool anySource = false;
            if (answer != null)
            {
                c.Put("server_log_events_seen", answer.Seen);
                c.Put("server_errors", answer.ErrorCount);
                // The error count and lines are reported whenever the server answered, even for a
                // non-admin reply.
                if (answer.Errors.Count > 0)
                {
                    c.Put("server_error_lines", Short(answer.Errors.Select(kv => kv.Value.ToString() + "x " + kv.Key), 3000));
                }
                // The server's own lines count as a source only when it answered as admin.
                if (answer.Admin)
                {
                    anySource = true;
                    sources.Add("what the server logged while it ran (" + answer.Lines.Count.ToString() + ")");
                    Merge(all, answer.Lines);
                    // LogRead means the server read its own log file; those lines are merged as a
                    // second source.
                    if (answer.LogRead)
                    {
                        sources.Add(answer.LogPath + " on the server (" + answer.FileLines.Count.ToString() + ")");
                        Merge(all, answer.FileLines);
                        if (answer.LogUnity == 0) c.Note("the server's LogOutput.log carries no game log lines, so the game's own Missing prefab lines never reach that file; set WriteUnityLog = true under [Logging.Disk] in the server's BepInEx.cfg");
                    }
                }
            }

            // Local files that are missing or unreadable are skipped and do not count as a source.
            foreach (string path in LogFiles())
            {
                int unity;
                bool read;
                Dictionary<string, int> lines = Matching(path, out unity, out read);
                if (!read) continue;
                anySource = true;
                sources.Add(path + " (" + lines.Count.ToString() + ")");
                Merge(all, lines);
                // The no-game-lines note is given only for files named LogOutput.log.
                if (unity == 0 && path.EndsWith("LogOutput.log", StringComparison.OrdinalIgnoreCase))
                {
                    c.Note(path + " carries no game log lines; set WriteUnityLog = true under [Logging.Disk] in the server's BepInEx.cfg so Missing prefab lines land in it");
                }
            }

            // Lines are sorted ordinally for a stable table, and each is shown as its count, "x",
            // then the line with its labels, for example "3x <line> (SomePrefab)".
            List<string> shown = all.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                     .Select(kv => kv.Value.ToString() + "x " + Explain(kv.Key, names, uids)).ToList();
            c.Put("phase", phase);
            c.Put("sources", Short(sources, PilotKeepAll1126.MostFileLines));
            c.Put("distinct_lines", all.Count);
            Table(T, c, "mixedserverlog-" + phase, shown);

            // Fails when no source was read at all, even if a non-admin answer arrived, because
            // then nothing could be checked.
            if (!anySource)
            {
                c.Fail("no server log could be read: the server did not answer an admin, and no server/BepInEx/LogOutput.log or server-out.txt sits beside this game's folder (or pass " + PilotKeepAll1126.ServerLogArg + " <path>). The server needs BepInEx/config/cysara-testpilot.flag holding -mptest-serve before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands");
                yield break;
            }
            if (shown.Count > 0)
            {
                c.Put("lines", Short(shown, 4000));
                c.Fail(shown.Count.ToString() + " distinct Missing prefab or invalid prefab line(s) in the server log: " + Short(shown, 900));
            }
        }

        /// <summary>
        /// keepall1126mixedownlog / keepall1126mixedoffline1log: the Missing prefab and
        /// invalid prefab lines the watch caught in this game's own log.
        /// </summary>
        private static void OwnLog(TestPilot T, TestPilot.Check c, PilotKeepState st, string phase)
        {
            // Without a watch there are no lines to judge, so the check is skipped instead of
            // passing or failing.
            if (_watch == null)
            {
                c.Skip("this game's log was not watched");
                return;
            }
            Dictionary<int, string> names = HashNames();
            Dictionary<string, string> uids = Uids(st);
            // Uses the same format and ordering as ServerLog so both tables read alike.
            List<string> shown = _watch.Lines().OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                                .Select(kv => kv.Value.ToString() + "x " + Explain(kv.Key, names, uids)).ToList();
            c.Put("phase", phase);
            c.Put("log_events_seen", _watch.Seen);
            c.Put("distinct_lines", shown.Count);
            Table(T, c, "mixedownlog-" + phase, shown);
            if (shown.Count > 0)
            {
                c.Put("lines", Short(shown, 4000));
                c.Fail(shown.Count.ToString() + " distinct Missing prefab or invalid prefab line(s) in this game's log: " + Short(shown, 900));
            }
        }

        /// <summary>Each line kept once, with the highest count any source gave it.</summary>
        private static void Merge(Dictionary<string, int> seen, Dictionary<string, int> lines)
        {
            foreach (KeyValuePair<string, int> kv in lines)
            {
                int count;
                // Counts are not summed, so a line reported both by the server's answer and by its
                // log file is not counted twice. Given 3 and 5 for the same line, the result is 5.
                if (!seen.TryGetValue(kv.Key, out count) || kv.Value > count) seen[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Hash -> prefab name over every prefab and item this game has.
        /// </summary>
        private static Dictionary<int, string> HashNames()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            if (ZNetScene.instance != null)
            {
                // Null prefab slots are skipped. Items that appear in both lists map the same name
                // to the same hash, so the second write changes nothing.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    if (go != null) names[go.name.GetStableHashCode()] = go.name;
            }
            if (ObjectDB.instance != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                    if (go != null) names[go.name.GetStableHashCode()] = go.name;
            }
            return names;
        }

        /// <summary>The ZDO uid of every test item this run dropped, mapped to its id and prefab.</summary>
        private static Dictionary<string, string> Uids(PilotKeepState st)
        {
            Dictionary<string, string> uids = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null state gives an empty map, so Explain simply adds no test-item labels.
            if (st == null) return uids;
            foreach (PilotKeepThing thing in st.Things.Values)
            {
                string uid;
                // Entries without a uid, or with an empty one, are left out.
                if (thing.Data.TryGetValue("uid", out uid) && uid.Length > 0) uids[uid] = thing.Id + " " + thing.Prefab;
            }
            return uids;
        }

        /// <summary>
        /// Labels a log line with what its numbers mean. HashText's first group, parsed as an int,
        /// is looked up among prefab hashes, and UidText's first group among the test items' uids.
        /// A line with neither match is returned unchanged.
        /// </summary>
        private static string Explain(string line, Dictionary<int, string> names, Dictionary<string, string> uids)
        {
            List<string> tags = new List<string>();
            Match m = PilotKeepAll1126.HashText.Match(line);
            int hash;
            string name;
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out hash) && names.TryGetValue(hash, out name))
                tags.Add(name);
            m = PilotKeepAll1126.UidText.Match(line);
            string item;
            if (m.Success && uids.TryGetValue(m.Groups[1].Value, out item)) tags.Add("test item " + item);
            // Both labels go in one parenthesis, for example "<line> (SomePrefab, test item md003
            // SomePrefab)".
            return tags.Count > 0 ? line + " (" + string.Join(", ", tags.ToArray()) + ")" : line;
        }

        /// <summary>
        /// The files a server run writes its messages into: the file passed after
        /// PilotKeepAll1126.ServerLogArg, then the two files a server beside this game's
        /// folder writes.
        /// </summary>
        private static List<string> LogFiles()
        {
            List<string> files = new List<string>();
            string[] argv = Environment.GetCommandLineArgs();
            int arg = Array.IndexOf(argv, PilotKeepAll1126.ServerLogArg);
            // The path is taken only when the argument is followed by another value.
            if (arg >= 0 && arg + 1 < argv.Length) files.Add(argv[arg + 1]);
            try
            {
                // Trailing slashes are trimmed first so GetDirectoryName returns the parent of the
                // game folder, not the folder itself.
                string managed = Path.GetDirectoryName(Paths.GameRootPath.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(managed))
                {
                    files.Add(Path.Combine(Path.Combine(Path.Combine(managed, "server"), "BepInEx"), "LogOutput.log"));
                    files.Add(Path.Combine(managed, "server-out.txt"));
                }
            }
            catch (Exception e) { TestPilot.Log("could not work out where the server's log sits: " + e.Message); }
            // Duplicates are removed case-insensitively so a file named both on the command line
            // and by default is read once.
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The missing and invalid prefab lines of one file, counted per distinct line, and
        /// how many game log lines the file carries. The file is opened so that a server
        /// still writing it is not disturbed.
        /// </summary>
        internal static Dictionary<string, int> Matching(string path, out int unity, out bool read)
        {
            Dictionary<string, int> lines = new Dictionary<string, int>(StringComparer.Ordinal);
            unity = 0;
            read = false;
            try
            {
                // A missing or empty path returns an empty result with read still false, so the
                // caller does not count it as a source.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return lines;
                // ReadWrite and Delete sharing let a running server keep writing to, or replacing,
                // the file while it is read.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines containing "Unity Log" are counted as game log lines, and the
                        // caller uses a count of 0 to give its WriteUnityLog note.
                        if (line.IndexOf("Unity Log", StringComparison.Ordinal) >= 0) unity++;
                        // Matching lines are counted through PilotKeepWatch under their Core form,
                        // and MostFileLines is passed to Add.
                        if (PilotKeepWatch.Matches(line)) PilotKeepWatch.Add(lines, PilotKeepWatch.Core(line), PilotKeepAll1126.MostFileLines);
                    }
                }
                // Set only after the whole file is read. An exception leaves read false and
                // returns whatever lines were counted before it.
                read = true;
            }
            catch (Exception e) { TestPilot.Log("could not read " + path + ": " + e.Message); }
            return lines;
        }

        /// <summary>Put every pick that fits in the tester's own bag.</summary>
        private static void Pack(TestPilot.Check c, PilotKeepState st, List<KeyValuePair<string, string>> picks)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // The number of free slots is taken once, and the loop stops as soon as that many
            // items have been added.
            int empty = PilotKit.Bag.GetEmptySlots();
            int added = 0;
            List<string> failed = new List<string>();
            for (int i = 0; i < picks.Count && added < empty; i++)
            {
                // The mk prefix keeps bag ids apart from the md ids of the ground drops in the
                // same st.Items.
                string id = "mk" + i.ToString("000", CultureInfo.InvariantCulture);
                ItemDrop.ItemData data = MakeItem(picks[i].Value, id, i, counts);
                // A pick that cannot be made or added uses up no slot, so later picks can still
                // fill the bag.
                if (data == null || !PilotKit.Bag.AddItem(data))
                {
                    failed.Add(picks[i].Value);
                    continue;
                }
                st.Items[id] = Record(data, "bag");
                added++;
            }
            c.Put("bag_room", empty);
            c.Put("left_in_the_bag", added.ToString() + "/" + picks.Count.ToString());
            // With no failures, any shortfall means the loop stopped at the bag's free-slot count.
            if (added < picks.Count && failed.Count == 0) c.Note((picks.Count - added).ToString() + " pick(s) did not fit in the bag, so keepall1126mixedback checks the first " + added.ToString() + " after logging out and back in");
            if (failed.Count > 0)
            {
                c.Put("failed", Short(failed, PilotKeepAll1126.MostFileLines));
                c.Fail(failed.Count.ToString() + " item(s) could not be made or put in the bag: " + Short(failed, 700));
            }
            c.Expect(added > 0, "nothing could be left in the bag");
        }
    }
}
