/*
 * Registers two test suites with the TestPilot harness. "rides" runs five mount and tame checks
 * and then the mooring check; "ridesmoor" runs only the mooring check. Each check is a coroutine
 * given a Check: it switches on the feature it tests, spawns prefabs near the player, records
 * readings with Put, and judges them with Expect or gives up with Skip. The field _follower is the
 * one piece of state shared between checks, so Distance must run before Through. The feature
 * switches the checks turn on are turned off again once the full suite ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
namespace CysaRa.Content;

internal static class PilotRides
{
    /// <summary>
    /// Used both as the key "rides" is registered under and as the suite tag passed to every Run
    /// call.
    /// </summary>
    private const string S = "rides";

    /// <summary>
    /// Set by Distance to the tamed wolf that follows the player, then used and cleared by Through.
    /// </summary>
    private static GameObject _follower;

    internal static void Register()
    {
        // Both suites are stored by key in TestPilot.Suites, so registering twice just overwrites
        // the same two entries.
        TestPilot.Suites[S] = All;
        TestPilot.Suites["ridesmoor"] = MoorOnly;
    }

    /// <summary>
    /// Two decimals in the invariant culture, so readings always use a dot whatever the machine's
    /// locale; 3.14159f becomes "3.14".
    /// </summary>
    private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns mounts on and waits a second before running the checks in a fixed order. The last
    /// number given to each Run is that check's limit.
    /// </summary>
    private static IEnumerator All(TestPilot t)
    {
        PilotDev5.Day();
        PilotKit.Cfg("0 - Features", "Mounts", true);
        yield return new WaitForSeconds(1);
        yield return t.Run(S, "safe dismount steps round a wall on the usual side", c => Dismount(c), 180);
        yield return t.Run(S, "a wolf saddle tilts with the wolf on a slope", c => Slope(c), 240);
        yield return t.Run(S, "a following tame keeps the tame follow distance", c => Distance(c), 120);
        yield return t.Run(S, "you walk through your followers and not through the rest", c => Through(c), 60);
        yield return t.Run(S, "a tame earns its first star from kills", c => Stars(c), 120);
        yield return MoorOnly(t);
        // Switches off the settings the checks turned on. Mounts stays on, and mooring posts are
        // switched off inside MoorOnly.
        PilotKit.Cfg("0 - Features", "Safe dismount", false);
        PilotKit.Cfg("1 - Quality of Life", "Tame follow distance", 0f);
        PilotKit.Cfg("1 - Quality of Life", "Walk through your followers", false);
        PilotKit.Cfg("6 - World", "Tames earn stars", false);
    }

    /// <summary>
    /// Also run at the end of All, so the mooring check has one definition for both suites.
    /// </summary>
    private static IEnumerator MoorOnly(TestPilot t)
    {
        PilotDev5.Day();
        yield return t.Run(S, "a mooring post holds a ship and casts it off", c => Moor(c), 300);
        PilotKit.Cfg("10 - Sailing", "Mooring posts", false);
    }

    /// <summary>
    /// Waits a second for the spawned creature to come up before calling its Tameable's Tame
    /// through Harmony's Traverse reflection, then gives the tame state 0.8 s to take hold.
    /// </summary>
    private static IEnumerator Tamed(GameObject go)
    {
        yield return new WaitForSeconds(1);
        Traverse.Create(go.GetComponent<Tameable>()).Method("Tame").GetValue();
        yield return new WaitForSeconds(0.8f);
    }

    /// <summary>
    /// Gives the player one saddle and uses it on the tame. When the item cannot be given, the
    /// Expect fails and only this coroutine ends, so each caller checks m_saddle itself afterwards.
    /// </summary>
    private static IEnumerator Saddled(GameObject go, string saddle, TestPilot.Check c)
    {
        var item = PilotKit.Give(saddle, 1);
        if (!c.Expect(item != null, "no " + saddle)) yield break;
        go.GetComponent<Tameable>().UseItem(PilotKit.Me, item);
        yield return new WaitForSeconds(2);
    }

    /// A stone wall lying over the usual dismount point. Standing a prefab on the ground is
    /// not enough, because some of these carry their collider on a child at its own height,
    /// so a prefab of several pieces has to be lifted by the lowest of
    /// them rather than by its root.
    private static readonly string[] Walls = { "stone_wall_4x2", "stone_wall_2x1", "stone_wall_1x1" };

    /// <summary>
    /// Tries the wall prefabs from largest to smallest and keeps the first one that spawns. A null
    /// result means none could be spawned, and Dismount skips in that case.
    /// </summary>
    private static GameObject Wall(Vector3 at, Quaternion turn)
    {
        foreach (var name in Walls)
        {
            var wall = PilotKit.Spawn(name, at);
            if (wall == null) continue;
            wall.transform.rotation = turn;
            Stand(wall, at);
            return wall;
        }
        return null;
    }

    /// <summary>
    /// Finds the lowest bottom of the wall's solid colliders and moves the whole wall up or down so
    /// that bottom meets the ground at the target point. For example, ground at 30.0 with the
    /// lowest collider bottom at 29.4 lifts the wall by 0.6. A wall with no solid collider is left
    /// where it was spawned.
    /// </summary>
    private static void Stand(GameObject wall, Vector3 at)
    {
        // Syncs first so collider bounds reflect the rotation just set, and again after the move
        // so later overlap queries see the new position.
        Physics.SyncTransforms();
        var found = false;
        var low = 0f;
        foreach (var col in wall.GetComponentsInChildren<Collider>())
        {
            if (col == null || col.isTrigger) continue;
            low = found ? Mathf.Min(low, col.bounds.min.y) : col.bounds.min.y;
            found = true;
        }
        if (!found) return;
        wall.transform.position += Vector3.up * (ZoneSystem.instance.GetGroundHeight(at) - low);
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Builds a diagnostic string only. The box starts as a zero-size box at the root, so the root
    /// position is always inside it. The collider list covers every collider, triggers included,
    /// and marks mesh colliders as convex or not.
    /// </summary>
    private static string WallBounds(GameObject wall)
    {
        var b = new Bounds(wall.transform.position, Vector3.zero);
        foreach (var col in wall.GetComponentsInChildren<Collider>())
            if (!col.isTrigger)
            {
                b.Encapsulate(col.bounds);
                b.Encapsulate(col.bounds.min);
            }
        return wall.name + " min " + b.min.ToString("F2") + " max " + b.max.ToString("F2") +
               " colliders " + string.Join(",", Array.ConvertAll(wall.GetComponentsInChildren<Collider>(),
                   k => k.GetType().Name + (k is MeshCollider m ? (m.convex ? "(convex)" : "(mesh)") : "")));
    }

    /// <summary>
    /// Tests a capsule of radius 0.3 m running from 0.45 m to 1.45 m above the player's feet. It
    /// reports true when any solid collider belonging to the wall or one of its children overlaps
    /// that capsule.
    /// </summary>
    private static bool Inside(Player p, GameObject wall)
    {
        var at = p.transform.position;
        foreach (var col in Physics.OverlapCapsule(at + Vector3.up * 0.45f, at + Vector3.up * 1.45f, 0.3f))
            if (col != null && !col.isTrigger && col.transform.IsChildOf(wall.transform)) return true;
        return false;
    }

    private static IEnumerator Dismount(TestPilot.Check c)
    {
        // Steps: mount a saddled, still boar, put a wall on the spot where the player would
        // normally get off, dismount, then check the player is off, outside the wall, away from
        // that spot, and not treated as falling.
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        PilotKit.Cfg("0 - Features", "Safe dismount", true);
        PilotKit.ClearBag();
        var go = PilotKit.Spawn("Boar", PilotKit.Ahead(8));
        if (!c.Expect(go != null, "no boar")) yield break;
        yield return Tamed(go);
        var ai = go.GetComponent<BaseAI>();
        // With its AI off the boar stays where it was spawned, so the wall lands beside it.
        if (ai != null) ai.enabled = false;
        yield return Saddled(go, "MP_SaddleBoar", c);
        var saddle = go.GetComponent<Tameable>().m_saddle;
        if (!c.Expect(saddle != null, "no saddle to climb"))
        {
            PilotKit.Remove(go);
            yield break;
        }
        // Puts the player 2.6 m to the boar's right and 0.3 m up, within reach of the saddle.
        PilotHits.Place(p, go.transform.position + go.transform.right * 2.6f + Vector3.up * 0.3f);
        yield return new WaitForSeconds(0.6f);
        saddle.Interact(p, false, false);
        yield return new WaitForSeconds(2.5f);
        if (!c.Expect(p.IsRiding(), "could not climb on the boar"))
        {
            PilotKit.Remove(go);
            yield break;
        }
        // The usual dismount point is the detach offset taken in the attach point's space, brought
        // down to the boar's height so the wall is stood on the ground there.
        var usual = saddle.m_attachPoint.TransformPoint(saddle.m_detachOffset);
        usual.y = go.transform.position.y;
        // The wall is turned a quarter turn about the vertical from the boar's heading.
        var wall = Wall(usual, go.transform.rotation * Quaternion.Euler(0, 90, 0));
        if (wall == null)
        {
            c.Skip("no stone wall prefab to block the side with");
            p.StopDoodadControl();
            PilotKit.Remove(go);
            yield break;
        }
        yield return new WaitForSeconds(1);
        p.StopDoodadControl();
        // One frame lets the dismount placement apply before the landing position is read.
        yield return null;
        var landed = p.transform.position;
        // Read by reflection. The later Expect allows 0.2 m above the landing height: landing at y
        // 31.0 passes with 31.15 and fails with 32.0.
        var air = Traverse.Create(p).Field("m_maxAirAltitude").GetValue<float>();
        c.Put("usual", usual);
        c.Put("landed", landed);
        c.Put("air", F(air));
        c.Put("dismount_why", MountDismount.LastWhy);
        c.Put("wall_bounds", WallBounds(wall));
        c.Expect(!p.IsRiding(), "still riding after getting off");
        c.Expect(!Inside(p, wall), "got off inside the wall");
        // Compares horizontal positions only, so landing more than 1 m from the blocked point in x
        // and z counts as the other side.
        c.Expect(Vector3.Distance(new Vector3(landed.x, 0, landed.z), new Vector3(usual.x, 0, usual.z)) > 1, "got off on the blocked side");
        c.Expect(air <= landed.y + 0.2f, "the seat height still counts as a fall");
        yield return new WaitForSeconds(1);
        PilotKit.Remove(wall);
        PilotKit.Remove(go);
        yield return new WaitForSeconds(0.5f);
    }

    // --- Saddles tilt with the animal ---------------------------------------------------

    /// <summary>A horizontal direction that goes up the hill at that spot.</summary>
    private static Vector3 Uphill(Vector3 at)
    {
        // Takes central differences over 6 m along x and z. With heights 31 at +x, 29 at -x and 30
        // both ways on z, the grade is (2, 0, 0), which gives +x. A nearly zero grade falls back
        // to +x.
        var z = ZoneSystem.instance;
        var grade = new Vector3(z.GetGroundHeight(at + Vector3.right * 3) - z.GetGroundHeight(at - Vector3.right * 3), 0,
            z.GetGroundHeight(at + Vector3.forward * 3) - z.GetGroundHeight(at - Vector3.forward * 3));
        return grade.sqrMagnitude > 1e-4f ? grade.normalized : Vector3.right;
    }

    /// <summary>
    /// Sets the transform, the rigidbody and the character's look direction together, and clears
    /// spin, so neither physics nor the character's own turning undoes the new heading.
    /// </summary>
    private static void Face(GameObject go, Vector3 way)
    {
        if (go == null) return;
        var q = Quaternion.LookRotation(way);
        go.transform.rotation = q;
        var body = go.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.rotation = q;
            body.angularVelocity = Vector3.zero;
        }
        var c = go.GetComponent<Character>();
        if (c != null) c.SetLookDir(way);
    }

    /// <summary>
    /// Angle of a direction above the horizontal in degrees: (0, 1, 1) gives 45, and a level
    /// direction gives 0.
    /// </summary>
    private static float Pitch(Vector3 ahead) => Mathf.Atan2(ahead.y, new Vector2(ahead.x, ahead.z).magnitude) * Mathf.Rad2Deg;

    /// <summary>A meadow that rises towards one side: not flat, and not so steep that a tame would not stand on it.</summary>
    private static bool Sloped(float x, float z)
    {
        // Works from generated heights, before any terrain loads. The height must lie between 33
        // and 70 and the biome must be meadows. The rise along x must be between 0.25 and 0.55 per
        // metre, about 14 to 29 degrees, and the rise along z under 0.1.
        var world = WorldGenerator.instance;
        var h = world.GetHeight(x, z);
        if (h < 33f || h > 70f || world.GetBiome(x, z) != Heightmap.Biome.Meadows) return false;
        var along = Mathf.Abs(world.GetHeight(x + 3, z) - world.GetHeight(x - 3, z)) / 6f;
        var across = Mathf.Abs(world.GetHeight(x, z + 3) - world.GetHeight(x, z - 3)) / 6f;
        return along > 0.25f && along < 0.55f && across < 0.1f;
    }

    /// <summary>
    /// Checks the loaded ground, not the generated heights, along x only, with a lower bar of 0.15
    /// per metre than Sloped's 0.25.
    /// </summary>
    private static bool RealSlope(Vector3 spot)
    {
        var z = ZoneSystem.instance;
        var rise = Mathf.Abs(z.GetGroundHeight(spot + Vector3.right * 3) - z.GetGroundHeight(spot - Vector3.right * 3)) / 6f;
        return rise > 0.15f;
    }

    /// <summary>
    /// Looks for a meadow slope, going on to the next candidate up to six times when the
    /// loaded ground turns out flat, and checks that a saddled wolf's saddle follows its lean.
    /// </summary>
    private static IEnumerator Slope(TestPilot.Check c)
    {
        // Candidates lie on rings starting at 20 m, growing by 40 m up to 6000 m, at 24 bearings
        // 15 degrees apart. r and i live outside the loops, and the for loop has already stepped i
        // past a hit, so the next try resumes at the following bearing instead of finding the same
        // spot again.
        var p = PilotKit.Me;
        var from = p.transform.position;
        var spot = Vector3.zero;
        var found = false;
        var tries = 0;
        var r = 20f;
        var i = 0;
        while (!found && tries < 6)
        {
            var hit = false;
            while (r < 6000 && !hit)
            {
                for (; i < 24 && !hit; i++)
                {
                    var b = i * 15 * Mathf.Deg2Rad;
                    var x = from.x + Mathf.Cos(b) * r;
                    var z = from.z + Mathf.Sin(b) * r;
                    if (!Sloped(x, z)) continue;
                    spot = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                    hit = true;
                }
                if (hit) break;
                r += 40f;
                i = 0;
            }
            if (!hit) break;
            tries++;
            // Lands the player 6 m to the side of the spot and 2 m up, then waits up to 90 s for
            // the teleport to finish and the zone to load.
            p.TeleportTo(spot + Vector3.right * 6 + Vector3.up * 2, Quaternion.identity, true);
            yield return new WaitForSeconds(1);
            var waited = 0f;
            while (waited < 90 && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)))
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            yield return new WaitForSeconds(3);
            // The terrain settles after the world loads, so look where the ground is now
            // rather than where it was when the spot was chosen.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            found = RealSlope(spot);
        }
        c.Put("slope_tries", tries);
        if (!found)
        {
            c.Skip("no meadow slope within 6 km");
            yield break;
        }

        PilotKit.ClearBag();
        // Spawned half a metre above the ground so it drops onto the slope.
        var go = PilotKit.Spawn("Wolf", spot + Vector3.up * 0.5f);
        if (!c.Expect(go != null, "no wolf")) yield break;
        var uphill = Uphill(spot);
        Face(go, uphill);
        var mind = go.GetComponent<BaseAI>();
        if (mind != null) mind.enabled = false;
        yield return Tamed(go);
        // Taming may wake the AI again, so it is switched off once more.
        if (mind != null) mind.enabled = false;
        Face(go, uphill);
        yield return Saddled(go, "MP_SaddleWolf", c);
        // Hold the wolf facing uphill while it settles.
        for (var settled = 0f; settled < 4 && go != null; settled += 0.25f)
        {
            Face(go, uphill);
            yield return new WaitForSeconds(0.25f);
        }
        if (!c.Expect(go != null, "the wolf was gone before the lean was measured")) yield break;
        // Lean and rise are measured where the wolf ended up, which may differ from the chosen
        // spot; wolf_off_spot_m records by how much.
        var base_ = go.transform.position;
        c.Put("wolf_off_spot_m", F(Utils.DistanceXZ(base_, spot)));
        var turn = go.transform.forward;
        turn.y = 0;
        // If the wolf's forward is nearly vertical, the uphill direction stands in for its
        // heading.
        turn = turn.sqrMagnitude > 1e-4f ? turn.normalized : uphill;
        // The rise over 3 m either side of the wolf, along the way it is actually facing.
        var rise = (ZoneSystem.instance.GetGroundHeight(base_ + turn * 3) -
                    ZoneSystem.instance.GetGroundHeight(base_ - turn * 3)) / 6f;
        c.Put("ground_rise_along_wolf", F(rise));
        c.Put("wolf_turned_from_uphill_deg", F(Vector3.Angle(turn, uphill)));

        var body = go.GetComponent<Character>();
        var sadle = go.GetComponent<Tameable>().m_saddle;
        var visual = body != null ? body.GetVisual() : null;
        if (!c.Expect(sadle != null && visual != null, "no saddle or no body to compare"))
        {
            PilotKit.Remove(go);
            yield break;
        }
        // When the saddle has no attach point, the saddle's own transform stands in as the seat.
        var seat = sadle.m_attachPoint != null ? sadle.m_attachPoint : sadle.transform;

        // A few frames rather than one, so the number is not at the mercy of where the wolf's
        // gait was standing that frame.
        var lean = 0f;
        var bodyPitch = 0f;
        var seatPitch = 0f;
        var least = float.MaxValue;
        var most = float.MinValue;
        var frames = 0;
        // Runs for about 1.5 s of frames. The seat's rotation is taken relative to the wolf's root
        // so the wolf's heading cancels out. The body pitch comes from the visual's local rotation
        // and the seat pitch from that relative rotation, and lean is the visual's whole local
        // turn. least and most track the per-frame gap between seat and body pitch.
        for (var soak = 0f; soak < 1.5f; soak += Time.deltaTime)
        {
            var seatRelative = Quaternion.Inverse(go.transform.rotation) * seat.rotation;
            var b = Pitch(visual.transform.localRotation * Vector3.forward);
            var s = Pitch(seatRelative * Vector3.forward);
            lean += Quaternion.Angle(Quaternion.identity, visual.transform.localRotation);
            bodyPitch += b;
            seatPitch += s;
            least = Mathf.Min(least, s - b);
            most = Mathf.Max(most, s - b);
            frames++;
            yield return null;
        }
        // Guards the averages below against dividing by zero frames.
        frames = Mathf.Max(1, frames);
        lean /= frames;
        bodyPitch /= frames;
        seatPitch /= frames;
        var gap = Mathf.Abs(seatPitch - bodyPitch);
        c.Put("body_lean", F(lean));
        c.Put("body_pitch", F(bodyPitch));
        c.Put("seat_pitch", F(seatPitch));
        c.Put("saddle_gap", F(gap));
        c.Put("saddle_gap_range", F(least) + ".." + F(most));
        // The saddle's own turn against its parent.
        c.Put("saddle_root_turn", F(Quaternion.Angle(Quaternion.identity, sadle.transform.localRotation)));
        c.Put("locked_to_back", sadle.GetComponent<SaddleLock>() != null);
        // How the wolf tilts to the ground it stands on.
        c.Put("tilt_kind", body.m_groundTilt.ToString());
        // The last ground normal is read by reflection and turned into the wolf's own frame. The
        // atan2 of its forward and up parts is the ground's pitch under the wolf, so a flat ground
        // reads 0.
        var ground = Traverse.Create(body).Field("m_lastGroundNormal").GetValue<Vector3>();
        var touch = Quaternion.Inverse(go.transform.rotation) * ground;
        c.Put("ground_touch_pitch_deg", F(Mathf.Atan2(touch.z, touch.y) * Mathf.Rad2Deg));

        // Below 3 degrees of average lean there is too little tilt to tell a following saddle from
        // a fixed one, so the check skips and removes the wolf.
        if (lean < 3)
        {
            c.Skip("the wolf leaned only " + F(lean) + " degrees on ground rising " + F(Mathf.Atan(Mathf.Abs(rise)) * Mathf.Rad2Deg) +
                   " degrees along it, so there is no lean for the saddle to follow");
            PilotKit.Remove(go);
            yield break;
        }

        // The saddle has to stay within a small share of the lean.
        c.Expect(Mathf.Abs(gap) < Mathf.Max(2f, lean * 0.15f), "the saddle does not follow the wolf's lean");

        PilotKit.Remove(go);
        yield return new WaitForSeconds(0.5f);
    }

    // --- Tame follow distance ------------------------------------------------------------

    private static IEnumerator Distance(TestPilot.Check c)
    {
        // Sets the follow distance to 8 m, checks the wolf stops between 6.5 and 12 m away, then
        // sets it to 0 and checks the wolf comes within 5 m. The wolf is left alive in _follower
        // for Through.
        var p = PilotKit.Me;
        yield return PilotDev5.OnLand(c);
        PilotKit.Cfg("1 - Quality of Life", "Tame follow distance", 8f);
        // With the big-tame rule off, only the follow distance setting decides where the wolf
        // stops.
        PilotKit.Cfg("1 - Quality of Life", "Big tames keep their distance", false);
        // Nothing hostile, or the thing this is watching is watching something else.
        PilotDev5.ClearAround(p.transform.position, 60f, p);
        // Spawned 25 m ahead so it has to walk in towards the player.
        _follower = PilotKit.Spawn("Wolf", PilotKit.Ahead(25));
        if (!c.Expect(_follower != null, "no wolf")) yield break;
        yield return Tamed(_follower);
        // Make sure the wolf follows you.
        var follow = _follower.GetComponent<MonsterAI>();
        // The follow target is only set when it is not already the player.
        if (follow != null && follow.GetFollowTarget() != p.gameObject) follow.SetFollowTarget(p.gameObject);
        var stand = p.transform.position;
        c.Put("setting_at_start", F(TameSpacing.Wanted));
        // Twelve seconds for the wolf to walk in and come to a stop.
        yield return new WaitForSeconds(12);
        var asked = Vector3.Distance(p.transform.position, _follower.transform.position);
        c.Put("at_8", F(asked));
        c.Put("follows_you", follow != null && follow.GetFollowTarget() == p.gameObject);
        c.Put("wolf_target", follow != null && follow.GetTargetCreature() != null ? Utils.GetPrefabName(follow.GetTargetCreature().gameObject) : "none");
        // The run must not have moved the player.
        c.Put("player_moved_m", F(Vector3.Distance(stand, p.transform.position)));
        // Allow some room either side of 8 m.
        c.Expect(asked > 6.5f && asked < 12, "the wolf did not stop about 8 m back");

        PilotKit.Cfg("1 - Quality of Life", "Tame follow distance", 0f);
        c.Put("setting_after", F(TameSpacing.Wanted));
        // Eight seconds for the wolf to close in once the extra distance is removed.
        yield return new WaitForSeconds(8);
        var game = Vector3.Distance(p.transform.position, _follower.transform.position);
        c.Put("at_game", F(game));
        c.Put("player_moved_total_m", F(Vector3.Distance(stand, p.transform.position)));
        c.Expect(game < 5, "with the setting at 0 the wolf did not come back to the game's 3 m");
    }

    // --- Walking through your own followers ---------------------------------------------

    private static IEnumerator Through(TestPilot.Check c)
    {
        // Needs the following wolf left by Distance and ends at once without it. A second wolf is
        // tamed but never made to follow, so it serves as the tame the setting must not affect.
        // Unity's GetIgnoreCollision on the collider pairs shows whether the setting took effect.
        var p = PilotKit.Me;
        if (!c.Expect(_follower != null, "no following wolf from the last check")) yield break;
        var stranger = PilotKit.Spawn("Wolf", PilotKit.Ahead(4, 3));
        if (stranger != null) yield return Tamed(stranger);
        var mine = p.GetCollider();
        var theirs = _follower.GetComponent<Character>().GetCollider();
        var other = stranger != null ? stranger.GetComponent<Character>().GetCollider() : null;

        PilotKit.Cfg("1 - Quality of Life", "Walk through your followers", true);
        yield return new WaitForSeconds(1.5f);
        var through = Physics.GetIgnoreCollision(mine, theirs);
        var neighbour = other != null && Physics.GetIgnoreCollision(mine, other);
        c.Put("follower_passes", through);
        c.Put("stay_tame_passes", neighbour);
        c.Expect(through, "the following wolf still blocks you");
        c.Expect(!neighbour, "a tame that does not follow you lets you through");

        // A tame told to stay must keep its body, it is still somewhere to stand.
        _follower.GetComponent<Tameable>().Command(p);
        yield return new WaitForSeconds(1.5f);
        var afterStay = Physics.GetIgnoreCollision(mine, theirs);
        c.Put("after_stay", afterStay);
        c.Expect(!afterStay, "the wolf told to stay still lets you through");

        // Switches the setting off, removes both wolves and clears _follower so nothing stale
        // carries into a later run.
        PilotKit.Cfg("1 - Quality of Life", "Walk through your followers", false);
        PilotKit.Remove(stranger);
        PilotKit.Remove(_follower);
        _follower = null;
        yield return new WaitForSeconds(0.5f);
    }

    // --- Tames earning stars from kills --------------------------------------------------

    private static IEnumerator Stars(TestPilot.Check c)
    {
        // Sets the kills needed to 5 and makes up to six kills credited to the tame, stopping once
        // it reaches level 2, its first star. A victim that fails to spawn still uses up one of
        // the six tries. The 9999 damage with the tame set as attacker makes each hit a kill
        // credited to the tame.
        PilotKit.Cfg("6 - World", "Tames earn stars", true);
        PilotKit.Cfg("6 - World", "Tame star kills", 5);
        var go = PilotKit.Spawn("Wolf", PilotKit.Ahead(5));
        if (!c.Expect(go != null, "no wolf")) yield break;
        yield return Tamed(go);
        var tame = go.GetComponent<Character>();
        c.Put("level_before", tame.GetLevel());
        for (var i = 0; i < 6 && tame.GetLevel() < 2; i++)
        {
            var victimGo = PilotKit.Spawn("Wolf", PilotKit.Ahead(9, 3));
            var victim = victimGo != null ? victimGo.GetComponent<Character>() : null;
            if (victim == null) continue;
            yield return new WaitForSeconds(0.5f);
            var hit = new HitData();
            hit.m_damage.m_damage = 9999;
            hit.m_point = victim.GetCenterPoint();
            hit.SetAttacker(tame);
            victim.Damage(hit);
            yield return new WaitForSeconds(1.5f);
        }
        c.Put("level_after", tame.GetLevel());
        c.Put("progress", F(TameStars.Progress(tame)));
        c.Expect(tame.GetLevel() == 2, "five even kills did not give the first star");
        PilotKit.Remove(go);
        // Sets the kill count to 20 once the check is done.
        PilotKit.Cfg("6 - World", "Tame star kills", 20);
        yield return new WaitForSeconds(0.5f);
    }

    // --- Mooring posts ---------------------------------------------------------------------

    internal static bool Coast(Vector3 from, out Vector3 sea, out Vector3 land)
    {
        // Rings start at 50 m and grow by 50 m up to 6000 m, with 36 bearings 10 degrees apart. A
        // sea point must lie at least 3 m below water level. Around it, 12 points 7 m out are
        // tried, and one is accepted when its ground is between 0.8 and 4 m above water level. The
        // first pair found is returned, with the sea point raised to water level.
        var world = WorldGenerator.instance;
        sea = Vector3.zero;
        land = Vector3.zero;
        for (var r = 50f; r < 6000; r += 50f)
            for (var i = 0; i < 36; i++)
            {
                var b = i * 10 * Mathf.Deg2Rad;
                var x = from.x + Mathf.Cos(b) * r;
                var z = from.z + Mathf.Sin(b) * r;
                if (world.GetHeight(x, z) > WorldGenerator.waterLevel - 3) continue;
                // Dry land seven metres away, a little above the water.
                for (var k = 0; k < 12; k++)
                {
                    var a = k * 30 * Mathf.Deg2Rad;
                    var x2 = x + Mathf.Cos(a) * 7;
                    var z2 = z + Mathf.Sin(a) * 7;
                    var g = world.GetHeight(x2, z2);
                    if (g <= WorldGenerator.waterLevel + 0.8f || g >= WorldGenerator.waterLevel + 4) continue;
                    sea = new Vector3(x, WorldGenerator.waterLevel, z);
                    land = new Vector3(x2, g, z2);
                    return true;
                }
            }
        return false;
    }

    private static IEnumerator Moor(TestPilot.Check c)
    {
        // Steps: switch posts on, find a coast, go there and wait for it to load, place a post on
        // land and a karve beside it, tie up, push the ship, check it returns, then cast off. The
        // same Interact call ties the ship and later casts it off.
        var p = PilotKit.Me;
        PilotKit.Cfg("10 - Sailing", "Mooring posts", true);
        if (!Coast(p.transform.position, out var sea, out var land)) { c.Skip("no coast within 6 km"); yield break; }
        p.TeleportTo(land + Vector3.up * 2, Quaternion.identity, true);
        yield return new WaitForSeconds(1);
        var waited = 0f;
        while (waited < 90 && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(land)))
        {
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        yield return new WaitForSeconds(3);

        // The ship lies along the shore, side on to the post.
        var toward = land - sea;
        toward.y = 0;
        // The post is stood on the solid height at the land point.
        var ground = ZoneSystem.instance.GetSolidHeight(land);
        var postGo = PilotKit.Spawn("MP_MooringPost", new Vector3(land.x, ground, land.z));
        var shipGo = PilotKit.Spawn("Karve", sea + Vector3.up * 0.5f);
        if (!c.Expect(postGo != null && shipGo != null, "no mooring post or no karve")) { PilotKit.Remove(postGo); PilotKit.Remove(shipGo); yield break; }
        // Up crossed with the sea-to-land direction is level and at right angles to it. Land lying
        // to +z gives a forward of +x, so the ship lies along the shore.
        shipGo.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toward.normalized));
        yield return new WaitForSeconds(4);

        var ship = shipGo.GetComponent<Ship>();
        var post = postGo.GetComponent<MooringPostPost>();
        var z = shipGo.GetComponent<ZNetView>().GetZDO();
        // Records the gap from the ship to the top of the post before tying, for diagnosis.
        c.Put("gap", F(MooringPost.Gap(ship, post.Top)));
        c.Put("hover", PilotKit.Plain(post.GetHoverText()));

        post.Interact(p, false, false);
        yield return new WaitForSeconds(1);
        if (!c.Expect(MooringPost.Moored(z), "the post did not tie the ship up"))
        {
            PilotKit.Remove(postGo);
            PilotKit.Remove(shipGo);
            yield break;
        }
        var rope = shipGo.transform.Find("MP_MooringRope");
        var line = rope != null ? rope.GetComponent<LineRenderer>() : null;
        c.Expect(line != null && line.enabled, "no rope to the post");

        // Something pushes the ship while it is moored, the way the wind and a wake will.
        var where = z.GetVec3("MP_ShipMoorAt", shipGo.transform.position);
        var her = shipGo.transform.eulerAngles.y;
        var body = ShipAnchor.Body(ship);
        // For about a second, pushes the ship out to sea at 4 m/s while spinning it at 0.6 rad/s
        // about the vertical. This happens only when the ship's rigidbody is found.
        for (var k = 0f; k < 1 && body != null; k += 0.1f)
        {
            body.linearVelocity = -toward.normalized * 4f;
            body.angularVelocity = new Vector3(0, 0.6f, 0);
            yield return new WaitForSeconds(0.1f);
        }
        // Allows eight seconds to recover. Drift is measured horizontally, and DeltaAngle handles
        // the wrap at 360, so a heading going from 355 to 5 counts as a 10-degree turn.
        yield return new WaitForSeconds(8);
        var now = shipGo.transform.position;
        var drift = Vector3.Distance(new Vector3(now.x, 0, now.z), new Vector3(where.x, 0, where.z));
        var turn = Mathf.Abs(Mathf.DeltaAngle(her, shipGo.transform.eulerAngles.y));
        c.Put("drift", F(drift));
        c.Put("turned", F(turn));
        c.Expect(drift < 2.5f, "the ship did not come back to where it was tied");
        c.Expect(turn < 12, "the ship did not hold its heading");

        post.Interact(p, false, false);
        yield return new WaitForSeconds(1);
        c.Expect(!MooringPost.Moored(z), "casting off left the ship tied");
        c.Expect(line == null || !line.enabled, "the rope stayed after casting off");
        PilotKit.Remove(postGo);
        PilotKit.Remove(shipGo);
        yield return new WaitForSeconds(0.5f);
    }
}
