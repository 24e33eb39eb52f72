/*
 * Runs a scripted in-game test suite for the horse content under the "horse" key of
 * TestPilot.Suites. The suite turns the feature settings on, waits, syncs and applies mount setup,
 * then runs three checks in a fixed order. The first lines up eight coats, the second spawns body
 * profiles beside a deer and a lox, and the third tames, saddles and rides one horse. The horse
 * spawned by Look is kept in the shared _horse field for Ride, and Suite removes it at the end.
 * Each check records values with Put, asserts with Expect and takes captures through
 * PilotSoak.Vista.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {
    internal static class PilotHorse {
        /// <summary>
        /// Written only by Look and read by Ride and Suite, so Ride can only pass after Look has
        /// spawned a horse.
        /// </summary>
        private static GameObject _horse;

        internal static void Register() { TestPilot.Suites["horse"] = Suite; }

        /// <summary>
        /// The order of the Run calls matters: Ride stops early with "no horse" unless Look has
        /// already filled _horse. The third Run argument looks like a time limit; Ride gets 200
        /// against 150 for the others.
        /// </summary>
        private static IEnumerator Suite(TestPilot t) {
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Horses", true);
            PilotKit.Cfg("0 - Features", "Mounts", true);
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            Mounts.Apply();
            yield return t.Run("horse", "eight coats in a row", c => Lineup(c), 150f);
            yield return t.Run("horse", "a horse stands, with a deer and a lox for size", c => Look(c), 150f);
            yield return t.Run("horse", "tame, saddle and ride a horse", c => Ride(c), 200f);
            // Horses is switched off again once the checks finish, but Mounts is left on.
            if (_horse != null) PilotKit.Remove(_horse);
            PilotKit.Cfg("0 - Features", "Horses", false);
        }

        private static IEnumerator Look(TestPilot.Check c) {
            yield return PilotDev5.OnLand(c);
            Player player = PilotKit.Me;
            player.SetGodMode(true);
            PilotDev5.ClearAround(player.transform.position, 30f, player);
            PilotDev5.ClearGrowth(player.transform.position, 25f);
            // Each profile value is set just before its spawn, and a frame passes before the next
            // value is written. -1 is written back once all three horses exist.
            Horses.ForceProfile = 1;
            GameObject wide = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f, -8f));
            yield return null;
            Horses.ForceProfile = 2;
            GameObject slim = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f, 8f));
            yield return null;
            Horses.ForceProfile = 0;
            _horse = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(8f, 0f));
            yield return null;
            Horses.ForceProfile = -1;
            // AI is turned off on the two extra horses so they stand still for the captures. The
            // null checks keep a failed spawn from throwing.
            foreach (GameObject p in new[] { wide, slim }) {
                BaseAI ai = p != null ? p.GetComponent<BaseAI>() : null;
                if (ai != null) ai.enabled = false;
            }
            yield return new WaitForSeconds(1.5f);
            if (wide != null) {
                yield return PilotSoak.Vista("horse_shape1_side", Vector3.zero, 90f, 5.5f, 0.6f, c, wide.transform, 1.1f);
                yield return PilotSoak.Vista("horse_shape1_quarter", Vector3.zero, 40f, 5f, 0.9f, c, wide.transform, 1.3f);
            }
            if (slim != null) {
                yield return PilotSoak.Vista("horse_shape2_side", Vector3.zero, 90f, 5.5f, 0.6f, c, slim.transform, 1.1f);
                yield return PilotSoak.Vista("horse_shape2_quarter", Vector3.zero, 40f, 5f, 0.9f, c, slim.transform, 1.3f);
            }
            PilotKit.Remove(wide);
            PilotKit.Remove(slim);

            GameObject deer = PilotKit.Spawn("Deer", PilotKit.Ahead(14f, -5f));
            GameObject lox = PilotKit.Spawn("Lox", PilotKit.Ahead(16f, 7f));
            if (!c.Expect(_horse != null, "no horse")) yield break;
            // The deer and lox have their AI turned off too, so all three keep their places for
            // the size comparison shot.
            foreach (GameObject p in new[] { _horse, deer, lox }) {
                BaseAI ai = p != null ? p.GetComponent<BaseAI>() : null;
                if (ai != null) ai.enabled = false;
            }
            yield return new WaitForSeconds(2f);

            Character horse = _horse.GetComponent<Character>();
            c.Put("name", Localization.instance.Localize(horse.m_name));
            c.Put("tameable", _horse.GetComponent<Tameable>() != null);
            c.Put("monster_ai", _horse.GetComponent<MonsterAI>() != null);
            // The bounds start as a zero-size box at the root and then grow to cover every skinned
            // mesh. The root position is therefore always inside the measured size. A height over
            // 1.45 counts as horse-sized.
            Bounds b = new Bounds(_horse.transform.position, Vector3.zero);
            foreach (Renderer r in _horse.GetComponentsInChildren<SkinnedMeshRenderer>()) b.Encapsulate(r.bounds);
            c.Put("size", b.size.ToString("0.00"));
            c.Expect(b.size.y > 1.45f, "the horse is too small: " + b.size.y);

            yield return PilotSoak.Vista("horse_shape0_side", Vector3.zero, 90f, 5.5f, 0.6f, c, _horse.transform, 1.1f);
            yield return PilotSoak.Vista("horse_shape0_quarter", Vector3.zero, 40f, 5f, 0.9f, c, _horse.transform, 1.3f);
            yield return PilotSoak.Vista("horse_front", Vector3.zero, 0f, 4.5f, 0.5f, c, _horse.transform, 1.2f);
            yield return PilotSoak.Vista("horse_head", Vector3.zero, 70f, 2.5f, 0.6f, c, _horse.transform, 1.8f);
            yield return PilotSoak.Vista("horse_with_deer_lox", Vector3.zero, 160f, 13f, 3f, c, _horse.transform, 1f);
            PilotKit.Remove(deer);
            PilotKit.Remove(lox);
        }

        private static IEnumerator Ride(TestPilot.Check c) {
            Player player = PilotKit.Me;
            if (!c.Expect(_horse != null, "no horse")) yield break;
            // Look turned this horse's AI off. It is turned back on here so taming and riding act
            // on a live creature.
            BaseAI ai = _horse.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = true;
            Tameable tame = _horse.GetComponent<Tameable>();
            if (!c.Expect(tame != null, "the horse cannot be tamed")) yield break;
            // Tame is called by name through Harmony's Traverse reflection instead of being called
            // directly.
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);
            Character horse = _horse.GetComponent<Character>();
            c.Put("tamed", horse.IsTamed());
            c.Expect(horse.IsTamed(), "the horse did not take the taming");

            // The player is placed 2.5 m to the horse's right. Height comes from the solid ground
            // there, plus 0.2 to keep the player above the surface, and the player is turned to
            // face the horse.
            Vector3 near = _horse.transform.position + _horse.transform.right * 2.5f;
            ZoneSystem.instance.GetSolidHeight(near, out float ground, 1000);
            near.y = ground + 0.2f;
            player.TeleportTo(near, Quaternion.LookRotation(_horse.transform.position - near), false);
            yield return new WaitForSeconds(1.5f);
            // Clearing the inventory first means Give hands over exactly the one saddle that
            // UseItem then applies.
            PilotKit.ClearBag();
            ItemDrop.ItemData saddle = PilotKit.Give("MP_SaddleHorse", 1);
            if (!c.Expect(saddle != null, "no horse saddle item")) yield break;
            tame.UseItem(player, saddle);
            yield return new WaitForSeconds(1.5f);
            string why;
            // why holds TryRide's reason. It is recorded as an empty string when null and added to
            // the failure message.
            bool rode = Mounts.TryRide(player, tame, out why);
            yield return new WaitForSeconds(2f);
            c.Put("ride_said", why ?? "");
            c.Put("seated", player.IsAttached());
            if (!c.Expect(rode && player.IsAttached(), "could not get on the horse: " + why)) yield break;

            yield return PilotSoak.Vista("horse_ridden_side", Vector3.zero, 90f, 5f, 0.8f, c, _horse.transform, 1.3f);
            yield return PilotSoak.Vista("horse_ridden_quarter", Vector3.zero, 35f, 5f, 1.2f, c, _horse.transform, 1.4f);
            // Direction and start point are taken once. Every frame steers toward this fixed world
            // direction rather than the horse's changing forward.
            Vector3 start = _horse.transform.position;
            Vector3 ahead = _horse.transform.forward;
            Transform headBone = Mounts.Find(_horse.transform, "Head");
            Transform seatBone = Mounts.Find(_horse.transform, "Spine1");
            Transform look = null;
            // The last child named "look" whose parent has a Sadle component is used. It stays
            // null if there is none, and the drift check then fails.
            foreach (Transform t in _horse.GetComponentsInChildren<Transform>()) {
                if (t.name == "look" && t.parent != null && t.parent.GetComponent<Sadle>() != null) look = t;
            }
            float headAhead = float.MaxValue, headSum = 0f;
            int headCount = 0;
            float riderFacing = float.MaxValue;
            Vector3 drift0 = Vector3.zero;
            float drift = 0f;
            bool first = true, shot = false;
            float until = Time.time + 6f;
            // The measurements run for six seconds of game time. Captures taken inside the loop
            // use up part of that window.
            while (Time.time < until) {
                player.SetLookDir(ahead);
                player.SetControls(ahead, false, false, false, false, false, false, false, false, true, false, false);
                yield return new WaitForEndOfFrame();
                Transform tr = _horse.transform;
                if (headBone != null) {
                    // The head offset and the forward vector are both flattened to horizontal. a
                    // is then how far the head sits ahead of the root, in metres. A negative a
                    // means the head trails the root.
                    Vector3 fw = Vector3.ProjectOnPlane(tr.forward, Vector3.up).normalized;
                    float a = Vector3.Dot(Vector3.ProjectOnPlane(headBone.position - tr.position, Vector3.up), fw);
                    headAhead = Mathf.Min(headAhead, a);
                    headSum += a;
                    headCount++;
                }
                // The dot of the two forward vectors is 1 when aligned. The later 0.6 limit allows
                // about 53 degrees, since cos 53° ≈ 0.6.
                riderFacing = Mathf.Min(riderFacing, Vector3.Dot(player.transform.forward, tr.forward));
                if (look != null && seatBone != null) {
                    // The saddle point is taken in the spine bone's local space and compared with
                    // the first sample. Scaling by lossyScale turns the local offset back into
                    // roughly world metres, and the largest offset seen is kept.
                    Vector3 local = seatBone.InverseTransformPoint(look.position);
                    if (first) { drift0 = local; first = false; }
                    drift = Mathf.Max(drift, Vector3.Distance(Vector3.Scale(local - drift0, seatBone.lossyScale), Vector3.zero));
                }
                // Taken once, the first time fewer than three seconds remain.
                if (!shot && until - Time.time < 3f) {
                    shot = true;
                    yield return PilotSoak.Vista("horse_ridden_gallop_side", Vector3.zero, 90f, 6f, 1f, c, _horse.transform, 1.3f);
                }
                yield return null;
            }
            // If the head bone was never found, the mean becomes float.MinValue, so the head check
            // fails rather than dividing by zero.
            float headMean = headCount > 0 ? headSum / headCount : float.MinValue;
            c.Put("head_ahead_min", PilotKit.F(headAhead));
            c.Put("head_ahead_mean", PilotKit.F(headMean));
            c.Put("rider_facing_min", PilotKit.F(riderFacing));
            c.Put("saddle_drift_m", PilotKit.F(drift));
            c.Expect(headMean > 0.1f, "the horse runs tail first (head " + headMean + " m ahead of the root on average, " + headAhead + " at least)");
            c.Expect(riderFacing > 0.6f, "the rider does not face where the horse goes (" + riderFacing + ")");
            c.Expect(look != null && drift < 0.05f, "the saddle moves on the back while galloping (" + drift + " m)");
            yield return PilotSoak.Vista("horse_ridden_run", Vector3.zero, 100f, 6f, 1.2f, c, _horse.transform, 1.3f);
            // Distance is measured from the start point to after the final capture. speed divides
            // it by the nominal 6 s, so 30 m works out to 5 m/s.
            float run = Vector3.Distance(start, _horse.transform.position);
            c.Put("ran_6s", PilotKit.F(run));
            c.Put("speed", PilotKit.F(run / 6f));
            c.Expect(run > 30f, "the horse ran only " + run + " m in 6 s");
            // Both calls are made to dismount. The wait then gives IsAttached time to settle
            // before it is checked.
            player.StopDoodadControl();
            player.AttachStop();
            yield return new WaitForSeconds(2f);
            c.Expect(!player.IsAttached(), "could not get off the horse");
            player.SetGodMode(false);
        }

        private static IEnumerator Lineup(TestPilot.Check c) {
            yield return PilotDev5.OnLand(c);
            Player player = PilotKit.Me;
            player.SetGodMode(true);
            PilotDev5.ClearAround(player.transform.position, 40f, player);
            PilotDev5.ClearGrowth(player.transform.position, 35f);
            List<GameObject> row = new List<GameObject>();
            // Coats 0 to 7 are forced one at a time. The sideways offset (i - 3.5) * 3.4 spreads
            // the row evenly from -11.9 to 11.9, 3.4 apart and centred ahead of the player.
            for (int i = 0; i < 8; i++) {
                HorseCoat.ForceCoat = i;
                GameObject h = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(12f, (i - 3.5f) * 3.4f));
                yield return null;
                if (h != null) {
                    BaseAI ai = h.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;
                    // Each horse is turned toward the player's right, so the row shows its sides
                    // to the player.
                    h.transform.rotation = Quaternion.LookRotation(player.transform.right);
                    row.Add(h);
                }
            }
            HorseCoat.ForceCoat = -1;
            yield return new WaitForSeconds(2f);
            c.Put("horses", row.Count);
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            foreach (GameObject h in row) {
                Tameable tm = h.GetComponent<Tameable>();
                if (tm != null) {
                    string s = tm.GetHoverText();
                    // Only the last line of the hover text is kept. With no newline, LastIndexOf
                    // gives -1, so the start index is 0 and the whole text is used.
                    names.Append(s.Substring(Mathf.Max(0, s.LastIndexOf('\n') + 1))).Append(" | ");
                }
            }
            c.Put("hover", names.ToString());
            yield return PilotSoak.Vista("horse_coats", Vector3.zero, 180f, 3f, 2f, c, player.transform);
            if (row.Count > 0) {
                // These close-ups pick the third, sixth and seventh horses in the row, which
                // relies on all eight having spawned.
                yield return PilotSoak.Vista("horse_mane_close", Vector3.zero, 60f, 3.2f, 0.9f, c, row[2].transform, 1.8f);
                yield return PilotSoak.Vista("horse_tail_close", Vector3.zero, 150f, 3.5f, 0.6f, c, row[5].transform, 1.2f);
                yield return PilotSoak.Vista("horse_side_close", Vector3.zero, 90f, 5f, 0.6f, c, row[6].transform, 1.2f);
            }
            foreach (GameObject h in row) PilotKit.Remove(h);
        }
    }
}
