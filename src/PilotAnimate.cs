/*
 * Registers an "animate" suite that builds a powered contraption through PilotContraptions' setup
 * steps and then checks how its parts are animated. The checks cover pivots on the wheels, fan and
 * cradle, a cradle glow that follows battery charge, and wheel spin that matches ground travel
 * while the fan turns. They also check that both come to rest when power stops, that a lift
 * bladder swells and pulses, and what the animation costs per frame. Every check reads the shared
 * body through Body, so the order in All matters and later checks need the earlier ones to have
 * built and charged it. Screenshots are written under a shots folder through a reflective call to
 * ScreenCapture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotAnimate
    {
        private const string Suite = "animate";

        /// <summary>
        /// Values compared with ContraptionPart.Kind in Parts to pick parts by role.
        /// </summary>
        private const int FanKind = 1;
        private const int BladderKind = 2;
        private const int WheelKind = 3;
        private const int CradleKind = 4;

        /// <summary>
        /// Two levels above TestPilot's output folder; for example, an OutDir of A/B/C gives
        /// A/shots/animate.
        /// </summary>
        private static string Dir
        {
            get
            {
                return Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", Suite));
            }
        }

        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The config options must be set before the setup steps, because these steps build the
            // parts the options enable.
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            PilotKit.Cfg("0 - Features", "Rune lights", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            yield return t.Run(Suite, "dry flat land", c => PilotContraptions.Setup(c), 150f);
            yield return t.Run(Suite, "two floors glue into one body", c => PilotContraptions.Body(c), 40f);
            yield return t.Run(Suite, "a cradle, bellows and four wheels glue on", c => PilotContraptions.Devices(c), 60f);
            yield return t.Run(Suite, "a battery in the cradle powers the body", c => PilotContraptions.Battery(c), 30f);
            yield return t.Run(Suite, "every part that should move is rigged", c => Rigged(c), 20f);
            yield return t.Run(Suite, "the battery cradle glows with the charge", c => Cradle(c), 20f);
            yield return t.Run(Suite, "the wheels roll at ground speed and the fan spins while running", c => Rolling(c), 60f);
            yield return t.Run(Suite, "the fan winds down and the wheels stop when it stops", c => Stopping(c), 40f);
            yield return t.Run(Suite, "a lift bladder breathes while lifting", c => Bladder(c), 50f);
            yield return t.Run(Suite, "the animation costs next to nothing", c => Cost(c), 10f);
            PilotContraptions.Cleanup();
        }

        private static Contraption Body
        {
            get { return PilotContraptions._body; }
        }

        /// <summary>
        /// A part counts as rigged only when it has an Anim with a Pivot. An empty list comes back
        /// when there is no body, so callers can test the count alone.
        /// </summary>
        private static List<ContraptionPart> Parts(int kind)
        {
            List<ContraptionPart> list = new List<ContraptionPart>();
            if (Body == null)
                return list;
            foreach (ContraptionPart part in Body.Holders)
            {
                if (part != null && part.Kind == kind && part.Anim != null && part.Anim.Pivot != null)
                    list.Add(part);
            }
            return list;
        }

        /// <summary>
        /// Turns the player toward the body, 28° off centre and pitched down by a y of -0.35 before
        /// normalising, so shots frame the body from above. A horizontal distance under 0.1 m
        /// (squared 0.01) is skipped because that direction is not reliable.
        /// </summary>
        private static void Look()
        {
            Player player = PilotKit.Me;
            if (player == null || Body == null)
                return;
            Vector3 flat = Body.transform.position - player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
            {
                Vector3 dir = Quaternion.Euler(0f, -28f, 0f) * flat.normalized;
                dir.y = -0.35f;
                player.SetLookDir(dir.normalized, 0f);
            }
        }

        private static IEnumerator Near()
        {
            Player player = PilotKit.Me;
            if (player != null && Body != null)
            {
                // The standpoint is 3.2 m along the body's right and 1.2 m along its forward axis,
                // set 0.2 m above the ground. The 1.5 s wait lets the teleport settle before Look
                // aims the view.
                Vector3 spot = Body.transform.position + Body.transform.right * 3.2f + Body.transform.forward * 1.2f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
                player.TeleportTo(spot, Quaternion.LookRotation(Body.transform.position - spot), false);
                yield return new WaitForSeconds(1.5f);
                Look();
            }
        }

        /// <summary>
        /// Takes count screenshots named name_i.png. Each waits for the end of the frame so the
        /// picture is fully rendered.
        /// </summary>
        private static IEnumerator Snaps(string name, int count, List<string> saved)
        {
            Directory.CreateDirectory(Dir);
            for (int i = 0; i < count; i++)
            {
                Look();
                yield return new WaitForEndOfFrame();
                string file = Path.Combine(Dir, name + "_" + i + ".png");
                // If the ScreenCapture type or method cannot be found, the null-conditional calls
                // skip the capture, but the path is still added to saved, so the count reflects
                // attempts.
                Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { file });
                saved.Add(file);
                yield return new WaitForSecondsRealtime(0.15f);
            }
        }

        private static IEnumerator Rigged(TestPilot.Check c)
        {
            if (!c.Expect(Body != null, "no body"))
                yield break;
            int wheelCount = Parts(WheelKind).Count;
            int fanCount = Parts(FanKind).Count;
            int cradleCount = Parts(CradleKind).Count;
            c.Put("wheels_rigged", wheelCount);
            c.Put("fans_rigged", fanCount);
            c.Put("cradles_rigged", cradleCount);
            // Every wheel's radius is logged under the same key, one entry per wheel.
            foreach (ContraptionPart wheel in Parts(WheelKind))
                c.Put("wheel_radius", PilotKit.F(wheel.Anim.Radius));
            c.Expect(wheelCount == 4, "not all four wheels have a turning pivot");
            c.Expect(fanCount == 1, "the bellows has no turning pivot");
            c.Expect(cradleCount == 1, "the cradle is not rigged");
            // Ends by moving the player next to the body so the later checks' screenshots have it
            // in view.
            yield return Near();
        }

        private static IEnumerator Cradle(TestPilot.Check c)
        {
            List<ContraptionPart> cr = Parts(CradleKind);
            if (!c.Expect(cr.Count > 0 && Body != null, "no rigged cradle"))
                yield break;
            // The low starts at 9, above any expected shine, and the high at 0, so the first of
            // the 30 samples taken over about 3 s sets both.
            float lo = 9f;
            float hi = 0f;
            for (int i = 0; i < 30; i++)
            {
                lo = Mathf.Min(lo, cr[0].Anim.Shine);
                hi = Mathf.Max(hi, cr[0].Anim.Shine);
                yield return new WaitForSeconds(0.1f);
            }
            // Capacity is 400 units when Power is 2 and 120 otherwise. For example, 90 units at
            // 120 gives charge 0.75, a logged mid of 1.135 and an allowed high of 1.2175.
            float full = Body.Power == 2 ? 400f : 120f;
            float charge = Mathf.Clamp01(Body.Units / full);
            c.Put("charge", PilotKit.F(charge));
            c.Put("shine_low", PilotKit.F(lo));
            c.Put("shine_high", PilotKit.F(hi));
            c.Put("shine_expected_mid", PilotKit.F(1f + charge * 0.18f));
            c.Expect(charge > 0.5f, "the battery is not charged");
            c.Expect(hi > 1.05f, "the cradle does not glow with a charged battery");
            c.Expect(hi - lo > 0.02f, "the cradle glow does not pulse");
            c.Expect(hi <= 1f + charge * 0.29f, "the cradle glow is brighter than the charge allows");
            List<string> saved = new List<string>();
            yield return Snaps("cradle", 3, saved);
            c.Put("shots", saved.Count);
        }

        private static IEnumerator Rolling(TestPilot.Check c)
        {
            List<ContraptionPart> wheels = Parts(WheelKind);
            List<ContraptionPart> fans = Parts(FanKind);
            if (!c.Expect(Body != null && wheels.Count > 0 && fans.Count > 0, "no rigged wheels or fan"))
                yield break;
            // AskRun is called only when the body is not running, because Stopping uses the same
            // call on a running body to turn it off.
            if (!Body.Running)
                Body.AskRun();
            yield return new WaitForSeconds(1f);
            Rigidbody rb = Body.GetComponent<Rigidbody>();
            Vector3 pos = Body.transform.position;
            // Sets the body level at 1.2 m above the ground, keeping only its yaw, on both the
            // transform and the rigidbody. Both velocities are zeroed so the roll starts clean.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 1.2f;
            Quaternion rot = Quaternion.Euler(0f, Body.transform.eulerAngles.y, 0f);
            Body.transform.SetPositionAndRotation(pos, rot);
            rb.position = pos;
            rb.rotation = rot;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            yield return new WaitForSeconds(1.5f);
            c.Put("running", Body.Running);
            ContraptionPart w = wheels[0];
            // The wheel's right axis crossed with up gives the horizontal direction a wheel on
            // that axle rolls in; the push is 3 m/s along it.
            Vector3 shove = Vector3.Cross(w.transform.right, Vector3.up).normalized * 3f;
            yield return Near();
            float spun0 = w.Anim.Spun;
            float fan0 = fans[0].Anim.Spun;
            Quaternion rot0 = w.Anim.Pivot.localRotation;
            float expected = 0f;
            float t0 = Time.time;
            Vector3 last = w.Anim.Pivot.position;
            while (Time.time - t0 < 1.5f)
            {
                // Only the horizontal velocity is overwritten each frame, so gravity still keeps
                // the body on the ground.
                rb.linearVelocity = new Vector3(shove.x, rb.linearVelocity.y, shove.z);
                yield return null;
                Vector3 now = w.Anim.Pivot.position;
                Vector3 along = Vector3.Cross(w.transform.right, Vector3.up).normalized;
                // Distance travelled along the roll direction divided by the radius gives radians,
                // then degrees. For example, 0.05 m on a 0.5 m wheel adds 0.1 rad, about 5.73°.
                expected += Vector3.Dot(now - last, along) / w.Anim.Radius * Mathf.Rad2Deg;
                last = now;
            }
            float elapsed = Time.time - t0;
            float wheelRate = (w.Anim.Spun - spun0) / elapsed;
            float expectedRate = expected / elapsed;
            float fanRate = (fans[0].Anim.Spun - fan0) / elapsed;
            c.Put("speed", PilotKit.F(Body.GetComponent<Rigidbody>().linearVelocity.magnitude));
            c.Put("wheel_deg_per_s", PilotKit.F(wheelRate));
            c.Put("wheel_expected_deg_per_s", PilotKit.F(expectedRate));
            c.Put("wheel_pivot_turned", PilotKit.F(Quaternion.Angle(rot0, w.Anim.Pivot.localRotation)));
            c.Put("fan_deg_per_s", PilotKit.F(fanRate));
            // Below 20°/s the ground-speed comparison is waived. Otherwise the wheel rate must be
            // within 15% of the expected rate, with the same sign.
            c.Expect(Mathf.Abs(expectedRate) > 20f, "the body did not move fast enough to judge the wheels");
            c.Expect(Mathf.Abs(expectedRate) <= 20f || Mathf.Abs(wheelRate - expectedRate) <= 0.15f * Mathf.Abs(expectedRate), "the wheel turns at " + PilotKit.F(wheelRate) + " deg/s, not " + PilotKit.F(expectedRate));
            c.Expect(fanRate > 200f, "the fan blades do not spin while running");
            c.Put("pushed_with", "3 m/s along the wheels, as the Rune Hand would");
            List<string> saved = new List<string>();
            Directory.CreateDirectory(Dir);
            // Five more frames are shot while the push is reapplied, so the body is still rolling
            // in each picture.
            for (int i = 0; i < 5; i++)
            {
                rb.linearVelocity = new Vector3(shove.x, rb.linearVelocity.y, shove.z);
                Look();
                yield return new WaitForEndOfFrame();
                string file = Path.Combine(Dir, "rolling_" + i + ".png");
                Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { file });
                saved.Add(file);
                yield return new WaitForSeconds(0.12f);
            }
            c.Put("shots", saved.Count);
        }

        private static IEnumerator Stopping(TestPilot.Check c)
        {
            List<ContraptionPart> wheels = Parts(WheelKind);
            List<ContraptionPart> fans = Parts(FanKind);
            if (!c.Expect(Body != null && wheels.Count > 0 && fans.Count > 0, "no rigged wheels or fan"))
                yield break;
            // AskRun on a running body turns it off; the fan's rate is logged 0.4 s later while it
            // winds down.
            if (Body.Running)
                Body.AskRun();
            yield return new WaitForSeconds(0.4f);
            c.Put("fan_rate_winding_down", PilotKit.F(fans[0].Anim.Rate));
            Rigidbody rb = Body.GetComponent<Rigidbody>();
            float waited = 0f;
            // Waits in 0.5 s steps, up to 12 s, until the body is almost still. A further 1.2 s
            // lets the fan finish winding down before the one-second measurement.
            while (waited < 12f && rb.linearVelocity.magnitude > 0.05f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1.2f);
            float fan0 = fans[0].Anim.Spun;
            float w0 = wheels[0].Anim.Spun;
            yield return new WaitForSeconds(1f);
            c.Put("running", Body.Running);
            c.Put("speed", PilotKit.F(rb.linearVelocity.magnitude));
            c.Put("fan_deg_off", PilotKit.F(fans[0].Anim.Spun - fan0));
            c.Put("wheel_deg_stopped", PilotKit.F(wheels[0].Anim.Spun - w0));
            c.Expect(!Body.Running, "the body did not stop running");
            // At rest the fan may turn less than 0.01° and a wheel less than 5° within that
            // second.
            c.Expect(Mathf.Abs(fans[0].Anim.Spun - fan0) < 0.01f, "the fan still spins when off");
            c.Expect(Mathf.Abs(wheels[0].Anim.Spun - w0) < 5f, "the wheels still turn on a body at rest");
        }

        private static IEnumerator Bladder(TestPilot.Check c)
        {
            if (!c.Expect(Body != null, "no body"))
                yield break;
            Transform frame = Body.transform;
            // The bladder is placed 1 m along the body's local x and 0.1 m up in body space, plus
            // 0.3 m world up, and is then glued to the body.
            GameObject bladder = PilotContraptions.Build("MP_Part_Loftbelgr", frame.TransformPoint(new Vector3(1f, 0.1f, 0f)) + Vector3.up * 0.3f, frame.rotation);
            yield return PilotContraptions.GlueOn(bladder, PilotContraptions.BodyId(), c);
            yield return new WaitForSeconds(1f);
            List<ContraptionPart> bl = Parts(BladderKind);
            if (!c.Expect(bl.Count > 0, "the bladder is not rigged"))
                yield break;
            // The idle size is read before any lift is asked for, so it is the baseline for the
            // swell check.
            float idle = bl[0].Anim.Pivot.localScale.x;
            float lo = 9f;
            float hi = 0f;
            List<string> saved = new List<string>();
            for (int i = 0; i < 12; i++)
            {
                // Lift is asked for on every one of the 12 samples taken 0.2 s apart; only the
                // first call passes true.
                Body.AskLift(i == 0);
                yield return new WaitForSeconds(0.2f);
                float scale = bl[0].Anim.Pivot.localScale.x;
                lo = Mathf.Min(lo, scale);
                hi = Mathf.Max(hi, scale);
                // Screenshots are taken halfway through the lift, when the bladder should be
                // swollen.
                if (i == 6)
                    yield return Snaps("bladder", 3, saved);
            }
            c.Put("lifting", Body.Lifting);
            c.Put("scale_idle", PilotKit.F(idle));
            c.Put("scale_low", PilotKit.F(lo));
            c.Put("scale_high", PilotKit.F(hi));
            c.Put("shots", saved.Count);
            c.Expect(hi - idle > 0.02f, "the bladder does not swell while lifting");
            c.Expect(hi - lo > 0.01f, "the bladder does not breathe");
            // Checks that the bladder swells above idle, changes size by more than 0.01 while
            // lifting, and stays below 1.15 scale.
            c.Expect(hi < 1.15f, "the bladder swells too much");
        }

        private static IEnumerator Cost(TestPilot.Check c)
        {
            // Clears RuneAnimate's counters so the 3 s window measures only frames after this
            // point. The limit of 200 microseconds is 0.2 ms per frame.
            RuneAnimate.ResetCost();
            yield return new WaitForSeconds(3f);
            c.Put("frames", RuneAnimate.Frames);
            c.Put("parts_stepped", RuneAnimate.PartsStepped);
            c.Put("micros_per_frame", RuneAnimate.MicrosPerFrame.ToString("0.0"));
            c.Expect(RuneAnimate.Frames > 0, "the animation did not run");
            c.Expect(RuneAnimate.MicrosPerFrame < 200d, "the animation costs more than 0.2 ms a frame");
        }
    }
}
