/*
 * Runs a test suite through TestPilot. It sets up the world and settings, then glues floors into a
 * wheeled body with a battery. Each later phase glues on one more motion part and checks what the
 * body does: hover, turn, damp a pitch wobble, follow the player, and finally a bellows-driven
 * sled body plus a big-wheel size check. The phases share static fields. Setup sets _spot. Body
 * finds _body, which Hover, Steer, Level, Follow and Sled reuse. Done clears everything. Steer,
 * Level and Follow need _body running, which only Hover's AskRun call starts, and Follow calls
 * AskRun again to stop it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Wave two suite: make each part, glue it on, and watch the body do what the part says.
    /// </summary>
    internal static class PilotW2Move
    {
        /// <summary>
        /// Key in TestPilot.Suites and also the name of the folder the shots are written to.
        /// </summary>
        private const string Suite = "w2move";
        /// <summary>
        /// Every piece Build makes, kept so Done can remove any that are left. Pieces already
        /// destroyed compare equal to null in Unity and are skipped there.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Request number for glue asks. GlueOn increments it first, so the first ask uses 7001. It
        /// is static and never reset, so a second run of the suite keeps counting up from where the
        /// first stopped.
        /// </summary>
        private static int _request = 7000;
        /// <summary>
        /// The wheeled body every phase after Body works on. It is null until Body finds it and
        /// null again after Done.
        /// </summary>
        private static Contraption _body;
        /// <summary>
        /// The second body, built in Sled, that carries the runner and the bellows.
        /// </summary>
        private static Contraption _sled;
        /// <summary>
        /// Ground point six metres ahead of the player, set in Setup. Both bodies are built around
        /// it, and Done cleans up by distance from it.
        /// </summary>
        private static Vector3 _spot;

        /// <summary>
        /// Putting the entry by key means a second call replaces it rather than adding another.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// Sets the time of day and the settings, then runs the eight phases one after another in
        /// this order.
        /// </summary>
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
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            // The counter is static, so it is zeroed on every run; otherwise shots from an earlier
            // run would count toward Done's check.
            _shots = 0;

            // A phase that fails or stops early does not stop the next one; later phases check the
            // fields they need first.
            yield return t.Run(Suite, "dry flat land and the six part pieces", c => Setup(c), 150f);
            yield return t.Run(Suite, "a wheeled body with a battery", c => Body(c), 90f);
            yield return t.Run(Suite, "a Svifsteinn holds it about 1.5 m over the ground", c => Hover(c), 60f);
            yield return t.Run(Suite, "a Leidarsteinn turns it while it runs", c => Steer(c), 60f);
            yield return t.Run(Suite, "a Jafnsteinn kills a pitch wobble", c => Level(c), 60f);
            yield return t.Run(Suite, "a Fylgivagn brings it after its owner", c => Follow(c), 60f);
            yield return t.Run(Suite, "a sled runner slides under a bellows and a big Hvel on the cart is bigger", c => Sled(c), 90f);
            yield return t.Run(Suite, "tidy up and count the shots", c => Done(c), 30f);
        }

        // The vista shots, the same way the soak suite makes them: write the file first, count it
        // after.
        private static int _shots;

        /// <summary>
        /// Resolves one folder up from OutDir, then shots/w2move, and creates it if missing. For
        /// name "hover_side" this gives w2move_hover_side.png there.
        /// </summary>
        private static string ShotFile(string name)
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "w2move_" + name + ".png");
        }

        /// <summary>
        /// A shot counts only if its file exists once Vista has finished. The suite asks for seven
        /// shots, but a phase that stops early skips its own, and Done needs only five.
        /// </summary>
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn,
            float far, float up, Transform follow = null, float lift = 1f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            if (File.Exists(file)) _shots++;
        }

        // ---- Parts and glue ----

        private static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            // Returns null when the prefab is not found. Otherwise it places a copy, marks the
            // local player as its creator, and records it in Made for cleanup.
            GameObject go = PilotKit.Prefab(prefab);
            if (go == null) return null;
            GameObject piece = Object.Instantiate(go, at, turn);
            piece.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(piece);
            return piece;
        }

        private static ZDOID Id(GameObject go)
        {
            // Returns ZDOID.None when the object is null, has no ZNetView, or has no ZDO. GlueOn
            // treats None as "nothing to glue to" and skips.
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        }

        private static ZDOID Id(Contraption body)
        {
            // None unless the body's view exists and is valid.
            return body != null && body.View != null && body.View.IsValid() ? body.View.GetZDO().m_uid : ZDOID.None;
        }

        private static Contraption Nearest(Vector3 at)
        {
            // Linear scan of Contraption.All, keeping only bodies within 20 m. It compares squared
            // distances against 400 to skip the square root, so a body 25 m off (625) is ignored.
            // Returns null if none is close enough. It takes whatever body is nearest, not
            // necessarily the one just built.
            Contraption best = null;
            float bestDist = 20f * 20f;
            foreach (Contraption c in Contraption.All)
            {
                if (c == null) continue;
                float dist = (c.transform.position - at).sqrMagnitude;
                if (dist < bestDist) { best = c; bestDist = dist; }
            }
            return best;
        }

        private static IEnumerator GlueOn(GameObject piece, ZDOID anchor, TestPilot.Check c)
        {
            // With no piece or no anchor it records why under glue_skipped and returns without
            // asking.
            if (piece == null || anchor == ZDOID.None)
            {
                c?.Put("glue_skipped", piece == null ? "no piece" : "no anchor");
                yield break;
            }
            // Name, id and pose are read now because a glued piece leaves the scene and can no
            // longer be read afterwards.
            string name = Utils.GetPrefabName(piece);
            ZDOID uid = Id(piece);
            Vector3 at = piece.transform.position;
            Quaternion turn = piece.transform.rotation;

            yield return new WaitForSeconds(1f);
            // Cleared so the loop below only sees a reply to this ask.
            Contraptions.LastSaid = "";
            // The piece's own position and rotation are passed for both pose pairs.
            Contraptions.AskGlue(++_request, uid, at, turn, at, turn, anchor);
            // Polls every quarter second for up to five seconds, stopping once the loose piece is
            // gone from the scene or a reply has been said.
            float waited = 0f;
            while (waited < 5f && ZNetScene.instance != null
                && ZNetScene.instance.FindInstance(uid) != null && string.IsNullOrEmpty(Contraptions.LastSaid))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
            // The result is whether the loose piece left the scene; if it is still there, the note
            // records the wait and both replies.
            bool gone = ZNetScene.instance == null || ZNetScene.instance.FindInstance(uid) == null;
            c?.Put("gone_" + name, gone);
            if (!gone)
                c?.Note(name + " did not glue after " + waited.ToString() + " s, said " + Contraptions.LastSaid + " " + GrabCarry.LastSaid);
        }

        private static IEnumerator Stick(Contraption body, string prefab, Vector3 local, TestPilot.Check c)
        {
            // The offset is in the body's own space, so (1, 0.1, 0.5) is one metre along its x, a
            // little up, and half a metre along its z. The part takes the body's rotation.
            GameObject part = Build(prefab, body.transform.TransformPoint(local), body.transform.rotation);
            yield return GlueOn(part, Id(body), c);
        }

        // Lift the body a touch, upright and still, so it settles on the ground.
        private static void Settle(Contraption body)
        {
            // Raises the body half a metre and keeps only its yaw, so any roll or pitch is
            // dropped. Both the transform and the rigidbody are set, and both velocities are
            // zeroed, so physics starts from the new pose at rest.
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Vector3 up = body.transform.position + Vector3.up * 0.5f;
            Quaternion turn = Quaternion.Euler(0f, body.transform.eulerAngles.y, 0f);
            body.transform.SetPositionAndRotation(up, turn);
            rb.position = up;
            rb.rotation = turn;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        // Put the viking somewhere without walking there.
        private static void MoveMe(Vector3 at)
        {
            // Sets the transform and, when there is one, the rigidbody, zeroing its velocity so
            // the player does not carry on moving.
            Player p = PilotKit.Me;
            p.transform.position = at;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Gets onto land, empties the bag, heals, and clears 40 m around the player before
            // anything is built.
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(me);
            PilotDev5.ClearAround(me.transform.position, 40f, me);

            // Flattened before scaling, so the spot is six metres out along the ground even if the
            // player looks up or down; its height is then snapped to the ground.
            Vector3 ahead = me.transform.forward;
            ahead.y = 0f;
            ahead.Normalize();
            _spot = me.transform.position + ahead * 6f;
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 30f));

            c.Put("on", RuneMove.On);
            // Each of these six part prefabs must be found in the scene's prefab list, and each
            // missing one is its own failure.
            foreach (string prefab in new[] { "MP_Part_Leidarsteinn", "MP_Part_Svifsteinn",
                "MP_Part_Jafnsteinn", "MP_Part_Fylgivagn", "MP_Part_Sled", "MP_Part_HvelStor" })
            {
                bool ok = ZNetScene.instance.GetPrefab(prefab) != null;
                c.Put(prefab, ok);
                c.Expect(ok, prefab + " is missing");
            }
            c.Expect(Contraptions.On, "contraptions are not on");
            c.Expect(RuneMove.On, "the motion stones are not on");
        }

        // A phase fails on its own, which does not stop the phases after it, so a later test stands
        // alone on whatever the fields hold and fails on its own task instead.
        private static IEnumerator Body(TestPilot.Check c)
        {
            Player me = PilotKit.Me;

            // The cradle body: two floors side by side along the viking's local x, turned the way
            // the viking faces.
            Quaternion turn = Quaternion.LookRotation(me.transform.forward);
            // The floors start 1.2 m above the ground spot, so the wheels glued under them hang
            // clear of the ground.
            Vector3 @base = _spot + Vector3.up * 1.2f;
            GameObject floor = Build("wood_floor", @base, turn);
            // Two metres along the first floor's local x, so the two floors sit edge to edge.
            GameObject floor2 = Build("wood_floor", @base + turn * new Vector3(2f, 0f, 0f), turn);
            if (!c.Expect(floor != null && floor2 != null, "no wood floor")) yield break;
            // Gluing the second floor to the first is what makes the body; it is then found as the
            // body nearest the spot and must count two parts.
            yield return GlueOn(floor2, Id(floor), c);
            _body = Nearest(_spot);
            if (!c.Expect(_body != null && _body.Count == 2, "no two part body")) yield break;

            yield return Stick(_body, "MP_Part_Vogga", new Vector3(1f, 0.1f, 0.5f), c);
            // One wheel at each corner. An x of -0.7 and 2.7 reaches just past both floors, which
            // span 0 to 2 plus their width, and a y of -0.8 hangs the wheels under them.
            foreach (Vector3 wheel in new[] {
                new Vector3(-0.7f, -0.8f, -0.7f), new Vector3(2.7f, -0.8f, -0.7f),
                new Vector3(-0.7f, -0.8f, 0.7f), new Vector3(2.7f, -0.8f, 0.7f) })
            {
                yield return Stick(_body, "MP_Part_Hvel", wheel, c);
            }

            // Gives one battery and uses it on the body; used stays false if the give returned
            // nothing.
            ItemDrop.ItemData battery = PilotKit.Give("MP_DeviceBattery", 1, 1);
            bool used = battery != null && _body.UseItem(me, battery);
            yield return new WaitForSeconds(1f);
            c.Put("parts", _body.Count);
            c.Put("wheels", _body.Of(ContraptionPart.Wheel));
            c.Put("used", used);
            c.Put("power", _body.Power);
            c.Put("units", PilotKit.F(_body.Units));
            // Two floors, one cradle and four wheels make seven parts.
            c.Expect(_body.Count == 7 && _body.Of(ContraptionPart.Wheel) == 4, "the cradle and four wheels did not glue on");
            c.Expect(used && _body.Power == 1, "the battery did not seat");
        }

        private static IEnumerator Hover(TestPilot.Check c)
        {
            // Hovering needs power, so without the battery from Body this phase stops at once.
            if (!c.Expect(_body != null && _body.Power != 0, "no powered body")) yield break;
            yield return Stick(_body, "MP_Part_Svifsteinn", new Vector3(1f, 0.1f, -0.5f), c);
            c.Put("hovers", _body.Of(ContraptionPart.Hover));
            yield return new WaitForSeconds(1.5f);

            // Units and height are read before the run starts, so the burn and the rise are both
            // differences.
            float units = _body.Units;
            float before = _body.OverGroundNow;
            // This call starts the body running, and the later phases rely on that.
            _body.AskRun();
            yield return new WaitForSeconds(4f);
            RuneMoveBody state = RuneMove.StateOf(_body);
            float over = _body.OverGroundNow;
            c.Put("running", _body.Running);
            c.Put("over_before", PilotKit.F(before));
            c.Put("over", PilotKit.F(over));
            c.Put("hovered_for", PilotKit.F(state.HoveredFor));
            c.Put("damping", PilotKit.F(_body.GetComponent<Rigidbody>().linearDamping));
            c.Put("units_burnt", PilotKit.F(units - _body.Units));
            c.Put("tilt", PilotKit.F(_body.Tilt));
            c.Note("the height is read at the centre of mass, the wheels hang about half a metre under it");

            yield return Shot(c, "hover_side", _body.transform.position,
                _body.transform.eulerAngles.y + 90f, 6f, 1f);
            // Low and close, with the ground filling the frame, so the picture shows how high the
            // body hangs.
            yield return Shot(c, "hover_low", _body.transform.position,
                _body.transform.eulerAngles.y + 40f, 4.5f, 0.3f);

            c.Expect(_body.Of(ContraptionPart.Hover) == 1, "the hover stone did not glue on");
            c.Expect(_body.Running, "the body never started running");
            c.Expect(state.HoveredFor > 1.5f, "the hover stone never held the body");
            // The body must rise at least 0.2 m and end between 1 and 2.8 m up. For example, 0.9
            // before and 1.5 after passes.
            c.Expect(over > before + 0.2f && over > 1f && over < 2.8f, "the body is not hovering about 1.5 m up");
            c.Expect(units - _body.Units > 2f, "hovering did not burn units");
        }

        private static IEnumerator Steer(TestPilot.Check c)
        {
            if (!c.Expect(_body != null && _body.Running, "no running body")) yield break;
            yield return Stick(_body, "MP_Part_Leidarsteinn", new Vector3(0f, 0.1f, 0.5f), c);
            c.Put("steers", _body.Of(ContraptionPart.Steer));
            yield return new WaitForSeconds(1f);

            float yaw = _body.transform.eulerAngles.y;
            float units = _body.Units;
            // Full steering input for two and a half seconds, then NaN switches it off again. Done
            // also sets NaN, in case a phase stopped in between.
            RuneMove.TestSteer = 1f;
            yield return new WaitForSeconds(2.5f);
            RuneMove.TestSteer = float.NaN;
            // Yaw is read straight from eulerAngles on both sides, and the raw difference goes
            // through RuneMoveMath.Wrap before being checked against 25 degrees.
            float turned = RuneMoveMath.Wrap(_body.transform.eulerAngles.y - yaw);
            RuneMoveBody state = RuneMove.StateOf(_body);
            c.Put("turned", PilotKit.F(turned));
            c.Put("yaw_rate", PilotKit.F(_body.GetComponent<Rigidbody>().angularVelocity.y));
            c.Put("steered_for", PilotKit.F(state.SteeredFor));
            c.Put("last_input", PilotKit.F(state.LastInput));
            c.Put("units_burnt", PilotKit.F(units - _body.Units));

            yield return Shot(c, "steer_close", _body.transform.position + Vector3.up * 0.4f,
                _body.transform.eulerAngles.y + 200f, 4f, 0.8f);

            c.Expect(_body.Of(ContraptionPart.Steer) == 1, "the steering stone did not glue on");
            c.Expect(state.SteeredFor > 1.5f, "the steering stone never steered");
            c.Expect(turned > 25f, "the body did not turn right by 25 degrees in two and a half seconds");
            // Two seconds to let the turn finish before the next phase glues on its stone.
            yield return new WaitForSeconds(2f);
        }

        private static IEnumerator Level(TestPilot.Check c)
        {
            if (!c.Expect(_body != null && _body.Running, "no running body")) yield break;
            yield return Stick(_body, "MP_Part_Jafnsteinn", new Vector3(2f, 0.1f, -0.5f), c);
            c.Put("levels", _body.Of(ContraptionPart.Level));
            Rigidbody rb = _body.GetComponent<Rigidbody>();
            yield return new WaitForSeconds(1f);

            // Kick the body into a pitch wobble, the way a bump aloft would.
            rb.angularVelocity = _body.transform.right * 2f;
            yield return new WaitForSeconds(0.1f);
            // Dropping the vertical part leaves only pitch and roll, so a yaw still left from
            // Steer does not count as wobble.
            float kicked = Vector3.ProjectOnPlane(rb.angularVelocity, Vector3.up).magnitude;
            yield return new WaitForSeconds(1.4f);
            float wobble = Vector3.ProjectOnPlane(rb.angularVelocity, Vector3.up).magnitude;
            RuneMoveBody state = RuneMove.StateOf(_body);
            c.Put("wobble_kicked", PilotKit.F(kicked));
            c.Put("wobble_left", PilotKit.F(wobble));
            c.Put("tilt", PilotKit.F(_body.Tilt));
            c.Put("levelled_for", PilotKit.F(state.LevelledFor));
            c.Note("the body's own angular damping alone would leave about a fifth of the wobble after 1.5 s");

            c.Expect(_body.Of(ContraptionPart.Level) == 1, "the level stone did not glue on");
            c.Expect(state.LevelledFor > 1f, "the level stone never worked");
            // From a kick of about 2, less than 0.3 must be left 1.5 s later.
            c.Expect(wobble < 0.3f, "the pitch wobble did not die within a second and a half");
            c.Expect(_body.Tilt > 0.9f, "the body is not level after the wobble");
        }

        private static IEnumerator Follow(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_body != null && _body.Running, "no running body")) yield break;
            yield return Stick(_body, "MP_Part_Fylgivagn", new Vector3(2f, 0.1f, 0.5f), c);
            c.Put("follows", _body.Of(ContraptionPart.Follow));
            // Recorded only, not checked; the follow check below is about distance.
            c.Put("creator_is_me", _body.Creator == me.GetPlayerID());

            // Put the viking 16 m off without walking him there: the check is what the body does,
            // not how fast the viking gets to it.
            Vector3 away = me.transform.position - _body.transform.position;
            away.y = 0f;
            away.Normalize();
            Vector3 yard = _body.transform.position + away * 16f;
            yard.y = ZoneSystem.instance.GetGroundHeight(yard) + 0.3f;
            MoveMe(yard);

            yield return new WaitForSeconds(0.5f);
            Vector3 start = me.transform.position - _body.transform.position;
            start.y = 0f;
            float before = start.magnitude;
            float watched = 0f;
            float gap = before;
            // Polls every half second for up to ten seconds, stopping once the flat gap is six
            // metres or less.
            while (watched < 10f && gap > 6f)
            {
                watched += 0.5f;
                yield return new WaitForSeconds(0.5f);
                Vector3 d = me.transform.position - _body.transform.position;
                d.y = 0f;
                gap = d.magnitude;
            }
            // Two more seconds, so the settled gap shows whether the body stops short.
            yield return new WaitForSeconds(2f);
            Vector3 settled = me.transform.position - _body.transform.position;
            settled.y = 0f;
            RuneMoveBody state = RuneMove.StateOf(_body);
            c.Put("gap_before", PilotKit.F(before));
            c.Put("gap_caught", PilotKit.F(gap));
            c.Put("gap_settled", PilotKit.F(settled.magnitude));
            c.Put("watched", PilotKit.F(watched));
            c.Put("followed_for", PilotKit.F(state.FollowedFor));
            c.Put("last_gap", PilotKit.F(state.LastGap));

            // One shot following the viking, and one close shot of the body.
            yield return Shot(c, "follow_viking", Vector3.zero, 160f, 7f, 1.6f, me.transform, 1.1f);
            yield return Shot(c, "follow_close", _body.transform.position + Vector3.up * 0.4f,
                _body.transform.eulerAngles.y + 30f, 4.5f, 0.8f);

            c.Expect(_body.Of(ContraptionPart.Follow) == 1, "the homing crate did not glue on");
            c.Expect(before > 12f, "the viking did not get far enough away");
            c.Expect(state.FollowedFor > 1f, "the homing crate never pulled");
            // gap is the last polled value. It can be above six when the ten seconds ran out, and
            // up to seven still passes.
            c.Expect(gap <= 7f, "the body did not come within 7 m in ten seconds");
            // If the body ends closer than 2.5 m, it drove into the player rather than stopping.
            c.Expect(settled.magnitude > 2.5f, "the body ran the viking over instead of stopping short");

            // Stop it.
            _body.AskRun();
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Sled(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Bring the viking back to the spot.
            MoveMe(_spot + Vector3.up * 0.3f);
            yield return new WaitForSeconds(0.5f);

            // A second floor body seven metres behind, to carry the sled runner and the bellows
            // while the first body keeps its stones.
            Quaternion turn = Quaternion.LookRotation(me.transform.forward);
            // Seven metres along the player's local negative x, at the same 1.2 m height as the
            // first body.
            Vector3 at = _spot + turn * new Vector3(-7f, 1.2f, 0f);
            GameObject floor = Build("wood_floor", at, turn);
            GameObject floor2 = Build("wood_floor", at + turn * new Vector3(2f, 0f, 0f), turn);
            yield return GlueOn(floor2, Id(floor), c);
            // Takes whatever body is nearest this new spot within 20 m.
            _sled = Nearest(at);
            if (!c.Expect(_sled != null, "no sled body")) yield break;

            yield return Stick(_sled, "MP_Part_Sled", new Vector3(1f, -0.6f, 0f), c);
            yield return Stick(_sled, "MP_Part_Vogga", new Vector3(1f, 0.1f, 0.5f), c);
            yield return Stick(_sled, "MP_Part_Vindbelgr", new Vector3(1f, 0.1f, -0.6f), c);

            // Step the viking to one side of the first body and glue the big wheel on it.
            if (_body != null)
            {
                Vector3 ahead = _body.transform.forward;
                ahead.y = 0f;
                // Up crossed with the flat forward gives the body's flat right side, so the player
                // stands four metres to one side of it while the wheel is glued.
                Vector3 spot = _body.transform.position + Vector3.Cross(Vector3.up, ahead.normalized) * 4f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                c.Put("body_from_spot", PilotKit.F(Vector3.Distance(_body.transform.position, _spot)));
                MoveMe(spot);
                yield return new WaitForSeconds(0.5f);
                yield return Stick(_body, "MP_Part_HvelStor", new Vector3(1f, 0.6f, 1.6f), c);
                MoveMe(_spot + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.5f);
            }

            // The sled body gets its own battery, then Settle sets it upright at rest and two
            // seconds let it land.
            ItemDrop.ItemData battery = PilotKit.Give("MP_DeviceBattery", 1, 1);
            bool used = battery != null && _sled.UseItem(me, battery);
            yield return new WaitForSeconds(1f);
            Settle(_sled);
            yield return new WaitForSeconds(2f);
            float small = 0f;
            float big = 0f;
            // Two passes over the first body's holders keep the radius of the last plain wheel and
            // the last big wheel found. With no body, an empty list leaves both at zero.
            foreach (ContraptionPart h in _body != null ? _body.Holders : new List<ContraptionPart>())
            {
                SphereCollider s = h != null && h.Kind == ContraptionPart.Wheel ? h.GetComponent<SphereCollider>() : null;
                if (s != null) { small = s.radius; }
            }
            foreach (ContraptionPart h in _body != null ? _body.Holders : new List<ContraptionPart>())
            {
                SphereCollider s = h != null && h.Kind == ContraptionPart.WheelSled ? h.GetComponent<SphereCollider>() : null;
                if (s != null) { big = s.radius; }
            }

            // Four seconds on the bellows.
            Vector3 start = _sled.transform.position;
            _sled.AskRun();
            yield return new WaitForSeconds(4f);
            Vector3 moved = _sled.transform.position - start;
            moved.y = 0f;
            c.Put("parts", _sled.Count);
            c.Put("sleds", _sled.Of(ContraptionPart.Sled));
            c.Put("big_wheels", _body != null ? _body.Of(ContraptionPart.WheelSled) : -1);
            c.Put("used", used);
            c.Put("sleds_down", _sled.SledsDownNow);
            c.Put("wheels_down", _sled.WheelsDownNow);
            c.Put("damping", PilotKit.F(_sled.GetComponent<Rigidbody>().linearDamping));
            c.Put("moved", PilotKit.F(moved.magnitude));
            c.Put("small_radius", PilotKit.F(small));
            c.Put("big_radius", PilotKit.F(big));

            yield return Shot(c, "sled_side", _sled.transform.position,
                _sled.transform.eulerAngles.y + 90f, 6f, 1f);
            yield return Shot(c, "sled_wheel", _sled.transform.position + _sled.transform.right * 3f,
                _sled.transform.eulerAngles.y + 150f, 4f, 0.8f);

            c.Expect(_sled.Of(ContraptionPart.Sled) == 1 && _body != null && _body.Of(ContraptionPart.WheelSled) == 1,
                "the sled runner or the big wheel did not glue on");
            c.Expect(_sled.SledsDownNow >= 1, "the sled runner is not on the ground");
            // The 0.201 limit allows for float rounding around a drag of 0.2.
            c.Expect(_sled.GetComponent<Rigidbody>().linearDamping <= 0.201f, "the runner did not drop the drag");
            c.Expect(moved.magnitude > 1f, "the bellows did not slide the sled a metre in four seconds");
            // The big radius must be 1.5 to 1.7 times the small one. For example, a small radius
            // of 0.5 needs a big one between 0.75 and 0.85.
            c.Expect(small > 0f && big > small * 1.5f && big < small * 1.7f, "the big wheel is not half as big again as the small one");

            // Stops the sled again.
            _sled.AskRun();
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Makes sure no steering input is left, even when Steer stopped before clearing it.
            RuneMove.TestSteer = float.NaN;
            // Iterates over a copy of Contraption.All, so destroying bodies does not walk the live
            // list while it changes.
            foreach (Contraption body in new List<Contraption>(Contraption.All))
            {
                // Any body within 150 m of the spot is destroyed, not only the two this suite
                // built.
                if (body != null && Vector3.Distance(body.transform.position, _spot) < 150f)
                    ZNetScene.instance.Destroy(body.gameObject);
            }
            // Removes every piece Build made that still exists.
            foreach (GameObject go in Made)
            {
                if (go != null) PilotKit.Remove(go);
            }
            Made.Clear();
            // Loose parts and floors within 40 m that never glued are removed by their prefab
            // name.
            foreach (Piece p in PilotKit.Near<Piece>(_spot, 40f))
            {
                if (p == null) continue;
                string name = Utils.GetPrefabName(p.gameObject);
                if (Contraptions.IsPart(name) || name == "wood_floor")
                    PilotKit.Remove(p.gameObject);
            }
            // Fields are cleared so a later run starts without the old bodies.
            _body = null;
            _sled = null;
            yield return new WaitForSeconds(1f);
            c.Put("shots", _shots);
            // Fewer than five saved shots fails the phase.
            c.Expect(_shots >= 5, "fewer than five shots landed");
        }
    }
}
