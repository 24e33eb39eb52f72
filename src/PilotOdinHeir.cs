/*
 * Registers two test suites with TestPilot and runs them as chains of timed, screenshot-taking
 * checks against a live game. The "odin" suite walks a character through the first-visit arrival
 * at the spawn stones, from storm and flight through landing, talk and departure. It then tests
 * skipping the arrival, the stones' hover lines and interactions, and each page of the panel. The
 * steps share the character's arrived flag, so their order matters: Meet expects the flag left set
 * by the two arrival steps. The "heirloom" suite compares a legendary sword's damage against an
 * iron sword and a computed target. Each step reports through a Check, using Expect for pass or
 * fail and Put for recorded values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static CysaRa.Content.PilotKit;

namespace CysaRa.Content
{
    // dev5's actors: Odin's storm, his pages at the stones, the heirloom.
    internal static class PilotOdinHeir
    {
        /// <summary>
        /// Section and key of the setting that OdinSuite switches on for its run and gives back
        /// afterwards.
        /// </summary>
        private const string OdinSection = "1 - Quality of Life";
        private const string OdinKey = "Odin at the spawn stones";

        internal static void Register()
        {
            // Indexer assignment replaces any suite already stored under the same name instead of
            // throwing.
            TestPilot.Suites["odin"] = OdinSuite;
            TestPilot.Suites["heirloom"] = HeirSuite;
        }

        /// <summary>
        /// Saves a screenshot to shots/dev5, resolved to a full path beside the run's output
        /// folder, and records its path under "screen_" plus the name.
        /// </summary>
        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            string dir = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "dev5"));
            System.IO.Directory.CreateDirectory(dir);
            // Capturing after the end of the frame makes the picture show the fully rendered
            // frame.
            yield return new WaitForEndOfFrame();
            string path = System.IO.Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is looked up by name at run time; if the type or method is not found,
            // the ?. chain skips the capture but the path is still recorded.
            Type shot = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            shot?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            c.Put("screen_" + name, path);
            // Real-time wait, so the pause holds even while game time is scaled or paused.
            yield return new WaitForSecondsRealtime(1.2f);
        }

        /// <summary>
        /// Steps run in order: Arrive plays the full arrival, SkipArrival starts and skips a second
        /// one, Meet checks the stones afterwards, and Pages opens each panel page.
        /// </summary>
        private static IEnumerator OdinSuite(TestPilot t)
        {
            PilotDev5.Day();
            // The previous value is read first so it can be put back at the end; when it reads
            // null, the forced true is left in place.
            object had = CfgGet(OdinSection, OdinKey);
            Cfg(OdinSection, OdinKey, true);          // Odin comes down on the first visit
            yield return t.Run("odin", "Odin comes down from the sky the first time",
                c => Arrive(c), 180f);
            yield return t.Run("odin", "the arrival can be skipped and never traps you",
                c => SkipArrival(c), 90f);
            yield return t.Run("odin", "Odin is gone and his pages open at the spawn stones",
                c => Meet(c), 120f);
            yield return t.Run("odin", "his five pages open", c => Pages(c), 120f);
            if (had != null) Cfg(OdinSection, OdinKey, had);
        }

        // Odin may already be waiting at the stones; tests put him away
        // whenever they need to sense him afresh
        private static void SendAway(Vector3 centre)
        {
            // Each pass removes one figure found within 60 m of the centre and stops early once
            // none is found. The cap of four ends the loop even when a figure is still found after
            // its removal call, as Object.Destroy only takes effect at the end of the frame.
            for (int i = 0; i < 4; i++)
            {
                GameObject b = OdinStones.Present(centre, 60f);
                if (b == null) break;
                ZNetView n = b.GetComponent<ZNetView>();
                // A networked object is claimed and removed through ZNetScene so the removal goes
                // through the network; anything else is destroyed locally.
                if (n != null && n.IsValid() && ZNetScene.instance != null)
                { n.ClaimOwnership(); ZNetScene.instance.Destroy(b); }
                else UnityEngine.Object.Destroy(b);
            }
        }

        /// <summary>
        /// Builds a one-line report of the conditions that can hold back the arrival, recorded when
        /// it fails to start so a failed run shows which one stood in the way.
        /// </summary>
        private static string Gates(Player p, Vector3 centre)
            => $"busy {RingTutorial.Busy(p)}, fighting {RingTutorial.Fighting(p)}, " +
               $"boss {RingTutorial.BossNear(p.transform.position, 60f)}, ground {p.IsOnGround()}, " +
               $"ui {Ui.Busy()}, menu {Menu.IsVisible()}, panel {OdinPanel.IsOpen}, " +
               $"arrived {OdinArrival.Arrived(p)}, running {OdinArrival.Running != null}, " +
               $"from centre {F(Vector3.Distance(p.transform.position, centre))}";

        /// <summary>
        /// Removes hostile characters within 70 m of the centre so a fight does not hold back the
        /// arrival, and returns how many went. Players, tamed creatures, Odin's own body and
        /// anything in the Players faction are kept.
        /// </summary>
        private static int ClearFoes(Vector3 centre)
        {
            int gone = 0;
            // Enumerates a copy, so removals made inside the loop do not change the collection
            // being walked.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                if (c.GetComponent<OdinBody>() != null) continue;
                if (c.GetFaction() == Character.Faction.Players) continue;
                if (Vector3.Distance(c.transform.position, centre) > 70f) continue;
                Remove(c.gameObject);
                gone++;
            }
            return gone;
        }

        /// <summary>
        /// Retries TeleportTo every half second until it is accepted, then waits for the teleport
        /// to finish. One deadline covers both loops, and a timeout just returns, so callers carry
        /// on whether or not the player arrived.
        /// </summary>
        private static IEnumerator Go(Player p, Vector3 to, Quaternion turn, bool distant, float most)
        {
            float until = Time.time + most;
            while (!p.TeleportTo(to, turn, distant) && Time.time < until) yield return new WaitForSeconds(0.5f);
            while (p.IsTeleporting() && Time.time < until) yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Plays the arrival from start to finish and checks each phase in order: storm and bolt,
        /// flight at four progress marks, Bifrost beam, landing, talk, leave, rise, then cleanup of
        /// storm, sky and wind. The phase waits compare Phase values with &lt; and &gt;=, so they
        /// rely on the enum being declared in the order the phases play.
        /// </summary>
        private static IEnumerator Arrive(TestPilot.Check c)
        {
            Player p = Me;
            if (!c.Expect(OdinStones.Stones(out Vector3 centre), "no spawn stones on the map")) yield break;
            // Recorded as a failure if off, but the step carries on.
            c.Expect(OdinStones.On, "Odin at the spawn stones is on for this run");

            // start clean: the player away from the stones and nobody standing at them
            yield return Go(p, centre + new Vector3(0f, 2f, -40f), Quaternion.identity, true, 30f);
            yield return new WaitForSeconds(2f);
            // Clears any figure at the stones and the character's seen flag, and zeroes RetryAt,
            // as SkipArrival also does before its own start.
            SendAway(centre);
            OdinArrival.Forget(p);
            OdinArrival.RetryAt = 0f;
            yield return new WaitForSeconds(1f);
            c.Expect(OdinStones.Present(centre, 40f) == null, "nobody stands at the stones before a new character comes close");
            c.Put("gates_before", Gates(p, centre));

            // Sky and debug wind are noted before the storm, so that after it the code can check
            // that both are given back unchanged.
            string before = OdinStorm.Forced();
            bool windBefore = EnvMan.instance != null && EnvMan.instance.m_debugWind;
            float windAngle = EnvMan.instance != null ? EnvMan.instance.m_debugWindAngle : 0f;
            float windStrength = EnvMan.instance != null ? EnvMan.instance.m_debugWindIntensity : 0f;
            c.Put("wind_before", windBefore + " " + F(windAngle) + " " + F(windStrength));
            c.Put("sky_forced_before", before.Length > 0 ? before : "none");

            c.Put("foes_cleared", ClearFoes(centre).ToString());
            // The player is placed 14 m from the centre, 0.3 m above the solid height there, and
            // turned to face the stones.
            Vector3 spot = centre + new Vector3(0f, 0f, -14f);
            ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000);
            spot.y = h + 0.3f;
            yield return Go(p, spot, Quaternion.LookRotation(centre - spot), false, 15f);
            c.Put("player_from_centre", F(Vector3.Distance(p.transform.position, centre)));

            // wait for the arrival to start, at most 25 seconds
            float waited = 0f;
            // Polls every half second for up to 25 s; waited counts in 0.5 s steps, so a start
            // seen on the third poll records 1.5.
            while (OdinArrival.Running == null && waited < 25f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            OdinArrival run = OdinArrival.Running;
            if (!c.Expect(run != null, "the arrival did not start when the player came close"))
            { c.Put("gates_after", Gates(p, centre)); yield break; }
            c.Put("start_wait", F(waited));

            c.Expect(run.Body != null, "Odin is in the sky");
            OdinStorm storm = run.Storm;
            c.Expect(storm != null, "a storm rolls in for the greeted player");
            // Waits for a fresh lightning bolt, up to 4 s, so the first screenshot catches one.
            yield return Bolt(storm, 4f);

            c.Put("storm_env", storm != null ? storm.Env : "none");
            c.Put("sky_now", EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
                ? EnvMan.instance.GetCurrentEnvironment().m_name : "?");
            c.Expect(storm != null && storm.Env.Length > 0 && OdinStorm.Forced() == storm.Env,
                "the sky is forced dark and stormy");

            yield return Screen("odin_storm_1_bolt", c);

            // Marks are fractions of flight progress (FlyT). Each wait ends when the mark is
            // reached, the run ends or passes Fly, or 12 s go by.
            float[] marks = { 0.08f, 0.35f, 0.62f, 0.88f };
            float spentFrames = 0f;
            int frames = 0;
            float worst = 0f;
            for (int i = 0; i < marks.Length; i++)
            {
                float until = Time.time + 12f;
                while (OdinArrival.Running == run && run.Now <= OdinArrival.Phase.Fly &&
                       run.FlyT < marks[i] && Time.time < until)
                {
                    // Frame times are sampled only inside these waits, not during screenshots.
                    // Frames of 16, 16 and 50 ms give a worst of 50 and a mean of about 27.3.
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    spentFrames += Time.unscaledDeltaTime;
                    frames++;
                    yield return null;
                }
                if (run.Body != null) c.Put("odin_height_" + i, F(run.Body.transform.position.y - centre.y));
                yield return Screen("odin_arrive_" + (i + 1) + "_fly", c);
                if (i == 0)
                {
                    yield return Bolt(storm, 3f);
                    yield return Screen("odin_storm_2_descent", c);
                }
                if (i == 1)
                {
                    // After the second mark, waits up to 6 s for the beam level to reach 0.8
                    // before judging and photographing it.
                    float beamBy = Time.time + 6f;
                    while (storm != null && storm.BeamLevel < 0.8f && Time.time < beamBy)
                        yield return null;
                    c.Put("beam_level", storm != null ? F(storm.BeamLevel) : "none");
                    c.Expect(storm != null && storm.BeamLevel >= 0.8f, "a bolt opens the Bifrost over the stones");
                    yield return Screen("odin_beam_1_open", c);
                }
            }
            c.Put("fly_worst_frame_ms", F(worst * 1000f));
            c.Put("fly_mean_frame_ms", F(frames > 0 ? spentFrames / frames * 1000f : 0f));

            float landBy = Time.time + 12f;
            while (OdinArrival.Running == run && run.Now < OdinArrival.Phase.Land && Time.time < landBy)
                yield return null;
            c.Expect(run.Now >= OdinArrival.Phase.Land, "he lands");

            // Short pauses put the two screenshots just after touchdown.
            yield return new WaitForSeconds(0.12f);
            yield return Screen("odin_strike_land", c);
            yield return new WaitForSeconds(0.1f);
            yield return Screen("odin_title", c);

            float talkBy = Time.time + 6f;
            while (OdinArrival.Running == run && run.Now < OdinArrival.Phase.Talk && Time.time < talkBy)
                yield return null;
            // Talk must be the exact phase with the first line showing, not a later one.
            c.Expect(run.Now == OdinArrival.Phase.Talk && run.LineAt == 0, "he starts talking after landing");
            yield return new WaitForSeconds(1.5f);
            yield return Screen("odin_arrive_6_talk", c);

            // Two calls to Next advance the talk by two lines; the line reached is recorded rather
            // than asserted.
            run.Next(); run.Next();
            yield return new WaitForSeconds(1.5f);
            c.Put("line_at", run.LineAt.ToString());
            yield return Screen("odin_arrive_7_f9", c);

            if (run.Body != null)
            {
                // Compares his height with the solid ground below him; within 1.5 m counts as
                // standing.
                ZoneSystem.instance.GetSolidHeight(run.Body.transform.position, out float g, 1000);
                c.Put("landed_above_ground", F(run.Body.transform.position.y - g));
                c.Expect(Mathf.Abs(run.Body.transform.position.y - g) < 1.5f, "he stands on the ground while he talks");
            }

            // Up to 40 s for the talk to run out and the leave phase to begin, polled every
            // quarter second.
            float leaveBy = Time.time + 40f;
            while (OdinArrival.Running == run && run.Now < OdinArrival.Phase.Leave && Time.time < leaveBy)
                yield return new WaitForSeconds(0.25f);
            c.Expect(OdinArrival.Running == run && run.Now == OdinArrival.Phase.Leave,
                "after his last line he takes his leave");
            c.Expect(OdinArrival.Arrived(p), "saved on the character so it plays once");

            yield return new WaitForSeconds(0.8f);
            yield return Screen("odin_leave_1_wave", c);

            // The body is held so that, once he is gone, it can be checked as destroyed; Unity's
            // == null is true for a destroyed object.
            GameObject body = run.Body;
            // Starts far below any real height, so the first sample always replaces it. Top is the
            // highest point above the centre seen during the rise; 31.2 would pass the 25 m check.
            float top = -1000f;
            float[] rise = { 0.25f, 0.55f, 0.85f };
            for (int i = 0; i < rise.Length; i++)
            {
                float until = Time.time + 10f;
                while (OdinArrival.Running == run && run.RiseT < rise[i] && Time.time < until)
                {
                    if (run.Body != null) top = Mathf.Max(top, run.Body.transform.position.y - centre.y);
                    yield return null;
                }
                if (run.Body != null) top = Mathf.Max(top, run.Body.transform.position.y - centre.y);
                yield return Screen("odin_leave_" + (i + 2) + "_rise", c);
            }
            // Keeps sampling height until the arrival clears itself, for up to 12 s.
            float doneBy = Time.time + 12f;
            while (OdinArrival.Running != null && Time.time < doneBy)
            {
                if (run != null && run.Body != null) top = Mathf.Max(top, run.Body.transform.position.y - centre.y);
                yield return null;
            }
            yield return new WaitForSeconds(0.3f);

            c.Put("rose_to", F(top));
            c.Put("bolts", storm != null ? storm.Bolts.ToString() : "none");
            c.Put("strikes", storm != null ? storm.Strikes.ToString() : "none");
            // Needs at least three strikes on the stones and five bolts over the whole arrival.
            c.Expect(storm != null && storm.Strikes >= 3 && storm.Bolts >= 5,
                "lightning in the sky and strikes on the stones");
            c.Expect(OdinArrival.Running == null, "the arrival ends once he is gone");
            c.Expect(top > 25f, "he flies high up into the sky before he is gone, reached " + F(top) + " m");
            c.Expect(body == null, "his body is removed after he flies off");
            c.Expect(OdinStones.Present(centre, 120f) == null, "nobody is left standing at the stones");
            c.Expect(OdinPanel.IsOpen, "his pages open once he is gone");

            yield return new WaitForSecondsRealtime(1f);
            yield return Screen("odin_arrive_8_panel", c);
            OdinPanel.Close();

            yield return new WaitForSeconds(3.5f);
            // The storm and Bifrost objects are looked up by name, so a leftover under either name
            // fails the step.
            c.Expect(OdinStorm.Live == null && GameObject.Find("MP_OdinStorm") == null && GameObject.Find("MP_OdinBifrost") == null,
                "the storm and the Bifrost are cleaned up");
            c.Expect(OdinStorm.Forced() == before, "the sky goes back to what it was");
            c.Put("wind_after", EnvMan.instance != null
                ? EnvMan.instance.m_debugWind + " " + F(EnvMan.instance.m_debugWindAngle) + " " + F(EnvMan.instance.m_debugWindIntensity)
                : "none");
            // && binds tighter than ||, so this passes when there is no EnvMan; otherwise the flag
            // must match, and the angle and strength must also be within 0.01 when wind was forced
            // before.
            c.Expect(EnvMan.instance == null || EnvMan.instance.m_debugWind == windBefore &&
                     (!windBefore || Mathf.Abs(EnvMan.instance.m_debugWindAngle - windAngle) < 0.01f &&
                      Mathf.Abs(EnvMan.instance.m_debugWindIntensity - windStrength) < 0.01f),
                "the wind is given back as it was");
            yield return Screen("odin_sky_clear", c);

            // A further wait with the player still near the stones shows that the arrival does not
            // replay.
            yield return new WaitForSeconds(3.5f);
            c.Expect(OdinArrival.Running == null, "it does not play a second time");
            c.Expect(OdinStones.Present(centre, 120f) == null, "he does not come back to stand at the stones");
        }

        // a skip mid-flight still counts as seen, cleans up, and opens no panel
        private static IEnumerator SkipArrival(TestPilot.Check c)
        {
            Player p = Me;
            if (!OdinStones.Stones(out Vector3 centre)) yield break;

            SendAway(centre);
            OdinArrival.Forget(p);
            OdinArrival.RetryAt = 0f;
            c.Put("foes_cleared", ClearFoes(centre).ToString());
            yield return new WaitForSeconds(1f);
            // Begin is called directly with the player already close, retried every half second
            // for up to 15 s.
            for (float waited = 0f; !OdinArrival.Begin(p, centre) && waited < 15f; waited += 0.5f)
                yield return new WaitForSeconds(0.5f);
            OdinArrival run = OdinArrival.Running;
            if (!c.Expect(run != null, "a second arrival could not start for the skip check"))
            { c.Put("gates_after", Gates(p, centre)); yield break; }

            // Waits until flight is 30% done, or 8 s pass, so the skip lands mid-flight.
            float until = Time.time + 8f;
            while (OdinArrival.Running == run && run.FlyT < 0.3f && Time.time < until) yield return null;
            // The body is taken before Skip, so its removal can be checked afterwards.
            GameObject body = run.Body;
            run.Skip();
            c.Expect(OdinArrival.Arrived(p), "a skip still counts as seen");

            yield return new WaitForSeconds(1.5f);
            yield return Screen("odin_arrive_9_skipped", c);

            float until2 = Time.time + 10f;
            while (OdinArrival.Running != null && Time.time < until2) yield return null;
            yield return new WaitForSeconds(1.5f);
            // Passes only when no storm is live and the sky is no longer forced to ThunderStorm.
            c.Expect(OdinStorm.Live == null && OdinStorm.Forced() != "ThunderStorm", "a skip clears the storm too");
            c.Expect(OdinArrival.Running == null, "after a skip he flies off and it ends");
            c.Expect(body == null, "after a skip his body is removed too");
            c.Expect(OdinStones.Present(centre, 120f) == null, "after a skip nobody is left at the stones");
            c.Expect(!OdinPanel.IsOpen, "a skip does not throw the panel at you");
            OdinPanel.Close();
        }

        /// <summary>
        /// Waits until the storm's last bolt time changes from its value on entry, or the limit
        /// runs out, then a further 0.05 s. Returns at once when there is no storm.
        /// </summary>
        private static IEnumerator Bolt(OdinStorm storm, float most)
        {
            if (storm == null) yield break;
            float seen = storm.LastBoltAt;
            float until = Time.time + most;
            while (storm != null && storm.LastBoltAt == seen && Time.time < until) yield return null;
            yield return new WaitForSeconds(0.05f);
        }

        /// <summary>
        /// With the arrival already seen, checks that nothing replays at the stones, that the
        /// sacrificial stone and a boss stone both show the pages line on hover, and that
        /// interacting with either opens the panel.
        /// </summary>
        private static IEnumerator Meet(TestPilot.Check c)
        {
            Player p = Me;
            if (!c.Expect(OdinStones.Stones(out Vector3 centre), "no spawn stones on the map")) yield break;
            c.Put("stones", centre.ToString("0.0"));
            c.Expect(OdinArrival.Arrived(p), "the arrival is already seen on this character");

            // nearest boss stone at the spawn stones
            ItemStand stone = null;
            // Only stands within 1000 m are considered; the closest one that AtStones accepts is
            // used.
            float best = 1000f;
            foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(s.transform.position, centre);
                if (OdinStones.AtStones(s) && d < best) { best = d; stone = s; }
            }
            if (!c.Expect(stone != null, "no boss stone found at the spawn stones")) yield break;

            // stand by the boss stone, facing it
            Vector3 away = centre - stone.transform.position;
            away.y = 0f;
            Vector3 standAt = stone.transform.position + away.normalized * 1.5f;
            ZoneSystem.instance.GetSolidHeight(standAt, out float ground, 1000);
            standAt.y = ground + 0.2f;
            yield return Go(p, standAt, Quaternion.LookRotation(-away), false, 15f);
            yield return new WaitForSeconds(4f);
            c.Expect(OdinArrival.Running == null, "the arrival does not start again");
            c.Expect(OdinStones.Present(centre, 120f) == null, "Odin does not stand at the stones any more");

            RuneStone rune = null;
            foreach (RuneStone rs in UnityEngine.Object.FindObjectsByType<RuneStone>(FindObjectsSortMode.None))
            {
                if (OdinStones.NearStones(rs)) { rune = rs; break; }
            }

            // The camera distance field is read by reflection and saved, then pulled in to 1.4 for
            // the hover check and set back to at least 3 at the end.
            AccessTools.FieldRef<GameCamera, float> camFar = SafeAccess.FieldRef<GameCamera, float>("m_distance");
            float was = GameCamera.instance != null && camFar != null ? camFar.Invoke(GameCamera.instance) : 0f;
            if (!c.Expect(rune != null, "no sacrificial stone found at the spawn stones")) yield break;
            // The player's state is recorded first, then anything that could block hovering or
            // interacting is turned off.
            c.Put("player_state", "place " + p.InPlaceMode() + ", attached " + p.IsAttached() + ", free fly " + GameCamera.InFreeFly() + ", dead " + p.IsDead());
            p.StopDoodadControl();
            if (p.IsAttached()) p.AttachStop();
            if (p.InPlaceMode()) p.UnequipAllItems();
            if (GameCamera.InFreeFly() && GameCamera.instance != null) GameCamera.instance.ToggleFreeFly();
            string hover = rune.GetHoverText();
            c.Put("rune_hover", hover.Replace("\n", " | "));
            c.Expect(hover.IndexOf(Loc.T("odin_stones_pages", OdinStones.PagesKey()), StringComparison.Ordinal) >= 0,
                "the sacrificial stone tells you where his pages are");
            if (GameCamera.instance != null && camFar != null) camFar.Invoke(GameCamera.instance) = 1.4f;

            // aim point: the largest of the stone's own solid colliders
            Collider pick = null;
            // Picks the enabled, non-trigger collider with the largest bounds size; >= lets a
            // later collider of equal size win.
            foreach (Collider col in rune.GetComponentsInChildren<Collider>())
                if (col != null && col.enabled && !col.isTrigger
                    && (pick == null || col.bounds.size.sqrMagnitude >= pick.bounds.size.sqrMagnitude))
                    pick = col;
            c.Put("aimed_collider", pick != null ? pick.name + " size " + pick.bounds.size.ToString("F1") : "none");
            Vector3 aimAt = pick != null ? pick.bounds.center : rune.transform.position + Vector3.up;
            GameObject hovered = null;

            // sides to look from: front and back, towards and away from the centre, then the diagonals
            Vector3 front = rune.transform.forward;
            front.y = 0f;
            Vector3 toCentre = centre - rune.transform.position;
            toCentre.y = 0f;
            // Four axis sides, then eight diagonals at 22.5 + 45·k degrees. A zero-length side,
            // such as toCentre for a stone at the very centre, is skipped in the loop.
            List<Vector3> sides = new List<Vector3> { front, -front, toCentre, -toCentre };
            for (int a = 0; a < 8; a++) sides.Add(Quaternion.Euler(0f, a * 45f + 22.5f, 0f) * Vector3.forward);
            // Standing distance is the larger horizontal extent plus 1.3 m, so extents of 0.8 and
            // 1.1 give 2.4 m; with no collider it is 2 m.
            float reach = pick != null ? Mathf.Max(pick.bounds.extents.x, pick.bounds.extents.z) + 1.3f : 2f;
            int solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            Rigidbody body = p.GetComponent<Rigidbody>();

            // Tries sides in order and stops at the first one where the hovered object belongs to
            // this sacrificial stone.
            for (int side = 0; side < sides.Count && (hovered == null || hovered.GetComponentInParent<RuneStone>() != rune); side++)
            {
                if (sides[side].sqrMagnitude < 0.01f) continue;
                Vector3 spot = aimAt + sides[side].normalized * reach;
                float gh = ZoneSystem.instance.GetGroundHeight(spot);
                float sh = gh; ZoneSystem.instance.GetSolidHeight(spot, out sh, 1000);
                spot.y = gh + 0.1f;
                // A spot is rejected if a 0.4 m capsule between 0.5 and 1.6 m above the ground
                // hits solid layers, or if solid height rises more than 0.6 m over the ground, as
                // with ground 30 and solid 30.9.
                Collider[] clear = Physics.OverlapCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, 0.4f, solidMask, QueryTriggerInteraction.Ignore);
                if (clear.Length != 0 || sh - gh > 0.6f)
                {
                    c.Put("spot_" + side, "skipped, " + (clear.Length != 0 ? clear[0].name + " in the way" : "nothing in the way")
                        + ", solid above ground " + F(sh - gh));
                    continue;
                }
                // Both the transform and the rigidbody are moved, and velocity is zeroed, so
                // physics does not carry the player off the spot.
                p.transform.position = spot;
                if (body != null) { body.position = spot; body.velocity = Vector3.zero; }
                // Aims four times, 0.3 s apart, so the hover has settled before it is read.
                for (int i = 0; i < 4; i++)
                {
                    Aim(aimAt - p.GetEyePoint());
                    yield return new WaitForSeconds(0.3f);
                }
                hovered = p.GetHoverObject();
                c.Put("hovering_" + side, (hovered != null ? hovered.name : "nothing")
                    + ", drift " + F(Vector3.Distance(p.transform.position, spot)));
            }

            c.Put("hovering", hovered != null ? hovered.name : "nothing");
            // Diagnostics only: camera distance from the eye, a facing dot product where 1 is
            // straight at the stone, and what a 50 m ray from the camera hits.
            if (GameCamera.instance != null)
            {
                Transform gaze = GameCamera.instance.transform;
                c.Put("camera", "from player " + F(Vector3.Distance(gaze.position, p.GetEyePoint()))
                    + ", facing the stone " + F(Vector3.Dot(gaze.forward, (aimAt - gaze.position).normalized))
                    + ", from stone " + F(Vector3.Distance(p.transform.position, aimAt)) + ", enabled " + GameCamera.instance.enabled);
                c.Put("camera_ray", Physics.Raycast(gaze.position, gaze.forward, out RaycastHit ray, 50f)
                    ? ray.collider.name + " at " + F(ray.distance) + " layer " + LayerMask.LayerToName(ray.collider.gameObject.layer)
                    : "nothing");
            }
            c.Expect(hovered != null && hovered.GetComponentInParent<RuneStone>() == rune,
                "the player looks right at the sacrificial stone and sees the pages line");

            string stoneHover = stone.GetHoverText();
            c.Put("stone_hover", stoneHover.Replace("\n", " | "));
            c.Expect(stoneHover.IndexOf(Loc.T("odin_stones_pages", OdinStones.PagesKey()), StringComparison.Ordinal) >= 0,
                "the boss stone tells you where his pages are");
            // A literal "$KEY" in the text would mean a key placeholder was left unreplaced.
            c.Expect(stoneHover.IndexOf("$KEY", StringComparison.Ordinal) < 0, "the stone hover shows real keys");
            yield return Screen("odin_stones_hover", c);
            if (GameCamera.instance != null && camFar != null) camFar.Invoke(GameCamera.instance) = Mathf.Max(was, 3f);

            // Interact's result must be true and the panel must open on its Welcome page.
            bool took = rune.Interact(p, false, true);
            yield return new WaitForSecondsRealtime(1f);
            c.Expect(took && OdinPanel.IsOpen && OdinPanel.Current == OdinPanel.Page.Welcome,
                "his pages open from the sacrificial stone with " + OdinStones.PagesKey());
            OdinPanel.Close();
            yield return new WaitForSecondsRealtime(0.3f);
            bool tookStone = stone.Interact(p, false, true);
            yield return new WaitForSecondsRealtime(0.6f);
            c.Expect(tookStone && OdinPanel.IsOpen, "his pages open from a boss stone too");
            yield return Screen("odin_stones_pages", c);
            OdinPanel.Close();
        }

        /// <summary>
        /// Opens each of the five pages in turn and screenshots it under the page's lowercase name,
        /// then checks the panel closes.
        /// </summary>
        private static IEnumerator Pages(TestPilot.Check c)
        {
            OdinPanel.Page[] pages =
            {
                OdinPanel.Page.Welcome, OdinPanel.Page.World, OdinPanel.Page.Champions,
                OdinPanel.Page.More, OdinPanel.Page.Last
            };
            foreach (OdinPanel.Page page in pages)
            {
                OdinPanel.Open(page);
                yield return new WaitForSecondsRealtime(1.2f);
                c.Expect(OdinPanel.IsOpen, page + " did not open");
                yield return Screen("odin_page_" + page.ToString().ToLowerInvariant(), c);
            }
            OdinPanel.Close();
            c.Expect(!OdinPanel.IsOpen, "the panel did not close");
        }

        private static IEnumerator HeirSuite(TestPilot t)
        {
            yield return t.Run("heirloom", "a legendary hits 1.5 times your best sword",
                c => Power(c), 90f);
        }

        /// <summary>
        /// Sums the eight listed damage kinds; any other field of DamageTypes is left out of the
        /// total.
        /// </summary>
        private static float Total(HitData.DamageTypes d)
            => d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Switches legendary balance to "Heirloom", gives an iron sword and the legendary (woken,
        /// growth 0.6), and checks the legendary's damage against the iron sword and against Raw ×
        /// Might.
        /// </summary>
        private static IEnumerator Power(TestPilot.Check c)
        {
            Player p = Me;
            object was = CfgGet("6 - World", "Legendary balance");
            Cfg("6 - World", "Legendary balance", "Heirloom");
            // One frame passes so the new setting is in place before the items are handed out.
            yield return null;
            ClearBag();
            ItemDrop.ItemData iron = Give("SwordIron", 1, 1);
            ItemDrop.ItemData legend = Give("MP_Legend_Skofnung", 1, 1);
            if (legend != null)
            {
                LegendWaking.Wake(p, legend);
                LegendGrowth.Set(legend, 0.6f);
            }
            yield return new WaitForSeconds(2.5f);
            // The finally block also runs when the iterator stops early at yield break or is
            // disposed, so the setting is restored and the bag cleared on every path; with no
            // earlier value, "Progression" is written.
            try
            {
                if (!c.Expect(iron != null && legend != null, "could not give the swords")) yield break;

                float ironHit = Total(iron.GetDamage());
                c.Put("iron_raw", F(LegendHeirloom.Raw(iron)));
                float legendHit = Total(legend.GetDamage());
                c.Put("iron", F(ironHit));
                c.Put("legend", F(legendHit));
                // Dividing by at least 1 keeps a zero or tiny iron damage from blowing up the
                // ratio; iron 60 and legend 90 give 1.5, which passes the 1.48 check.
                c.Put("ratio", F(legendHit / Mathf.Max(1f, ironHit)));
                c.Put("tier", LegendHeirloom.TierName(LegendHeirloom.Tier(legend)));
                c.Put("line", LegendHeirloom.Line(legend));
                float bestHit = LegendHeirloom.Best(legend, out string _);
                float floor = LegendHeirloom.Floor(legend);
                // The target is Raw × Might. Legend 92 against target 90 gives 1.022, inside the
                // accepted 0.987 to 1.08 window.
                float target = LegendHeirloom.Raw(legend) * LegendHeirloom.Might(legend);
                c.Put("best", F(bestHit));
                c.Put("floor", F(floor));
                c.Put("bosses_beaten", LegendGrowth.Beaten());
                c.Put("target", F(target));
                c.Put("ratio_to_target", F(legendHit / Mathf.Max(1f, target)));
                c.Expect(legendHit / Mathf.Max(1f, ironHit) >= 1.48f, "the legendary hits less than 1.5 times the iron sword");
                float toTarget = legendHit / Mathf.Max(1f, target);
                c.Expect(toTarget >= 0.987f && toTarget <= 1.08f,
                    "the legendary does not hit 1.5 times the higher of the iron sword and its boss progression floor (plus its loot rarity)");

                // After the checks, the legendary is equipped, Burst is called with 5, and a vista
                // capture is taken for the record.
                p.EquipItem(legend, true);
                yield return new WaitForSeconds(1f);
                yield return Screen("heirloom_told", c);
                LegendHeirloom.Burst(p, 5);
                yield return new WaitForSeconds(0.3f);
                yield return PilotSoak.Vista("heirloom_burst", Vector3.zero, 30f, 5f, 1.5f, c, p.transform, 1.2f, null);
            }
            finally
            {
                Cfg("6 - World", "Legendary balance", was ?? "Progression");
                ClearBag();
            }
        }
    }
}
