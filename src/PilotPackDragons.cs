using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// The pack dragon pilot.
//
// Checks, on a real run, that an adult of each wild dragon kind draws with the pack body, walks, takes off
// and flies, and that a young whelp draws with the pack body, each one framed on a cleared open stage.

namespace CysaRa.Content
{
    internal static class PilotPackDragons
    {
        /// <summary>
        /// Both hashes are taken once, when the class loads, and are read from the dragon's
        /// animator while it walks and takes off.
        /// </summary>
        private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int Flying = ZSyncAnimation.GetHash("flying");

        /// <summary>
        /// The suite key. Every case in this file is filed under it, and Register puts the suite in
        /// TestPilot.Suites under it.
        /// </summary>
        private const string S = "packdragons";

        // The share of the frame height the dragon has to fill, and the share the framing aims for.
        private const float Want = 0.3f;
        private const float Aim = 0.45f;

        // How far around the stage the land is cleared and counted.
        private const float Stage = 90f;

        // How many trees, rocks or walls may still stand on the stage.
        private const int OpenEnough = 8;

        // The open stage, set once the land has been found and cleared.
        internal static Vector3 _field;

        internal static void Register()
        {
            // Registering again under the same key replaces the earlier entry and does not add a
            // second one.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The run starts in daylight so the shots taken later are lit.
            PilotDev5.Day();

            // Each t.Run carries a time limit in seconds. The adult cases get the most room
            // because each one walks, takes three shots, takes off and takes a fourth shot.
            yield return t.Run(S, "settings on and the pack bundle", new System.Func<TestPilot.Check, IEnumerator>(c => Ready(c)), 60f);

            // The whole suite stands in one clear open stage.
            yield return t.Run(S, "open land", new System.Func<TestPilot.Check, IEnumerator>(c => Field(c)), 150f);

            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                // The loop variable is captured by the lambda. In C# 5 and later each foreach pass
                // has its own copy, so every case gets its own kind.
                yield return t.Run(S, kind.Key + " pack dragon", new System.Func<TestPilot.Check, IEnumerator>(c => Adult(c, kind)), 200f);
            }

            // The whelp case uses the third kind in the list. WildDragons.Kinds must therefore
            // hold at least three entries, or this line throws.
            yield return t.Run(S, "a pack whelp", new System.Func<TestPilot.Check, IEnumerator>(c => Whelp(c, WildDragons.Kinds[2])), 150f);

            // God and ghost mode were switched on in Field. They are switched off here so the
            // player is not left in them after the suite ends.
            Player me = PilotKit.Me;
            me.SetGodMode(false);
            me.SetGhostMode(false);
            PilotDev5.Day();
            // Only the pack is turned back off. Wild dragons and babies are left on as Ready set
            // them.
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", false, () => !WildDragonPack.On, null);
            WildDragons.Follow();
        }

        // ----- the world is ready -----

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Wild dragons have to be on for a dragon to spawn at all, and the babies for there to be a
            // whelp to draw, then the pack is set on.
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            // Wild dragons are set first, and the babies after the pack.
            yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            WildDragons.Follow();

            // The wait gives the setting changes a second to reach the prefabs before they are
            // read below.
            yield return new WaitForSeconds(1f);

