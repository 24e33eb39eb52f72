using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The deer test. The player is put in open grass: gently sloping,
/// no water within 120 m, so a deer running flat out has the whole room
/// to run in. The distance is followed second by second, the startled deer must
/// carry on getting further away while it is startled, on open ground and off,
/// and the Tameable deer on/off setting makes no difference.
/// A penned deer must still calm down with the player 20 m away.</summary>
internal static class PilotDeerFlee
{
    private const string S = "deerflee";
    private static bool _open;

    internal static void Register()
    {
        TestPilot.Suites[S] = Run;
    }

    private static IEnumerator Run(TestPilot t)
    {
        yield return PilotKit.Settle(90f);

        //  dry land with room on it: the player moves there before the deer are judged
        yield return t.Run(S, "open dry land with room to run",
            c => Field(c), 150f);
        yield return new WaitForSeconds(10f);

        yield return t.Run(S, "a startled wild deer flees, Tameable deer off",
            c => Flee(c, false, -6f), 60f);
        yield return t.Run(S, "a startled wild deer flees, Tameable deer on",
            c => Flee(c, true, -6f), 60f);
        yield return t.Run(S, "a second startled wild deer flees, Tameable deer off",
            c => Flee(c, false, 6f), 60f);
        yield return t.Run(S, "a second startled wild deer flees, Tameable deer on",
            c => Flee(c, true, 6f), 60f);
        yield return t.Run(S, "a penned wild deer calms with you 20 m away, Tameable deer on",
            Pen, 60f);

        // Leaves Tameable deer off after the suite, whatever the last run set it to.
        PilotKit.Cfg("6 - World", "Tameable deer", false);
        TameDeer.Sync();
    }

