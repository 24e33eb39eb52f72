/*
 * Runs a suite under the key "lights1121" that checks player-built lanterns, unbuilt Dvergr
 * lanterns and the Runaljos rune light. Suite first turns on the hidden-pieces setting and forces
 * a clear sky at a fixed debug time. It saves that setting and the three EnvMan debug fields
 * beforehand and restores them in a finally block, which also destroys every object Place created.
 * Built places a stone wall and a lantern marked as built by the player, then checks the light's
 * reach, strength, colour, pulse and fade, and stores the screenshot path in Saved. Town places
 * unbuilt Dvergr lanterns to check they keep their own light, Rune reads the rune prefab's light,
 * and Listed runs last and needs at least two saved shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Proves the expanded lights work in a game: the new wall and pole lanterns the player
    /// builds light their room with a slow soft pulse, the old lanterns nobody built keep the
    /// game's own glow, and the Runaljos reaches further without getting brighter.
    /// <c>CysaRa_TestPilot lights1121</c>.
    ///
    /// The hidden pieces are switched on and a clear night is set for the whole suite, then
    /// everything is put back as it was.
    /// </summary>
    internal static class PilotLights1121
    {
        private const string S = "lights1121";
        /// <summary>
        /// Config section and key for the hidden-pieces switch, set on for the suite and restored
        /// after it.
        /// </summary>
        private const string Building = "3 - Building";
        private const string More = "More hidden game pieces";
        /// <summary>
        /// Every object Place creates, destroyed in Suite's finally block.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Screenshot paths saved by Built; Listed reads them, so it must run after both Built
        /// checks.
        /// </summary>
        private static readonly List<string> Saved = new List<string>();

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Read before it is changed so it can be put back; a null result skips the restore.
            object more = PilotKit.CfgGet(Building, More);
            EnvMan env = EnvMan.instance;
            // Captured before the overrides below; with no EnvMan, nothing is overridden or
            // restored.
            string debugEnv = env != null ? env.m_debugEnv ?? "" : "";
            bool debugTime = env != null && env.m_debugTimeOfDay;
            float debugAt = env != null ? env.m_debugTime : 0f;
            // Cleared at the start so Listed counts only this run's shots.
            Saved.Clear();
            try
            {
                PilotKit.Cfg(Building, More, true);
                HiddenPieces.Apply();
                if (env != null)
                {
                    env.m_debugEnv = "Clear";
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0f;
                }
                // Gives the forced weather and time a moment to take hold before the first check.
                yield return new WaitForSeconds(2f);

                yield return t.Run(S, "the bright wall lantern you build lights the room about 10 m out with a slow soft pulse",
                    c => Built(c, "MP_BrightLantern_Wall", true), timeout: 60);
                yield return t.Run(S, "the bright pole lantern you build lights the room about 10 m out with a slow soft pulse",
                    c => Built(c, "MP_BrightLantern_Pole", false), timeout: 60);
                yield return t.Run(S, "Dvergr lanterns nobody built keep the game's own small light",
                    Town, timeout: 60);
                yield return t.Run(S, "the Runaljos rune light reaches about 12 m before it fades",
                    Rune, timeout: 30);
                // Runs last because it reads the shots both Built runs stored.
                yield return t.Run(S, "screenshots of the lit room", Listed);
            }
            finally
            {
                // Destroys the placed objects first, then puts back the setting and the
                // environment.
                foreach (GameObject go in Made)
                    PilotKit.Remove(go);
                Made.Clear();
                if (more != null) PilotKit.Cfg(Building, More, more);
                if (env != null)
                {
                    env.m_debugEnv = debugEnv;
                    env.m_debugTimeOfDay = debugTime;
                    env.m_debugTime = debugAt;
                }
            }
        }

        private static string ShotFile(string name)
        {
            // Shots go in a shots/lights1121 folder beside the pilot's output folder; e.g. an
            // OutDir of a/out gives a/shots/lights1121.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "lights1121_" + name + ".png");
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Drops the height and normalises; if almost nothing is left (squared length 1e-4 or
            // less), world forward is used instead.
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
        }

        private static float Ground(Vector3 at)
        {
            // Uses the zone system's solid ground height; with no zone system, or no answer, the
            // point keeps its own height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000))
                return h;
            return at.y;
        }

        /// <summary>A piece the way a player builds one, on the mod's own side of things.</summary>
        private static GameObject Place(string prefab, Vector3 at, Quaternion turn, bool built)
        {
            GameObject prefabInDb = PilotKit.Prefab(prefab);
            // A missing prefab gives null, and each caller checks for that.
            if (prefabInDb == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefabInDb, at, turn);
            // Tracked right away, so cleanup destroys it even if a later step fails.
            Made.Add(go);
            // Only built pieces get a creator, set from the local player's id and user id; unbuilt
            // ones stay as world props, which Town depends on.
            if (built)
                go.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            return go;
        }

        private static Light Lit(GameObject go)
        {
            if (go == null) return null;
            // Returns the first active point light in the hierarchy; spot or directional lights
            // and inactive children are skipped, and null comes back if none is found.
            foreach (Light l in go.GetComponentsInChildren<Light>())
                if (l != null && l.type == LightType.Point && l.gameObject.activeInHierarchy)
                    return l;
            return null;
        }

        /// <summary>The point on the wall's surface a man can stand against.</summary>
        private static Vector3 Face(GameObject wall, Vector3 from)
        {
            // Starts as an empty box at the wall's pivot, is replaced by the first enabled
            // renderer's bounds and grows with each one after.
            Bounds b = new Bounds(wall.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in wall.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // The point of the combined box nearest to from; with no enabled renderer, the pivot
            // is used.
            return any ? b.ClosestPoint(from) : wall.transform.position;
        }

        private static IEnumerator Built(TestPilot.Check c, string prefab, bool onWall)
        {
            Player me = PilotKit.Me;
            Vector3 fwd = Flat(me.transform.forward);
            // side is the player's right; for fwd = (0,0,1), up × fwd = (1,0,0).
            Vector3 side = Vector3.Cross(Vector3.up, fwd);

            // the wall, built the way a man builds one: set it down and it stands
            Vector3 spot = me.transform.position + fwd * 5f + side * (onWall ? -3f : 3f);
            spot.y = Ground(spot);
            GameObject wall = Place("stone_wall_4x2", spot, Quaternion.LookRotation(fwd), built: true);
            if (!c.Expect(wall != null, "no stone wall to light")) yield break;
            // give the wall its colliders before the lantern finds it to stand on
            yield return PilotKit.Frames(3);

            /* The wall lantern goes on the face of the stone turned toward the player; the
               standing one goes on the ground a little in front of that face. */
            Vector3 back = spot - fwd * 3f + Vector3.up * 1.6f;
            // From a point 3 m back toward the player and 1.6 m up, this finds the nearest spot on
            // the wall's bounds.
            Vector3 face = Face(wall, back);
            // The wall lantern is turned so its local x axis points along fwd; the pole lantern
            // stands on the ground 1.2 m in front of the face, toward the player.
            GameObject lantern = onWall
                ? Place(prefab, face, Quaternion.FromToRotation(Vector3.right, fwd), built: true)
                : Place(prefab, new Vector3(face.x, Ground(face - fwd * 1.2f), face.z) - fwd * 1.2f,
                        Quaternion.identity, built: true);
            if (!c.Expect(lantern != null, "the game has no " + prefab)) yield break;

            Piece built_ = lantern.GetComponent<Piece>();
            c.Put("placed_by_player", built_ != null && built_.IsPlacedByPlayer());
            c.Expect(built_ != null && built_.IsPlacedByPlayer(), "the lantern is not marked as built by a player");

            // The live range must be near full reach below, so the light gets 4 s to grow first.
            yield return new WaitForSeconds(4f);
            Light light = Lit(lantern);
            if (!c.Expect(light != null, "no light shining in the lantern")) yield break;

            // Expected reach is 6 m scaled by Lanterns.Reach; the base range must be within .05 of
            // it, and the live range above 90% of it.
            float wantRange = 6f * Lanterns.Reach;
            float baseRange = LightTune.BaseRange(light);
            float wantPower = LightTune.BaseStrength(light);
            LightFlicker flicker = light.GetComponent<LightFlicker>();
            LightLod lod = light.GetComponent<LightLod>();

            c.Put("enabled", light.enabled);
            c.Put("range_now", PilotKit.F(light.range));
            c.Put("range_base", PilotKit.F(baseRange));
            c.Put("intensity_now", PilotKit.F(light.intensity));
            c.Put("intensity_base", PilotKit.F(wantPower));
            c.Put("shadows", light.shadows.ToString());
            c.Put("colour", light.color.ToString());
            c.Put("pulse_speed", flicker != null ? PilotKit.F(flicker.m_flickerSpeed) : "none");
            c.Put("pulse_depth", flicker != null ? PilotKit.F(flicker.m_flickerIntensity) : "none");
            c.Put("pulse_move", flicker != null ? PilotKit.F(flicker.m_movement) : "none");
            c.Put("lod_on_off", lod != null ? lod.m_lightLod + "/" + PilotKit.F(lod.m_lightDistance)
                + ", shadows " + lod.m_shadowLod + "/" + PilotKit.F(lod.m_shadowDistance) : "none");

            c.Expect(light.enabled, "the light is switched off");
            c.Expect(Mathf.Abs(baseRange - wantRange) < .05f,
                "the light reach is " + PilotKit.F(baseRange) + " instead of " + PilotKit.F(wantRange));
            c.Expect(light.range > wantRange * .9f, "the light did not grow to its full reach");
            // The base strength must sit within .05 of 1.5, and the live intensity must stay under
            // 2.
            c.Expect(wantPower > 1.45f && wantPower < 1.55f,
                "the light strength is " + PilotKit.F(wantPower) + " instead of the game's lantern 1.5");
            c.Expect(light.intensity < 2f, "the light is brighter than a fire");
            c.Expect(light.color.r > .9f && light.color.g > .6f && light.color.b < .5f, "the warm colour was lost");
            c.Expect(flicker != null && flicker.m_flickerSpeed <= 1f
                     && flicker.m_flickerIntensity <= .25f && flicker.m_movement == 0f,
                "the pulse is not slow and soft");
            c.Expect(lod != null && lod.m_lightLod && lod.m_lightDistance >= 50f,
                "the light lost the game's light fade");
            c.Expect(light.shadows != LightShadows.None,
                "the light casts no shadows up close like the game's Dvergr lantern");

            // the mod's pulse, watched: a fire's step between frames is large, this one is not
            float last = light.intensity, step = 0f, low = last, high = last;
            for (int i = 0; i < 40; i++)
            {
                yield return null;
                float now = light.intensity;
                // The .001 floor keeps a zero-length frame from dividing by zero.
                step = Mathf.Max(step, Mathf.Abs(now - last) / Mathf.Max(Time.deltaTime, .001f));
                low = Mathf.Min(low, now); high = Mathf.Max(high, now);
                last = now;
            }
            c.Put("pulse_change_per_second_most", PilotKit.F(step));
            c.Put("pulse_low_high", PilotKit.F(low) + "/" + PilotKit.F(high));
            c.Expect(step < .8f, "the light flickers like a fire instead of a slow pulse");

            string shot = ShotFile(onWall ? "wall" : "standing");
            // The heading of -fwd in degrees, turned +35 for the wall shot and -35 for the
            // standing one; e.g. fwd = (1,0,0) gives -90, so -55 or -125.
            float m = Mathf.Atan2(-fwd.x, -fwd.z) * Mathf.Rad2Deg + (onWall ? 35f : -35f);
            yield return PilotSoak.Vista(onWall ? "wall" : "standing", face + Vector3.down * .4f, m, 6.5f, 1.2f, c,
                                         null, 1.25f, shot);
            // Only a shot that reached the disk is counted, so Listed fails if capture wrote
            // nothing.
            if (File.Exists(shot)) Saved.Add(shot);
        }

        /// <summary>The lanterns nobody built still light as they always did.</summary>
        private static IEnumerator Town(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 fwd = Flat(me.transform.forward);
            // 6 m behind the player, away from the walls Built put ahead; the wall lantern hangs
            // 1.5 m above the ground.
            Vector3 spot = me.transform.position - fwd * 6f;
            spot.y = Ground(spot) + 1.5f;
            GameObject wall = Place("dvergrprops_lantern", spot, Quaternion.identity, built: false);
            Vector3 spot2 = spot + Vector3.Cross(Vector3.up, fwd) * 2f;
            spot2.y = Ground(spot2);
            GameObject standing = Place("dvergrprops_lantern_standing", spot2, Quaternion.identity, built: false);
            yield return new WaitForSeconds(3f);
            Light lw = Lit(wall), ls = Lit(standing);
            if (!c.Expect(lw != null && ls != null, "a town lantern has no light")) yield break;
            LightFlicker flicker = lw.GetComponent<LightFlicker>();
            c.Put("wall_range_intensity", PilotKit.F(LightTune.BaseRange(lw)) + "/" + PilotKit.F(LightTune.BaseStrength(lw)));
            c.Put("standing_range_intensity", PilotKit.F(LightTune.BaseRange(ls)) + "/" + PilotKit.F(LightTune.BaseStrength(ls)));
            c.Put("wall_flicker_speed", flicker != null ? PilotKit.F(flicker.m_flickerSpeed) : "none");
            // A base range under 6.1 for the wall lantern and under 5.1 for the standing one
            // counts as the game's own glow.
            c.Expect(LightTune.BaseRange(lw) < 6.1f && LightTune.BaseRange(ls) < 5.1f,
                   "a lantern nobody built took the new glow");
            // A missing flicker passes; if there is one, it must be faster than 2 to count as
            // untouched.
            c.Expect(flicker == null || flicker.m_flickerSpeed > 2f,
                   "a town lantern took the slow pulse");
        }

        private static IEnumerator Rune(TestPilot.Check c)
        {
            // Reads the registered prefab, not a placed copy, so there is no wait for the light to
            // settle.
            GameObject rune = PilotKit.Prefab("MP_Rune_Runaljos");
            if (rune == null) { c.Skip("no Runaljos registered"); yield break; }
            Transform glow = rune.transform.Find("runaljos_glow");
            Light l = glow != null ? glow.GetComponent<Light>() : null;
            if (!c.Expect(l != null, "the Runaljos has no light")) yield break;
            c.Put("range", PilotKit.F(l.range));
            // The function's value at 1.1 is logged, and below it must be no more than 1.2.
            c.Put("intensity_most", PilotKit.F(RuneW1Math.LightIntensity(1.1f)));
            c.Put("shadows", l.shadows.ToString());
            // The reach must fall between 14 and 18.
            c.Expect(l.range >= 14f && l.range <= 18f, "the Runaljos reach is " + PilotKit.F(l.range));
            c.Expect(RuneW1Math.LightIntensity(1.1f) <= 1.2f,
                "the Runaljos got brighter instead of further");
            yield return null;
        }

        private static void Listed(TestPilot.Check c)
        {
            // Not an iterator; it reads Saved once the earlier checks have filled it.
            c.Put("shots", string.Join(";", Saved.ToArray()));
            c.Expect(Saved.Count >= 2, "the lit room was not photographed");
        }
    }
}
