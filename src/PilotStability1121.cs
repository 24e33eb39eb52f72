/*
 * Runs the in-game checks for the world stability fixes. Register files All in TestPilot.Suites,
 * and All runs twelve checks in order through TestPilot.Run. Each check gets a Check on which it
 * records values with Put and verdicts with Expect, Fail or Skip. A typical check turns one fix's
 * config switch off, probes or times the game's own behaviour, turns the switch on, repeats, and
 * turns it back off, often in a finally block. Private game members are reached through reflection
 * handles resolved once per class, and a check fails early when the handle it needs resolved to
 * null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Static holder with no per-run state apart from the two log-counting fields used by LogSpam.
    /// </summary>
    internal static class PilotStability1121
    {
        /// <summary>
        /// Suite key under which Register files All; every Run call also passes it so results are
        /// grouped under this name.
        /// </summary>
        private const string S = "stability";
        /// <summary>
        /// Config section that holds every fix's on/off switch. StandDown also joins it with a key
        /// as "section/key" to build the path that StepAside and the step-aside rules use.
        /// </summary>
        private const string W = "6 - World";

        /// <summary>
        /// Private static method on ZDOExtraData, so it is invoked with a null target. SpawnerLinks
        /// fails at once when it did not resolve.
        /// </summary>
        private static readonly MethodInfo Regenerate = AccessTools.Method(
            typeof(ZDOExtraData), "RegenerateConnectionHashData");

        /// <summary>
        /// Private instance method on ZDOMan. LeavePause only times and reports it, with no Expect,
        /// so when it is missing those two values are simply absent.
        /// </summary>
        private static readonly MethodInfo Sweep = AccessTools.Method(
            typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS");

        /// <summary>
        /// DirtyChunks is read as an array of chunk sets indexed by the save state, which Dirty
        /// converts to an int. LastCollect holds a DateTime that Hourly moves back to make the
        /// periodic cleanup due.
        /// </summary>
        private static readonly FieldInfo DirtyChunks = AccessTools.Field(typeof(ZDOMan), "m_dirtyChunks");
        private static readonly FieldInfo SaveState = AccessTools.Field(typeof(ZDOMan), "m_currentSaveState");
        private static readonly FieldInfo LastCollect = AccessTools.Field(typeof(Game), "m_lastCollectResources");

        internal static void Register()
        {
            // Assigning by key rather than adding means a second Register replaces the entry
            // instead of throwing or duplicating it.
            TestPilot.Suites[S] = All;
        }

        /// <summary>
        /// Each Run is yielded, so one check finishes before the next starts. Hourly and Terrain
        /// pass an extra number (60 and 30) to Run; the others use Run's default.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            // Starts from a known state, with every fix off and no hourly-cleanup overrides,
            // whatever an earlier run left behind.
            AllOff();
            yield return t.Run(S, "hourly cleanup: frame time around the unload, and it waits while players are on", c => Hourly(c), 60);
            yield return t.Run(S, "leave pause: closing a Steam connection skips the 100 ms wait, and the disconnect sweep is timed", c => LeavePause(c));
            yield return t.Run(S, "portal pairing: the same pairs form, time per check before and after", c => Portals(c));
            yield return t.Run(S, "player changes: a change from a player's game marks its part of the world for the next save", c => PlayerChanges(c));
            yield return t.Run(S, "spawner links: a link keeps its number from one save to the next", c => SpawnerLinks(c));
            yield return t.Run(S, "doubled objects: a second object with a taken id gets a new id instead of stopping the load", c => Doubled(c));
            yield return t.Run(S, "teleport ghosts: a long move is checked again where it landed", c => Ghosts(c));
            yield return t.Run(S, "terrain edits: two compilers on one patch of ground merge into one with every edit", c => Terrain(c), 30);
            yield return t.Run(S, "crossplay join code: a half answer is asked again instead of breaking the check", c => JoinCode(c));
            yield return t.Run(S, "lost station items: a request goes on to the station's keeper only when the old one would drop it", c => Stations(c));
            yield return t.Run(S, "log spam: repeated game lines are held back and the first of each still shows", c => LogSpam(c));
            yield return t.Run(S, "step aside: each fix sits out while a mod that fixes the same thing is loaded", c => StandDown(c));
            // Leaves the game as the suite found it, so no fix stays switched on after the checks.
            AllOff();
        }

        private static void AllOff()
        {
            // PilotDedicated false and PilotPlayers -1 are the values Hourly also restores at its
            // end. Release drops any cleanup still held.
            foreach (var key in StabilityFixes.Keys) PilotKit.Cfg(W, key, false);
            StabilityHourlyCleanup.PilotDedicated = false;
            StabilityHourlyCleanup.PilotPlayers = -1;
            StabilityHourlyCleanup.Release();
        }

        /// <summary>
        /// Two decimals in the invariant culture, so the separator is always a dot whatever the
        /// machine's locale, for example 3.14159 gives "3.14".
        /// </summary>
        private static string Ms(double ms)
        {
            return ms.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the longest frame in milliseconds seen during a real-time window into box[0]. A
        /// one-element array is used because an iterator method cannot have ref or out parameters.
        /// The first yield moves measurement into the next frame, whose delta covers the frame in
        /// which the caller's work ran. Unscaled time keeps game time scale out of the figure; a
        /// 0.0167 s frame is recorded as 16.7 ms.
        /// </summary>
        private static IEnumerator Longest(float seconds, float[] box)
        {
            box[0] = 0f;
            var until = Time.realtimeSinceStartup + seconds;
            yield return null;
            while (Time.realtimeSinceStartup < until)
            {
                box[0] = Mathf.Max(box[0], Time.unscaledDeltaTime * 1000f);
                yield return null;
            }
        }

        /// <summary>
        /// Ground-level point with y at zero. Callers pass coordinates thousands of units out so
        /// their test objects sit apart from each other.
        /// </summary>
        private static Vector3 Far(float x, float z)
        {
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Creates a persistent world object at the given point for a prefab named by string. The
        /// name is turned into the stable hash used both for creation and for SetPrefab.
        /// </summary>
        private static ZDO Make(Vector3 at, string prefab)
        {
            var hash = prefab.GetStableHashCode();
            var z = ZDOMan.instance.CreateNewZDO(at, hash);
            z.SetPrefab(hash);
            z.Persistent = true;
            return z;
        }

        /// <summary>
        /// Destroys test objects, skipping nulls and entries that are no longer valid, so it can be
        /// called on a list that is partly gone already. Ownership is set to this session before
        /// each destroy.
        /// </summary>
        private static void Gone(IEnumerable<ZDO> zdos)
        {
            foreach (var zdo in zdos)
            {
                if (zdo != null && zdo.IsValid())
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }

        /// <summary>
        /// Three timed windows follow a two-second idle baseline. The game's own unload runs with
        /// the fix off. The fix then runs as a dedicated server with one player, where the cleanup
        /// must be held. It is then released once the player count drops to zero. Between them it
        /// checks that the held cleanup kept its timer due and that the release cleared it.
        /// </summary>
        private static IEnumerator Hourly(TestPilot.Check c)
        {
            var game = Game.instance;
            // LastCollect null means the private timer field was not found, and the check cannot
            // make the cleanup due without it.
            if (game == null || LastCollect == null)
            {
                c.Fail("no game or the cleanup timer field is missing");
                yield break;
            }
            var box = new float[1];

            // Baseline worst frame with nothing extra running, so the unload figures can be
            // compared against normal frame jitter.
            yield return Longest(2f, box);
            var idle = box[0];

            PilotKit.Cfg(W, "Fix hourly cleanup stall", false);
            // Called directly with the fix off, so this window measures the game's own unload.
            game.CollectResources(false);
            yield return Longest(3f, box);
            var vanilla = box[0];

            PilotKit.Cfg(W, "Fix hourly cleanup stall", true);
            StabilityHourlyCleanup.PilotDedicated = true;
            StabilityHourlyCleanup.PilotPlayers = 1;
            // Moving the last-collect time two hours back makes the periodic check below see the
            // cleanup as overdue.
            LastCollect.SetValue(game, DateTime.Now - TimeSpan.FromHours(2));

            var held_before = StabilityHourlyCleanup.Holds;
            game.CollectResourcesCheckPeriodic();
            // Both conditions are needed: Holding shows the cleanup is held now, and a rise of
            // exactly one in Holds shows this call held it once.
            var held = StabilityHourlyCleanup.Holding && StabilityHourlyCleanup.Holds == held_before + 1;

            yield return Longest(3f, box);
            var while_held = box[0];
            // Still due after the hold means the timer was not reset, so the cleanup did not run
            // while held.
            var still_due = StabilityHourlyCleanup.Due(game);

            StabilityHourlyCleanup.PilotPlayers = 0;
            // With the player count overridden to zero, RunHeld runs the held cleanup and Release
            // clears the hold state.
            StabilityHourlyCleanup.RunHeld(game);
            StabilityHourlyCleanup.Release();
            yield return Longest(3f, box);
            var released = box[0];

            // One more second passes before the timer is read, and only then is it expected to no
            // longer count as due.
            yield return Longest(1f, box);
            var cleaned = !StabilityHourlyCleanup.Due(game);

            c.Put("idle_longest_frame_ms", PilotKit.F(idle));
            c.Put("vanilla_unload_longest_frame_ms", PilotKit.F(vanilla));
            c.Put("held_while_players_on", held);
            c.Put("longest_frame_while_held_ms", PilotKit.F(while_held));
            c.Put("held_unload_longest_frame_ms", PilotKit.F(released));
            c.Put("logged_stall_ms", Ms(StabilityHourlyCleanup.LastStallMs));
            // Bytes to megabytes by dividing by 1048576 (2^20), for example 52428800 gives "50.0".
            c.Put("managed_freed_mb", (StabilityHourlyCleanup.LastManagedFreed / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
            c.Expect(held, "the due cleanup was not held while a player was on");
            c.Expect(still_due, "the cleanup ran even though it was held");
            c.Expect(cleaned, "the held cleanup did not run once the server was empty");
            // Fixed table for Hold: (1, 0, 1) and (0, 60, 1) must hold, while (0, 121, 1) and (3,
            // 0, 12) must not.
            c.Expect(StabilityHourlyCleanup.Hold(1, 0, 1) && StabilityHourlyCleanup.Hold(0, 60, 1)
                     && !StabilityHourlyCleanup.Hold(0, 121, 1) && !StabilityHourlyCleanup.Hold(3, 0, 12), "the hold rule is wrong");

            // Puts the overrides and the switch back to the values AllOff uses, so later checks
            // see no simulated server.
            StabilityHourlyCleanup.PilotDedicated = false;
            StabilityHourlyCleanup.PilotPlayers = -1;
            PilotKit.Cfg(W, "Fix hourly cleanup stall", false);
        }

        /// <summary>
        /// Times StabilityLeavePause.Wait(100) once with the fix off and once with it on, and reads
        /// what was found in the close path. It also times the disconnect sweep when that method
        /// resolved.
        /// </summary>
        private static void LeavePause(TestPilot.Check c)
        {
            var sw = new Stopwatch();

            PilotKit.Cfg(W, "Fix pause when a player leaves", false);
            sw.Start();
            StabilityLeavePause.Wait(100);
            sw.Stop();
            var before = sw.Elapsed.TotalMilliseconds;

            PilotKit.Cfg(W, "Fix pause when a player leaves", true);
            sw.Reset();
            sw.Start();
            StabilityLeavePause.Wait(100);
            sw.Stop();
            var after = sw.Elapsed.TotalMilliseconds;
            // Read while the fix is still on, before the switch goes off again two steps below.
            var linger_before = StabilityLeavePause.Linger(false);

            PilotKit.Cfg(W, "Fix pause when a player leaves", false);
            c.Put("wait_found_in_close", StabilityLeavePause.Found);
            c.Put("linger_found_in_close", StabilityLeavePause.LingerFound);
            c.Put("close_wait_before_ms", Ms(before));
            c.Put("close_wait_after_ms", Ms(after));
            c.Expect(StabilityLeavePause.Found == 1, "the game's wait was not found in closing a Steam connection");
            c.Expect(StabilityLeavePause.LingerFound, "the close call was not found in closing a Steam connection");
            // A floor of 90 ms rather than 100 leaves some slack in timing, while 5 ms means the
            // wait was skipped.
            c.Expect(before >= 90 && after < 5, "the wait did not go from about 100 ms to nothing");
            c.Expect(linger_before, "with the fix on Steam does not keep sending the last messages");

            if (Sweep != null && ZDOMan.instance != null)
            {
                sw.Reset();
                sw.Start();
                Sweep.Invoke(ZDOMan.instance, null);
                sw.Stop();
                c.Put("disconnect_sweep_ms", Ms(sw.Elapsed.TotalMilliseconds));
                c.Put("world_objects", ZDOMan.instance.NrOfObjects());
            }
        }

        /// <summary>
        /// Runs ConnectPortals the given number of times and returns the median time. Sorting and
        /// taking index Count / 2 keeps one slow pass out of the result; with 5 passes that is
        /// index 2, the third-fastest. passes must be at least one, since an empty list has no
        /// middle element.
        /// </summary>
        private static double PassMs(Game game, int passes)
        {
            var times = new List<double>();
            var sw = new Stopwatch();
            for (var i = 0; i < passes; i++)
            {
                sw.Reset();
                sw.Start();
                game.ConnectPortals();
                sw.Stop();
                times.Add(sw.Elapsed.TotalMilliseconds);
            }
            times.Sort();
            return times[times.Count / 2];
        }

        /// <summary>
        /// The list holds partners at neighbouring indexes (0 with 1, 2 with 3, and so on). A pair
        /// counts only when each side's portal connection points at the other. A trailing odd entry
        /// is skipped by the i + 1 &lt; Count bound, so 40 entries give at most 20.
        /// </summary>
        private static int Paired(List<ZDO> pairs)
        {
            var paired = 0;
            for (var i = 0; i + 1 < pairs.Count; i += 2)
            {
                if (pairs[i].GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == pairs[i + 1].m_uid
                    && pairs[i + 1].GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == pairs[i].m_uid) paired++;
            }
            return paired;
        }

        /// <summary>
        /// Clears every test pair's portal link so the next ConnectPortals must form the pairs
        /// again from scratch.
        /// </summary>
        private static void Unpair(List<ZDO> pairs)
        {
            foreach (var z in pairs) z.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }

        /// <summary>
        /// Places 300 portals with unique tags, which have nothing to pair with, and 40 portals
        /// sharing 20 tags. It then compares the pairs formed and the median check time with the
        /// fix off and on. The test portals are destroyed in the finally block.
        /// </summary>
        private static void Portals(TestPilot.Check c)
        {
            var game = Game.instance;
            if (game == null || ZDOMan.instance == null || game.PortalPrefabHash.Count == 0)
            {
                c.Fail("no game or no portal prefab");
                return;
            }
            // The first registered portal prefab is used for every test portal.
            var hash = game.PortalPrefabHash[0];
            var lone = new List<ZDO>();
            var pairs = new List<ZDO>();
            try
            {
                for (var i = 0; i < 300; i++)
                {
                    // A 20-wide grid 12 units apart: i % 20 picks the column and i / 20 the row,
                    // so 300 portals fill 15 rows from 6000 to 6228 in x and 6000 to 6168 in z.
                    var z = ZDOMan.instance.CreateNewZDO(Far(6000f + (i % 20) * 12, 6000f + (i / 20) * 12), hash);
                    z.SetPrefab(hash);
                    z.Persistent = true;
                    z.Set(ZDOVars.s_tag, "mpstab_lone_" + i);
                    lone.Add(z);
                }
                for (var i = 0; i < 40; i++)
                {
                    var z = ZDOMan.instance.CreateNewZDO(Far(6400f + i * 12, 6400f), hash);
                    z.SetPrefab(hash);
                    z.Persistent = true;
                    // i / 2 gives neighbouring portals the same tag, for example i = 6 and 7 both
                    // get "mpstab_pair_3". This matches the neighbouring-index layout Paired
                    // expects.
                    z.Set(ZDOVars.s_tag, "mpstab_pair_" + (i / 2));
                    pairs.Add(z);
                }

                PilotKit.Cfg(W, "Fix slow portal pairing", false);
                // The first call forms the pairs. PassMs then times further calls with those pairs
                // already in place, and the fast mode is measured the same way after Unpair.
                game.ConnectPortals();
                var plain_paired = Paired(pairs);
                var plain_ms = PassMs(game, 5);

                Unpair(pairs);
                PilotKit.Cfg(W, "Fix slow portal pairing", true);
                game.ConnectPortals();
                var fast_paired = Paired(pairs);
                var fast_ms = PassMs(game, 5);

                // A lone portal with any connection means the fix paired something whose tag had
                // no partner.
                var stray = lone.Count(z => !z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());

                c.Put("portals", StabilityPortalPairing.LastPortals);
                c.Put("unpaired_test_portals", lone.Count);
                c.Put("pairs_formed_before", plain_paired);
                c.Put("pairs_formed_after", fast_paired);
                c.Put("check_ms_before", Ms(plain_ms));
                c.Put("check_ms_after", Ms(fast_ms));
                // 20 is the full count for 40 portals paired two by two.
                c.Expect(plain_paired == 20 && fast_paired == 20, "the test pairs did not all pair up in both modes");
                c.Expect(stray == 0, "a portal with no partner was paired");
                c.Expect(fast_ms < plain_ms, "the check was not faster with the fix on");
            }
            finally
            {
                // Runs even when the check throws, so the 340 test portals never stay in the world
                // and the switch is always off afterwards.
                PilotKit.Cfg(W, "Fix slow portal pairing", false);
                Gone(lone);
                Gone(pairs);
            }
        }

        /// <summary>
        /// Finds the object's sector as a zone chunk and looks in the dirty-chunk set for the
        /// current save state. With clear set, it removes the chunk and returns false; otherwise it
        /// returns whether the chunk is marked.
        /// </summary>
        private static bool Dirty(ZDOMan world, ZDO zdo, bool clear)
        {
            var all = (HashSet<ZoneSystem.ChunkIndex>[])DirtyChunks.GetValue(world);
            var state = Convert.ToInt32(SaveState.GetValue(world));
            var sector = ZoneSystem.GetZonesChunk(zdo.GetSectorIndex());
            if (clear)
            {
                all[state].Remove(sector);
                return false;
            }
            return all[state].Contains(sector);
        }

        /// <summary>
        /// A wall object is serialized into a package and read back into itself, standing in for
        /// data arriving from a player's game. Before each read its chunk's dirty mark is cleared,
        /// so the mark afterwards shows only whether the read set it. This is done with the fix off
        /// and then on.
        /// </summary>
        private static void PlayerChanges(TestPilot.Check c)
        {
            var world = ZDOMan.instance;
            if (world == null || DirtyChunks == null || SaveState == null)
            {
                c.Fail("the save bookkeeping fields are missing");
                return;
            }
            var zdo = Make(Far(-6000, 6000), "wood_wall");
            try
            {
                // Sets a value on the object so the package carries some data besides the object's
                // defaults.
                zdo.Set("mpstab_mark", 1);
                var pkg = new ZPackage();
                zdo.Serialize(pkg);

                PilotKit.Cfg(W, "Fix unsaved player changes", false);
                Dirty(world, zdo, true);
                // Rewinds the package so each Deserialize reads it from the start; without this
                // the second read would begin at the end of the data.
                pkg.SetPos(0);
                zdo.Deserialize(pkg);
                var marked_before = Dirty(world, zdo, false);

                PilotKit.Cfg(W, "Fix unsaved player changes", true);
                Dirty(world, zdo, true);
                pkg.SetPos(0);
                zdo.Deserialize(pkg);
                var marked_after = Dirty(world, zdo, false);

                var all = (HashSet<ZoneSystem.ChunkIndex>[])DirtyChunks.GetValue(world);
                c.Put("marked_before", marked_before);
                c.Put("marked_after", marked_after);
                // Adds up the chunk sets at indexes 0 and 1 of the dirty-chunk array to report how
                // many parts wait for a save.
                c.Put("parts_waiting_for_the_next_save", all[0].Count + all[1].Count);
                // The fix-off result is expected false. If the game marks the chunk by itself,
                // this Expect reports that the fix is no longer needed.
                c.Expect(!marked_before, "the game marked a change from a player's game by itself, so the fix is not needed any more");
                c.Expect(marked_after, "the fix did not mark a change from a player's game for the next save");

                var sw = Stopwatch.StartNew();
                // Times a ZNet.Save call with the arguments shown and reports it as sync_save_ms.
                ZNet.instance.Save(true, false, false);
                sw.Stop();
                c.Put("sync_save_ms", Ms(sw.Elapsed.TotalMilliseconds));
            }
            finally
            {
                PilotKit.Cfg(W, "Fix unsaved player changes", false);
                Gone(new[] { zdo });
            }
        }

        /// <summary>
        /// Returns 0 when there is no connection data, so callers treat 0 as a missing link number.
        /// </summary>
        private static int HashOf(ZDOID id, ZDOExtraData.ConnectionType type)
        {
            var data = ZDOExtraData.GetConnectionHashData(id, type);
            return data == null ? 0 : data.m_hash;
        }

        /// <summary>
        /// Links a spawner to a creature, then runs the link renumbering twice with the fix off and
        /// twice with it on. Without the fix both numbers must exist and differ. With the fix both
        /// must be equal, and the creature's side, read with the Spawned and Target flags combined,
        /// must carry the same number.
        /// </summary>
        private static void SpawnerLinks(TestPilot.Check c)
        {
            if (Regenerate == null || ZDOMan.instance == null)
            {
                c.Fail("the link numbering method is missing");
                return;
            }
            var spawner = Make(Far(-6000, -6000), "Spawner_Boar");
            var creature = Make(Far(-5000, -6000), "Boar");
            try
            {
                spawner.SetConnection(ZDOExtraData.ConnectionType.Spawned, creature.m_uid);

                PilotKit.Cfg(W, "Fix broken spawner links", false);
                Regenerate.Invoke(null, null);
                var first_ours = HashOf(spawner.m_uid, ZDOExtraData.ConnectionType.Spawned);
                Regenerate.Invoke(null, null);
                var second_ours = HashOf(spawner.m_uid, ZDOExtraData.ConnectionType.Spawned);

                PilotKit.Cfg(W, "Fix broken spawner links", true);
                // Only the first renumbering with the fix on is timed.
                var sw = Stopwatch.StartNew();
                Regenerate.Invoke(null, null);
                sw.Stop();
                var first_fixed = HashOf(spawner.m_uid, ZDOExtraData.ConnectionType.Spawned);
                Regenerate.Invoke(null, null);
                var second_fixed = HashOf(spawner.m_uid, ZDOExtraData.ConnectionType.Spawned);
                var creature_side = HashOf(creature.m_uid, ZDOExtraData.ConnectionType.Spawned | ZDOExtraData.ConnectionType.Target);

                c.Put("numbers_without_fix", first_ours + " then " + second_ours);
                c.Put("numbers_with_fix", first_fixed + " then " + second_fixed);
                c.Put("creature_number", creature_side);
                c.Put("links_kept", StabilitySpawnerLinks.Kept);
                c.Put("links_new", StabilitySpawnerLinks.Fresh);
                c.Put("numbering_ms", Ms(sw.Elapsed.TotalMilliseconds));
                c.Expect(first_ours != 0 && second_ours != 0 && first_ours != second_ours,
                    "the game kept the link number by itself, so the fix is not needed any more");
                c.Expect(first_fixed != 0 && first_fixed == second_fixed,
                    "the fix did not keep the link number from one save to the next");
                c.Expect(creature_side == second_fixed, "the creature's side of the link does not match the spawner's");
            }
            finally
            {
                PilotKit.Cfg(W, "Fix broken spawner links", false);
                Gone(new[] { spawner, creature });
            }
        }

        /// <summary>
        /// Two hand-made objects share one id and are admitted into a dictionary through
        /// StabilityDoubledObjects.Admit. With the fix off the second admit must throw
        /// ArgumentException, which the check catches and records. With the fix on both must go in,
        /// the first keeping the id and the second receiving a new one.
        /// </summary>
        private static void Doubled(TestPilot.Check c)
        {
            var id = new ZDOID(424242, 7);
            var first = new ZDO();
            var second = new ZDO();
            first.m_uid = id;
            second.m_uid = id;

            var loaded = new Dictionary<ZDOID, ZDO>();
            PilotKit.Cfg(W, "Fix doubled objects on load", false);
            StabilityDoubledObjects.Admit(loaded, id, first);
            var kept = false;
            try
            {
                StabilityDoubledObjects.Admit(loaded, id, second);
            }
            catch (ArgumentException)
            {
                kept = true;
            }

            // Emptied so the fix-on round starts from the same empty dictionary as the first
            // round.
            loaded.Clear();
            PilotKit.Cfg(W, "Fix doubled objects on load", true);
            StabilityDoubledObjects.Admit(loaded, id, first);
            StabilityDoubledObjects.Admit(loaded, id, second);
            PilotKit.Cfg(W, "Fix doubled objects on load", false);

            c.Put("adds_swapped_in_old_world_load", StabilityDoubledObjects.Swapped);
            c.Put("stopped_without_fix", kept);
            c.Put("objects_with_fix", loaded.Count);
            // Exactly three adds are expected to have been swapped in the world load path.
            c.Expect(StabilityDoubledObjects.Swapped == 3, "the old world load did not have its three adds swapped");
            c.Expect(kept, "the game no longer stops on a doubled id, so the fix is not needed any more");
            c.Expect(loaded.Count == 2 && second.m_uid != id && loaded[id] == first,
                "the doubled object did not get a new id");
        }

        /// <summary>
        /// Moves one creature across the map with the fix off and then back with it on, counting
        /// rechecks and long trips. It also checks that a half-unit step causes no recheck and that
        /// 1000 units counts as a long trip while 100 does not.
        /// </summary>
        private static void Ghosts(TestPilot.Check c)
        {
            var z = Make(Far(5000, -5000), "Boar");
            try
            {
                PilotKit.Cfg(W, "Fix teleport ghosts", false);
                var before_off = StabilityTeleportGhosts.Rechecked;
                z.InternalSetPosition(Far(-5000, 5000));
                // Counters are read as differences before and after each move, so totals from
                // earlier runs do not matter.
                var off = StabilityTeleportGhosts.Rechecked - before_off;

                PilotKit.Cfg(W, "Fix teleport ghosts", true);
                var before = StabilityTeleportGhosts.Rechecked;
                var trips = StabilityTeleportGhosts.LongTrips;
                z.InternalSetPosition(Far(5000, -5000));
                var rechecks = StabilityTeleportGhosts.Rechecked - before;
                var long_trips = StabilityTeleportGhosts.LongTrips - trips;

                before = StabilityTeleportGhosts.Rechecked;
                z.InternalSetPosition(Far(5000.5f, -5000));
                var small = StabilityTeleportGhosts.Rechecked - before;

                c.Put("rechecks_without_fix", off);
                c.Put("rechecks_with_fix", rechecks);
                c.Put("long_trips", long_trips);
                c.Put("rechecks_for_a_tiny_step", small);
                c.Expect(off == 0 && rechecks == 1 && long_trips == 1, "a long move was not checked again where it landed");
                c.Expect(small == 0, "a tiny step inside one zone was checked again");
                c.Expect(StabilityTeleportGhosts.LongTrip(Vector3.zero, Far(1000f, 0f))
                         && !StabilityTeleportGhosts.LongTrip(Vector3.zero, Far(100f, 0f)), "the long trip rule is wrong");
            }
            finally
            {
                PilotKit.Cfg(W, "Fix teleport ghosts", false);
                Gone(new[] { z });
            }
        }

        /// <summary>
        /// Builds nine-cell ground data for the merge tests. The operation count also sets
        /// LastPoint and LastRadius, so the two inputs differ there too. Raised cells get the given
        /// level, with smooth set to half of it; painted cells get the colour. For example,
        /// Ground(3, {2, 3}, -1, {4, 5}, blue) raises cells 2 and 3 to -1 with smooth -0.5.
        /// </summary>
        private static StabilityTerrainEdits.Ground Ground(int operations, int[] raised, float level, int[] painted, Color paint)
        {
            var g = new StabilityTerrainEdits.Ground
            {
                Version = 1, Operations = operations, LastPoint = Vector3.one * operations, LastRadius = operations,
                Raised = new bool[9], Level = new float[9], Smooth = new float[9], Painted = new bool[9], Paint = new Color[9]
            };
            foreach (var i in raised) { g.Raised[i] = true; g.Level[i] = level; g.Smooth[i] = level * 0.5f; }
            foreach (var i in painted) { g.Painted[i] = true; g.Paint[i] = paint; }
            return g;
        }

        /// <summary>
        /// Tests the terrain data first in memory, by write/read round trip and by both merge
        /// modes, then live. In the live part two compilers are put in one zone, the zone is
        /// flagged and ticked with the fix on, and the check verifies that one compiler holding
        /// both edit sets remains.
        /// </summary>
        private static IEnumerator Terrain(TestPilot.Check c)
        {
            // kept has 50 operations, raises cells 0 to 2 to level 2 and paints cell 4 red. newer
            // has 3 operations, raises cells 2 and 3 to -1 and paints cells 4 and 5 blue.
            var kept = Ground(50, new[] { 0, 1, 2 }, 2f, new[] { 4 }, Color.red);
            var newer = Ground(3, new[] { 2, 3 }, -1f, new[] { 4, 5 }, Color.blue);

            var data = StabilityTerrainEdits.Read(StabilityTerrainEdits.Write(kept));
            var round_trip = data != null && data.Operations == 50
                             && data.Raised.SequenceEqual(kept.Raised) && data.Level.SequenceEqual(kept.Level)
                             && data.Paint[4] == Color.red;

            int taken;
            var merged = StabilityTerrainEdits.Merge(kept, newer, true, out taken);
            // With newer winning, the raised cells are the union {0, 1, 2, 3}, which is 4 of them.
            // Cell 2 and cell 4 take newer's values, and the operation counts add up, 50 + 3 = 53.
            var keeps_both = merged != null && merged.Raised.Count(r => r) == 4 && merged.Level[0] == 2f && merged.Level[2] == -1f
                             && merged.Level[3] == -1f && merged.Paint[4] == Color.blue && merged.Paint[5] == Color.blue
                             && merged.Operations == 53;

            int same;
            var win = StabilityTerrainEdits.Merge(kept, newer, false, out same);
            // With no newer side, kept wins where both edited, so cell 2 stays at 2 and cell 4
            // stays red, while cell 3, edited only by newer, still arrives as -1.
            var other_wins = win != null && win.Level[2] == 2f && win.Level[3] == -1f && win.Paint[4] == Color.red;

            c.Put("round_trip", round_trip);
            c.Put("merged_points_taken", taken);
            c.Expect(round_trip, "terrain compiler data did not read back the same");
            c.Expect(keeps_both, "the merge lost an edit or the newer edit did not win");
            c.Expect(other_wins, "with no newer side the compiler with more edits did not win");

            var compiler_hash = StabilityTerrainEdits.CompilerHash;
            var world = ZDOMan.instance;
            if (compiler_hash == 0 || world == null)
            {
                c.Fail("the terrain compiler prefab was not found");
                yield break;
            }

            // Both compilers are placed at the same zone position, so they occupy one patch of
            // ground.
            var zone = new Vector2s(-90, 90);
            var spot = ZoneSystem.GetZonePos(zone);
            var first = world.CreateNewZDO(spot, compiler_hash);
            first.SetPrefab(compiler_hash);
            first.Persistent = true;
            first.Set(ZDOVars.s_TCData, StabilityTerrainEdits.Write(kept));
            var second = world.CreateNewZDO(spot, compiler_hash);
            second.SetPrefab(compiler_hash);
            second.Persistent = true;
            second.Set(ZDOVars.s_TCData, StabilityTerrainEdits.Write(newer));
            // Saw is given only the second compiler, the one that is later expected to be merged
            // away.
            StabilityTerrainEdits.Saw(second);
            var first_id = first.m_uid;
            var second_id = second.m_uid;

            PilotKit.Cfg(W, "Fix doubled terrain edits", true);
            var zones_before = StabilityTerrainEdits.MergedZones;
            StabilityTerrainEdits.Flag(zone);
            StabilityTerrainEdits.Tick();
            PilotKit.Cfg(W, "Fix doubled terrain edits", false);
            // The switch goes off right after one Tick, and a one-second wait follows before the
            // world is read back.
            yield return new WaitForSeconds(1f);

            var kept_zdo = world.GetZDO(first_id);
            var after = kept_zdo != null ? StabilityTerrainEdits.Read(kept_zdo.GetByteArray(ZDOVars.s_TCData)) : null;
            var second_gone = world.GetZDO(second_id) == null;
            var left = CompilersAt(world, zone, compiler_hash);

            c.Put("zones_merged", StabilityTerrainEdits.MergedZones - zones_before);
            c.Put("second_compiler_gone", second_gone);
            c.Put("compilers_left", left);
            c.Put("operations_after", after != null ? after.Operations : -1);
            c.Expect(StabilityTerrainEdits.MergedZones == zones_before + 1, "the doubled compilers were not merged");
            c.Expect(second_gone && left == 1, "the second compiler is still in the world");
            // 53 operations plus cell 3 at -1 and cell 0 at 2 shows the kept compiler holds both
            // edit sets.
            c.Expect(after != null && after.Operations == 53 && after.Level[3] == -1f && after.Level[0] == 2f,
                "the kept compiler does not hold both sets of edits");

            // Looks the ids up again, so it destroys whatever is still present, including the
            // second compiler if the merge left it.
            GoneById(world, new[] { first_id, second_id });
        }

        /// <summary>
        /// Counts only compiler prefabs among the objects ZdoSweep.Near gathers for the zone with a
        /// third argument of 0.
        /// </summary>
        private static int CompilersAt(ZDOMan world, Vector2s zone, int hash)
        {
            var found = new List<ZDO>();
            ZdoSweep.Near(world, zone, 0, found);
            return found.Count(z => z.GetPrefab() == hash);
        }

        private static void GoneById(ZDOMan world, IEnumerable<ZDOID> ids)
        {
            foreach (var id in ids)
            {
                var zdo = world.GetZDO(id);
                if (zdo == null) continue;
                zdo.SetOwner(ZDOMan.GetSessionID());
                world.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Builds the matchmaking answer type by reflection with Activator. It checks that an
        /// answer with no lobby list, and a null answer, both count as half answers, while one with
        /// a list does not. It also checks that the join-code success handler carries a finalizer
        /// declared by StabilityJoinCode.
        /// </summary>
        private static void JoinCode(TestPilot.Check c)
        {
            var results = AccessTools.TypeByName("PlayFab.MultiplayerModels.FindLobbiesResult");
            if (results == null)
            {
                c.Fail("the PlayFab answer type is missing");
                return;
            }
            var answer = Activator.CreateInstance(results);
            var field = AccessTools.Field(results, "Lobbies");
            // The lobby list may be a field or a property; the property is looked up only when no
            // field was found.
            var property = field == null ? AccessTools.Property(results, "Lobbies") : null;

            var saw_gap_null = StabilityJoinCode.HalfAnswer(answer);
            var saw_no_answer = StabilityJoinCode.HalfAnswer(null);

            var saw_full_answer = false;
            var list_type = field != null ? field.FieldType : property != null ? property.PropertyType : null;
            if (list_type != null)
            {
                // An empty list is enough here, as the rule under test is about the list being
                // absent, not about its contents.
                var list = Activator.CreateInstance(list_type);
                if (field != null) field.SetValue(answer, list);
                else property.SetValue(answer, list, null);
                saw_full_answer = !StabilityJoinCode.HalfAnswer(answer);
            }

            var guarded = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess"));
            var has_own_guard = guarded != null && guarded.Finalizers.Any(p => p.PatchMethod.DeclaringType == typeof(StabilityJoinCode));

            c.Put("half_answer_seen", saw_gap_null && saw_no_answer);
            c.Put("full_answer_passes", saw_full_answer);
            c.Put("check_guarded", has_own_guard);
            c.Expect(saw_gap_null && saw_no_answer, "an answer with no lobby list was not seen as half an answer");
            c.Expect(saw_full_answer, "a full answer was held back");
            c.Expect(has_own_guard, "the join code check has no guard against breaking");
            // The code rule is expected to switch between 9 and 10: NewCodeNext(9) false,
            // NewCodeNext(10) true.
            c.Expect(!StabilityJoinCode.NewCodeNext(9) && StabilityJoinCode.NewCodeNext(10), "the new code rule is wrong");
        }

        /// <summary>
        /// Drives ShouldRedirect with a fixed set of inputs. Only gone and old_knows must redirect.
        /// fixed_after differs from gone only in its last flag, someone_else only in its fifth.
        /// not_a_turn passes a second number equal to the third, and no_keeper a second number
        /// equal to the first. The check also confirms the routing methods carry prefixes from
        /// StabilityStationItems.
        /// </summary>
        private static void Stations(TestPilot.Check c)
        {
            var gone = StabilityStationItems.ShouldRedirect(5, 6, 1, true, true, true, true);
            var old_knows = StabilityStationItems.ShouldRedirect(5, 6, 1, true, true, false, false);
            var fixed_after = StabilityStationItems.ShouldRedirect(5, 6, 1, true, true, true, false);
            var someone_else = StabilityStationItems.ShouldRedirect(5, 6, 1, true, false, true, true);
            var not_a_turn = StabilityStationItems.ShouldRedirect(5, 1, 1, true, true, true, true);
            var no_keeper = StabilityStationItems.ShouldRedirect(5, 5, 1, true, true, true, true);

            var routed = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"));
            var handled = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"));
            var patched = routed != null
                          && routed.Prefixes.Any(p => p.PatchMethod.DeclaringType == typeof(StabilityStationItems))
                          && handled != null
                          && handled.Prefixes.Any(p => p.PatchMethod.DeclaringType == typeof(StabilityStationItems));

            c.Put("redirects_when_the_old_keeper_knows", gone);
            c.Put("redirects_when_the_old_keeper_left", old_knows);
            c.Put("leaves_it_when_the_old_keeper_still_thinks_it_keeps", !fixed_after);
            c.Put("routing_patched", patched);
            c.Expect(gone && old_knows, "a request that would be dropped is not sent on");
            c.Expect(!fixed_after && !someone_else && !not_a_turn && !no_keeper, "a request is sent on when the game would have handled it");
            // Item-taking calls (adding ore and fuel) must be recognised by their stable hashes,
            // while the open request must not.
            c.Expect(StabilityStationItems.IsStationCall("RPC_AddOre".GetStableHashCode())
                     && StabilityStationItems.IsStationCall("RPC_AddFuel".GetStableHashCode())
                     && !StabilityStationItems.IsStationCall("RequestOpen".GetStableHashCode()), "the station calls are not the ones that take items");
            c.Expect(patched, "the routing is not patched");
        }

        /// <summary>
        /// Shared between Count and Spam: _seen counts matching log messages, and _marker is the
        /// text being matched. A null marker stops counting so unrelated lines between runs are
        /// ignored.
        /// </summary>
        private static int _seen;
        private static string _marker;

        /// <summary>
        /// Log callback; counts a message only when it contains the current marker, compared
        /// ordinally.
        /// </summary>
        private static void Count(string text, string stack, LogType type)
        {
            if (_marker != null && text != null && text.IndexOf(_marker, StringComparison.Ordinal) >= 0) _seen++;
        }

        /// <summary>
        /// Resets the counter, logs the line the given number of times as a warning or a plain
        /// line, and returns how many of those reached the log callback. The marker is the whole
        /// line, so only these messages are counted.
        /// </summary>
        private static int Spam(string line, int times, bool warning)
        {
            _seen = 0;
            _marker = line;
            for (var i = 0; i < times; i++)
            {
                if (warning) ZLog.LogWarning(line);
                else ZLog.Log(line);
            }
            _marker = null;
            return _seen;
        }

        /// <summary>
        /// Logs three kinds of repeated lines with the fix off and on, plus one ordinary line. Each
        /// round uses its own suffix (1 or 2), so lines from the first round cannot be confused
        /// with those of the second. With the fix on, 200 failed-send lines must show once, 50
        /// missing-prefab lines once, the chest lines not at all, and the ordinary line all 3
        /// times.
        /// </summary>
        private static void LogSpam(TestPilot.Check c)
        {
            Application.logMessageReceived += Count;
            try
            {
                PilotKit.Cfg(W, "Fix log spam", false);
                var before_send = Spam("Failed to send data k_EResultLimitExceeded mpstab1", 200, false);
                var before_missing = Spam("Missing prefab hash: mpstab_gone1", 50, true);
                var before_chest = Spam("Player 1 wants to open mpstab_chest1   im: 2", 20, false);

                PilotKit.Cfg(W, "Fix log spam", true);
                var after_send = Spam("Failed to send data k_EResultLimitExceeded mpstab2", 200, false);
                var after_missing = Spam("Missing prefab hash: mpstab_gone2", 50, true);
                var after_chest = Spam("Player 1 wants to open mpstab_chest2   im: 2", 20, false);
                var other = Spam("mpstab plain line that stays", 3, false);

                c.Put("failed_send_lines_before", before_send);
                c.Put("failed_send_lines_after", after_send);
                c.Put("missing_prefab_lines_before", before_missing);
                c.Put("missing_prefab_lines_after", after_missing);
                c.Put("chest_lines_before", before_chest);
                c.Put("chest_lines_after", after_chest);
                c.Expect(before_send == 200 && before_missing == 50 && before_chest == 20, "with the fix off some lines were already held back");
                c.Expect(after_send == 1 && after_missing == 1 && after_chest == 0, "with the fix on the repeated lines were not held back");
                c.Expect(other == 3, "an ordinary game line was held back");
            }
            finally
            {
                // Unsubscribing in finally keeps Count from staying attached to the global log
                // event after the check, even if it throws.
                Application.logMessageReceived -= Count;
                _marker = null;
                PilotKit.Cfg(W, "Fix log spam", false);
            }
        }

        /// <summary>
        /// Runs only while the step-aside setting is on. For each fix it turns the switch on,
        /// pretends the matching other mod is loaded, and expects the fix to read as aside and off.
        /// It then ends the pretence and expects the fix to read as on again.
        /// </summary>
        private static void StandDown(TestPilot.Check c)
        {
            if (Plugin.StepAsideForOtherMods == null || !Plugin.StepAsideForOtherMods.Value)
            {
                c.Skip("Step aside for other mods is off");
                return;
            }
            // Must keep the same order as StabilityFixes.Keys and StabilityFixes.Aside, because
            // index i ties a value, its key and its step-aside rule together.
            var values = new[]
            {
                StabilityFixes.HourlyCleanup, StabilityFixes.LeavePause, StabilityFixes.PortalPairing,
                StabilityFixes.PlayerChanges, StabilityFixes.SpawnerLinks, StabilityFixes.DoubledObjects,
                StabilityFixes.TeleportGhosts, StabilityFixes.TerrainEdits, StabilityFixes.JoinCode,
                StabilityFixes.StationItems, StabilityFixes.LogSpam
            };
            var failed = new List<string>();
            for (var i = 0; i < StabilityFixes.Aside.Length; i++)
            {
                var rule = StabilityFixes.Aside[i];
                var key = StabilityFixes.Keys[i];
                PilotKit.Cfg(W, key, true);
                var on = values[i].Value;
                StepAside.PretendFor(rule.Id, true);
                var stood_down = StepAside.IsAside(W + "/" + key) && !values[i].Value;
                StepAside.PretendFor(rule.Id, false);
                var back = values[i].Value;
                PilotKit.Cfg(W, key, false);
                // A rule also fails unless it names exactly one key and that key is this fix's
                // "section/key" path.
                if (!on || !stood_down || !back || rule.Keys.Length != 1 || rule.Keys[0] != W + "/" + key)
                    failed.Add(rule.Id);
            }
            c.Put("rules", StabilityFixes.Aside.Length);
            c.Put("failed", string.Join(",", failed));
            c.Expect(failed.Count == 0, "these fixes did not sit out for a mod that does the same: " + string.Join(", ", failed));
        }
    }
}
