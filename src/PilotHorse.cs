/*
 * Runs the "horse" suite of live checks on a spawned horse. The suite switches the Horses and
 * Mounts settings on and waits a second before calling `TameDeer.Sync` and `Mounts.Apply`. It then
 * runs Lineup, Look and Ride in that order. Look spawns the plain horse into the shared `_horse`
 * field, and Ride tames, saddles and rides that same horse, so Ride only works after Look. In each
 * check, spawned animals have their `BaseAI` switched off to hold still; values are recorded with
 * `c.Put`, checked with `c.Expect`, and shot with `PilotSoak.Vista`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>"horse": live check of the Horse content.
    /// Eight horses stand in a row, one per coat, with the hover of each
    /// read back; three body shapes are shot from the side and the quarter,
    /// the plain one next to a deer and a lox for size. The plain horse is
    /// then tamed, saddled and ridden for six seconds, checked for heading,
    /// rider facing, saddle drift and distance covered, and the rider gets
    /// off again. The horse it spawns is removed again.</summary>
    internal static class PilotHorse
    {
        /// <summary>
        /// The plain-profile horse from Look, reused by Ride and removed by Suite after all three
        /// checks. If its spawn returned null, both Look and Ride stop at their "no horse" Expect.
        /// </summary>
        private static GameObject _horse;

        internal static void Register()
        {
            // Stores Suite in `TestPilot.Suites` under the key "horse".
            TestPilot.Suites["horse"] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Horses", true);
            PilotKit.Cfg("0 - Features", "Mounts", true);
            // `TameDeer.Sync` and `Mounts.Apply` run only after both settings are switched and a
            // second has passed.
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            Mounts.Apply();

            // Ride depends on Look having set `_horse`, so these three runs must keep this order.
            yield return t.Run("horse", "eight coats in a row", c => Lineup(c), 150f);
            yield return t.Run("horse", "a horse stands, with a deer and a lox for size", c => Look(c), 150f);
            yield return t.Run("horse", "tame, saddle and ride a horse", c => Ride(c), 200f);

            // Cleanup switches only Horses back off; Mounts stays as set at the start.
            if (_horse != null) PilotKit.Remove(_horse);
            PilotKit.Cfg("0 - Features", "Horses", false);
        }

        private static IEnumerator Look(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var me = PilotKit.Me;
            me.SetGodMode(true);

            // Clears a 30 m radius around the player, and growth within 25 m, before the three
            // spawns and their shots.
            PilotDev5.ClearAround(me.transform.position, 30f, me);
            PilotDev5.ClearGrowth(me.transform.position, 25f);

            // Each `ForceProfile` value is held across the spawn and one frame after it, then set
            // to -1 once all three horses exist: 1 for the wide horse, 2 for the slim one, 0 for
            // the plain `_horse`.
            Horses.ForceProfile = 1;
            var wide = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f, -8f));
            yield return null;
            Horses.ForceProfile = 2;
            var slim = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f, 8f));
            yield return null;
            Horses.ForceProfile = 0;
            _horse = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f));
            yield return null;
            Horses.ForceProfile = -1;

            // Either variant may be null from a failed spawn, so each is checked before its
            // `BaseAI` is disabled.
            foreach (var g in new[] { wide, slim })
            {
                var ai = g != null ? g.GetComponent<BaseAI>() : null;
                if (ai != null) ai.enabled = false;
            }
            yield return new WaitForSeconds(1.5f);

            // the shape variants are differently built horses, each shot
            // from the side and the quarter, so the difference between
            // them can be seen
            if (wide != null)
            {
                yield return PilotSoak.Vista("horse_shape1_side", Vector3.zero, 90f,
                    5.5f, 0.6f, c, wide.transform, 1.1f);
                yield return PilotSoak.Vista("horse_shape1_quarter", Vector3.zero, 40f,
                    5f, 0.9f, c, wide.transform, 1.3f);
            }
            if (slim != null)
            {
                yield return PilotSoak.Vista("horse_shape2_side", Vector3.zero, 90f,
                    5.5f, 0.6f, c, slim.transform, 1.1f);
                yield return PilotSoak.Vista("horse_shape2_quarter", Vector3.zero, 40f,
                    5f, 0.9f, c, slim.transform, 1.3f);
            }
            // The two variants are removed right after their shots, before the deer and lox are
            // placed beside the plain horse.
            PilotKit.Remove(wide);
            PilotKit.Remove(slim);

            var deer = PilotKit.Spawn("Deer", PilotKit.Ahead(14f, -5f));
            var lox = PilotKit.Spawn("Lox", PilotKit.Ahead(16f, 7f));
            // Expect returns its condition, so a missing horse ends the check here.
            if (!c.Expect(_horse != null, "no horse")) yield break;
            foreach (var g in new[] { _horse, deer, lox })
            {
                var ai = g != null ? g.GetComponent<BaseAI>() : null;
                if (ai != null) ai.enabled = false;
            }
            yield return new WaitForSeconds(2f);

            var ch = _horse.GetComponent<Character>();
            c.Put("name", Localization.instance.Localize(ch.m_name));
            c.Put("tameable", _horse.GetComponent<Tameable>() != null);
            c.Put("monster_ai", _horse.GetComponent<MonsterAI>() != null);
            // The bounds start as a zero-size box at the root and grow to cover every skinned
            // mesh's world bounds, so the root point is always inside. For example, a root on the
            // ground and a mesh top 1.6 m up give a y size of 1.6, which passes the 1.45 check.
            var bounds = new Bounds(_horse.transform.position, Vector3.zero);
            foreach (var r in _horse.GetComponentsInChildren<SkinnedMeshRenderer>())
                bounds.Encapsulate(r.bounds);
            c.Put("size", bounds.size.ToString("0.00"));
            c.Expect(bounds.size.y > 1.45f
                , "the horse is too small: " + bounds.size.y);

            yield return PilotSoak.Vista("horse_shape0_side", Vector3.zero, 90f,
                5.5f, 0.6f, c, _horse.transform, 1.1f);
            yield return PilotSoak.Vista("horse_shape0_quarter", Vector3.zero, 40f,
                5f, 0.9f, c, _horse.transform, 1.3f);
            yield return PilotSoak.Vista("horse_front", Vector3.zero, 0f,
                4.5f, 0.5f, c, _horse.transform, 1.2f);
            yield return PilotSoak.Vista("horse_head", Vector3.zero, 70f,
                2.5f, 0.6f, c, _horse.transform, 1.8f);
            yield return PilotSoak.Vista("horse_with_deer_lox", Vector3.zero, 160f,
                13f, 3f, c, _horse.transform, 1f);

            PilotKit.Remove(deer);
            PilotKit.Remove(lox);
        }

        private static IEnumerator Ride(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            if (!c.Expect(_horse != null, "no horse")) yield break;

            // Turns back on the AI that Look switched off, so the horse can be moved under the
            // rider.
            var ai = _horse.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = true;
            var tame = _horse.GetComponent<Tameable>();
            if (!c.Expect(tame != null, "the horse cannot be tamed"))
                yield break;
            // Calls the Tameable's `Tame` method by name through `Traverse`, then waits 1.5 s
            // before `IsTamed` is read.
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);
            var ch = _horse.GetComponent<Character>();
            c.Put("tamed", ch.IsTamed());
            c.Expect(ch.IsTamed(), "the horse did not take the taming");

            // beside the horse, on the ground, and the saddle item
            var spot = _horse.transform.position + _horse.transform.right * 2.5f;
            ZoneSystem.instance.GetSolidHeight(spot, out float gh, 1000);
            spot.y = gh + 0.2f;
            // The player is placed 2.5 m to the horse's right, 0.2 m above the solid ground height
            // found there, and turned to face the horse.
            me.TeleportTo(spot,
                Quaternion.LookRotation(_horse.transform.position - spot), false);
            yield return new WaitForSeconds(1.5f);
            PilotKit.ClearBag();
            var saddle = PilotKit.Give("MP_SaddleHorse");
            if (!c.Expect(saddle != null, "no horse saddle item")) yield break;
            // The bag is cleared first, so the saddle given just before is the item handed to
            // `UseItem`.
            tame.UseItem(me, saddle);
            yield return new WaitForSeconds(1.5f);
            string why;
            bool rode = Mounts.TryRide(me, tame, out why);
            yield return new WaitForSeconds(2f);
            // `why` can be null, so it is stored as an empty string in that case.
            c.Put("ride_said", why ?? "");
            c.Put("seated", me.IsAttached());
            // Both must hold: a `TryRide` that returns true while the player is not attached still
            // fails here.
            if (!c.Expect(rode && me.IsAttached(),
                             "could not get on the horse: " + why))
                yield break;

            yield return PilotSoak.Vista("horse_ridden_side", Vector3.zero, 90f,
                5f, 0.8f, c, _horse.transform, 1.3f);
            yield return PilotSoak.Vista("horse_ridden_quarter", Vector3.zero, 35f,
                5f, 1.2f, c, _horse.transform, 1.4f);

            // carried along, straight, head first: the root turns under
            // the horse, not the view, and the rider stays in the saddle.
            // A check that sits still proves nothing about a joint that
            // flips under motion, so the check is a run, shot at speed.
            var start = _horse.transform.position;
            var ahead = _horse.transform.forward;
            // Both bones are looked up by name and may be null; a null `Head` skips the heading
            // samples, and a null `Spine1` skips the saddle-drift samples.
            var headBone = Mounts.Find(_horse.transform, "Head");
            var seatBone = Mounts.Find(_horse.transform, "Spine1");
            Transform look = null;
            // `look` is a child named "look" whose parent carries a `Sadle` component; if several
            // match, the last one found is kept.
            foreach (var t in _horse.GetComponentsInChildren<Transform>())
            {
                if (t.name != "look" || t.parent == null) continue;
                if (t.parent.GetComponent<Sadle>() != null) look = t;
            }
            // The minimums start at `float.MaxValue` and `drift` at 0, so the first sample sets
            // them; `headAhead` stays at `MaxValue` if no head bone exists.
            var headAhead = float.MaxValue;
            var headSum = 0f;
            var headCount = 0;
            var riderFacing = float.MaxValue;
            var drift0 = Vector3.zero;
            var drift = 0f;
            var first = true;
            var shot = false;
            float until = Time.time + 6f;
            // Every frame the look direction and control input are sent again with the heading
            // captured before the run, so the horse is driven along one fixed line for six
            // seconds.
            while (Time.time < until)
            {
                me.SetLookDir(ahead);
                me.SetControls(ahead, false, false, false, false, false, false,
                               false, false, true, false, false);
                yield return new WaitForEndOfFrame();
                var t = _horse.transform;
                if (headBone != null)
                {
                    // The head's offset from the root and the root's forward are both flattened
                    // onto the ground plane, and their dot product gives signed metres ahead. For
                    // example, a head 1.2 m in front gives +1.2, while a horse moving tail first
                    // gives a negative value.
                    var f = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                    var d = Vector3.Dot(
                        Vector3.ProjectOnPlane(headBone.position - t.position, Vector3.up)
                      , f);
                    headAhead = Mathf.Min(headAhead, d);
                    headSum += d;
                    headCount++;
                }
                // This keeps the lowest dot of rider and horse forward over the run. A value of 1
                // means aligned and 0 means at right angles, so the later 0.6 bound allows about
                // 53 degrees.
                riderFacing = Mathf.Min(riderFacing
                    , Vector3.Dot(me.transform.forward, t.forward));
                if (look != null && seatBone != null)
                {
                    // The saddle point is taken in the seat bone's local space, and the first
                    // sample is the reference. Drift is the largest later offset, scaled by
                    // `lossyScale` back to world metres; for example, a local offset of 0.5 at
                    // scale 0.01 is 0.005 m.
                    var local = seatBone.InverseTransformPoint(look.position);
                    if (first) { drift0 = local; first = false; }
                    drift = Mathf.Max(drift
                        , Vector3.Distance(
                            Vector3.Scale(local - drift0, seatBone.lossyScale)
                          , Vector3.zero));
                }
                // The gallop shot is taken once, after three of the six seconds. Its yield pauses
                // the loop, but `until` is in `Time.time`, so the shot counts toward the six
                // seconds.
                if (!shot && until - Time.time < 3f)
                {
                    shot = true;
                    yield return PilotSoak.Vista("horse_ridden_gallop_side", Vector3.zero, 90f,
                        6f, 1f, c, _horse.transform, 1.3f);
                }
                yield return null;
            }
            // With no head samples the mean is `float.MinValue`, so the `headMean > 0.1` Expect
            // fails rather than passes.
            var headMean = headCount > 0 ? headSum / headCount : float.MinValue;
            c.Put("head_ahead_min", PilotKit.F(headAhead));
            c.Put("head_ahead_mean", PilotKit.F(headMean));
            c.Put("rider_facing_min", PilotKit.F(riderFacing));
            c.Put("saddle_drift_m", PilotKit.F(drift));
            c.Expect(headMean > 0.1f
                , "the horse runs tail first (head " + headMean
                  + " m ahead of the root on average, " + headAhead + " at least)");
            c.Expect(riderFacing > 0.6f
                , "the rider does not face where the horse goes (" + riderFacing + ")");
            // The saddle check also fails when no "look" point was found, whatever `drift` is.
            c.Expect(look != null && drift < 0.05f
                , "the saddle moves on the back while galloping (" + drift + " m)");
            yield return PilotSoak.Vista("horse_ridden_run", Vector3.zero, 100f,
                6f, 1.2f, c, _horse.transform, 1.3f);
            // The distance is a straight line from start to the position after the
            // `horse_ridden_run` shot, divided by 6 for speed. For example, 36 m gives 6 m/s; the
            // 30 m bound means an average of at least 5 m/s.
            var covered = Vector3.Distance(start, _horse.transform.position);
            c.Put("ran_6s", PilotKit.F(covered));
            c.Put("speed", PilotKit.F(covered / 6f));
            c.Expect(covered > 30f
                , "the horse ran only " + covered + " m in 6 s");

            // dismount again
            me.StopDoodadControl();
            me.AttachStop();
            yield return new WaitForSeconds(2f);
            c.Expect(!me.IsAttached(), "could not get off the horse");
            me.SetGodMode(false);
        }

        private static IEnumerator Lineup(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            // The clear radius is wider here than in Look (40 m and 35 m) to fit the row of eight.
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            PilotDev5.ClearGrowth(p.transform.position, 35f);

            // eight horses in a row, one per coat, each one shown
            // next to the hover its own coat is told by
            var row = new List<GameObject>();
            for (int i = 0; i < 8; i++)
            {
                // Each coat index 0 to 7 is held for the spawn and one frame after it, then
                // `ForceCoat` is reset to -1 after the loop.
                HorseCoat.ForceCoat = i;
                // The side offset `(i - 3.5) * 3.4` centres the row: i = 0 gives -11.9, i = 7
                // gives +11.9, with 3.4 m between neighbours.
                var h = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(12f, (i - 3.5f) * 3.4f));
                yield return null;
                if (h != null)
                {
                    var ai = h.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;
                    // Each horse is turned to face along the player's right, so the row shows its
                    // sides to the player.
                    h.transform.rotation = Quaternion.LookRotation(p.transform.right);
                    row.Add(h);
                }
            }
            HorseCoat.ForceCoat = -1;
            yield return new WaitForSeconds(2f);
            c.Put("horses", row.Count);
            var hovers = new StringBuilder();
            foreach (var h in row)
            {
                var tame = h.GetComponent<Tameable>();
                if (tame != null)
                {
                    var text = tame.GetHoverText();
                    // Only the hover text after its last newline is kept; with no newline,
                    // `LastIndexOf` gives -1, so the start is 0 and the whole text is kept.
                    hovers.Append(text.Substring(
                        Mathf.Max(0, text.LastIndexOf('\n') + 1)))
                        .Append(" | ");
                }
            }
            c.Put("hover", hovers.ToString());
            yield return PilotSoak.Vista("horse_coats", Vector3.zero, 180f, 3f, 2f,
                c, p.transform, 1f);

            // mane, tail and side up close, where the fur pattern shows
            if (row.Count > 0)
            {
                // The close shots use the horses at row positions 2, 5 and 6.
                yield return PilotSoak.Vista("horse_mane_close", Vector3.zero, 60f, 3.2f, 0.9f,
                    c, row[2].transform, 1.8f);
                yield return PilotSoak.Vista("horse_tail_close", Vector3.zero, 150f, 3.5f, 0.6f,
                    c, row[5].transform, 1.2f);
                yield return PilotSoak.Vista("horse_side_close", Vector3.zero, 90f, 5f, 0.6f,
                    c, row[6].transform, 1.2f);
            }

            foreach (var h in row) PilotKit.Remove(h);
        }
    }
}
