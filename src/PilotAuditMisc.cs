/*
 * Registers five pilot suites that drive the game and record what they find through a check's Put,
 * Expect, Note and Skip calls. The suites cover raids and the tally's lines about them, minimap
 * exploration at two radius settings, bow drawing standing and crouched, and rival outfits. Raid
 * audits place the player with Land and Go, start an event with Begin, then let Finish push it to
 * its end and compare RaidTally.LastLine with the line read before. A Harmony prefix on
 * Player.SetControls reads the static _hold and _move flags, which Draw turns on for its sampling
 * loop and clears afterwards. The static Made list carries spawned pieces from building to
 * clean-up within one audit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Audits run in the pilot track: raid reports, world exploration, bow
    /// drawing, and rival clothes.
    /// </summary>
    [HarmonyPatch]
    internal static class PilotAuditMisc
    {
        /// <summary>
        /// Maps each suite name to its coroutine by key assignment, so calling this again replaces
        /// the same five entries instead of adding duplicates.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["raidtally"] = Raids;
            TestPilot.Suites["raidtallyjoin"] = RaidsJoin;
            TestPilot.Suites["explore"] = Explore;
            TestPilot.Suites["bowcrouch"] = BowCrouch;
            TestPilot.Suites["rivalwear"] = Rivals;
        }

        /// <summary>
        /// When true, the SetControls prefix forces the attack held for the local player on every
        /// call. Only Draw sets it, and it clears it after sampling; left on, it would keep the bow
        /// drawn through every later audit.
        /// </summary>
        static bool _hold;
        /// <summary>
        /// When true, the prefix replaces the local player's move direction with forward. Draw sets
        /// it only for the sneaking walk and clears it together with _hold.
        /// </summary>
        static bool _move;

        /// <summary>Holds the attack and, when asked, walks forward, so a draw can start and be kept.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static void Hold(Player __instance, ref Vector3 movedir, ref bool attackHold)
        {
            // Only the local player's controls are changed; any other Player passing through
            // SetControls keeps its input.
            if (__instance != Player.m_localPlayer) return;
            if (_hold) attackHold = true;
            // The direction is replaced rather than added to, so any real input is overridden
            // while the flag is on.
            if (_move) movedir = Vector3.forward;
        }

        // ---------------------------------------------------------------- camera

        static string ShotDir()
        {
            // The folder sits beside the output directory, at OutDir/../shots/audit-misc, resolved
            // to an absolute path. CreateDirectory does nothing when the folder already exists, so
            // calling this before every capture is harmless.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "audit-misc"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Takes a pose through the dev5 shot helper.</summary>
        static IEnumerator Shot(string name, TestPilot.Check c)
        {
            // The whole pose and capture is left to PilotDev5.Shot, so shots taken here land
            // wherever that helper writes them, not in ShotDir.
            yield return PilotDev5.Shot(name, c);
        }

        /// <summary>
        /// Writes a screen capture to the shot folder and puts its path in the
        /// report, or "(not written)" when no file came out.
        /// </summary>
        static IEnumerator ScreenShot(string name, TestPilot.Check c)
        {
            // The capture is requested only after the current frame has rendered.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is found by its assembly-qualified name through reflection. If the
            // type or the method is not found, the null-conditional calls skip the capture and the
            // report then reads "(not written)".
            var cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { path });
            // The file is checked after a fixed 1.5 s of real time, which does not stretch when
            // game time is slowed or paused.
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("screen_" + name, File.Exists(path) ? path : "(not written)");
        }

        // ----------------------------------------------------------- test ground

        /// <summary>
        /// A spot in the meadows or the black forest, well above sea level, with
        /// all eight neighbours thirty metres out above the water and close to
        /// its height.
        /// </summary>
        static Vector3 Land(Vector3 near, float least, float most, float apartFrom = 0f, Vector3 other = default)
        {
            // Failure is signalled by Vector3.zero, and every caller compares against it.
            WorldGenerator wg = WorldGenerator.instance;
            // Falls back to 30 as sea level when the zone system is not up.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Up to 2000 random tries. Each one picks a bearing from 0 to 360 degrees and a
            // distance between least and most from near.
            for (int tries = 0; tries < 2000; tries++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f);
                float step = UnityEngine.Random.Range(least, most);
                // Rotating forward around the vertical axis puts the spot on a ring around near.
                // For example, near at the origin, angle 90 and step 500 give a point 500 m out,
                // with y left at near's height until a spot is accepted.
                Vector3 spot = near + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * step;
                // Only when apartFrom is positive are spots closer than that in XZ to other
                // dropped; the default of 0 turns the check off.
                if (apartFrom > 0f && Utils.DistanceXZ(spot, other) < apartFrom) continue;
                Heightmap.Biome biome = wg.GetBiome(spot);
                if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest) continue;
                float here = wg.GetHeight(spot.x, spot.z);
                // The centre must be at least 4 m above sea. With sea at 30, a height of 33.9 is
                // dropped and 34.1 passes.
                if (here < sea + 4f) continue;
                // Every neighbour above the water too, so the ring is land.
                bool all = true;
                // The loop stops at the first neighbour that fails, because all turns false.
                for (int i = 0; i < 8 && all; i++)
                {
                    // Eight points at 45 degree steps, each 30 m from the spot.
                    Vector3 n = spot + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 30f;
                    float h = wg.GetHeight(n.x, n.z);
                    // A neighbour passes when it is over sea + 2 and within 8 m of the centre
                    // height. With the centre at 40 and sea at 30, neighbours at 48 or at 31 both
                    // fail.
                    all = h > sea + 2f && Mathf.Abs(h - here) < 8f;
                }
                if (all)
                {
                    // The returned height is one metre above the generated terrain height at the
                    // spot.
                    spot.y = here + 1f;
                    return spot;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Teleports the player and waits for the teleport to finish and the target zone to load,
        /// then records where the player ended up.
        /// </summary>
        static IEnumerator Go(Vector3 to, TestPilot.Check c, string label)
        {
            Player p = PilotKit.Me;
            p.TeleportTo(to, p.transform.rotation, true);
            // One second passes first, before IsTeleporting is polled.
            yield return new WaitForSeconds(1f);
            // Polls every 0.5 s for at most 60 s. On timeout it carries on anyway, so the recorded
            // position shows whether the player really arrived.
            for (float w = 0; w < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(to)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // Let the zone build.
            yield return new WaitForSeconds(3f);
            // Position as whole metres in x, y, z order.
            c.Put("at_" + label, Mathf.RoundToInt(p.transform.position.x) + ", " + Mathf.RoundToInt(p.transform.position.y) + ", " + Mathf.RoundToInt(p.transform.position.z));
        }

        /// <summary>
        /// Returns army_eikthyr when the event system has it. Otherwise it returns the first event
        /// that is enabled, only happens near a base and has at least one spawn entry. It returns
        /// an empty string when none qualify, and Begin passes that on unchanged.
        /// </summary>
        static string RaidName()
        {
            RandEventSystem rs = RandEventSystem.instance;
            if (rs.HaveEvent("army_eikthyr")) return "army_eikthyr";
            foreach (RandomEvent e in rs.m_events)
                if (e != null && e.m_enabled && e.m_nearBaseOnly && e.m_spawn != null && e.m_spawn.Count > 0) return e.m_name;
            return "";
        }

        /// <summary>
        /// Starts the named event at a point and returns the event that is current afterwards, or
        /// null, which callers report as "did not start".
        /// </summary>
        static RandomEvent Begin(string name, Vector3 at)
        {
            RandEventSystem rs = RandEventSystem.instance;
            rs.SetRandomEventByName(name, at);
            RandomEvent ev = rs.GetCurrentRandomEvent();
            // Moves the event clock just past its spawner delay so spawning starts at once. For
            // example, a delay of 10 sets the time to 10.5.
            if (ev != null) ev.m_time = ev.m_spawnerDelay + 0.5f;
            return ev;
        }

        /// <summary>
        /// Ends the current raid, waits for the tally, and records either the tally's new line or
        /// what the tally's watch saw when it wrote none.
        /// </summary>
        static IEnumerator Finish(TestPilot.Check c, string label)
        {
            RandEventSystem rs = RandEventSystem.instance;
            RandomEvent ev = rs.GetCurrentRandomEvent();
            // Sets the clock to half a second before the end, keeping it if it is already later.
            // For example, with a duration of 120 and a time of 11, the time becomes 119.5.
            if (ev != null) ev.m_time = Mathf.Max(ev.m_time, ev.m_duration - 0.5f);
            // Waits in half-second steps, for up to 15 s, for the event to clear.
            for (float w = 0; w < 15f && rs.GetCurrentRandomEvent() != null; w += 0.5f) yield return new WaitForSeconds(0.5f);
            c.Put("ended_" + label, rs.GetCurrentRandomEvent() == null);

            // The watch and the last line are read before any manual stop, so a line written
            // because of the stop still counts as new below.
            RaidTally.Watch watchRef = RaidTally.Current;
            string before = RaidTally.LastLine;
            if (rs.GetCurrentRandomEvent() != null)
            {
                // Stop it by hand so one raid never spills into the next audit.
                c.Put("stopped_" + label, "the raid waits while nobody stands in its reach, so it was stopped by hand");
                // Only reached when the event outlasted the wait above.
                rs.ResetRandomEvent();
            }
            // Gives the tally 3.5 s to write its line after the event ends.
            yield return new WaitForSeconds(3.5f);
            // Only when a watch existed and no new line appeared. It lists each object the watch
            // saw, with its prefab name ("gone" when the ZDO or prefab is missing) and its XZ
            // distance in metres from the watch position.
            if (watchRef != null && RaidTally.LastLine == before)
            {
                // No line was written, so say what the tally saw.
                List<string> seen = new List<string>();
                foreach (ZDOID id in watchRef.Seen)
                {
                    ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    GameObject g = z != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                    seen.Add((g != null ? g.name : "gone") + (z != null ? " " + Mathf.RoundToInt(Utils.DistanceXZ(z.GetPosition(), watchRef.Pos)) + " m" : ""));
                }
                // Shows only the first 12 seen objects, followed by the tally's own rendering of
                // the watch.
                c.Put("watch_" + label, "raiders " + RaidTally.Raiders(watchRef) + ", spawned " + watchRef.Spawned + ", seen " + string.Join(", ", seen.Take(12).ToArray()) + " | " + RaidTally.Line(watchRef));
            }
            else if (watchRef == null)
                c.Put("watch_" + label, "the tally never watched this raid");
        }

        // --------------------------------------------------------------- raid line

        static IEnumerator Raids(TestPilot t)
        {
            // The seven raid checks run one after another. Each starts a fresh event, so each
            // relies on the one before having been ended by Finish.
            yield return t.Run("raidtally", "normal spot: raiders come and no tally line", c => RaidNormal(c), 150f);
            yield return t.Run("raidtally", "raid far away: tally says too far", c => RaidFar(c), 120f);
            yield return t.Run("raidtally", "player in a dungeon: tally says dungeon", c => RaidDungeon(c), 150f);
            yield return t.Run("raidtally", "big base: tally says the base keeps them out", c => RaidBase(c), 200f);
            yield return t.Run("raidtally", "settlement raid by hand away from a village", c => RaidSettlement(c), 120f);
            yield return t.Run("raidtally", "Early biomes leaves a siege empty", c => RaidEarly(c), 150f);
            yield return t.Run("raidtally", "boss count does not flap with the local player gone", c => Bosses(c), 30f);
        }

        /// <summary>
        /// A raid at ordinary open ground should draw raiders and leave the tally silent.
        /// </summary>
        static IEnumerator RaidNormal(TestPilot.Check c)
        {
            PilotDev5.Day();
            Player p = PilotKit.Me;
            // A fresh spot 200 to 800 m from where the player stands.
            Vector3 spot = Land(p.transform.position, 200f, 800f);
            if (!c.Expect(spot != Vector3.zero, "found no open land")) yield break;
            yield return Go(spot, c, "normal");

            string name = RaidName();
            c.Put("raid", name);
            string before = RaidTally.LastLine;
            // The raid is centred where the player actually arrived, not on the requested spot.
            RandomEvent ev = Begin(name, p.transform.position);
            if (!c.Expect(ev != null, "the raid did not start")) yield break;
            c.Put("range", ev.m_eventRange);

            int raiders = 0;
            // Polls once a second, for up to 60 s, until the tally's current watch counts at least
            // one raider.
            for (float w = 0; w < 60f && raiders == 0; w += 1f)
            {
                yield return new WaitForSeconds(1f);
                raiders = RaidTally.Current != null ? RaidTally.Raiders(RaidTally.Current) : 0;
            }
            c.Put("raiders_seen", raiders);
            // With no raider, dumps the event and spawner conditions so the report shows which
            // rule kept them away.
            if (raiders == 0) Spawns(c, p.transform.position);

            yield return new WaitForSeconds(3f);
            yield return Shot("raid_normal", c);
            yield return Finish(c, "normal");
            // Both expectations are checked only after Finish, so the raid is over and any tally
            // line has had time to appear.
            c.Expect(raiders > 0, "no raider came at a normal spot");
            c.Expect(RaidTally.LastLine == before, "a tally line was written although raiders came: " + RaidTally.LastLine);

            // Works on a copy of the character list while removing every creature flagged as an
            // event creature, so none walk into later checks.
            foreach (Character ch in Character.GetAllCharacters().ToList())
            {
                MonsterAI ai = ch != null ? ch.GetComponent<MonsterAI>() : null;
                if (ai != null && ai.IsEventCreature()) PilotKit.Remove(ch.gameObject);
            }
        }

        /// <summary>
        /// Why no raider came: the active event's numbers, the ground under the
        /// player, and the current spawners as the game sees them.
        /// </summary>
        static void Spawns(TestPilot.Check c, Vector3 at)
        {
            // The current spawners and the active event are read as the game holds them at this
            // moment.
            RandEventSystem rs = RandEventSystem.instance;
            List<SpawnSystem.SpawnData> spawners = rs.GetCurrentSpawners();
            RandomEvent ev = rs.GetActiveEvent();
            c.Put("active_event", ev != null ? ev.m_name + " time " + PilotKit.F(ev.m_time) + " delay " + PilotKit.F(ev.m_spawnerDelay) : "none");
            c.Put("env", EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "?");
            c.Put("day", EnvMan.IsDay());
            Vector3 g = at;
            ZoneSystem.instance.GetGroundData(ref g, out Vector3 n, out Heightmap.Biome b, out Heightmap.BiomeArea a, out Heightmap _);
            // The altitude here is height minus a fixed 30, not the zone system's water level that
            // Land reads.
            c.Put("ground_here", b + " " + a + " altitude " + PilotKit.F(g.y - 30f) + " tilt " + PilotKit.F(Vector3.Angle(n, Vector3.up)) + " forest " + WorldGenerator.InForest(g) + " from centre " + Mathf.RoundToInt(Utils.LengthXZ(g)));
            // One line per spawner with all its conditions, so each can be read against
            // ground_here.
            List<string> lines = new List<string>();
            if (spawners != null)
                foreach (SpawnSystem.SpawnData s in spawners)
                {
                    // Null entries are skipped, so the line count can be lower than the list's
                    // count.
                    if (s == null) continue;
                    lines.Add((s.m_prefab != null ? s.m_prefab.name : "none") + " on " + s.m_enabled + " biome " + s.m_biome + " area " + s.m_biomeArea + " max " + s.m_maxSpawned + " every " + PilotKit.F(s.m_spawnInterval) + " chance " + PilotKit.F(s.m_spawnChance) + " day " + s.m_spawnAtDay + " night " + s.m_spawnAtNight + " key " + s.m_requiredGlobalKey + " envs " + s.m_requiredEnvironments.Count + " alt " + PilotKit.F(s.m_minAltitude) + ".." + PilotKit.F(s.m_maxAltitude) + " tilt " + PilotKit.F(s.m_minTilt) + ".." + PilotKit.F(s.m_maxTilt) + " forest " + s.m_inForest + "/" + s.m_outsideForest + " centre " + PilotKit.F(s.m_minDistanceFromCenter) + ".." + PilotKit.F(s.m_maxDistanceFromCenter) + " event " + s.m_requiredPersistentEvent);
                }
            // "null" marks a missing spawner list, as distinct from an empty one.
            c.Put("spawn_list", spawners == null ? "null" : string.Join(" | ", lines.ToArray()));
        }

        /// <summary>
        /// A raid started 400 m east of the player, along world X, should end with the tally saying
        /// it was too far.
        /// </summary>
        static IEnumerator RaidFar(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            string name = RaidName();
            string before = RaidTally.LastLine;
            string waveBefore = SiegeWatch.LastWave;
            Vector3 far = p.transform.position + new Vector3(400f, 0f, 0f);
            RandomEvent ev = Begin(name, far);
            if (!c.Expect(ev != null, "the raid did not start")) yield break;
            // Ten seconds of spawning time; Begin has already skipped the spawner delay.
            yield return new WaitForSeconds(10f);
            yield return Finish(c, "far");
            string line = RaidTally.LastLine;
            c.Put("tally", line);
            c.Put("siege_wave", SiegeWatch.LastWave != waveBefore ? SiegeWatch.LastWave : "(no new wave line)");
            // The check needs both a new line and the phrase in it; an unchanged old line that
            // happens to say "too far" fails.
            c.Expect(line != before && line.Contains("too far"), "the tally did not say too far");
        }

        /// <summary>
        /// Pieces spawned by the dungeon and base audits. It is cleared before building and again
        /// after every piece is removed. Because it is static and shared, two of those audits must
        /// not build at the same time.
        /// </summary>
        static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>
        /// The player stands on a platform 4000 m up while the raid is centred on the ground below,
        /// and the tally is expected to report the player as inside a dungeon.
        /// </summary>
        static IEnumerator RaidDungeon(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 ground = p.transform.position;
            // Same x and z as the player, at a height of 4000.
            Vector3 floor = new Vector3(ground.x, 4000f, ground.z);
            Made.Clear();
            // A floor high in the air, stone where it can be had and wood otherwise.
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                {
                    // A 5 by 5 grid at 2 m steps, 25 pieces centred on the point. Stone is tried
                    // first, and wood is used only when the stone spawn returns null.
                    GameObject f = PilotKit.Spawn("stone_floor_2x2", floor + new Vector3(x * 2f, 0f, z * 2f), 1)
                        ?? PilotKit.Spawn("wood_floor", floor + new Vector3(x * 2f, 0f, z * 2f), 1);
                    if (f != null) Made.Add(f);
                }
            c.Put("floor_pieces", Made.Count);
            yield return new WaitForSeconds(1f);
            // Lands the player 1.5 m above the platform.
            p.TeleportTo(floor + Vector3.up * 1.5f, p.transform.rotation, false);
            yield return new WaitForSeconds(4f);
            c.Put("player_y", p.transform.position.y);

            string name = RaidName();
            string before = RaidTally.LastLine;
            string waveBefore = SiegeWatch.LastWave;
            // Only the player's height differs from a normal raid; the event point is the ground
            // spot the player started from.
            RandomEvent ev = Begin(name, new Vector3(ground.x, ground.y, ground.z));
            if (!c.Expect(ev != null, "the raid did not start"))
            {
                // A failed start still brings the player down and removes the platform before
                // leaving, the same clean-up the end of the audit does.
                p.TeleportTo(ground + Vector3.up, p.transform.rotation, false);
                yield return new WaitForSeconds(4f);
                foreach (GameObject o in Made) PilotKit.Remove(o);
                Made.Clear();
                yield break;
            }
            yield return new WaitForSeconds(10f);
            c.Put("player_y_after", p.transform.position.y);
            yield return Finish(c, "dungeon");
            string line = RaidTally.LastLine;
            c.Put("tally", line);
            c.Put("siege_wave", SiegeWatch.LastWave != waveBefore ? SiegeWatch.LastWave : "(no new wave line)");
            c.Expect(line != before && line.Contains("inside a dungeon"), "the tally did not say dungeon");

            // The player is brought down before the floor is removed.
            p.TeleportTo(ground + Vector3.up, p.transform.rotation, false);
            yield return new WaitForSeconds(4f);
            foreach (GameObject o in Made) PilotKit.Remove(o);
            Made.Clear();
        }

        /// <summary>
        /// A ring of workbenches around a fresh spot should put the player inside a base. The tally
        /// is expected to blame the base unless the siege reports that it brought the raiders
        /// straight in.
        /// </summary>
        static IEnumerator RaidBase(TestPilot.Check c)
        {
            PilotDev5.Day();
            Player p = PilotKit.Me;
            // 600 to 1200 m out, farther than the normal raid's range.
            Vector3 spot = Land(p.transform.position, 600f, 1200f);
            if (!c.Expect(spot != Vector3.zero, "found no open land")) yield break;
            yield return Go(spot, c, "base");
            Vector3 home = p.transform.position;
            Made.Clear();
            // A plate of workbenches, so the area reads the player as inside it.
            for (float x = -100f; x <= 100f; x += 16f)
                for (float z = -100f; z <= 100f; z += 16f)
                {
                    // The loop walks a 13 by 13 grid of points at 16 m steps from -100 to 100. It
                    // keeps only points between 6 and 105 m from home: (96, 32) is 101.2 m and
                    // kept, (96, 48) is 107.3 m and dropped, and (0, 0) is dropped.
                    if (x * x + z * z > 105f * 105f || x * x + z * z < 6f * 6f) continue;
                    Vector3 pos = home + new Vector3(x, 0f, z);
                    // Each bench is set 0.1 m above the ground height that ServerFar.Ground gives.
                    pos.y = ServerFar.Ground(pos) + 0.1f;
                    GameObject g = PilotKit.Spawn("piece_workbench", pos, 1);
                    if (g != null) Made.Add(g);
                }
            c.Put("benches", Made.Count);
            yield return new WaitForSeconds(3f);
            int inside = 0;
            // Forty samples at 9 degree steps, at 40 + i metres, so they spiral out from 40 to 79
            // m. It counts how many fall in a player base area.
            for (int i = 0; i < 40; i++)
            {
                Vector3 around = home + Quaternion.Euler(0f, i * 9f, 0f) * Vector3.forward * (40f + i);
                if (EffectArea.IsPointInsideArea(around, EffectArea.Type.PlayerBase, 0f) != null) inside++;
            }
            c.Put("ring_inside_base_of_40", inside);
            // A ward of its own, and whether it makes a base area.
            GameObject ward = PilotKit.Spawn("guard_stone", home + new Vector3(3f, 0f, 3f), 1);
            // One second for the ward to set up before its area is tested.
            yield return new WaitForSeconds(1f);
            if (ward != null)
            {
                c.Put("ward_makes_base", EffectArea.IsPointInsideArea(ward.transform.position + Vector3.up * 0.5f, EffectArea.Type.PlayerBase, 0f) != null);
                // The types of every effect area on the ward, inactive children included.
                c.Put("ward_areas", string.Join(",", ward.GetComponentsInChildren<EffectArea>(true).Select(a => a.m_type.ToString()).ToArray()));
                // The ward goes into Made so it is removed with the benches.
                Made.Add(ward);
            }
            yield return Shot("raid_base", c);

            string name = RaidName();
            string before = RaidTally.LastLine;
            string waveBefore = SiegeWatch.LastWave;
            RandomEvent ev = Begin(name, home);
            if (!c.Expect(ev != null, "the raid did not start")) yield break;
            yield return new WaitForSeconds(20f);
            // -1 means there was no watch at all, as distinct from a watch that counted zero.
            int raiders = RaidTally.Current != null ? RaidTally.Raiders(RaidTally.Current) : -1;
            c.Put("raiders_seen", raiders);
            yield return Finish(c, "base");
            string line = RaidTally.LastLine;
            // Empty when no new wave line appeared, so both Contains tests below fail and the
            // tally is expected to blame the base.
            string wave = SiegeWatch.LastWave != waveBefore ? SiegeWatch.LastWave : "";
            c.Put("tally", line);
            c.Put("siege_wave", wave.Length > 0 ? wave : "(no new wave line)");
            // When the siege brought the raiders straight in, raiders came and
            // no tally line is owed.
            if (wave.Contains("inside a base") && wave.Contains("Brought"))
            {
                c.Note("Upgraded sieges found every spot around the player inside the base and brought the raiders straight in, so raiders came and no tally line is due");
                c.Expect(line == before, "a tally line was written although the siege brought the raiders in: " + line);
            }
            else
                c.Expect(line != before && line.Contains("base"), "the tally did not blame the base");

            foreach (GameObject o in Made) PilotKit.Remove(o);
            Made.Clear();
        }

        /// <summary>
        /// A settlement raid started by hand at the player's position should end with the tally
        /// saying it was away from a village.
        /// </summary>
        static IEnumerator RaidSettlement(TestPilot.Check c)
        {
            // Takes the first registered event whose name SettlementSiege.IsOurs accepts, or null
            // when there is none.
            string name = RandEventSystem.instance.m_events.Where(e => e != null && SettlementSiege.IsOurs(e.m_name)).Select(e => e.m_name).FirstOrDefault();
            c.Put("settlement_event", name ?? "(none)");
            // Having none is a skip, not a failure.
            if (string.IsNullOrEmpty(name)) { c.Skip("no settlement raid is registered with these settings"); yield break; }
            string before = RaidTally.LastLine;
            RandomEvent ev = Begin(name, PilotKit.Me.transform.position);
            if (!c.Expect(ev != null, "the settlement raid did not start")) yield break;
            yield return new WaitForSeconds(8f);
            yield return Finish(c, "settlement");
            string line = RaidTally.LastLine;
            c.Put("tally", line);
            c.Expect(line != before && line.Contains("village"), "the tally did not say it was away from a village");
        }

        /// <summary>
        /// Starts the Ashen Host siege and, when it comes up with no spawners, expects the tally to
        /// name Early biomes.
        /// </summary>
        static IEnumerator RaidEarly(TestPilot.Check c)
        {
            RandEventSystem rs = RandEventSystem.instance;
            // Without the siege in the raid list there is nothing to test here.
            if (!rs.HaveEvent("mp_siege_ashen_host"))
            {
                // Both settings are read to tell the two reasons for absence apart. With both on,
                // a missing siege is the expected outcome and only a note is written; otherwise
                // the check is skipped.
                bool early = EarlyBiomes.Enabled != null && EarlyBiomes.Enabled.Value;
                bool named = Sieges.On && Sieges.FactionSieges != null && Sieges.FactionSieges.Value;
                c.Put("early_on", early);
                c.Put("faction_sieges_on", named);
                if (early && named)
                {
                    c.Note("Early biomes stay early took the Ashen Host siege off the raid list, since nobody in it is from a land whose boss has fallen");
                    yield break;
                }
                c.Skip("the Ashen Host siege is not registered (needs Upgraded sieges and Faction sieges on)");
                yield break;
            }
            c.Put("early_on", EarlyBiomes.Enabled != null && EarlyBiomes.Enabled.Value);
            // The boss count is recorded only as context for the result.
            int beaten = Sieges.BossesBeaten();
            c.Put("bosses", beaten);
            string before = RaidTally.LastLine;
            RandomEvent ev = Begin("mp_siege_ashen_host", PilotKit.Me.transform.position);
            if (!c.Expect(ev != null, "the siege did not start")) yield break;
            yield return new WaitForSeconds(10f);
            // Ten seconds after Begin, a non-empty spawner list means some raider kinds were kept,
            // so the siege was not empty.
            List<SpawnSystem.SpawnData> now = rs.GetCurrentSpawners();
            c.Put("spawners_now", now == null ? "null" : now.Count.ToString());
            if (now != null && now.Count > 0)
            {
                // The raid went ahead, so no Early biomes line is owed.
                yield return Finish(c, "early");
                c.Note("Early biomes kept " + now.Count + " raider kind(s) from lands whose boss has fallen, so the siege was not empty and no Early biomes line is due");
                yield break;
            }
            // Only an empty siege reaches the Early biomes expectation.
            yield return Finish(c, "early");
            string line = RaidTally.LastLine;
            c.Put("tally", line);
            c.Expect(line != before && line.Contains("Early biomes"), "the tally did not name Early biomes");
        }

        /// <summary>
        /// The boss count the sieges work from has to be the world's, with the
        /// local player present or gone.
        /// </summary>
        static IEnumerator Bosses(TestPilot.Check c)
        {
            // Remembers whether the key was already set, then sets it so that at least one boss
            // counts as beaten.
            bool hadKey = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            yield return new WaitForSeconds(1f);
            // The count is read once with the local player present and once with it removed, and
            // both are compared with the world's own count.
            int clear = Sieges.BossesBeaten();
            int world = BossProgress.WorldCount();
            bool bypassBefore = BossProgress.Bypass;
            c.Put("with_player", clear);
            c.Put("world_count", world);

            Player saved = Player.m_localPlayer;
            // Nulls the local player only for the one call. The finally block puts it back even if
            // BossesBeaten throws, because every later audit reads the local player.
            Player.m_localPlayer = null;
            int gone;
            try
            {
                gone = Sieges.BossesBeaten();
            }
            finally
            {
                Player.m_localPlayer = saved;
            }
            c.Put("without_player", gone);
            // Checks that BossesBeaten leaves the Bypass flag as it found it.
            c.Put("bypass_restored", BossProgress.Bypass == bypassBefore);
            // Requires at least 1 because the key was set above, so a count of 0 matches nothing.
            c.Expect(clear == world && gone == world && clear >= 1, "the boss count flapped: " + clear + " with the player, " + gone + " without, world " + world);
            // The key is removed only if it was absent at the start, so a world that already had
            // it keeps it.
            if (!hadKey) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
        }

        // -------------------------------------------------- raid line, two players

        static IEnumerator RaidsJoin(TestPilot t)
        {
            // The single check for a two-player setup, where the server owns the raid and the
            // client writes the tally.
            yield return t.Run("raidtally", "dedicated: raid started by hand, then the player walks away", c => JoinFar(c), 150f);
        }

        /// <summary>
        /// On a dedicated world: the raid is started with a command, the player
        /// walks far away, and the client tally has to say it was too far.
        /// </summary>
        static IEnumerator JoinFar(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 home = p.transform.position;
            string before = RaidTally.LastLine;
            // The raid is started through a SiegeWatch command rather than Begin, then the client
            // polls every 0.5 s, for up to 20 s, to see it.
            SiegeWatch.Command(new[] { "start", "army_eikthyr" });
            RandomEvent ev = null;
            for (float w = 0; w < 20f && ev == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                ev = RandEventSystem.instance.GetCurrentRandomEvent();
            }
            if (!c.Expect(ev != null, "the server never started the raid")) yield break;
            c.Put("raid_at", Mathf.RoundToInt(ev.m_pos.x) + ", " + Mathf.RoundToInt(ev.m_pos.z));
            // A spot 500 to 900 m from home, for the client to walk far from the raid.
            Vector3 away = Land(home, 500f, 900f);
            yield return Go(away, c, "away");
            // Records the XZ distance between the player and the raid centre, for reading the "too
            // far" result.
            c.Put("apart", Mathf.RoundToInt(Utils.DistanceXZ(p.transform.position, ev.m_pos)));
            // Waits out the raid's spawner delay plus 12 s, because a command-started raid keeps
            // its full delay.
            yield return new WaitForSeconds(ev.m_spawnerDelay + 12f);
            // Stops the raid, waits up to 20 s for it to clear, then waits 4 s for the client
            // tally's line.
            SiegeWatch.Command(new[] { "stop" });
            for (float w = 0; w < 20f && RandEventSystem.instance.GetCurrentRandomEvent() != null; w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(4f);
            string line = RaidTally.LastLine;
            c.Put("tally", line);
            c.Expect(line != before && line.Contains("too far"), "the client tally did not say too far");
            // Returns the player home whether or not the check passed.
            yield return Go(home, c, "home");
        }

        // ---------------------------------------------------------------- explore

        static IEnumerator Explore(TestPilot t)
        {
            // A single check comparing the explore radius at settings 1 and 6.
            yield return t.Run("explore", "radius 1 then 6 on land", c => ExploreWide(c), 200f);
        }

        /// <summary>
        /// Counts the set bits in the minimap's private m_explored array, read through Traverse. It
        /// returns -1 when the field is missing, so a difference of two counts means something only
        /// when both reads succeed.
        /// </summary>
        static int Explored()
        {
            System.Collections.BitArray seen = Traverse.Create(Minimap.instance).Field("m_explored").GetValue<System.Collections.BitArray>();
            if (seen == null) return -1;
            int n = 0;
            for (int i = 0; i < seen.Length; i++) if (seen[i]) n++;
            return n;
        }

        /// <summary>
        /// A cloned snapshot, so later exploring does not change the copy that Disc compares
        /// against.
        /// </summary>
        static System.Collections.BitArray Seen()
        {
            System.Collections.BitArray seen = Traverse.Create(Minimap.instance).Field("m_explored").GetValue<System.Collections.BitArray>();
            return seen == null ? null : (System.Collections.BitArray)seen.Clone();
        }

        /// <summary>
        /// Of the pixels inside a disc around a spot, how many there are, how
        /// many were unexplored before, and how many of those were explored after.
        /// </summary>
        static void Disc(System.Collections.BitArray before, System.Collections.BitArray after, Vector3 at, float radius, out int total, out int fresh, out int got)
        {
            // All three counts stay 0 when either snapshot or the minimap is missing.
            total = 0; fresh = 0; got = 0;
            Minimap map = Minimap.instance;
            if (before == null || after == null || map == null) return;
            // The bit index is row * size + column, with the world origin at the texture's centre
            // pixel.
            int size = map.m_textureSize;
            int half = size / 2;
            // World metres to pixels, shifted by half the texture. For example, with a size of
            // 2048, a pixel size of 64 and x at 640, the column is 640 / 64 + 1024 = 1034.
            int cx = Mathf.RoundToInt(at.x / map.m_pixelSize + half);
            int cz = Mathf.RoundToInt(at.z / map.m_pixelSize + half);
            // The radius is floored to whole pixels: 250 m at 64 m per pixel gives 3, not 3.9.
            int r = Mathf.FloorToInt(radius / map.m_pixelSize);
            for (int dz = cz - r; dz <= cz + r; dz++)
                for (int dx = cx - r; dx <= cx + r; dx++)
                {
                    // Skips pixels that are off the texture or outside the circle of radius r
                    // around the centre pixel.
                    if (dx < 0 || dz < 0 || dx >= size || dz >= size || (dx - cx) * (dx - cx) + (dz - cz) * (dz - cz) > r * r) continue;
                    int i = dz * size + dx;
                    // Skips indexes past the end of either snapshot.
                    if (i >= before.Length || i >= after.Length) continue;
                    total++;
                    // Pixels already explored count only toward total. Fresh ones were dark
                    // before, and got are the fresh ones that are lit after.
                    if (before[i]) continue;
                    fresh++;
                    if (after[i]) got++;
                }
        }

        /// <summary>
        /// Of up to ten land spots in a range, the one with the least ground
        /// already explored around it, and that share.
        /// </summary>
        static Vector3 Freshest(Vector3 near, float least, float most, float radius, out float seenShare)
        {
            Vector3 best = Vector3.zero;
            seenShare = 1f;
            // One snapshot serves every try. Passing it as both before and after leaves only total
            // and fresh meaningful.
            System.Collections.BitArray seen = Seen();
            for (int tries = 0; tries < 10; tries++)
            {
                Vector3 spot = Land(near, least, most);
                if (spot == Vector3.zero) continue;
                Disc(seen, seen, spot, radius, out int total, out int fresh, out int _);
                // The share of the disc already explored. 200 fresh pixels out of 1000 gives 0.8,
                // and an empty disc counts as fully seen.
                float share = total > 0 ? 1f - fresh / (float)total : 1f;
                // The first spot found is always taken, then any later one with a lower share.
                if (best == Vector3.zero || share < seenShare) { best = spot; seenShare = share; }
                // Stops early once a spot is less than 5% explored.
                if (share < 0.05f) break;
            }
            // Zero when all ten Land calls failed.
            return best;
        }

        /// <summary>
        /// The land explore radius at settings 1 and 6, each measured on fresh
        /// ground: the radius the minimap uses, the pixels newly explored, and
        /// how much of the disc around the player was uncovered.
        /// </summary>
        static IEnumerator ExploreWide(TestPilot.Check c)
        {
            PilotDev5.Day();
            Player p = PilotKit.Me;
            Minimap map = Minimap.instance;
            c.Put("game_radius", map.m_exploreRadius);
            c.Put("pixel_size", map.m_pixelSize);
            // The setting's accepted range as text, or empty when it has none.
            c.Put("range_max", Plugin.Settings[new ConfigDefinition("6 - World", "Explore radius on land")].Description.AcceptableValues?.ToDescriptionString() ?? "");

            // Spot a is 1500 to 2500 m from the player, and b is 900 to 1100 m from a. With 250 m
            // discs, the two discs cannot overlap.
            Vector3 a = Freshest(p.transform.position, 1500f, 2500f, 250f, out float seen1);
            Vector3 b = Freshest(a, 900f, 1100f, 250f, out float seen2);
            c.Put("explored_before_at_1", seen1.ToString("0.00"));
            c.Put("explored_before_at_6", seen2.ToString("0.00"));
            if (!c.Expect(a != Vector3.zero && b != Vector3.zero, "found no open land")) yield break;
            // The multiplier from the exploration skill bonus, used in the expected ratio below.
            float explorer = 1f + ExplorationSkill.RadiusBonus();
            c.Put("explorer_skill_times", explorer);
            // The old value is kept so it can be restored at the end.
            object radiusWas = PilotKit.CfgGet("6 - World", "Explore radius on land");
            c.Put("setting_before", radiusWas);

            // Radius 1.
            PilotKit.Cfg("6 - World", "Explore radius on land", 1f);
            yield return new WaitForSeconds(1f);
            int before = Explored();
            // The snapshot is taken before the teleport, so everything lit around a counts as new.
            System.Collections.BitArray was = Seen();
            yield return Go(a, c, "one");
            // Six seconds at the spot for the minimap to explore.
            yield return new WaitForSeconds(6f);
            int one = Explored() - before;
            float radiusOne = map.m_exploreRadius;
            float sightOne = ExplorationSkill.SightFactor(p);
            // The disc is taken at 90% of the radius the minimap reports.
            Disc(was, Seen(), p.transform.position, radiusOne * 0.9f, out int totalOne, out int freshOne, out int gotOne);
            c.Put("radius_at_1", radiusOne);
            c.Put("sight_at_1", sightOne);
            c.Put("pixels_at_1", one);
            c.Put("disc_at_1", totalOne + " in the disc, " + freshOne + " unexplored before, " + gotOne + " of those uncovered");

            // Radius 6.
            PilotKit.Cfg("6 - World", "Explore radius on land", 6f);
            c.Put("setting_now", PilotKit.CfgGet("6 - World", "Explore radius on land"));
            // The plugin's own value after the change, showing whether it followed the config
            // entry.
            c.Put("synced_now", Plugin.ExploreRadiusLand.Value);
            yield return new WaitForSeconds(1f);
            before = Explored();
            was = Seen();
            yield return Go(b, c, "six");
            yield return new WaitForSeconds(6f);
            // New pixels at b, counted the same way as at a.
            int six = Explored() - before;
            float radiusSix = map.m_exploreRadius;
            float sightSix = ExplorationSkill.SightFactor(p);
            Disc(was, Seen(), p.transform.position, radiusSix * 0.9f, out int totalSix, out int freshSix, out int gotSix);
            c.Put("radius_at_6", radiusSix);
            c.Put("sight_at_6", sightSix);
            c.Put("pixels_at_6", six);
            c.Put("disc_at_6", totalSix + " in the disc, " + freshSix + " unexplored before, " + gotSix + " of those uncovered");

            // Each radius is scaled by skill and sight, and capped at 15. With a skill factor of
            // 1.2 and sight of 1 for both, the ratio is 7.2 / 1.2 = 6. With a skill factor of 3,
            // it is 15 / 3 = 5.
            float ratioWanted = Mathf.Min(6f * explorer * sightSix, 15f) / Mathf.Min(explorer * sightOne, 15f);
            // The divisor is floored at 0.01 to avoid dividing by zero.
            c.Put("radius_ratio", (radiusSix / Mathf.Max(radiusOne, 0.01f)).ToString("0.00"));
            c.Put("radius_ratio_wanted", ratioWanted.ToString("0.00"));
            c.Put("ratio", one > 0 ? (six / (float)one).ToString("0.0") : "n/a");
            // Allows 8% below the expected ratio.
            c.Expect(radiusSix >= radiusOne * ratioWanted * 0.92f,
                "the explore radius did not grow six times once light, weather, height and trees were taken out: "
                + PilotKit.F(radiusOne) + " m at sight " + PilotKit.F(sightOne) + ", "
                + PilotKit.F(radiusSix) + " m at sight " + PilotKit.F(sightSix));
            // At least 95% of the pixels that were dark inside the disc must now be lit, using
            // integers. For example, 200 fresh pixels need 190 or more lit.
            c.Expect(freshOne == 0 || gotOne * 100 >= freshOne * 95, "radius 1 left " + (freshOne - gotOne) + " of " + freshOne + " unexplored pixels in its reach dark");
            c.Expect(freshSix == 0 || gotSix * 100 >= freshSix * 95, "radius 6 left " + (freshSix - gotSix) + " of " + freshSix + " unexplored pixels in its reach dark");
            if (freshSix < totalSix / 2)
                c.Note("more than half of the radius 6 ground was explored before this run, so the new pixel count is smaller than the disc");

            // Opens the large map with zoom and offset set through private fields, so both spots
            // can be in one picture.
            map.SetMapMode(Minimap.MapMode.Large);
            Traverse.Create(map).Field("m_largeZoom").SetValue(0.35f);
            Traverse.Create(map).Field("m_mapOffset").SetValue((a - b) * 0.5f);
            yield return new WaitForSeconds(2f);
            yield return ScreenShot("explore_map_radius1_and_6", c);
            map.SetMapMode(Minimap.MapMode.Small);
            // Restores the old setting, or 1 when none was read.
            PilotKit.Cfg("6 - World", "Explore radius on land", radiusWas ?? 1f);
        }

        // ----------------------------------------------------------------- bow

        static IEnumerator BowCrouch(TestPilot t)
        {
            // The first run uses whatever the settings are now.
            yield return t.Run("bowcrouch", "bow draw standing and crouched, settings as configured", c => Draws(c, "configured"), 120f);
            // When the crouch setting was off, run again with the archery settings on.
            object stamina = PilotKit.CfgGet("4 - Combat", "Stay crouched while drawing a bow");
            // The second run happens only when the crouch setting reads as a bool that is false;
            // any other value ends the suite here.
            if (!(stamina is bool was) || was) yield break;
            PilotKit.Cfg("4 - Combat", "Stay crouched while drawing a bow", true);
            PilotKit.Cfg("4 - Combat", "Bow strength", true);
            PilotKit.Cfg("4 - Combat", "Bow draw speed multiplier", 1.5f);
            PilotKit.Cfg("4 - Combat", "Walk while drawing a bow", true);
            PilotKit.Cfg("4 - Combat", "Hunting steadies the bow", true);
            PilotKit.Cfg("4 - Combat", "Weapon readout draw bar", true);
            PilotKit.Cfg("2 - Player", "Smaller body when crouching", true);
            yield return new WaitForSeconds(2f);
            yield return t.Run("bowcrouch", "bow draw standing and crouched, archery settings on", c => Draws(c, "archery_on"), 120f);
        }

        static IEnumerator Draws(TestPilot.Check c, string label)
        {
            // Set down on open dry ground and given nothing of his own.
            yield return PilotDev5.OnLand(c);
            // PilotDev5.OnLand has placed the pilot by this point, and the water check below
            // confirms it worked.
            Player p = PilotKit.Me;
            c.Put("in_water", p.InWater());
            if (!c.Expect(!p.IsSwimming() && !p.InWater(), "the pilot is still in water, where the bow stays on the back and the crouch is dropped by the game, so the draw cannot be measured here")) yield break;
            // Empties the bag and, through reflection, sets the coin wallet to 0. If the Set
            // method is not found, the wallet is left as it was.
            PilotKit.ClearBag();
            c.Put("wallet_coins_before", CoinWallet.Held(p));
            AccessTools.Method(typeof(CoinWallet), "Set", null, null)?.Invoke(null, new object[] { p, 0 });
            ItemDrop.ItemData bow = PilotKit.Give("BowFineWood", 1, 1);
            ItemDrop.ItemData arrows = PilotKit.Give("ArrowWood", 100, 1);
            // One frame for the given items to settle.
            yield return null;
            // Encumbrance drains stamina while walking, so he has to be under it.
            c.Put("carry", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
            c.Put("encumbered", p.IsEncumbered());
            if (!c.Expect(!p.IsEncumbered(), "the pilot is still over his carry weight after the bag and wallet were emptied, and the game drains stamina for that while walking, so the sneak cost cannot be measured")) yield break;
            if (!c.Expect(bow != null && arrows != null, "no bow or arrows")) yield break;
            p.EquipItem(bow);
            p.EquipItem(arrows);
            yield return new WaitForSeconds(1.5f);
            // Records every setting that shapes the draws, for reading the results.
            foreach (string what in new[] { "Stay crouched while drawing a bow", "Bow strength", "Bow draw speed multiplier", "Bow draw stamina multiplier", "Walk while drawing a bow", "Hunting steadies the bow" })
                c.Put("cfg_" + what, PilotKit.CfgGet("4 - Combat", what));
            c.Put("cfg_Smaller body when crouching", PilotKit.CfgGet("2 - Player", "Smaller body when crouching"));
            c.Put("bow_state", bow.m_shared.m_attack.m_drawAnimationState);
            c.Put("sneak_skill", p.GetSkillLevel(Skills.SkillType.Sneak));

            // Standing first and then crouched, both without walking.
            yield return Draw(c, label + "_stand", false, false);
            yield return Draw(c, label + "_crouch", true, false);
            // The stored value is compared with the text "True", the way a true bool was written
            // by Put.
            c.Expect(c.Data.TryGetValue(label + "_stand_drawn", out var asStanding) && asStanding == "True", "the standing draw never reached the draw pose");
            c.Expect(c.Data.TryGetValue(label + "_crouch_drawn", out var asCrouched) && asCrouched == "True", "the crouched draw never reached the draw pose");
            // The sneaking walk runs only when the crouch setting is a bool that is true.
            if (!(PilotKit.CfgGet("4 - Combat", "Stay crouched while drawing a bow") is bool crouchOn) || !crouchOn) yield break;

            // A sneaking walk with the bow drawn and the draw itself free, so
            // whatever stamina is paid is the sneak drain.
            object drain = PilotKit.CfgGet("4 - Combat", "Bow draw stamina multiplier");
            // Setting the draw stamina multiplier to 0 makes the draw itself free, so any stamina
            // lost comes from sneaking.
            PilotKit.Cfg("4 - Combat", "Bow draw stamina multiplier", 0f);
            yield return new WaitForSeconds(1f);
            yield return Draw(c, label + "_sneak", true, true);
            // Restores the old multiplier, or 1 when it was not read as a float.
            PilotKit.Cfg("4 - Combat", "Bow draw stamina multiplier", drain is float drainWas ? drainWas : 1f);
            // Reads the stored start and lowest stamina back as invariant-culture floats. A
            // missing or unparsable value becomes 0.
            float sneakStart = c.Data.TryGetValue(label + "_sneak_stamina_before", out string startText) && float.TryParse(startText, NumberStyles.Float, CultureInfo.InvariantCulture, out float startValue) ? startValue : 0f;
            float sneakLeast = c.Data.TryGetValue(label + "_sneak_stamina_least", out string leastText) && float.TryParse(leastText, NumberStyles.Float, CultureInfo.InvariantCulture, out float leastValue) ? leastValue : 0f;
            string moved = c.Data.TryGetValue(label + "_sneak_moved", out string movedText) ? movedText : "";
            c.Put(label + "_sneak_stamina_paid", sneakStart - sneakLeast);
            c.Expect(moved == "True", "the pilot did not walk while sneaking with the bow drawn, so the sneak cost could not be measured");
            // Allows at most 1 stamina paid over the whole walk.
            c.Expect(sneakStart - sneakLeast <= 1f, "sneaking with the bow drawn paid " + PilotKit.F(sneakStart - sneakLeast) + " stamina on a free draw, the sneak drain the game never charges while a bow is drawn, which empties the bar, drops the crouch and stops the draw");
        }

        /// <summary>
        /// Reads the player's private m_animator, falling back to the first Animator in the
        /// player's children.
        /// </summary>
        static Animator Body(Player p)
        {
            return Traverse.Create(p).Field("m_animator").GetValue<Animator>() ?? p.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// One entry per layer, as "layer:clipA+clipB@weight", listing only the clips playing at a
        /// weight above 0.05.
        /// </summary>
        static string Clips(Animator anim)
        {
            List<string> playing = new List<string>();
            for (int l = 0; l < anim.layerCount; l++)
            {
                var info = anim.GetCurrentAnimatorClipInfo(l);
                string clip = string.Join("+", info.Where(x => x.clip != null && x.weight > 0.05f).Select(x => x.clip.name).ToArray());
                playing.Add(l + ":" + clip + "@" + anim.GetLayerWeight(l).ToString("0.0"));
            }
            return string.Join(" ", playing.ToArray());
        }

        static IEnumerator Draw(TestPilot.Check c, string tag, bool crouch, bool move)
        {
            Player p = PilotKit.Me;
            // Fills stamina first, so the lowest value sampled reflects only this draw.
            p.AddStamina(p.GetMaxStamina());
            Traverse crouched = Traverse.Create(p).Field("m_crouchToggled");
            // The crouch toggle is set directly on the private field instead of through input.
            crouched.SetValue(crouch);
            yield return new WaitForSeconds(2f);
            Animator anim = Body(p);
            // The name of the equipped weapon's draw animation parameter. When it is empty, aims
            // stays false, so drawn can never be set.
            string state = p.GetCurrentWeapon()?.m_shared?.m_attack?.m_drawAnimationState ?? "";
            c.Put(tag + "_crouch_bool_before", anim.GetBool("crouching"));
            c.Put(tag + "_is_crouching_before", p.IsCrouching());
            c.Put(tag + "_toggle_before", crouched.GetValue<bool>());
            c.Put(tag + "_stamina_before", p.GetStamina());
            // The lowest stamina seen, starting from the full value.
            float leastStamina = p.GetStamina();
            bool toggleLost = false;
            c.Put(tag + "_clips_before", Clips(anim));

            Vector3 start = p.transform.position;
            GameCamera cam = GameCamera.instance;
            Camera eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            // From here on, the SetControls prefix holds the attack, and walks forward too when
            // move is set.
            _hold = true;
            _move = move;
            bool drawn = false, sneaked = false;
            float most = 0f;
            List<string> seen = new List<string>();
            // Fourteen samples 0.15 s apart, about 2.1 s, plus whatever time the shot takes.
            for (int i = 0; i < 14; i++)
            {
                yield return new WaitForSeconds(0.15f);
                bool aims = state.Length > 0 && anim.GetBool(state);
                float draw = p.GetAttackDrawPercentage();
                most = Mathf.Max(most, draw);
                // Drawn once the draw state is on and either the draw is full
                // or a bow clip is playing at weight.
                string clips = Clips(anim);
                // A draw of 0.6 counts when a clip with "bow" in its name is playing; a full draw
                // of 0.95 or more counts without one. Either way, the draw parameter must be on.
                drawn |= aims && (draw >= 0.95f || clips.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0);
                sneaked |= p.IsSneaking();
                leastStamina = Mathf.Min(leastStamina, p.GetStamina());
                bool here = crouched.GetValue<bool>();
                // A lost toggle is recorded only in crouch runs.
                toggleLost |= crouch && !here;
                seen.Add(i + ") draw " + draw.ToString("0.00") + " aim " + aims + " crouchbool " + anim.GetBool("crouching") + " toggle " + here + " sneaking " + p.IsSneaking() + " stamina " + p.GetStamina().ToString("0.0") + " " + clips);
                // At the tenth sample the game camera is switched off and placed beside the
                // player, then switched back on after the shot.
                if (i == 9 && eye != null)
                {
                    // Beside the player, looking back at him.
                    if (cam != null) cam.enabled = false;
                    // The focus is one metre above the player's feet.
                    Vector3 focus = p.transform.position + Vector3.up * 1.0f;
                    eye.transform.position = focus + p.transform.right * 2.6f + p.transform.forward * 1.2f + Vector3.up * 0.2f;
                    eye.transform.LookAt(focus);
                    yield return Shot(tag, c);
                    if (cam != null) cam.enabled = true;
                }
            }
            c.Put(tag + "_frames", string.Join(" | ", seen.ToArray()));
            c.Put(tag + "_most_draw", most);
            c.Put(tag + "_drawn", drawn);
            c.Put(tag + "_is_drawing", p.IsDrawingBow());
            c.Put(tag + "_sneaked", sneaked);
            // A straight-line distance from start to end, not the path walked.
            c.Put(tag + "_walked_m", Vector3.Distance(start, p.transform.position));
            // Less than a metre of movement is not a walk.
            c.Put(tag + "_moved", move && Vector3.Distance(start, p.transform.position) > 1f);
            // The flags are cleared before the 1.5 s wait, so the attack is released and the shot
            // can fire.
            _hold = false;
            _move = false;
            yield return new WaitForSeconds(1.5f);

            bool a = crouched.GetValue<bool>();
            c.Put(tag + "_toggle_after", a);
            c.Put(tag + "_crouch_bool_after", anim.GetBool("crouching"));
            c.Put(tag + "_is_crouching_after", p.IsCrouching());
            c.Put(tag + "_stamina_least", leastStamina);
            c.Put(tag + "_stamina_after", p.GetStamina());
            c.Put(tag + "_toggle_lost_while_drawing", toggleLost);
            // Only a draw that never ran out of stamina is asked to hold the crouch.
            if (crouch && leastStamina > 0f)
                c.Expect(a, "the crouch was dropped by the shot while stamina never ran out");
            // Crouch is reset, so the next draw starts from the state it sets itself.
            crouched.SetValue(false);
            yield return new WaitForSeconds(1f);
        }

        // ---------------------------------------------------------------- rival wear

        static IEnumerator Rivals(TestPilot t)
        {
            // One check covering both the outfits and what a rival drops.
            yield return t.Run("rivalwear", "rivals of every tier wear clothes and drop none", c => RivalRow(c), 240f);
        }

        static IEnumerator RivalRow(TestPilot.Check c)
        {
            PilotDev5.Day();
            Player p = PilotKit.Me;
            // The Lodge types are found by name. If either is missing, its method stays null and
            // the check stops.
            var questFolk = AccessTools.TypeByName("CysaRa.Lodge.QuestFolk");
            var rivalWear = AccessTools.TypeByName("CysaRa.Lodge.RivalWear");
            var spawn = questFolk != null ? AccessTools.Method(questFolk, "SpawnRival") : null;
            var ids = rivalWear != null ? AccessTools.Method(rivalWear, "For") : null;
            if (!c.Expect(spawn != null && ids != null, "the Lodge rival code is not loaded")) yield break;

            // Every piece every outfit names has to be in the game.
            List<string> unknown = new List<string>();
            // Covers 2 standings, 4 ids and 7 tiers, 56 outfit lists in all. Empty strings are
            // empty slots, and each unknown piece is listed once.
            foreach (string holding in new[] { "holder", "outlaw" })
                foreach (string id in new[] { "thorgils", "svala", "illugi", "kolfinna" })
                    for (int tier = 1; tier <= 7; tier++)
                        foreach (string piece in (string[])ids.Invoke(null, new object[] { id, holding, tier }))
                            if (piece.Length > 0 && ObjectDB.instance.GetItemPrefab(piece) == null && !unknown.Contains(piece)) unknown.Add(piece);
            c.Put("unknown_items", string.Join(",", unknown.ToArray()));
            c.Expect(unknown.Count == 0, "some rival clothes are not in this game: " + string.Join(",", unknown.ToArray()));

            // Three parallel arrays indexed together. Seven holders step through tiers 1 to 7, and
            // the eighth is the outlaw "utlagi" at tier 3, an id the outfit loop above does not
            // cover.
            string[] sims = { "thorgils", "svala", "illugi", "kolfinna", "thorgils", "svala", "illugi", "utlagi" };
            string[] ranks = { "holder", "holder", "holder", "holder", "holder", "holder", "holder", "outlaw" };
            int[] tiers = { 1, 2, 3, 4, 5, 6, 7, 3 };
            List<Character> made = new List<Character>();
            Vector3 front = p.transform.position + p.transform.forward * 7f;
            for (int i = 0; i < sims.Length; i++)
            {
                // Rivals stand 1.6 m apart, centred on the spot 7 m ahead. Index 0 sits 5.6 m to
                // the left and index 7 sits 5.6 m to the right.
                Vector3 at = front + p.transform.right * ((i - 3.5f) * 1.6f);
                // The spawn method's result is cast to Character; any other result counts as not
                // raised.
                Character c2 = spawn.Invoke(null, new object[] { sims[i], ranks[i], at, "pilot", 1f, tiers[i] }) as Character;
                c.Expect(c2 != null, "rival " + sims[i] + " tier " + tiers[i] + " was not raised");
                if (c2 != null)
                {
                    made.Add(c2);
                    // Held in place for the pictures.
                    BaseAI ai = c2.GetComponent<BaseAI>();
                    // Turning off the AI keeps the rival in place for the pictures.
                    if (ai != null) ai.enabled = false;
                }
            }
            // Four seconds for the outfits to be applied and shown.
            yield return new WaitForSeconds(4f);

            for (int i = 0; i < made.Count; i++)
            {
                Character q = made[i];
                ZDO z = q.GetComponent<ZNetView>().GetZDO();
                // The chest and leg values in the ZDO are item ids looked up as prefabs in
                // ObjectDB; a lookup that fails is reported by its raw number.
                int ch = z.GetInt(ZDOVars.s_chestItem, 0);
                int le = z.GetInt(ZDOVars.s_legItem, 0);
                GameObject ico = ObjectDB.instance.GetItemPrefab(ch);
                GameObject ile = ObjectDB.instance.GetItemPrefab(le);
                Humanoid h = q as Humanoid;
                // Counts equipable items in the inventory that are not weapons or shields, meaning
                // armour that could drop. The count is -1 when the rival is not a Humanoid.
                int bag = h != null ? h.GetInventory().GetAllItems().Count(x => x.IsEquipable() && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) : -1;
                VisEquipment vis = q.GetComponent<VisEquipment>();
                // The chest model instances are read from VisEquipment's private list; the count
                // is -1 when that list is missing.
                List<GameObject> shown = vis != null ? Traverse.Create(vis).Field("m_chestItemInstances").GetValue<List<GameObject>>() : null;
                string tag = "rival_" + i + "_" + sims[i] + "_t" + tiers[i];
                c.Put(tag, "wear " + z.GetString("MPL_RivalWear", "") + ", chest " + (ico != null ? ico.name : ch.ToString()) + ", legs " + (ile != null ? ile.name : le.ToString())
                    + ", helmet " + z.GetInt(ZDOVars.s_helmetItem, 0) + ", cape " + z.GetInt(ZDOVars.s_shoulderItem, 0) + ", armour in bag " + bag + ", chest shown " + (shown?.Count ?? -1)
                    + ", body armour " + (h != null ? h.GetBodyArmor() : -1f));
                c.Expect(ico != null && ile != null, tag + " wears no chest or legs");
                c.Expect(bag == 0, tag + " carries armour that could drop");
                c.Expect(shown != null && shown.Count > 0, tag + " shows no chest model");
            }

            // From a distance and low, so the whole row is in frame.
            GameCamera cam = GameCamera.instance;
            // The game camera is switched off while the view is placed by hand, and switched back
            // on after the last shot.
            Camera eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            if (cam != null) cam.enabled = false;
            Vector3 focus = front + Vector3.up * 1.1f;
            // The camera stands 7.5 m behind the row's focus and 0.8 m above it.
            eye.transform.position = focus - p.transform.forward * 7.5f + Vector3.up * 0.8f;
            eye.transform.LookAt(focus);
            yield return new WaitForSeconds(1f);
            yield return Shot("rivals_row", c);
            // And closer, on each half of the row.
            eye.transform.position = focus - p.transform.forward * 3.2f - p.transform.right * 3f + Vector3.up * 0.3f;
            eye.transform.LookAt(focus - p.transform.right * 3f);
            yield return new WaitForSeconds(1f);
            yield return Shot("rivals_close_low_tiers", c);
            eye.transform.position = focus - p.transform.forward * 3.2f + p.transform.right * 3f + Vector3.up * 0.3f;
            eye.transform.LookAt(focus + p.transform.right * 3f);
            yield return new WaitForSeconds(1f);
            yield return Shot("rivals_close_high_tiers", c);
            if (cam != null) cam.enabled = true;

            // The last rival dies, and nothing it drops may be armour.
            Character gone = made[made.Count - 1];
            // This is the last rival raised, the outlaw when all eight came up. Its position is
            // kept to find its drops and ragdoll.
            Vector3 fell = gone.transform.position;
            // Calls the private OnDeath directly through reflection, without dealing any damage.
            AccessTools.Method(typeof(Character), "OnDeath").Invoke(gone, new object[0]);
            yield return new WaitForSeconds(2.5f);
            List<string> after = new List<string>();
            // Takes every item drop within 6 m of where the rival fell. Names starting with Armor,
            // Helmet or Cape count as armour.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && Vector3.Distance(d.transform.position, fell) < 6f) after.Add(d.name);
            c.Put("dropped_after_death", string.Join(",", after.ToArray()));
            c.Expect(!after.Any(n => n.StartsWith("Armor", StringComparison.Ordinal) || n.StartsWith("Helmet", StringComparison.Ordinal) || n.StartsWith("Cape", StringComparison.Ordinal)),
                "a rival dropped armour: " + string.Join(",", after.ToArray()));
            // The chest the ragdoll shows.
            string ragChest = "";
            // When several ragdolls lie within 6 m, the last one found sets the reported chest.
            foreach (Ragdoll r in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                if (r != null && Vector3.Distance(r.transform.position, fell) < 6f)
                {
                    ZNetView nv = r.GetComponent<ZNetView>();
                    int id = nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZDOVars.s_chestItem, 0) : 0;
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                    ragChest = prefab != null ? prefab.name : id.ToString();
                }
            c.Put("ragdoll_chest", ragChest);

            // Only living rivals are removed; the one that died is left to the game.
            foreach (Character q in made)
                if (q != null && !q.IsDead()) PilotKit.Remove(q.gameObject);
        }
    }
}
