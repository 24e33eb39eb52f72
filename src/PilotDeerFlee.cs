/*
 * Registers a suite that checks startled deer run away from the player, with TameDeer's setting
 * off and on. Run finds open ground first, then runs four flee checks that alternate the setting
 * and the side the deer stands on, then the pen check, and finally turns the setting off again.
 * The field check leaves its verdict in _open, and every flee check reads it to choose between
 * open-field bars and bars measured from where the deer started. Each check spawns its own deer
 * after clearing creatures nearby, records a per-second track, and removes the deer at the end.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Wild deer can be made tameable, which turns them into monsters. This suite checks that a
/// startled wild deer still runs away from the player, with the Tameable deer setting off and on,
/// and that a tameable deer held in place calms down again after a while.
/// </summary>
internal static class PilotDeerFlee
{
    /// <summary>
    /// The suite's key in TestPilot.Suites and the first argument of every row it runs.
    /// </summary>
    private const string S = "deerflee";
    /// <summary>
    /// Set only by Field. It stays false when no field was found or the player did not arrive,
    /// which sends Flee to the relative bars.
    /// </summary>
    private static bool _open;

    internal static void Register()
    {
        TestPilot.Suites[S] = Run;
    }

    private static System.Collections.IEnumerator Run(TestPilot t)
    {
        yield return PilotKit.Settle(90f);
        yield return t.Run(S, "open dry land with room to run", c => Field(c), 150f);
        // The field settles before the runners go in.
        yield return new WaitForSeconds(10f);
        yield return t.Run(S, "a startled wild deer flees, Tameable deer off", c => Flee(c, false, -6f), 60f);
        yield return t.Run(S, "a startled wild deer flees, Tameable deer on", c => Flee(c, true, -6f), 60f);
        // The second deer stands on the other side.
        yield return t.Run(S, "a second startled wild deer flees, Tameable deer off", c => Flee(c, false, 6f), 60f);
        yield return t.Run(S, "a second startled wild deer flees, Tameable deer on", c => Flee(c, true, 6f), 60f);
        yield return t.Run(S, "a penned wild deer calms with you 20 m away, Tameable deer on", Pen, 60f);
        // Whatever the last run left set, the world is left with the setting off and TameDeer told
        // of it.
        PilotKit.Cfg("6 - World", "Tameable deer", false);
        TameDeer.Sync();
    }

    /// <summary>
    /// True only for a meadow point whose Spread result is at most 1.5 and whose ground stands at
    /// least 3 m above the water. Each of 64 points on four rings must also be at least 2 m above
    /// the water and within a quarter of the ring's radius of that ground. On the 120 m ring a
    /// point may lie up to 30 m above or below it; on the 30 m ring only 7.5 m.
    /// </summary>
    private static bool Open(Vector3 at, float water)
    {
        WorldGenerator gen = WorldGenerator.instance;
        if (gen.GetBiome(at) != Heightmap.Biome.Meadows || PilotDev5.Spread(at, out float ground) > 1.5f || ground < water + 3f)
        {
            return false;
        }
        foreach (float radius in new[] { 30f, 60f, 90f, 120f })
        {
            for (int spoke = 0; spoke < 16; spoke++)
            {
                // Sixteen spokes of 22.5 degrees make the full circle.
                float angle = spoke * 22.5f * Mathf.Deg2Rad;
                float x = at.x + Mathf.Cos(angle) * radius;
                float z = at.z + Mathf.Sin(angle) * radius;
                float h = gen.GetHeight(x, z);
                if (h < water + 2f || Mathf.Abs(h - ground) > radius * 0.25f)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A level meadow with dry ground 120 m round it. If the player is not on one, one is searched
    /// for out to 4 km, first around the player and then around the world's centre, and the player
    /// is taken there. If none is found the suite goes on where the player stands.
    /// </summary>
    private static System.Collections.IEnumerator Field(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        // Falls back to 30 m when there is no ZoneSystem.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Reset first, so a verdict from an earlier run cannot carry over.
        _open = false;
        if (Open(p.transform.position, water))
        {
            _open = true;
            c.Put("field_already", p.transform.position.ToString("F0"));
            yield break;
        }
        Vector3 landing = p.transform.position;
        Vector3 pick = Vector3.zero;
        bool found = false;
        // Rings round where the player stands are all tried before any ring round the world's
        // origin.
        Vector3[] origins = { landing, Vector3.zero };
        for (int oi = 0; oi < origins.Length && !found; oi++)
        {
        // Rings every 100 m from 100 m to 3900 m, each tried in 24 directions 15 degrees apart.
        // That is up to 936 guesses per origin, and each guess reads 64 heights.
        for (float d = 100f; d < 4000f && !found; d += 100f)
        {
            for (int s = 0; s < 24 && !found; s++)
            {
                float a = s * 15f * Mathf.Deg2Rad;
                Vector3 guess = origins[oi] + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (Open(guess, water))
                {
                    // The guess has no height, so the generator's ground height is used for y.
                    pick = new Vector3(guess.x, WorldGenerator.instance.GetHeight(guess.x, guess.z), guess.z);
                    found = true;
                }
            }
        }
        if (found)
        {
            break;
        }
        }
        if (!found)
        {
            // The terrain summary goes into the row before the skip, so the reason no field was
            // found can be read there.
            c.Put("terrain", Terrain(p.transform.position, water));
            c.Skip("no meadow with dry ground 120 m round it within 4 km, so the deer are judged on running away from you where you stand");
            yield break;
        }
        yield return PilotDev5.TeleportNear(pick, c, 0f);
        c.Put("field_at", p.transform.position.ToString("F0"));
        // Counts as open only if the teleport put the player within 15 m of the pick, measured
        // flat.
        _open = Utils.DistanceXZ(p.transform.position, pick) < 15f;
        c.Expect(_open, "the player did not reach the open field");
    }

    /// <summary>The ground round the player four rings deep, for the row when none is found.</summary>
    private static string Terrain(Vector3 at, float water)
    {
        WorldGenerator gen = WorldGenerator.instance;
        float here = gen.GetHeight(at.x, at.z);
        // Starts at the largest float so the first sample always replaces it.
        float lowest = float.MaxValue;
        float steepest = 0f;
        int under = 0;
        int spokes = 0;
        foreach (float radius in new[] { 30f, 60f, 90f, 120f })
        {
            for (int spoke = 0; spoke < 16; spoke++)
            {
                float angle = spoke * 22.5f * Mathf.Deg2Rad;
                float h = gen.GetHeight(at.x + Mathf.Cos(angle) * radius, at.z + Mathf.Sin(angle) * radius);
                lowest = Mathf.Min(lowest, h);
                // Rise over distance. A point 6 m above or below the centre on the 30 m ring gives
                // 0.2.
                steepest = Mathf.Max(steepest, Mathf.Abs(h - here) / radius);
                // Uses the same 2 m over the water as Open, so the count shows how many spokes
                // failed that bar.
                under += h < water + 2f ? 1 : 0;
                spokes++;
            }
        }
        // The biome is the world's own judgement of the land, so it leads the row.
        return gen.GetBiome(at) + ", ground " + PilotKit.F(here) + " m, sea " + PilotKit.F(water) + " m, lowest within 120 m " +
               PilotKit.F(lowest) + " m, " + under + " of " + spokes + " points round you at the water, steepest rise " + PilotKit.F(steepest);
    }

    private static void Clear()
    {
        Vector3 around = PilotKit.Me.transform.position;
        // Walks a copy of the list, so removing characters cannot disturb the loop.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            // Any non-player within 120 m, measured in 3D, is removed so no other creature can
            // startle or block the deer.
            if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, around) < 120f)
            {
                PilotKit.Remove(c.gameObject);
            }
        }
    }

    private static System.Collections.IEnumerator Flee(TestPilot.Check c, bool tameable, float side)
    {
        // The setting is applied and synced before the deer is spawned, so the spawned deer should
        // carry the matching AI. The line checking MonsterAI depends on this order.
        PilotKit.Cfg("6 - World", "Tameable deer", tameable);
        TameDeer.Sync();
        Clear();
        yield return new WaitForSeconds(2f);
        Player p = PilotKit.Me;
        // Which AI the game's own deer prefab carries.
        GameObject gamesDeer = PilotKit.Prefab("Deer");
        c.Put("tameable_deer_on", TameDeer.On);
        c.Put("prefab_ai", gamesDeer != null && gamesDeer.GetComponent<MonsterAI>() != null ? "MonsterAI" : "AnimalAI");
        // Seven metres ahead, shifted 6 m to one side or the other.
        GameObject deer = PilotKit.Spawn("Deer", PilotKit.Ahead(7f, side), 1);
        if (!c.Expect(deer != null, "no deer"))
        {
            yield break;
        }
        BaseAI ai = deer.GetComponent<BaseAI>();
        c.Put("ai", ai is MonsterAI ? "MonsterAI" : ai is AnimalAI ? "AnimalAI" : "none");
        c.Expect(tameable == (ai is MonsterAI), "the deer did not pick up the Tameable deer setting");
        c.Put("view", ai.m_viewRange);
        c.Put("hear", ai.m_hearRange);
        c.Put("flee_range", ai.m_fleeRange);
        c.Put("random_range", ai.m_randomMoveRange);

        // For a MonsterAI deer, the state TameDeer keeps in its Minds field is fetched or made
        // through GetOrCreateValue. It stays null for an AnimalAI deer, and later steps branch on
        // that.
        object monsterMind = null;
        if (ai is MonsterAI monster)
        {
            object table = Traverse.Create(typeof(TameDeer)).Field("Minds").GetValue();
            monsterMind = table?.GetType().GetMethod("GetOrCreateValue")?.Invoke(table, new object[] { monster });
        }

        yield return new WaitForSeconds(2f);
        // The game is asked for a path away from the player for up to 15 s, so the run is not
        // started before the ground around the deer can answer.
        float pathWait = 0f;
        bool pathReady = false;
        while (pathWait < 15f && deer != null)
        {
            Vector3 awayDir = deer.transform.position - p.transform.position;
            awayDir.y = 0f;
            // If the deer stands within 0.1 m of the player, forward is used so the direction
            // never normalizes to zero.
            awayDir = awayDir.sqrMagnitude > 0.01f ? awayDir.normalized : Vector3.forward;
            // The AI's HavePath is called on a point one flee range out from the deer, straight
            // away from the player.
            pathReady = Traverse.Create(ai).Method("HavePath", new[] { typeof(Vector3) })
                .GetValue<bool>(deer.transform.position + awayDir * ai.m_fleeRange);
            if (pathReady)
            {
                break;
            }
            yield return new WaitForSeconds(0.5f);
            pathWait += 0.5f;
        }
        c.Put("path_away_ready", pathReady + " after " + PilotKit.F(pathWait) + " s");
        // The deer may be gone after the wait, and nothing below can be measured without it.
        if (deer == null)
        {
            yield break;
        }
        c.Put("senses_you", ai.CanSenseTarget(p));
        // A tameable deer takes its target from TameDeer's state, and any other deer from the AI's
        // own m_target. Alert then startles it against the player.
        if (monsterMind != null)
        {
            Traverse.Create(monsterMind).Field("Target").SetValue(p);
        }
        else
        {
            Traverse.Create(ai).Field("m_target").SetValue(p);
        }
        ai.Alert();

        // Snapshots, so the two counts written after the run cover only this deer.
        int rerouted = TameDeer.Rerouted;
        int stood = TameDeer.Stood;
        System.Collections.Generic.List<string> track = new System.Collections.Generic.List<string>();
        float most = 0f;
        float back = 0f;
        float last = 0f;
        // Stays 999 when the deer never got past 20 m while startled, which lets the
        // nearest-distance checks pass.
        float nearAfter = 999f;
        int noWayAway = 0;
        float startAt = Utils.DistanceXZ(deer.transform.position, p.transform.position);
        float prev = startAt;
        int startled = 0;
        int awaySeconds = 0;
        // Twenty samples, one second apart.
        for (int s = 1; s <= 20; s++)
        {
            yield return new WaitForSeconds(1f);
            if (deer == null)
            {
                break;
            }
            float dist = Utils.DistanceXZ(deer.transform.position, p.transform.position);
            most = Mathf.Max(most, dist);
            if (ai.IsAlerted())
            {
                startled++;
                // A startled second counts as getting away only if the deer gained more than 0.5 m
                // since the last sample.
                awaySeconds += dist > prev + 0.5f ? 1 : 0;
                // How far the deer has come back toward the player from its furthest point so far.
                back = Mathf.Max(back, most - dist);
                if (most > 20f)
                {
                    nearAfter = Mathf.Min(nearAfter, dist);
                }
            }
            last = dist;
            prev = dist;
            Vector3 home = Traverse.Create(ai).Field("m_spawnPoint").GetValue<Vector3>();
            Vector3 bolt = Traverse.Create(ai).Field("m_fleeTarget").GetValue<Vector3>();
            // A startled second in which the flee target lies nearer the player than the deer
            // does.
            if (ai.IsAlerted() && bolt != Vector3.zero && Utils.DistanceXZ(bolt, p.transform.position) < dist)
            {
                noWayAway++;
            }
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(deer.transform.position) : 0f;
            float away = ZoneSystem.instance.GetSolidHeight(deer.transform.position + (deer.transform.position - p.transform.position).normalized * 25f);
            string label = s + "s " + PilotKit.F(dist) + "m" + (ai.IsAlerted() ? " alert" : " calm") + (ai.CanSenseTarget(p) ? " senses" : " lost") +
                " home " + PilotKit.F(Utils.DistanceXZ(home, p.transform.position)) + " runs to " + PilotKit.F(Utils.DistanceXZ(bolt, p.transform.position)) +
                "m ground " + PilotKit.F(ground) + " away " + PilotKit.F(away);
            if (monsterMind != null)
            {
                Character mind = Traverse.Create(monsterMind).Field("Target").GetValue<Character>();
                label += (mind != null ? " target " + (mind == p ? "you" : Utils.GetPrefabName(mind.gameObject)) : " none") +
                    " danger " + PilotKit.F(Traverse.Create(monsterMind).Field("Danger").GetValue<float>());
            }
            track.Add(label);
            TestPilot.Log("deerflee " + (tameable ? "on " : "off ") + label);
        }
        c.Put("track", string.Join(", ", track.ToArray()));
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
        string toward = noWayAway > 0 ? ", and for " + noWayAway + " s it ran toward you, the game finding no path away" : "";
        // On open ground the bars are absolute: past 60 m, and never back within 16 m once past 20
        // m. Elsewhere they are relative to the start distance.
        if (_open)
        {
            c.Expect(most > 60f, "the startled deer only got " + PilotKit.F(most) + " m away" + toward);
            c.Expect(nearAfter > 16f, "the startled deer came back to " + PilotKit.F(nearAfter) + " m from you while still startled");
        }
        else
        {
            // More than half the startled seconds must gain ground. With 10 startled seconds, 5
            // are not enough, since 10 is not more than 10; 6 pass.
            c.Expect(startled > 0 && awaySeconds * 2 > startled, "the startled deer got further from you in only " + awaySeconds + " of " + startled + " startled seconds" + toward);
            c.Expect(most > startAt + 30f, "the startled deer only got from " + PilotKit.F(startAt) + " m to " + PilotKit.F(most) + " m away" + toward);
            c.Expect(nearAfter > startAt, "the startled deer came back to " + PilotKit.F(nearAfter) + " m, nearer than the " + PilotKit.F(startAt) + " m it was startled at");
        }
        PilotKit.Remove(deer);
    }

    /// <summary>
    /// A tameable deer held in place 20 m from the player and alerted against them has to calm down
    /// on its own: not within the first 10 s, and before 25 s are up.
    /// </summary>
    private static System.Collections.IEnumerator Pen(TestPilot.Check c)
    {
        // Forced on here, because only a MonsterAI deer has the state this check drives.
        PilotKit.Cfg("6 - World", "Tameable deer", true);
        TameDeer.Sync();
        Clear();
        yield return new WaitForSeconds(2f);
        Player p = PilotKit.Me;
        // Straight ahead at the 20 m the check is named for.
        Vector3 spot = PilotKit.Ahead(20f, 0f);
        GameObject deer = PilotKit.Spawn("Deer", spot, 1);
        MonsterAI ai = deer != null ? deer.GetComponent<MonsterAI>() : null;
        if (!c.Expect(ai != null, "no tameable deer"))
        {
            yield break;
        }
        object table = Traverse.Create(typeof(TameDeer)).Field("Minds").GetValue();
        object mind = table?.GetType().GetMethod("GetOrCreateValue")?.Invoke(table, new object[] { ai });
        // One second passes before the target is set, as Flee also waits before startling its
        // deer.
        yield return new WaitForSeconds(1f);
        Traverse.Create(mind).Field("Target").SetValue(p);
        ai.Alert();
        float calmAt = -1f;
        System.Collections.Generic.List<string> track = new System.Collections.Generic.List<string>();
        int next = 1;
        // Counts game time frame by frame up to 26 s. Each frame puts the deer back on its spot,
        // so it can never run and must calm where it stands.
        for (float w = 0f; (w < 26f) && (deer != null); w += Time.deltaTime)
        {
            deer.transform.position = spot;
            // One track entry per whole second, whatever the frame rate.
            if (w >= next)
            {
                track.Add(next + "s " + PilotKit.F(Utils.DistanceXZ(deer.transform.position, p.transform.position)) + "m" +
                    (ai.IsAlerted() ? " alert" : " calm") + (ai.CanSenseTarget(p) ? " senses" : " lost") +
                    " danger " + PilotKit.F(Traverse.Create(mind).Field("Danger").GetValue<float>()));
                next++;
            }
            // The first moment the deer is no longer alerted. It stays -1 if the deer never calms.
            if (calmAt < 0f && !ai.IsAlerted())
            {
                calmAt = w;
            }
            yield return null;
        }
        c.Put("track", string.Join(", ", track.ToArray()));
        c.Put("calm_after", calmAt);
        // A calm at 12.3 s passes both checks. A deer that never calms keeps -1 and fails both.
        c.Expect(calmAt > 10f, "the penned deer calmed down too soon, after " + PilotKit.F(calmAt) + " s");
        c.Expect(calmAt > 0f && calmAt < 25f, "the penned deer stayed startled with you 20 m away");
        PilotKit.Remove(deer);
    }
}
