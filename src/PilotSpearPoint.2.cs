/*
 * Checks that each spear and polearm legend holds its head end forward. It first scans every
 * stored legend state for the thrust animation. Then, for each legend, it equips the plain base
 * item to learn which local end holds the head, equips the legend and measures its point at rest,
 * and swings up to three times to find when the hand reaches furthest forward. It then swings once
 * more, freezes time at that moment and measures the point again. Measure does the geometry for
 * every one of these checks, on the right-hand model read through RightInstance, and it shares the
 * static scratch lists with ClipNames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Test suite: every spear and polearm legend, with its point measured.
    ///
    /// Runs once as the models are, and again with Upgraded legend models on for the legends that have one. It checks
    ///   - the legend's state shapes, none of which may use the thrust animation without the turned grip, and
    ///   - the weapon in the hand, at rest and at the stab frame of a swing, where its point must lead.
    ///
    /// Reads the model's vertices where the mesh is readable and falls back to its bounds where it is not.
    internal static class PilotSpearPoint
    {
        /// <summary>
        /// The suite key, used both to register End and as the group name of every check it runs.
        /// </summary>
        private const string S = "spearpoint";
        private const float Ahead = .25f;   // how far ahead of the hand the point must be at the stab frame
        private const float Clear = .03f;   // the smallest lean of the bulk trusted to tell the head end
        /// <summary>
        /// Used twice: as the least distance in metres the point must lead the hand at rest, and in
        /// Measure as the fraction of the length a sash must sit off centre before it is trusted.
        /// </summary>
        private const float RestAhead = .2f;
        private const float StabGain = .15f;   // the hand must get this much further forward than at rest to count as a stab
        private const float StabAfter = .1f;   // and no earlier than this into the swing
        private const int StabTries = 3;       // swings tried before the stab frame is given up

        internal static void Register() { TestPilot.Suites[S] = End; }

        /// Which of the legends to test, so the rest can wait while one is fixed:
        /// MP_SPEARPOINT_ONLY takes a comma list of the legend ids.
        private static List<Legend> Picked()
        {
            // An unset or empty variable means no filter. Ids are split on commas only, so each
            // one must match exactly, spaces included.
            string n = Environment.GetEnvironmentVariable("MP_SPEARPOINT_ONLY");
            HashSet<string> properly = string.IsNullOrEmpty(n) ? null : new HashSet<string>(n.Split(','));
            // The base prefix match is ordinal and case-sensitive, so only bases beginning exactly
            // with Spear or Atgeir count as spears or polearms here.
            return SupporterLegendaries.All.Where(one => one != null && !one.Worn && !one.Gear && !string.IsNullOrEmpty(one.Prefab)
                && !string.IsNullOrEmpty(one.Base) && !one.Id.EndsWith("_test")
                && (one.Base.StartsWith("Spear", StringComparison.Ordinal) || one.Base.StartsWith("Atgeir", StringComparison.Ordinal))
                && (properly == null || properly.Contains(one.Id))).ToList();
        }

        /// <summary>
        /// The order is fixed: setup, the census check, the state scan, one Stand per legend, then
        /// the upgraded pass wrapped in two reforges, and last the world reset.
        /// </summary>
        private static IEnumerator End(TestPilot t)
        {
            PilotDev5.Day();
            // Forces clear debug weather so every measured run and captured view sees the same
            // conditions.
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear";
            List<Legend> properly = Picked();
            yield return t.Run(S, "spears found", c => {
                c.Put("count", properly.Count);
                c.Put("upgraded_models", SupporterLegendaries.Upgraded != null && SupporterLegendaries.Upgraded.Value);
                Plugin.Log.LogInfo("[MPTEST] spearpoint checks " + properly.Count + " spear and polearm legend(s), Upgraded legend models "
                    + (SupporterLegendaries.Upgraded != null && SupporterLegendaries.Upgraded.Value ? "on" : "off") + ".");
            });

            yield return t.Run(S, "legend states never take the forward thrust from a spear grip", c => States(c));

            foreach (Legend one in properly)
            {
                Legend forged = one;
                yield return t.Run(S, one.Id + " point leads", c => Stand(c, forged, ""), 120f);
            }

            // Only legends whose Model is listed in UpgradedModels get a second pass, since the
            // option changes nothing for the others.
            List<Legend> renewed = properly.Where(one => !string.IsNullOrEmpty(one.Model) && Array.IndexOf(SupporterLegendaries.UpgradedModels, one.Model) >= 0).ToList();
            if (renewed.Count > 0 && SupporterLegendaries.Upgraded != null)
            {
                // The option is saved here and written back after the tagged runs, and the legends
                // are then reforged so the later code sees the models it had before.
                bool was = SupporterLegendaries.Upgraded.Value;
                SupporterLegendaries.Upgraded.Value = true;
                yield return t.Run(S, "upgraded models on", c => Reforge(c, renewed), 60f);
                foreach (Legend one in renewed)
                {
                    Legend forged = one;
                    yield return t.Run(S, one.Id + " upgraded point leads", c => Stand(c, forged, "_upgraded"), 120f);
                }
                SupporterLegendaries.Upgraded.Value = was;
                yield return t.Run(S, "upgraded models back", c => Reforge(c, renewed), 60f);
            }

            // Restores normal time, empties the bag and unsets the debug weather once every check
            // has run.
            Time.timeScale = 1f;
            PilotKit.ClearBag();
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "";
        }

        private static void States(TestPilot.Check c)
        {
            c.Put("spears_forward", SpearsForward.On);
            // Reads the static Known field through reflection. If it is not a dictionary, no
            // shapes are counted and the check passes with nothing found.
            object known = Traverse.Create(typeof(LegendStates)).Field("Known").GetValue();
            int shapes = 0;
            List<string> thrusting = new List<string>();
            if (known is System.Collections.IDictionary states) foreach (System.Collections.DictionaryEntry found in states)
            {
                // Entries whose value is not a shape array are skipped and counted nowhere. A key
                // that is not a Legend is reported as "?".
                if (!(found.Value is LegendForms.Shape[] all)) continue;
                for (int state = 0; state < all.Length; state++)
                {
                    shapes++;
                    Attack attack = all[state]?.Swing;
                    // Any state whose swing uses this animation counts as a forward thrust taken
                    // from a plain grip, and one such state fails the whole check.
                    if (attack != null && attack.m_attackAnimation == "sword_secondary")
                        thrusting.Add((found.Key is Legend held ? held.Id : "?") + " state " + state);
                }
            }
            c.Put("state_shapes", shapes);
            c.Put("thrust_states", string.Join(" ", thrusting.ToArray()));
            c.Expect(thrusting.Count == 0,
                "these legend states thrust without the turned grip, so the butt would lead: " + string.Join(", ", thrusting.ToArray()));
        }

        /// Forges each legend afresh, so the model option takes effect, and checks that every one was forged again.
        private static IEnumerator Reforge(TestPilot.Check c, List<Legend> pack)
        {
            // Clearing the hands and bag first means no copy of the old model is still held or
            // carried while the legends are rebuilt.
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(.5f);
            List<string> forged = new List<string>();
            foreach (Legend one in pack)
            {
                // A legend with no Made item is skipped, so it is missing from forged and makes
                // the count check below fail.
                if (one == null || one.Made == null) continue;
                // Both caches drop the legend before Forge, so the new build picks up the current
                // model option.
                LegendForms.Forget(one);
                LegendLibrary.Forget(one);
                if (SupporterLegendaries.Forge(one.Made, one, false) != null) forged.Add(one.Id);
            }
            // Rebuild runs once, after every legend in the pack has been forged.
            SupporterLegendaries.Rebuild();
            c.Put("upgraded", SupporterLegendaries.Upgraded != null && SupporterLegendaries.Upgraded.Value);
            c.Put("forged_again", string.Join(" ", forged.ToArray()));
            c.Expect(forged.Count == pack.Count, "only " + forged.Count + " of " + pack.Count + " legend(s) forged again");
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// tag is appended to the log line and to the captured view's name, so the upgraded runs
        /// stay apart from the plain ones.
        /// </summary>
        private static IEnumerator Stand(TestPilot.Check c, Legend legend, string tag)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            // Only bases starting with Spear get the point checks. Atgeir legends are still swung,
            // measured and logged.
            bool spear = legend.Base.StartsWith("Spear", StringComparison.Ordinal);

            c.Put("legend", legend.Id);
            c.Put("base", legend.Base);
            // baseDir stays zero unless the plain base was measured by a rule other than far end,
            // and a zero value turns the same-end comparison off.
            Vector3 baseDir = Vector3.zero;
            ItemDrop.ItemData plain = PilotKit.Give(legend.Base);
            if (plain != null && p.EquipItem(plain))
            {
                yield return new WaitForSeconds(1.5f);
                // The far end rule only picks the end farther from the grip, so it is too weak to
                // serve as the reference direction.
                if (HeadIn(p, out Vector3 onPlain, out string rule) && rule != "far end") { baseDir = onPlain; c.Put("base_head_local", onPlain.ToString("F2")); c.Put("base_rule", rule); }
                p.UnequipItem(plain);
            }
            PilotKit.ClearBag();
            yield return new WaitForSeconds(.5f);

            ItemDrop.ItemData weapon = PilotKit.Give(legend.Prefab);
            if (!c.Expect(weapon != null, "could not give " + legend.Prefab)) yield break;
            p.EquipItem(weapon);
            LegendGrowth.Set(weapon, 1f);
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(2.5f);

            VisEquipment held = p.GetVisEquipment();
            GameObject model = held != null && RightInstance != null ? RightInstance(held) : null;
            bool lifted = SpearsForward.On;
            SpearHold hold = model != null ? model.GetComponent<SpearHold>() : null;
            c.Put("spears_forward", lifted);
            c.Put("rest_hold_ahead", hold != null && hold.Ahead);
            bool restMeasured = false;
            float restAhead = 0f;
            if (model != null && Measure(model, out Vector3 restLocal, out string restRule, out _))
            {
                restMeasured = true;
                // The point is projected on the player's forward from the model origin, which
                // stands for the hand. A point 0.8 m out along forward gives 0.8, clearing the 0.2
                // rest limit.
                restAhead = Vector3.Dot(model.transform.TransformPoint(restLocal) - model.transform.position, p.transform.forward);
                c.Put("rest_ahead_m", restAhead.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                c.Put("rest_rule", restRule);
            }
            if (HeadIn(p, out Vector3 head, out string headRule))
            {
                c.Put("head_local", head.ToString("F2"));
                if (spear && baseDir != Vector3.zero)
                {
                    c.Put("same_end_as_base", PilotKit.F(Vector3.Dot(baseDir, head)));
                    // Both vectors are unit length, so a dot above .5 keeps them within 60 degrees
                    // on the same end. A legend built the other way round gives about -1.
                    c.Expect(Vector3.Dot(baseDir, head) > .5f,
                        legend.Id + " holds its point at the other end from " + legend.Base + " in the hand, so it stabs with the butt");
                }
            }
            else if (spear) c.Expect(false, legend.Id + " has no head end to measure in the hand");
            // The rest checks apply only while the Spears thrust forward option is on.
            if (spear && lifted)
            {
                c.Expect(hold != null && hold.Ahead, legend.Id + " is not turned ahead at rest with Spears thrust forward on");
                c.Expect(restMeasured && restAhead > RestAhead,
                    legend.Id + " trails its point at rest with Spears thrust forward on: its point is " + restAhead.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                    + " m ahead of the hand");
            }

            // Swing a few times, tracking how far ahead of the body the hand gets and when, to find the stab frame.
            Animator body = p.GetComponentInChildren<Animator>();
            // The hand's forward offset before any swing, the baseline the stab gain is measured
            // from.
            float rest = Vector3.Dot(Hand(p) - p.transform.position, p.transform.forward);
            float best = float.MinValue;
            // .3 s is the fallback stab time used when no frame beats the starting best.
            float bestAt = .3f;
            bool stabbed = false;
            int tries = 0;
            int started = 0;
            int busy = 0;
            int frames = 0;
            float slowest = float.MaxValue;
            HashSet<string> seen = new HashSet<string>();
            while (!stabbed && tries < StabTries)
            {
                tries++;
                // best and bestAt reset on each try, so a stab must come from a single swing and
                // is never pieced together from several.
                best = float.MinValue;
                bestAt = .3f;
                // A try that finds an attack still running counts as busy and starts no swing.
                if (p.InAttack()) busy++;
                if (!p.InAttack() && p.StartAttack(null, false))
                {
                    started++;
                    float began = Time.time;
                    // Samples every frame for 1.6 s, but only frames spent in the attack can set
                    // the best.
                    while (Time.time - began < 1.6f)
                    {
                        float ahead = Vector3.Dot(Hand(p) - p.transform.position, p.transform.forward);
                        if (p.InAttack())
                        {
                            frames++;
                            if (body != null) { slowest = Mathf.Min(slowest, body.speed); seen.Add(ClipNames(body)); }
                            if (ahead > best) { best = ahead; bestAt = Time.time - began; }
                        }
                        yield return null;
                    }
                }
                // With a rest of .30, a best of .50 at .40 s gives a gain of .20 ≥ .15 and a time
                // of .40 ≥ .1, so this counts as a stab. The same gain at .05 s is rejected as too
                // early.
                stabbed = best - rest >= StabGain && bestAt >= StabAfter;
                yield return new WaitForSeconds(1.2f);
            }
            c.Put("stab_tries", tries);
            c.Put("swings_started", started);
            c.Put("already_in_attack", busy);
            c.Put("attack_frames", frames);
            c.Put("animator_speed_min", slowest < float.MaxValue ? PilotKit.F(slowest) : "none");
            c.Put("attack_clips", string.Join(", ", seen.ToArray()));
            // best stays at MinValue when no attack frame was seen, and the gain is then reported
            // as 0.
            c.Put("stab_gain_m", (best > float.MinValue ? best - rest : 0f).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            c.Expect(started > 0, legend.Id + " would not start a swing in " + tries + " tries");
            // A clip counts as an attack when its name is not empty, not "none" and contains no
            // "idle". If no swing started, this check passes and the one above fails.
            c.Expect(started == 0 || seen.Any(one => one.Length > 0 && one.IndexOf("idle", StringComparison.OrdinalIgnoreCase) < 0 && !one.Equals("none")),
                legend.Id + " swung but played no attack clip");
            // Without a stab frame the test ends in a note, not a failure, and the in-hand
            // comparison with the base is the only point check left.
            if (!stabbed)
            {
                c.Note(legend.Id + ": the hand never got further ahead than at rest, so the point was judged in the hand against "
                    + legend.Base + " instead of at the stab frame");
                p.UnequipItem(weapon);
                PilotKit.ClearBag();
                p.SetGodMode(false);
                yield break;
            }
            // A fresh swing is replayed, on the assumption that it reaches the stab frame after
            // the same bestAt as the measured swing.
            if (!c.Expect(!p.InAttack() && p.StartAttack(null, false), legend.Id + " would not attack")) yield break;

            // Waits by game time until the recorded stab moment, then freezes.
            float start = Time.time;
            while (Time.time - start < bestAt) yield return null;
            // Frozen at the stab frame, so the point is measured in the pose the hit lands in
            Time.timeScale = 0f;
            // The model is fetched again so the measurement uses the instance in the frozen pose.
            VisEquipment stabbing = p.GetVisEquipment();
            GameObject model2 = stabbing != null && RightInstance != null ? RightInstance(stabbing) : null;
            string rule2 = "none";
            float ahead2 = 0f;
            float length = 0f;
            // If the model is missing or cannot be measured, ahead2 stays 0, so the spear check
            // below fails.
            if (model2 != null && Measure(model2, out Vector3 pose, out rule2, out length))
                ahead2 = Vector3.Dot(model2.transform.TransformPoint(pose) - model2.transform.position, p.transform.forward);
            c.Put("rule", rule2);
            c.Put("ahead_m", ahead2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            c.Put("length_m", length.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            c.Put("hit_frame_s", bestAt.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo("[MPTEST] spearpoint " + legend.Id + tag + " on " + legend.Base
                + ": point " + ahead2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " m ahead of the hand at "
                + bestAt.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " s, head end by " + rule2 + ", model "
                + length.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " m long.");
            // The side view is captured while time is frozen, and normal time resumes only after
            // it.
            yield return PilotSoak.Vista("sp_" + legend.Id + tag + "_side", Vector3.zero, 90f, 3.6f, .3f, c, p.transform);
            Time.timeScale = 1f;
            // At the stab frame the point must lead the hand by more than .25 m.
            if (spear)
                c.Expect(ahead2 > Ahead, legend.Id + " thrusts with the wrong end: its point is "
                    + ahead2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " m ahead of the hand");
            yield return new WaitForSeconds(1.2f);
            p.UnequipItem(weapon);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        /// <summary>
        /// Names the layer 0 clips joined by "+", or "none" when there are none. It reuses the
        /// shared Clips list.
        /// </summary>
        private static string ClipNames(Animator animator)
        {
            Clips.Clear();
            animator.GetCurrentAnimatorClipInfo(0, Clips);
            List<string> names = new List<string>();
            foreach (AnimatorClipInfo one in Clips) if (one.clip != null) names.Add(one.clip.name);
            return names.Count > 0 ? string.Join("+", names.ToArray()) : "none";
        }

        /// <summary>
        /// Gives the unit direction from the model origin to its point. It fails when the point
        /// lies within 1 cm of the origin, because that direction cannot be trusted.
        /// </summary>
        private static bool HeadIn(Player p, out Vector3 head, out string rule)
        {
            head = Vector3.zero;
            rule = "none";
            VisEquipment held = p.GetVisEquipment();
            GameObject model = held != null && RightInstance != null ? RightInstance(held) : null;
            if (model == null || !Measure(model, out Vector3 local, out rule, out _) || local.sqrMagnitude < .0001f) return false;
            head = local.normalized;
            return true;
        }

        /// <summary>
        /// The right-hand model's origin stands in for the hand. With no model, the player's center
        /// point is used.
        /// </summary>
        private static Vector3 Hand(Player p)
        {
            VisEquipment held = p.GetVisEquipment();
            GameObject model = held != null && RightInstance != null ? RightInstance(held) : null;
            return model != null ? model.transform.position : p.GetCenterPoint();
        }

        /// The model's point in its own frame, at one end of its longest axis, and the rule used to tell which end is
        /// the head: the end away from a sash if there is one, else the end the bulk leans to when every mesh could be
        /// read, else the end farther from the grip.
        private static bool Measure(GameObject held, out Vector3 point, out string rule, out float length)
        {
            point = Vector3.zero;
            rule = "none";
            length = 0f;
            Points.Clear();
            // A single unreadable mesh clears this flag and takes the bulk rule out of play.
            bool clean = true;
            foreach (Renderer front in held.GetComponentsInChildren<Renderer>(false))
            {
                // Renderers flagged by LegendLit.Skipped and any renderer that is not a
                // MeshRenderer, skinned ones included, add no points.
                if (LegendLit.Skipped(front) || !(front is MeshRenderer)) continue;
                MeshFilter filter = front.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                if (mesh.isReadable)
                {
                    Verts.Clear();
                    mesh.GetVertices(Verts);
                    // Thins large meshes to roughly 1500 to 3000 points: 4500 vertices gives a
                    // step of 3 and 1500 samples, while 2999 gives a step of 1 and keeps all of
                    // them.
                    int every = Mathf.Max(1, Verts.Count / 1500);
                    // Points are brought into the held model's own frame, so the axes tested are
                    // the weapon's own and do not depend on the pose.
                    for (int i = 0; i < Verts.Count; i += every) Points.Add(held.transform.InverseTransformPoint(front.transform.TransformPoint(Verts[i])));
                }
                else
                {
                    clean = false;
                    Bounds box = mesh.bounds;
                    // Bits 0, 1 and 2 of the corner index choose the sign on x, y and z, which
                    // gives all 8 box corners.
                    for (int corner = 0; corner < 8; corner++)
                        Points.Add(held.transform.InverseTransformPoint(front.transform.TransformPoint(box.center + Vector3.Scale(box.extents,
                            new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)))));
                }
            }
            // Fewer than 8 points means no mesh contributed. One unreadable mesh gives exactly 8
            // and is enough.
            if (Points.Count < 8) return false;
            bool hung = false;
            Vector3 around = Vector3.zero;
            foreach (Renderer one in held.GetComponentsInChildren<Renderer>(false))
                if (one != null && one.gameObject.name == "sash") { around = held.transform.InverseTransformPoint(one.bounds.center); hung = true; break; }
            Vector3 min = Points[0];
            Vector3 max = Points[0];
            for (int i = 1; i < Points.Count; i++) { min = Vector3.Min(min, Points[i]); max = Vector3.Max(max, Points[i]); }
            Vector3 startup = max - min;
            // Picks the longest box axis. Ties go to x, then y.
            int lengthAxis = startup.x >= startup.y && startup.x >= startup.z ? 0 : startup.y >= startup.z ? 1 : 2;
            Vector3 center = (min + max) * .5f;
            float spread = 0f;
            float weighted = 0f;
            // Each point's position along the axis is weighted by its squared distance off the
            // axis, so a wide head pulls the weighted mean toward its own end.
            for (int i = 0; i < Points.Count; i++)
            {
                Vector3 one = Points[i] - center;
                float along = one[lengthAxis];
                one[lengthAxis] = 0f;
                float across = one.sqrMagnitude;
                spread += across;
                weighted += across * along;
            }
            length = startup[lengthAxis];
            // The bias is the weighted mean as a fraction of the length. With a length of 2 and a
            // mean of .1, the bias is .05, which clears the .03 limit and puts the tip at the
            // positive end.
            float bias = spread > .0001f ? weighted / spread / Mathf.Max(.01f, length) : 0f;
            bool tip;
            // The sash must sit more than 20% of the length from the centre, which is 0.4 m on a 2
            // m model. The tip is then the end on the far side from it.
            if (hung && Mathf.Abs(around[lengthAxis] - center[lengthAxis]) > length * RestAhead) { tip = around[lengthAxis] < center[lengthAxis]; rule = "away from the sash"; }
            else if (clean && Mathf.Abs(bias) >= Clear) { tip = bias > 0f; rule = "bulk"; }
            else { tip = Mathf.Abs(max[lengthAxis]) >= Mathf.Abs(min[lengthAxis]); rule = "far end"; }
            // The point keeps the box centre on the other two axes and moves only along the
            // length.
            point = center;
            point[lengthAxis] = tip ? max[lengthAxis] : min[lengthAxis];
            Points.Clear();
            return true;
        }

        /// <summary>
        /// This accessor may be null, so every caller checks it before calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Shared scratch buffers. Measure clears Points before and after use, so each call starts
        /// empty.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>(4096);
        private static readonly List<Vector3> Verts = new List<Vector3>(4096);
        private static readonly List<AnimatorClipInfo> Clips = new List<AnimatorClipInfo>();
    }
}
