/*
 * Drives a player through riding dragons and a horse and records what each ride measured, as a
 * suite of coroutine checks. All runs the checks in a fixed order. Ready turns the features on and
 * clears the land around a home spot. Ride and Horse then spawn, saddle, mount and steer a
 * creature from that spot, and Report prints the summaries they collected. The cases share three
 * things: the creature in _whelp, the spot in _home and the summaries in Lines. Ready must
 * therefore run before any ride, and Report must run after them. Once the last check is done, All
 * puts the test inputs and settings back.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A grown dragon, not a cub: a mid, an elder or an ancient, with its own body and its own saddle.
    /// Ride it the whole way, walking, turning, taking off, turning in the air, hovering and landing, and
    /// check that the rider stays put the whole time and is let off again afterwards.
    ///
    /// When a walk on the ground comes up short, three probes show what holds it back: one with the
    /// body's own colliders off, one with the rider's collider ignored by the body, and one at a run.
    /// </summary>
    internal static class PilotGrownRide
    {
        /// <summary>
        /// The suite key. Register stores All under it, and every t.Run call passes it, so each
        /// check is filed under this suite.
        /// </summary>
        const string S = "grownride";
        /// <summary>
        /// Seconds of full forward input in the dragon's ground walk. The horse's failure messages
        /// quote it too, while its own loops count to a literal six seconds.
        /// </summary>
        const float DriveTime = 6f;
        /// <summary>
        /// Pass marks. GroundLeast is the metres a dragon must cover on the ground in DriveTime,
        /// and AirLeast is the metres a grown one must cover in the air. TurnDone is the degrees at
        /// which the turn stops early. FallSpare is the m/s allowed above the glide rate in the
        /// turn. HoverFloor is the height below which a grown dragon is climbed back up before the
        /// hover test.
        /// </summary>
        const float GroundLeast = 8f, AirLeast = 8f, TurnDone = 88f, FallSpare = 1f, HoverFloor = 6f;
        /// <summary>The longest wait for a saddle to be fitted to its body.</summary>
        const float FitLongest = 30f;
        /// <summary>
        /// GroundLane is the reach in metres of the lane sweep for the dragon's walk and the
        /// horse's walk. It also caps the stance wait in Ride at 40 seconds of half-second waits.
        /// HorseRunLane is the reach for the horse's run, the radius that Ready clears growth and
        /// stage objects out to, and the value Ride writes under the bond key.
        /// </summary>
        const float GroundLane = 40f, HorseRunLane = 80f;
        /// <summary>
        /// The creature of the current case. Each case and the final cleanup remove the one before
        /// it, so no more than one is kept track of at a time.
        /// </summary>
        static GameObject _whelp;
        /// <summary>
        /// Set once by Ready. Every case teleports the player back here and spawns its creature
        /// relative to it, so a case run without Ready starts from the zero vector.
        /// </summary>
        static Vector3 _home;
        /// <summary>
        /// One summary line per ride, added by Ride and Horse and printed by Report. All clears it
        /// first so that lines from an earlier run are not reported again.
        /// </summary>
        static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// The folder for still pictures. Ride creates it before the first picture is taken.
        /// </summary>
        const string ShotDir = "D:/CysaRa/renders/grownride-1115";

        internal static void Register()
        {
            // The suite is only known to TestPilot once this has run.
            TestPilot.Suites[S] = All;
        }

        static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // Emptied at the start so that Report sees only this run's rides.
            Lines.Clear();
            // Ready has to come first, since it records _home and every later case spawns around
            // it.
            yield return t.Run(S, "settings with raising on and open land", c => Ready(c), 150);
            // first a young one, so the cub path is known to still work, then every grown body
            yield return t.Run(S, "young dragon: walks, glides, turns, lands and lets the rider off", c => Ride(c, 3, -1, false), 220);
            // The number of grown bodies is taken from the first kind's pool. Each index is then
            // forced through ForcePool, and Ride maps it onto a kind by the remainder: with three
            // kinds, body 4 rides kind 1.
            int bodies = WhelpBodies.Pool(WildDragons.Kinds[0].Key).Count;
            for (int i = 0; i < bodies; i++)
            {
                // Each lambda keeps its own copy of the index, because a for loop's variable is
                // one variable shared across all iterations.
                int n = i;
                yield return t.Run(S, "grown body " + n + ": walks, takes off, flies, turns, hovers, lands and lets the rider off",
                    c => Ride(c, 4, n, false), 240);
            }
            yield return t.Run(S, "a horse walks and runs on flat ground", c => Horse(c), 200);
            // This runs last, after every ride has had the chance to add its line.
            yield return t.Run(S, "measured distances", c => Report(c), 20);

            // put everything back the way it was
            WhelpBodies.ForcePool = -1;
            Keys.TestButton = null;
            DragonRide.TestClimb = false;
            Player me = PilotKit.Me;
            if (me != null)
            {
                // The rider is let off first if a case ended while still seated, and god mode from
                // Ready is taken away.
                if (me.IsAttached()) { me.StopDoodadControl(); me.AttachStop(); }
                me.SetGodMode(false);
            }
            PilotKit.Remove(_whelp);
            _whelp = null;
            // Raising and riding are switched back off, each paired with a condition that reads
            // the flag back. Null is passed where the other calls pass a check.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, null);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On, null);
        }

        static IEnumerator Ready(TestPilot.Check c)
        {
            // Each server setting is paired with a condition that reads the feature back, and the
            // check c is handed along with it.
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragons grow stronger", true, () => DragonMight.On, c);
            yield return PilotKit.ServerCfg("6 - World", "Dragon growth speed", 1f, () => DragonRaise.SpeedSetting == 1f, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true, () => DragonRaise.On, c);
            // Horses are set through Cfg alone, with no read-back condition.
            PilotKit.Cfg("0 - Features", "Horses", true);
            WildDragons.Follow();
            TameDeer.Sync();
            Mounts.Apply();
            yield return PilotDev5.OnLand(c);
            Player me = PilotKit.Me;
            me.SetGodMode(true);
            // The home spot is taken after OnLand and after god mode is on, from where the player
            // then stands.
            _home = me.transform.position;
            // A 90 m circle is cleared around home. Growth and stage objects are cleared out to
            // HorseRunLane, the longest lane any case walks.
            PilotDev5.ClearAround(_home, 90f, me);
            // clear the way as far as the horse runs
            PilotDev5.ClearGrowth(_home, HorseRunLane);
            PilotDragonWire.ClearStage(_home, HorseRunLane);
            // A short pause before the states are read back and recorded.
            yield return new WaitForSeconds(2f);
            c.Put("raising", DragonRaise.On);
            c.Put("riding", WildDragonRide.On);
            c.Put("pack", WildDragonPack.On);
            c.Put("pool", string.Join(", ", Names()));
            // This fails if any one of raising, riding or mounts is still off. The next line fails
            // when the first kind has no grown bodies, since the loop in All would then ride none.
            c.Expect(DragonRaise.On && WildDragonRide.On && Mounts.Enabled, "raising, riding or mounts did not turn on");
            c.Expect(WhelpBodies.Pool(WildDragons.Kinds[0].Key).Count > 0, "the grown body pool is empty");
        }

        /// <summary>
        /// The names of the first kind's pool bodies, in pool order, for the "pool" entry.
        /// </summary>
        static List<string> Names()
        {
            var n = new List<string>();
            foreach (var b in WhelpBodies.Pool(WildDragons.Kinds[0].Key)) n.Add(b.Name);
            return n;
        }

        /// <summary>Put a thing under the cursor, as standing over it, so a key press aims at it.</summary>
        static void Hover(Player p, GameObject go)
        {
            // Writes the player's private m_hovering field through Harmony's Traverse, so that the
            // next use or item use is aimed at go.
            Traverse.Create(p).Field("m_hovering").SetValue(go);
        }

        /// <summary>The use key, on a saddle, a horse or a doodad: puts it under the cursor and presses use,
        /// so it does what it does when someone actually uses it.</summary>
        static void PressUse(Player p, GameObject go)
        {
            // The target is hovered first, and then the player's private Interact is called by
            // reflection with go and two false flags.
            Hover(p, go);
            Traverse.Create(p).Method("Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) }).GetValue(go, false, false);
        }

        /// <summary>A place a few steps off a creature's side, on whatever ground is there.</summary>
        static Vector3 Beside(GameObject go)
        {
            // The step out is the capsule radius scaled by the x of its lossy scale, plus 1.5 m. A
            // radius of 2 at scale 1.5 gives 3 + 1.5 = 4.5 m to the creature's right, and a
            // creature with no capsule gets 1 + 1.5 = 2.5 m.
            var col = go.GetComponent<Character>();
            var capsule = col != null ? col.GetCollider() as CapsuleCollider : null;
            float reach = (capsule != null ? capsule.radius * Mathf.Abs(capsule.transform.lossyScale.x) : 1f) + 1.5f;
            var spot = go.transform.position + go.transform.right * reach;
            // The height snaps to solid ground plus 0.2 m when ground is found. Otherwise the spot
            // keeps the creature's own height.
            if (ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000)) spot.y = h + 0.2f;
            return spot;
        }

        /// <summary>How far the sitting one's forward is turned off a body's, in degrees, across the ground.</summary>
        static float Yaw(Transform look, Transform body)
        {
            Vector3 a = look.forward, b = body.forward;
            // Both forwards are flattened. If either points almost straight up or down, it has no
            // heading, and 0 is returned.
            a.y = 0f; b.y = 0f;
            if (a.sqrMagnitude < 1e-4f || b.sqrMagnitude < 1e-4f) return 0f;
            // The angle is measured from the body to the look about world up, so it is positive
            // when the look turns to the body's right. A body facing +z with a look facing +x
            // gives +90.
            return Vector3.SignedAngle(b, a, Vector3.up);
        }

        /// <summary>How far the body is from here, across the ground, so a rise does not count as
        /// distance ridden.</summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            // The vertical difference is dropped: from (0,0,0) to (3,10,4) this gives 5.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Runs one whole ride. It spawns a whelp and sets its stage through its ZDO, then fits a
        /// saddle and checks where the saddle sits. After mounting, it walks the dragon (probing
        /// stalls when the walk is short), takes off, flies and turns, hovers when grown, lands and
        /// lets the rider off. A failed spawn, saddle or mount ends the case at once; the other
        /// checks only record a failure and go on.
        /// </summary>
        static IEnumerator Ride(TestPilot.Check c, int stage, int pool, bool rootSaddle)
        {
            Player p = PilotKit.Me;
            // Test inputs from an earlier case are cleared, so that no button or climb flag
            // carries over into this ride.
            Keys.TestButton = null;
            DragonRide.TestClimb = false;
            // get off whatever is ridden and back on the ground
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            PilotKit.Remove(_whelp);
            _whelp = null;
            // Back to home, half a metre up.
            p.TeleportTo(_home + Vector3.up * 0.5f, p.transform.rotation, false);
            yield return new WaitForSeconds(2f);
            PilotDev5.ClearAround(_home, 90f, p);
            // The forced body index is set before the spawn, so that the new whelp comes up with
            // that body.
            WhelpBodies.ForcePool = pool;
            // A pool of -1 rides kind 0, and any other pool rides pool modulo the number of kinds.
            var kind = WildDragons.Kinds[pool < 0 ? 0 : pool % WildDragons.Kinds.Length];
            _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(kind), _home + p.transform.forward * 14f, 1);
            if (!c.Expect(_whelp != null, "no whelp")) yield break;
            yield return new WaitForSeconds(2.5f);
            // Unity's == null is also true for a destroyed object, so this second check catches a
            // whelp removed during the wait.
            if (!c.Expect(_whelp != null, "the whelp was gone after spawning")) yield break;
            // Tames every tameable within 5 m of the whelp, not only the whelp itself.
            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return new WaitForSeconds(1.5f);

            var tame = _whelp.GetComponent<Tameable>();
            var body = _whelp.GetComponent<Character>();
            var znv = _whelp.GetComponent<ZNetView>();
            var stance = _whelp.GetComponent<WhelpBody>();
            var growth = _whelp.GetComponent<WhelpGrowth>();
            // The private ResetFeedingTimer is called by reflection.
            Traverse.Create(tame).Method("ResetFeedingTimer").GetValue();
            // put it at the start of the stage asked for, or fully grown
            var zdo = znv.GetZDO();
            float day = DragonRaise.DayLength;
            // A grown case gets the full GrowTime. Any other stage gets its start time plus 10 s,
            // so that StageOf reads that stage just after it begins.
            zdo.Set(DragonRaise.RaiseHash, stage >= 4 ? DragonRaise.GrowTime : DragonRaiseMath.StageStart(stage, day) + 10f);
            zdo.Set(DragonRaise.BondHash, HorseRunLane);
            zdo.Set(DragonRaise.FlightHash, 0f);

            // let the stance settle, and wait for the right body to turn up from the pool
            for (float s = 0f; s < GroundLane; s += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                // && binds tighter than ||, so the scale floor from ScaleOf is only checked for a
                // growth that wants a size. A whelp with no growth component counts as sized at
                // once.
                bool sized = growth == null || growth.Want <= 0f || Mathf.Abs(_whelp.transform.localScale.y - growth.Want) < 0.01f
                    && _whelp.transform.localScale.y > DragonRaiseMath.ScaleOf(stage) - 0.02f;
                // The stance counts as right when there is none, when it is inactive, or when its
                // Current is 2.
                bool right = stance == null || !stance.Active || stance.Current == 2;
                if (sized && right && DragonRaise.StageOf(zdo) == stage) break;
            }
            yield return new WaitForSeconds(1.5f);
            // The case label, for example "grown_<body name>_<kind key>". It names the failure
            // messages, the picture files and the summary line.
            string why = (stage >= 4 ? "grown" : "young") + "_" + (rootSaddle ? "root" : (stance != null && stance.BodyName.Length > 0 ? stance.BodyName : "body")) + "_" + kind.Key;
            c.Put("case", why);
            c.Put("stage", DragonRaise.StageOf(zdo));
            c.Put("scale", PilotKit.F(_whelp.transform.localScale.y));
            c.Put("body", stance != null ? WhelpBodies.NameOf(stance.Current) + " " + stance.BodyName + ", active " + stance.Active : "none");
            c.Expect(DragonRaise.StageOf(zdo) == stage, "the dragon is not at stage " + stage);

            // the saddle
            if (rootSaddle && stance != null) stance.enabled = false;
            // Beside is worked out twice, once for the spot and once for the facing. Both give the
            // same point unless the whelp moves between the two calls.
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);
            // an empty bag first, so the saddle used is the one given here
            PilotKit.ClearBag();
            ItemDrop.ItemData gear = PilotKit.Give("MP_SaddleDragon");
            if (!c.Expect(gear != null, "no dragon saddle item")) yield break;
            // The whelp is hovered first, so that UseItem puts the saddle on it.
            Hover(p, _whelp);
            p.UseItem(p.GetInventory(), gear, false);
            yield return new WaitForSeconds(2.5f);

            var sadle = tame.m_saddle;
            // The saddle only counts as on when the ZDO flag is set and the Tameable holds a
            // saddle object.
            bool put = zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled", put);
            if (!c.Expect(put && sadle != null, "the saddle did not go on")) yield break;
            PilotKit.ClearBag();

            yield return new WaitForSeconds(1f);
            c.Put("saddle_parent", sadle.transform.parent != null ? sadle.transform.parent.name : "none");
            var ai = _whelp.GetComponent<MonsterAI>();
            var look = sadle.transform.Find("look");
            // The AI is switched off during the fit and the pictures so that the body stays in
            // place. It comes back on before mounting.
            if (ai != null) ai.enabled = false;
            // wait for the saddle to be fitted to this body
            bool fit = stance == null || !stance.Active;
            float waited = 0f;
            for (; waited < FitLongest && !fit; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                fit = WhelpBodies.SaddleFits.TryGetValue(stance.SaddleKey, out var measured) && !measured.Rough;
            }
            // A rough entry is reported on its own line, so the report tells a rough fit apart
            // from no fit at all.
            c.Put("saddle_fit_rough", stance != null && WhelpBodies.SaddleFits.TryGetValue(stance.SaddleKey, out var rough) && rough.Rough);
            c.Put("saddle_fitted", fit);
            c.Put("saddle_fit_wait_s", PilotKit.F(waited));
            c.Expect(fit, "the saddle was never fitted to the " + (stance != null ? stance.SaddleKey : "body"));
            yield return new WaitForSeconds(0.5f);
            // glances over two seconds rather than one, averaged, since the body keeps moving under it
            float offside = 0f, yaw = 0f, tilt = 0f;
            int seen = 0;
            // Ten samples, 0.2 s apart. Offside and yaw are averaged, but only over samples whose
            // offside could be read, while tilt keeps the worst angle. Tilt is the angle between
            // the look's up and the body's up once the body is turned by its BodyLean.
            for (float w = 0f; w < 2f; w += 0.2f)
            {
                float o = look != null ? WhelpBodies.Offside(_whelp.transform, look) : float.NaN;
                if (!float.IsNaN(o))
                {
                    offside += o;
                    yaw += Yaw(look, _whelp.transform);
                    tilt = Mathf.Max(tilt, Vector3.Angle(look.up, _whelp.transform.rotation * (stance != null ? stance.BodyLean : Quaternion.identity) * Vector3.up));
                    seen++;
                }
                yield return new WaitForSeconds(0.2f);
            }
            // With no readable sample both averages stay NaN. The two checks below then fail and
            // report an unknown amount.
            float offStanding = seen > 0 ? offside / seen : float.NaN;
            float yawStanding = seen > 0 ? yaw / seen : float.NaN;
            float gap = look != null ? WhelpBodies.BackGap(_whelp.transform, look) : float.NaN;
            c.Put("saddle_offside_standing_m", float.IsNaN(offStanding) ? "none" : PilotKit.F(offStanding));
            c.Put("saddle_yaw_standing_deg", float.IsNaN(yawStanding) ? "none" : PilotKit.F(yawStanding));
            c.Put("saddle_tilt_standing_deg", PilotKit.F(tilt));
            c.Put("saddle_gap_to_back_m", float.IsNaN(gap) ? "none" : PilotKit.F(gap));
            // The allowance is 0.03 m times the scale, never less than 0.03 m. A scale of 2.5
            // allows 0.075 m; a scale of 0.6 still allows 0.03 m.
            float limit = 0.03f * Mathf.Max(1f, Mathf.Abs(_whelp.transform.localScale.y));
            c.Expect(!float.IsNaN(offStanding) && Mathf.Abs(offStanding) < limit,
                "the saddle sits " + (float.IsNaN(offStanding) ? "an unknown distance" : PilotKit.F(offStanding) + " m") + " off the middle of the back");
            // The saddle may be turned against the body by less than 3 degrees.
            c.Expect(!float.IsNaN(yawStanding) && Mathf.Abs(yawStanding) < 3f,
                "the saddle is turned " + (float.IsNaN(yawStanding) ? "an unknown angle" : PilotKit.F(yawStanding) + " degrees") + " against the body");
            Directory.CreateDirectory(ShotDir);
            // settled and still: from above, in front and behind
            float k = Mathf.Max(3f, 4f * Mathf.Abs(_whelp.transform.localScale.y));
            // Pictures aim at the saddle's look point, or at k above the whelp when the saddle has
            // none.
            Vector3 sit = look != null ? look.position : _whelp.transform.position + Vector3.up * k;
            float yawDeg = _whelp.transform.eulerAngles.y;
            // Three pictures are taken against the body's heading: from above and from behind,
            // both at +180 degrees, and from the front at the heading itself. Each is saved under
            // the case label.
            yield return PilotSoak.Vista("grownride_top_" + why, sit, yawDeg + 180f, k * 0.1f, k * 2.2f, c, null, 0f,
                ShotDir + "/" + why + "_top.png");
            yield return PilotSoak.Vista("grownride_front_" + why, sit, yawDeg, k * 3f, k * 0.4f, c, null, 0f,
                ShotDir + "/" + why + "_front.png");
            yield return PilotSoak.Vista("grownride_behind_" + why, sit, yawDeg + 180f, k * 2.2f, k * 0.5f, c, null, 0f,
                ShotDir + "/" + why + "_behind.png");

            // mounting
            if (ai != null) ai.enabled = true;
            // The player is moved again, since the body may have shifted while the pictures were
            // taken.
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);
            // the saddle that got put on, read again
            sadle = tame.m_saddle;

            // The distance to the attach point against the use range, together with the saddle's
            // visibility, user and validity. These explain a failed use below.
            c.Put("mount_reach", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)) + " of " + PilotKit.F(sadle.m_maxUseRange) + " m, saddle shown " + sadle.gameObject.activeInHierarchy + ", user " + Traverse.Create(sadle).Method("GetUser").GetValue() + ", valid " + sadle.HaveValidUser());
            // The real use key is tried first. TryRide is only the fallback, and when it is needed
            // more diagnostics are recorded.
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2.5f);
            c.Put("seated_by_use_key", p.IsAttached());
            if (!p.IsAttached())
            {
                bool ride = Mounts.TryRide(p, tame, out var said);
                c.Put("ride_said", ride + " " + said);
                yield return new WaitForSeconds(2.5f);
                c.Put("mount_reach_again", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)) + " of " + PilotKit.F(sadle.m_maxUseRange) + " m, attached " + p.IsAttached() + ", controller " + (p.GetDoodadController() != null ? p.GetDoodadController().GetType().Name : "none") + ", user " + Traverse.Create(sadle).Method("GetUser").GetValue() + ", me " + p.GetZDOID().UserID + ", tamed " + body.IsTamed() + ", hover " + sadle.GetHoverText().Replace('\n', ' '));
            }
            // Being attached is not enough: the doodad controller has to be this very saddle.
            bool seated = p.IsAttached() && p.GetDoodadController() as Sadle == sadle;
            c.Put("seated", seated);
            if (!c.Expect(seated, "the rider could not get on")) yield break;
            yield return new WaitForSeconds(1f);

            // the seat has to be within the use range, or the rider could never have climbed on
            float reach = MountSize.SeatReach(sadle);
            c.Put("seat_from_saddle_origin_m", PilotKit.F(reach));
            c.Put("use_range_m", PilotKit.F(sadle.m_maxUseRange));
            c.Put("rider_valid", sadle.HaveValidUser());
            c.Expect(sadle.m_maxUseRange > reach, "the use range " + PilotKit.F(sadle.m_maxUseRange) + " m is shorter than the seat is from the saddle " + PilotKit.F(reach) + " m");

            Vector3 ahead = _whelp.transform.forward;
            ahead.y = 0f;
            // The body's forward is flattened. When it has almost no horizontal part, world
            // forward is used instead.
            ahead = ahead.sqrMagnitude > 1e-3f ? ahead.normalized : Vector3.forward;
            // aim at the clearest way, the same aim the horse below uses
            ahead = Lane(_whelp, ahead, GroundLane, out string put1);
            c.Put("ground_lane", put1);
            int frames = 0, valid = 0;
            var at = _whelp.transform.position;
            string stall = "none";
            // Full forward input with the look set every frame for DriveTime seconds. Counting
            // frames against the frames with a valid user shows whether the rider was dropped as a
            // user partway through.
            for (float w = 0f; w < DriveTime; w += Time.deltaTime)
            {
                p.SetLookDir(ahead);
                p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, false, false, false);
                frames++;
                if (sadle.HaveValidUser()) valid++;
                // the body's velocity, not where the sampled point has got to
                if (w > 1.5f && stall == "none" && body.GetVelocity().magnitude < 0.5f)
                    stall = Why(body, sadle, w);
                yield return null;
            }
            float walked = Flat(_whelp.transform.position, at);
            c.Put("ground_stall", stall);
            c.Put("colliders", Parts(body));

            // a short walk: find out what holds it back
            if (walked < GroundLeast)
            {
                // with the body's own colliders off, all but the main capsule and the saddle's
                var off = new List<Collider>();
                foreach (var part in _whelp.GetComponentsInChildren<Collider>())
                {
                    // Colliders are switched off only when they are not the main collider, not
                    // triggers, already enabled and not under a saddle. They are kept in off so
                    // that exactly these are switched back on.
                    if (part != body.GetCollider() && !part.isTrigger && part.enabled && part.GetComponentInParent<Sadle>() == null)
                    {
                        part.enabled = false;
                        off.Add(part);
                    }
                }
                Vector3 probeAt = _whelp.transform.position;
                for (float w = 0f; w < 3f; w += Time.deltaTime)
                {
                    p.SetLookDir(ahead);
                    p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                }
                c.Put("probe_without_body_colliders", PilotKit.F(Flat(_whelp.transform.position, probeAt)) + " m in 3 s with " + off.Count + " off");
                // Destroyed colliders are skipped when the body's colliders are restored.
                foreach (var part in off)
                    if (part != null) part.enabled = true;

                // with the rider's collider ignored by the whole body
                Collider riderCol = p.GetCollider();
                // The list is copied before the loop, and Physics.IgnoreCollision is set between
                // the rider's collider and every collider on the whelp.
                foreach (var part in new List<Collider>(_whelp.GetComponentsInChildren<Collider>()))
                {
                    if (riderCol != null && part != null) Physics.IgnoreCollision(riderCol, part, true);
                }
                probeAt = _whelp.transform.position;
                for (float w = 0f; w < 3f; w += Time.deltaTime)
                {
                    p.SetLookDir(ahead);
                    p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                }
                c.Put("probe_rider_ignored", PilotKit.F(Flat(_whelp.transform.position, probeAt)) + " m in 3 s");

                // at a run
                var rb = _whelp.GetComponent<Rigidbody>();
                float mass = rb != null ? rb.mass : 0f;
                probeAt = _whelp.transform.position;
                for (float w = 0f; w < 3f; w += Time.deltaTime)
                {
                    // The same forward input, with the flag the flight loops also set. The body's
                    // mass is recorded alongside the distance.
                    p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, true, false, false);
                    p.SetLookDir(ahead);
                    yield return null;
                }
                c.Put("probe_run", PilotKit.F(Flat(_whelp.transform.position, probeAt)) + " m in 3 s, mass " + PilotKit.F(mass));
            }

            c.Put("ground_metres", PilotKit.F(walked));
            c.Put("ground_rider_valid", valid + " of " + frames + " frames");
            c.Put("ground_seated", p.IsAttached());
            // This comes after the probes, so a short walk still leaves their distances in the
            // report before the failure is recorded.
            c.Expect(walked >= GroundLeast, why + " walked only " + PilotKit.F(walked) + " m in " + DriveTime + " s");

            // Twenty frames of no input to bring the body to a stop before the takeoff.
            for (int i = 0; i < 20; i++)
            {
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            var dragon = _whelp.GetComponent<DragonRide>();
            bool grown = stage >= 4;
            // a young one only climbs a little, so lift it clear of anything in the way first
            if (!grown)
            {
                // The young one is moved 25 m straight up through both the transform and the
                // rigidbody, with its velocity zeroed, so that its small climb starts in open air.
                var grab = _whelp.GetComponent<Rigidbody>();
                Vector3 clear = _whelp.transform.position + Vector3.up * 25f;
                _whelp.transform.position = clear;
                if (grab != null) { grab.position = clear; grab.linearVelocity = Vector3.zero; }
            }
            // Jump is held through the test button during the takeoff. It is cleared straight
            // after so that it does not leak into the flight.
            Keys.TestButton = "Jump";
            float before = 0f;
            bool flew = false;
            // A grown one gets up to 14 s and stops once it has flown and is higher than 17 m. A
            // young one gets 1.5 s. flew stays true once any frame saw it flying, even if it came
            // down again.
            for (float w = 0f; w < (grown ? 14f : 1.5f); w += Time.deltaTime)
            {
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                before = dragon != null ? dragon.Height : 0f;
                flew |= body.IsFlying();
                if (grown && flew && before > 17f) break;
                yield return null;
            }
            Keys.TestButton = null;
            c.Put("air_flying", body.IsFlying());
            c.Put("air_height_start", PilotKit.F(before));
            // A dragon that never flew gets a short summary line, and the rest of the ride is
            // skipped.
            if (!c.Expect(body.IsFlying(), why + " did not take to the air"))
            {
                Lines.Add(why + ": ground " + PilotKit.F(walked) + " m, air none, seat " + PilotKit.F(reach) + " m, range " + PilotKit.F(sadle.m_maxUseRange) + " m, scale " + PilotKit.F(_whelp.transform.localScale.y));
                yield break;
            }
            // fly on, heading back toward home
            Vector3 home = _home - _whelp.transform.position;
            home.y = 0;
            if (home.magnitude > 5f) ahead = home.normalized;
            frames = 0; valid = 0; at = _whelp.transform.position;
            // A grown flight lasts 6 s and a young one 3 s. height ends up holding the seconds
            // actually flown, which air_metres reports. The first saddle sample is due at 0.5 s.
            float airTime = grown ? 6f : 3f, height = 0f, offsideFly = 0f, yawFly = 0f, nextSaddle = 0.5f;
            bool icon = false;
            for (float w = 0f; w < airTime && body.IsFlying(); w += Time.deltaTime)
            {
                p.SetLookDir(ahead);
                p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, true, false, false);
                frames++;
                if (sadle.HaveValidUser()) valid++;
                height = w;
                // From 0.5 s on, the saddle is sampled every 0.4 s, keeping the largest offside
                // and the largest yaw.
                if (w >= nextSaddle && look != null)
                {
                    nextSaddle = w + 0.4f;
                    float o = WhelpBodies.Offside(_whelp.transform, look);
                    if (!float.IsNaN(o)) offsideFly = Mathf.Max(offsideFly, Mathf.Abs(o));
                    yawFly = Mathf.Max(yawFly, Mathf.Abs(Yaw(look, _whelp.transform)));
                }
                // One picture, halfway through the flight, following the saddle's look or the
                // whelp. The loop pauses while it is taken, and w only advances by the frame's
                // delta time, so the picture's time is not counted as air time.
                if (!icon && w > airTime * 0.5f)
                {
                    icon = true;
                    float bx = Mathf.Max(3f, 4f * Mathf.Abs(_whelp.transform.localScale.y));
                    yield return PilotSoak.Vista("grownride_flight_" + why, Vector3.zero, 180f, bx * 1.6f, bx * 0.5f, c,
                        look != null ? look : _whelp.transform, 1f,
                        ShotDir + "/" + why + "_flight_behind.png");
                }
                yield return null;
            }
            float flown = Flat(_whelp.transform.position, at);
            c.Put("air_metres", PilotKit.F(flown) + " in " + PilotKit.F(height) + " s");
            c.Put("air_rider_valid", valid + " of " + frames + " frames");
            c.Put("air_height_end", PilotKit.F(dragon != null ? dragon.Height : 0f));
            c.Put("air_seated", p.IsAttached());
            c.Put("fly_speed", PilotKit.F(body.m_flySlowSpeed) + " / " + PilotKit.F(body.m_flyFastSpeed));
            // A grown dragon must cover AirLeast metres and a young one 4 m.
            c.Expect(flown >= (grown ? AirLeast : 4f), why + " moved only " + PilotKit.F(flown) + " m in the air");
            c.Expect(p.IsAttached(), "the rider fell off in the air");

            // turn, watching for a roll and for the lift
            float start = _whelp.transform.eulerAngles.y, diff = 0f, bank = 0f, pitch = 0f, turnHeight0 = dragon != null ? dragon.Height : 0f, fallFast = 0f, turnAt = 0f;
            // The turn aims 90 degrees to the right of the heading.
            Vector3 fwd = Quaternion.Euler(0f, 90f, 0f) * ahead;
            int tired = 0, held = 0;
            // Up to 4 s for a grown dragon and 2 s for a young one. The turn ends early when the
            // dragon stops flying or has turned TurnDone degrees.
            for (float w = 0f; w < (grown ? 4f : 2f) && body.IsFlying() && diff < TurnDone; w += Time.deltaTime)
            {
                p.SetLookDir(fwd);
                p.SetControls(new Vector3(0, 0, 1f), false, false, false, false, false, false, false, false, true, false, false);
                turnAt = w;
                // The most negative vertical speed, so it records the fastest fall.
                fallFast = Mathf.Min(fallFast, body.GetVelocity().y);
                if (dragon != null)
                {
                    bank = Mathf.Max(bank, Mathf.Abs(dragon.Roll));
                    pitch = Mathf.Max(pitch, Mathf.Abs(dragon.Pitch));
                    if (dragon.Tired) tired++;
                    if (dragon.Held) held++;
                }
                // DeltaAngle handles the wrap at 360: starting at 350 and now at 20 gives 30.
                diff = Mathf.Abs(Mathf.DeltaAngle(start, _whelp.transform.eulerAngles.y));
                // nextSaddle stays on the flight's clock, so airTime is taken off it here. If the
                // flight ended with nextSaddle at 6.1 and airTime at 6, sampling starts at 0.1 s,
                // then 0.5 s, then 0.9 s.
                if (w >= nextSaddle - airTime && look != null)
                {
                    nextSaddle = airTime + w + 0.4f;
                    float o = WhelpBodies.Offside(_whelp.transform, look);
                    if (!float.IsNaN(o)) offsideFly = Mathf.Max(offsideFly, Mathf.Abs(o));
                }
                yield return null;
            }
            c.Put("saddle_offside_flying_max_m", PilotKit.F(offsideFly));
            c.Put("saddle_yaw_flying_max_deg", PilotKit.F(yawFly));
            // an allowance of 0.15 times the body's size
            float allowed = 0.15f * Mathf.Abs(_whelp.transform.localScale.y);
            c.Put("saddle_offside_flying_limit_m", PilotKit.F(allowed));
            c.Expect(offsideFly < allowed,
                "the saddle slid " + PilotKit.F(offsideFly) + " m off the middle of the back in flight");
            c.Put("turn_degrees", PilotKit.F(diff));
            c.Put("turn_bank_max", PilotKit.F(bank));
            c.Put("pitch_max", PilotKit.F(pitch));
            // falling faster than its glide in the turn is a drop, so a grown one is held to its glide
            float glide = (grown ? 0.12f : 0.25f) * Mathf.Max(body.m_flyFastSpeed, body.m_flySlowSpeed);
            c.Put("turn_height", PilotKit.F(turnHeight0) + " to " + PilotKit.F(dragon != null ? dragon.Height : 0f) + " m in " + PilotKit.F(turnAt) + " s, flying " + body.IsFlying());
            c.Put("turn_fall_fastest_mps", PilotKit.F(-fallFast) + ", glide " + PilotKit.F(glide));
            c.Put("turn_frames_tired_held", tired + ", " + held);
            c.Put("stamina_after_turn", PilotKit.F(sadle.GetStamina()) + " of " + PilotKit.F(sadle.GetMaxStamina()));
            // Any dragon must turn more than 30 degrees, even one whose turn was cut short.
            c.Expect(diff > 30f, why + " turned only " + PilotKit.F(diff) + " degrees in the air");
            c.Expect(!grown || -fallFast <= glide + FallSpare, why + " fell at " + PilotKit.F(-fallFast) + " m/s in the turn, faster than its glide of " + PilotKit.F(glide) + " m/s");

            // let it settle, and hold its height; climb back up first if it has got too low
            string hover = "none";
            // A grown dragon below HoverFloor holds Jump for up to 8 s, until it is HoverFloor + 4
            // m up or stops flying.
            if (grown && body.IsFlying() && dragon != null && dragon.Height < HoverFloor)
            {
                float wasHigh = dragon.Height;
                Keys.TestButton = "Jump";
                for (float w = 0f; w < 8f && body.IsFlying() && dragon.Height < HoverFloor + 4f; w += Time.deltaTime)
                {
                    p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                    yield return null;
                }
                Keys.TestButton = null;
                c.Put("hover_reclimb", PilotKit.F(wasHigh) + " to " + PilotKit.F(dragon.Height) + " m");
            }
            if (grown && body.IsFlying())
            {
                // Ten frames of backward input, then 2.5 s before the first height reading.
                for (int i = 0; i < 10; i++)
                {
                    p.SetControls(new Vector3(0, 0, -1f), false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                }
                yield return new WaitForSeconds(2.5f);
                bool stillFlying = body.IsFlying();
                float from = dragon != null ? dragon.Height : 0f;
                // A dragon already down is reported with the ground it last stood on.
                c.Put("hover_start", "flying " + stillFlying + " at " + PilotKit.F(from) + " m, at " + _whelp.transform.position.ToString("F0") + (stillFlying ? "" : ", came down on " + Under(body)) + ", held " + (dragon != null && dragon.Held) + ", tired " + (dragon != null && dragon.Tired));
                yield return new WaitForSeconds(3f);
                float after = dragon != null ? dragon.Height : 0f;
                Vector3 drift = body.GetVelocity();
                // The hover figure is the change in height over 3 s and the speed across the
                // ground at the end.
                hover = PilotKit.F(after - from) + " m in 3 s at " + PilotKit.F(new Vector2(drift.x, drift.z).magnitude) + " m/s";
                c.Put("hover", hover);
                // a dragon already on the ground here could not be held there, so that is called out
                if (!stillFlying)
                    c.Expect(false, why + " was already down before the hover check, after the turn at " + PilotKit.F(from) + " m (" + hover + ")");
                else
                    c.Expect(body.IsFlying() && Mathf.Abs(after - from) < 3f, why + " could not hover (" + hover + ")");
            }

            // bring it down, and check the rider was taken down with it
            Keys.TestButton = "Crouch";
            for (float w = 0f; w < 20f && body.IsFlying(); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            Keys.TestButton = null;
            bool grounded = !body.IsFlying();
            c.Put("landed", grounded);
            c.Put("seated_after_landing", p.IsAttached());
            c.Expect(grounded, why + " did not land");
            c.Expect(p.IsAttached(), "the rider fell off landing");
            yield return new WaitForSeconds(1f);

            p.StopDoodadControl();
            p.AttachStop();
            yield return new WaitForSeconds(2f);
            // The ground height is the solid height under the player when found. Otherwise it is
            // the player's own height, which gives an offset of 0.
            float ground = p.transform.position.y;
            if (ZoneSystem.instance.GetSolidHeight(p.transform.position, out float h1, 1000)) ground = h1;
            float above = p.transform.position.y - ground;
            c.Put("off", !p.IsAttached());
            c.Put("rider_above_ground", PilotKit.F(above));
            c.Expect(!p.IsAttached(), "the rider could not get off");
            // The player's height above the ground after getting off has to be between -0.5 m and
            // 2.5 m.
            c.Expect(above > -0.5f && above < 2.5f, "the rider is " + PilotKit.F(above) + " m from the ground after getting off");

            // The full summary, with NaN readings included as they are.
            Lines.Add(why + ": ground " + PilotKit.F(walked) + " m, air " + PilotKit.F(flown) + " m, turn " + PilotKit.F(diff) + " deg, bank " + PilotKit.F(bank) + " deg, hover " + hover + ", landed " + grounded + ", off at " + PilotKit.F(above) + " m, saddle off middle " + PilotKit.F(offStanding) + " m standing and " + PilotKit.F(offsideFly) + " m flying, yaw " + PilotKit.F(yawStanding) + " deg, seat " + PilotKit.F(reach) + " m, range " + PilotKit.F(sadle.m_maxUseRange) + " m, scale " + PilotKit.F(_whelp.transform.localScale.y));
        }

        /// <summary>
        /// The same spawn, saddle and mount steps as Ride, with a horse spawned 6 m ahead and tamed
        /// through the private Tame. It then drives a walk and a run of 6 s each, and a failed
        /// spawn, saddle or mount ends the case.
        /// </summary>
        static IEnumerator Horse(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            PilotKit.Remove(_whelp);
            _whelp = null;
            p.TeleportTo(_home + Vector3.up * 0.5f, p.transform.rotation, false);
            yield return new WaitForSeconds(2f);
            PilotDev5.ClearAround(_home, 90f, p);
            _whelp = PilotKit.Spawn("MP_Horse", _home + p.transform.forward * 6f, 1);
            if (!c.Expect(_whelp != null, "no horse")) yield break;
            yield return new WaitForSeconds(2f);
            var tame = _whelp.GetComponent<Tameable>();
            var body = _whelp.GetComponent<Character>();
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);
            PilotKit.ClearBag();
            ItemDrop.ItemData gear = PilotKit.Give("MP_SaddleHorse");
            Hover(p, _whelp);
            p.UseItem(p.GetInventory(), gear, false);
            yield return new WaitForSeconds(1.5f);
            var sadle = tame.m_saddle;
            // Here too the saddle must be held by the Tameable and flagged in the ZDO.
            if (!c.Expect(sadle != null && _whelp.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false), "the horse saddle did not go on")) yield break;
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2f);
            if (!p.IsAttached())
            {
                // The fallback's message is thrown away; only the attached check below decides.
                Mounts.TryRide(p, tame, out _);
                yield return new WaitForSeconds(2f);
            }
            if (!c.Expect(p.IsAttached(), "could not get on the horse")) yield break;
            c.Put("seat_from_saddle_origin_m", PilotKit.F(MountSize.SeatReach(sadle)));
            c.Put("use_range_m", PilotKit.F(sadle.m_maxUseRange));
            float walked = 0f, ran = 0f;
            // a walk, then a run, each in a lane of its own length
            foreach (bool run in new[] { false, true })
            {
                Vector3 ahead = _whelp.transform.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 1e-3f ? ahead.normalized : Vector3.forward;
                Vector3 aheadSaid = Lane(_whelp, ahead, run ? HorseRunLane : GroundLane, out string put);
                c.Put((run ? "run" : "walk") + "_lane", put);
                Vector3 start = _whelp.transform.position;
                int frames = 0, valid = 0, ground = 0, still = 0;
                string stall = "none";
                for (float w = 0f; w < 6f; w += Time.deltaTime)
                {
                    p.SetLookDir(aheadSaid);
                    p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, run, false, false);
                    frames++;
                    valid += sadle.HaveValidUser() ? 1 : 0;
                    ground += body.IsOnGround() ? 1 : 0;
                    // After the first second, every frame slower than 0.5 m/s counts as still, and
                    // only the first is recorded in detail.
                    if (w > 1.0f && body.GetVelocity().magnitude < 0.5f)
                    {
                        still++;
                        if (stall == "none")
                            stall = "at " + PilotKit.F(w) + " s, rider valid " + sadle.HaveValidUser() + ", on ground " + body.IsOnGround() + ", saddle speed " + Traverse.Create(sadle).Field("m_speed").GetValue() + ", control " + Traverse.Create(sadle).Field("m_controlDir").GetValue<Vector3>().ToString("F2") + ", move " + body.GetMoveDir().ToString("F2") + ", stamina " + PilotKit.F(sadle.GetStamina()) + ", at " + _whelp.transform.position.ToString("F1");
                    }
                    yield return null;
                }
                float metres = Flat(_whelp.transform.position, start);
                string kind = run ? "run" : "walk";
                c.Put(kind + "_metres", PilotKit.F(metres));
                c.Put(kind + "_rider_valid", valid + " of " + frames);
                c.Put(kind + "_on_ground", ground + " of " + frames);
                c.Put(kind + "_still_frames", still);
                c.Put(kind + "_first_stall", stall);
                if (run) ran = metres; else walked = metres;
                // Twenty frames of backward input and a second's wait between the walk and the
                // run.
                for (int i = 0; i < 20; i++)
                {
                    p.SetControls(new Vector3(0f, 0f, -1f), false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                }
                yield return new WaitForSeconds(1f);
            }
            // The walk has to pass 10 m and the run 20 m.
            c.Expect(walked > 10f, "the horse walked only " + PilotKit.F(walked) + " m in " + DriveTime + " s");
            c.Expect(ran > 20f, "the horse ran only " + PilotKit.F(ran) + " m in " + DriveTime + " s");
            Lines.Add("horse: walk " + PilotKit.F(walked) + " m, run " + PilotKit.F(ran) + " m in " + DriveTime + " s");
            p.StopDoodadControl();
            p.AttachStop();
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>The way to walk: straight ahead while it is clear, and otherwise the sweep that stays
        /// open the furthest, fanning out 22.5 degrees at a time to either side in turn.</summary>
        static Vector3 Lane(GameObject go, Vector3 ahead, float reach, out string said)
        {
            // The sweep sphere's radius is the scaled capsule radius, clamped between 0.5 m and
            // 2.5 m. The sweep starts that radius plus 0.5 m above the creature's position.
            var col = go.GetComponent<Character>();
            var capsule = col != null ? col.GetCollider() as CapsuleCollider : null;
            float spot = Mathf.Clamp(capsule != null ? capsule.radius * Mathf.Abs(capsule.transform.lossyScale.x) : 1f, 0.5f, 2.5f);
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            Vector3 eyes = go.transform.position + Vector3.up * (spot + 0.5f);
            Vector3 best = ahead;
            float bestGap = -1f, bestAngle = 0f;
            string hit = "";
            for (int step = 0; step < 16; step++)
            {
                // Integer division gives the order 0, -22.5, +22.5, -45, +45 and so on. The last
                // of the 16 steps is -180, so the fan covers the whole circle.
                float angle = (step + 1) / 2 * 22.5f * (step % 2 == 0 ? 1f : -1f);
                Vector3 lane = Quaternion.Euler(0f, angle, 0f) * ahead;
                // every collider along the sweep, not just the first, and the nearest one counts
                float open = reach;
                string where = "";
                foreach (var hitRay in Physics.SphereCastAll(eyes, spot, lane, reach, solid, QueryTriggerInteraction.Ignore))
                {
                    // Hits on the creature itself or on the player are ignored.
                    if (hitRay.collider == null || hitRay.collider.transform.IsChildOf(go.transform)) continue;
                    if (PilotKit.Me != null && hitRay.collider.transform.IsChildOf(PilotKit.Me.transform)) continue;
                    // a sweep starting inside something only counts it when heading toward it
                    if (hitRay.distance <= 0f)
                    {
                        // A sweep that starts inside a collider reports a distance of 0. Such a
                        // hit only blocks the lane when the collider's centre lies ahead along it
                        // on the ground plane.
                        Vector3 out0 = hitRay.collider.bounds.center - eyes;
                        out0.y = 0f;
                        if (Vector3.Dot(out0, lane) <= 0f) continue;
                    }
                    // The nearest hit wins, so open ends as the clear distance along this lane.
                    if (hitRay.distance >= open) continue;
                    open = hitRay.distance;
                    where = hitRay.collider.name + "/" + LayerMask.LayerToName(hitRay.collider.gameObject.layer);
                }
                // Only the straight-ahead step records what blocked it.
                if (step == 0 && where.Length > 0) hit = where + " at " + PilotKit.F(open) + " m";
                // A lane has to beat the best so far by more than 0.01 m. Ties keep the earlier
                // lane, the one closer to straight ahead, and step 0 always takes the lead from
                // -1.
                if (open > bestGap + 0.01f)
                {
                    bestGap = open;
                    best = lane;
                    bestAngle = angle;
                }
                // The search stops at the first fully open lane.
                if (open >= reach) break;
            }
            said = "turned " + PilotKit.F(bestAngle) + " deg, clear for " + PilotKit.F(bestGap) + " of " + PilotKit.F(reach) + " m" + (hit.Length > 0 ? ", straight ahead blocked by " + hit : "");
            return best;
        }

        /// <summary>What the body last stood on.</summary>
        static string Under(Character body)
        {
            // The collider the body last stood on, by name and layer, or "unknown ground" when
            // there is none.
            Collider under = body.GetLastGroundCollider();
            if (under == null) return "unknown ground";
            return under.name + "/" + LayerMask.LayerToName(under.gameObject.layer);
        }

        /// <summary>Everything known about a stalled body at one moment: its ground, its saddle's
        /// controls, its speeds, its state, and what its capsule is touching.</summary>
        static string Why(Character body, Sadle sadle, float w)
        {
            var rb = body.GetComponent<Rigidbody>();
            var ai = body.GetComponent<MonsterAI>();
            Collider under = body.GetLastGroundCollider();
            string touching = "";
            CapsuleCollider capsule = body.GetCollider();
            if (capsule != null)
            {
                // The capsule's world centre, its radius scaled by x and the half length of its
                // core scaled by y. A height of 4 and a radius of 1 give points 1 m above and
                // below the centre.
                Vector3 mid = capsule.transform.TransformPoint(capsule.center);
                float radius = capsule.radius * Mathf.Abs(capsule.transform.lossyScale.x);
                float half = Mathf.Max(0f, capsule.height * Mathf.Abs(capsule.transform.lossyScale.y) * 0.5f - radius);
                // The overlap is 0.3 m wider than the capsule, on all layers, ignoring triggers.
                // Its own colliders are left out.
                foreach (var other in Physics.OverlapCapsule(mid - Vector3.up * half, mid + Vector3.up * half, radius + 0.3f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (other != null && !other.transform.IsChildOf(body.transform))
                        touching += other.name + "/" + LayerMask.LayerToName(other.gameObject.layer) + " ";
                }
                touching += "capsule r " + PilotKit.F(radius) + " h " + PilotKit.F(capsule.height * Mathf.Abs(capsule.transform.lossyScale.y));
            }
            // Private fields on the saddle and the body are read through Traverse.
            return "at " + PilotKit.F(w) + " s, valid " + sadle.HaveValidUser() + ", ground " + body.IsOnGround()
                + " on " + (under != null ? under.name + "/" + LayerMask.LayerToName(under.gameObject.layer) : "none")
                + ", saddle speed " + Traverse.Create(sadle).Field("m_speed").GetValue()
                + ", control " + Traverse.Create(sadle).Field("m_controlDir").GetValue<Vector3>().ToString("F2")
                + ", move " + body.GetMoveDir().ToString("F2")
                + ", vel " + body.GetVelocity().ToString("F2")
                + ", cur " + Traverse.Create(body).Field("m_currentVel").GetValue<Vector3>().ToString("F2")
                + ", speed " + PilotKit.F(body.m_speed)
                + ", accel " + PilotKit.F(body.m_acceleration)
                + ", attack " + body.InAttack()
                + ", stagger " + body.IsStaggering()
                + ", sleeping " + (ai != null && ai.IsSleeping())
                + ", ai on " + (ai != null && ai.enabled)
                + ", tilt " + Traverse.Create(body).Field("m_groundTiltNormal").GetValue<Vector3>().ToString("F2") + " " + body.m_groundTilt
                + ", kinematic " + (rb != null && rb.isKinematic)
                + ", constraints " + (rb != null ? rb.constraints.ToString() : "none")
                + ", touching " + touching;
        }

        /// <summary>Every collider on the body, with its type, layer, whether it is a trigger or off, and its size.</summary>
        static string Parts(Character body)
        {
            string s = "";
            // Inactive colliders are listed too. A collider is marked off when it is disabled or
            // not active in the hierarchy, and its size is the world-space bounds size.
            foreach (var part in body.GetComponentsInChildren<Collider>(true))
            {
                Vector3 size = part.bounds.size;
                s += part.name + "(" + part.GetType().Name + ", " + LayerMask.LayerToName(part.gameObject.layer)
                    + (part.isTrigger ? ", trigger" : "")
                    + (part.enabled && part.gameObject.activeInHierarchy ? "" : ", off")
                    + ", " + size.ToString("F1") + ") ";
            }
            return s;
        }

        static IEnumerator Report(TestPilot.Check c)
        {
            // Each summary is written under its own index. The check fails when every ride ended
            // before adding one.
            for (int i = 0; i < Lines.Count; i++) c.Put("ride_" + i, Lines[i]);
            c.Expect(Lines.Count > 0, "no ride was measured");
            yield break;
        }
    }
}