            // A build with no bundle is reported but not stopped here. Each prefab below still
            // fails on its own body.
            c.Put("bundle_loaded", WildDragonPack.HasBundle);
            c.Expect(WildDragonPack.HasBundle, "no mp_packdragons.bundle in this build, the dragons keep their old bodies");

            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                foreach (bool baby in new[] { false, true })
                {
                    // Each kind is checked twice, once as the adult prefab and once as its baby
                    // prefab.
                    string prefab = baby ? WildDragonBabies.PrefabOf(kind) : kind.Prefab;
                    GameObject copy = ZNetScene.instance.GetPrefab(prefab);
                    PackDragonFit fit = WildDragonPack.FitOf(kind.Key, baby);
                    // A prefab that is missing counts as not worn, so it fails both checks below.
                    bool worn = copy != null && WildDragonPack.Worn(copy);

                    // The fit details are written only when a fit exists. Its reason is added only
                    // when one is given.
                    c.Put(prefab, (copy != null ? "prefab" : "no prefab") + ", "
                            + (worn ? "pack body" : "old body")
                            + (fit != null ? ", " + fit.Type + " from " + fit.Asset + ", " + fit.Skins + " skinned, " + fit.Bones + " bones, "
                                   + PilotKit.F(fit.OwnLength) + " m against Moder's " + PilotKit.F(fit.ModerLength) + " m, fit " + PilotKit.F(fit.Fit) + ", " + fit.Aliases + " anchors"
                                   + (string.IsNullOrEmpty(fit.Why) ? "" : ", " + fit.Why) : ""));
                    c.Expect(copy != null, prefab + " is missing");
                    c.Expect(worn, prefab + " kept its old body");
                }
            }
        }

        // ----- the stage -----

        /// <summary>
        /// Finds open land near the player, tries up to three candidates, clears each and counts what still
        /// stands, and keeps the first one that is open enough.
        /// </summary>
        internal static IEnumerator Field(TestPilot.Check c)
        {
            // The stage search starts from land, so the candidates are gathered around a point on
            // the ground.
            yield return PilotDev5.OnLand(c);

            Player me = PilotKit.Me;
            PilotKit.Heal(me);
            // God and ghost mode keep the player alive and out of the way while the land is
            // cleared and the dragons are spawned.
            me.SetGodMode(true);
            me.SetGhostMode(true);

            List<Vector3> picks = PilotDragonWire.Candidates(me.transform.position, 400f);
            c.Put("candidates", picks.Count);
            if (picks.Count == 0)
            {
                // With no candidates, the player's own spot is tried, so there is always at least
                // one place to clear and count.
                picks.Add(me.transform.position);
            }

            int standing = -1;
            // At most three candidates are tried, however many were found.
            for (int i = 0; i < picks.Count && i < 3; i++)
            {
                Vector3 at = picks[i];
                me.TeleportTo(at + Vector3.up * 2f, Quaternion.identity, true);
                yield return new WaitForSeconds(1f);
                // This waits until the teleport ends and the zone loads, for at most 60 seconds in
                // half-second steps. After the timeout it goes on anyway.
                for (float w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)); w += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                // After loading, the spot gets three more seconds to settle before the ground is
                // read.
                yield return new WaitForSeconds(3f);

                float ground;
                if (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
                {
                    // If no solid height is found, the candidate keeps its own height.
                    at.y = ground;
                }
                // The stage is set on every try. If no try is open enough, the last one tried
                // stays the stage, and the check below fails.
                _field = at;

                PilotDev5.ClearAround(_field, 100f, me);
                int felled = 0;

                // The clearing is repeated over a few seconds, then counted.
                for (int round = 0; round < 3; round++)
                {
                    // Each pass may fell things that only appeared after the one before, so the
                    // felled count adds up over all three passes.
                    felled += PilotDragonWire.ClearStage(_field, Stage);
                    yield return new WaitForSeconds(1f);
                }

                // standing starts at -1 and is only replaced here, so it holds the count from the
                // last try made.
                standing = PilotDragonWire.Standing(_field, Stage);
                c.Put("try" + i, at.ToString("F0") + ", felled " + felled + ", standing " + standing);

                if (standing <= OpenEnough)
                {
                    break;
                }
            }

            c.Put("field", _field.ToString("F0"));
            c.Expect(standing <= OpenEnough,
                "no open stage: " + standing + " trees, rocks or walls still stand within " + Stage.ToString("0") + " m");
        }

        // ----- spawning -----

        /// <summary>The prefab, standing on the ground out in the cleared stage.</summary>
        internal static GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject copy = ZNetScene.instance.GetPrefab(prefab);
            if (copy == null)
            {
                return null;
            }
            float ground;
            if (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
            {
                // The spawn is set half a metre above the solid ground. With no ground found, it
                // keeps the height it was given.
                at.y = ground + 0.5f;
            }
            // The spawn faces the sun direction.
            return Object.Instantiate(copy, at, Quaternion.LookRotation(PilotDragonWire.Sun()));
        }

        /// <summary>The animator under the dragon's Visual child.</summary>
        internal static Animator Moves(GameObject go)
        {
            Transform visual = go != null ? go.transform.Find("Visual") : null;
            // Inactive children are searched too, so a disabled animator is still found. StateOf
            // then reports it as "none".
            return visual != null ? visual.GetComponentInChildren<Animator>(true) : null;
        }

        /// <summary>
        /// The state the dragon is playing, by name. "none" is a dragon without an active animator.
        /// </summary>
        internal static string StateOf(Animator moves)
        {
            if (moves == null || !moves.isActiveAndEnabled)
            {
                return "none";
            }
            AnimatorStateInfo now = moves.GetCurrentAnimatorStateInfo(0);
            // The first listed state that matches is returned. A state not in this list reads as
            // "other".
            foreach (string state in new[] { "Ground", "Air", "TakeOff", "Land", "Bite", "Claw", "Breath", "AirAttack", "Scream", "Hit", "Sleep", "Die", "Defend" })
            {
                if (now.IsName(state))
                {
                    return state;
                }
            }
            return "other";
        }

        // ----- the body -----

        /// <summary>
        /// Reports whether a dragon draws with the pack's body, which controller it plays, how many skinned
        /// renderers and bones it carries, and that its animation event bridge is there.
        /// </summary>
        private static void Body(TestPilot.Check c, GameObject dragon, string who)
        {
            Animator moves = Moves(dragon);
            RuntimeAnimatorController controller = moves != null ? moves.runtimeAnimatorController : null;

            int skinned = 0;
            int most = 0;
            foreach (SkinnedMeshRenderer smr in dragon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skinned++;
                // A renderer without a bone array counts as zero bones. most keeps the largest
                // bone count of any one renderer, not the total.
                most = Mathf.Max(most, smr.bones != null ? smr.bones.Length : 0);
            }

            c.Put(who + "_pack", WildDragonPack.Worn(dragon));
            c.Put(who + "_controller", controller != null ? controller.name : "none");
            c.Put(who + "_skinned", skinned);
            c.Put(who + "_bones", most);
            c.Put(who + "_anim_event", moves != null && moves.GetComponent<CharacterAnimEvent>() != null);
            // The seat bone is only reported here. No check below depends on it.
            c.Put(who + "_seat_bone", WildDragonPack.Find(dragon.transform, "Spine1") != null);

            c.Expect(WildDragonPack.Worn(dragon), who + " does not wear the pack body");
            c.Expect(controller != null && controller.name.StartsWith("MP_PackDragon_", System.StringComparison.Ordinal), who + " has no pack animator controller");
            // The body must have at least one skinned renderer, and one of them must carry 20 or
            // more bones.
            c.Expect(skinned >= 1 && most >= 20, who + " has " + skinned + " skinned renderers with " + most + " bones");
            c.Expect(moves != null && moves.GetComponent<CharacterAnimEvent>() != null, who + " has no animation event bridge");
        }

        // ----- an adult -----

        /// <summary>
        /// One adult of one kind: spawned on the cleared stage, walked, framed from the front, side and
        /// quarter, then taken off and framed in flight.
        /// </summary>
        private static IEnumerator Adult(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            // The player is brought back to the stage before each dragon, since Shot moves the
            // player beside the camera.
            me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);

            // The stage is cleared again because things may have grown back or spawned since the
            // last case.
            PilotDev5.ClearAround(_field, 100f, me);
            PilotDragonWire.ClearStage(_field, Stage);

            // The same light is held for every dragon (see PilotSoak.Golden).
            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);

            Vector3 sun = PilotDragonWire.Sun();
            // The adult is spawned 16 m from the stage centre, toward the sun.
            GameObject dragon = Spawn(kind.Prefab, _field + sun * 16f);
            // A missing prefab ends this case here. Nothing else in it can run without a dragon.
            if (!c.Expect(dragon != null, kind.Key + " did not spawn")) yield break;

            Character body = dragon.GetComponent<Character>();
            yield return new WaitForSeconds(4f);

            // An airborne spawn is brought down before it is walked.
            if (body.IsFlying()) { body.Land(); yield return new WaitForSeconds(5f); }

            MonsterAI ai = dragon.GetComponent<MonsterAI>();
            // The AI is switched off so that only this test's move commands drive the dragon.
            if (ai != null) { ai.enabled = false; }

            Body(c, dragon, kind.Lower);

            // Walked forward, with its forward speed and state read from the animator.
            Animator moves = Moves(dragon);
            float most_speed = 0f;
            string walking = "none";
            float held = 0f;
            // The dragon is pushed forward every frame for 2.5 seconds. walking ends up as the
            // state seen on the last frame, while most_speed keeps the peak.
            while (held < 2.5f)
            {
                body.SetMoveDir(dragon.transform.forward);
                if (moves != null)
                {
                    most_speed = Mathf.Max(most_speed, moves.GetFloat(Forward));
                    walking = StateOf(moves);
                }
                yield return null;
                held += Time.deltaTime;
            }
            body.SetMoveDir(Vector3.zero);
            c.Put("walk_forward_speed", PilotKit.F(most_speed));
            c.Put("walk_state", walking);
            c.Expect(most_speed > 0.1f, kind.Key + " walked but forward_speed stayed at " + PilotKit.F(most_speed));

            c.Expect(walking == "Ground", kind.Key + " walked in the " + walking + " state");

            // An adult that walked too far from the stage is put back where the camera is aimed.
            yield return new WaitForSeconds(1.5f);
            // An adult that wandered more than 45 m is set back at the spawn point, 16 m toward
            // the sun.
            if (Vector3.Distance(dragon.transform.position, _field) > 45f)
            {
                Vector3 near = _field + sun * 16f;
                float ground;
                if (ZoneSystem.instance.GetSolidHeight(near, out ground, 1000))
                {
                    near.y = ground + 0.5f;
                }
                dragon.transform.position = near;
            }
            PilotDragonWire.Turn(dragon, sun);
            yield return new WaitForSeconds(1.5f);

            Bounds box = PilotDragonWire.Body(dragon);
            float length = PilotDragonWire.Along(dragon, box);
            // The camera height is 35 percent of the box height, kept between 1.5 and 6 m. For
            // example, a box 10 m tall gives 3.5 m.
            float up = Mathf.Clamp(box.size.y * 0.35f, 1.5f, 6f);
            c.Put("scale", PilotKit.F(dragon.transform.localScale.x));
            c.Put("body_length", PilotKit.F(length));
            c.Put("box", PilotKit.F(box.size.x) + " x " + PilotKit.F(box.size.y) + " x " + PilotKit.F(box.size.z));

            float yaw = dragon.transform.eulerAngles.y;
            // Each shot starts at 1.0 body length away and may be narrowed to 0.7 lengths or
            // widened to 1.2.
            yield return Shot(kind.Lower + "_front", box, yaw, length, up, length * 0.7f, length * 1.2f, c, dragon);
            // The side shot turns by Stage, which is 90, the same number as the stage radius, so
            // it is a quarter turn.
            yield return Shot(kind.Lower + "_side", box, yaw + Stage, length, up, length * 0.7f, length * 1.2f, c, dragon);
            yield return Shot(kind.Lower + "_quarter", box, yaw + 45f, length, up, length * 0.7f, length * 1.2f, c, dragon);

            // Took off, by asking its own body to, and watched rising.
            body.TakeOff();
            bool flying = false;
            string rising = "none";
            held = 0f;
            while (held < 4f)
            {
                // Forward plus 0.8 up, normalised, aims the climb at about 39 degrees.
                body.SetMoveDir((dragon.transform.forward + Vector3.up * 0.8f).normalized);
                if (moves != null)
                {
                    // Flying is latched. One frame with the flag set is enough, even if it clears
                    // again later.
                    flying |= moves.GetBool(Flying);
                    string now = StateOf(moves);
                    // rising keeps the last take-off or air state seen. It stays "none" only if
                    // neither was ever played.
                    if (now == "TakeOff" || now == "Air") { rising = now; }
                }
                yield return null;
                held += Time.deltaTime;
            }
            c.Put("takeoff_flying", flying);
            c.Put("takeoff_state", rising);
            c.Put("takeoff_height", PilotKit.F(dragon.transform.position.y - _field.y));
            c.Expect(body.IsFlying() && flying, kind.Key + " did not take off");

            c.Expect(rising != "none", kind.Key + " never played its take off or flight animation");
            box = PilotDragonWire.Body(dragon);
            // The flight shot follows the dragon's transform, so the camera travels with it in the
            // air. The box is measured again because the dragon has moved.
            yield return Shot(kind.Lower + "_flight", box, dragon.transform.eulerAngles.y + 120f, length * 1.2f, 2f, length * 0.8f, length * 1.5f, c, dragon, dragon.transform);
            body.SetMoveDir(Vector3.zero);
            PilotDev5.Day();

            // The dragon is destroyed through ZNetScene so the networked object is removed too,
            // and the next kind starts on an empty stage.
            ZNetScene.instance.Destroy(dragon);
            yield return new WaitForSeconds(1f);
        }

        // ----- a whelp -----

        /// <summary>
        /// A whelp, spawned on the cleared stage, tamed, checked for the pack body and its round reshape
        /// or its own whelp body, and framed from the side at its own size.
        /// </summary>
        private static IEnumerator Whelp(TestPilot.Check c, WildDragonKind kind)
        {
            Player me = PilotKit.Me;
            me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
            yield return new WaitForSeconds(1.5f);

            PilotDev5.ClearAround(_field, 100f, me);
            PilotDragonWire.ClearStage(_field, Stage);

            // The whelp is spawned 6 m toward the sun, closer than the adults' 16 m because it is
            // smaller.
            GameObject whelp = Spawn(WildDragonBabies.PrefabOf(kind), _field + PilotDragonWire.Sun() * 6f);
            if (!c.Expect(whelp != null, "the whelp did not spawn")) yield break;

            yield return new WaitForSeconds(3f);
            // Taming reaches everything within 5 m of the whelp.
            Tameable.TameAllInArea(whelp.transform.position, 5f);
            yield return new WaitForSeconds(1.5f);

            Character character = whelp.GetComponent<Character>();
            MonsterAI ai = whelp.GetComponent<MonsterAI>();
            if (ai != null) { ai.enabled = false; }
            c.Put("tamed", character.IsTamed());

            Body(c, whelp, "whelp");

            PackDragonBody pack = whelp.GetComponent<PackDragonBody>();
            yield return new WaitForSeconds(0.5f);
            c.Put("whelp_scale", PilotKit.F(whelp.transform.localScale.x));
            c.Put("whelp_round", pack != null ? PilotKit.F(pack.Round) : "none");

            // A whelp either wears its own whelp body or is drawn round by the pack body.
            WhelpBody own = whelp.GetComponent<WhelpBody>();
            bool rebound = own != null && own.isActiveAndEnabled && own.Current != WhelpBody.Off;
            c.Put("whelp_body", rebound ? "own whelp body" : "pack body");
            // Either body passes. The pack's round reshape has to be above 0.5.
            c.Expect(rebound || (pack != null && pack.Round > 0.5f), "the young whelp is not drawn round with a big head");

            // The same light is held for the whelp (see PilotSoak.Golden).
            PilotSoak.Golden();
            yield return new WaitForSeconds(1.5f);

            // The whelp is turned 90 degrees left of the sun direction before its side shot.
            PilotDragonWire.Turn(whelp, Quaternion.Euler(0f, -90f, 0f) * PilotDragonWire.Sun());
            yield return new WaitForSeconds(0.5f);
            Bounds box = PilotDragonWire.Body(whelp);
            float size = Mathf.Max(new[] { box.size.x, box.size.y, box.size.z });
            // The distance grows with the whelp's largest box side. For example, a 2 m whelp gives
            // 2.5 + 1.2 = 3.7 m, then it is kept between 1.8 and 4.
            yield return Shot("whelp_side", box, whelp.transform.eulerAngles.y + Stage, 2.5f + size * 0.6f, 2f, 1.8f, 4f, c, whelp);

            PilotDev5.Day();
            ZNetScene.instance.Destroy(whelp);
            yield return new WaitForSeconds(1f);
        }

        // ----- the file -----

        /// <summary>
        /// The shot of a dragon. The distance is narrowed until the dragon fills enough of the frame, the
        /// camera is turned around the dragon until nothing stands between them, the player is set aside,
        /// and the shot is filed through PilotSoak.Vista.
        /// </summary>
        internal static IEnumerator Shot(string name, Bounds box, float turn, float far, float up, float least, float most, TestPilot.Check c, GameObject subject, Transform follow = null)
        {
            // The game camera is used when there is one. Camera.main is the fallback.
            Camera camera = (GameCamera.instance != null) ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            Vector3 on = box.center;

            float use = Mathf.Clamp(far, least, most);
            float fraction = 0f;

            // Up to three passes close in on the dragon until it fills the wanted share of the frame.
            for (int pass = 0; pass < 3; pass++)
            {
                // One pass moves the distance once, so there are at most three moves. After that
                // the fraction is measured again below.
                fraction = PilotDragonWire.Fraction(camera, PilotDragonWire.Spot(on, turn, use, up), on, box);
                if (fraction >= Want)
                {
                    break;
                }
                // The distance is cut by fraction / Aim, held between 0.4 and 0.9, and never goes
                // below least. For example, 0.18 / 0.45 gives 0.4, so 10 m becomes 4 m. A fraction
                // near zero uses 0.5.
                float next = Mathf.Max(least, use * Mathf.Clamp(fraction > 0.01f ? fraction / Aim : 0.5f, 0.4f, 0.9f));
                // The loop stops when the distance would shrink by less than 5 cm, which also
                // covers being held at least.
                if (next >= use - 0.05f)
                {
                    break;
                }
                use = next;
            }

            // A blocked view is turned around the dragon in 30 degree steps until one is clear.
            bool blocked = follow == null && PilotDragonWire.Blocked(on, PilotDragonWire.Spot(on, turn, use, up), subject);
            if (blocked)
            {
                // Eleven more turns of 30 degrees try every other direction around the dragon. If
                // none is clear, the first angle is kept and the check fails.
                for (int step = 1; step < 12 && blocked; step++)
                {
                    float again = turn + step * 30f;
                    if (!PilotDragonWire.Blocked(on, PilotDragonWire.Spot(on, again, use, up), subject))
                    {
                        turn = again;
                        blocked = false;
                        break;
                    }
                }
            }

            // The fraction is measured again at the final angle. This is the value that is
            // reported and checked.
            fraction = PilotDragonWire.Fraction(camera, PilotDragonWire.Spot(on, turn, use, up), on, box);

            // The player is set down beside the camera's spot rather than over the dragon.
            Player me = PilotKit.Me;
            if (follow == null && me != null)
            {
                // The player is set 1.5 m beyond the camera spot, on the ground, so they stand
                // behind the camera and not in the frame.
                Vector3 aside = PilotDragonWire.Spot(on, turn, use + 1.5f, 0f);
                float at;
                if (ZoneSystem.instance.GetSolidHeight(aside, out at, 1000))
                {
                    aside.y = at + 0.2f;
                }
                me.transform.position = aside;
            }

            // The camera looks at the box centre, measured relative to the followed transform when
            // following. Otherwise it looks 1.25 m up.
            float target = follow != null ? on.y - follow.position.y : 1.25f;

            yield return PilotSoak.Vista(
                "packdragons_" + name, on, turn, use, up, c,
                follow,
                target,
                null, false, null);

            c.Put(name + "_fraction", PilotKit.F(fraction));
            c.Put(name + "_far_up", PilotKit.F(use) + " m, " + PilotKit.F(up) + " m up");
            c.Expect(fraction >= Want, name + " shows the dragon at " + PilotKit.F(fraction) + " of the frame height, under " + PilotKit.F(Want));
            c.Expect(!blocked, name + " has something between the camera and the dragon from every side");
        }
    }
}