    /// <summary>A round meadow the deer can run in. The ground spread must be under
    /// 1.5 m and at least 3 m above the water, and 16 points on each of four rings out
    /// to 120 m must be dry and no more than a quarter of their distance above or below.</summary>
    private static bool Open(Vector3 at, float water)
    {
        WorldGenerator wg = WorldGenerator.instance;
        float g;
        if (wg.GetBiome(at) != Heightmap.Biome.Meadows || PilotDev5.Spread(at, out g) > 1.5f || g < water + 3f) {
            return false;
        }

        foreach (float r in new[] { 30f, 60f, 90f, 120f }) {
            for (int i = 0; i < 16; i++) {
                // 16 steps of 22.5° cover the full circle, giving 64 points over the four rings.
                float a = i * 22.5f * Mathf.Deg2Rad;
                float x = at.x + Mathf.Cos(a) * r;
                float z = at.z + Mathf.Sin(a) * r;
                float h = wg.GetHeight(x, z);
                // The slope limit grows with the ring: up to 7.5 m rise or fall at 30 m, and up to
                // 30 m at 120 m. Ring points need only 2 m above water, against 3 m at the centre.
                if (h < water + 2f || Mathf.Abs(h - g) > r * 0.25f) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>The grass the whole test is shot on, the nearest open meadow searched
    /// out to 4 km around the player, then around the world centre; the player is
    /// teleported near it.</summary>
    private static IEnumerator Field(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        // Reset at the start, so a field found by an earlier run is never assumed here.
        _open = false;
        if (Open(p.transform.position, water)) {
            _open = true;
            c.Put("field_already", p.transform.position.ToString("F0"));
            yield break;
        }

        Vector3 pick = Vector3.zero;
        bool found = false;
        Vector3 centre = p.transform.position;
        foreach (Vector3 origin in new[] { centre, Vector3.zero }) {
            // Rings every 100 m, from 100 m to 3900 m, each with 24 bearings 15° apart. found
            // stops both loops at the first open meadow, so the origin near the player is searched
            // fully before world zero.
            for (float d = 100f; d < 4000f && !found; d += 100f) {
                for (int i = 0; i < 24 && !found; i++) {
                    float a = i * 15f * Mathf.Deg2Rad;
                    Vector3 at = origin + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    if (!Open(at, water)) {
                        continue;
                    }

                    // at only has the origin's height, so the ground height is taken from the
                    // generator.
                    pick = new Vector3(at.x, WorldGenerator.instance.GetHeight(at.x, at.z), at.z);
                    found = true;
                }
            }
            if (found) {
                break;
            }
        }

        if (!found) {
            c.Put("terrain", Terrain(p.transform.position, water));
            c.Skip("no meadow with dry ground 120 m round it within 4 km, " +
                   "so the deer are judged on running away from you where you stand");
            yield break;
        }

        yield return PilotDev5.TeleportNear(pick, c, 0f);
        c.Put("field_at", p.transform.position.ToString("F0"));
        // The field counts as reached only if the teleport lands within 15 m of the pick.
        _open = Utils.DistanceXZ(p.transform.position, pick) < 15f;
        c.Expect(_open, "the player did not reach the open field");
    }

    /// <summary>What was around the point where there was no meadow to pick, so the
    /// actual terrain at the end of a Skip explains itself.</summary>
    private static string Terrain(Vector3 at, float water)
    {
        WorldGenerator wg = WorldGenerator.instance;
        float ground = wg.GetHeight(at.x, at.z);
        float lowest = float.MaxValue;
        float steepest = 0f;
        int awash = 0;
        int points = 0;
        foreach (float r in new[] { 30f, 60f, 90f, 120f }) {
            for (int i = 0; i < 16; i++) {
                float a = i * 22.5f * Mathf.Deg2Rad;
                float h = wg.GetHeight(at.x + Mathf.Cos(a) * r, at.z + Mathf.Sin(a) * r);
                lowest = Mathf.Min(lowest, h);
                // Steepness is rise per metre of distance, the same measure as the
                // quarter-of-distance limit in Open.
                steepest = Mathf.Max(steepest, Mathf.Abs(h - ground) / r);
                awash += h < water + 2f ? 1 : 0;
                points++;
            }
        }
        return wg.GetBiome(at) + ", ground " + PilotKit.F(ground) + " m, sea " + PilotKit.F(water) +
               " m, lowest within 120 m " + PilotKit.F(lowest) + " m, " + awash + " of " + points +
               " points round you at the water, steepest rise " + PilotKit.F(steepest);
    }

    private static void Clear()
    {
        Vector3 at = PilotKit.Me.transform.position;
        foreach (Character npc in Character.GetAllCharacters().ToArray()) {
            // Every creature but players within 120 m is removed, so none remains near the deer's
            // run while it is judged.
            if (npc == null || npc.IsPlayer() || Vector3.Distance(npc.transform.position, at) >= 120f) {
                continue;
            }

            PilotKit.Remove(npc.gameObject);
        }
    }

    /// <summary>A wild deer given a start-up fright, then watched every second for the
    /// next 20. Out in the open it must get over 60 m away and, once beyond 20 m, never
    /// come back within 16 m of you while the game still reads it startled; elsewhere it
    /// must be getting further away in most of its startled seconds, get 30 m further
    /// than it started and never come nearer than where it was startled.</summary>
    private static IEnumerator Flee(TestPilot.Check c, bool tameable, float side)
    {
        PilotKit.Cfg("6 - World", "Tameable deer", tameable);
        TameDeer.Sync();
        Clear();
        yield return new WaitForSeconds(2f);

        Player p = PilotKit.Me;
        GameObject prefab = PilotKit.Prefab("Deer");
        c.Put("tameable_deer_on", TameDeer.On);
        c.Put("prefab_ai", prefab != null && prefab.GetComponent<MonsterAI>() != null ? "MonsterAI" : "AnimalAI");

        // The second pair of runs differs from the first only in the side value passed to Ahead.
        GameObject deer = PilotKit.Spawn("Deer", PilotKit.Ahead(7f, side), 1);
        if (!c.Expect(deer != null, "no deer")) {
            yield break;
        }

        BaseAI ai = deer.GetComponent<BaseAI>();
        c.Put("ai", ai is MonsterAI ? "MonsterAI" : ai is AnimalAI ? "AnimalAI" : "none");
        // Turning Tameable deer on must give the spawned deer a MonsterAI. With it off, the deer
        // must not have one.
        c.Expect(tameable == ai is MonsterAI, "the deer did not pick up the Tameable deer setting");
        c.Put("view", ai.m_viewRange);
        c.Put("hear", ai.m_hearRange);
        c.Put("flee_range", ai.m_fleeRange);
        c.Put("random_range", ai.m_randomMoveRange);

        object mind = null;
        if (ai is MonsterAI tame) {
            object rec = Traverse.Create(typeof(TameDeer)).Field("Minds").GetValue();
            // Fetched before the startle so the record for this deer already exists when its
            // Target is set.
            mind = rec?.GetType().GetMethod("GetOrCreateValue")?.Invoke(rec, new object[] { tame });
        }

        yield return new WaitForSeconds(2f);

        //  the deer is only startled once the game can find a path for it to run away
        float pathWait = 0f;
        bool pathReady = false;
        while (pathWait < 15f && deer != null) {
            Vector3 ow = deer.transform.position - p.transform.position;
            ow.y = 0f;
            // Direction from the player to the deer. If the two stand almost on top of each other,
            // it falls back to world forward so normalizing never divides by near zero.
            ow = ow.sqrMagnitude > 0.01f ? ow.normalized : Vector3.forward;
            // HavePath is called by reflection on a point one flee range away, directly away from
            // the player. It is polled every 0.5 s for up to 15 s, and the deer is startled
            // afterwards either way.
            pathReady = Traverse.Create(ai).Method("HavePath", new[] { typeof(Vector3) }).GetValue<bool>(
                deer.transform.position + ow * ai.m_fleeRange);
            if (pathReady) {
                break;
            }
            yield return new WaitForSeconds(0.5f);
            pathWait += 0.5f;
        }
        c.Put("path_away_ready", pathReady + " after " + PilotKit.F(pathWait) + " s");
        if (deer == null) {
            yield break;
        }

        c.Put("senses_you", ai.CanSenseTarget(p));
        // A tameable deer keeps its target in the TameDeer record. Any other deer gets m_target
        // set on its AI. Alert only startles the deer once the target is in place.
        if (mind != null) {
            Traverse.Create(mind).Field("Target").SetValue(p);
        } else {
            Traverse.Create(ai).Field("m_target").SetValue(p);
        }
        ai.Alert();

        // The counters are snapshotted here so only this run's reroutes and stands are reported,
        // as differences, at the end.
        int rerouted = TameDeer.Rerouted;
        int stood = TameDeer.Stood;

        var track = new List<string>();
        float most = 0f;
        float back = 0f;
        float last = 0f;
        // 999 means the deer was never startled beyond 20 m. That passes the over-16 m check in
        // the open field and the over-startAt check elsewhere.
        float nearAfter = 999f;
        int noWayAway = 0;
        float startAt = Utils.DistanceXZ(deer.transform.position, p.transform.position);
        float prev = startAt;
        int startled = 0;
        int awaySeconds = 0;

        for (int s = 1; s <= 20; s++) {
            yield return new WaitForSeconds(1f);
            if (deer == null) {
                break;
            }
            float d = Utils.DistanceXZ(deer.transform.position, p.transform.position);
            most = Mathf.Max(most, d);
            if (ai.IsAlerted()) {
                startled++;
                // A startled second counts as getting away only if the distance grew by more than
                // 0.5 m since the sample before. prev is updated every second, calm ones too, so
                // growth made while calm carries into the next startled second.
                awaySeconds += d > prev + 0.5f ? 1 : 0;
                // The largest drop from the furthest distance reached, taken over startled
                // seconds. For example, 45 m at most and then 38 m gives 7 m turned back.
                back = Mathf.Max(back, most - d);
                if (most > 20f) {
                    nearAfter = Mathf.Min(nearAfter, d);
                }
            }
            last = d;
            prev = d;

            Vector3 spawn = Traverse.Create(ai).Field("m_spawnPoint").GetValue<Vector3>();
            Vector3 fleeTo = Traverse.Create(ai).Field("m_fleeTarget").GetValue<Vector3>();
            // A startled second where the game's flee target lies nearer the player than the deer
            // does. A zero flee target is left out.
            if (ai.IsAlerted() && fleeTo != Vector3.zero && Utils.DistanceXZ(fleeTo, p.transform.position) < d) {
                noWayAway++;
            }
            float solid = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(deer.transform.position) : 0f;
            float away = ZoneSystem.instance.GetSolidHeight(deer.transform.position +
                                (deer.transform.position - p.transform.position).normalized * 25f);
            string row = s + "s " + PilotKit.F(d) + "m" + (ai.IsAlerted() ? " alert" : " calm") +
                         (ai.CanSenseTarget(p) ? " senses" : " lost") +
                         " home " + PilotKit.F(Utils.DistanceXZ(spawn, p.transform.position)) +
                         " runs to " + PilotKit.F(Utils.DistanceXZ(fleeTo, p.transform.position)) + "m" +
                         " ground " + PilotKit.F(solid) + " away " + PilotKit.F(away);
            if (mind != null) {
                var target = Traverse.Create(mind).Field("Target").GetValue<Character>();
                row += (target != null ? " target " + (target == p ? "you" : Utils.GetPrefabName(target.gameObject)) : " none") +
                       " danger " + PilotKit.F(Traverse.Create(mind).Field("Danger").GetValue<float>());
            }
            track.Add(row);
            TestPilot.Log("deerflee " + (tameable ? "on " : "off ") + row);
        }

        c.Put("track", string.Join(", ", track));
        c.Put("furthest", most);
        c.Put("turned_back_while_startled", back);
        c.Put("final", last);
        c.Put("nearest_while_startled_after_20m", nearAfter);
        c.Put("seconds_running_toward_you", noWayAway);
        c.Put("started_at", PilotKit.F(startAt));
        c.Put("open_field", _open);
        c.Put("seconds_getting_away", awaySeconds + " of " + startled + " startled");
        c.Put("no_path_away_turned_wider", TameDeer.Rerouted - rerouted);
        c.Put("no_path_away_stood", TameDeer.Stood - stood);
        string blind = noWayAway > 0
            ? ", and for " + noWayAway + " s it ran toward you, the game finding no path away"
            : "";
        if (_open) {
            // In the open field, only distance is judged: over 60 m at most, and never back within
            // 16 m once past 20 m.
            c.Expect(most > 60f, "the startled deer only got " + PilotKit.F(most) + " m away" + blind);
            c.Expect(nearAfter > 16f, "the startled deer came back to " + PilotKit.F(nearAfter) +
                                      " m from you while still startled");
        } else {
            //  no open field, so the deer is judged on getting further away and never
            //  coming nearer than where it was startled
            c.Expect(startled > 0 && awaySeconds * 2 > startled,
                     "the startled deer got further from you in only " + awaySeconds + " of " + startled + " startled seconds" + blind);
            c.Expect(most > startAt + 30f,
                     "the startled deer only got from " + PilotKit.F(startAt) + " m to " + PilotKit.F(most) + " m away" + blind);
            c.Expect(nearAfter > startAt,
                     "the startled deer came back to " + PilotKit.F(nearAfter) +
                     " m, nearer than the " + PilotKit.F(startAt) + " m it was startled at");
        }

        PilotKit.Remove(deer);
    }

    /// <summary>A tameable deer held in place 20 m from you and startled, Tameable deer
    /// being on, must stay startled more than 10 s and be calm again before 25 s.</summary>
    private static IEnumerator Pen(TestPilot.Check c)
    {
        PilotKit.Cfg("6 - World", "Tameable deer", true);
        TameDeer.Sync();
        Clear();
        yield return new WaitForSeconds(2f);

        Player p = PilotKit.Me;
        Vector3 spot = PilotKit.Ahead(20f, 0f);
        GameObject deer = PilotKit.Spawn("Deer", spot, 1);
        var ai = deer != null ? deer.GetComponent<MonsterAI>() : null;
        if (!c.Expect(ai != null, "no tameable deer")) {
            yield break;
        }

        object rec = Traverse.Create(typeof(TameDeer)).Field("Minds").GetValue();
        object mind = rec?.GetType().GetMethod("GetOrCreateValue")?.Invoke(rec, new object[] { ai });

        yield return new WaitForSeconds(1f);
        Traverse.Create(mind).Field("Target").SetValue(p);
        ai.Alert();

        float calmAt = -1f;
        var track = new List<string>();
        int next = 1;
        // The deer is put back on its spot every frame, so it can never run off and only its
        // startle state changes. w adds up frame times into elapsed seconds, and next writes one
        // track row each time a whole second is passed.
        for (float w = 0f; w < 26f && deer != null; w += Time.deltaTime) {
            // Only the position is forced. The deer's AI still runs, so it can lose or keep
            // sensing the player 20 m away.
            deer.transform.position = spot;
            if (w >= next) {
                track.Add(next + "s " + PilotKit.F(Utils.DistanceXZ(deer.transform.position, p.transform.position)) + "m" +
                          (ai.IsAlerted() ? " alert" : " calm") + (ai.CanSenseTarget(p) ? " senses" : " lost") +
                          " danger " + PilotKit.F(Traverse.Create(mind).Field("Danger").GetValue<float>()));
                next++;
            }
            // Keeps the first frame the deer reads calm. If it never calms within 26 s, calmAt
            // stays -1 and both checks below fail.
            if (calmAt < 0f && !ai.IsAlerted()) {
                calmAt = w;
            }
            yield return null;
        }

        c.Put("track", string.Join(", ", track));
        c.Put("calm_after", calmAt);
        c.Expect(calmAt > 10f, "the penned deer calmed down too soon, after " + PilotKit.F(calmAt) + " s");
        c.Expect(calmAt > 0f && calmAt < 25f, "the penned deer stayed startled with you 20 m away");
        PilotKit.Remove(deer);
    }

}
