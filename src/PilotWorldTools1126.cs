/*
 * Registers a test suite that drives the world tool commands against stones and floors it creates
 * in zones around the local player, then checks the coded answers and the object table after each
 * command. Commands go through Ask, which sends them to WorldTools.Run with the zone's centre as
 * the position and collects every answer line in Heard; the legs then read WorldTools.Last for the
 * counts. Every object the suite makes is recorded in Made, and Cleanup destroys those at the end.
 * The legs share this state and depend on their order: ResetFull reuses the zone ResetKeep remade,
 * and Languages reads the answers the earlier legs left in Heard. Setup switches World tools on
 * and the watch off before the legs run, and turns both off after them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Pilot suite "worldtools1126": the world tools and the runaway objects watch, leg by leg.
    internal static class PilotWorldTools1126
    {
        /// <summary>
        /// The suite's key in TestPilot.Suites; it is also the first argument of every t.Run.
        /// </summary>
        private const string S = "worldtools1126";
        private const string W = "6 - World";
        private const string Stone = "Pickable_Stone";
        private const string Floor = "wood_floor";
        private const long Builder = 987654321L;        // the faked builder of "owned" test objects
        private const long EarlyUser = 9223372036854775800L;       // an owner nobody is, for ids the session never handed out
        /// <summary>
        /// Ids of every object the legs create, plus restored copies found later; Cleanup walks
        /// this list and then empties it.
        /// </summary>
        private static readonly List<ZDOID> Made = new List<ZDOID>();
        private static readonly List<string> Heard = new List<string>();         // every answer the tools gave, for the language sweep
        /// <summary>
        /// The five languages the Languages leg renders every heard answer in.
        /// </summary>
        private static readonly string[] Tongues = { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };
        /// <summary>
        /// Matches a numbered placeholder such as {0} or {12}; any match in a rendered line means a
        /// slot was left unfilled.
        /// </summary>
        private static readonly Regex Hole = new Regex(@"\{\d+\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Looked up by name and parameter types through HarmonyLib; AccessTools.Method gives null
        /// when no such method exists, which is why Early checks it before use.
        /// </summary>
        private static readonly MethodInfo NewWithId =
            AccessTools.Method(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(ZDOID), typeof(UnityEngine.Vector3), typeof(int) });
        /// <summary>
        /// Counter for the ids Early hands out; it is static and pre-incremented, so the first id
        /// uses 1 and later runs in the same process keep counting upward rather than reusing ids.
        /// </summary>
        private static uint _earlyId;

        /// <summary>
        /// Adds the suite under its key; registering again replaces the earlier entry rather than
        /// adding a second one.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => All(t);
        }

        /// <summary>
        /// Runs the legs one after another, each yielded to completion before the next starts, then
        /// removes the suite's objects and switches the tools off.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            // Heard is static and would otherwise still hold answers from an earlier run, which
            // would change what the Languages leg checks.
            Heard.Clear();
            Setup(tools: true, watch: false);
            yield return t.Run(S, "count and find: objects made in a zone are counted by name and listed nearest first",
                c => CountFind(c), 120f);
            yield return t.Run(S, "remove: the preview changes nothing, confirm takes only the free copies, undo puts them back",
                c => RemoveUndo(c), 120f);
            yield return t.Run(S, "cancel and wrong confirm: a dropped preview does nothing and confirm without one says so",
                c => CancelConfirm(c), 120f);
            yield return t.Run(S, "reset keeping builds: free objects go, the builds stay, the zone grows back and nothing grows on the builds",
                c => ResetKeep(c), 90f);
            yield return t.Run(S, "reset with builds: everything but players and graves goes and the zone grows back",
                c => ResetFull(c), 90f);
            yield return t.Run(S, "runaway watch: a loop making copies in one zone raises an alert naming the thing, fix keeps the old ones",
                c => Runaway(c), 90f);
            yield return t.Run(S, "runaway watch: a burst of player built pieces never raises an alert",
                c => BuildsQuiet(c), 60f);
            yield return t.Run(S, "places: the preview lists dungeons and camps and changes nothing",
                c => PlacesPreview(c), 120f);
            yield return t.Run(S, "backup: a confirm without nobackup saves the world and arms the game's backup for the next save",
                c => BackupArmed(c), 90f);
            // Runs after every command leg except Off and Panel, so those two legs' answers are
            // not part of the language sweep.
            yield return t.Run(S, "console and languages: cysara world answers in the console, and every answer the tools gave reads in all five languages",
                c => Languages(c), 30f);
            yield return t.Run(S, "off: with World tools and the watch off the commands refuse and nothing is counted",
                c => Off(c), 30f);
            yield return t.Run(S, "F9: the World tools group shows its heading and every button",
                c => Panel(c), 30f);
            // Cleanup comes before the final Setup, so the objects are destroyed while World tools
            // is still switched on.
            Cleanup();
            Setup(tools: false, watch: false);
        }

        /// <summary>
        /// Writes the three World settings and resets the pilot timing overrides; the runaway legs
        /// raise the limit and the timers themselves and call this again to undo that.
        /// </summary>
        private static void Setup(bool tools, bool watch)
        {
            PilotKit.Cfg(W, "World tools", tools);
            PilotKit.Cfg(W, "Runaway objects watch", watch);
            // A high limit, so the watch stays quiet in legs that make many objects without
            // testing the watch.
            PilotKit.Cfg(W, "Runaway objects limit", 300);
            WorldTools.PilotEvery = 0f;                 // the runaway leg only starts when the leg runs it
            WorldTools.PilotWindow = 0f;
            WorldTools.PilotQuiet = -1f;
        }

        /// <summary>
        /// The local session's user id, passed to WorldTools.Run as the user issuing each command.
        /// </summary>
        private static long Me => ZNet.GetUID();

        /// <summary>
        /// The zone the local player stands in, or the zone at the world origin when there is no
        /// local player.
        /// </summary>
        private static Vector2s Home()
        {
            var p = Player.m_localPlayer;
            return ZoneSystem.GetZone(p != null ? p.transform.position : Vector3.zero);
        }

        /// <summary>
        /// A zone offset from the player's zone by whole zones, so each leg can work in its own
        /// zone.
        /// </summary>
        private static Vector2s Near(int dx, int dy)
        {
            var h = Home();
            return new Vector2s(h.x + dx, h.y + dy);
        }

        // Set down on the ground height where the zone system knows it.
        private static Vector3 Ground(Vector3 at)
        {
            // Without a zone system the height passed in is kept unchanged.
            var y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return new Vector3(at.x, at.y, at.z) { y = y };
        }

        // A test object. Made objects are remembered, so they are taken away in the end whether the leg passed or not.
        private static ZDO Make(Vector3 at, string prefab, bool built)
        {
            // The same stable hash is passed to CreateNewZDO and to SetPrefab, and CountOf and
            // Cleanup recognise the objects by it.
            var hash = prefab.GetStableHashCode();
            var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            zdo.SetPrefab(hash);
            zdo.Persistent = true;
            // Only built objects get a creator; free ones have none. This is the split the tools'
            // free and owned counts are checked against.
            if (built) zdo.Set(ZDOVars.s_creator, Builder);
            Made.Add(zdo.m_uid);
            return zdo;
        }

        /// <summary>
        /// Lays count objects out in a square centred on the zone centre plus offset, step metres
        /// apart, each placed at ground height.
        /// </summary>
        private static List<ZDO> Grid(Vector2s zone, string prefab, int count, bool built, float step, Vector2 offset)
        {
            var made = new List<ZDO>();
            var origin = ZoneSystem.GetZonePos(zone);
            // For 25 objects side is 5; for 3 it is 2, leaving the last row of the square only
            // partly filled.
            var side = Mathf.CeilToInt(Mathf.Sqrt(count));
            for (var i = 0; i < count; i++)
            {
                // The column index is shifted back by half a side so the square centres on the
                // offset. For 25 objects at step 2, columns i % 5 - 2 run from -2 to 2, giving -4
                // to 4 metres; for 3 objects, columns i % 2 - 1 give -1 and 0.
                var x = origin.x + offset.x + (i % side - side / 2) * step;
                var z = origin.z + offset.y + (i / side - side / 2) * step;
                made.Add(Make(Ground(new Vector3(x, 0, z)), prefab, built));
            }
            return made;
        }

        /// <summary>
        /// Counts objects of one prefab among those WorldTools.InZone returns for the zone; with
        /// freeOnly, only those WorldTools.KindOf classes as Free are counted.
        /// </summary>
        private static int CountOf(Vector2s zone, string prefab, bool freeOnly)
        {
            var hash = prefab.GetStableHashCode();
            return WorldTools.InZone(zone).Count(z => z.GetPrefab() == hash && (!freeOnly || WorldTools.KindOf(z) == WorldTools.Kind.Free));
        }

        private static List<ZDOID> Ids(List<ZDO> zdos)
        {
            return zdos.Select(z => z.m_uid).ToList();
        }

        /// <summary>
        /// True when none of the ids resolves to an object any more; an empty list gives true.
        /// </summary>
        private static bool AllGone(List<ZDOID> ids)
        {
            return ids.All(id => ZDOMan.instance.GetZDO(id) == null);
        }

        /// <summary>
        /// True when every id still resolves to an object; an empty list also gives true.
        /// </summary>
        private static bool AllThere(List<ZDOID> ids)
        {
            return ids.All(id => ZDOMan.instance.GetZDO(id) != null);
        }

        /// <summary>
        /// Runs one tool command as the local user at the zone's centre and keeps the answer lines
        /// for the language sweep.
        /// </summary>
        private static List<string> Ask(string verb, Vector2s zone, params string[] words)
        {
            // Each answer is a coded line starting with its message key, which is why the legs
            // check answers by prefix with Said.
            var lines = WorldTools.Run(Me, verb, words, ZoneSystem.GetZonePos(zone));
            Heard.AddRange(lines);
            return lines;
        }

        // Objects whose ids sort after every id this session hands out, made through the non-public id
        // form of CreateNewZDO. Returns an empty list when that method or the object table is not there.
        private static List<ZDOID> Early(Vector2s zone, int count)
        {
            var made = new List<ZDOID>();
            // The empty list makes the Runaway leg's count check fail rather than throwing.
            if (NewWithId == null || ZDOMan.instance == null) return made;
            var hash = Stone.GetStableHashCode();
            var origin = ZoneSystem.GetZonePos(zone);
            for (var i = 0; i < count; i++)
            {
                // Every id carries the EarlyUser owner, and pre-incrementing gives each call a
                // fresh number.
                var id = new ZDOID(EarlyUser, ++_earlyId);
                while (ZDOMan.instance.GetZDO(id) != null) id = new ZDOID(EarlyUser, ++_earlyId);
                // The stones go in a row along the zone's south-west edge, 26 metres from the
                // centre on both axes and 2 metres apart, away from the grids the Runaway leg
                // makes.
                var zdo = (ZDO)NewWithId.Invoke(ZDOMan.instance, new object[] { id, Ground(new Vector3(origin.x - 26f + i * 2f, 0, origin.z - 26f)), hash });
                zdo.SetPrefab(hash);
                zdo.Persistent = true;
                Made.Add(zdo.m_uid);
                made.Add(zdo.m_uid);
            }
            return made;
        }

        /// <summary>
        /// How many of the ids still resolve to objects; used to count what the fix kept from each
        /// group.
        /// </summary>
        private static int Left(List<ZDOID> ids)
        {
            return ids.Count(id => ZDOMan.instance.GetZDO(id) != null);
        }

        // Fill a coded line: {0} takes the first value, and a value that is itself a key is filled in the
        // same way one level on. A message that does not take the values the suite passes is a real
        // translation bug, so it gets reported rather than guessed at.
        private static string In(string language, string coded, List<string> problems)
        {
            // Values are separated by the unit separator character; the first part is the message
            // key and the rest are the arguments in order.
            var first = coded.Split('\x1f');
            var args = new object[first.Length - 1];
            for (var i = 1; i < first.Length; i++)
            {
                var value = first[i];
                // Only a value that itself begins with a tool key is treated as a nested message.
                if (value.StartsWith("worldtools_", StringComparison.Ordinal))
                {
                    // A nested message has its own arguments separated by the record separator
                    // character. For example, a value made of worldtools_a, then a record
                    // separator, then 7, is rendered as worldtools_a with {0} set to 7 before it
                    // fills the outer slot.
                    var inner = value.Split('\x1E');
                    value = Format(language, inner[0], inner.Skip(1).Cast<object>().ToArray(), problems);
                }
                args[i - 1] = value;
            }
            return Format(language, first[0], args, problems);
        }

        private static string Format(string language, string key, object[] args, List<string> problems)
        {
            // A missing key is reported and the bare key is returned; because that key contains
            // "worldtools_", the Languages leg reports the line a second time.
            if (!Loc.Has(language, key))
            {
                problems.Add(language + " has no " + key);
                return key;
            }
            var text = Loc.FindIn(language, key);
            // Invariant culture keeps number formatting the same whichever language is being
            // checked.
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException)
            {
                problems.Add(language + " " + key + " does not take " + args.Length + " value(s)");
                return text;
            }
        }

        /// <summary>
        /// True when any line begins with the key, compared ordinally; null lines are skipped.
        /// </summary>
        private static bool Said(List<string> lines, string key)
        {
            return lines.Any(l => l != null && l.StartsWith(key, StringComparison.Ordinal));
        }

        // The suite's own objects, away at the end.
        private static void Cleanup()
        {
            // Without an object table there is nothing to look up, so the list is simply emptied.
            if (ZDOMan.instance == null) { Made.Clear(); return; }
            var stone = Stone.GetStableHashCode();
            var floor = Floor.GetStableHashCode();
            foreach (var id in Made)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // Only stones and floors are destroyed, so an id that now belongs to some other
                // prefab is left alone.
                if (zdo != null && zdo.IsValid() && (zdo.GetPrefab() == stone || zdo.GetPrefab() == floor)) WorldTools.Destroy(zdo);
            }
            Made.Clear();
        }

        // Wait until the zone is made again, at most the given seconds.
        private static IEnumerator Regrown(Vector2s zone, float most)
        {
            // Polls WorldTools.Generated every half second until the zone appears or the time runs
            // out; running out is not an error here, because the callers check the zone
            // themselves.
            var until = Time.realtimeSinceStartup + most;
            while (Time.realtimeSinceStartup < until)
            {
                var zones = WorldTools.Generated();
                if (zones != null && zones.Contains(zone)) break;
                yield return PilotKit.Seconds(0.5f);
            }
            // The extra second is waited both when the zone appears and when the time runs out.
            yield return PilotKit.Seconds(1f);
        }

        // ---------------------------------------------------------------- count / find

        private static IEnumerator CountFind(TestPilot.Check c)
        {
            var zone = Near(2, 2);
            Ask("count", zone, Stone, "zone");
            // Stones already in the zone before the leg, so the checks below expect before + 25
            // rather than exactly 25.
            var before = WorldTools.Last.Matched;
            Grid(zone, Stone, 25, built: false, step: 2f, new Vector2(0, 0));
            Grid(zone, Floor, 3, built: true, step: 2f, new Vector2(20f, 20f));
            // Waits one frame so the new objects are in place before the tools count them.
            yield return null;

            var lines = Ask("count", zone, "zone");                // no name
            c.Put("count_lines", lines.Count);
            c.Expect(Said(lines, "worldtools_count_head"), "count with no name starts with the head line");
            c.Expect(lines.Any(l => l.Contains(Stone)), "count names Pickable_Stone");
            // At least 3 rather than exactly 3, since the zone may already hold built objects.
            c.Expect(WorldTools.Last.Owned >= 3, "count sees the 3 built floors as built by players, saw " + WorldTools.Last.Owned);

            var count = Ask("count", zone, Stone, "zone");        // one name
            c.Put("stones_before", before);
            c.Put("stones_after", WorldTools.Last.Matched);
            c.Expect(WorldTools.Last.Matched == before + 25, "count with a name finds the 25 new stones");
            var wild = Ask("count", zone, "Pickable_*", "zone");  // wildcard
            // At least rather than equal, because the wildcard can also match other prefabs whose
            // names begin with Pickable_.
            c.Expect(WorldTools.Last.Matched >= before + 25, "a name with * matches the stones too");

            var lines2 = Ask("find", zone, Stone, "zone");
            c.Expect(Said(lines2, "worldtools_find_head"), "find starts with the head line");
            c.Expect(WorldTools.Last.Matched == before + 25, "find lists every stone in the zone");
            // Expects the row count to be capped at 15. With no earlier stones, min(15, 25) gives
            // 15 rows.
            c.Expect(lines2.Count(l => l.StartsWith("worldtools_find_row", StringComparison.Ordinal)) == Mathf.Min(15, before + 25),
                "find shows at most the first rows");
            // With no name and no zone word, find must ask for a name rather than list anything.
            var needed = Ask("find", zone);
            c.Expect(Said(needed, "worldtools_need_prefab"), "find with no name asks for one");
            c.Note("only " + count.Count + " line(s), wildcard " + wild.Count + " line(s)");
        }

        // ---------------------------------------------------------------- remove, undo

        private static IEnumerator RemoveUndo(TestPilot.Check c)
        {
            var zone = Near(-2, 2);
            // Positions of stones already in the zone, used later to tell them apart from restored
            // stones whose ids may have changed.
            var old = WorldTools.InZone(zone).Where(z => z.GetPrefab() == Stone.GetStableHashCode()).Select(z => z.GetPosition()).ToList();
            var baseFree = CountOf(zone, Stone, freeOnly: true);
            var free = Ids(Grid(zone, Stone, 20, built: false, step: 2f, new Vector2(0, 0)));
            var owned = Ids(Grid(zone, Stone, 5, built: true, step: 2f, new Vector2(16f, 0f)));
            yield return null;
            var totalBefore = CountOf(zone, Stone, freeOnly: false);

            // The preview.
            var preview = Ask("remove", zone, Stone, "zone", "nobackup");
            c.Expect(Said(preview, "worldtools_remove_preview"), "remove shows a preview first");
            c.Expect(Said(preview, "worldtools_confirm_hint_nobackup"), "the preview says how to confirm");
            // The preview must count the zone's earlier free stones plus the 20 new ones, and none
            // of the 5 built ones.
            c.Expect(WorldTools.Last.Preview && WorldTools.Last.Matched == baseFree + 20, "the preview counts the free stones only, counted " + WorldTools.Last.Matched);
            c.Expect(WorldTools.Last.Owned >= 5, "the preview keeps the 5 owned stones");
            c.Expect(CountOf(zone, Stone, freeOnly: false) == totalBefore, "the preview changed nothing");

            // The confirmed removal.
            var done = Ask("confirm", zone);
            c.Expect(Said(done, "worldtools_remove_done"), "confirm removes");
            c.Expect(!Said(done, "worldtools_backup_done"), "nobackup skips the save");
            // Waits three frames so the removal has taken effect in the object table before the
            // ids are checked.
            yield return PilotKit.Frames(3);
            c.Put("removed", WorldTools.Last.Done);
            c.Expect(WorldTools.Last.Done == baseFree + 20, "confirm took every free stone");
            c.Expect(AllGone(free), "the 20 free stones are gone");
            c.Expect(AllThere(owned), "the 5 owned stones are still there");
            // The undo store must hold one entry per removed stone; the same number as were taken.
            c.Expect(WorldTools.UndoCount == baseFree + 20, "undo kept a copy of each removed stone");

            // Undo puts them back.
            var undone = Ask("undo", zone);
            c.Expect(Said(undone, "worldtools_undo_done"), "undo answers");
            yield return PilotKit.Frames(3);
            var back = CountOf(zone, Stone, freeOnly: true);
            c.Put("back", back);
            c.Expect(back == baseFree + 20, "undo put every free stone back");
            c.Expect(WorldTools.UndoCount == 0, "undo empties after use");
            // The restored stones may come back under new ids, so those not lying where a stone
            // lay before the leg are added to Made to be cleaned up at the end.
            foreach (var z in WorldTools.InZone(zone).Where(z => z.GetPrefab() == Stone.GetStableHashCode() && !old.Any(p => p == z.GetPosition()))) Made.Add(z.m_uid);
            // The undo store was emptied by the first undo, so this one must report there is
            // nothing to restore.
            var none = Ask("undo", zone);
            c.Expect(Said(none, "worldtools_undo_none"), "a second undo has nothing to put back");
        }

        // ---------------------------------------------------------------- cancel, wrong confirm

        private static IEnumerator CancelConfirm(TestPilot.Check c)
        {
            var zone = Near(2, -2);
            Grid(zone, Stone, 4, built: false, step: 2f, new Vector2(0, 0));
            yield return null;
            var before = CountOf(zone, Stone, freeOnly: false);

            Ask("remove", zone, Stone, "zone", "nobackup");
            var cancelled = Ask("cancel", zone);
            c.Expect(Said(cancelled, "worldtools_cancelled"), "cancel drops the preview");
            // Confirm is tried only after the cancel, so it must find nothing waiting.
            var stray = Ask("confirm", zone);
            c.Expect(Said(stray, "worldtools_nothing_waiting"), "confirm with nothing waiting says so");
            c.Expect(CountOf(zone, Stone, freeOnly: false) == before, "nothing was taken away");

            var needs = Ask("remove", zone, "zone");              // a zone but no name
            c.Expect(Said(needs, "worldtools_need_prefab"), "remove with no name asks for one");
            // A lone * would match every prefab, and it must get the same need-a-name answer as no
            // name at all.
            var wild = Ask("remove", zone, "*", "zone");
            c.Expect(Said(wild, "worldtools_need_prefab"), "remove refuses a bare *");
        }

        // ---------------------------------------------------------------- reset keeping builds

        private static List<ZDO> Pad(Vector2s zone)
        {
            return Grid(zone, Floor, 25, built: true, step: 2f, new Vector2(-12f, -12f));
        }

        /// <summary>
        /// Resets a made zone while keeping builds, then waits for the game to remake it and checks
        /// that nothing free sits on the kept floors and that the zone has one zone control.
        /// </summary>
        private static IEnumerator ResetKeep(TestPilot.Check c)
        {
            var zone = Near(1, 0);
            var generated = WorldTools.Generated();
            // Skipped rather than failed, because a reset can only be tested on a zone the game
            // has already made.
            if (generated == null || !generated.Contains(zone))
            {
                c.Skip("the zone next to the player is not made yet");
                yield break;
            }
            var pad = Pad(zone);
            var padIds = Ids(pad);
            var free = Ids(Grid(zone, Stone, 10, built: false, step: 2f, new Vector2(14f, 14f)));
            yield return null;

            var preview = Ask("reset", zone, "zone", "nobackup");
            c.Expect(Said(preview, "worldtools_reset_preview"), "reset shows a preview first");
            c.Expect(WorldTools.Last.Zones == 1, "the preview covers one zone");
            c.Expect(WorldTools.Generated().Contains(zone), "the preview leaves the zone made");

            var done = Ask("confirm", zone);
            c.Expect(Said(done, "worldtools_reset_done"), "confirm resets");
            c.Put("taken", WorldTools.Last.Done);
            c.Put("kept", WorldTools.Last.Owned);
            c.Expect(!WorldTools.Generated().Contains(zone), "the zone is no longer made right after the reset");
            // After a keep-builds reset the zone stays listed in Clearance until it grows back;
            // the check further down expects the entry gone once the clearance has run.
            c.Expect(WorldTools.Clearance.ContainsKey(zone), "the zone waits to clear what grows back on the builds");
            yield return PilotKit.Frames(3);
            c.Expect(AllGone(free), "the free stones are gone");
            c.Expect(AllThere(padIds), "the 25 built floors stay");

            // The game remakes the zone with the player near, and the clearance takes what grows back on the builds.
            var before = WorldTools.ClearedAfterRegrow;
            // Up to 45 seconds for the game to remake the zone while the player is near it.
            yield return Regrown(zone, 45f);
            var remade = WorldTools.Generated().Contains(zone);
            c.Expect(remade, "the game made the zone again with a player near");
            c.Expect(!WorldTools.Clearance.ContainsKey(zone), "the clearance ran once the zone was made");
            c.Expect(AllThere(padIds), "the built floors are still there after it grew back");
            var left = 0;
            var grew = 0;
            var controls = 0;
            foreach (var z in WorldTools.InZone(zone))
            {
                // Zone controls are counted among all objects, not just free ones; the check below
                // expects exactly one.
                if (z.GetPrefab() == "_ZoneCtrl".GetStableHashCode()) controls++;
                if (WorldTools.KindOf(z) != WorldTools.Kind.Free) continue;
                grew++;
                var at = z.GetPosition();
                // A free object counts as left on the builds when it lies within 3 metres on both
                // ground axes and 12 metres in height of any floor in the pad.
                if (pad.Any(p => Mathf.Abs(p.GetPosition().x - at.x) <= 3f
                    && Mathf.Abs(p.GetPosition().z - at.z) <= 3f
                    && Mathf.Abs(p.GetPosition().y - at.y) <= 12f)) left++;
            }
            c.Put("grew_back", grew);
            c.Put("cleared_off_builds", WorldTools.ClearedAfterRegrow - before);
            c.Put("zone_controls", controls);
            c.Expect(left == 0, "nothing that grew back sits on the built floors, found " + left);
            // Expects exactly one zone control, not zero or two.
            c.Expect(controls == 1, "exactly one zone control after the reset, found " + controls);
            if (grew == 0) c.Note("nothing grew back in this zone, maybe it is sea");
        }

        // ---------------------------------------------------------------- reset with builds

        private static IEnumerator ResetFull(TestPilot.Check c)
        {
            var zone = Near(1, 0);                                // the zone ResetKeep left made again
            var generated = WorldTools.Generated();
            if (generated == null || !generated.Contains(zone))
                yield return Regrown(zone, 30f);
            var pad = Ids(Pad(zone));
            yield return null;

            var preview = Ask("reset", zone, "zone", "builds", "nobackup");
            // A guarded-place answer means the reset was refused, so it is sent again with force.
            if (Said(preview, "worldtools_reset_guarded_place"))
            {
                c.Note("the zone holds a guarded place, so force is added");
                preview = Ask("reset", zone, "zone", "builds", "force", "nobackup");
            }
            c.Expect(Said(preview, "worldtools_reset_preview_full"), "reset with builds shows the full preview");
            var done = Ask("confirm", zone);
            c.Expect(Said(done, "worldtools_reset_done_full"), "confirm resets with builds");
            yield return PilotKit.Frames(3);
            // A full reset must also remove the built floors laid down in this leg.
            c.Expect(AllGone(pad), "the built floors are gone too");
            c.Expect(!WorldTools.Clearance.ContainsKey(zone), "a full reset leaves nothing to clear");
            yield return Regrown(zone, 45f);
            c.Expect(WorldTools.Generated().Contains(zone), "the game made the zone again");
            c.Expect(Player.m_localPlayer != null, "the player is still there");
        }

        // ---------------------------------------------------------------- runaway watch

        private static IEnumerator Runaway(TestPilot.Check c)
        {
            var zone = Near(1, 1);
            // Positions of stones already in the zone, used at the end to pick out restored copies
            // that need cleaning up.
            var old = WorldTools.InZone(zone).Where(z => z.GetPrefab() == Stone.GetStableHashCode()).Select(z => z.GetPosition()).ToList();
            // Stones set down before the watch starts, with ids that sort after this session's.
            var early = Early(zone, 6);
            c.Expect(early.Count == 6, "6 stones with ids that sort after this session's were set down before the watch started, made " + early.Count);
            // A limit of 50, well below the 300 Setup uses, so the loop below can reach it within
            // seconds.
            PilotKit.Cfg(W, "Runaway objects watch", true);
            PilotKit.Cfg(W, "Runaway objects limit", 50);
            WorldTools.ForgetWatch();
            WorldTools.PilotEvery = 1f;                // a short window
            WorldTools.PilotWindow = 6f;
            WorldTools.PilotQuiet = 0f;
            // The alert count before the loop; the loops below stop as soon as it changes.
            var raised = WorldTools.AlertsRaised;
            yield return PilotKit.Seconds(3f);

            // The zone's stone count before the climb; the alert's remembered count is expected to
            // be at least this.
            var before = CountOf(zone, Stone, freeOnly: false);
            // A loop keeps making stones inside the test zone until the watch raises the alert.
            var place = Stone.GetStableHashCode();
            // Free stones present before the loop, the early ones included, so their survival can
            // be checked on their own.
            var there = WorldTools.InZone(zone).Where(z => z.GetPrefab() == place && WorldTools.KindOf(z) == WorldTools.Kind.Free).Select(z => z.m_uid).ToList();
            var loop = new List<ZDOID>();
            var until = Time.realtimeSinceStartup + 8f;
            var made = 0;
            // Makes 15 stones every quarter second at a random spot within 20 metres of the zone
            // centre, for at most 8 seconds or until an alert appears.
            while (Time.realtimeSinceStartup < until && WorldTools.AlertsRaised == raised)
            {
                loop.AddRange(Ids(Grid(zone, Stone, 15, built: false, step: 1.5f,
                    new Vector2(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(-20f, 20f)))));
                made += 15;
                yield return PilotKit.Seconds(0.25f);
            }
            // Gives the watch up to 6 more seconds to raise the alert after the loop stops.
            var wait = Time.realtimeSinceStartup + 6f;
            while (WorldTools.AlertsRaised == raised && Time.realtimeSinceStartup < wait) yield return PilotKit.Seconds(0.5f);

            c.Put("made", made);
            c.Put("zones_watched", WorldTools.ZonesWatched);
            c.Put("samples", WorldTools.SamplesTaken);

            // Looks up the alert by the prefab name and the test zone, so alerts for other zones
            // or prefabs are ignored.
            var alert = WorldTools.Alerts.FirstOrDefault(a => a.Name == Stone && a.Zone == zone);
            // Without the alert the rest of the leg cannot run, so it ends here.
            if (!c.Expect(alert != null, "the watch raised an alert for Pickable_Stone in the test zone")) yield break;
            c.Put("alert_before", alert.Before);
            c.Put("alert_now", alert.Now);
            c.Put("alert_per_minute", PilotKit.F(alert.PerMinute));
            c.Expect(alert.Before >= before, "the alert remembers the count before the climb");
            c.Expect(alert.Now > alert.Before, "the alert counted the climb");

            var shown = Ask("watch", zone);
            c.Expect(shown.Any(l => l.StartsWith("worldtools_watch_row", StringComparison.Ordinal) && l.Contains(Stone)), "watch lists the alert");

            // The fix, with the watch off: the zone back to what it was.
            PilotKit.Cfg(W, "Runaway objects watch", false);
            // The watch is switched off first so the fix's removal is not itself watched; the
            // alert is passed by its id as invariant text.
            var fix = Ask("fix", zone, alert.Id.ToString(CultureInfo.InvariantCulture), "nobackup");
            c.Expect(Said(fix, "worldtools_fix_head"), "fix names the runaway");
            c.Expect(Said(fix, "worldtools_remove_preview"), "fix shows a preview first");
            var total = CountOf(zone, Stone, freeOnly: true);
            var done = Ask("confirm", zone);
            c.Expect(Said(done, "worldtools_remove_done"), "confirm fixes the zone");
            yield return PilotKit.Frames(3);
            var left = CountOf(zone, Stone, freeOnly: true);
            c.Put("stones_before_fix", total);
            c.Put("stones_after_fix", left);
            // Expects the free stone count after the fix to be min(alert.Before, total); for
            // instance, Before 12 and total 100 keep 12.
            c.Expect(left == Mathf.Min(alert.Before, total), "the fix keeps as many as the zone had before the climb, kept " + left);

            var ek = Left(early);
            var tk = Left(there);
            var lk = Left(loop);
            c.Put("early_kept", ek + "/" + early.Count);
            c.Put("there_kept", tk + "/" + there.Count);
            c.Put("loop_left", lk + "/" + loop.Count);
            // Every early stone must survive even though its id sorts after the ones the loop
            // made.
            c.Expect(ek == early.Count, "the fix keeps the stones from before the climb even when their ids sort after the new ones, kept " + ek + " of " + early.Count);
            c.Expect(tk == Mathf.Min(there.Count, alert.Before), "the fix keeps the stones that were there before the climb, kept " + tk + " of " + there.Count);
            // Worked example: Before 12, total 100 and 4 stones already there leave max(0, 12 - 4)
            // = 8 loop stones.
            c.Expect(lk == Mathf.Max(0, Mathf.Min(alert.Before, total) - there.Count), "the fix takes away the copies the loop made, left " + lk);
            c.Expect(alert.Fixed, "the alert is marked fixed");
            var undone = Ask("undo", zone);
            c.Expect(Said(undone, "worldtools_undo_done"), "the fix can be undone");
            yield return PilotKit.Frames(3);
            c.Expect(CountOf(zone, Stone, freeOnly: true) == total, "undo brings the fixed copies back");
            // Stones not found at a position held before the leg are restored or loop copies, and
            // are added to Made so Cleanup below destroys them.
            foreach (var z in WorldTools.InZone(zone).Where(z => z.GetPrefab() == Stone.GetStableHashCode() && !old.Any(p => p == z.GetPosition()))) Made.Add(z.m_uid);
            Cleanup();
            // Turns the watch off and drops the short timers, so the watch stays quiet in the legs
            // that follow.
            Setup(tools: true, watch: false);
        }

        /// <summary>
        /// Builds 240 owned floors in one zone within a few seconds while the watch runs with the
        /// same limit and timing as the Runaway leg, and checks that no alert is raised.
        /// </summary>
        private static IEnumerator BuildsQuiet(TestPilot.Check c)
        {
            var zone = Near(-1, 1);
            PilotKit.Cfg(W, "Runaway objects watch", true);
            PilotKit.Cfg(W, "Runaway objects limit", 50);
            WorldTools.ForgetWatch();
            WorldTools.PilotEvery = 1f;
            WorldTools.PilotWindow = 6f;
            WorldTools.PilotQuiet = 0f;
            var raised = WorldTools.AlertsRaised;
            yield return PilotKit.Seconds(2f);
            // Each round shifts the 30 floors 2 metres along x, from -8 to +6 metres, so the
            // rounds spread out instead of stacking.
            for (var i = 0; i < 8; i++)                 // 240 floors, built over a few seconds
            {
                Grid(zone, Floor, 30, built: true, step: 2f, new Vector2(i * 2f - 8f, 0f));
                yield return PilotKit.Seconds(0.5f);
            }
            yield return PilotKit.Seconds(6f);
            c.Put("samples", WorldTools.SamplesTaken);
            c.Expect(WorldTools.SamplesTaken > 0, "the watch took samples");
            // The samples check above shows the watch was running, so a quiet alert count is not
            // just a stopped watch.
            c.Expect(WorldTools.AlertsRaised == raised, "240 built floors raised no alert");
            Cleanup();
            Setup(tools: true, watch: false);
        }

        // ---------------------------------------------------------------- places

        private static IEnumerator PlacesPreview(TestPilot.Check c)
        {
            var center = Home();
            var lines = Ask("places", center);                      // no radius
            c.Expect(Said(lines, "worldtools_places_radius"), "places with no radius asks for one");
            // The radius is passed as a command word, in the same text form a user would type.
            var preview = Ask("places", center, "2000");
            c.Put("found", WorldRecovery.AnyFound);
            c.Put("ready", WorldRecovery.AnyReady);
            c.Expect(Said(preview, "worldtools_places_preview") || Said(preview, "worldtools_places_none"), "places answers with a preview or none");
            c.Expect(WorldRecovery.AnyDone == 0, "the preview set nothing down");
            // Drops any preview places left waiting so a later confirm does not act on it.
            Ask("cancel", center);
            yield break;
        }

        // ---------------------------------------------------------------- the backup

        private static IEnumerator BackupArmed(TestPilot.Check c)
        {
            var zone = Near(-2, -2);
            Grid(zone, Stone, 1, built: false, step: 2f, new Vector2(0, 0));
            yield return null;
            var asked = WorldTools.BackupsAsked;

            // Leaving out nobackup makes the confirm try to save a backup before removing.
            Ask("remove", zone, Stone, "zone");                    // one stone, with the backup this time
            var done = Ask("confirm", zone);
            var saved = Said(done, "worldtools_backup_done");
            c.Expect(saved || Said(done, "worldtools_backup_failed"), "confirm tries to save a backup first");
            // A failed save ends the leg as skipped, but first checks that the removal was stopped
            // rather than run without a backup.
            if (!saved)
            {
                c.Skip("this world does not save: " + string.Join(" | ", done.ToArray()));
                c.Expect(Said(done, "worldtools_backup_stop") && !Said(done, "worldtools_remove_done"), "without a backup nothing is removed");
                yield break;
            }
            c.Expect(WorldTools.BackupsAsked == asked + 1, "one backup was asked for");
            c.Expect(Said(done, "worldtools_remove_done"), "the removal ran after the save started");

            // Wait for the save in flight and let a few frames pass, then look at the flag.
            var until = Time.realtimeSinceStartup + 60f;
            // Waits up to 60 seconds while a save is running, half a second at a time.
            while (ZNet.instance != null && ZNet.instance.IsSaving() && Time.realtimeSinceStartup < until)
                yield return PilotKit.Seconds(0.5f);
            yield return PilotKit.Frames(5);
            c.Expect(ZNet.World != null && ZNet.World.m_createBackupBeforeSaving,
                "the next save will keep a backup of the world as it was before the change");
            // Resets the flag so the next ordinary save does not make a backup because of this
            // test.
            if (ZNet.World != null) ZNet.World.m_createBackupBeforeSaving = false;
            Ask("undo", zone);                                     // the one stone goes back
        }

        // ---------------------------------------------------------------- off

        private static IEnumerator Off(TestPilot.Check c)
        {
            Setup(tools: false, watch: false);
            var zone = Home();
            // With World tools off, count must answer with the off message instead of counting.
            var count = Ask("count", zone);
            c.Expect(Said(count, "worldtools_off"), "count refuses with World tools off");
            var fix = Ask("fix", zone);
            c.Expect(Said(fix, "worldtools_off"), "fix refuses with both off");
            var samples = WorldTools.SamplesTaken;
            yield return PilotKit.Seconds(12f);                    // longer than one watch interval
            c.Expect(WorldTools.SamplesTaken == samples, "the watch counts nothing while it is off");
            // Only the watch is switched on; World tools stays off for the remove check below.
            PilotKit.Cfg(W, "Runaway objects watch", true);
            var shown = Ask("watch", zone);
            c.Expect(Said(shown, "worldtools_watch_head"), "watch answers with only the watch on");
            var remove = Ask("remove", zone, Stone);
            c.Expect(Said(remove, "worldtools_off"), "remove still needs World tools");
            // Leaves both features off, as the suite's final Setup does too.
            Setup(tools: false, watch: false);
        }

        // ---------------------------------------------------------------- languages

        private static IEnumerator Languages(TestPilot.Check c)
        {
            // The console path returns finished text, unlike Ask, so its lines must already
            // contain no keys or placeholders.
            var answer = Diagnostics.Answer(new[] { "world", "count", "zone" });
            c.Put("console_first", answer.Count > 0 ? answer[0] : "");
            c.Expect(answer.Count > 0, "cysara world count zone answers in the console");
            c.Expect(answer.All(l => l != null && !l.Contains("worldtools_") && !Hole.IsMatch(l)),
                "the console lines read as text, with no keys or empty slots left");
            var heard = Heard.Where(l => l != null && l.StartsWith("worldtools_", StringComparison.Ordinal)).Distinct().ToList();
            // The key is the part before the first unit separator, so answers that share a key but
            // differ in values count as one key.
            var keys = new HashSet<string>(heard.Select(l => l.Split('\x1f')[0]));
            var problems = new List<string>();
            var lines = 0;
            foreach (var language in Tongues)
                foreach (var coded in heard)
                {
                    // Each language renders every heard line, so lines_read is the number of
                    // languages times the number of distinct lines.
                    var text = In(language, coded, problems);
                    lines++;
                    if (text.Contains("worldtools_") || Hole.IsMatch(text))
                        problems.Add(language + ": " + text);
                }
            c.Put("keys_heard", keys.Count);
            c.Put("lines_read", lines);
            // At least 20 distinct keys shows the earlier legs really exercised the tools before
            // the sweep.
            c.Expect(keys.Count >= 20, "the suite heard at least 20 different answers from the tools, heard " + keys.Count);
            c.Expect(problems.Count == 0, "every answer reads in all five languages: " + string.Join(" | ", problems.Take(6).ToArray()));
            // The rendered removal message, when one was heard, is shown in every language as a
            // note for reading by eye.
            var done = heard.FirstOrDefault(l => l.StartsWith("worldtools_remove_done", StringComparison.Ordinal));
            if (done != null)
                c.Note(string.Join(" | ", Tongues.Select(language => In(language, done, new List<string>())).ToArray()));
            yield break;
        }

        // ---------------------------------------------------------------- the panel

        private static IEnumerator Panel(TestPilot.Check c)
        {
            return AdminPanel.PilotWorldToolsGroup(c);
        }
    }
}
