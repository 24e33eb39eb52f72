using System.Collections;
using System.Collections.Generic;
using System.IO;
using Splatform;
using UnityEngine;

namespace CysaRa.Content
{
    // The contraptions pilot: builds contraptions out of parts, glued by weld, and checks them by
    // recounting what they hold and by how they move.
    // Weld a piece onto a run of pieces and the run glues one body, devices ride the body and a
    // battery seats in a cradle, the bellows push it along, a wheel that comes off comes back as a
    // piece, the parts string reproduces the same body, and a contraption spawns from a saved blueprint.
    internal static class PilotContraptions
    {
        private const string Suite = "contraptions";

        /// <summary>
        /// Registers the contraption checks with the test pilot, under the suite "contraptions".
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            PilotKit.Cfg("0 - Features", "Rune lights", true);
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            // Each step runs in this order and uses the body left by the step before. The last
            // number is each step's time limit in seconds.
            yield return t.Run(Suite, "dry flat land", c => Setup(c), 150f);
            yield return t.Run(Suite, "two floors glue into one body", c => Body(c), 40f);
            yield return t.Run(Suite, "a cradle, bellows and four wheels glue on", c => Devices(c), 60f);
            yield return t.Run(Suite, "a battery in the cradle powers the body", c => Battery(c), 30f);
            yield return t.Run(Suite, "the bellows push it along and burn units", c => Push(c), 40f);
            yield return t.Run(Suite, "a wheel comes off again as a piece", c => Unglue(c), 30f);
            yield return t.Run(Suite, "the saved parts rebuild the same body", c => Saved(c), 30f);
            yield return t.Run(Suite, "a lift bladder lifts it", c => Lift(c), 40f);
            yield return t.Run(Suite, "a Runaljos light comes on with the run", c => Light(c), 30f);
            yield return t.Run(Suite, "a blueprint spawns the same again", c => Blueprint(c), 40f);
            yield return t.Run(Suite, "water and a shock stone strike a wet foe from further", c => Shock(c), 40f);
            yield return t.Run(Suite, "a bomb part goes off and leaves the rest", c => Bomb(c), 40f);
            yield return t.Run(Suite, "a wing makes a falling body glide", c => Glide(c), 40f);
            Cleanup();
        }

        internal static void Cleanup()
        {
            // The list is copied first, because destroying a body can change Contraption.All while
            // it is being walked.
            foreach (var body in new List<Contraption>(Contraption.All))
                if (body != null && Vector3.Distance(body.transform.position, _spot) < 120f)
                    ZNetScene.instance.Destroy(body.gameObject);
            foreach (var go in Made)
                if (go != null) PilotKit.Remove(go);
            Made.Clear();
            if (_boar != null) PilotKit.Remove(_boar.gameObject);
            // In case a test stopped halfway, take back any part of its own left in the run.
            foreach (var near in PilotKit.Near<Piece>(_spot, 40f))
            {
                if (near == null) continue;
                var prefab = Utils.GetPrefabName(near.gameObject);
                // Loose parts and wood floors within 40 metres are taken back. Other pieces near
                // the spot stay.
                if (Contraptions.IsPart(prefab) || prefab == "wood_floor")
                    PilotKit.Remove(near.gameObject);
            }
            // The fields are cleared last, because the removals above still read _spot and _boar.
            _body = null;
            _glider = null;
            _boar = null;
        }

        internal static Contraption _body;
        private static Contraption _glider;
        private static Character _boar;
        private static Vector3 _spot;
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Glue request numbers. The counter is never reset, so numbers stay unique across runs
        /// within one session.
        /// </summary>
        private static int _request = 5000;

