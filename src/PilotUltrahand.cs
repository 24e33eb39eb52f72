/*
 * Runs the Ultrahand test suite as a chain of coroutines that TestPilot runs in the order All
 * gives them. All first sets the config switches. Each step then spawns pieces or items, calls
 * into Ultrahand, waits in game time, records values with Put and asserts with Expect. The steps
 * share static state, so the order matters: Setup picks _spot, which later steps build around;
 * GlueFloor builds _body, which Recall throws; and Made gathers spawned objects for Done to
 * remove. PilotHold and PilotPoint steer the hand while a step holds something and are cleared
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite for the Ultrahand: lifting a log with the Rune Hand,
    /// gluing a held floor onto a body, Rune Recall rewinding a thrown body,
    /// Rune Ascend taking the viking onto a roof and fusing a trophy onto a
    /// weapon.
    ///
    /// Screenshots are Vista frames written to the suite's own folder.
    /// </summary>
    internal static class PilotUltrahand
    {
        /// <summary>
        /// Keys the suite in TestPilot.Suites and names the folder the shots are written to.
        /// </summary>
        private const string Suite = "ultrahand";

        /// <summary>
        /// Objects built or spawned here, kept so Done can remove them; cleared at the start of All
        /// and again in Done.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// The two-part glued body made in GlueFloor and thrown in Recall; stays null if GlueFloor
        /// stops early, which makes Recall fail its first Expect.
        /// </summary>
        private static Contraption _body;
        private static GameObject _log;
        /// <summary>
        /// Ground point six metres ahead of the player, set in Setup; GlueFloor, Ascend and Done
        /// place or search around it.
        /// </summary>
        private static Vector3 _spot;
        /// <summary>
        /// Glue request number, pre-incremented in GlueOn so the first request is 9001; it is never
        /// reset, so it keeps growing across runs.
        /// </summary>
        private static int _request = 9000;
        /// <summary>
        /// Number of shot files that exist on disk; reset in All and checked in Done.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Assigns through the indexer, so registering twice replaces the entry instead of
        /// throwing.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// Config comes first because the steps rely on it: grab and glue on, limited to own
        /// pieces, an 800 kg weight limit and zero stamina cost, so grabs are not refused for
        /// stamina.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Ultrahand", true);
            PilotKit.Cfg("3 - Building", "Ultrahand weight limit", 800f);
            PilotKit.Cfg("3 - Building", "Ultrahand stamina cost", 0f);
            // Counters and the object list start empty on each run, because the static fields
            // outlive a run.
            _shots = 0;
            Made.Clear();

            yield return t.Run(Suite, "dry flat land and the Rune Hand out", c =>
            {
                return Setup(c);
            }, 150f);
            yield return t.Run(Suite, "the Ultrahand lifts a log, holds it in the air and turns it", c =>
            {
                return Log(c);
            }, 90f);
            yield return t.Run(Suite, "a held floor turns, glows near a body and glues on when let go", c =>
            {
                return GlueFloor(c);
            }, 90f);
            yield return t.Run(Suite, "Rune Recall rewinds a thrown body by more than 2 m", c =>
            {
                return Recall(c);
            }, 90f);
            yield return t.Run(Suite, "Rune Ascend takes the viking up through a roof of two stone floors", c =>
            {
                return Ascend(c);
            }, 60f);
            yield return t.Run(Suite, "Rune Fuse puts a boar trophy on a bronze sword and takes it off again", c =>
            {
                return Fuse(c);
            }, 60f);
            yield return t.Run(Suite, "tidy up and count the shots", c =>
            {
                return Done(c);
            }, 30f);

            // Only the Ultrahand switch is turned back off; the other switches stay as All set
            // them.
            PilotKit.Cfg("0 - Features", "Ultrahand", false);
        }

        // Every shot goes to the suite's own folder; only shots whose file
        // exists are counted.

        private static string ShotFile(string name)
        {
            // Resolves OutDir/../shots/ultrahand to a full path; CreateDirectory does nothing if
            // the folder is already there.
            string bin = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            Directory.CreateDirectory(bin);
            // For example, the name "log_held" gives ultrahand_log_held.png.
            return Path.Combine(bin, "ultrahand_" + name + ".png");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far,
                                        float up, Transform follow = null, float lift = 1f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            // A shot counts only if its file was written, so a Vista that fails lowers the count
            // Done checks.
            if (File.Exists(file)) _shots++;
        }

        // Pieces

        private static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            // An unknown prefab gives null; the callers catch that with Expect.
            GameObject def = PilotKit.Prefab(prefab);
            if (def == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(def, at, turn);
            // Makes the local player the creator, so the pieces count as the player's own under
            // the "Your own pieces" setting from All.
            go.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(),
                Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;
            Made.Add(go);
            return go;
        }

        private static ZDOID Id(GameObject go)
        {
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            // Returns ZDOID.None when there is no object, no ZNetView or no ZDO; GlueOn treats a
            // None anchor as a reason to skip.
            return nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid : ZDOID.None;
        }

        private static Contraption Nearest(Vector3 at)
        {
            Contraption best = null;
            // Squared distances avoid a square root; starting at 400, which is 20 squared, limits
            // the search to bodies within 20 m. It returns null if none is that close, and the
            // strict < keeps the first of two equally near bodies.
            float nearest = 20f * 20f;
            foreach (Contraption c in Contraption.All)
            {
                if (c == null) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < nearest) { best = c; nearest = d; }
            }
            return best;
        }

        private static void MoveMe(Vector3 at)
        {
            Player me = PilotKit.Me;
            me.transform.position = at;
            Rigidbody rb = me.GetComponent<Rigidbody>();
            // The rigidbody is moved as well, so physics does not pull the player back, and its
            // speed is zeroed so no old fall carries over.
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
        }

        private static Vector3 Ground(Vector3 at, float up)
        {
            // Keeps x and z and replaces y with the ground height plus up.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + up;
            return at;
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // The player is put on land before anything is cleared or measured.
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(me);
            PilotDev5.ClearAround(me.transform.position, 40f, me);
            // Clears any hand steering left from an earlier run, so the first grab is not aimed.
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;

            Vector3 forward = me.transform.forward;
            // Flattening before normalising keeps the spot level ahead of the player even when the
            // camera looks up or down.
            forward.y = 0f;
            forward.Normalize();
            _spot = Ground(me.transform.position + forward * 6f, 0f);

            ItemDrop.ItemData hand = PilotKit.Give("MP_RuneHand", 1, 1);
            // The && short-circuits, so EquipItem is only called when Give returned an item.
            bool equipped = hand != null && me.EquipItem(hand, true);
            yield return new WaitForSeconds(1f);

            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 30f));
            c.Put("on", Ultrahand.On);
            c.Put("hand", RuneHand.Held(me));
            c.Put("place_mode", me.InPlaceMode());

            c.Expect(Contraptions.On, "contraptions are not on");
            c.Expect(Ultrahand.On, "the Ultrahand is not on");
            // Requires both that the equip call succeeded and that RuneHand reports the hand as
            // out.
            c.Expect(equipped && RuneHand.Held(me), "the Rune Hand is not out");
        }

        /// <summary>The log prefab of the first tree that has one.</summary>
        private static string LogPrefab()
        {
            // Trees are tried in this order and the first with a log prefab wins; null if none has
            // one.
            foreach (string name in new[] { "Beech1", "Birch1", "Oak1" })
            {
                GameObject def = PilotKit.Prefab(name);
                TreeBase tree = def != null ? def.GetComponent<TreeBase>() : null;
                if (tree != null && tree.m_logPrefab != null) return tree.m_logPrefab.name;
            }
            return null;
        }

        private static IEnumerator Log(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            string prefab = LogPrefab();
            c.Put("log_prefab", prefab ?? "none");
            if (!c.Expect(prefab != null, "no tree gives a log prefab")) yield break;

            Vector3 forward = me.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // Cross(up, forward) is the player's right, so the log lies 5 m ahead and 3 m to the
            // right, 0.6 m above the ground. For forward (0,0,1) the cross is (1,0,0).
            Vector3 lie = Ground(me.transform.position + forward * 5f + Vector3.Cross(Vector3.up, forward) * 3f, 0.6f);

            _log = PilotKit.Spawn(prefab, lie, 1);
            if (!c.Expect(_log != null && _log.GetComponent<Rigidbody>() != null, "the log did not spawn with a body")) yield break;
            // Added to Made so Done removes it even if later steps fail.
            Made.Add(_log);
            c.Put("log_laid", Lay(_log, forward));

            // Let it settle so it is lying still, not still rolling.
            yield return new WaitForSeconds(3f);
            // Resting height; "rose" is measured from here.
            Vector3 rest = _log.transform.position;

            // The hand aims 2.5 m above the log. A 10 kg weight limit has to
            // refuse it first.
            Vector3 up = rest + Vector3.up * 2.5f;
            Ultrahand.PilotHold = true;
            Ultrahand.PilotPoint = up;

            // The grab must come back as "uh_heavy"; if it took the log anyway, it is released so
            // the next grab starts from an empty hand.
            PilotKit.Cfg("3 - Building", "Ultrahand weight limit", 10f);
            string heavy = Ultrahand.Grab(me, _log);
            c.Put("too_heavy", heavy ?? "lifted");
            c.Expect(heavy == "uh_heavy", "a 10 kg weight limit did not stop the log");
            if (Ultrahand.Holding) Ultrahand.Release(me, false);

            // The limit stays at 20000 for the rest of the suite; nothing sets it back to 800.
            PilotKit.Cfg("3 - Building", "Ultrahand weight limit", 20000f);
            string grab = Ultrahand.Grab(me, _log);
            c.Put("grab", grab ?? "ok");
            c.Put("mass", PilotKit.F(_log.GetComponent<Rigidbody>().mass));
            // On failure PilotHold is cleared so the hand is not left steered to the aim point.
            if (!c.Expect(grab == null && Ultrahand.Holding && Ultrahand.Held == _log, "the Ultrahand did not take the log"))
            {
                Ultrahand.PilotHold = false;
                yield break;
            }

            yield return new WaitForSeconds(3f);
            Vector3 hover = _log.transform.position;

            // The turn, then the snap to the grid and the log following it.
            Quaternion was = _log.transform.rotation;
            Ultrahand.TurnBy(45f, 0f);
            yield return new WaitForSeconds(2f);
            // Angle the log actually turned after TurnBy(45); it must be over 30 degrees.
            float turned = Quaternion.Angle(was, _log.transform.rotation);
            Ultrahand.SnapNow();
            // Distance from HeldTurn to its own snapped value; under one degree means SnapNow left
            // the turn on the grid.
            float offGrid = Quaternion.Angle(Ultrahand.HeldTurn, Ultrahand.Snapped(Ultrahand.HeldTurn));
            yield return new WaitForSeconds(1f);
            // After a second the log's rotation must be within 5 degrees of the held turn.
            float settled = Quaternion.Angle(Ultrahand.HeldTurn, _log.transform.rotation);

            Renderer draw = _log.GetComponentInChildren<Renderer>();
            c.Put("rose", PilotKit.F(hover.y - rest.y));
            // Distance from the drawn centre to the aim point, or -1 when the log has no renderer.
            c.Put("miss", PilotKit.F(draw != null ? Vector3.Distance(draw.bounds.center, up) : -1f));
            c.Put("turned", PilotKit.F(turned));
            c.Put("off_grid", PilotKit.F(offGrid));
            c.Put("settled", PilotKit.F(settled));
            c.Put("owner", _log.GetComponent<ZNetView>().IsOwner());

            yield return Shot(c, "log_held", _log.transform.position,
                (me.transform.eulerAngles.y + 120f), 5f, 0.6f, null, 1f);

            // Note the held body, then let go and watch the log for 3 seconds:
            // it has to drop and not fly up.
            Rigidbody rb = _log.GetComponent<Rigidbody>();
            Vector3 held = _log.transform.position;
            // Body state just before release, kept to diagnose a log that flies or floats after
            // letting go.
            c.Put("held_up", _log.transform.up.ToString("F2"));
            c.Put("held_speed", rb.linearVelocity.ToString("F2"));
            c.Put("held_body", "kinematic " + rb.isKinematic + ", gravity " + rb.useGravity
                + ", asleep " + rb.IsSleeping() + ", locks " + rb.constraints);
            // Liquid level minus ground height under the held spot.
            c.Put("liquid", PilotKit.F(Floating.GetLiquidLevel(held, 1f, LiquidType.All) - ZoneSystem.instance.GetGroundHeight(held)));

            // Steering is cleared before Release so the hand does not keep pulling the log toward
            // the aim point.
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            Ultrahand.Release(me, false);
            float lowest = held.y;
            float highest = held.y;
            float until = Time.time + 3f;
            // Tracks the lowest and highest heights for three seconds and stops early if the log
            // is destroyed.
            while (Time.time < until && _log != null)
            {
                lowest = Mathf.Min(lowest, _log.transform.position.y);
                highest = Mathf.Max(highest, _log.transform.position.y);
                yield return null;
            }
            // For example, held at y 12.5 and lowest at 10.8 gives fell 1.7, which passes the 1 m
            // check.
            float fell = held.y - lowest;
            c.Put("fell", PilotKit.F(fell));
            c.Put("rose_after", PilotKit.F(highest - held.y));
            c.Put("ended", _log != null ? PilotKit.F(_log.transform.position.y - held.y) : "gone");

            c.Expect(hover.y - rest.y > 1.5f, "the log did not rise 1.5 m");
            c.Expect(turned > 30f, "the log did not turn with the hand");
            c.Expect(offGrid < 1f, "the snap did not land on 15 degree steps");
            c.Expect(settled < 5f, "the log did not follow the snapped turn");
            c.Expect(!Ultrahand.Holding, "the hand still holds the log after letting go");
            c.Expect(fell > 1f, "the log did not drop when let go");
            c.Expect(highest - held.y < 1f, "the log flew up after it was let go");
        }

        // Gluing

        /// <summary>The bounds of the enabled, solid colliders.</summary>
        private static Bounds Solid(GameObject go)
        {
            // The start box is replaced by the first solid collider's bounds, so the origin is not
            // included. If no collider qualifies, a zero-size box at the position is returned.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            return b;
        }

        /// <summary>Lie the log on the ground, long way along the aim.</summary>
        private static string Lay(GameObject go, Vector3 flat)
        {
            // Syncs transforms so collider bounds reflect the spawn and any new rotation before
            // they are read.
            Physics.SyncTransforms();
            Bounds b = Solid(go);
            // Taller than it is wide or deep counts as standing; for example, size (0.6, 4, 0.6).
            bool stood = b.size.y > Mathf.Max(b.size.x, b.size.z);
            if (stood)
            {
                // Faces the aim, then rolls 90 degrees about the facing frame's z axis, which
                // turns the tall axis horizontal; the bounds are then read again.
                go.transform.rotation = Quaternion.LookRotation(flat) * Quaternion.Euler(0f, 0f, -90f);
                Physics.SyncTransforms();
                b = Solid(go);
            }

            // 20 cm above the highest ground under its corners.
            float ground = ZoneSystem.instance.GetGroundHeight(b.center);
            foreach (Vector3 corner in new[] { new Vector3(b.min.x, 0f, b.min.z), new Vector3(b.min.x, 0f, b.max.z),
                                               new Vector3(b.max.x, 0f, b.min.z), new Vector3(b.max.x, 0f, b.max.z) })
            {
                ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(corner));
            }
            // Moves the bottom to 0.2 m above that ground, up or down. For example, ground 10.0
            // and bottom 9.5 gives a move of +0.7.
            go.transform.position += Vector3.up * (ground + 0.2f - b.min.y);

            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Copies the new pose into the rigidbody and stops it, so the physics step does
                // not undo the move or keep it rolling.
                rb.position = go.transform.position;
                rb.rotation = go.transform.rotation;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
            // Returned for the log as "laid down" or "already lying", with the bounds size.
            return (stood ? "laid down, " : "already lying, ") + b.size.ToString("F1");
        }

        /// <summary>
        /// Ask to glue <paramref name="piece"/> onto <paramref name="anchor"/>
        /// where it stands, and wait until the loose piece is gone.
        /// </summary>
        private static IEnumerator GlueOn(GameObject piece, ZDOID anchor, TestPilot.Check c)
        {
            // c may be null thanks to the ?. operator; the skip reason is recorded when it is not.
            if (piece == null || anchor == ZDOID.None) { c?.Put("glue_skipped", piece == null ? "no piece" : "no anchor"); yield break; }
            ZDOID id = Id(piece);
            Vector3 at = piece.transform.position;
            Quaternion turn = piece.transform.rotation;
            yield return new WaitForSeconds(1f);
            // LastSaid is cleared so any message read afterwards comes from this request.
            Contraptions.LastSaid = "";
            // The piece's current pose is passed for both pose pairs, so it is glued where it
            // stands.
            Contraptions.AskGlue(++_request, id, at, turn, at, turn, anchor);

            float waited = 0f;
            // Polls every 0.25 s, up to 5 s or 20 polls, until the loose piece's id no longer
            // resolves; it also stops if ZNetScene is gone.
            while (waited < 5f && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator GlueFloor(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 flat = me.transform.forward;
            flat.y = 0f;
            flat.Normalize();
            Quaternion turn = Quaternion.LookRotation(flat);

            // A two part body, and a loose floor on the ground near it, turned
            // 30 degrees off the body.
            Vector3 near = _spot + Vector3.up * 1.2f;
            GameObject first = Build("wood_floor", near, turn);
            // The second floor sits 2 m along the first's local x axis, and GlueOn then joins it
            // onto the first.
            GameObject second = Build("wood_floor", near + turn * new Vector3(2f, 0f, 0f), turn);
            if (!c.Expect(first != null && second != null, "no wood floor")) yield break;
            yield return GlueOn(second, Id(first), c);
            // The glued body is found as the contraption nearest the spot within 20 m, and it must
            // have exactly two parts.
            _body = Nearest(_spot);
            if (!c.Expect(_body != null && _body.Count == 2, "no two part body")) yield break;
            Rigidbody rb = _body.GetComponent<Rigidbody>();
            yield return new WaitForSeconds(2f);

            // The loose floor goes 4 m to the left and 3 m ahead in the turn's frame, 0.1 m above
            // the ground, and yawed 30 degrees off.
            GameObject loose = Build("wood_floor", Ground(_spot + turn * new Vector3(-4f, 0f, 3f), 0.1f), Quaternion.Euler(0f, turn.eulerAngles.y + 30f, 0f));
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(loose != null, "no loose floor")) yield break;

            Bounds solid = loose.GetComponentInChildren<Renderer>().bounds;
            // Offset from the floor's origin to its drawn centre; it is added to the aim so the
            // drawn centre, not the origin, arrives at next.
            Vector3 from = solid.center - loose.transform.position;

            // The body is held still while the floor is carried to a point
            // four metres along the body's side.
            Vector3 next = _body.transform.TransformPoint(new Vector3(4f, 0f, 0f));
            rb.isKinematic = true;
            Ultrahand.PilotHold = true;
            Ultrahand.PilotPoint = next + from;
            string grab = Ultrahand.Grab(me, loose);
            c.Put("grab", grab ?? "ok");
            if (!c.Expect(grab == null && Ultrahand.Held == loose, "the Ultrahand did not take the floor"))
            {
                Ultrahand.PilotHold = false;
                rb.isKinematic = false;
                yield break;
            }

            // A quarter turn on the body's own: the held floor should end up
            // square to it.
            Ultrahand.TurnBy(Mathf.DeltaAngle(loose.transform.eulerAngles.y,
                _body.transform.eulerAngles.y + 90f), 0f);
            yield return new WaitForSeconds(2f);
            float square = Mathf.Abs(Mathf.DeltaAngle(loose.transform.eulerAngles.y,
                _body.transform.eulerAngles.y + 90f));
            // Read while still held, before release, when the glue glow is expected.
            bool glows = Ultrahand.GlueReady;
            c.Put("square", PilotKit.F(square));
            c.Put("glows", glows);
            c.Put("gap", PilotKit.F(Vector3.Distance(loose.transform.position, next)));

            yield return Shot(c, "floor_held", next,
                _body.transform.eulerAngles.y + 160f, 5f, 1.2f, null, 1f);

            int before = _body.Count;
            ZDOID id = Id(loose);
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            // This release passes true where the earlier ones passed false, and the step then
            // waits for the loose floor to be taken into the body.
            Ultrahand.Release(me, true);
            float waited = 0f;
            // Waits up to 6 s for the loose floor's id to stop resolving, then a further second
            // before freeing the body.
            while (waited < 6f && ZNetScene.instance.FindInstance(id) != null)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1f);
            rb.isKinematic = false;

            c.Put("parts_before", before);
            c.Put("parts", _body.Count);
            c.Put("said", Ultrahand.LastSaid);
            yield return Shot(c, "floor_glued", _body.transform.position,
                _body.transform.eulerAngles.y + 200f, 6f, 1.5f, null, 1f);

            c.Expect(square < 5f, "the held floor did not turn square to the body");
            c.Expect(glows, "no glue glow next to the body");
            // Exactly one more part is expected; any other count fails.
            c.Expect(_body.Count == before + 1, "the floor did not glue onto the body");
        }

        // Rune Recall

        private static IEnumerator Recall(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_body != null, "no body to throw")) yield break;
            Rigidbody rb = _body.GetComponent<Rigidbody>();
            // Tracking starts before the throw, and two seconds pass so the start pose comes
            // before the throw.
            UltrahandTrail trail = Ultrahand.Track(_body.gameObject);
            yield return new WaitForSeconds(2f);
            Vector3 start = _body.transform.position;

            Vector3 away = _body.transform.position - me.transform.position;
            away.y = 0f;
            away.Normalize();
            // Throws 9 m/s straight away from the player and 5 m/s upward.
            rb.linearVelocity = away * 9f + Vector3.up * 5f;
            yield return new WaitForSeconds(2.5f);
            Vector3 landed = _body.transform.position;

            // Topped up so Rune Recall is not refused for stamina.
            PilotKit.Heal(me);
            string why = Ultrahand.Recall(me, _body.gameObject);
            c.Put("recall", why ?? "ok");
            yield return new WaitForSeconds(1.2f);

            yield return Shot(c, "recall_trail", _body.transform.position,
                me.transform.eulerAngles.y + 90f, 7f, 2f, null, 1f);

            float waited = 0f;
            // Polls up to 8 s while the trail reports it is rewinding; a null trail skips the
            // wait.
            while (waited < 8f && trail != null && trail.Rewinding)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
            Vector3 back = _body.transform.position;

            c.Put("thrown", PilotKit.F(Vector3.Distance(start, landed)));
            c.Put("rewound", PilotKit.F(Vector3.Distance(landed, back)));
            c.Put("left_from_start", PilotKit.F(Vector3.Distance(start, back)));
            c.Put("rewound_for", PilotKit.F(trail != null ? trail.RewoundFor : 0f));
            c.Put("kinematic_after", rb.isKinematic);

            c.Expect(Vector3.Distance(start, landed) > 2.2f, "the throw did not move the body 2.2 m");
            c.Expect(why == null, "Rune Recall refused: " + why);
            c.Expect(Vector3.Distance(landed, back) > 2f, "the body was not rewound by more than 2 m");
            // The rewind must end within 0.3 m of the pose the body had before the throw.
            c.Expect(Vector3.Distance(start, back) < 0.3f, "the rewind did not bring the body back where it was thrown from");
            // The body must not stay kinematic after the rewind.
            c.Expect(!rb.isKinematic, "the body stayed frozen after the rewind");
        }

        // Rune Ascend

        private static IEnumerator Ascend(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 flat = me.transform.forward;
            flat.y = 0f;
            flat.Normalize();

            // Fourteen metres back from the spot, away from the glued body.
            Vector3 stand = Ground(_spot - flat * 14f, 0.1f);
            MoveMe(stand);
            yield return new WaitForSeconds(1f);
            // Re-read after a second, because the player may settle after the move.
            stand = me.transform.position;

            Quaternion turn = Quaternion.LookRotation(flat);
            // The roof is two 2x2 stone floors 3.5 m above the feet, the second 2 m along the
            // turn's x axis.
            float roofY = stand.y + 3.5f;
            GameObject floor = Build("stone_floor_2x2", new Vector3(stand.x, roofY, stand.z), turn);
            GameObject other = Build("stone_floor_2x2", new Vector3(stand.x, roofY, stand.z) + turn * new Vector3(2f, 0f, 0f), turn);
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(floor != null && other != null, "no stone floor")) yield break;

            Vector3 to;
            string spotWhy;
            // Spot is queried before Ascend only to record where the climb should land, or why
            // there is no spot.
            bool found = Ultrahand.Spot(me, out to, out spotWhy);
            // The ascent counter before the call; exactly one more ascent is expected.
            int was = Ultrahand.Ascents;
            string why = Ultrahand.Ascend(me);
            yield return new WaitForSeconds(1.5f);

            float y = me.transform.position.y;
            c.Put("spot", found ? to.ToString("F1") : spotWhy);
            c.Put("ascend", why ?? "ok");
            c.Put("roof_y", PilotKit.F(roofY));
            c.Put("from_y", PilotKit.F(stand.y));
            c.Put("now_y", PilotKit.F(y));

            // Following the viking, so the roof it stands on is in the frame.
            yield return Shot(c, "ascend_on_roof", Vector3.zero,
                150f, 6f, 1.6f, me.transform, 1.1f);

            c.Expect(found, "no standing spot found above the roof");
            c.Expect(why == null && Ultrahand.Ascents == was + 1, "Rune Ascend did not move the viking: " + why);
            // Both must hold: over 2.5 m above the start and no lower than 0.3 m below the roof
            // height.
            c.Expect(y > stand.y + 2.5f && y > roofY - 0.3f, "the viking is not standing on top of the roof");

            // A second ascend straight away is refused, either as a wait or
            // as nothing above to reach.
            string again = Ultrahand.Ascend(me);
            c.Put("again", again ?? "ok");
            // Two refusal codes are accepted: one for waiting and one for having nothing above.
            c.Expect(again == "uh_ascend_wait" || again == "uh_ascend_open", "a second ascend straight away was not refused");

            // Puts the player 4 m forward from the start, 0.2 m above the ground.
            MoveMe(Ground(stand + flat * 4f, 0.2f));
            yield return new WaitForSeconds(1f);
        }

        // Rune Fuse

        private static IEnumerator Fuse(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            ItemDrop.ItemData sword = PilotKit.Give("SwordBronze", 1, 1);
            if (!c.Expect(sword != null, "no bronze sword")) yield break;
            // Damage before fusing; the fused sword is compared against it.
            float before = sword.GetDamage().GetTotalDamage();

            Vector3 forward = me.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // The trophy lies 2.6 m ahead, 0.3 m above the ground, with auto pickup off so it is
            // not picked up before it is fused.
            GameObject trophy = PilotKit.Spawn("TrophyBoar", Ground(me.transform.position + forward * 2.6f, 0.3f), 1);
            ItemDrop drop = trophy != null ? trophy.GetComponent<ItemDrop>() : null;
            if (!c.Expect(drop != null, "no boar trophy")) yield break;
            drop.m_autoPickup = false;
            Made.Add(trophy);
            yield return new WaitForSeconds(1.5f);

            string why = Ultrahand.Fuse(me, sword, drop);
            float waited = 0f;
            // Only a "uh_fuse_wait" answer is polled, every 0.25 s for up to 3 s, until the
            // sword's data gains MP_fuse. Two more frames follow before reading.
            while (why == "uh_fuse_wait" && waited < 3f && !sword.m_customData.ContainsKey("MP_fuse"))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return null;
            yield return null;

            int element, percent;
            bool fused = Ultrahand.Fused(sword, out element, out percent);
            float after = sword.GetDamage().GetTotalDamage();
            string tip = ItemDrop.ItemData.GetTooltip(sword, sword.m_quality, false, sword.m_worldLevel, -1, false);

            c.Put("fuse", why);
            c.Put("data", sword.m_customData.TryGetValue("MP_fuse", out string saved) ? saved : "none");
            c.Put("element", element);
            c.Put("percent", percent);
            c.Put("damage_before", PilotKit.F(before));
            c.Put("damage_after", PilotKit.F(after));
            c.Put("trophy_gone", trophy == null);
            c.Put("tip_has_fuse", tip.Contains("+" + percent + "%"));

            // The percent must be between 10 and 30 inclusive, and the element must pass
            // ValidElement.
            c.Expect(fused && percent >= 10 && percent <= 30 && UltrahandMath.ValidElement(element), "the sword's custom data has no fuse");
            // Must be over 5 percent more; for example, 100 before needs more than 105 after.
            c.Expect(after > before * 1.05f, "the fused sword does not hit harder");
            // Relies on Unity's overloaded null check, which reports a destroyed object as null.
            c.Expect(trophy == null, "the trophy was not used up");
            c.Expect(tip.Contains("+" + percent + "%"), "the tooltip does not show the fuse");

            // Fusing again with no trophy must remove the fuse and clear MP_fuse from the data.
            string again = Ultrahand.Fuse(me, sword, null);
            c.Put("unfuse", again);
            c.Expect(again == "uh_fuse_removed" && !sword.m_customData.ContainsKey("MP_fuse"), "fusing again did not take the fuse off");

            ItemDrop.ItemData bow = PilotKit.Give("Bow", 1, 1);
            string onBow = Ultrahand.Fuse(me, bow, null);
            c.Put("bow", onBow);
            // A bow must be refused with "uh_fuse_no_weapon".
            c.Expect(onBow == "uh_fuse_no_weapon", "a bow was taken as a melee weapon");
        }

        // Tidy up

        private static IEnumerator Done(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            // Steering is cleared and anything still held is released before objects are
            // destroyed.
            if (Ultrahand.Holding) Ultrahand.Release(me, false);

            // Works on a copy of Contraption.All, so the loop is not upset if destroying a body
            // changes the list. Only bodies within 150 m of the spot go.
            foreach (Contraption c2 in new List<Contraption>(Contraption.All))
            {
                if (c2 != null && Vector3.Distance(c2.transform.position, _spot) < 150f)
                    ZNetScene.instance.Destroy(c2.gameObject);
            }
            foreach (GameObject go in Made)
            {
                if (go != null) PilotKit.Remove(go);
            }
            Made.Clear();
            // Also removes wood_floor and stone_floor_2x2 pieces within 40 m of the spot that are
            // not in Made.
            foreach (Piece p in PilotKit.Near<Piece>(_spot, 40f))
            {
                string name = p != null ? Utils.GetPrefabName(p.gameObject) : "";
                if (name == "wood_floor" || name == "stone_floor_2x2") PilotKit.Remove(p.gameObject);
            }
            _body = null;
            _log = null;
            yield return new WaitForSeconds(1f);

            c.Put("shots", _shots);
            // The suite takes five shots, so at least four of the five must have landed on disk.
            c.Expect(_shots >= 4, "fewer than four shots landed");
        }
    }
}
