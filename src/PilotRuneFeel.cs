using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // ╔══════════════════════════════════════════════════════════════════════════════════════════╗
    // ║ PILOT: THE RUNE DEVICES                                                                  ║
    // ║ A contraption has a body, and what you use it for is what you stick to it, so the body   ║
    // ║ and the add-ons are made separately and brought together. This checks the Dvergr        ║
    // ║ features underneath — device energy, the devices held in the hand and used, and the     ║
    // ║ four features themselves: the bellows turns the body, the wheels drive it and a hit     ║
    // ║ stops it, the stakes hold it and its spin runs it, and the springs throw it or the      ║
    // ║ viking stood on it — and that what the contraption does is only what is glued on.       ║
    // ╚══════════════════════════════════════════════════════════════════════════════════════════╝
    internal static class PilotRuneFeel
    {
        private const string Suite = "runefeel";

        // The part kinds as the contraption reports them.
        private const int FloorKind = 0;
        private const int FanKind = 1;
        private const int WheelKind = 3;
        private const int SpringKind = 28;
        private const int StakeKind = 29;

        private static readonly List<GameObject> Made = new List<GameObject>();
        private static Vector3 _spot;
        private static Quaternion _turn;
        private static Contraption _car;
        private static int _shots;
        // Every body and add-on gets its own request so one step that is slow to answer cannot
        // be mistaken for an answer from the one after it.
        private static int _request = 9100;
        private static Contraption _made;

        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        // ---------------------------------------------------------------- run the whole suite

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune motion stones", true);
            PilotKit.Cfg("0 - Features", "Lively contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune springs and stakes", true);
            PilotKit.Cfg("0 - Features", "Ultrahand", true);
            // The weight limit and zero stamina cost keep the Ultrahand grab from failing for
            // reasons this suite does not test.
            PilotKit.Cfg("3 - Building", "Ultrahand weight limit", 800f);
            PilotKit.Cfg("3 - Building", "Ultrahand stamina cost", 0f);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 14f);
            _shots = 0;
            Made.Clear();

            yield return t.Run(Suite, "dry flat land, the switches on and the two new parts",
                (c) => Setup(c), 150f);
            yield return t.Run(Suite, "a bellows on one side turns the body",
                (c) => SideFan(c), 90f);
            yield return t.Run(Suite, "wheels drive on the battery and grip sideways",
                (c) => Drive(c), 90f);
            yield return t.Run(Suite, "a hit stops it and the next hit starts it",
                (c) => Hit(c), 60f);
            yield return t.Run(Suite, "a spring under the body throws it up",
                (c) => SpringBody(c), 90f);
            yield return t.Run(Suite, "a spring with the plate up throws the viking up with no fall damage",
                (c) => SpringPlayer(c), 90f);
            yield return t.Run(Suite, "a stake holds the body and a bellows spins it round the stake",
                (c) => Windmill(c), 120f);
            yield return t.Run(Suite, "a glued floor squares up and closes the gap",
                (c) => Snap(c), 90f);
            yield return t.Run(Suite, "tidy up and count the shots",
                (c) => Done(c), 30f);
            // Only the Ultrahand is switched back off. The other settings stay as the suite set
            // them.
            PilotKit.Cfg("0 - Features", "Ultrahand", false);
        }

        // ------------------------------------------------------------------ shots and building

        // The shots that landed during the run. A shot that could not be taken is recorded with
        // its reason, so this number is the check that the pictures were actually made.
        private static string ShotFile(string name)
        {
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "runefeel_" + name + ".png");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far, float up, Transform follow = null, float lift = 1f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            // A shot counts only if its file is on disk afterwards.
            if (System.IO.File.Exists(file)) _shots++;
        }

        // A piece on the ground, made with the same call a hammer placement uses and registered
        // for the cleanup, so a failure leaves nothing behind.
        private static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            GameObject p = PilotKit.Prefab(prefab);
            // Null when the prefab is not found. The callers check for it.
            if (p == null) return null;
            GameObject go = Object.Instantiate(p, at, turn);
            // The pieces are marked as the local player's, so the "Your own pieces" glue setting
            // lets them be glued.
            go.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(go);
            return go;
        }

        private static ZDOID Id(GameObject go)
        {
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            // None when there is no view or ZDO. GlueOn then skips the glue.
            return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        }

        private static ZDOID Id(Contraption body)
        {
            return body != null && body.View != null && body.View.IsValid()
                ? body.View.GetZDO().m_uid : ZDOID.None;
        }

        // The body nearest a point, or null. A glue snap flushes the body away from where it
        // was, so the suite follows the body rather than keeping the pointer it started with.
        private static Contraption Nearest(Vector3 at)
        {
            Contraption best = null;
            // This is a squared distance, so only bodies within 5 m count (25 = 5 × 5). With none
            // that close the result is null.
            float bad = 25f;
            foreach (Contraption c in Contraption.All)
            {
                if (c == null) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < bad) { best = c; bad = d; }
            }
            return best;
        }

        // Glue a piece the way the hammer does and wait for the host to have flushed it.
        // The unseat is the visible proof: a piece that was eaten by the body is gone from the
        // world, so ZDOMan no longer has it and the first instance is null.
        private static IEnumerator GlueOn(GameObject piece, ZDOID anchor, TestPilot.Check c)
        {
            if (piece == null || anchor == ZDOID.None) { c?.Put("glue_skipped", piece == null ? "no piece" : "no anchor"); yield break; }
            string name = Utils.GetPrefabName(piece);
            ZDOID id = Id(piece);
            Vector3 at = piece.transform.position;
            Quaternion turn = piece.transform.rotation;
            // The piece is given a moment to settle in the world before it is glued.
            yield return new WaitForSeconds(1);
            // Clearing the last reply first means a reply left from an earlier glue cannot end the
            // wait below at once.
            Contraptions.LastSaid = "";
            // Every glue takes a fresh number. The first is 9101.
            Contraptions.AskGlue(++_request, id, at, turn, at, turn, anchor);
            float waited = 0f;
            // The wait ends at 5 s, when the piece's instance is gone, or when a reply comes back,
            // whichever is first.
            while (waited < 5f && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null
                && string.IsNullOrEmpty(Contraptions.LastSaid))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            // Unseating a piece destroys it through ZNetScene a moment later, so the instance
            // is given that moment before it is read.
            yield return new WaitForSeconds(0.5f);
            // With no ZNetScene the piece also counts as gone.
            bool gone = ZNetScene.instance == null || ZNetScene.instance.FindInstance(id) == null;
            c?.Put("gone_" + name, gone);
            if (!gone) c?.Note(name + " did not glue after " + waited + " s, said " + Contraptions.LastSaid + " " + GrabCarry.LastSaid);
        }

        // Hold a landed body where it stands, like a wall, so an add-on that has not landed yet
        // reaches something to be thrown on.
        private static void Hold(Contraption body)
        {
            Hold(body, 1.6f);
        }

        private static void Hold(Contraption body, float height)
        {
            if (body == null) return;
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Vector3 at = Ground(body.transform.position, height);
            // Only the heading is kept, so any pitch or roll from landing is levelled out.
            Quaternion turn = Quaternion.Euler(0, body.transform.eulerAngles.y, 0);
            // While kinematic the body is not moved by physics. The transform and the Rigidbody
            // are both given the pose so they agree.
            rb.isKinematic = true;
            body.transform.SetPositionAndRotation(at, turn);
            rb.position = at;
            rb.rotation = turn;
        }

        private static IEnumerator Drop(Contraption body, TestPilot.Check c)
        {
            if (body == null) yield break;
            Rigidbody rb = body.GetComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            yield return new WaitForSeconds(2.5f);
            // The add-ons are slung under the floor where they were glued, so the lowest part
            // and the height of each add-on are recorded.
            float lowest = float.MaxValue;
            string heights = "";
            foreach (ContraptionPart p in body.Holders)
            {
                if (p == null) continue;
                var col = p.GetComponentInChildren<Collider>();
                // This is the height of the bottom of the collider over the terrain, or of the
                // pivot if there is no collider. A negative value is below the ground.
                float under = (col != null ? col.bounds.min.y : p.transform.position.y) - ZoneSystem.instance.GetGroundHeight(p.transform.position);
                lowest = Mathf.Min(lowest, under);
                if (p.Kind != FloorKind) heights += p.Kind + "@" + PilotKit.F(p.transform.localPosition.y) + "/" + PilotKit.F(under) + " ";
            }
            c.Put("lowest_over_ground", PilotKit.F(lowest));
            c.Put("parts_y", heights.Trim());
        }

        // Hold the body where it landed and glue a part on, so a later piece has a floor to
        // land on and an add-on range to find.
        private static IEnumerator Stick(Contraption body, string prefab, Vector3 local, Quaternion extra, TestPilot.Check c)
        {
            Hold(body);
            GameObject piece = Build(prefab, body.transform.TransformPoint(local), body.transform.rotation * extra);
            yield return GlueOn(piece, Id(body), c);
        }

        private static Vector3 Ground(Vector3 at, float up)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at) + up;
            return at;
        }

        // Two floors glued into one body, the second to one side, returned once the body is
        // made.
        private static IEnumerator Floors(Vector3 at, TestPilot.Check c)
        {
            _made = null;
            GameObject floor1 = Build("wood_floor", Ground(at, 1.2f), _turn);
            // The second floor sits 2 m along the heading's right axis, the body's x once glued.
            GameObject floor2 = Build("wood_floor", Ground(at, 1.2f) + _turn * new Vector3(2f, 0, 0), _turn);
            if (floor1 == null || floor2 == null) { c.Note("no wood floor"); yield break; }
            yield return GlueOn(floor2, Id(floor1), c);
            // The body is found near where the first floor stood. It stays null if nothing lies
            // within 5 m.
            _made = Nearest(Ground(at, 1.2f));
        }

        // The body's energy source, fitted and given a full big battery, so the feature reads
        // as live rather than as empty.
        private static IEnumerator Powered(Contraption body, TestPilot.Check c)
        {
            yield return Stick(body, "MP_Part_Vogga", new Vector3(1f, 0.1f, 0.5f), Quaternion.identity, c);
            Hold(body);
            ItemDrop.ItemData battery = PilotKit.Give("MP_DeviceBatteryBig", 1, 1);
            bool used = battery != null && body.UseItem(PilotKit.Me, battery);
            yield return new WaitForSeconds(1f);
            // Both the use must succeed and the power must read non-zero.
            c.Put("battery_seated", used && body.Power != 0);
        }

        // Four wheels along the long side, low enough that the floor is off the ground.
        private static IEnumerator Wheels(Contraption body, TestPilot.Check c)
        {
            // The pairs sit at x -0.7 and 2.7, at the two ends of the floors laid 2 m apart along
            // x. They are at z ±0.7 on either side and 0.8 below the floor.
            Vector3[] where = { new Vector3(-0.7f, -0.8f, -0.7f), new Vector3(2.7f, -0.8f, -0.7f),
                new Vector3(-0.7f, -0.8f, 0.7f), new Vector3(2.7f, -0.8f, 0.7f) };
            foreach (Vector3 w in where) yield return Stick(body, "MP_Part_Hvel", w, Quaternion.identity, c);
        }

        private static float Yaw(Contraption body)
        {
            return body.transform.eulerAngles.y;
        }

        // ------------------------------------------------------------------ the steps

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // The area around the viking is cleared so the bodies have room.
            PilotDev5.ClearAround(p.transform.position, 50f, p);
            // The suite drives the Ultrahand itself, so the mouse does not belong to it here.
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            // A patch of ground straight ahead, so the floors land on it.
            Vector3 f = p.transform.forward;
            // Flattening the facing gives a level heading even when the viking looks up or down.
            f.y = 0;
            f.Normalize();
            _turn = Quaternion.LookRotation(f);
            // The test spot is 8 m ahead at ground height. Every step offsets from it, and each
            // uses its own offset so the bodies stay apart.
            _spot = Ground(p.transform.position + f * 8f, 0);
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 40f));
            c.Put("lively", RuneFeel.On);
            c.Put("parts_on", RuneFeel.PartsOn);
            foreach (string prefab in new[] { "MP_Part_Fjodr", "MP_Part_Stikill" })
            {
                bool have = ZNetScene.instance.GetPrefab(prefab) != null;
                c.Put(prefab, have);
                // A missing part is only recorded here. The setup goes on to report the rest.
                c.Expect(have, prefab + " is missing");
            }
            // The Rune Hand, so the shots show the hand that uses them rather than a fighting
            // viking holding nothing.
            ItemDrop.ItemData hand = PilotKit.Give("MP_RuneHand", 1, 1);
            bool equipped = hand != null && p.EquipItem(hand, true);
            yield return new WaitForSeconds(1);
            c.Expect(RuneFeel.On, "Lively contraptions is not on");
            c.Expect(RuneFeel.PartsOn, "Rune springs and stakes is not on");
            c.Expect(equipped && RuneHand.Held(p), "the Rune Hand is not out");
        }

        // One bellows on the end of a powered body on wheels, shot from behind.
        private static IEnumerator SideFan(TestPilot.Check c)
        {
            yield return Floors(_spot + _turn * new Vector3(-6f, 0, 0), c);
            Contraption body = _made;
            // A count of two shows the glue merged both floors into one body.
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            yield return Powered(body, c);
            yield return Wheels(body, c);
            // Off to one side, so it turns the body's own heading.
            yield return Stick(body, "MP_Part_Vindbelgr", new Vector3(2.8f, 0.1f, 0), Quaternion.identity, c);
            c.Put("parts", body.Count);
            yield return Drop(body, c);
            float yaw = Yaw(body);
            Vector3 from = body.transform.position;
            body.AskRun();
            yield return new WaitForSeconds(1.5f);
            // The side of the floor is taken close, so that a bellows that failed would
            // photograph as bare wood.
            yield return Shot(c, "side_fan", body.transform.position, Yaw(body) + 130f, 7f, 3f);
            yield return new WaitForSeconds(1.5f);
            // DeltaAngle gives the short difference, so 350° to 10° counts as 20°, not 340°.
            float turned = Mathf.Abs(Mathf.DeltaAngle(yaw, Yaw(body)));
            float spin = body.GetComponent<Rigidbody>().angularVelocity.y;
            c.Put("running", body.Running);
            c.Put("turned", PilotKit.F(turned));
            c.Put("moved", PilotKit.F(Vector3.Distance(from, body.transform.position)));
            c.Put("spin", PilotKit.F(spin));
            // The call is made only while it runs, so the body is not left moving into later
            // steps.
            if (body.Running) body.AskRun();
            c.Expect(body.Of(FanKind) == 1, "the bellows did not glue on");
            c.Expect(turned > 15f, "a bellows on the end did not turn the body 15 degrees in 3 s");
        }

        private static IEnumerator Drive(TestPilot.Check c)
        {
            yield return Floors(_spot + _turn * new Vector3(6f, 0, -6f), c);
            // The car is kept for the hit step, which reads it. If this step fails early, that
            // step fails on it too.
            _car = _made;
            Contraption body = _car;
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            yield return Powered(body, c);
            yield return Wheels(body, c);
            yield return Drop(body, c);
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Vector3 from = body.transform.position;
            // These baselines mean only this step's driving and energy use are measured.
            float units = body.Units;
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            float drove = feel.DroveFor;
            body.AskRun();
            yield return new WaitForSeconds(2f);
            // From the left, low, so that the four wheels and the height of the floor are in
            // the one picture.
            yield return Shot(c, "car_drive", body.transform.position, Yaw(body) + 220f, 7f, 2f);
            yield return new WaitForSeconds(2f);
            Vector3 vel = rb.linearVelocity;
            // Velocity along the body's right axis is sideways slide. The check allows under 0.6
            // m/s of it.
            Vector3 axle = body.transform.right;
            float moved = Vector3.Distance(from, body.transform.position);
            c.Put("running", body.Running);
            c.Put("wheels_down", body.WheelsDownNow);
            c.Put("moved", PilotKit.F(moved));
            c.Put("speed", PilotKit.F(vel.magnitude));
            c.Put("slide", PilotKit.F(Vector3.Dot(vel, axle)));
            c.Put("drove_for", PilotKit.F(feel.DroveFor - drove));
            c.Put("units_burnt", PilotKit.F(units - body.Units));
            c.Expect(body.Of(WheelKind) == 4, "the four wheels did not glue on");
            c.Expect(feel.DroveFor - drove > 2f, "the wheels never drove");
            c.Expect(moved > 3f, "the car did not drive 3 m in 4 s on its wheels alone");
            c.Expect(Mathf.Abs(Vector3.Dot(vel, axle)) < 0.6f, "the car slides sideways");
        }

        private static HitData Whack()
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = 1f;
            // The attacker is set here. The hit with none, further down, must be ignored.
            h.m_point = Vector3.zero;
            h.SetAttacker(PilotKit.Me);
            return h;
        }

        // Reads the state back off the same component the hammer and a blow both reach, so
        // that the toggle that answers is the one the game calls.
        private static IEnumerator Hit(TestPilot.Check c)
        {
            Contraption body = _car;
            if (!c.Expect(body != null, "no car")) yield break;
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            bool before = body.Running;
            feel.Damage(Whack());
            yield return new WaitForSeconds(1.2f);
            bool afterOne = body.Running;
            feel.Damage(Whack());
            yield return new WaitForSeconds(1.2f);
            bool afterTwo = body.Running;
            // And one with no attacker, which must not move it at all.
            HitData zero = new HitData();
            zero.m_damage.m_blunt = 1f;
            feel.Damage(zero);
            yield return new WaitForSeconds(1.2f);
            bool afterNothing = body.Running;
            c.Put("before", before);
            c.Put("after_one", afterOne);
            c.Put("after_two", afterTwo);
            c.Put("after_no_attacker", afterNothing);
            c.Expect(afterOne != before, "the first hit did not toggle it");
            c.Expect(afterTwo == before, "the second hit did not toggle it back");
            c.Expect(afterNothing == afterTwo, "a hit from nobody toggled it");
            if (body.Running) body.AskRun();
        }

        private static IEnumerator SpringBody(TestPilot.Check c)
        {
            yield return Floors(_spot + _turn * new Vector3(-6, 0, 8), c);
            Contraption body = _made;
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            // The spring is flipped 180° about x, so its plate faces down, just under the floor.
            yield return Stick(body, "MP_Part_Fjodr", new Vector3(1f, -0.15f, 0), Quaternion.Euler(180f, 0, 0), c);
            c.Put("springs", body.Of(SpringKind));
            yield return Drop(body, c);
            Rigidbody rb = body.GetComponent<Rigidbody>();
            float start = body.transform.position.y;
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            // This baseline means only the pops from this hit are counted.
            int before = feel.Pops;
            // One hit sets the spring off.
            feel.Damage(Whack());
            float top = start;
            float t = 0f;
            bool shot = false;
            // t counts only the 0.1 s waits. The time the shot takes is not added, and the height
            // is not sampled while it runs.
            while (t < 2.5f)
            {
                yield return new WaitForSeconds(0.1f);
                t += 0.1f;
                top = Mathf.Max(top, body.transform.position.y);
                if (!shot && t >= 0.4f)
                {
                    shot = true;
                    yield return Shot(c, "spring_body", body.transform.position, Yaw(body) + 100f, 8f, 1f);
                }
            }
            c.Put("mass", PilotKit.F(rb.mass));
            c.Put("pops", feel.Pops - before);
            c.Put("pushes", feel.LastPushes);
            c.Put("rise", PilotKit.F(top - start));
            c.Expect(body.Of(SpringKind) == 1, "the spring did not glue on");
            c.Expect(feel.Pops - before == 1, "the hit did not set the spring off");
            c.Expect(top - start > 1.5f, "the spring did not throw the body 1.5 m up");
        }

        private static IEnumerator SpringPlayer(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return Floors(_spot + _turn * new Vector3(6f, 0, 8), c);
            Contraption body = _made;
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            // This spring is upright, plate up, so the viking can stand on it.
            yield return Stick(body, "MP_Part_Fjodr", new Vector3(1f, 0.1f, 0), Quaternion.identity, c);
            yield return Drop(body, c);
            ContraptionPart spring = null;
            foreach (ContraptionPart p2 in body.Holders)
                if (p2 != null && p2.Kind == SpringKind) spring = p2;
            if (!c.Expect(spring != null, "the spring did not glue on")) yield break;
            // Held low, so the viking is put on the plate rather than found under it.
            Hold(body, 0.4f);
            yield return new WaitForSeconds(0.5f);
            Vector3 on = spring.transform.position + spring.transform.up * 0.8f;
            p.transform.position = on;
            Rigidbody prb = p.GetComponent<Rigidbody>();
            // The Rigidbody is moved and stopped too, so the viking does not carry earlier motion
            // onto the plate.
            if (prb != null) { prb.position = on; prb.linearVelocity = Vector3.zero; }
            yield return new WaitForSeconds(1f);
            // Health and height are read after the viking has settled for a second, so the drop
            // onto the plate is not counted.
            float health = p.GetHealth();
            float start = p.transform.position.y;
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            int launched = feel.Launched;
            c.Put("feet_to_plate", PilotKit.F(Vector3.Distance(p.transform.position, spring.transform.position + spring.transform.up * 0.85f)));
            // The spring is set off here rather than waited for.
            feel.AskPop();
            float top = start;
            float t = 0f;
            bool shot = false;
            while (t < 3f)
            {
                yield return new WaitForSeconds(0.1f);
                t += 0.1f;
                top = Mathf.Max(top, p.transform.position.y);
                if (!shot && t >= 0.3f)
                {
                    shot = true;
                    yield return Shot(c, "spring_viking", p.transform.position, Yaw(body) + 70f, 8f, 0.5f);
                }
            }
            yield return new WaitForSeconds(1f);
            c.Put("launched", feel.Launched - launched);
            c.Put("rise", PilotKit.F(top - start));
            c.Put("health_lost", PilotKit.F(health - p.GetHealth()));
            c.Expect(feel.Launched - launched == 1, "the spring did not throw the viking");
            c.Expect(top - start > 2, "the viking did not go 2 m up");
            c.Expect(health - p.GetHealth() < 1f, "the viking took fall damage");
        }

        // A stake, a battery and a bellows on one body, spun round the stake.
        private static IEnumerator Windmill(TestPilot.Check c)
        {
            // The viking is put well clear of the body, so that it does not sit over the axle
            // in the shot.
            Player pl = PilotKit.Me;
            pl.transform.position = Ground(_spot + _turn * new Vector3(0, 0, -4), 0.2f);
            yield return Floors(_spot + _turn * new Vector3(0, 0, 16), c);
            Contraption body = _made;
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            // The stake under the body goes in first, then the battery and one bellows on the
            // side.
            yield return Stick(body, "MP_Part_Stikill", new Vector3(1f, -0.9f, 0), Quaternion.identity, c);
            yield return Powered(body, c);
            yield return Stick(body, "MP_Part_Vindbelgr", new Vector3(2.8f, 0.1f, 0), Quaternion.identity, c);
            // The body is held low so the stake reaches the ground and takes hold.
            ContraptionFeel feel = body.GetComponent<ContraptionFeel>();
            Hold(body, 0.95f);
            float waited = 0f;
            // This polls up to 4 s in half-second steps, eight tries.
            while (waited < 4f && !feel.Staked) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return Drop(body, c);
            c.Put("staked_after", PilotKit.F(waited));
            c.Put("staked", feel.Staked);
            ContraptionPart stake = null;
            foreach (ContraptionPart p in body.Holders)
                if (p != null && p.Kind == StakeKind) stake = p;
            // The stake is the pin the picture is aimed at: the body's own position is out at
            // the floor's corner, away from the axle.
            Vector3 pin = stake != null ? stake.transform.position : body.transform.position;
            float a = Yaw(body);
            float spun = 0f;
            float last = a;
            body.AskRun();
            float t = 0f;
            bool shot = false;
            while (t < 5f)
            {
                yield return new WaitForSeconds(0.1f);
                t += 0.1f;
                // Each sample adds the size of the turn since the last one, whatever its
                // direction, so the total can pass 360. DeltaAngle takes the short way round, so a
                // single 0.1 s step must stay under 180°, which is 1800°/s.
                spun += Mathf.Abs(Mathf.DeltaAngle(last, Yaw(body)));
                last = Yaw(body);
                if (!shot && t >= 3f)
                {
                    shot = true;
                    yield return Shot(c, "windmill", pin, Yaw(body) + 60f, 8f, 3f);
                }
            }
            // How far the stake wandered on the ground from where it stood before the spin.
            float drift = stake != null ? Vector3.Distance(new Vector3(pin.x, 0, pin.z), new Vector3(stake.transform.position.x, 0, stake.transform.position.z)) : -1f;
            c.Put("spun", PilotKit.F(spun));
            c.Put("stake_drift", PilotKit.F(drift));
            c.Put("still_staked", feel.Staked);
            c.Put("stake_breaks", feel.StakeBreaks);
            if (body.Running) body.AskRun();
            c.Expect(stake != null, "the stake did not glue on");
            c.Expect(feel.Staked, "the stake did not hold the body");
            c.Expect(spun > 45f, "the bellows did not spin the body round the stake");
            c.Expect(drift >= 0f && drift < 0.6f, "the stake point wandered");
        }

        // A floor glued on by the Ultrahand is turned flush and moved in to touch the body
        // before it is grown in, so a body glued out square stays a square.
        private static IEnumerator Snap(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return Floors(_spot + _turn * new Vector3(0f, 0, -18), c);
            Contraption body = _made;
            if (!c.Expect(body != null && body.Count == 2, "no two part body")) yield break;
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Hold(body, 1.2f);
            // Other bodies close by could take the floor before this one, so they are counted.
            int nearby = 0;
            foreach (Contraption other in Contraption.All)
                if (other != null && other != body && Vector3.Distance(other.transform.position, body.transform.position) < 9f) nearby++;
            c.Put("other_bodies_near", nearby);
            yield return new WaitForSeconds(2f);
            Vector3 at = Ground(body.transform.position + _turn * new Vector3(-3f, 0, 4), 0.1f);
            // The loose floor sits 30° off the body's heading and away from it, so it only ends
            // square and flush if the snap corrects it.
            GameObject floor = Build("wood_floor", at, Quaternion.Euler(0, _turn.eulerAngles.y + 30f, 0));
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(floor != null, "no loose floor")) yield break;
            Bounds fb = floor.GetComponentInChildren<Renderer>().bounds;
            // This is the offset from the floor's pivot to the centre of its renderer. It is added
            // to the pointer.
            Vector3 off = fb.center - floor.transform.position;
            // Put the floor's centre where the Ultrahand has it: 4.3 m out along the body.
            Vector3 where = body.transform.TransformPoint(new Vector3(4.3f, 0, 0));
            // The body is kept still while the floor is carried to it.
            rb.isKinematic = true;
            Ultrahand.PilotHold = true;
            Ultrahand.PilotPoint = where + off;
            string why = Ultrahand.Grab(p, floor);
            c.Put("grab", why ?? "ok");
            if (!c.Expect(why == null && Ultrahand.Held == floor, "the Ultrahand did not take the floor"))
            {
                Ultrahand.PilotHold = false;
                rb.isKinematic = false;
                yield break;
            }
            // The carry eases the floor toward the pointer rather than snapping, so the hold
            // is settled before it is read.
            Ultrahand.TurnBy(Mathf.DeltaAngle(floor.transform.eulerAngles.y, Yaw(body) + 7f), 0f);
            yield return new WaitForSeconds(2f);
            float skew = Mathf.DeltaAngle(Yaw(body), floor.transform.eulerAngles.y);
            c.Put("held_skew", PilotKit.F(skew));
            c.Put("glows", Ultrahand.GlueReady);
            int flushed = Ultrahand.Flushed;
            int before = body.Count;
            ZDOID fid = Id(floor);
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            Ultrahand.Release(p, true);
            float g = 0f;
            // This waits up to 6 s for the floor's instance to go, which shows the body took it
            // in.
            while (g < 6f && ZNetScene.instance.FindInstance(fid) != null) { g += 0.25f; yield return new WaitForSeconds(0.25f); }
            yield return new WaitForSeconds(1f);
            rb.isKinematic = false;
            // The glued floor is the last part in the body's list.
            List<ContraptionMath.Spec> after = ContraptionMath.Decode(body.View.GetZDO().GetString("MP_ct_parts", ""));
            ContraptionMath.Spec added = after.Count > 0 ? after[after.Count - 1] : null;
            // With no parts decoded this is NaN, and the check below fails on it rather than
            // comparing.
            float localYaw = added != null ? new Quaternion(added.QX, added.QY, added.QZ, added.QW).eulerAngles.y : float.NaN;
            // The offset from square, measured through the snap's own rule.
            float square = Mathf.Abs(Mathf.DeltaAngle(localYaw, RuneFeelMath.Square(localYaw)));
            c.Put("parts", body.Count);
            c.Put("flushed", Ultrahand.Flushed - flushed);
            c.Put("flush_moved", PilotKit.F(Ultrahand.LastFlush));
            c.Put("local_yaw", PilotKit.F(localYaw));
            c.Put("local_x", added != null ? PilotKit.F(added.X) : "none");
            yield return Shot(c, "glue_snap", body.transform.position, Yaw(body) + 200f, 6f, 2.5f);
            c.Expect(body.Count == before + 1, "the floor did not glue on");
            c.Expect(Ultrahand.Flushed - flushed == 1, "the glue snap did not run");
            // Being square to some quarter turn is not enough. The yaw must also be within 1° of
            // 0, the body's own heading.
            c.Expect(!float.IsNaN(localYaw) && square < 1f && Mathf.Abs(Mathf.DeltaAngle(localYaw, 0f)) < 1f,
                "the glued floor is not square to the body");
            // The centre was held 4.3 m out along the body. The stored X must land within 0.1 of
            // 4, so the flush has to pull the floor in by about 0.3 m.
            c.Expect(added != null && Mathf.Abs(added.X - 4f) < 0.1f, "the glued floor did not close the gap to sit flush");
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            // The loop walks a copy, so it is unaffected if destroying a body changes
            // Contraption.All.
            foreach (Contraption body in new List<Contraption>(Contraption.All))
                if (body != null && Vector3.Distance(body.transform.position, _spot) < 150f)
                    ZNetScene.instance.Destroy(body.gameObject);
            foreach (GameObject go in Made) if (go != null) PilotKit.Remove(go);
            Made.Clear();
            // This sweep catches parts and floors near the spot that are not in Made.
            foreach (Piece piece in PilotKit.Near<Piece>(_spot, 50f))
                if (piece != null && (Contraptions.IsPart(Utils.GetPrefabName(piece.gameObject)) || Utils.GetPrefabName(piece.gameObject) == "wood_floor"))
                    PilotKit.Remove(piece.gameObject);
            _car = null;
            _made = null;
            yield return new WaitForSeconds(1f);
            c.Put("shots", _shots);
            // The suite takes six shots, so one may fail and the check still passes.
            c.Expect(_shots >= 5, "fewer than five shots landed");
        }
    }
}