        internal static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            var piece = PilotKit.Prefab(prefab);
            if (piece == null) return null;
            var go = Object.Instantiate(piece, at, turn);
            // The creator is set to the local player so that the "Your own pieces" glue rule set
            // in All accepts these pieces.
            go.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(),
                PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // Every built piece is recorded, so Cleanup can remove it even if it never glued.
            Made.Add(go);
            return go;
        }

        private static ZDOID Id(GameObject go)
        {
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            // Returns ZDOID.None for a missing object, a missing view or a view without a ZDO.
            // GlueOn treats None as "no anchor" and skips the glue.
            return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        }

        private static Contraption Nearest(Vector3 at)
        {
            Contraption best = null;
            var bestDist = 400f;
            foreach (var body in Contraption.All)
            {
                var d = (body.transform.position - at).sqrMagnitude;
                // Distances are compared squared, so 400 stands for 20 metres: a body further than
                // that from the point is never returned, and the result is null.
                if (body != null && d < bestDist) { bestDist = d; best = body; }
            }
            return best;
        }

        // Ask the server to glue a freshly placed part onto a neighbour, wait until it is no longer a
        // loose piece, keep the joined pieces resting a moment and check it is gone. The body has to
        // be settled and still when the glue request lands, so the run waits a second first.
        internal static IEnumerator GlueOn(GameObject piece, ZDOID anchor, TestPilot.Check c)
        {
            if (piece == null || anchor == ZDOID.None)
            {
                c?.Put("glue_skipped", piece == null ? "no piece" : "no anchor");
                yield break;
            }
            var name = Utils.GetPrefabName(piece);
            var id = Id(piece);
            var at = piece.transform.position;
            var turn = piece.transform.rotation;
            yield return new WaitForSeconds(1f);
            // LastSaid is emptied first so that the wait below stops only on an answer to this
            // request, not on one left over from an earlier glue.
            Contraptions.LastSaid = "";
            // Each request takes a fresh number from a counter that starts at 5000 and only goes
            // up. The piece's position and rotation are passed twice, taken from where it stood
            // before the wait.
            Contraptions.AskGlue(++_request, id, at, turn, at, turn, anchor);
            var waited = 0f;
            while (waited < 5f && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null
                   && string.IsNullOrEmpty(Contraptions.LastSaid))
            {
                // Polls every quarter second for at most five seconds. It stops early once the
                // loose piece has left the scene or the server has said something back, so a
                // refusal ends the wait at once.
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            // A short grace after the wait lets the removal of the loose piece reach the scene
            // before "gone" is read.
            yield return new WaitForSeconds(0.5f);
            var gone = ZNetScene.instance == null || ZNetScene.instance.FindInstance(id) == null;
            c?.Put("gone_" + name, gone);
            // The note carries both LastSaid strings, so a failed glue shows what the server
            // answered.
            if (!gone) c?.Note(name + " did not glue after " + waited + " s, said " +
                Contraptions.LastSaid + " " + GrabCarry.LastSaid);
        }

        internal static ZDOID BodyId()
        {
            // The body's id is read fresh before each glue, so every part goes to the body as it
            // stands at that moment.
            return _body != null && _body.View != null && _body.View.IsValid()
                ? _body.View.GetZDO().m_uid : ZDOID.None;
        }

        internal static IEnumerator Setup(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // The spot is six metres ahead on the flat heading with the pitch removed. Its height
            // is then snapped to the ground.
            _spot = p.transform.position + fwd * 6f;
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 30f));
            c.Put("body_prefab", ZNetScene.instance.GetPrefab("MP_Contraption") != null);
            c.Put("fan_piece", ZNetScene.instance.GetPrefab("MP_Part_Vindbelgr") != null);
            c.Expect(Contraptions.On, "contraptions are not on");
            c.Expect(ZNetScene.instance.GetPrefab("MP_Contraption") != null, "no body prefab");
            c.Expect(ZNetScene.instance.GetPrefab("MP_Part_Vindbelgr") != null
                && ZNetScene.instance.GetPrefab("MP_Part_Hvel") != null
                && ZNetScene.instance.GetPrefab("MP_Part_Vogga") != null, "a part piece is missing");
        }

        // Two floors a little over a metre up: the second one glues on and the run becomes one body.
        internal static IEnumerator Body(TestPilot.Check c)
        {
            var turn = Quaternion.LookRotation(PilotKit.Me.transform.forward);
            var level = Vector3.up * 1.2f;
            var anchor = Build("wood_floor", _spot + level, turn);
            // The second floor sits two metres along the first floor's local x, one floor width
            // away, so the two touch edge to edge.
            var grow = Build("wood_floor", _spot + level + turn * new Vector3(2f, 0f, 0f), turn);
            if (!c.Expect(anchor != null && grow != null, "no wood floor")) yield break;
            var first = Id(anchor);
            yield return GlueOn(grow, first, c);
            // The floors are replaced by a new body after the glue, so the body is found by
            // searching near the spot, not by id.
            _body = Nearest(_spot);
            c.Put("said", Contraptions.LastSaid + " " + GrabCarry.LastSaid);
            c.Put("body", _body != null);
            c.Put("parts", _body != null ? _body.Count : -1);
            c.Put("mass", _body != null ? PilotKit.F(_body.GetComponent<Rigidbody>().mass) : "none");
            c.Put("anchor_gone", ZNetScene.instance.FindInstance(first) == null);
            c.Expect(_body != null, "no contraption body appeared");
            c.Expect(_body != null && _body.Count == 2, "the body does not hold two parts");
            c.Expect(ZNetScene.instance.FindInstance(first) == null, "the first floor is still a loose piece");
            // A body of two floors has to weigh more than 5, which shows its mass comes from the
            // parts and not from an empty rigidbody.
            c.Expect(_body != null && _body.GetComponent<Rigidbody>().mass > 5f, "the body has no mass from its parts");
        }

        // Cradle, bellows and four wheels under the body, one at a time.
        internal static IEnumerator Devices(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var down = _body.transform;
            var turn = down.rotation;
            // Beside the body at floor height: a part set below or level with the run has nothing of
            // the floor under it for a ray to land on, so it is measured as resting on the ground.
            var cradle = Build("MP_Part_Vogga", down.TransformPoint(new Vector3(1f, 0.1f, 0.5f)), turn);
            yield return GlueOn(cradle, BodyId(), c);
            var fan = Build("MP_Part_Vindbelgr", down.TransformPoint(new Vector3(1f, 0.1f, -0.6f)), turn);
            yield return GlueOn(fan, BodyId(), c);
            // The wheels sit 0.8 below the floor at its four corners. The x offsets of -0.7 and
            // 2.7 span both floors, which lie two metres apart.
            var wheels = new[]
            {
                new Vector3(-0.7f, -0.8f, -0.7f), new Vector3(2.7f, -0.8f, -0.7f),
                new Vector3(-0.7f, -0.8f, 0.7f), new Vector3(2.7f, -0.8f, 0.7f),
            };
            foreach (var spot in wheels)
            {
                var wheel = Build("MP_Part_Hvel", down.TransformPoint(spot), turn);
                yield return GlueOn(wheel, BodyId(), c);
            }
            c.Put("said", Contraptions.LastSaid);
            c.Put("parts", _body.Count);
            c.Put("wheels", _body.Of(3));
            c.Put("fans", _body.Of(1));
            c.Put("cradles", _body.Of(4));
            c.Put("hover", PilotKit.Plain(_body.GetHoverText()));
            // 8 is two floors, a cradle, the bellows and four wheels.
            c.Expect(_body.Count == 8, "the body does not hold eight parts");
            c.Expect(_body.Of(3) == 4 && _body.Of(1) == 1
                && _body.Of(4) == 1, "the device parts did not glue on as their kinds");
        }

        // Use a battery on the body: it seats in the cradle and the units read 120.
        internal static IEnumerator Battery(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body")) yield break;
            var item = PilotKit.Give("MP_DeviceBattery", 1, 1);
            var used = item != null && _body.UseItem(p, item);
            yield return new WaitForSeconds(1f);
            c.Put("used", used);
            c.Put("power", _body.Power);
            c.Put("units", PilotKit.F(_body.Units));
            c.Put("in_bag", PilotKit.CountOf("MP_DeviceBattery"));
            c.Expect(used && _body.Power == 1, "the battery did not seat in the cradle");
            // One battery is expected to give exactly 120 units.
            c.Expect(Mathf.Abs(_body.Units - 120f) < 0.01f, "the body does not hold 120 units");
            c.Expect(PilotKit.CountOf("MP_DeviceBattery") == 0, "the battery stayed in the bag");
        }

        // From a standstill the bellows push the body along, units burn, and it stops when asked.
        private static IEnumerator Push(TestPilot.Check c)
        {
            if (!c.Expect(_body != null && _body.Power != 0, "no powered body")) yield break;
            // The body gets two seconds to settle before its start position and units are read.
            yield return new WaitForSeconds(2f);
            var start = _body.transform.position;
            var home = start;
            var before = _body.Units;
            // A nudge that was still moving resists the push, so it is asked again until the body
            // stands, the way a player asks a second time when a first push did not start a run.
            _body.AskRun();
            yield return new WaitForSeconds(0.5f);
            c.Put("running", _body.Running);
            yield return new WaitForSeconds(4f);
            var moved = _body.transform.position - start;
            moved.y = 0f;
            // A second try happens only if the first moved one metre or less across the ground and
            // the body still reports running. Height change is ignored by zeroing y.
            if (moved.magnitude <= 1f && _body.Running)
            {
                c.Put("first_try_moved", PilotKit.F(moved.magnitude) + ", wheels down "
                    + _body.WheelsDownNow + ", tilt " + PilotKit.F(_body.Tilt));
                _body.AskRun();
                yield return new WaitForSeconds(1f);
                // The body has to lie level and drop onto its wheels before it can answer a push, so
                // it is set back onto its wheels at ground height with its nose along its heading.
                var body = _body.GetComponent<Rigidbody>();
                var rest = _body.transform.position;
                // The body is set 1.2 above the ground, the same height the floors were built at.
                rest.y = ZoneSystem.instance.GetGroundHeight(rest) + 1.2f;
                var flat = Quaternion.Euler(0f, _body.transform.eulerAngles.y, 0f);
                _body.transform.SetPositionAndRotation(rest, flat);
                // Both the transform and the rigidbody are set, and both velocities are zeroed, so
                // the physics step does not carry the old pose or motion over the reset.
                body.position = rest;
                body.rotation = flat;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                yield return new WaitForSeconds(2f);
                c.Put("righted_tilt", PilotKit.F(_body.Tilt));
                start = _body.transform.position;
                _body.AskRun();
                yield return new WaitForSeconds(5.5f);
                moved = _body.transform.position - start;
                moved.y = 0f;
            }
            c.Put("moved", PilotKit.F(moved.magnitude));
            c.Put("ran_for", PilotKit.F(_body.RanFor));
            c.Put("speed", PilotKit.F(_body.GetComponent<Rigidbody>().linearVelocity.magnitude));
            c.Put("centre_of_mass", _body.GetComponent<Rigidbody>().centerOfMass.ToString("F2"));
            c.Put("wheels_down", _body.WheelsDownNow);
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(_body.Units));
            c.Put("said", Contraptions.LastSaid);
            c.Expect(_body.Running, "the body never started running");
            c.Expect(moved.magnitude > 1f, "the bellows did not push the body a metre in four seconds");
            c.Expect(_body.Units < before - 1f, "running did not burn units");
            // The same call starts and stops the run, so calling it again here is the stop.
            _body.AskRun();
            yield return new WaitForSeconds(1f);
            c.Expect(!_body.Running, "the body did not stop");
            // Back where it was with its heading and no roll, so the next edge parts from a
            // settled body.
            var rigid = _body.GetComponent<Rigidbody>();
            // The body goes back to the first start position, not to where the second try began.
            home.y = ZoneSystem.instance.GetGroundHeight(home) + 1.2f;
            var upright = Quaternion.Euler(0f, _body.transform.eulerAngles.y, 0f);
            _body.transform.SetPositionAndRotation(home, upright);
            rigid.position = home;
            rigid.rotation = upright;
            rigid.linearVelocity = Vector3.zero;
            rigid.angularVelocity = Vector3.zero;
            yield return new WaitForSeconds(2f);
            c.Put("back_home", PilotKit.F(Vector3.Distance(_body.transform.position, PilotKit.Me.transform.position)));
        }

        // A wheel that comes off is a loose part again, the body holds one part less.
        private static IEnumerator Unglue(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var wheelAt = -1;
            for (var i = 0; i < _body.Parts.Count; i++)
                if (_body.Parts[i].Kind == 3) { wheelAt = i; break; }
            var before = _body.Count;
            Contraptions.AskUnglue(BodyId(), wheelAt);
            yield return new WaitForSeconds(2f);
            var loose = 0;
            foreach (var p in PilotKit.Near<Piece>(_body.transform.position, 8f))
                if (p != null && Utils.GetPrefabName(p.gameObject) == "MP_Part_Hvel") loose++;
            c.Put("said", Contraptions.LastSaid);
            c.Put("before", before);
            c.Put("after", _body.Count);
            c.Put("loose_wheels", loose);
            c.Expect(_body.Count == before - 1, "the body did not lose the wheel");
            c.Expect(loose == 1, "the wheel did not come back as a piece");
            c.Expect(_body.Of(3) == 3, "the body still counts four wheels");
        }

        // The saved parts string is a record: it round trips into the same body, and a second body
        // from it holds the same parts.
        private static IEnumerator Saved(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var saved = _body.View.GetZDO().GetString("MP_ct_parts", "");
            // The string is decoded and encoded again, and the result has to match exactly. Any
            // loss or reordering in the format fails the check.
            var again = ContraptionMath.Encode(ContraptionMath.Decode(saved));
            var count = _body.Count;
            // Count is read before the rebuild. The part holders and Count after it must both
            // equal that number.
            _body.Rebuild();
            // One frame is yielded so that the rebuilt children exist before they are counted.
            yield return null;
            var holders = _body.GetComponentsInChildren<ContraptionPart>().Length;
            c.Put("saved", saved.Length);
            c.Put("round_trip", saved == again);
            c.Put("holders", holders);
            c.Put("creator", _body.Creator == PilotKit.Me.GetPlayerID());
            c.Note("a world save and reload is not run here, the body is a persistent ZDO like a cart and keeps the same string");
            c.Expect(saved == again, "the parts string does not survive a round trip");
            c.Expect(holders == count && count == _body.Count, "rebuilding from the saved string gave a different body");
            c.Expect(_body.Creator == PilotKit.Me.GetPlayerID(), "the body does not remember who glued it");
        }

        // A loftbelgr glues on and lifts the body.
        private static IEnumerator Lift(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var down = _body.transform;
            var bladder = Build("MP_Part_Loftbelgr",
                down.TransformPoint(new Vector3(1f, 0.1f, 0f)) + Vector3.up * 0.3f, down.rotation);
            yield return GlueOn(bladder, BodyId(), c);
            c.Put("bladders", _body.Of(2));
            yield return new WaitForSeconds(1f);
            c.Put("tilt_before", PilotKit.F(_body.Tilt));
            // The bladder answers a charged and level body only, so a body that had been rolled
            // over by the runs before is lifted on its wheels again and held level first.
            if (_body.Tilt < 0.9f)
            {
                var drop = _body.GetComponent<Rigidbody>();
                // The body is raised 1.5 and set flat, then dropped back onto its wheels during
                // the two second wait.
                var level = _body.transform.position + Vector3.up * 1.5f;
                var flat = Quaternion.Euler(0f, _body.transform.eulerAngles.y, 0f);
                _body.transform.SetPositionAndRotation(level, flat);
                drop.position = level;
                drop.rotation = flat;
                drop.linearVelocity = Vector3.zero;
                drop.angularVelocity = Vector3.zero;
                yield return new WaitForSeconds(2f);
                c.Put("tilt_straightened", PilotKit.F(_body.Tilt));
            }
            // LastAnswer is emptied so that the reported answer belongs to this lift only.
            Contraption.LastAnswer = "";
            c.Put("power", _body.Power);
            c.Put("units", PilotKit.F(_body.Units));
            var start = _body.transform.position.y;
            var units = _body.Units;
            // The lift is asked while the body climbs, the way a player repeats the question, until
            // the rise clears the dead zone. Asking once while barely off the ground leaves the body
            // resting again and asking to stop before the dead zone ends.
            _body.AskLift(true);
            var next = Time.time + 0.25f;
            // The loop counts up frame time for four seconds and repeats the ask every quarter
            // second. The first ask passes true and the repeats pass false.
            for (var t = 0f; t < 4f; t += Time.deltaTime)
            {
                if (Time.time >= next)
                {
                    next = Time.time + 0.25f;
                    _body.AskLift(false);
                }
                yield return null;
            }
            var rose = _body.transform.position.y - start;
            c.Put("rose", PilotKit.F(rose));
            c.Put("lifted_for", PilotKit.F(_body.LiftedFor));
            c.Put("units_burnt", PilotKit.F(units - _body.Units));
            c.Put("tilt_after", PilotKit.F(_body.Tilt));
            c.Put("answer", Contraption.LastAnswer);
            c.Put("said", Contraptions.LastSaid);
            c.Expect(_body.Of(2) == 1, "the bladder did not glue on");
            // The body must rise more than 1.5 within the four seconds.
            c.Expect(rose > 1.5f, "the bladder did not lift the body");
            c.Expect(_body.LiftedFor > 1f, "the body never counted as lifting");
            // The five second wait gives the body time to come down before the next test builds on
            // it.
            yield return new WaitForSeconds(5f);
        }

        // A runaljos glows while the body runs and goes out when it stops.
        private static IEnumerator Light(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var right = _body.transform;
            var lamp = Build("MP_Rune_Runaljos",
                right.TransformPoint(new Vector3(2f, 0.1f, 0.5f)), right.rotation);
            yield return GlueOn(lamp, BodyId(), c);
            c.Put("lights", _body.Of(9));
            _body.AskRun();
            yield return new WaitForSeconds(1.5f);
            var lit = false;
            foreach (var light in _body.GetComponentsInChildren<Light>())
                if (light != null && light.enabled && light.name == "runaljos_glow") lit = true;
            c.Put("running", _body.Running);
            c.Put("lit", lit);
            c.Expect(_body.Of(9) == 1, "the light did not glue on");
            c.Expect(lit, "the light did not come on while running");
            _body.AskRun();
            yield return new WaitForSeconds(1f);
            var dark = true;
            foreach (var light in _body.GetComponentsInChildren<Light>())
                if (light != null && light.enabled && light.name == "runaljos_glow") dark = false;
            c.Put("dark_after_stop", dark);
            c.Expect(dark, "the light stayed on after the stop");
        }

        // A saved contraption has a material cost and spawns again holding the same parts; the
        // cost is waived while the spawn runs.
        private static IEnumerator Blueprint(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body")) yield break;
            var saved = Contraptions.Save("pilot_cart", _body, p.GetPlayerName());
            var cost = Contraptions.Cost(_body.Parts);
            // The old setting is kept and put back after the spawn, so the player's cost setting
            // survives the test.
            var was = PilotKit.NoCost(true);
            string why;
            var made = Contraptions.SpawnFor(p, "pilot_cart", out why);
            yield return new WaitForSeconds(1f);
            PilotKit.NoCost(was);
            c.Put("saved", saved);
            c.Put("file", File.Exists(Contraptions.FileOf("pilot_cart")));
            c.Put("cost_kinds", cost.Count);
            c.Put("why", why ?? "");
            c.Put("made_parts", made != null ? made.Count : -1);
            c.Expect(saved && File.Exists(Contraptions.FileOf("pilot_cart")), "the blueprint was not saved");
            c.Expect(cost.Count > 0, "the blueprint has no material cost");
            c.Expect(made != null && made.Count == _body.Count, "the spawned contraption does not match the saved one");
            // The spawned copy is destroyed here, so later Nearest searches and Cleanup see only
            // the test body.
            if (made != null) ZNetScene.instance.Destroy(made.gameObject);
        }

        // Water and a shock stone on the body: a wet boar four and a half metres off takes a shock.
        private static IEnumerator Shock(TestPilot.Check c)
        {
            if (!c.Expect(_body != null && _body.Power != 0, "no powered body")) yield break;
            var right = _body.transform;
            var water = Build("MP_Part_Vatnsmunnr",
                right.TransformPoint(new Vector3(0f, 0.1f, 0.6f)), right.rotation);
            yield return GlueOn(water, BodyId(), c);
            var stone = Build("MP_Part_Gneistasteinn",
                right.TransformPoint(new Vector3(0f, 0.1f, -0.6f)), right.rotation);
            // The stone's position is taken before the glue, because the loose piece is gone
            // afterwards.
            var stoneAt = stone.transform.position;
            // The stone's spot is taken before it glues on and its loose piece is gone.
            yield return GlueOn(stone, BodyId(), c);
            // The boar stands 4.5 metres to the body's left of the stone, at ground height plus
            // 0.5.
            var target = stoneAt + right.right * -4.5f;
            target.y = ZoneSystem.instance.GetGroundHeight(target) + 0.5f;
            var boarGo = PilotKit.Spawn("Boar", target, 1);
            _boar = boarGo != null ? boarGo.GetComponent<Character>() : null;
            var ai = boarGo != null ? boarGo.GetComponent<MonsterAI>() : null;
            if (ai != null) ai.enabled = false;   // it stands still, a fixed dummy to be struck
            yield return new WaitForSeconds(1f);
            if (!c.Expect(_boar != null, "no boar")) yield break;
            var health = _boar.GetHealth();
            // Wetness is put on the boar directly, so the shock check does not depend on the spray
            // reaching it.
            _boar.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            _body.AskRun();
            yield return new WaitForSeconds(3f);
            var dead = _boar == null || _boar.IsDead();
            var after = dead ? 0f : _boar.GetHealth();
            var gap = dead ? -1f : Vector3.Distance(_boar.transform.position, _body.transform.position);
            c.Put("boar_dead", dead);
            c.Put("waters", _body.Of(7));
            c.Put("shocks", _body.Of(8));
            c.Put("gap", PilotKit.F(gap));
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", PilotKit.F(after));
            c.Put("shocked_for", PilotKit.F(_body.ShockedFor));
            c.Put("sprays", _body.Sprays);
            c.Expect(_body.Of(7) == 1 && _body.Of(8) == 1,
                "water or shock did not glue on");
            c.Expect(_body.Sprays > 0, "the water mouth never sprayed");
            // Either a dead boar or a loss of more than 1 health counts as a hit.
            c.Expect(dead || after < health - 1f, "the wet boar four and a half metres away took no shock");
            // This stops the run that was started for the shock.
            _body.AskRun();
            yield return new WaitForSeconds(1f);
        }

        // A bomb glued on goes off in the run: the bomb part is gone, the blast counted, and what
        // was left of the body stays a body.
        private static IEnumerator Bomb(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            var right = _body.transform;
            var bomb = Build("MP_Part_Eldkoll",
                right.TransformPoint(new Vector3(2f, 0.1f, -0.5f)), right.rotation);
            yield return GlueOn(bomb, BodyId(), c);
            yield return new WaitForSeconds(2f);
            var before = _body.Count;
            var bombs = _body.Of(6);
            c.Put("bombs", bombs);
            c.Put("blasts_before", _body.Blasts);
            // Before detonation the bomb must already count as one part and show no blast, which
            // shows that gluing it on does not set it off.
            c.Expect(bombs == 1 && _body.Blasts == 0, "the bomb went off by itself while it was glued on");
            _body.Detonate();
            yield return new WaitForSeconds(2f);
            c.Put("blasts", _body.Blasts);
            c.Put("before", before);
            c.Put("after", _body.Count);
            c.Expect(_body.Blasts >= 1, "the bomb part did not go off");
            c.Expect(_body.Count == before - 1 && _body.Of(6) == 0,
                "the blast did not use up the bomb part");
            // The body must still be valid after the blast, not just its count lowered.
            c.Expect(_body != null && _body.View != null && _body.View.IsValid(),
                "the rest of the body did not survive the blast");
        }

        // A wing glued on makes a falling body glide.
        private static IEnumerator Glide(TestPilot.Check c)
        {
            var turn = Quaternion.LookRotation(PilotKit.Me.transform.forward);
            // The glider is built six metres to the side of the main body, so Nearest at this
            // point picks the new body.
            var at = _spot + turn * new Vector3(-6f, 1.2f, 0f);
            var anchor = Build("wood_floor", at, turn);
            // The second floor is placed two metres forward along the heading this time.
            var grow = Build("wood_floor", at + turn * new Vector3(0f, 0f, 2f), turn);
            yield return GlueOn(grow, Id(anchor), c);
            _glider = Nearest(at);
            if (!c.Expect(_glider != null, "no glider body")) yield break;
            var wing = Build("MP_Part_Vaengr",
                _glider.transform.TransformPoint(new Vector3(1f, 0.3f, 1f)), turn);
            yield return GlueOn(wing, _glider.View.GetZDO().m_uid, c);
            c.Put("wings", _glider.Of(5));
            var rb = _glider.GetComponent<Rigidbody>();
            // The glider is lifted 25 metres and given 8 metres per second forward.
            var start = _glider.transform.position + Vector3.up * 25f;
            _glider.transform.position = start;
            rb.position = start;
            rb.linearVelocity = turn * Vector3.forward * 8f;
            rb.angularVelocity = Vector3.zero;
            yield return new WaitForSeconds(2.5f);
            var fell = start.y - _glider.transform.position.y;
            var ahead = _glider.transform.position - start;
            ahead.y = 0f;
            c.Put("fell", PilotKit.F(fell));
            c.Put("ahead", PilotKit.F(ahead.magnitude));
            c.Put("vy", PilotKit.F(rb.linearVelocity.y));
            c.Note("a free fall of 2.5 s drops about 30 m");
            c.Expect(_glider.Of(5) == 1, "the wing did not glue on");
            // Free fall over 2.5 seconds is about 30 metres, so a drop under 18 means the wing
            // slowed the fall.
            c.Expect(fell < 18f, "the winged body fell like a stone");
            // With no drag, 8 metres per second over 2.5 seconds would cover 20 metres. More than
            // 8 is expected.
            c.Expect(ahead.magnitude > 8f, "the winged body did not carry forward");
            yield return new WaitForSeconds(4f);
        }
    }
}
