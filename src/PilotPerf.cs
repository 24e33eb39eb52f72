/*
 * Registers a "perf" suite with TestPilot that sets the time to day, puts the player in god mode
 * and runs four timed checks in order: standing, in a village, in combat and flying. It then
 * teleports home and turns god mode off. Each check records frame times over a 15-second window
 * and adds a snapshot of scene load. The village spot is kept in a file so a run with villages off
 * measures the same place. Combat and flying drive the player directly, and flying also reports
 * how evenly the body and camera moved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>How the game feels to play — standing, a village, a fight with the rings firing, flying — with the
    /// frame times to back it.</summary>
    internal static class PilotPerf
    {
        /// <summary>
        /// Suite key under which TestPilot finds this suite, and the group name every check reports
        /// under.
        /// </summary>
        private const string S = "perf";
        /// <summary>
        /// Seconds of recording per check; Combat and Flying loop on real time until this much has
        /// passed.
        /// </summary>
        private const float Window = 15f;

        internal static void Register()
        {
            // Replaces any suite already stored under the same key.
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Rings count as on only when the feature is enabled and LanternPowers.SetOf(0) returns a
        /// set; otherwise Combat uses plain attacks and Flying moves without flight.
        /// </summary>
        private static bool RingsOn => LanternRing.On && LanternPowers.SetOf(0) != null;
        /// <summary>
        /// Holds "x,z" of the last village found, written in invariant culture and read back when
        /// no fresh spot is found.
        /// </summary>
        private static string VillageFile => Path.Combine(TestPilot.Instance.OutDir, "perf-village.txt");

        private static IEnumerator Suite(TestPilot t)
        {
            Player p = PilotKit.Me;
            PilotDev5.Day();
            p.SetGodMode(true);
            // Start position, kept so the suite can return there once all four checks are done.
            Vector3 home = p.transform.position;

            yield return t.Run(S, "standing at the start", c => Stand(t, c), 60f);
            yield return t.Run(S, "standing in a village", c => InVillage(t, c), 240f);
            yield return t.Run(S, "combat with powers firing", c => Combat(t, c), 180f);
            yield return t.Run(S, "flying", c => Flying(t, c), 120f);

            // Go waits for the zone to load, so god mode is only turned off after the player is
            // back home.
            yield return Go(home);
            p.SetGodMode(false);
        }

        /// <summary>What was around when a number was taken — lights, particle systems, characters, network entities.</summary>
        private static void Context(TestPilot.Check c)
        {
            c.Put("rings_on", LanternRing.On);
            c.Put("village_on", Village.On);
            c.Put("server", ZNet.instance.IsServer() ? "local" : "remote");
            c.Put("lights", UnityEngine.Object.FindObjectsOfType<Light>().Count(l => l.isActiveAndEnabled));
            c.Put("particle_systems", UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Count(ps => ps.isPlaying));
            c.Put("characters", Character.GetAllCharacters().Count);
            // Reads the private m_instances dictionary of ZNetScene through Harmony's Traverse;
            // reports -1 when there is no scene or the field yields null.
            c.Put("instances", ZNetScene.instance != null ? HarmonyLib.Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue<System.Collections.IDictionary>()?.Count ?? -1 : -1);
        }

        private static IEnumerator Measure(TestPilot t, TestPilot.Check c, float seconds)
        {
            // Frame timing comes first, so the context counts describe the scene as it stands at
            // the end of the window.
            yield return PilotMore.Measure(t, c, seconds);
            Context(c);
        }

        private static IEnumerator Stand(TestPilot t, TestPilot.Check c)
        {
            // Three seconds to settle before the window starts.
            yield return new WaitForSeconds(3f);
            yield return Measure(t, c, Window);
        }

        private static IEnumerator Go(Vector3 to)
        {
            Player p = PilotKit.Me;
            p.TeleportTo(to, p.transform.rotation, true);
            yield return new WaitForSeconds(1f);
            // Polls every half second until the teleport ends and the zone is loaded, giving up
            // after 60 counted seconds, so a zone that never loads cannot hang the check.
            for (float w = 0f; w < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // Five more seconds after loading, so the scene can settle before anything is
            // measured.
            yield return new WaitForSeconds(5f);
        }

        /// <summary>A village — asking for the nearest one and going there. The spot is kept so a run with villages
        /// off can measure the same place.</summary>
        private static IEnumerator InVillage(TestPilot t, TestPilot.Check c)
        {
            Vector3? at = null;
            if (Village.On)
            {
                // Output lands in the console's chat buffer, which is read back after four
                // seconds.
                Console.instance.TryRunCommand("villages list", false, true);
                yield return new WaitForSeconds(4f);
                List<string> chat = HarmonyLib.Traverse.Create(Console.instance).Field("m_chatBuffer").GetValue<List<string>>();
                // Takes the first match in the whole joined buffer after PilotKit.Plain; for a
                // line "-1200, 344: 870 m away", x is -1200 and z is 344.
                Match v = Regex.Match(PilotKit.Plain(string.Join("\n", chat.ToArray())), @"(-?\d+), (-?\d+): (\d+) m away");
                if (v.Success)
                {
                    float x = float.Parse(v.Groups[1].Value, CultureInfo.InvariantCulture);
                    float z = float.Parse(v.Groups[2].Value, CultureInfo.InvariantCulture);
                    at = new Vector3(x, 0f, z);
                    // A failed write is only noted; the spot still in memory is used for this run.
                    try { File.WriteAllText(VillageFile, x.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture)); }
                    catch (Exception e) { c.Note("could not keep the village spot: " + e.Message); }
                }
            }
            // Reached when villages are off or no line matched: the spot saved by an earlier run
            // is used instead.
            if (at == null && File.Exists(VillageFile))
            {
                string[] b = File.ReadAllText(VillageFile).Split(',');
                at = new Vector3(float.Parse(b[0], CultureInfo.InvariantCulture), 0f, float.Parse(b[1], CultureInfo.InvariantCulture));
                c.Note("same spot as the last run with villages on");
            }
            if (at == null) { c.Skip("no village spot known"); yield break; }

            Vector3 spot = at.Value;
            // The height comes from the world generator at x,z, plus 2 m, so the player arrives
            // above the terrain; the y built from the text was only a placeholder 0.
            spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z) + 2f;
            // Recorded as whole metres, e.g. "-1200,344".
            c.Put("at", spot.x.ToString("0", CultureInfo.InvariantCulture) + "," + spot.z.ToString("0", CultureInfo.InvariantCulture));
            yield return Go(spot);
            yield return new WaitForSeconds(5f);
            yield return Measure(t, c, Window);
        }

        private static List<Character> Foes()
        {
            var made = new List<Character>();
            string[] kinds = { "Greydwarf", "Greydwarf", "Boar", "Neck", "Greydwarf_Shaman", "Troll" };
            for (int i = 0; i < kinds.Length; i++)
            {
                // Foe i sits i × 60 degrees around the player, 9 m out and 1 m up, so the six
                // kinds form an even ring.
                float angle = i * 60f;
                Vector3 at = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 9f;
                var o = PilotKit.Spawn(kinds[i], PilotKit.Me.transform.position + at + Vector3.up);
                // Spawns that return nothing or have no Character are dropped, so the list can
                // hold fewer than six.
                var f = o != null ? o.GetComponent<Character>() : null;
                if (f != null) made.Add(f);
            }
            return made;
        }

        /// <summary>Combat: the rings casting every slot of every colour in turn at the nearest foe, or plain attacks
        /// without them, while the frame is recorded.</summary>
        private static IEnumerator Combat(TestPilot t, TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Clears a 30 m area before the ring is equipped and foes are spawned.
            PilotDev5.ClearAround(p.transform.position, 30f);
            yield return new WaitForSeconds(1f);

            bool rings = RingsOn;
            ItemDrop.ItemData ring = null;
            if (rings)
            {
                // Equips the colour 0 ring by calling the method by name; the result is null if it
                // is not an item.
                ring = PilotDev5.Call(typeof(PilotRings), "EnsureRing", p, 0) as ItemDrop.ItemData;
                yield return new WaitForSeconds(1f);
            }
            List<Character> foes = Foes();
            yield return new WaitForSeconds(2f);

            // Recording starts here instead of through Measure, because the loop below has to act
            // while the frame is timed.
            t.StartMeasure();
            float end = Time.realtimeSinceStartup + Window;
            int colour = 0, slot = 0, casts = 0;
            while (Time.realtimeSinceStartup < end)
            {
                // Dead or destroyed foes are dropped; once fewer than three are left, another six
                // are spawned around the player's current position.
                foes.RemoveAll(f => f == null || f.IsDead());
                if (foes.Count < 3) foes.AddRange(Foes());
                // The target is simply the first live foe in list order.
                Character near = foes.FirstOrDefault();
                if (near != null) PilotDev5.Face(p, near.transform.position);

                if (rings && ring != null)
                {
                    // Slots 0 to 10 are cast for each colour; after slot 10 the colour moves on
                    // and wraps, 6 to 0, and that colour's ring is equipped.
                    if (slot >= 11)
                    {
                        slot = 0;
                        colour = (colour + 1) % 7;
                        PilotDev5.Call(typeof(PilotRings), "EnsureRing", p, colour);
                    }
                    // Charge is refilled and the "Ready" dictionary cleared before every cast, so
                    // neither charge nor cooldown entries can block it.
                    LanternCharge.Fill(ring, 10000f);
                    PilotDev5.Get<Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();
                    if (PilotRings.CastSlot(p, colour, slot, out string _)) casts++;
                    slot++;
                    // A held "fist" power is released before the next cast.
                    if (LanternPowers.Holding("fist")) PilotDev5.Call(typeof(LanternPowers), "Drop", p);
                }
                else
                {
                    p.StartAttack(near, false);
                }
                // One action every 0.7 s, which is about 21 actions in a 15-second window.
                yield return new WaitForSeconds(0.7f);
            }

            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            Context(c);
            c.Put("casts", casts);
            // Lasting powers are ended, then a wider 40 m area is cleared to catch foes that moved
            // during the fight.
            if (rings) LanternPowers.EndLasting(p);
            PilotDev5.ClearAround(p.transform.position, 40f);
            yield return new WaitForSeconds(2f);
        }

        /// <summary>Flying itself: flight turned on, forward for the window, and how smoothly the camera and the body
        /// moved.</summary>
        private static IEnumerator Flying(TestPilot t, TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            bool flight = RingsOn && LanternRing.FlightOn;
            ItemDrop.ItemData ring = null;
            if (flight)
            {
                // Equips the colour 6 ring for flight, then refills it and sets the private
                // _toggle field by reflection.
                ring = PilotDev5.Call(typeof(PilotRings), "EnsureRing", p, 6) as ItemDrop.ItemData;
                yield return new WaitForSeconds(1f);
                LanternCharge.Fill(ring, 10000f);
                PilotDev5.Set(typeof(LanternRing), "_toggle", true);
                yield return new WaitForSeconds(2f);
                c.Put("flying", LanternRing.Flying);
            }

            if (p.IsEncumbered())
            {
                // The list is copied with ToList before any removal; every unequipped item is
                // removed to lift the encumbrance before measuring.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().ToList())
                    if (!it.m_equipped) p.GetInventory().RemoveItem(it);
                yield return new WaitForSeconds(0.5f);
            }

            var body = p.GetComponent<Rigidbody>();
            c.Put("interpolation", body != null ? body.interpolation.ToString() : "none");
            c.Put("kinematic", body != null && body.isKinematic);
            c.Put("can_move", p.CanMove());
            c.Put("encumbered", p.IsEncumbered());
            c.Put("in_attack", p.InAttack());
            c.Put("attached", p.IsAttached());
            c.Put("on_ground", p.IsOnGround());

            var speeds = new List<float>();
            var controller = p.GetComponent<PlayerController>();
            // The PlayerController is switched off for the window, so only the SetControls input
            // below moves the player; it is switched back on afterwards.
            if (controller != null) controller.enabled = false;
            Vector3 last = p.transform.position;
            var camSpeeds = new List<float>();
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 camLast = cam != null ? cam.position : Vector3.zero;
            t.StartMeasure();
            float end = Time.realtimeSinceStartup + Window;
            while (Time.realtimeSinceStartup < end)
            {
                if (flight && ring != null) LanternCharge.Fill(ring, 10000f);
                p.SetControls(Vector3.forward, false, false, false, false,
                    false, false, false, false, true, false, false);
                // Yielding null samples once per frame, so there is one speed reading per frame.
                yield return null;
                Vector3 now = p.transform.position;
                float dt = Time.deltaTime;
                // Frames with zero delta time are skipped, which avoids dividing by zero.
                if (dt > 0f)
                {
                    Vector3 flat = now - last;
                    flat.y = 0f;
                    // Horizontal speed in m/s: 0.1 m moved in 0.0167 s is about 6 m/s.
                    speeds.Add(flat.magnitude / dt);
                    if (cam != null)
                    {
                        Vector3 camFlat = cam.position - camLast;
                        camFlat.y = 0f;
                        camSpeeds.Add(camFlat.magnitude / dt);
                    }
                }
                last = now;
                if (cam != null) camLast = cam.position;
            }
            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            Context(c);

            // Clears the private move direction and run flag, so the player stops once the
            // controller is back.
            HarmonyLib.Traverse.Create(p).Field("m_moveDir").SetValue(Vector3.zero);
            HarmonyLib.Traverse.Create(p).Field("m_run").SetValue(false);
            if (controller != null) controller.enabled = true;
            // Needs more than 10 samples. Jitter is the standard deviation divided by the mean: a
            // mean of 8 with a deviation of 0.4 gives 0.050, and a mean of 0.01 or less reports 0.
            if (speeds.Count > 10)
            {
                float mean = speeds.Average();
                float var = speeds.Sum(s => (s - mean) * (s - mean)) / speeds.Count;
                c.Put("speed_mean", mean.ToString("0.00", CultureInfo.InvariantCulture));
                c.Put("speed_jitter", (mean > 0.01f ? Mathf.Sqrt(var) / mean : 0f).ToString("0.000", CultureInfo.InvariantCulture));
            }
            if (camSpeeds.Count > 10)
            {
                float mean = camSpeeds.Average();
                float var = camSpeeds.Sum(s => (s - mean) * (s - mean)) / camSpeeds.Count;
                c.Put("camera_speed_mean", mean.ToString("0.00", CultureInfo.InvariantCulture));
                c.Put("camera_jitter", (mean > 0.01f ? Mathf.Sqrt(var) / mean : 0f).ToString("0.000", CultureInfo.InvariantCulture));
            }
            if (flight)
            {
                // Sets _toggle again, then waits up to 20 s in quarter-second steps for the player
                // to reach the ground.
                PilotDev5.Set(typeof(LanternRing), "_toggle", true);
                for (float w = 0f; w < 20f && !p.IsOnGround(); w += 0.25f) yield return new WaitForSeconds(0.25f);
            }
        }
    }
}
