/*
 * Registers a coroutine with the test dispatcher that sets the needed config switches and then
 * runs five checks in a fixed order through t.Run. The steps share static state: Setup fixes
 * _spot, each body test stages its body relative to _spot through Stage, and Stage stores it in
 * the field matching its device. Shot counts the picture files that land in _shots, and Done reads
 * that count. Setup must run first because every later step places things from _spot. Cleanup then
 * removes nearby bodies and the made wall and resets the fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite for the third set of rune device parts. A body is a frame of
    /// two floors, a Vogga, four wheels and the device, powered by a battery.
    /// The Eldflaug body must burst forward and burn 20 units, the Skotbelgr
    /// body must fire at a wall that stays whole while building hits are off,
    /// and the Smidshofud body must follow its owner. Each test writes a vista
    /// shot, and the last one checks the guide lines.
    /// </summary>
    internal static class PilotW3Rest
    {
        /// <summary>
        /// Serves as the dispatcher key, the t.Run label, and the shot folder name and file prefix.
        /// </summary>
        private const string Suite = "w3rest";

        /// <summary>
        /// Stage fills these three by device name; each stays null until its test stages a body,
        /// and Cleanup nulls them again.
        /// </summary>
        private static Contraption _rocket;
        private static Contraption _cannon;
        private static Contraption _head;
        /// <summary>
        /// The wall built by Cannon; it is also added to Made so Cleanup removes it.
        /// </summary>
        private static GameObject _wall;
        /// <summary>
        /// Ground point 8 ahead of the player, set by Setup. Rocket stages here, Cannon 12 to the
        /// right, Head 12 to the left, and Cleanup uses it as the centre.
        /// </summary>
        private static Vector3 _spot;
        /// <summary>
        /// Counts only shots whose file exists after Vista; Done wants at least two.
        /// </summary>
        private static int _shots;
        /// <summary>
        /// Objects this suite instantiates directly, which here is only the wall.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>Adds the suite to the dispatcher.</summary>
        internal static void Register()
        {
            // Assigning by key replaces any earlier entry under the same suite name instead of
            // failing.
            TestPilot.Suites[Suite] = All;
        }

        private static System.Collections.IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();

            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune construct heads", true);
            PilotKit.Cfg("4 - Combat", "Rune cannon", true);
            // With building hits off, Cannon expects the wall's health to stay unchanged after the
            // shot.
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", false);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            PilotKit.Cfg("10 - Sailing", "Rune rocket strength", 1.0f);
            // Reset here so a repeated run counts its own shots only.
            _shots = 0;
            yield return t.Run(Suite, "dry flat land and the three part pieces", c => Setup(c), 150f);
            yield return t.Run(Suite, "an Eldflaug part bursts a body forward and burns 20 units",
                c => Rocket(c), 60f);
            yield return t.Run(Suite, "a Skotbelgr part fires at a wall and the wall stands",
                c => Cannon(c), 60f);
            yield return t.Run(Suite, "a Smidshofud makes the body follow its owner",
                c => Head(c), 60f);
            yield return t.Run(Suite, "the guide lines and the shots",
                c => Done(c), 30f);

            // Reached only when the coroutine runs to its end.
            Cleanup();
        }

        // ----- Camera -----

        private static string ShotFile(string name)
        {
            // Resolves ".." so shots sit beside the output folder, e.g. OutDir "/out/run" gives
            // "/out/shots/w3rest".
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            // Has no effect when the folder already exists.
            System.IO.Directory.CreateDirectory(dir);
            // For example, name "rocket" becomes w3rest_rocket.png.
            return System.IO.Path.Combine(dir, "w3rest_" + name + ".png");
        }

        private static System.Collections.IEnumerator Shot(TestPilot.Check c, string name, Transform follow,
            float turn, float far, float up)
        {
            string file = ShotFile(name);
            // Vista gets the follow position at call time plus the transform itself, so it can
            // track a moving body.
            yield return PilotSoak.Vista(name, follow.position, turn, far, up, c, follow, 1f, file);
            // A failed capture still lets the test go on; it just does not raise the count.
            if (System.IO.File.Exists(file)) _shots++;
        }

        private static void Cleanup()
        {
            // Iterates a copy, so the loop is unaffected if destroying a body changes
            // Contraption.All. Bodies 150 or more from _spot are left alone.
            foreach (Contraption body in new List<Contraption>(Contraption.All))
                if (body != null && Vector3.Distance(body.transform.position, _spot) < 150f)
                    ZNetScene.instance.Destroy(body.gameObject);

            foreach (GameObject made in Made)
                if (made != null) PilotKit.Remove(made);
            Made.Clear();
            _rocket = null;
            _cannon = null;
            _head = null;
            _wall = null;
        }

        // ----- Bodies -----

        private static ContraptionMath.Spec Spec(string prefab, float x, float y, float z)
        {
            // Kind is derived from the prefab name; the tests expect 20 for Eldflaug, 21 for the
            // cannon part and 22 for Smidshofud.
            return new ContraptionMath.Spec { Prefab = prefab, Kind = ContraptionMath.KindOf(prefab), X = x, Y = y, Z = z };
        }

        /// <summary>
        /// Eight specs: two floors at z 0 and 2, the Vogga and the device between them, and wheels
        /// at x ±0.8, y -0.8 under each end (z -0.8 and 2.8).
        /// </summary>
        private static List<ContraptionMath.Spec> Frame(string device)
        {
            var specs = new List<ContraptionMath.Spec>();
            specs.Add(Spec("wood_floor", 0f, 0f, 0f));
            specs.Add(Spec("wood_floor", 0f, 0f, 2f));
            specs.Add(Spec("MP_Part_Vogga", 0.6f, 0.1f, 1f));
            specs.Add(Spec(device, -0.6f, 0.3f, 0.6f));
            specs.Add(Spec("MP_Part_Hvel", -0.8f, -0.8f, -0.8f));
            specs.Add(Spec("MP_Part_Hvel", 0.8f, -0.8f, -0.8f));
            specs.Add(Spec("MP_Part_Hvel", -0.8f, -0.8f, 2.8f));
            specs.Add(Spec("MP_Part_Hvel", 0.8f, -0.8f, 2.8f));
            return specs;
        }

        private static System.Collections.IEnumerator Stage(TestPilot.Check c, string device, Vector3 at, Quaternion turn)
        {
            Player me = PilotKit.Me;
            // Lifts the spawn point 1.3 above the terrain under it.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 1.3f;
            Contraption body = Contraptions.Spawn(Frame(device), at, turn, me.GetPlayerID());
            yield return new UnityEngine.WaitForSeconds(1.5f);
            // A null body leaves the matching field unset, so the caller's own Expect also fails
            // and stops that test.
            if (body == null) { c.Expect(false, "no body spawned"); yield break; }

            ItemDrop.ItemData cell = PilotKit.Give("MP_DeviceBattery", 1, 1);
            // Short-circuits: UseItem is not called when Give returned null, and used is then
            // false.
            bool used = cell != null && body.UseItem(me, cell);
            yield return new UnityEngine.WaitForSeconds(1f);

            // Keys carry the device name, so the three staged bodies record separately in one run.
            c.Put("seated_" + device, used);
            c.Put("units_" + device, PilotKit.F(body.Units));
            c.Put("parts_" + device, body.Count);
            c.Expect(body.Power == 1, "the battery did not seat for " + device);

            // Any device other than the two named ones is stored as the head body.
            if (device == "MP_Part_Eldflaug") _rocket = body;
            else if (device == "MP_Part_Skotbelgr") _cannon = body;
            else _head = body;
        }

        // ----- The tests -----

        private static System.Collections.IEnumerator Setup(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(me);

            PilotDev5.ClearAround(me.transform.position, 60f, me);
            // Flattening forward keeps _spot level with the player even if they look up or down.
            Vector3 ahead = me.transform.forward; ahead.y = 0f; ahead.Normalize();
            _spot = me.transform.position + ahead * 8f;
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            c.Put("spot", _spot.ToString("F1"));
            // Clears growth within 35 of _spot, which covers the three stage points 12 to either
            // side.
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 35f));

            c.Put("rocket_piece", ZNetScene.instance.GetPrefab("MP_Part_Eldflaug") != null);
            c.Put("cannon_piece", ZNetScene.instance.GetPrefab("MP_Part_Skotbelgr") != null);
            c.Put("head_piece", ZNetScene.instance.GetPrefab("MP_Part_Smidshofud") != null);
            // Passes an empty string to Plain when the guide has no line.
            c.Put("guide_eldflaug", PilotKit.Plain(RuneGuide.Line("MP_Rune_Eldflaug") ?? ""));

            // Reads the code-side switches after All set them through Cfg, so a false one means a
            // setting did not take.
            c.Expect(Contraptions.On && RuneRest.HeadsOn && RuneArms.CannonOn, "a switch is not on");
            c.Expect(ZNetScene.instance.GetPrefab("MP_Part_Eldflaug") != null
                && ZNetScene.instance.GetPrefab("MP_Part_Skotbelgr") != null
                && ZNetScene.instance.GetPrefab("MP_Part_Smidshofud") != null, "a part piece is missing");
            c.Expect(ContraptionMath.KindOf("MP_Part_Eldflaug") == 20
                && ContraptionMath.KindOf("MP_Part_Smidshofud") == 22, "the part kinds are not known");
        }

        private static System.Collections.IEnumerator Rocket(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Quaternion turn = Quaternion.LookRotation(me.transform.forward);
            yield return Stage(c, "MP_Part_Eldflaug", _spot, turn);
            // Expect returns its condition, so a failed check ends the test here.
            if (!c.Expect(_rocket != null && _rocket.Power != 0, "no powered rocket body")) yield break;

            ContraptionRest rest = _rocket.GetComponent<ContraptionRest>();
            // Two seconds let the body settle, so the baseline speed is taken at rest.
            yield return new UnityEngine.WaitForSeconds(2f);
            Rigidbody rb = _rocket.GetComponent<Rigidbody>();
            float before = _rocket.Units;
            float slow = rb.linearVelocity.magnitude;
            Vector3 start = _rocket.transform.position;

            rest.AskBurst(me);
            yield return new UnityEngine.WaitForSeconds(1.5f);
            // Speed is sampled 1.5 s into the burst.
            float fast = rb.linearVelocity.magnitude;
            c.Put("burning", rest.Burning);
            c.Put("burst_left", PilotKit.F(rest.BurstLeft));
            yield return Shot(c, "rocket", _rocket.transform, 150f, 7.0f, 2.5f);

            yield return new UnityEngine.WaitForSeconds(3f);
            // Only horizontal travel counts, measured from before the burst through the shot and a
            // further 3 s.
            Vector3 moved = _rocket.transform.position - start; moved.y = 0f;
            c.Put("speed_before", PilotKit.F(slow));
            c.Put("speed_during", PilotKit.F(fast));
            c.Put("moved", PilotKit.F(moved.magnitude));
            c.Put("pushed_for", PilotKit.F(rest.PushedFor));
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(_rocket.Units));
            c.Put("said", Contraption.LastAnswer);
            // The burst must add more than 0.5 to the speed.
            c.Expect(fast > slow + 0.5f, "the burst did not make the body faster");
            c.Expect(moved.magnitude > 2.0f, "the body did not fly two metres with the rocket");
            // For example, 100 before and 80 after gives 100 - 80 - 20 = 0, which passes. A burn
            // of 19.5 passes, but 19.3 misses the 0.6 band.
            c.Expect(Mathf.Abs(before - _rocket.Units - 20f) < 0.6f,
                "the burst did not burn 20 units");
            // By now the burst is expected to be over.
            c.Expect(!rest.Burning, "the rocket is still burning after the burst");
        }

        private static System.Collections.IEnumerator Cannon(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 ahead = me.transform.forward; ahead.y = 0f; ahead.Normalize();
            // Up crossed with forward points to the right: ahead (0,0,1) gives (1,0,0).
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            Vector3 at = _spot + side * 12f;
            Quaternion turn = Quaternion.LookRotation(ahead);
            yield return Stage(c, "MP_Part_Skotbelgr", at, turn);
            if (!c.Expect(_cannon != null && _cannon.Power != 0, "no powered cannon body")) yield break;
            yield return new UnityEngine.WaitForSeconds(1f);

            // The body is placed first and the wall is made after it. The aim is
            // read from where the cannon part really faces, so the wall stands on
            // the line the cannon shoots down.
            ContraptionRest rest = _cannon.GetComponent<ContraptionRest>();
            Vector3 aim = ahead;
            foreach (ContraptionPart piece in _cannon.GetComponentsInChildren<ContraptionPart>())
                if (piece != null && piece.Kind == 21)
                {
                    aim = piece.transform.forward;
                    aim.y = 0f;
                    // A facing that is nearly vertical, with horizontal length 0.01 or less, falls
                    // back to the body's ahead direction.
                    aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : ahead;
                }
            // The wall is put 9 along the aim at ground height, turned to face back at the cannon.
            Vector3 rockAt = _cannon.transform.position + aim * 9f;
            rockAt.y = ZoneSystem.instance.GetGroundHeight(rockAt);
            GameObject wallPrefab = PilotKit.Prefab("stone_wall_2x1");
            // A missing prefab leaves _wall null, and the later checks accept that.
            _wall = wallPrefab != null ? Object.Instantiate(wallPrefab, rockAt, Quaternion.LookRotation(-aim)) : null;
            if (_wall != null) Made.Add(_wall);
            yield return new UnityEngine.WaitForSeconds(1.5f);
            WearNTear wear = _wall != null ? _wall.GetComponent<WearNTear>() : null;
            // -1 marks that there is no wall or WearNTear to read.
            float health = wear != null ? wear.GetHealthPercentage() : -1f;
            float before = _cannon.Units;
            // Snapshot of the shared shot counter; only the rise since here is judged.
            int shots = RuneArms.Shots;
            float[] yaws = rest.CannonYaws;
            float look = RuneArms.Yaw(aim);
            c.Put("cannon_yaws", yaws.Length > 0 ? PilotKit.F(yaws[0]) : "none");
            c.Put("look_yaw", PilotKit.F(look));
            c.Put("body_yaw", PilotKit.F(_cannon.transform.eulerAngles.y));
            // Records whether a cannon yaw lies within 30 degrees of the yaw toward the wall.
            c.Put("aimed", RuneRestMath.Aimed(yaws, look, 30f));
            c.Put("owner", _cannon.View.IsOwner());
            c.Put("cannon_on", RuneArms.CannonOn);

            // Cleared so the reply recorded next comes from this shot.
            ContraptionRest.LastSaid = "";
            rest.AskShoot(me, look);
            yield return new UnityEngine.WaitForSeconds(0.6f);
            c.Put("said_shot", ContraptionRest.LastSaid);
            yield return Shot(c, "cannon", _cannon.transform, 200f, 8.0f, 3f);

            yield return new UnityEngine.WaitForSeconds(2.5f);
            float after = wear != null ? wear.GetHealthPercentage() : -1f;
            c.Put("wall", _wall != null);
            c.Put("wall_before", PilotKit.F(health));
            c.Put("wall_after", PilotKit.F(after));
            c.Put("shots", RuneArms.Shots - shots);
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(_cannon.Units));
            c.Put("hover", PilotKit.Plain(_cannon.GetHoverText()));
            c.Expect(RuneArms.Shots > shots, "the cannon part did not fire");
            // One shot must burn 8 units, within 0.3.
            c.Expect(Mathf.Abs(before - _cannon.Units - 8f) < 0.3f,
                "the shot did not burn 8 units");
            // Passes when there is no wall. Otherwise health must be unchanged within 0.001.
            c.Expect(_wall == null || Mathf.Abs(after - health) < 0.001f,
                "the rock damaged the wall with buildings off");

            // A second shot right after the first, to record what the part says
            // while it rests.
            rest.AskShoot(me, look);
            // The reply is only recorded, not checked.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            c.Put("said_resting", ContraptionRest.LastSaid);
        }

        private static System.Collections.IEnumerator Head(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 ahead = me.transform.forward; ahead.y = 0f; ahead.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            // The opposite side from the cannon, 12 to the left of _spot.
            Vector3 at = _spot - side * 12f;
            yield return Stage(c, "MP_Part_Smidshofud", at, Quaternion.LookRotation(ahead));
            if (!c.Expect(_head != null && _head.Power != 0, "no powered head body")) yield break;

            ContraptionRest rest = _head.GetComponent<ContraptionRest>();
            // The owner walks well away, so the body has to come to them.
            Vector3 away = _head.transform.position + ahead * 14f;
            away.y = ZoneSystem.instance.GetGroundHeight(away) + 0.3f;
            me.TeleportTo(away, Quaternion.LookRotation(-ahead), false);
            yield return new UnityEngine.WaitForSeconds(1.5f);

            float before = _head.Units;
            // Taken after the teleport has had 1.5 s to settle.
            float gapStart = Vector3.Distance(_head.transform.position, me.transform.position);
            // The test expects this first AskRun to start running and the second call below to
            // stop it.
            _head.AskRun();
            yield return new UnityEngine.WaitForSeconds(0.5f);
            c.Put("running", _head.Running);
            yield return new UnityEngine.WaitForSeconds(3f);
            yield return Shot(c, "head", _head.transform, 160f, 7.0f, 2.5f);
            yield return new UnityEngine.WaitForSeconds(5f);

            float gapEnd = Vector3.Distance(_head.transform.position, me.transform.position);
            c.Put("gap_start", PilotKit.F(gapStart));
            c.Put("gap_end", PilotKit.F(gapEnd));
            c.Put("followed_for", PilotKit.F(rest.FollowedFor));
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(_head.Units));
            c.Put("hover", PilotKit.Plain(_head.GetHoverText()));
            c.Expect(_head.Running, "the head body never started running");
            // For example, a start gap of 14 must end below 11.
            c.Expect(gapEnd < gapStart - 3f, "the body did not come three metres closer to its owner");
            c.Expect(rest.FollowedFor > 1f, "the head never pulled toward its owner");
            // At least one unit must be used while following.
            c.Expect(_head.Units < before - 1f, "following did not burn units");

            _head.AskRun();
            yield return new UnityEngine.WaitForSeconds(1f);
            c.Expect(!_head.Running, "the head body did not stop");
        }

        private static System.Collections.IEnumerator Done(TestPilot.Check c)
        {
            int missing = 0;
            foreach (string line in RuneGuide.Devices)
            {
                string text = Loc.T("rune_guide_" + line);
                // A line counts as missing when Loc.T gives an empty result or text starting with
                // '$' or '['.
                if (string.IsNullOrEmpty(text) || text.StartsWith("$") || text.StartsWith("[")) { missing++; c.Note("guide line missing for " + line); }
            }
            c.Put("guide_lines", RuneGuide.Devices.Length - missing);
            c.Put("guide_body_chars", RuneGuide.Body().Length);
            c.Put("hallow_guide", PilotKit.Plain(Loc.T("hallow_pieces_guide_body")));
            c.Put("shots", _shots);
            c.Expect(missing == 0, "a guide line is missing");
            // At least two of the three vista shots must have landed.
            c.Expect(_shots >= 2, "fewer than two vista shots landed");

            // Makes the method an iterator that finishes without waiting.
            yield break;
        }
    }
}
