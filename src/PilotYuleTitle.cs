/*
 * Builds a decorated winter scene at a chosen shore and saves camera frames of it, as a suite that
 * TestPilot runs step by step. All runs the steps in order: Spot searches the world heightfield
 * for a flat mountain or deep-north patch whose ground falls to the water, with high ground beyond
 * and the sunset ahead, and sets the frame _o/_q there. Set then clones trees, lanterns, fires,
 * stones, huts, a dock and ships into that frame, hides clutter and creatures, and computes _eyes
 * and _look. Frames renders from those eyes at dusk and at night, and Done reverses it all. Made,
 * Hid and Dim record what was spawned, deactivated and disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Title frames for the Yule decorations. A snowy shore facing mountains
    /// is found, the Yule Tree and a fire are set up there, and the camera
    /// takes frames at dusk and at night. Stones, lanterns and everything
    /// else placed are clones of prefabs the game already has.
    /// </summary>
    internal static class PilotYuleTitle
    {
        /// <summary>
        /// Key under which Register files the suite in TestPilot.Suites, the name passed to every
        /// t.Run, and the subfolder the frames are written to.
        /// </summary>
        private const string S = "yuletitle";
        /// <summary>
        /// Every clone the set places. Done removes each one, and Open and Clear skip anything in
        /// it so the set never hides its own pieces.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Creatures and scenery deactivated by Wild and Clear; Done reactivates each non-null
        /// entry and empties the list.
        /// </summary>
        private static readonly List<GameObject> Hid = new List<GameObject>();
        /// <summary>
        /// Renderers switched off by Open; Done switches each back on.
        /// </summary>
        private static readonly List<Renderer> Dim = new List<Renderer>();
        /// <summary>
        /// Instance ids of every root object that existed just before Set began cloning. Ours
        /// reports any root missing from it as placed by this suite, so while it is still empty
        /// Ours is true for every non-null object.
        /// </summary>
        private static HashSet<int> _old = new HashSet<int>();
        /// <summary>
        /// Camera positions filled in at the end of Set; Frames takes one frame per eye at each
        /// time of day, and Calm measures particle distance from the first one.
        /// </summary>
        private static Vector3[] _eyes = new Vector3[0];

        /// <summary>
        /// Name fragments that Clear matches against lowercased network object names to find the
        /// world's own vegetation and rocks.
        /// </summary>
        private static readonly string[] Clutter =
        {
            "fir", "pine", "tree", "rock", "bush", "stub", "log", "beech", "birch",
        };

        /// <summary>Words that mark a standing stone among the highstone
        /// prefabs: stones, graves, menhirs and the like.</summary>
        private static readonly string[] StoneWords =
        {
            "stone", "grave", "henge", "menhir", "pillar", "obelisk", "monolith", "rune",
        };

        /// <summary>
        /// Fragments that rule a highstone prefab out even when it matched StoneWords, so that
        /// piles, building parts, golems and projectiles are not stood up as stones.
        /// </summary>
        private static readonly string[] StoneSkip =
        {
            "mp_", "pile", "ore", "floor", "wall", "stair", "arch", "chest",
            "trophy", "lantern", "piece", "tile", "_frac", "golem", "throw",
            "projectile",
        };

        /// <summary>
        /// Particle systems whose lowercased root/name key contains one of these are stopped by
        /// Calm wherever they are, not only near the eye.
        /// </summary>
        private static readonly string[] Glints =
        {
            "spark", "glint", "star", "flare", "shine", "twinkle", "glitter",
            "dust", "snow", "fog_ball", "ember",
        };

        /// <summary>
        /// Water surface height used by Land; the thresholds of 29, 30.4 and 30.8 elsewhere sit
        /// just below or above it.
        /// </summary>
        private const float Water = 30f;
        /// <summary>
        /// _lift is extra eye height, raised 0.2 at a time while a hut is hidden from the bay; it
        /// carries over from the first hut to the second and only grows within a run. _shore is the
        /// forward distance from _o to the water, or -1 where none was found.
        /// </summary>
        private static float _lift, _shore;
        /// <summary>
        /// _o is the origin of the set on the ground and _look the point every frame aims at, just
        /// beyond the dock.
        /// </summary>
        private static Vector3 _look, _o;
        /// <summary>
        /// Yaw of the set, built with LookRotation from the chosen heading, so local +z points to
        /// the water and local +x to its right.
        /// </summary>
        private static Quaternion _q;
        /// <summary>
        /// Where the player stood on dry land before the suite moved anything; Done teleports back
        /// here.
        /// </summary>
        private static Vector3 _home;
        /// <summary>
        /// Frames saved by Shot; Done expects at least four, two times of day times two eyes.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Whether a spot can be seen from inside the bay: the line from an eye
        /// just above the ground there, raised by the current lift, to a point
        /// above the spot must stay clear of the terrain.
        /// </summary>
        private static bool Seen(Vector3 local)
        {
            // The eye stands at local (0.6, 0, -4), the same bay point the camera eyes are built
            // on, 2 m plus the current lift above the terrain; the target is 1.2 m above the
            // ground at the spot.
            Vector3 inside = World(new Vector3(0.6f, 0f, -4f));
            inside.y = Terrain(inside) + 2f + _lift;
            Vector3 target = World(local);
            target.y = Terrain(target) + 1.2f;
            // Samples run at fractions 0.10 to 0.95 in steps of 0.05, leaving out the two nearest
            // the eye, and one sample with terrain above the line is enough to call the spot
            // hidden.
            for (int i = 2; i < 20; i++)
            {
                Vector3 p = Vector3.Lerp(inside, target, i / 20f);
                if (Terrain(p) > p.y)
                {
                    return false;
                }
            }
            return true;
        }

        private static string Sky(TestPilot.Check c)
        {
            // Without an environment manager the name is empty; Frames then never assigns it,
            // because it checks for the manager again.
            if (EnvMan.instance == null)
            {
                return "";
            }

            // Names of every configured environment, read so the choice below can match on them.
            List<string> all = new List<string>();
            foreach (EnvSetup e in EnvMan.instance.m_environments)
            {
                if (e != null)
                {
                    all.Add(e.m_name);
                }
            }

            // Fragments that mark unsettled weather; a candidate containing any of them is passed
            // over in the fallback steps.
            string[] bad = { "storm", "snow", "blizz", "fog", "mist", "rain" };
            EnvSetup now = EnvMan.instance.GetCurrentEnvironment();
            // The current and the available environments are put on the record to show why a sky
            // was picked.
            c.Put("env_now", now != null ? now.m_name : "none");
            c.Put("env_all", string.Join(", ", all));
            // Twilight_Clear first, then a clear North sky, then any North sky
            // without bad weather, then the current sky if it is calm, and
            // plain Clear last.
            string chosen = all.FirstOrDefault(n => n == "Twilight_Clear");
            if (chosen == null)
                chosen = all.FirstOrDefault(n => n.ToLowerInvariant().Contains("north") && n.ToLowerInvariant().Contains("clear"));
            // For example, with environments Clear, Snow and ThunderStorm and the current one
            // Snow: there is no Twilight_Clear and no North name, Snow contains a bad word, so
            // "Clear" is returned. "Clear" is returned even when no environment has that name.
            chosen = chosen
                ?? all.FirstOrDefault(n => n.ToLowerInvariant().Contains("north")
                                           && !bad.Any(b => n.ToLowerInvariant().Contains(b)))
                   ?? ((now != null && !bad.Any(b => now.m_name.ToLowerInvariant().Contains(b))) ? now.m_name : null)
                   ?? "Clear";
            c.Put("env_pick", chosen);
            return chosen;
        }

        private static bool Ours(GameObject go)
        {
            // The root object is compared, so any child of a pre-existing object counts as not
            // ours even if it was attached later.
            return go != null && !_old.Contains(go.transform.root.gameObject.GetInstanceID());
        }

        private static string Strip(float h0)
        {
            // Terrain heights relative to h0 at five points down the middle of the set, dz = -7,
            // -4.25, -1.5, 1.25 and 4, joined for the log.
            List<string> p = new List<string>();
            for (float dz = -7f; dz <= 4f; dz += 2.75f)
            {
                p.Add(PilotKit.F(Terrain(World(new Vector3(0.6f, 0f, dz))) - h0));
            }

            return string.Join(" ", p);
        }

        /// <summary>The height of the terrain collider at a point, or the
        /// heightfield where nothing is hit.</summary>
        private static float Terrain(Vector3 at)
        {
            RaycastHit hit;
            // The ray starts 300 m above the point and reaches 1000 m down, so a point anywhere
            // from 300 m above to 700 m below the surface finds it; only the terrain layer is hit,
            // so pieces and trees do not count.
            if (Physics.Raycast(new Vector3(at.x, at.y + 300f, at.z), Vector3.down, out hit, 1000f,
                    LayerMask.GetMask("terrain")))
            {
                return hit.point.y;
            }

            // Where no terrain collider is hit, for example in a zone not yet built, the
            // generator's heightfield is used.
            return WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        /// <summary>Hides whatever stands between the set and the water: every
        /// renderer in the strip out to the shore that is not ours, not
        /// terrain, not a character and not a particle, and that rises above
        /// the ground there.</summary>
        private static void Open(TestPilot.Check c, float shore)
        {
            // Transforms of the clones, so that children of a clone can be found by walking up
            // their parents.
            HashSet<Transform> mine = new HashSet<Transform>(Made.Where(g => g != null).Select(g => g.transform));
            List<string> opened = new List<string>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Particles, terrain chunks and anything belonging to a creature or player are
                // kept visible.
                if (r == null || !r.enabled || r is ParticleSystemRenderer
                    || r.GetComponentInParent<Heightmap>() != null
                    || r.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                bool placed = false;
                // Walking up the parents catches parts of a clone that are not its root, which a
                // lookup of the renderer's own transform would miss.
                for (Transform up = r.transform; up != null; up = up.parent)
                {
                    if (mine.Contains(up))
                    {
                        placed = true;
                        break;
                    }
                }

                if (placed || Ours(r.gameObject))
                {
                    continue;
                }

                // The renderer's centre in set coordinates: z forward toward the water, x to the
                // right.
                Vector3 local = Quaternion.Inverse(_q) * (r.bounds.center - _o);
                // Only the band between the set and the water is opened: 1 m in front of the
                // origin to 2 m past the shore, and from 2.5 m left to 12 m right. With a shore of
                // 17 that is z from 1 to 19.
                if (local.z < 1f || local.z > shore + 2f || local.x < -2.5f || local.x > 12f)
                {
                    continue;
                }

                // Things whose top stays within 0.35 m of the ground cannot block the view and are
                // kept; so is anything with a bounds diagonal over 60 m.
                if (r.bounds.max.y < Terrain(r.bounds.center) + 0.35f || r.bounds.size.magnitude > 60f)
                {
                    continue;
                }

                r.enabled = false;
                Dim.Add(r);
                // Only the first 30 root names go to the log, but every renderer is disabled.
                if (opened.Count < 30)
                {
                    opened.Add(r.transform.root.name);
                }
            }

            c.Put("opened", Dim.Count + " " + string.Join(", ", opened.Distinct().ToArray()));
            List<string> row = new List<string>();
            // A terrain profile 4 m to the right of the centre line, every 3 m from 2 m out to the
            // shore, relative to the origin; with a shore of 17 that is six heights.
            for (float dz = 2f; dz <= shore; dz += 3f)
            {
                row.Add(PilotKit.F(Terrain(World(new Vector3(4f, 0f, dz))) - _o.y));
            }

            c.Put("right_centre_terrain", string.Join(" ", row.ToArray()));
        }

        /// <summary>How far the heading is downhill: the height of this point
        /// above the average ground 70 to 200 metres the way it points, less
        /// four times the highest rise within the first 18 metres.</summary>
        private static float Drop(Vector3 at, Vector3 way)
        {
            WorldGenerator w = WorldGenerator.instance;
            float here = w.GetHeight(at.x, at.z);
            float far = 0f;
            foreach (float ahead in new[] { 70f, 130f, 200f })
            {
                Vector3 q = at + way * ahead;
                far += w.GetHeight(q.x, q.z);
            }

            far /= 3f;
            float around = 0f;
            foreach (float a1 in new[] { 6f, 12f, 18f })
            {
                Vector3 q = at + way * a1;
                around = Mathf.Max(around, w.GetHeight(q.x, q.z) - here);
            }

            return here - far - around * 4f;
        }

        /// <summary>Every Character within 60 m of the spot that isn't a
        /// Player, hidden.</summary>
        private static void Wild(TestPilot.Check c)
        {
            int n = 0;
            foreach (Character ch in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                // Players are left active; only other characters within 60 m of the origin are
                // deactivated.
                if (ch == null || ch is Player) continue;
                if (Vector3.Distance(ch.transform.position, _o) > 60f) continue;
                // FindObjectsOfType returns only active objects, so a creature hidden by an
                // earlier call is not found or added to Hid again.
                ch.gameObject.SetActive(false);
                Hid.Add(ch.gameObject);
                n++;
            }
            c.Put("wild_hidden", n);
        }

        private static void Calm(TestPilot.Check c)
        {
            // Creatures are hidden again before each frame, since more may have appeared during
            // the waits in Frames.
            Wild(c);
            HashSet<string> seen = new HashSet<string>();
            int off = 0;
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                // Systems that are not playing are not listed or stopped.
                if (ps == null || !ps.isPlaying)
                {
                    continue;
                }

                // The key joins the root name and the system's own name so that the log shows
                // which object emits; seen keeps the first 60 for the record.
                string key = ps.transform.root.name + "/" + ps.name;
                string name = key.ToLowerInvariant();
                seen.Add(key);
                // A system is stopped if it is within 60 m of the first eye and not placed by this
                // suite, or if its name matches Glints anywhere; so the set's own fires and
                // lanterns keep their effects unless their names match Glints.
                bool sparkle = (_eyes.Length > 0 && Vector3.Distance(ps.transform.position, _eyes[0]) < 60f
                                && !Ours(ps.gameObject))
                               || Glints.Any(x => name.Contains(x));
                if (!sparkle)
                {
                    continue;
                }

                // Emission stops and live particles are cleared before deactivation, so none are
                // left in the frame.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
                off++;
            }

            c.Put("particles_seen", string.Join(", ", seen.Take(60)));
            c.Put("particles_off", off);
        }

        private static IEnumerator Frames(TestPilot.Check c)
        {
            // Grass is turned off for the shots and back on after the last frame.
            PilotYule161.Grass(false);
            // The same view at dusk and at night.
            float[] times = { 0.78f, 0.96f };
            // One sky only.
            string[] envs = { Sky(c) };
            // Two eyes, so fovs needs an entry for each eye index v.
            Vector3[] eyes = _eyes;
            float[] fovs = { 68f, 68f };
            for (int e = 0; e < envs.Length; e++)
            {
                if (EnvMan.instance != null)
                {
                    // The chosen sky is forced for every frame.
                    EnvMan.instance.m_debugEnv = envs[e];
                }

                for (int t = 0; t < times.Length; t++)
                {
                    // The second wait is shorter; the first allows longer for the sky and the
                    // particles to settle after the jump in time.
                    PilotYule161.Clock(times[t]);
                    yield return new WaitForSeconds(t == 0 ? 6f : 3f);
                    Calm(c);
                    for (int v = 0; v < eyes.Length; v++)
                    {
                        // Names read like sky_780_v0 and sky_960_v1: the time of day times 1000,
                        // rounded, then the eye index.
                        string name = "sky_" + Mathf.RoundToInt(times[t] * 1000) + "_v" + v;
                        yield return Shot(c, name, eyes[v], _look, fovs[v]);
                    }
                }
            }

            PilotYule161.Grass(true);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            foreach (GameObject made in Made)
            {
                if (made == null)
                {
                    continue;
                }

                // Networked children of a clone are removed one by one before the clone itself.
                foreach (ZNetView stray in made.GetComponentsInChildren<ZNetView>(true))
                {
                    if (stray != null && stray.gameObject != made)
                    {
                        PilotKit.Remove(stray.gameObject);
                    }
                }

                PilotKit.Remove(made);
            }

            // The lists are emptied so that a later run starts with none of this run's objects.
            Made.Clear();
            foreach (GameObject h in Hid)
            {
                if (h != null)
                {
                    h.SetActive(true);
                }
            }

            Hid.Clear();
            foreach (Renderer r in Dim)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }

            Dim.Clear();
            Player p = PilotKit.Me;
            if (EnvMan.instance != null)
            {
                // Gives the clock and the sky back to the game.
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.m_debugEnv = "";
            }

            PilotYule161.Show(true);
            // The player was moved to the set; this takes them back to the spot they stood on
            // before it was built.
            yield return PilotDev5.TeleportNear(_home, c, 0f);
            yield return new WaitForSeconds(2f);
            // Ghost and god mode were turned on in Spot.
            p.SetGhostMode(false);
            p.SetGodMode(false);
            c.Put("frames", _shots);
            // Two times of day and two eyes make four frames when every Shot succeeds.
            c.Expect(_shots >= 4, "only " + _shots + " frames were saved");
        }

        internal static void Register()
        {
            // Makes the suite runnable under the key S; All is not started here.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Counters and the spawn list are reset so a second run starts from zero.
            _shots = 0;
            Made.Clear();
            yield return t.Run(S, "dry land first", c => PilotDev5.OnLand(c), 120f);
            // The home spot is taken only after the dry land step has run.
            _home = PilotKit.Me.transform.position;
            // The decorations are switched on for the run, one frame is yielded, and the features
            // are applied before anything is placed; the last lines switch them off and apply
            // again.
            PilotKit.Cfg("3 - Building", "Yule decorations", true);
            yield return null;
            Features.Apply();
            YulePieces.Apply();
            // The steps depend on each other in this order: Spot sets _o and _q, Set uses them and
            // fills _eyes and _look, Frames uses those, and Done undoes what Set and Spot left
            // behind.
            yield return t.Run(S, "best graphics for the shots",
                c => { PilotYule161.Graphics(true, c); });
            yield return t.Run(S, "a mountain edge above the water",
                c => Spot(c), 240f);
            yield return t.Run(S, "the Yule set by the fire",
                c => Set(c), 120f);
            yield return t.Run(S, "title frames at dusk and night", c => Frames(c), 400f);
            yield return t.Run(S, "graphics back as they were",
                c => { PilotYule161.Graphics(false, c); });
            yield return t.Run(S, "tidy up and count the frames", c => Done(c), 120f);
            PilotKit.Cfg("3 - Building", "Yule decorations", false);
            Features.Apply();
            YulePieces.Apply();
        }

        private static Vector3 World(Vector3 local)
        {
            // With _q a pure yaw, local.y passes through unchanged; World(new Vector3(0, 0, 10))
            // is the point 10 m from the origin toward the water.
            return _o + _q * local;
        }

        /// <summary>The solid ground at a point, or the heightfield where the
        /// zone system has none.</summary>
        private static float Ground(Vector3 at)
        {
            float y;
            // The zone system's solid height is preferred; the heightfield is used where there is
            // no zone system or it reports no height.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out y, 1000)
                ? y
                : WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        /// <summary>How far along a heading there is water again.</summary>
        private static float WaterAhead(Vector3 at, Vector3 way)
        {
            WorldGenerator w = WorldGenerator.instance;
            for (float d = 40f; d <= 260f; d += 20f)
            {
                Vector3 q = at + way * d;
                if (w.GetHeight(q.x, q.z) < 28.5f)
                {
                    return d;
                }
            }

            return -1f;
        }

        private static float Height(Vector3 at)
        {
            // Heightfield only, with no colliders, so it works in zones that are not loaded; the
            // search in Spot relies on this.
            return WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        /// <summary>How much ground differs over a patch.</summary>
        private static float Flatness(Vector3 at, float half)
        {
            // Sampled on a 5 x 5 grid at steps of half/2; with half = 10 that is offsets -10, -5,
            // 0, 5 and 10 on each axis, and the result is the highest minus the lowest of those 25
            // heights.
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (float x = -half; x <= half; x += half * 0.5f)
            {
                for (float z = -half; z <= half; z += half * 0.5f)
                {
                    float h = Height(at + new Vector3(x, 0f, z));
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
            }

            return hi - lo;
        }

        /// <summary>How far along the way the ground first sits below the water,
        /// or -1 where it does not within 70 metres.</summary>
        private static float Shore(Vector3 at, Vector3 way)
        {
            // Checks 18, 22, and so on up to 70 m, 14 points in all; 29 is one metre under Water,
            // so ground there is taken as underwater.
            for (float d = 18f; d <= 70f; d += 4f)
            {
                if (Height(at + way * d) < 29f)
                    return d;
            }

            return -1f;
        }

        /// <summary>How high the ground is along the way at range: the bay is
        /// cupped by mountains, and the frame is only good if they are there.</summary>
        private static float Peaks(Vector3 at, Vector3 way)
        {
            float best = 0f;
            for (float d = 250f; d <= 1600f; d += 90f)
            {
                // The perpendicular to the heading; each sample leans 0.35 of the range to either
                // side, so the fan widens with distance.
                Vector3 across = Vector3.Cross(Vector3.up, way);
                foreach (float s in new[] { -0.35f, 0f, 0.35f })
                {
                    // Sixteen ranges from 250 to 1600 m, three bearings each, 48 samples; the
                    // highest one is kept.
                    best = Mathf.Max(best, Height(at + (way + across * s) * d));
                }
            }

            return best;
        }

        private static IEnumerator Spot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // God and ghost mode keep the player unharmed and unseen by creatures while the world
            // is searched and the player is teleported.
            p.SetGodMode(true);
            p.SetGhostMode(true);
            // The clock is set just after sunset before the sun is read, so the sun direction is
            // the sunset direction.
            PilotYule161.Clock(0.775f);
            yield return new WaitForSeconds(1.5f);
            // The frame looks out over the water just after sunset.
            Vector3 sunset = PilotDragonWire.Sun();
            c.Put("sunset_way", sunset.ToString("F2"));
            WorldGenerator w = WorldGenerator.instance;
            Vector3 best = Vector3.zero;
            Vector3 bestWay = Vector3.forward;
            float bestScore = float.MaxValue;
            string biome = "";
            int examined = 0;
            // A 160 m grid over the disc of radius 10400; that is 131 values per axis, of which
            // the corners outside the disc are dropped.
            for (float x = -10400f; x <= 10400f; x += 160f)
            {
                for (float z = -10400f; z <= 10400f; z += 160f)
                {
                    Vector3 land = new Vector3(x, 0f, z);
                    if (land.magnitude > 10400f)
                    {
                        continue;
                    }

                    Heightmap.Biome b = w.GetBiome(land);
                    if (b != Heightmap.Biome.Mountain && b != Heightmap.Biome.DeepNorth)
                    {
                        continue;
                    }

                    float h = Height(land);
                    // Between 1.5 and 12 m above Water, so the spot is low enough for the shore to
                    // be near but not at the waterline.
                    if (h < 31.5f || h > 42f)
                    {
                        continue;
                    }

                    examined++;
                    // Patches that vary more than 3 m over 20 by 20 m are rejected before any
                    // heading is tried.
                    float flat = Flatness(land, 10f);
                    if (flat > 3f)
                    {
                        continue;
                    }

                    for (int step = 0; step < 16; step++)
                    {
                        // Sixteen headings.
                        Vector3 way = Quaternion.Euler(0f, step * 22.5f, 0f) * Vector3.forward;
                        float shore = Shore(land, way);
                        if (shore < 0f)
                        {
                            continue;
                        }

                        bool uphill = false;
                        // Any point between the spot and the shore more than 0.4 m above it rules
                        // the heading out, so the ground only falls toward the water.
                        for (float d = 3f; d < shore; d += 3f)
                        {
                            if (Height(land + way * d) > h + 0.4f)
                            {
                                uphill = true;
                                break;
                            }
                        }

                        if (uphill)
                        {
                            continue;
                        }

                        // Looking at the mountains rather than away from them.
                        float mountains = Peaks(land, way);
                        if (mountains < 90f)
                        {
                            continue;
                        }

                        // Lower is better. For example, flatness 1, shore at 40, peaks of 150,
                        // heading straight at the sunset in DeepNorth: 6 + 0 - 18 - 18 - 12 = -42.
                        // A shore at 60 instead adds 10, and peaks above 250 gain nothing more.
                        float score = flat * 6f + Mathf.Abs(shore - 40f) * 0.5f
                                      - Mathf.Min(mountains - 30f, 220f) * 0.15f
                                      - Vector3.Dot(way, sunset) * 18f
                                      - (b == Heightmap.Biome.DeepNorth ? 12f : 0f);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = land;
                            // y is set to the spot height, which is at least 31.5, so best can
                            // equal Vector3.zero only when nothing was found.
                            best.y = h;
                            bestWay = way;
                            biome = b.ToString();
                        }
                    }
                }
            }

            c.Put("looked", examined);
            c.Put("spot_score", PilotKit.F(bestScore));
            c.Put("spot_at", best.ToString("F0"));
            c.Put("spot_biome", biome);
            if (!c.Expect(best != Vector3.zero, "no snowy shore facing mountains found"))
            {
                yield break;
            }

            // Arrive a few metres back from the spot, away from the water, and
            // wait for the zone to load.
            yield return PilotDev5.TeleportNear(best - bestWay * 6f, c, 0f);
            // Waits up to 80 half seconds, 40 s in all, for the teleport to end and the zone under
            // the player to load; after that the step goes on regardless.
            for (int i = 0; i < 80 && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); i++)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(5f);
            _q = Quaternion.LookRotation(bestWay);
            _o = best;
            // The origin is set on solid ground only now, when the zone is loaded.
            _o.y = Ground(_o);
            // Shore and peaks are measured again from the grounded origin, for the record.
            c.Put("shore", PilotKit.F(Shore(_o, bestWay)));
            c.Put("peaks", PilotKit.F(Peaks(_o, bestWay)));
            c.Put("sun_dot", PilotKit.F(Vector3.Dot(bestWay, sunset)));
            PilotYule161.Quiet(_o, 150f);
        }

        private static string Names(params string[] words)
        {
            if (ZNetScene.instance == null)
            {
                return "";
            }

            List<string> hits = new List<string>();
            foreach (GameObject pre in ZNetScene.instance.m_prefabs)
            {
                if (pre == null)
                {
                    continue;
                }

                string name = pre.name.ToLowerInvariant();
                if (words.Any(x => name.Contains(x)))
                {
                    hits.Add(pre.name);
                }
            }

            return string.Join(", ", hits.Take(40).ToArray());
        }

        private static string Like(params string[] words)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            foreach (string word in words)
            {
                foreach (GameObject pre in ZNetScene.instance.m_prefabs)
                {
                    if (pre == null || !pre.name.ToLowerInvariant().Contains(word)
                        || pre.GetComponent<Piece>() != null)
                    {
                        continue;
                    }

                    return pre.name;
                }
            }

            return null;
        }

        private static GameObject Put(string name, Vector3 local, float yaw, bool ground = true)
        {
            // An empty name or an unknown prefab gives null, and Tall, Grow, Still and Light all
            // accept null, so a missing prefab drops out of a chain of calls without an error.
            GameObject pre = string.IsNullOrEmpty(name) ? null : PilotKit.Prefab(name);
            if (pre == null)
            {
                return null;
            }

            // With ground set, local.y is a lift above the ground rather than a height; without
            // it, the caller places the clone's height itself.
            Vector3 at = World(local);
            if (ground)
            {
                at.y = Ground(at) + local.y;
            }

            // The yaw is turned within the set's frame, so the same yaw faces the same way
            // relative to the water at any spot.
            GameObject clone = UnityEngine.Object.Instantiate(pre, at, _q * Quaternion.Euler(0f, yaw, 0f));
            // Recorded before anything else can fail, so Done removes it either way.
            Made.Add(clone);
            WearNTear wear = clone.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.enabled = false;
            }

            // A prefab's origin is not always at its base, so the bottom of
            // what is actually there is put on the ground instead.
            if (ground)
            {
                Bounds box = PilotYule161.Span(clone);
                // For example, ground at 35 and the clone's lowest bound at 34.7: it moves up 0.26
                // and ends with its bottom at 34.96, 4 cm into the ground.
                clone.transform.position += Vector3.up * (at.y - 0.04f - box.min.y);
            }

            return clone;
        }

        private static string First(params string[] names)
        {
            foreach (string n in names)
            {
                // The first name that resolves to a prefab wins; null when none does, and Put then
                // returns null too.
                if (PilotKit.Prefab(n) != null)
                {
                    return n;
                }
            }

            return null;
        }

        private static void Still(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Kinematic bodies without gravity stay where they were placed instead of falling or
            // rolling.
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>())
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
        }

        /// <summary>Lights the Fireplace inside a cloned light, the same way a
        /// placed one is lit: the fuel is what makes its zdo turn itself on.</summary>
        private static void Light(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            Fireplace f = go.GetComponentInChildren<Fireplace>();
            ZNetView zv = f != null ? f.GetComponent<ZNetView>() : null;
            if (zv != null && zv.IsValid())
            {
                // Ownership of the zdo is taken before the fuel value is written, and the fuel is
                // set to the fireplace's own maximum.
                zv.ClaimOwnership();
                zv.GetZDO().Set(ZDOVars.s_fuel, f.m_maxFuel);
            }
        }

        private static GameObject Grow(GameObject go, float by)
        {
            if (go == null)
            {
                return null;
            }

            // The bounds are read before scaling so that the bottom can be put back where it was.
            Bounds before = PilotYule161.Span(go);
            go.transform.localScale = go.transform.localScale * by;
            // Pushes the new scale to the physics scene before the bounds are read again.
            Physics.SyncTransforms();
            // For example, a 1 m object whose pivot sits 0.5 m up, grown by 1.6: its bottom sinks
            // from 30 to 29.7, so it is raised by 0.3.
            go.transform.position += Vector3.up * (before.min.y - PilotYule161.Span(go).min.y);
            return go;
        }

        /// <summary>The standing stones among the highstone prefabs. Every one
        /// is measured as it is cloned, not assumed, and only the tallest
        /// three that qualify are used.</summary>
        private static List<string> Stones(TestPilot.Check c)
        {
            List<string> used = new List<string>();
            List<string> seen = new List<string>();
            List<KeyValuePair<string, float>> sized = new List<KeyValuePair<string, float>>();
            if (ZNetScene.instance == null)
            {
                return used;
            }

            // Test clones are made 400 m above the set, out of any frame, and removed after being
            // measured.
            Vector3 scratch = _o + Vector3.up * 400f;
            foreach (GameObject pre in ZNetScene.instance.m_prefabs)
            {
                // Only scenery prefabs are considered: pieces, creatures and items are skipped.
                if (pre == null || pre.GetComponent<Piece>() != null || pre.GetComponent<Character>() != null
                    || pre.GetComponent<ItemDrop>() != null)
                {
                    continue;
                }

                string name = pre.name.ToLowerInvariant();
                // A name must start with highstone, contain a StoneWords fragment and contain no
                // StoneSkip fragment.
                if (!name.StartsWith("highstone")
                    || !StoneWords.Any(x => name.Contains(x))
                    || StoneSkip.Any(x => name.Contains(x)))
                {
                    continue;
                }

                GameObject clone = null;
                try
                {
                    // A clone that throws is logged with its message and skipped, so one broken
                    // prefab does not stop the search.
                    clone = UnityEngine.Object.Instantiate(pre, scratch, Quaternion.identity);
                    Bounds box = PilotYule161.Span(clone);
                    float wide = Mathf.Max(box.size.x, box.size.z);
                    seen.Add(pre.name + " " + PilotKit.F(box.size.y) + "/" + PilotKit.F(wide));
                    // Between a knee and a tree high, and squarish: a plinth is
                    // not a stone. Preference goes to the tallest that qualifies,
                    // because the scene is about standing stones.
                    if (box.size.y >= 1.6f && box.size.y <= 7f && wide <= box.size.y * 0.9f)
                    {
                        sized.Add(new KeyValuePair<string, float>(pre.name, box.size.y));
                    }
                }
                catch (Exception ex)
                {
                    seen.Add(pre.name + " failed " + ex.Message);
                }

                if (clone != null)
                {
                    PilotKit.Remove(clone);
                }
            }

            c.Put("stones_seen", string.Join(", ", seen.Take(60)));
            // Sorted by height, tallest first; fewer than three come back when fewer qualify, and
            // none at all leaves Set with no stones.
            used.AddRange(sized.OrderByDescending(g => g.Value).Select(g => g.Key).Take(3));
            c.Put("stones_used", string.Join(", ", used));
            return used;
        }

        /// <summary>Grows an object until it is the given height: a pile and a
        /// lantern are different sizes, and a title whose decorations differ by
        /// a factor of four does not read as one decorated thing.</summary>
        private static GameObject Tall(GameObject go, float metres, TestPilot.Check c,
            string tag)
        {
            if (go == null)
            {
                return null;
            }

            // For example, a tree 2.6 m high asked to be 5.2 m is grown by a factor of 2.
            float was = PilotYule161.Span(go).size.y;
            c.Put(tag + "_height_before", PilotKit.F(was));
            // Objects under 5 cm high are left as they are, where the ratio would be huge.
            if (was > 0.05f)
            {
                Grow(go, metres / was);
            }

            c.Put(tag + "_height", PilotKit.F(PilotYule161.Span(go).size.y));
            return go;
        }

        private static void Hang(GameObject tree, string lantern, int count, float turn)
        {
            if (tree == null || string.IsNullOrEmpty(lantern))
            {
                return;
            }

            Bounds box = PilotYule161.Span(tree);
            for (int i = 0; i < count; i++)
            {
                // Lanterns spiral up from 20% to 78% of the tree's height, coming in from 0.85 to
                // 0.3 of its narrower half-width; with 13 of them the first sits at fraction 1/26
                // and the last at 25/26.
                float fraction = (i + 0.5f) / count;
                float height = Mathf.Lerp(box.min.y + box.size.y * 0.2f,
                    box.min.y + box.size.y * 0.78f, fraction);
                float radius = Mathf.Lerp(Mathf.Min(box.extents.x, box.extents.z) * 0.85f,
                    Mathf.Min(box.extents.x, box.extents.z) * 0.3f, fraction);
                // Each turn is 137.5 degrees, the golden angle, so no two lanterns line up.
                float itsYaw = turn + i * 137.5f;
                Vector3 at = new Vector3(box.center.x, height, box.center.z)
                    + Quaternion.Euler(0f, itsYaw, 0f) * Vector3.forward * radius;
                GameObject pre = PilotKit.Prefab(lantern);
                if (pre == null)
                {
                    // A missing lantern prefab ends the whole loop, because every lantern uses the
                    // same one.
                    return;
                }

                // Placed directly, not through Put, so it is not set on the ground; it still goes
                // into Made for Done.
                GameObject lamp = UnityEngine.Object.Instantiate(pre, at, Quaternion.Euler(0f, itsYaw, 0f));
                Made.Add(lamp);
                WearNTear wear = lamp.GetComponent<WearNTear>();
                if (wear != null)
                {
                    wear.enabled = false;
                }

                // A lantern's span is half its mount, its rod and its bowl, and
                // thirteen of the tree's own size read as a fence around it.
                lamp.transform.localScale *= 0.7f;
                Light(lamp);
            }
        }

        /// <summary>Steps a spot back from the water, four metres at a time,
        /// until the heightfield there is the given margin above the water;
        /// NaN if it never is.</summary>
        private static Vector3 Land(Vector3 local, float least)
        {
            // Eight tries at most, stepping back 0 to 28 m; with least 0.4 the heightfield must be
            // above 30.4.
            for (int i = 0; i < 8; i++)
            {
                if (Height(World(local)) > Water + least)
                {
                    return local;
                }

                local.z -= 4f;
            }

            return new Vector3(float.NaN, 0f, 0f);
        }

        private static IEnumerator Set(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            // Where the shore is far off, the set is moved forward onto land
            // that is still above the water.
            float delta = Shore(_o, _q * Vector3.forward);
            _shore = delta;
            // Only when the shore is over 20 m away, the origin moves forward so the water is
            // about 17 m ahead, backing off 2 m at a time until the ground is above 31.2. With a
            // shore at 46 it tries 29, 27 and so on; a hit at 29 leaves _shore at 17. With no
            // shore found the loop does not run and _shore stays -1.
            for (float back = delta - 17f; delta > 20f && back > 0f; back -= 2f)
            {
                Vector3 try_ = _o + _q * Vector3.forward * back;
                if (Height(try_) > 31.2f)
                {
                    _o = new Vector3(try_.x, Ground(try_), try_.z);
                    _shore = delta - back;
                    c.Put("set_moved", PilotKit.F(back) + " shore " + PilotKit.F(_shore));
                    break;
                }
            }

            // Pieces, ships and stones already near the spot are removed first.
            int swept = 0;
            // The sweep measures from the origin after any move, so it clears 32 m around where
            // the set actually stands.
            foreach (ZNetView zn in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                if (zn == null || zn.GetComponent<Character>() != null)
                {
                    continue;
                }

                if ((zn.GetComponent<Piece>() != null || zn.GetComponent<Ship>() != null
                     || zn.name.StartsWith("Pickable_Stone") || zn.name.StartsWith("highstone"))
                    && Vector3.Distance(zn.transform.position, _o) < 32f)
                {
                    PilotKit.Remove(zn.gameObject);
                    swept++;
                }
            }

            c.Put("swept", swept);
            yield return null;

            // The strip is read off what is there now, before anything is spawned.
            float height = _o.y;
            c.Put("strip_before", Strip(height));
            // The worst difference over the whole patch is put on the record as well.
            float worstStrip = 0f;
            // A grid of 5 columns from -2.4 to 3.6 and 8 rows from -8 to 2.5, 40 samples, taking
            // the largest gap between terrain and the origin's height.
            for (float x = -2.4f; x <= 3.6f; x += 1.5f)
            {
                for (float dz = -8f; dz <= 3.5f; dz += 1.5f)
                {
                    worstStrip = Mathf.Max(worstStrip,
                        Mathf.Abs(Terrain(World(new Vector3(x, 0f, dz))) - height));
                }
            }

            c.Put("strip_worst", PilotKit.F(worstStrip));

            // Every root transform that already exists, taken before anything is
            // cloned, so whatever appears from here on counts as ours.
            _old = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Transform>()
                .Where(t => t.parent == null).Select(t => t.gameObject.GetInstanceID()));

            // The stock Yule Tree first, this mod's own tree otherwise.
            string tree = First("piece_xmastree", "MP_YuleTree");
            // Lanterns, or ground torches where there are none, are used for every light from here
            // on.
            string bauble = First("MP_YuleLantern", "piece_groundtorch_wood");
            c.Put("tree", tree ?? "none");
            // Three trees of 5.2, 4.2 and 3.6 m stand to the left of the centre line; only the
            // first two get lanterns.
            GameObject bigTree = Tall(Put(tree, new Vector3(-3.4f, 0f, 3.6f), 20f), 5.2f, c, "tree1");
            GameObject pole = Tall(Put(tree, new Vector3(-5.7f, 0f, 5.4f), 70f), 4.2f, c, "tree2");
            Tall(Put(tree, new Vector3(-4.3f, 0f, 7.8f), 140f), 3.6f, c, "tree3");
            Hang(bigTree, bauble, 13, 10f);
            Hang(pole, bauble, 7, 60f);

            string candle = First("Candle_resin", "piece_candle_resin");
            int n = 0;
            // Seven candles on an arc from 100 to 256 degrees round the big tree at 1.7 m, only
            // when the big tree and a candle prefab both exist.
            for (int i = 0; i < 7 && candle != null && bigTree != null; i++)
            {
                GameObject c2 = Put(candle, new Vector3(-3.4f, 0f, 3.6f)
                    + Quaternion.Euler(0f, 100f + i * 26f, 0f) * Vector3.forward * 1.7f, 0f);
                Light(c2);
                n += c2 != null ? 1 : 0;
            }

            c.Put("candles", (candle ?? "none") + " " + n);

            // The fire pit, grown and ringed with stones around a lit Fireplace.
            string pit = "fire_pit";
            Vector3 firePlace = new Vector3(-5.6f, 0f, 2.2f);
            GameObject fire = Grow(Put(pit, firePlace, 0f), 1.6f);
            int stoneCount = 0;
            string stone = First("Pickable_Stone", "stone");
            if (fire != null)
            {
                Bounds ash = PilotYule161.Span(fire);
                c.Put("fire_size", PilotKit.F(ash.size.x) + "x" + PilotKit.F(ash.size.z)
                    + "x" + PilotKit.F(ash.size.y));
                // The rim is the pit's larger half-width plus 0.25 m; nine stones at 40 degrees
                // close the ring, and each is turned 1.7 times its bearing so they do not all face
                // the same way.
                float rim = Mathf.Max(ash.extents.x, ash.extents.z) + 0.25f;
                for (int i = 0; i < 9 && stone != null; i++)
                {
                    float yaw = i * 40f;
                    GameObject onTheRim = Grow(Put(stone,
                        firePlace + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * rim,
                        yaw * 1.7f), 1.8f);
                    Still(onTheRim);
                    stoneCount += onTheRim != null ? 1 : 0;
                }
            }

            // Light and Grow both take null, so a missing fire pit leaves fire null and skips the
            // stone ring without an error.
            Light(fire);
            c.Put("fire", pit + " ring " + stoneCount + " " + (stone ?? "none"));

            // A wolf rug if there is one, a deer rug otherwise.
            string wolf = First("rug_wolf", "rug_deer");
            c.Put("rug", wolf ?? "none");
            Put(wolf, new Vector3(-2.2f, 0f, 0.6f), 20f);

            // The shield is lifted half a metre, held still and leant back.
            GameObject shield = Put(First("ShieldBanded", "ShieldWood"),
                new Vector3(-4.3f, 0.5f, 0.6f), 0f);
            Still(shield);
            if (shield != null)
            {
                // The rotation is set outright, relative to the heading, replacing the yaw Put
                // gave; it follows Still so the tilted shield does not fall.
                shield.transform.rotation = _q * Quaternion.Euler(-20f, 160f, 0f);
            }

            foreach (Vector3 at in new[]
            {
                new Vector3(-1f, 0f, -1.4f), new Vector3(1.9f, 0f, -1f),
                new Vector3(0.4f, 0f, 0.2f), new Vector3(-0.8f, 0f, 2.2f),
                new Vector3(-3.9f, 0f, 2f), new Vector3(2f, 0f, 2.2f),
            })
            {
                // Six more lanterns scattered round the set, each lit.
                Light(Put(bauble, at, 0f));
            }

            // Standing stones apart from the fire, so the grove has a focal point.
            List<string> stones = Stones(c);
            GameObject stood = null;
            Vector3[] spots =
            {
                new Vector3(5.2f, 0f, 0.6f), new Vector3(6.6f, 0f, 2.2f),
                new Vector3(7f, 0f, 0f),
            };
            float[] heights = { 2.6f, 2.3f, 2f };
            // Three spots at most; with fewer stones than spots the names repeat, so two stones
            // give stones[0], stones[1], stones[0].
            for (int i = 0; i < spots.Length && stones.Count > 0; i++)
            {
                GameObject placed = Put(stones[i % stones.Count], spots[i],
                    190f + i * 35f);
                Still(placed);
                float was = placed != null ? PilotYule161.Span(placed).size.y : 0f;
                if (placed != null && was > 0.5f)
                {
                    // Grown to size and then set 0.3 m into the terrain it
                    // actually comes up out of.
                    Grow(placed, Mathf.Clamp(heights[i] / was, 0.4f, 1.8f));
                    Physics.SyncTransforms();
                    float level = Terrain(World(spots[i]));
                    Bounds now = PilotYule161.Span(placed);
                    // The collider terrain at the spot, not the ground Put used, decides the final
                    // height, so the stone comes out of the visible ground.
                    placed.transform.position += Vector3.up * (level - 0.3f - now.min.y);
                    Physics.SyncTransforms();
                    Bounds set = PilotYule161.Span(placed);
                    c.Put("stone" + i + "_fit", "terrain " + PilotKit.F(level)
                        + " before " + PilotKit.F(now.min.y) + ".." + PilotKit.F(now.max.y)
                        + " after " + PilotKit.F(set.min.y) + ".." + PilotKit.F(set.max.y));
                }

                c.Put("stone" + i, placed != null
                    ? placed.name + " " + PilotKit.F(PilotYule161.Span(placed).size.y) : "none");
                // Keeps the stone nearest the bay eye point, which the bird will sit on.
                if (placed != null && (stood == null || saw(placed) < saw(stood)))
                {
                    stood = placed;
                }
            }

            float saw(GameObject placed)
            {
                // The same bay point at local (0.6, 0, -4) that the camera eyes stand over.
                return Vector3.Distance(placed.transform.position, World(new Vector3(0.6f, 0f, -4f)));
            }

            // One bird, sitting on the stone nearest the eye. Only its animated
            // visual is kept; the body is removed.
            string bird = First("Crow", "Raven");
            c.Put("bird", bird ?? "none");
            if (bird != null && stood != null)
            {
                Bounds top = PilotYule161.Span(stood);
                GameObject placed = Put(bird, new Vector3(2.5f, 0f, 2.3f), 230f, false);
                Animator animator = placed != null ? placed.GetComponentInChildren<Animator>() : null;
                // Only an Animator on a child counts; one on the root itself gives no visual, and
                // the bird is dropped.
                GameObject visual = animator != null && animator.gameObject != placed
                    ? animator.gameObject : null;
                if (visual != null)
                {
                    // Unparented before the body is removed.
                    visual.transform.SetParent(null, true);
                    Made.Add(visual);
                }

                if (placed != null)
                {
                    // Taken out of Made before removal so that Done does not handle it again.
                    Made.Remove(placed);
                    PilotKit.Remove(placed);
                }

                c.Put("bird_body", visual != null ? "visual only " + visual.name : "dropped");
                if (visual != null)
                {
                    Tall(visual, 0.6f, c, "bird");
                    // Faces the point behind the set, toward the camera side.
                    Vector3 face = World(new Vector3(0f, 0f, -4f)) - visual.transform.position;
                    face.y = 0f;
                    visual.transform.rotation = Quaternion.LookRotation(face.normalized);
                    Physics.SyncTransforms();
                    Bounds box = PilotYule161.Span(visual);
                    // Centred on the stone's top, 3 cm into it, then moved to the set's left by
                    // 45% of the stone's narrower half-width.
                    visual.transform.position += new Vector3(top.center.x - box.center.x,
                        top.max.y - box.min.y - 0.03f,
                        top.center.z - box.center.z)
                        - _q * Vector3.right * (Mathf.Min(top.extents.x, top.extents.z) * 0.45f);
                    c.Put("bird_on", stood.name + " top " + PilotKit.F(top.max.y)
                        + " bird " + PilotKit.F(PilotYule161.Span(visual).min.y));
                }
            }

            // A banner hung from the top of each of two grown log poles; only
            // the pole is grown, the banner keeps its own size.
            string charred = First("CharredBanner1", "CharredBanner2", "piece_banner01");
            c.Put("banner", charred ?? "none");
            foreach (Vector3 spot in new[] { new Vector3(-7.6f, 0f, 5.8f), new Vector3(11.5f, 0f, 4.2f) })
            {
                // Grown by 1.4 from its grounded height; the banner is placed afterwards against
                // the grown pole.
                GameObject hook = Grow(Put("wood_pole_log_4", spot, 0f), 1.4f);
                if (hook != null && charred != null)
                {
                    Bounds mast = PilotYule161.Span(hook);
                    GameObject rag = Put(charred, spot, 0f, false);
                    if (rag != null)
                    {
                        Bounds cloth = PilotYule161.Span(rag);
                        // The banner's top sits 0.1 m under the pole's top, centred on it, then
                        // 0.2 m back toward the set.
                        rag.transform.position += new Vector3(mast.center.x - cloth.center.x,
                            mast.max.y - 0.1f - cloth.max.y, mast.center.z - cloth.center.z)
                            + _q * Vector3.back * 0.2f;
                    }
                }
            }

            // Huts on land the bay edge allows, a dock by the water and two
            // ships off it. Every spot is read back into c, not assumed.
            float shore = _shore;
            if (shore < 0f)
            {
                // With no shore found the water is assumed to lie 45 m ahead.
                shore = 45f;
            }

            int huts = 0;
            _lift = 0f;
            List<string> spots2 = new List<string>();
            // Two huts. Each spot is stepped back until it is on dry land, and
            // the eye is raised until the hut can be seen from the bay.
            foreach (Vector3 spot in new[] { new Vector3(-0.6f, 0f, 9.5f),
                new Vector3(9.2f, 0f, 9f) })
            {
                Vector3 who = new Vector3(float.NaN, 0f, 0f);
                // Five tries from 0.5 m farther out to 1.5 m nearer, each capped at 3 m short of
                // the shore. With a shore of 17 and spot z 9.5 that is 10, 9.5, 9, 8.5 and 8.
                for (float back = spot.z + 0.5f; back >= spot.z - 1.5f; back -= 0.5f)
                {
                    Vector3 back_ = new Vector3(spot.x, 0f, Mathf.Min(back, shore - 3f));
                    // Dry land, 0.8 m above the water.
                    if (Terrain(World(back_)) > 30.8f)
                    {
                        who = back_;
                        break;
                    }
                }

                while (!float.IsNaN(who.x) && !Seen(who) && _lift < 0.6f)
                {
                    _lift += 0.2f;
                }

                // A hut is skipped when no dry spot was found or the spot is within 5 m of the
                // origin, where it would stand in the set.
                if (float.IsNaN(who.x) || who.z < 5f)
                {
                    spots2.Add("skip");
                    continue;
                }

                // Recorded as seen or hidden at the lift reached, which stops at 0.6 even if the
                // hut is still hidden.
                spots2.Add(PilotKit.F(who.x) + "," + PilotKit.F(who.z) + (Seen(who) ? " seen" : " hidden"));
                Vector3 w = World(who);
                GameObject hutGo = new GameObject("MP_YuleTitleHut");
                hutGo.transform.position = new Vector3(w.x, Terrain(w), w.z);
                hutGo.transform.rotation = _q * Quaternion.Euler(0f, huts == 0 ? 200f : 160f, 0f);
                Made.Add(hutGo);
                // Counted only when Village.Hut returns more than zero.
                huts += Village.Hut(hutGo, Vector3.zero, 0f) > 0 ? 1 : 0;
                // A fire and two lanterns are put on the bay side of the hut, 3 to 3.4 m toward
                // the camera.
                Light(Put("fire_pit", who + new Vector3(2f, 0f, -3.4f), 0f));
                Light(Put(bauble, who + new Vector3(-1.2f, 0f, -3f), 0f));
                Light(Put(bauble, who + new Vector3(1f, 0f, -3f), 0f));
            }

            c.Put("hut_spots", string.Join(" | ", spots2.ToArray()));
            c.Put("huts", huts);

            int docked = 0;
            // The dock begins 1 m short of the shore, 5.5 m to the right of the centre line.
            Vector3 edge = new Vector3(5.5f, 0f, shore - 1f);
            for (int i = 0; i < 4; i++)
            {
                // Four floor pieces 2 m apart run from the shore out over the water and are set at
                // 30.6, 0.6 m above Water, not on the ground.
                GameObject deck = Put("wood_floor", edge + new Vector3(0f, 0f, i * 2f), 0f, false);
                if (deck != null)
                {
                    deck.transform.position = new Vector3(deck.transform.position.x, 30.6f,
                        deck.transform.position.z);
                    docked++;
                }
            }

            c.Put("dock", docked);

            int shoreFires = 0;
            // Small hearths near the shore, only where Land can find real land,
            // so a fire is never stranded at the waterline.
            foreach (Vector3 who in new[] { new Vector3(3f, 0f, shore - 2f),
                new Vector3(8.6f, 0f, shore - 1.5f) })
            {
                // Needs 30.4, 0.4 m above the water; a spot that stays lower after eight steps
                // back gets no fire.
                Vector3 there = Land(who, 0.4f);
                if (!float.IsNaN(there.x))
                {
                    GameObject one = Put("fire_pit", there, 0f);
                    Light(one);
                    shoreFires += one != null ? 1 : 0;
                }
            }

            c.Put("shore_fires", shoreFires);

            // Three torches along the dock.
            for (int i = 0; i < 3; i++)
            {
                // At z 0.5, 3.1 and 5.7 past the edge, on the dock.
                GameObject tower = Put("piece_groundtorch_wood",
                    edge + new Vector3(1f, 0f, 0.5f + i * 2.6f), 0f, false);
                if (tower != null)
                {
                    // Set on the dock's level.
                    tower.transform.position = new Vector3(tower.transform.position.x,
                        30.65f, tower.transform.position.z);
                    Light(tower);
                }
            }

            // A lantern near the far end of the dock, set just above the deck.
            GameObject lying = Put(bauble, edge + new Vector3(0.8f, 0f, 6f), 0f, false);
            if (lying != null)
            {
                lying.transform.position = new Vector3(lying.transform.position.x, 30.75f,
                    lying.transform.position.z);
                Light(lying);
            }

            int docked2 = 0;
            foreach (Vector3 who in new[] { new Vector3(3.6f, 0f, shore + 3.5f),
                new Vector3(8.6f, 0f, shore + 5.5f) })
            {
                // Karve first, then VikingShip; if the Karve fails the count stays 0, so the
                // second spot tries a Karve as well.
                GameObject seaGoing = Put(docked2 == 0 ? "Karve" : "VikingShip", who,
                    docked2 == 0 ? 90f : 65f, false);
                if (seaGoing != null)
                {
                    // Hulls sit at 30.1, on the water line, not on the ground under the sea.
                    seaGoing.transform.position = new Vector3(seaGoing.transform.position.x, 30.1f,
                        seaGoing.transform.position.z);
                    docked2++;
                }
            }

            c.Put("ships", docked2);

            p.UnequipAllItems();
            // The player is put 14 m behind the set, out of every frame.
            Vector3 chair = World(new Vector3(0f, 0f, -14f));
            chair.y = Ground(chair) + 0.05f;
            p.TeleportTo(chair, _q, false);
            yield return new WaitForSeconds(2f);
            PilotYule161.Show(false);
            c.Put("pieces", Made.Count(g => g != null));

            // Clutter is hidden first, then Open disables what still stands toward the water; both
            // skip what is in Made.
            Clear(c);
            Open(c, shore);

            // The eyes are set above the highest terrain along the strip in
            // front of them, once everything has been placed and opened.
            float strip = float.MinValue;
            // The highest collider terrain over x -0.4 to 1.6 and z -4 to 4, so both eyes clear
            // the ground in front of them.
            for (float dz = -4f; dz <= 4f; dz += 0.5f)
            {
                for (float dx = -0.4f; dx <= 1.6f; dx += 0.5f)
                {
                    strip = Mathf.Max(strip, Terrain(World(new Vector3(dx, 0f, dz))));
                }
            }

            Vector3 bay = World(new Vector3(0.6f, 0f, -4f));
            // Two eyes over the same bay point, 1.5 and 2.1 m above that height plus the lift the
            // huts needed.
            _eyes = new[] { new Vector3(bay.x, strip + 1.5f + _lift, bay.z),
                new Vector3(bay.x, strip + 2.1f + _lift, bay.z) };
            c.Put("eye_lift", PilotKit.F(_lift));

            Wild(c);
            // Aims 2 m past the shore, 4 m right of the centre line, at deck height.
            _look = World(edge + new Vector3(-1.5f, 0f, 3f));
            _look.y = 30.6f;
            c.Put("eye", "high " + PilotKit.F(strip - _o.y)
                + " eyes " + PilotKit.F(_eyes[0].y - _o.y) + " / " + PilotKit.F(_eyes[1].y - _o.y));
            c.Expect(bigTree != null && fire != null, "no tree or fire");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 from,
            Vector3 look, float fov)
        {
            // The game camera's own Camera when there is one, the main camera otherwise; with
            // neither no frame is taken.
            Camera cam = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>()
                : Camera.main;
            if (cam == null)
            {
                yield break;
            }

            // The game camera is stopped so it does not pull the view back each frame; its
            // previous state is put back after the shot.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = false;
            }

            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            float fovWas = cam.fieldOfView;
            cam.fieldOfView = fov;
            PilotYule161.Effects(true);
            // The position and the aim are set again each frame for 20 frames, so effects and
            // lighting settle on this view.
            for (int i = 0; i < 20; i++)
            {
                cam.transform.position = from;
                cam.transform.LookAt(look);
                yield return null;
            }

            // Waits for the end of the frame before reading pixels.
            yield return new WaitForEndOfFrame();
            // Frames go to a shots/yuletitle folder beside the output directory.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "yuletitle_" + name + ".png");
            try
            {
                // The frame is read at a fixed 1920x1080 so the shots are
                // comparable.
                RenderTexture shot = RenderTexture.GetTemporary(1920, 1080, 24);
                // The camera's own target is put back straight after the render, so the screen
                // view is left as it was.
                RenderTexture was1 = cam.targetTexture;
                cam.targetTexture = shot;
                cam.Render();
                cam.targetTexture = was1;
                // ReadPixels reads from the active render texture, so the shot is made active for
                // the read and cleared afterwards.
                RenderTexture.active = shot;
                Texture2D tex = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(shot);
                // The brightness is sampled every 24 px over the whole frame.
                float sum = 0f;
                int count = 0;
                // A grid of 45 rows by 80 columns, 3600 samples, weighted with the Rec. 709 luma
                // coefficients.
                for (int y = 0; y < 1080; y += 24)
                {
                    for (int x = 0; x < 1920; x += 24)
                    {
                        Color px = tex.GetPixel(x, y);
                        sum += 0.2126f * px.r + 0.7152f * px.g + 0.0722f * px.b;
                        count++;
                    }
                }

                File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                c.Put("shot_" + name, path);
                // The mean brightness; the Max keeps the divisor from ever being zero.
                c.Put("bright_" + name, PilotKit.F(sum / Mathf.Max(1, count)));
                _shots++;
            }
            catch (Exception e)
            {
                // A failed frame is only noted; _shots is not counted up, so the check in Done
                // sees it.
                c.Note("shot " + name + " failed: " + e.Message);
            }

            // Field of view, effects, HUD and game camera are restored whether or not the frame
            // was saved.
            cam.fieldOfView = fovWas;
            PilotYule161.Effects(false);
            Hud.instance?.gameObject.SetActive(hud);
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = was;
            }

            yield return new WaitForSecondsRealtime(0.3f);
        }

        private static Vector3 Eye(Vector3 local)
        {
            Vector3 at = World(local);
            // Eyes have to be above the ground: the ground is measured at this
            // point and the eye kept at least 0.6 m above it.
            return new Vector3(at.x, Mathf.Max(at.y, Ground(at) + 0.6f), at.z);
        }

        /// <summary>The world's own trees, rocks, bushes and logs near the spot
        /// and along the line of view, hidden.</summary>
        private static void Clear(TestPilot.Check c)
        {
            // The line from behind the set out to 70 m ahead: what stands near
            // it, or close to the spot, is hidden.
            Vector3 back = World(new Vector3(0f, 0f, -12f));
            // The line from 12 m behind the origin to 70 m ahead of it.
            Vector3 cut = World(new Vector3(0f, 0f, 70f));
            var ours = new HashSet<GameObject>(Made.Where(g => g != null));

            foreach (ZNetView zn in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                GameObject go = zn?.gameObject;
                // Clones, anything placed after the snapshot, creatures and building pieces are
                // never hidden here.
                if (go == null || ours.Contains(go)
                    || Ours(go) || go.GetComponent<Character>() != null
                    || go.GetComponent<Piece>() != null)
                {
                    continue;
                }

                string name = go.name.ToLowerInvariant();
                if (!Clutter.Any(x => name.Contains(x)))
                {
                    continue;
                }

                Vector3 he = go.transform.position;
                float off = ToSegment(he, back, cut);
                float away = Vector3.Distance(new Vector3(he.x, 0f, he.z),
                    new Vector3(_o.x, 0f, _o.z));
                if (off < 12f && Vector3.Distance(he, back) < 75f || away < 16f)
                {
                    go.SetActive(false);
                    Hid.Add(go);
                }
            }

            c.Put("hidden_clutter", Hid.Count);
        }

        private static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            // How far along a to b the closest point lies, clamped to the segment's ends; the
            // 0.001 floor avoids dividing by zero when a and b meet.
            float f = Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(0.001f, d.sqrMagnitude));
            Vector3 q = a + d * f;
            // The heights are dropped only after the closest point is found, so the distance
            // returned is horizontal.
            p.y = 0f;
            q.y = 0f;
            return Vector3.Distance(p, q);
        }
    }
}
