/*
 * Runs a scripted, in-game visual check of the summoned Red One boss, registered on TestPilot as
 * three suites: a full check (Suite), hype screenshots on a chosen meadow (Hype) and fur-tint
 * comparison shots (Fur). Each suite first calls On, which records and overrides config switches
 * and forces time and weather, then Summon raises the boss and stores him in _boss and _life, the
 * state every later step shares. Steps that pose or shoot him run only when _boss is set. Every
 * picture goes through LookAt, which moves the game camera, renders offscreen, filters by
 * brightness using _floor and _ceiling, and counts results in _shots and _dark. Each suite ends by
 * resetting weather and god mode, clearing the area and writing back recorded config values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Red One as a player sees him: the switches on, him summoned,
    /// the body he is built from, his spear, his stages, the far
    /// distances and the trophy, with shots saved along the way.
    /// </summary>
    internal static class PilotRedOne
    {
        /// <summary>
        /// S labels every step passed to t.Run in all three suites, and it is the folder name that
        /// _folder returns to after Hype and Fur.
        /// </summary>
        private const string S = "redone";
        /// <summary>
        /// Name of the integer on his ZDO that Phase reads; a ZDO without it reads as stage 1.
        /// </summary>
        private const string PhaseKey = "MP_RedOnePhase";
        /// <summary>
        /// Name of the transform whose renderers Summon skips when hunting for skins outside his
        /// body; Under matches it on the renderer itself or any parent.
        /// </summary>
        private const string Ravens = "RedOneRavens";

        /// <summary>
        /// Shared by every step of a suite: Summon fills both, and each suite sets _boss to null
        /// first, so a summon that fails leaves every posing step skipped.
        /// </summary>
        private static Character _boss;
        private static RedOneLife _life;

        /// <summary>
        /// Each row is a config section and key. On records the current value of every row in
        /// Before and then sets it to true.
        /// </summary>
        private static readonly string[,] Switches =
        {
            {"0 - Features", "Red One boss"},
            {"6 - World", "Red One stages"},
            {"6 - World", "Red One ravens"},
            {"6 - World", "Red One wolves"},
            {"6 - World", "Red One calls the sky"},
            {"6 - World", "Red One raven feathers"},
            {"6 - World", "Red One throws his spear"},
            {"6 - World", "Red One spear beam"},
            {"6 - World", "Red One lightning"},
            {"6 - World", "Boss scaling"}
        };

        // The triangle counts expected for each of his three detail levels.
        private static readonly int[] Want = { 1514, 832, 423 };

        /// <summary>
        /// Makes the three suites reachable through TestPilot.Suites under the keys "redone",
        /// "redonehype" and "redonefur".
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["redonehype"] = Hype;
            TestPilot.Suites["redonefur"] = Fur;
        }

        /// <summary>
        /// Rows that On sets to false instead of true; their prior values are also kept in Before.
        /// </summary>
        private static readonly string[,] Offs =
        {
            {"6 - World", "Boss loot in a chest"}
        };

        /// <summary>
        /// Prior config values keyed as section, "|", key, e.g. "6 - World|Boss loot in a chest".
        /// The end of each suite splits on "|" to write them back, and a null value is never
        /// written.
        /// </summary>
        private static readonly Dictionary<string, object> Before = new Dictionary<string, object>();

        /// <summary>
        /// The hype shots: the boss in an open meadow in the afternoon, his
        /// spear at rest, walking and swinging, the trophy on a stand and two
        /// other bosses in daylight. Shots too dark or washed out are dropped.
        /// </summary>
        private static IEnumerator Hype(TestPilot t)
        {
            // Counters, boss and saved list start fresh. A floor of 0.14 and a ceiling of 0.7 mean
            // a shot is dropped when its sampled mean is under 14 % or over 70 % of full white,
            // or, because the ceiling is below 1, when more than 20 % of samples are near-white.
            _shots = 0;
            _dark = 0;
            _boss = null;
            _folder = "redone-hype";
            _floor = 0.14;
            _ceiling = 0.7;
            Saved.Clear();

            // On runs first, so the switches and Before are set before Meadow moves the time of
            // day.
            yield return t.Run(S, "switches on", c => On(c));
            yield return t.Run(S, "open meadow in the afternoon", c => Meadow(c), 150f);
            // A zero spot means the meadow was not found, and the hype run skips summoning.
            _onSpot = _spot != Vector3.zero;
            // _onSpot also tells Summon to raise him on the meadow rather than ahead of the
            // player.
            if (_onSpot)
                yield return t.Run(S, "summon, bind, detail levels and spear in hand", c => Summon(c), 60f);

            // Summon leaves _boss null when he never appears; every posing step is then skipped
            // and the final check fails for too few shots.
            if (_boss != null)
            {
                yield return t.Run(S, "hype shots", c => Heroic(c), 90f);
                yield return t.Run(S, "spear held at rest, walking and swinging", c => HoldShots(c), 120f);
                yield return t.Run(S, "trophy on an item stand", c => OnStand(c), 60f);
                // Other takes the prefab name to raise and the file name for its single shot.
                yield return t.Run(S, "the Gravejarl in daylight", c => Other(c, "MP_Gravejarl", "v3_gravejarl"), 60f);
                yield return t.Run(S, "Hraevengr in daylight", c => Other(c, "MP_Hraevengr", "v3_hraevengr"), 60f);
            }

            yield return t.Run(S, "hype shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("dropped", _dark);
                c.Put("files", string.Join(", ", Saved.ToArray()));
                // Needs at least four saved shots and none dropped; a single dark or washed-out
                // frame fails the run however many others were saved.
                c.Expect(_shots >= 4 && _dark == 0, _shots + " hype shots saved, " + _dark + " dropped as too dark or washed out");
            });

            // Hands time and weather back to the game: debug time off and an empty forced
            // environment.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            Player p = PilotKit.Me;
            if (p != null && p.InGodMode()) p.SetGodMode(false);

            yield return PilotLegend.ClearArea(80f);
            // Only the Offs rows are written back here; the Switches rows stay as On set them.
            for (int i = 0; i < Offs.GetLength(0); i++)
            if (Before.TryGetValue(Offs[i, 0] + "|" + Offs[i, 1], out object v) && v != null)
                    PilotKit.Cfg(Offs[i, 0], Offs[i, 1], v);
            // Puts the shot settings back to the values Suite works with, since Suite never sets
            // _folder, _floor or _ceiling itself; _onSpot false makes a later Summon use the spot
            // ahead of the player.
            _folder = S;
            _floor = 0.03;
            _ceiling = 1;
            _onSpot = false;
        }

        /// <summary>
        /// The fur collar's tint at noon and at dusk, before and after it is
        /// applied, with a vanilla wolf and the tester in wolf fur beside him.
        /// </summary>
        private static IEnumerator Fur(TestPilot t)
        {
            // A floor of 0.015 and a ceiling of 1 keep dusk frames: only a mean under 1.5 % of
            // white drops a shot, and the near-white test is off because _ceiling is not below 1.
            // Beside is emptied so Still and the cleanup only touch what Company spawns in this
            // run.
            _shots = 0;
            _dark = 0;
            _boss = null;
            _folder = "redone-fur";
            _floor = 0.015;
            _ceiling = 1;
            Saved.Clear();
            Beside.Clear();

            yield return t.Run(S, "switches on", c => On(c));
            // Ravens go off after On turned them on; Before still holds the value recorded by On,
            // so the cleanup writes that back.
            yield return t.Run(S, "ravens off for a clear view", c =>
            {
                c.Put("Red One ravens", PilotKit.Cfg("6 - World", "Red One ravens", false));
            });
            yield return t.Run(S, "open meadow", c => Meadow(c), 150f);
            // Meadow zeroes _spot when it starts, so _spot is still zero here only if Meadow
            // stopped before its end.
            _onSpot = _spot != Vector3.zero;
            if (_onSpot)
                yield return t.Run(S, "summon, bind, detail levels and spear in hand", c => Summon(c), 60f);

            if (_boss != null)
            {
                // FurRead runs before Company and FurShots, so the tint is read as the boss was
                // built, before Fill changes it.
                yield return t.Run(S, "fur collar tint", c => FurRead(c));
                yield return t.Run(S, "vanilla wolf and wolf fur beside him", c => Company(c), 60f);
                yield return t.Run(S, "fur at noon, before and after", c => FurShots(c, "noon", 0.5f), 120f);
                yield return t.Run(S, "fur at dusk, before and after", c => FurShots(c, "dusk", 0.735f), 120f);
            }

            yield return t.Run(S, "fur shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("dropped", _dark);
                c.Put("files", string.Join(", ", Saved.ToArray()));
                // Sixteen comes from FurShots: four shots per look, two looks (before and after)
                // per time of day, and two times, noon and dusk.
                c.Expect(_shots >= 16 && _dark == 0, _shots + " fur shots saved, " + _dark + " dropped as too dark or washed out");
            });

            // Leaves the mantle materials at the darker tint whatever look FurShots applied last,
            // then removes the spawned wolf and clears the tester's bag.
            Fill(RedOne.FurTint);
            foreach (GameObject g in Beside) PilotKit.Remove(g);
            Beside.Clear();
            Player p = PilotKit.Me;
            if (p != null)
            {
                PilotKit.ClearBag();
                if (p.InGodMode()) p.SetGodMode(false);
            }
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            yield return PilotLegend.ClearArea(80f);
            // Every recorded row, switches and offs alike, is written back.
            foreach (KeyValuePair<string, object> e in Before)
            {
                string[] key = e.Key.Split('|');
                if (e.Value != null) PilotKit.Cfg(key[0], key[1], e.Value);
            }
            // _ceiling is already 1 from the start of Fur, so only _folder, _floor and _onSpot are
            // reset.
            _folder = S;
            _floor = 0.03;
            _onSpot = false;
        }

        // The sun the shots are taken into, flattened onto the ground.
        private static Vector3 Sunward()
        {
            // The light's forward points from the sun onto the scene, so its negative points
            // toward the sun; with no light, world forward is used.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 d = sun != null ? -sun.transform.forward : Vector3.forward;
            // y is zeroed so poses and camera offsets built from this vector stay level.
            d.y = 0f;
            // When the sun is almost straight up or down, the flattened vector is shorter than
            // about 0.032 (squared length 0.001), so world forward is used instead of normalising
            // it.
            return d.sqrMagnitude >= 0.001f ? d.normalized : Vector3.forward;
        }

        // The boss back to facing the sun.
        private static void Face()
        {
            // Both the transform and the look direction are aimed sunward, so a camera placed on
            // the sun side by LookAt sees his lit front.
            if (_boss == null) return;
            _boss.transform.rotation = Quaternion.LookRotation(Sunward());
            _boss.SetLookDir(Sunward(), 0f);
        }

        // A flat, clear piece of open meadow near the start temple.
        private static Vector3 _spot = Vector3.zero;
        /// <summary>
        /// True only from a Meadow that reached its end until the end of Hype or Fur; Summon reads
        /// it to choose where to raise him.
        /// </summary>
        private static bool _onSpot;

        private static IEnumerator Meadow(TestPilot.Check c)
        {
            // Zeroed first, so a run that stops before the end leaves the zero that Hype and Fur
            // test for.
            _spot = Vector3.zero;
            Player p = PilotKit.Me;
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                // Day fraction 0.583, a little past the 0.5 that FurShots uses for noon, under
                // forced clear weather.
                EnvMan.instance.m_debugTime = 0.583f;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            WorldGenerator w = WorldGenerator.instance;
            // Sea level falls back to 30 when there is no zone system.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 temple = Vector3.zero;
            // Without a start temple, the ring is centred on the world origin.
            if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance t))
                temple = t.m_position;
            c.Put("start_temple", temple.ToString("F0"));

            Vector3 found = Vector3.zero;
            float best = float.MaxValue;
            // Sixteen candidates on a 35 m ring, 22.5 degrees (pi/8) apart; e.g. i = 4 gives angle
            // pi/2, the point 35 m along +z from the temple.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                float x = temple.x + Mathf.Cos(angle) * 35f;
                float z = temple.z + Mathf.Sin(angle) * 35f;
                // Candidates outside the Meadows biome, or less than 1.5 m above sea level on the
                // next line, are skipped.
                if (w.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows) continue;
                if (w.GetHeight(x, z) < water + 1.5f) continue;
                float h = w.GetHeight(x, z);
                // Roughness sums the absolute height difference to eight points 10 m away, 45
                // degrees apart; a point 1 m higher than four neighbours and level with the other
                // four scores 4. The lowest score wins.
                float rough = 0f;
                for (int k = 0; k < 8; k++)
                {
                    float around = k * Mathf.PI / 4f;
                    rough += Mathf.Abs(w.GetHeight(x + Mathf.Cos(around) * 10f, z + Mathf.Sin(around) * 10f) - h);
                }
                if (rough < best)
                {
                    best = rough;
                    found = new Vector3(x, h, z);
                }
            }
            // best still at MaxValue means every candidate was skipped; the point 35 m along +x
            // from the temple is then used even if it is not meadow.
            if (best == float.MaxValue)
                found = new Vector3(temple.x + 35f, w.GetHeight(temple.x + 35f, temple.z), temple.z);
            c.Put("roughness", best.ToString("0.0"));
            c.Put("meadow", found.ToString("F0"));

            // God mode stays on from here; each suite's cleanup turns it off.
            if (!p.InGodMode()) p.SetGodMode(true);
            p.TeleportTo(found + Vector3.up * 2f, Quaternion.identity, true);
            // Polls every 0.5 s for up to 60 s while the teleport runs or the zone is unloaded,
            // then waits a further 6 s.
            for (float w2 = 0; w2 < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(found)); w2 += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(6f);

            // Clear the clearing before the boss comes to it.
            int removed = 0;
            // Trees and non-character destructibles within 45 m are removed and counted;
            // characters other than players within 60 m are removed without being counted.
            foreach (TreeBase tr in PilotKit.Near<TreeBase>(found, 45f)) { PilotKit.Remove(tr.gameObject); removed++; }
            foreach (Destructible d in PilotKit.Near<Destructible>(found, 45f))
                if (d.GetComponent<Character>() == null) { PilotKit.Remove(d.gameObject); removed++; }
            foreach (Character ch in Character.GetAllCharacters().ToList())
            {
                if (ch == null || ch is Player) continue;
                if (Vector3.Distance(ch.transform.position, found) < 60) PilotKit.Remove(ch.gameObject);
            }
            c.Put("cleared", removed);

            // _spot takes the ground height under the chosen point; the tester then stands 16 m
            // from it toward the sun, 0.5 m up.
            _spot = new Vector3(found.x, ZoneSystem.instance.GetGroundHeight(found), found.z);
            p.transform.position = _spot + Sunward() * 16f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(2f);

            c.Put("biome", w.GetBiome(found).ToString());
            c.Put("time_of_day", EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.000") : "?");
            c.Put("weather", EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
                ? EnvMan.instance.GetCurrentEnvironment().m_name : "?");
        }

        // Keep the boss on the spot and facing the sun. Called before every pose.
        private static void Pin()
        {
            // The AI stays off after this until Calm(false), which only Idle and Far call.
            Calm(true);
            Face();
            Rigidbody rb = _boss != null ? _boss.GetComponent<Rigidbody>() : null;
            // Zeroing velocity stops drift already under way before a frame is taken.
            if (rb != null) rb.velocity = Vector3.zero;
        }

        // Where the spear sits: its hold, tilt and heights, its clearance
        // from his horns and body, and anything else drawn in his hands.
        private static void Spear(TestPilot.Check c, string tag)
        {
            // Only active transforms are searched for the spear, so a hidden spear reports "no
            // spear found" after hold and slide are logged.
            RedOneLife life = _boss.GetComponent<RedOneLife>();
            Transform spear = null;
            foreach (Transform t in _boss.GetComponentsInChildren<Transform>(false))
                if (t.name == "MP_RedOneSpear") { spear = t; break; }
            c.Put(tag + "_hold", life != null ? life.Hold.ToString("0.00") : "?");
            c.Put(tag + "_slide", life != null ? life.Slide.ToString("0.00") : "?");
            if (spear == null) { c.Note(tag + ": no spear found"); return; }

            // host is the world y scale of the hand the spear hangs from, or his own scale when it
            // has no parent; both lengths below scale by it and by the spear's own y scale.
            float host = spear.parent != null ? spear.parent.lossyScale.y : _boss.transform.localScale.x;
            float ownScale = spear.localScale.y;
            // The butt lies 0.97 and the tip 1.52 units along the spear's up axis; with host 1.5
            // and own scale 1 the butt is 1.455 m below the pivot and the tip 2.28 m above.
            Vector3 butt = spear.position - spear.up * 0.97f * host * ownScale;
            Vector3 tip = spear.position + spear.up * 1.52f * host * ownScale;
            Vector3 hand = spear.parent != null ? spear.parent.position : spear.position;
            float feet = _boss.transform.position.y;
            // Tilt is the angle from vertical: 0 is upright, 90 is level. Heights below are
            // measured from his feet.
            c.Put(tag + "_tilt", Vector3.Angle(spear.up, Vector3.up).ToString("0"));
            c.Put(tag + "_grip_height", (hand.y - feet).ToString("0.00"));
            c.Put(tag + "_butt_height", (butt.y - feet).ToString("0.00"));
            c.Put(tag + "_tip_height", (tip.y - feet).ToString("0.00"));

            // The clearance from the blade to the nearer horn of his helm.
            Transform head = Find(_boss.transform, "Head");
            if (head != null)
            {
                float scale = _boss.transform.localScale.x;
                float near = float.MaxValue;
                foreach (float side in new[] { 1f, -1f })
                {
                    // Each horn is placed 0.42 scale units above the head bone and 0.33 to either
                    // side. E.g. butt at the origin, tip at (0, 2.49, 0), horn at (0.5, 3, 0): s =
                    // 7.47 / 6.20 clamps to 1, so the distance is to the tip, about 0.71.
                    Vector3 horn = head.position + _boss.transform.up * 0.42f * scale + _boss.transform.right * 0.33f * scale * side;
                    Vector3 ax = tip - butt;
                    // The Max with 1e-6 avoids dividing by zero on a zero-length axis; the dot is
                    // then 0, so s is 0 and the butt is used.
                    float s = Mathf.Clamp01(Vector3.Dot(horn - butt, ax) / Mathf.Max(ax.sqrMagnitude, 1e-6f));
                    near = Mathf.Min(near, Vector3.Distance(horn, butt + ax * s));
                }
                c.Put(tag + "_clear_of_horns", near.ToString("0.00"));
                c.Put(tag + "_helm_top", (head.position.y + 0.42f * scale - feet).ToString("0.00"));
            }
            c.Put(tag + "_spear_scale", spear.localScale.ToString("0.0"));
            List<string> strays = new List<string>();
            // Only active renderers under each hand bone are examined.
            foreach (string name in new[] { "RightHand", "LeftHand" })
            {
                Transform j = Find(_boss.transform, name);
                if (j == null) continue;
                foreach (Renderer r in j.GetComponentsInChildren<Renderer>(false))
                {
                    // Our own blade is supposed to be drawn; anything else
                    // in his hands is a stray.
                    bool ours = false;
                    // Walks from the renderer up to the hand, stopping before the hand itself,
                    // looking for the spear by name.
                    for (Transform x = r.transform; x != null && x != j; x = x.parent)
                        if (x.name == "MP_RedOneSpear") ours = true;
                    if (!ours && r.enabled && !r.forceRenderingOff)
                    strays.Add(name + ":" + r.gameObject.name + "(" + r.GetType().Name + ")");
                }
            }
            c.Put(tag + "_other_drawn_in_hands", strays.Count == 0 ? "none" : string.Join(", ", strays.ToArray()));
            // Any enabled, not forced-off renderer outside his spear fails the check; a renderer
            // merely forced off does not.
            c.Expect(strays.Count == 0, tag + ": something besides his spear is drawn in his hands: " + string.Join(", ", strays.ToArray()));

            if (life != null)
            {
                // Counts and names kept by his RedOneLife are logged as they stand.
                c.Put(tag + "_spears_in_hand", life.SpearsInHand);
                c.Put(tag + "_spears_shown", life.SpearsShown);
                c.Put(tag + "_spear_parents", life.SpearParents);
                c.Put(tag + "_stray_hidden", life.StrayNames);
            }

            // The distance from his head and body to the blade's line
            // (axis from butt to tip, clamped along it).
            foreach (string part in new[] { "Head", "Spine2", "Hips" })
            {
                Transform p2 = Find(_boss.transform, part);
                if (p2 == null) continue;
                Vector3 ax = tip - butt;
                float s = Mathf.Clamp01(Vector3.Dot(p2.position - butt, ax) / Mathf.Max(ax.sqrMagnitude, 1e-6f));
                float near = Vector3.Distance(p2.position, butt + ax * s);
                c.Put(tag + "_clear_of_" + part, near.ToString("0.00"));
            }
        }

        private static IEnumerator HoldShots(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            // At rest.
            Pin();
            // Tester 30 m sunward. Pin is repeated after the wait and before each later shot to
            // undo any turn or drift since the last one.
            p.transform.position = _boss.transform.position + Sunward() * 30f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1.5f);
            Pin();
            float size = _boss.transform.localScale.x;
            Vector3 sun = Sunward();
            Spear(c, "idle");
            RedOneLife life = _boss.GetComponent<RedOneLife>();
            // Hold is read right after Pin; anything at or below 0.95 fails.
            c.Expect(life != null && life.Hold > 0.95f, "the rest hold is not on while he stands");
            // Camera 12 degrees off his sun-facing line, 7.5 m out and one scale unit below an aim
            // point 2 scale units up, so it looks slightly upward.
            yield return LookAt("v7_idle_front", _boss.transform.position + Vector3.up * 2f * size, sun, 12f, 7.5f, -1f * size, c);
            Pin();
            yield return LookAt("v7_idle_side", _boss.transform.position + Vector3.up * 2f * size, sun, 80f, 7.5f, -1f * size, c);

            // Walking across the sun's direction.
            Vector3 walk = Vector3.Cross(Vector3.up, sun).normalized;
            _boss.transform.rotation = Quaternion.LookRotation(walk);
            _boss.SetLookDir(walk, 0f);
            // Walk mode and a move direction drive him for 1.2 s; "walked" logs the level distance
            // covered, and the shots are taken while he still moves.
            _boss.SetWalk(true);
            _boss.SetMoveDir(walk);
            Vector3 from = _boss.transform.position;
            yield return new WaitForSeconds(1.2f);
            c.Put("walked", Utils.DistanceXZ(from, _boss.transform.position).ToString("0.0"));
            Spear(c, "walk");
            yield return LookAt("v7_walk_front", _boss.transform.position + walk * 0.6f + Vector3.up * 2f * size, walk, 15f, 7.5f, -1f * size, c);
            yield return LookAt("v7_walk_side", _boss.transform.position + Vector3.up * 2f * size, walk, 90f, 7.5f, -1f * size, c);
            // Movement is stopped and walk mode cleared, with 1 s to settle before the swings.
            _boss.SetMoveDir(Vector3.zero);
            _boss.SetWalk(false);
            yield return new WaitForSeconds(1f);

            // Swinging, from the front and in profile.
            Humanoid man = _boss as Humanoid;
            // Each entry is a shot name and a turn angle in degrees, parsed with float.Parse for
            // LookAt.
            foreach (string[] shot in new[] { new[] { "v7_swing_front", "10" }, new[] { "v7_swing_side", "80" } })
            {
                Pin();
                bool swung = false;
                // Up to six attempts 0.5 s apart; when he is not a Humanoid, swung stays false
                // without any attempt.
                for (int tries = 0; tries < 6 && !swung && man != null; tries++)
                {
                    swung = man.StartAttack(null, false);
                    if (!swung) yield return new WaitForSeconds(0.5f);
                }
                c.Put(shot[0] + "_started", swung);
                // 0.15 s into the swing the spear is measured and the frame taken, then 2.5 s lets
                // the swing finish before the next one.
                yield return new WaitForSeconds(0.15f);
                Spear(c, shot[0]);
                yield return LookAt(shot[0], _boss.transform.position + Vector3.up * 2.2f * size, sun, float.Parse(shot[1]), 7.5f, -1f * size, c);
                yield return new WaitForSeconds(2.5f);
            }
            Pin();
            // A last measurement after both swings, tagged "after".
            Spear(c, "after");
        }

        // The hype shots: low, with the sun behind him, standing, wide,
        // the helm up close, and a swing.
        private static IEnumerator Heroic(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            Pin();
            // Tester 25 m sunward, then 2.5 s before Look logs the body's material state.
            p.transform.position = _boss.transform.position + Sunward() * 25f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(2.5f);
            Pin();
            Look(c);

            float size = _boss.transform.localScale.x;
            Vector3 feet = _boss.transform.position;
            Vector3 sun = Sunward();

            // Standing tall with the spear up.
            yield return LookAt("v3_standing", feet + Vector3.up * 2.3f * size, sun, 20f, 6.2f, -1.5f * size, c);

            Pin();
            // A negative turn swings the camera to the other side of his facing.
            yield return LookAt("v3_standing_wide", feet + Vector3.up * 2f * size, sun, -25f, 7f, -1.2f * size, c);

            // The helmet up close.
            Pin();
            Transform head = Find(_boss.transform, "Head");
            // Without a head bone the focus is 3.6 m above his feet, not scaled by his size.
            Vector3 helm = head != null ? head.position + Vector3.up * 0.12f * size : feet + Vector3.up * 3.6f;
            yield return LookAt("v3_helm", helm, sun, 8f, 2f * size, -0.3f * size, c);

            // The swing.
            Humanoid man = _boss as Humanoid;
            bool swung = false;
            // Pin before each try, 0.6 s between failed tries, at most six tries.
            for (int tries = 0; tries < 6 && !swung && man != null; tries++)
            {
                Pin();
                swung = man.StartAttack(null, false);
                if (!swung) yield return new WaitForSeconds(0.6f);
            }
            c.Put("swing_started", swung);
            if (swung)
            {
                // Only 0.05 s into the swing before the frame is taken.
                yield return new WaitForSeconds(0.05f);
                yield return LookAt("v3_attack", _boss.transform.position + Vector3.up * 2.2f * size, sun, 30f, 6.4f, -1.5f * size, c);
            }
            // A swing that never starts fails the check, after its absence is logged.
            c.Expect(swung, "he would not start a swing");
            yield return new WaitForSeconds(2f);
            Pin();
        }

        // The material, layers and lighting of his LOD0 body, for the log.
        private static void Look(TestPilot.Check c)
        {
            // Reads only the first renderer of LOD 0; with no LOD group or an empty first level it
            // notes that and returns.
            LODGroup group = _life != null ? _life.Levels : null;
            LOD[] lods = group != null ? group.GetLODs() : new LOD[0];
            Renderer first = lods.Length > 0 && lods[0].renderers.Length > 0 ? lods[0].renderers[0] : null;
            Material mat = first != null ? first.sharedMaterial : null;
            if (mat == null) { c.Note("no LOD0 material to read"); return; }

            c.Put("lod0_shader", mat.shader != null ? mat.shader.name : "none");
            c.Put("lod0_material", mat.name);
            c.Put("lod0_color", mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString() : "-");
            c.Put("lod0_emission", mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor").ToString() : "-");
            c.Put("lod0_maintex", mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null ? mat.GetTexture("_MainTex").name : "none");
            c.Put("lod0_bump", mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? mat.GetTexture("_BumpMap").name : "none");
            c.Put("lod0_keywords", string.Join(" ", mat.shaderKeywords));
            c.Put("lod0_property_block", first.HasPropertyBlock());
            c.Put("lod0_layer", LayerMask.LayerToName(first.gameObject.layer));
            c.Put("root_layer", LayerMask.LayerToName(_boss.gameObject.layer));
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Tests whether the body's layer bit is in the sun's culling mask; e.g. layer 9 tests
            // bit 1 << 9 = 512.
            c.Put("sun_lights_body", sun != null && (sun.cullingMask & (1 << first.gameObject.layer)) != 0);

            // A property block overrides material values at draw time, so its colours are logged
            // alongside the material's.
            if (first.HasPropertyBlock())
            {
                MaterialPropertyBlock b = new MaterialPropertyBlock();
                first.GetPropertyBlock(b);
                c.Put("block_color", b.GetColor("_Color").ToString());
                c.Put("block_emission", b.GetColor("_EmissionColor").ToString());
            }
            // -1 when the renderer is not skinned or has no mesh; otherwise the number of vertex
            // colours, 0 when the mesh carries none.
            c.Put("vertex_colours", first is SkinnedMeshRenderer sk && sk.sharedMesh != null ? sk.sharedMesh.colors.Length : -1);
        }

        // Another boss raised beside the spot and shot in daylight, framed
        // by the height of his rebuilt parts.
        private static IEnumerator Other(TestPilot.Check c, string prefab, string shot)
        {
            Player p = PilotKit.Me;
            GameObject made = PilotKit.Prefab(prefab);
            // A missing prefab skips the step instead of failing it.
            if (made == null) { c.Skip(prefab + " is not in this world"); yield break; }
            Vector3 sun = Sunward();
            Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;
            // 14 m to the opposite side from the item stand, which OnStand puts 9 m along +side.
            Vector3 at = _spot - side * 14f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            BossOrigin.Raise(made, at, Quaternion.LookRotation(sun));
            Character boss = null;
            // Polls within 30 m of the spot every 0.5 s for up to 20 s.
            for (float w = 0; w < 20f && boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear(prefab, at, 30f);
            }
            if (!c.Expect(boss != null, prefab + " never appeared")) yield break;
            yield return new WaitForSeconds(3f);
            MonsterAI ai = boss.GetComponent<MonsterAI>();
            // AI off so he keeps the sun-facing turn set next.
            if (ai != null) ai.enabled = false;
            boss.transform.rotation = Quaternion.LookRotation(sun);
            boss.SetLookDir(sun, 0f);
            p.transform.position = boss.transform.position + sun * 30f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1.5f);
            // How tall the rebuilt parts stand off the ground.
            float top = 0f;
            int parts = 0;
            // Only enabled MosskinOn_ skinned parts count; top is the highest bounds point above
            // his feet.
            foreach (SkinnedMeshRenderer r in boss.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal)) continue;
                if (!r.enabled || r.forceRenderingOff) continue;
                top = Mathf.Max(top, r.bounds.max.y - boss.transform.position.y);
                parts++;
            }
            // Under 0.5 m, e.g. when no such parts draw, the height falls back to 2.5 times his
            // scale.
            if (top < 0.5f) top = 2.5f * boss.transform.localScale.x;
            c.Put("rebound_parts", parts);
            c.Put("height", top.ToString("0.00"));
            boss.transform.rotation = Quaternion.LookRotation(sun);
            // Frame scales with height: top 3 aims 1.65 m up, from 4.8 m away and 0.6 m below that
            // point.
            yield return LookAt(shot, boss.transform.position + Vector3.up * top * 0.55f, sun, 15f, top * 1.6f, -top * 0.2f, c);
            // Removed after the shot so the next step has only the Red One on the meadow.
            PilotKit.Remove(boss.gameObject);
            yield return new WaitForSeconds(1f);
        }

        // The trophy hung on a vanilla item stand.
        private static IEnumerator OnStand(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 sun = Sunward();
            Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;

            Vector3 spot = _spot + side * 9f;
            // 9 m along +side and 1.6 m over the ground.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 1.6f;
            GameObject stand = PilotKit.Prefab("itemstand");
            if (!c.Expect(stand != null, "no vanilla itemstand")) yield break;
            GameObject made = UnityEngine.Object.Instantiate(stand, spot, Quaternion.LookRotation(sun));
            Piece pc = made.GetComponent<Piece>();
            // The stand is claimed for the tester's player ID with a default platform user.
            if (pc != null) pc.SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
            ItemStand s = made.GetComponentInChildren<ItemStand>();
            ItemDrop.ItemData trophy = PilotKit.Give("MP_RedOneTrophy", 1, 1);
            bool used = false;
            // UseItem hangs the trophy; then up to 4 s in 0.2 s steps for the attachment to
            // appear.
            if (s != null && trophy != null) used = s.UseItem(p, trophy);
            for (float u = 0; u < 4f && s != null && !s.HaveAttachment(); u += 0.2f)
                yield return new WaitForSeconds(0.2f);
            c.Put("hung", s != null && s.HaveAttachment());
            c.Expect(used && s != null && s.HaveAttachment(), "the trophy did not hang on the stand");

            yield return new WaitForSeconds(1f);
            // Framed on the bounds of the trophy and the stand's small parts.
            Bounds b = new Bounds(spot, Vector3.zero);
            int framed = 0;
            foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>())
            {
                // Trophy renderers are always kept; other renderers only when their bounds
                // diagonal is under 1.2 m, so large stand parts do not widen the frame.
                bool trophyPart = r.transform.GetComponentInParent<ItemDrop>() != null
                    || r.gameObject.name.Contains("MP_RedOneTrophy")
                    || r.transform.root != made.transform;
                if (!trophyPart && r.bounds.size.magnitude >= 1.2f) continue;
                // The first kept renderer replaces the zero-sized start bounds, so the spot stays
                // the centre only when nothing is kept.
                if (framed == 0) b = r.bounds; else b.Encapsulate(r.bounds);
                framed++;
            }
            c.Put("stand_parts_framed", framed);
            Vector3 eye = b.center;
            // Straight on, then turned a little and a little up.
            yield return LookAt("v3_trophy", eye, sun, 0f, 1.6f, 0f, c);
            yield return LookAt("v3_trophy_three", eye, sun, 30f, 1.7f, 0.05f, c);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Unlike Hype and Fur, Suite keeps the current _folder, _floor and _ceiling and leaves
            // _onSpot as it is; both other suites reset those to "redone", 0.03, 1 and false at
            // their end.
            _shots = 0;
            _dark = 0;
            _boss = null;

            yield return t.Run(S, "switches on", c => On(c));
            // No Meadow step here, so Summon places him 12 m ahead of the player unless _onSpot is
            // still set.
            yield return t.Run(S, "summon, bind, detail levels and spear in hand", c => Summon(c), 60f);
            if (_boss != null)
            {
                yield return t.Run(S, "standing still", c => Idle(c), 60f);
                yield return t.Run(S, "attacking", c => Attack(c), 60f);
                // Stage two is checked at 60 % health and stage three at 25 %.
                yield return t.Run(S, "stage two", c => Stage(c, 0.6f, 2), 60f);
                yield return t.Run(S, "stage three", c => Stage(c, 0.25f, 3), 60f);
                yield return t.Run(S, "far away, lower detail", c => Far(c), 60f);
                yield return t.Run(S, "kill and trophy", c => Kill(c), 60f);
            }
            // Only logs the counts; this step sets no expectation.
            yield return t.Run(S, "shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("dropped_black", _dark);
            });

            Player p = PilotKit.Me;
            if (p != null && p.InGodMode()) p.SetGodMode(false);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            yield return PilotLegend.ClearArea(80f);
            // Every recorded row, switches and offs alike, is written back.
            foreach (KeyValuePair<string, object> e in Before)
            {
                string[] key = e.Key.Split('|');
                if (e.Value != null) PilotKit.Cfg(key[0], key[1], e.Value);
            }
        }

        private static void On(TestPilot.Check c)
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                // Day fraction 0.44 under forced clear weather; Meadow and FurShots later move it.
                EnvMan.instance.m_debugTime = 0.44f;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            // Before is cleared so each run records fresh values; whatever CfgGet returns is
            // stored, and the cleanups skip nulls.
            Before.Clear();
            for (int i = 0; i < Switches.GetLength(0); i++)
            {
                string s = Switches[i, 0], k = Switches[i, 1];
                Before[s + "|" + k] = PilotKit.CfgGet(s, k);
                c.Put(k, PilotKit.Cfg(s, k, true));
            }
            // The boss's loot lands as a dropped item rather than in a chest.
            for (int i = 0; i < Offs.GetLength(0); i++)
            {
                // Captured before the switch, so a run hands back whatever
                // the tester had it set to.
                Before[Offs[i, 0] + "|" + Offs[i, 1]] = PilotKit.CfgGet(Offs[i, 0], Offs[i, 1]);
                c.Put(Offs[i, 1], PilotKit.Cfg(Offs[i, 0], Offs[i, 1], false));
            }

            // Turn off motion blur and depth of field left on by whatever
            // ran before this one.
            if (CameraEffects.instance != null)
            {
                // Traverse finds each method by name and single bool parameter and invokes it with
                // false through reflection.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(false);
                Traverse.Create(CameraEffects.instance).Method("SetDof", new[] { typeof(bool) }).GetValue(false);
                c.Put("blur_off", true);
            }

            c.Put("prefab", PilotKit.Prefab("MP_RedOne") != null);
            c.Put("trophy_item", ObjectDB.instance.GetItemPrefab("MP_RedOneTrophy") != null);
            c.Expect(PilotKit.Prefab("MP_RedOne") != null, "MP_RedOne is not in ZNetScene");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_RedOneTrophy") != null, "no trophy item");

            GameObject model = RedOnePrize.HatModel();
            // Trophy triangle count: index count of submesh 0 divided by 3, summed over every mesh
            // filter, inactive ones included; e.g. 1,200 indices make 400 triangles.
            c.Put("trophy_model_tris", model != null
                ? model.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh != null ? (int)(f.sharedMesh.GetIndexCount(0) / 3) : 0)
                : 0);
            c.Expect(model != null, "the bundle carries no trophy model");
        }

        /// <summary>Turns his AI off while he is posed, and back on.</summary>
        private static void Calm(bool still)
        {
            // With still true the AI is disabled, with false enabled; nothing happens without a
            // boss or a MonsterAI.
            if (_boss == null) return;
            MonsterAI ai = _boss.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = !still;
        }

        private static IEnumerator Summon(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Bag cleared, tester healed and made invulnerable before the summon.
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            if (!p.InGodMode()) p.SetGodMode(true);
            // Clear the view first.
            yield return PilotLegend.ClearArea(60f);
            int removed = 0;
            foreach (TreeBase t in PilotKit.Near<TreeBase>(p.transform.position, 40f)) { PilotKit.Remove(t.gameObject); removed++; }
            foreach (Destructible d in PilotKit.Near<Destructible>(p.transform.position, 40f))
                if (d.GetComponent<Character>() == null) { PilotKit.Remove(d.gameObject); removed++; }
            c.Put("cleared_for_the_view", removed);

            // On the meadow's flat, away from the sun, when a suite has
            // found one; otherwise ahead of the player.
            Vector3 spot = PilotKit.Ahead(12f, 0f);
            if (_onSpot)
            {
                Vector3 sun = Sunward();
                // 9 m from the spot away from the sun, while the tester stands 16 m on the sun
                // side, so the two are 25 m apart with the tester sunward.
                spot = _spot - sun * 9f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
            }
            // He is turned toward the tester; flattening the vector keeps him upright.
            Vector3 face = Vector3.ProjectOnPlane(p.transform.position - spot, Vector3.up);
            Quaternion away = Quaternion.LookRotation(face.normalized);
            BossOrigin.Raise(PilotKit.Prefab("MP_RedOne"), spot, away);

            // Searches 120 m around the tester every 0.5 s for up to 25 s.
            for (float w = 0f; w < 25f && _boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = PilotLegend.FindNear("MP_RedOne", p.transform.position, 120f);
            }
            if (!c.Expect(_boss != null, "he never appeared")) yield break;
            ZNetView nv = _boss.GetComponent<ZNetView>();
            // Takes network ownership of him when another peer holds it.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            yield return new WaitForSeconds(3f);

            _life = _boss.GetComponent<RedOneLife>();
            c.Put("health", _boss.GetMaxHealth());
            c.Put("scale", _boss.transform.localScale.x.ToString("0.00"));
            c.Put("bound", _life != null && _life.Bound);
            c.Put("fit_scale", RedOneBind.FitScale.ToString("0.000"));
            c.Expect(_life != null && _life.Bound, "his body did not take the Charred's bones");
            // FitScale must lie strictly between 0.98 and 1.02.
            c.Expect(Mathf.Abs(RedOneBind.FitScale - 1f) < 0.02f, "the fit scale is " + RedOneBind.FitScale.ToString("0.000") + ", not 1");

            // Each detail level is held within five per cent of its expected
            // triangle count, and every one draws his plates and skirt.
            LODGroup group = _life != null ? _life.Levels : null;
            LOD[] lods = group != null ? group.GetLODs() : new LOD[0];
            c.Put("detail_levels", lods.Length);
            c.Expect(lods.Length == 3, "he has " + lods.Length + " detail levels, not 3");
            for (int i = 0; i < lods.Length && i < Want.Length; i++)
            {
                // tris counts only the first renderer of a level; total adds every renderer on it.
                int tris = lods[i].renderers.Length > 0 ? RedOneLife.Tris(lods[i].renderers[0]) : 0;
                int total = 0;
                List<string> names = new List<string>();
                foreach (Renderer r in lods[i].renderers) { total += RedOneLife.Tris(r); names.Add(r != null ? r.gameObject.name : "null"); }
                c.Put("lod" + i + "_tris", tris);
                c.Put("lod" + i + "_tris_with_worn_parts", total);
                c.Put("lod" + i + "_parts", string.Join(", ", names.ToArray()));
                // Integer tolerance Want/20: 1514 allows 75 (1439 to 1589), 832 allows 41 (791 to
                // 873), 423 allows 21 (402 to 444).
                c.Expect(Mathf.Abs(tris - Want[i]) <= Want[i] / 20, "detail level " + i + " has " + tris + " triangles");
                // Both MosskinOn_Plates and MosskinOn_Skirt must be among the renderer names of
                // every level.
                c.Expect(names.Contains("MosskinOn_Plates") && names.Contains("MosskinOn_Skirt"),
                    "detail level " + i + " draws " + string.Join(", ", names.ToArray()) + ", not his plates and skirt");
            }

            // Every skin drawn outside his own body, on the spawned boss.
            int broken = 0, exposed = 0, inBody = 0;
            // RedOneLods is looked up only as a direct child of his root.
            Transform body = _boss.transform.Find("RedOneLods");
            foreach (Renderer r in _boss.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (r is LineRenderer) continue;
                // Particle and line renderers, and inactive objects, are ignored.
                if (!r.gameObject.activeInHierarchy) continue;
                // A part whose material will not load draws with the error shader.
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && r.sharedMaterial.shader.name == "Hidden/InternalErrorShader") broken++;
                // The error-shader test runs before this, so body parts count toward "magenta"
                // too.
                if (body != null && r.transform.IsChildOf(body)) { inBody++; continue; }
                // The ravens circle him apart from his body by design.
                if (Under(r.transform, Ravens)) continue;
                if (r.forceRenderingOff || !r.enabled) continue;
                // Only skinned renderers outside the body count as exposed; other visible meshes
                // there pass.
                if (r is SkinnedMeshRenderer)
                {
                    exposed++;
                    c.Note("skinned part showing outside his body: " + Where(r.transform));
                }
            }
            c.Put("body_renderers", inBody);
            c.Put("magenta", broken);
            c.Put("host_skins_showing", exposed);
            c.Expect(broken == 0, broken + " part(s) draw magenta");
            c.Expect(exposed == 0, exposed + " of the Charred's own skins still show");

            // His whole height across the idle animation, his tallest
            // point and his lowest.
            float tall = 0f, low = float.MaxValue;
            // Twelve samples 0.15 s apart, about 1.8 s of idle, each measuring the top of the
            // first LOD 0 renderer above his root.
            for (int look = 0; look < 12 && lods.Length > 0 && lods[0].renderers.Length > 0 && _boss != null; look++)
            {
                float h = lods[0].renderers[0].bounds.max.y - _boss.transform.position.y;
                tall = Mathf.Max(tall, h);
                low = Mathf.Min(low, h);
                yield return new WaitForSeconds(0.15f);
            }
            c.Put("standing_height", tall.ToString("0.00"));
            c.Put("lowest_height_in_idle", low == float.MaxValue ? "none" : low.ToString("0.00"));
            // The tallest sample must lie strictly between 3.4 and 4.6 m.
            c.Expect(tall > 3.4f && tall < 4.6f, "he stands " + tall.ToString("0.00") + " m tall");

            // The spear: in his right hand.
            Transform hand = Find(_boss.transform, "RightHand");
            Transform spear = null;
            // Inactive objects are walked but skipped by the activeInHierarchy test.
            foreach (Transform t in _boss.GetComponentsInChildren<Transform>(true))
                if (t.name == "MP_RedOneSpear" && t.gameObject.activeInHierarchy) { spear = t; break; }
            c.Put("spear_found", spear != null);
            c.Expect(spear != null, "no spear in his hand");
            if (spear != null && hand != null)
            {
                Renderer drawn = spear.GetComponentInChildren<Renderer>();
                c.Put("spear_drawn", drawn != null && drawn.enabled && !drawn.forceRenderingOff);
                // The grip's distance from the hand bone, divided by his scale.
                float gap = Vector3.Distance((spear.parent != null ? spear.parent : spear).position, hand.position)
                    / Mathf.Max(0.01f, _boss.transform.localScale.x);
                c.Put("grip_from_hand_bone", gap.ToString("0.000"));
                c.Expect(gap < 0.25f, "the spear grip sits " + gap.ToString("0.00") + " m from his hand");
            }
        }

        // Whether the transform or one of its parents has the given name.
        private static bool Under(Transform t, string name)
        {
            // The transform itself is tested first, then each parent up to the scene root.
            for (Transform x = t; x != null; x = x.parent)
                if (x.name == name) return true;
            return false;
        }

        // The path of a transform below the boss.
        private static string Where(Transform t)
        {
            string path = t.name;
            // Stops below his root, so his own name is left off; a transform outside him is traced
            // up to its scene root.
            for (Transform x = t.parent; x != null && x != _boss.transform; x = x.parent)
                path = x.name + "/" + path;
            return path;
        }

        private static Transform Find(Transform root, string name)
        {
            // Depth-first over the root and all descendants, inactive ones included; the first
            // match wins, null when none.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private static IEnumerator Idle(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Calm(true);
            // Tester 16 m in front of him and 0.3 m up, with his AI off for the poses.
            p.transform.position = _boss.transform.position + _boss.transform.forward * 16f + Vector3.up * 0.3f;
            yield return new WaitForSeconds(2f);
            // Five Look shots: front, 40, 90 and 180 degrees, then the face 3 m out at 2.65 scale
            // units up.
            yield return Look("idle_front", _boss, 0f, 9f, 1.5f, 2.4f, c);
            yield return Look("idle_three", _boss, 40f, 8f, 1.5f, 2.4f, c);
            yield return Look("idle_side", _boss, 90f, 8f, 1.5f, 2.4f, c);
            yield return Look("idle_back", _boss, 180f, 8f, 1.5f, 2.4f, c);
            yield return Look("idle_face", _boss, 25f, 3f, 0.15f, 2.65f, c);
            Transform hand = Find(_boss.transform, "RightHand");
            if (hand != null)
                yield return LookAt("idle_spear_hand", hand.position, _boss.transform.forward, -50f, 2.2f, 0.3f, c);
            // AI back on, since the attack step needs him to fight.
            Calm(false);
        }

        // The player stands in front of him until he swings.
        private static IEnumerator Attack(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            bool seen = false;
            // Every 0.1 s for up to 20 s the tester is put 3.2 m in front of him, until InAttack
            // reports a swing or he is gone.
            for (float w = 0f; w < 20f && !seen; w += 0.1f)
            {
                if (_boss == null) break;
                p.transform.position = _boss.transform.position + _boss.transform.forward * 3.2f + Vector3.up * 0.2f;
                if (_boss.InAttack()) { seen = true; break; }
                yield return new WaitForSeconds(0.1f);
            }
            c.Put("attack_seen", seen);
            c.Expect(seen, "he never swung at a player standing in front of him");
            if (seen)
            {
                yield return new WaitForSeconds(0.25f);
                yield return Look("attack_side", _boss, 75f, 9f, 1.5f, 2.4f, c);
                yield return new WaitForSeconds(0.15f);
                yield return Look("attack_front", _boss, 25f, 10f, 2f, 2.4f, c);
            }
            PilotKit.Heal(p);
        }

        // His stage as stored on his ZDO, or 0 when he has none.
        private static int Phase()
        {
            ZNetView nv = _boss != null ? _boss.GetComponent<ZNetView>() : null;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // 0 with no boss, no view or an invalid view; 1 when the ZDO has no stage stored.
            return zdo != null ? zdo.GetInt(PhaseKey, 1) : 0;
        }

        // His health set to a share of the maximum, and the stage it brings.
        private static IEnumerator Stage(TestPilot.Check c, float share, int want)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            // Health is set directly; the wait then polls Phase every 0.25 s for up to 8 s until
            // it reaches the wanted stage.
            _boss.SetHealth(_boss.GetMaxHealth() * share);
            for (float w = 0f; w < 8f && Phase() < want; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("phase", Phase());
            c.Expect(Phase() >= want, "at " + Mathf.RoundToInt(share * 100f) + " percent he is at stage " + Phase());
            p.transform.position = _boss.transform.position + _boss.transform.forward * 14f + Vector3.up * 0.3f;
            // 4 s for stage two, 3 s otherwise, before the wolves are counted.
            yield return new WaitForSeconds(want == 2 ? 4f : 3f);
            int wolves = 0;
            // Counts every character in the world whose prefab is one of the two wolf names.
            foreach (Character ch in Character.GetAllCharacters())
            {
                string name = ch != null ? Utils.GetPrefabName(ch.gameObject) : "";
                if (name == "MP_RedOne_Geri" || name == "MP_RedOne_Freki") wolves++;
            }
            c.Put("wolves", wolves);
            yield return Look("stage" + want + "_front", _boss, 20f, 12f, 3f, 2.4f, c);
            yield return Look("stage" + want + "_wide", _boss, 60f, 20f, 6f, 1.6f, c);
            PilotKit.Heal(p);
        }

        private static IEnumerator Far(TestPilot.Check c)
        {
            // AI off so he stays put while the camera backs out to 30 m and 70 m for the lower
            // detail levels.
            Calm(true);
            yield return new WaitForSeconds(0.5f);
            yield return Look("far_30m", _boss, 30f, 30f, 4f, 2.4f, c);
            yield return Look("far_70m", _boss, 30f, 70f, 8f, 2.4f, c);
            Calm(false);
        }

        // He is killed, and the trophy he drops is held up and shot.
        private static IEnumerator Kill(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Where he stands is kept before the hits, so drops are searched around it.
            Vector3 fell = _boss.transform.position;
            // Up to 40 hits of 50,000 each, 0.25 s apart, stopping once he is dead or gone; then 4
            // s for drops to land.
            for (int i = 0; i < 40 && _boss != null && !_boss.IsDead(); i++)
            {
                HitData hit = PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit);
                hit.m_point = _boss.transform.position + Vector3.up;
                _boss.Damage(hit);
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(4f);

            ItemDrop trophy = null;
            int drops = 0;
            // Every item within 25 m is counted; the last one named MP_RedOneTrophy is the one
            // shot.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(fell, 25f))
            {
                drops++;
                if (Utils.GetPrefabName(d.gameObject) == "MP_RedOneTrophy") trophy = d;
            }
            c.Put("drops", drops);
            c.Put("trophy_dropped", trophy != null);
            c.Expect(trophy != null, "no trophy where he fell");
            if (trophy == null) yield break;

            Rigidbody rb = trophy.GetComponent<Rigidbody>();
            // Kinematic so it hangs 1.2 m above where he fell, turned toward the tester.
            if (rb != null) rb.isKinematic = true;
            trophy.transform.position = fell + Vector3.up * 1.2f;
            trophy.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.position - fell, Vector3.up).normalized);
            int shown = 0;
            foreach (Renderer r in trophy.GetComponentsInChildren<Renderer>(true))
                if (!r.forceRenderingOff && r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)) shown++;
            c.Put("trophy_renderers_shown", shown);
            yield return new WaitForSeconds(0.5f);
            Vector3 face = trophy.transform.forward;
            // Three views around its facing: front, back and 140 degrees, the last a little
            // higher.
            yield return LookAt("trophy_a", trophy.transform.position, face, 0f, 1.1f, 0.15f, c);
            yield return LookAt("trophy_b", trophy.transform.position, face, 180f, 1.1f, 0.15f, c);
            yield return LookAt("trophy_c", trophy.transform.position, face, 140f, 1.1f, 0.3f, c);
        }

        // A shot of a character, aimed at a height scaled by his size and
        // turned from the way he faces.
        private static IEnumerator Look(string name, Character who, float turn, float far, float up, float high, TestPilot.Check c)
        {
            // No character, no shot.
            if (who == null) yield break;
            float size = who.transform.localScale.x;
            // E.g. high 2.4 at scale 1.5 aims 3.6 m above his feet.
            yield return LookAt(name, who.transform.position + Vector3.up * high * size, who.transform.forward, turn, far, up, c);
        }

        // Whether something sits between the camera and him: a tree, a rock
        // or a pickable close to the line between them.
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            // The search sphere sits at the midpoint with radius half the distance plus 3 m, so it
            // covers the whole line.
            Vector3 path = to - from;
            float dist = path.magnitude;
            Vector3 along = path.normalized;
            Vector3 mid = from + along * dist * 0.5f;
            float allow = dist * 0.5f + 3f;
            List<Component> near = System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Concat(System.Linq.Enumerable.Cast<Component>(PilotKit.Near<TreeBase>(mid, allow)),
                                                  System.Linq.Enumerable.Cast<Component>(PilotKit.Near<Destructible>(mid, allow))),
                    System.Linq.Enumerable.Cast<Component>(PilotKit.Near<Pickable>(mid, allow))).ToList();
            foreach (Component c in near)
            {
                if (c == null) continue;
                // Characters and item-stand parts never count as blocking.
                if (c.GetComponent<Character>() != null) continue;
                if (c.GetComponentInParent<ItemStand>() != null) continue;
                Vector3 p = c.transform.position;
                float along2 = Vector3.Dot(p - from, along);
                // Anything behind the camera or within 1.5 m of the target is ignored.
                if (along2 < 0f || along2 > dist - 1.5f) continue;
                Vector3 near2 = from + along * along2;
                if (Utils.DistanceXZ(p, near2) < 1.6f && p.y < near2.y + 0.5f)
                    return true;
            }
            return false;
        }

        // A camera position with nothing in the way: the spot itself, then
        // stepped sideways or up, always held off the ground.
        private static Vector3 Open(Vector3 from, Vector3 to)
        {
            Vector3 flat = Vector3.up;
            Vector3 side = to - from;
            // right is level and at right angles to the view line.
            side = Vector3.Cross(flat, side.normalized);
            Vector3 right = side.normalized;
            // Tried in order: no offset, 2.5 m right, 2.5 m left, 5 m right, 5 m left, then 1.2 m
            // and 2.4 m up.
            foreach (Vector3 up in new[] { Vector3.zero, right * 2.5f, -right * 2.5f, right * 5f, -right * 5f, Vector3.up * 1.2f, Vector3.up * 2.4f })
            {
                Vector3 pick = from + up;
                if (ZoneSystem.instance != null)
                    pick.y = Mathf.Max(pick.y, ZoneSystem.instance.GetGroundHeight(pick) + 1.9f);
                if (!Blocked(pick, to)) return pick;
            }
            // When every try is blocked, 2.4 m above the original is used without testing.
            return from + Vector3.up * 2.4f;
        }

        // A shot from a camera placed around the focus, with the HUD hidden;
        // saved as a PNG unless it is too dark or washed out.
        private static IEnumerator LookAt(string name, Vector3 focus, Vector3 facing, float turn, float far, float up, TestPilot.Check c)
        {
            // Skips when BossFx.NoScreen is true or no TestPilot runs, so nothing is counted as
            // saved or dropped.
            if (BossFx.NoScreen() || TestPilot.Instance == null) yield break;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null) yield break;

            // Game camera disabled and both HUDs hidden, each prior state kept so the end can
            // restore it.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            bool said = MessageHud.instance != null && MessageHud.instance.gameObject.activeSelf;
            MessageHud.instance?.gameObject.SetActive(false);

            // Camera = focus + facing turned by turn degrees around up, times far, plus up metres;
            // e.g. facing +z, turn 90, far 8 puts it 8 m along +x.
            Vector3 from = focus + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
            if (ZoneSystem.instance != null)
                from.y = Mathf.Max(from.y, ZoneSystem.instance.GetGroundHeight(from) + (_floor > 0.1 ? 1.9f : 0.45f));
            if (_floor > 0.1) from = Open(from, focus);

            // The camera is re-placed for 36 frames, then the end of a frame is awaited before
            // rendering.
            for (int i = 0; i < 36; i++)
            {
                cam.transform.position = from;
                cam.transform.LookAt(focus);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            try
            {
                // Renders the camera into a 1280x720 temporary texture, restores its own target,
                // and reads the pixels back into a CPU texture.
                RenderTexture rt = RenderTexture.GetTemporary(1280, 720, 24);
                RenderTexture was2 = cam.targetTexture;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = was2;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);

                // A shot too dark, too bright on average, or with too much
                // near-white is counted as dropped and not saved.
                Color32[] px = tex.GetPixels32();
                double sum = 0;
                // Samples every 37th pixel: 1280 x 720 = 921,600 pixels give about 24,908 samples.
                // The mean is their average channel sum over 765, from 0 black to 1 white; all
                // mid-grey 128 gives about 0.50.
                for (int i = 0; i < px.Length; i += 37) sum += px[i].r + px[i].g + px[i].b;
                double mean = sum / (px.Length / 37.0) / 765.0;
                int lit = 0;
                for (int i = 0; i < px.Length; i += 37)
                    if (px[i].r > 238 && px[i].g > 238 && px[i].b > 238) lit++;
                // near is the share of samples above 238 in all three channels.
                double near = lit / (px.Length / 37.0);
                // E.g. in Hype a mean of 0.75 drops, as does 0.5 with 25 % near-white; in Suite,
                // with floor 0.03 and ceiling 1, only a mean below 0.03 drops.
                if (mean < _floor || mean > _ceiling || (_ceiling < 1 && near > 0.2))
                {
                    _dark++;
                    c.Note(name + " dropped: mean " + mean.ToString("0.000") + ", near white " + near.ToString("0.00"));
                }
                else
                {
                    // Folder two levels above OutDir, under shots, named _folder plus "-" plus the
                    // run's Tag; created if absent.
                    string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", _folder + "-" + TestPilot.Instance.Tag));
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                    // Saved records "name mean/near" for the end-of-suite summary.
                    Saved.Add(name + " " + mean.ToString("0.00") + "/" + near.ToString("0.00"));
                    _shots++;
                }
                // The readback texture is destroyed whether the shot was saved or dropped.
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e) { c.Note(name + " shot failed: " + e.Message); }

            // Reached even when the capture threw, since the catch only notes the error.
            Hud.instance?.gameObject.SetActive(hud);
            MessageHud.instance?.gameObject.SetActive(said);
            if (GameCamera.instance != null) GameCamera.instance.enabled = was;
        }

        // How many shots were saved and in which folder, and the brightness
        // a shot must have to be kept.
        private static int _shots = 0;
        /// <summary>
        /// Shot folder; Hype and Fur set their own and return it to "redone".
        /// </summary>
        private static string _folder = "redone";
        /// <summary>
        /// Lowest kept mean; above 0.1 it also raises the camera clearance and turns on Open in
        /// LookAt.
        /// </summary>
        private static double _floor = 0.03;
        // Below 1, the share of near-white pixels is checked as well.
        private static double _ceiling = 1.0;
        /// <summary>
        /// Shots dropped by the brightness test.
        /// </summary>
        private static int _dark = 0;
        /// <summary>
        /// Saved entries, cleared by Hype and Fur but not by Suite.
        /// </summary>
        private static readonly List<string> Saved = new List<string>();
        // What was spawned beside him for the fur shots; removed afterwards.
        private static readonly List<GameObject> Beside = new List<GameObject>();

        // A vanilla wolf beside him, and the tester in the wolf cape and
        // Fenris coat at his other flank.
        private static IEnumerator Company(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Pin();
            Vector3 sun = Sunward();
            Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;

            float boss = _boss.transform.localScale.x;
            // Wolf 2.6 scale units to one side and 0.6 m sunward; the tester goes 2.4 units to the
            // other side.
            Vector3 wolfAt = _boss.transform.position - side * 2.6f * boss + sun * 0.6f;
            wolfAt.y = ZoneSystem.instance.GetGroundHeight(wolfAt) + 0.2f;
            GameObject wolf = PilotKit.Spawn("Wolf", wolfAt, 1);
            c.Put("wolf", wolf != null);
            if (wolf != null) Beside.Add(wolf);

            // Bag cleared, then cape and chest given and equipped; both must equip for the check
            // to pass.
            PilotKit.ClearBag();
            List<string> worn = new List<string>();
            foreach (string equip in new[] { "CapeWolf", "ArmorFenringChest" })
            {
                ItemDrop.ItemData gear = PilotKit.Give(equip, 1, 1);
                if (gear != null && p.EquipItem(gear, true)) worn.Add(equip);
            }
            c.Put("player_wears", string.Join(", ", worn.ToArray()));
            c.Expect(worn.Count == 2, "the tester could not put on the wolf cape and the Fenris coat");

            Vector3 at = _boss.transform.position + side * 2.4f * boss + sun * 0.6f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            // The tester walks to the flank and is aimed sunward, with 2 s to settle.
            yield return PilotKit.MoveTo(at);
            PilotKit.Aim(sun);
            yield return new WaitForSeconds(2f);
            // The wolf held still where it was put, facing the sun like him.
            Character wc = wolf != null ? wolf.GetComponent<Character>() : null;
            if (wc != null)
            {
                MonsterAI ai = wc.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                // Snapped back to wolfAt with its AI off.
                wc.transform.position = wolfAt;
                wc.transform.rotation = Quaternion.LookRotation(sun);
                wc.SetLookDir(sun, 0f);
            }
            c.Expect(wc != null, "no vanilla wolf beside him");
        }

        private static void Still()
        {
            // Pin for him, then each Beside character turned sunward and stopped, and the tester
            // aimed sunward, so all face the same way before a frame.
            Pin();
            Vector3 sun = Sunward();
            foreach (GameObject g in Beside)
            {
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c == null) continue;
                c.transform.rotation = Quaternion.LookRotation(sun);
                c.SetLookDir(sun, 0f);
                Rigidbody b = c.GetComponent<Rigidbody>();
                if (b != null) b.velocity = Vector3.zero;
            }
            PilotKit.Aim(sun);
        }

        // The fur collar at a given time of day, before and after its tint.
        private static IEnumerator FurShots(TestPilot.Check c, string when, float time)
        {
            // Forced time and clear weather, then 4 s for the lighting to follow.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = time; EnvMan.instance.SetForceEnvironment("Clear"); }
            yield return new WaitForSeconds(4f);
            Still();
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            c.Put(when + "_time", EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.000") : "?");
            // Sun height is the upward part of the direction toward the sun: 1 overhead, 0 at the
            // horizon, negative below it.
            c.Put(when + "_sun_height", sun != null ? (-sun.transform.forward.y).ToString("0.00") : "?");
            c.Put(when + "_sun_intensity", sun != null ? sun.intensity.ToString("0.00") : "?");
            float scale = _boss.transform.localScale.x;
            Vector3 feet = _boss.transform.position;
            Transform neck = Find(_boss.transform, "Neck");
            // Collar point 0.1 scale units under the neck bone, or 3 scale units above his feet
            // without one.
            Vector3 collar = neck != null ? neck.position - Vector3.up * 0.1f * scale : feet + Vector3.up * 3f * scale;
            yield return new WaitForSeconds(3f);
            Still();
            Vector3 side = Vector3.Cross(Vector3.up, Sunward()).normalized;
            // Two looks of four shots each; "before" paints the mantle white and "after" the
            // darker FurTint.
            foreach (string look in new[] { "before", "after" })
            {
                Fill(look == "before" ? Color.white : RedOne.FurTint);
                Still();
                yield return new WaitForSeconds(1f);
                Still();
                Vector3 s = Sunward();
                // The group first, then the collar up close, beside the wolf,
                // and from behind.
                yield return LookAt(when + "_group_" + look, feet + Vector3.up * 1.6f * scale, s, 8f, 6.5f * scale, 0.9f * scale, c);
                Still();
                yield return LookAt(when + "_collar_" + look, collar, s, 35f, 2.4f * scale, 0.3f * scale, c);
                Still();
                yield return LookAt(when + "_beside_wolf_" + look, feet - side * 1.3f * scale + Vector3.up * 1.5f * scale, s, -30f, 4.2f * scale, 0.5f * scale, c);
                Still();
                yield return LookAt(when + "_shade_back_" + look, feet + Vector3.up * 1.9f * scale, s, 165f, 6.5f * scale, 0.6f * scale, c);
            }
            // The mantle is left at FurTint after the loop.
            Fill(RedOne.FurTint);
        }

        // The mantle materials on the spawned boss.
        private static List<Material> FurMaterials()
        {
            List<Material> found = new List<Material>();
            if (_boss == null) return found;
            // Shared materials whose names start with MP_RedOneMantle, each taken once by
            // reference; inactive renderers are included, particles excluded.
            foreach (Renderer r in _boss.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("MP_RedOneMantle", StringComparison.Ordinal) && !found.Contains(m))
                        found.Add(m);
            }
            return found;
        }

        // Every mantle material takes the same tint.
        private static void Fill(Color tint)
        {
            // Writes to shared materials, so every renderer using one of them, on him or
            // elsewhere, changes colour.
            foreach (Material m in FurMaterials()) m.color = tint;
        }

        private static void FurRead(TestPilot.Check c)
        {
            List<Material> words = FurMaterials();
            List<string> on = new List<string>();
            // Lists each renderer carrying a mantle material once, suffixed " (off)" when it is
            // disabled, forced off or inactive.
            foreach (Renderer r in _boss.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && words.Contains(m))
                    {
                        on.Add(r.gameObject.name + (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy ? "" : " (off)"));
                        break;
                    }
                }
            }
            c.Put("fur_materials", words.Count);
            c.Put("fur_parts", string.Join(", ", on.ToArray()));
            if (!c.Expect(words.Count > 0, "no fur collar material on him")) return;
            // Only the first mantle material is inspected below.
            Material fur = words[0];
            c.Put("fur_shader", fur.shader != null ? fur.shader.name : "none");
            c.Put("fur_shader_supported", fur.shader != null && fur.shader.isSupported);
            c.Put("fur_color", fur.color.ToString("0.000"));
            c.Put("fur_maintex", fur.mainTexture != null ? fur.mainTexture.name : "none");
            c.Put("color_space", QualitySettings.activeColorSpace.ToString());
            c.Expect(on.Count > 0, "the fur material is on no part of him");
            // Each colour channel must lie within 0.01 of FurTint; alpha is not compared.
            c.Expect(Mathf.Abs(fur.color.r - RedOne.FurTint.r) < 0.01f && Mathf.Abs(fur.color.g - RedOne.FurTint.g) < 0.01f && Mathf.Abs(fur.color.b - RedOne.FurTint.b) < 0.01f,
                "the fur collar wears " + fur.color.ToString("0.000") + ", not the darker tint");

            // Any of his other materials that carries a tint is noted.
            foreach (Renderer r in _boss.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Only MP_RedOne materials whose _Color is not white are noted, and notes
                    // never fail the check.
                    if (m != null && !words.Contains(m) && m.HasProperty("_Color") && m.color != Color.white
                        && m.name.StartsWith("MP_RedOne", StringComparison.Ordinal))
                        c.Note("other part tinted: " + r.gameObject.name + " " + m.name + " " + m.color.ToString("0.000"));
                }
            }
        }
    }
}
