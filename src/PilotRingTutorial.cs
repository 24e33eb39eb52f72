/*
 * Runs an in-game test suite, registered with TestPilot under the key in S, that walks the Lantern
 * Ring tutorial from start to finish. Tutorial runs ten timed checks in a fixed order, and each
 * one builds on the state the one before left behind. Setup clears the rings and the saved flag
 * and spawns a greyling into _foe. Later checks put the ring on, wait for the Bearer, step through
 * the tutorial with RingTutorial.Next, then check the ending, no repeat, replay and the off
 * setting. Shot takes screenshots and adds the kept paths to Shots, which the final Count check
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Walks through the tutorial a first Lantern Ring sets off: when it starts, how the Last Bearer looks, that the area is safe,
    /// the steps, the farewell, that it does not repeat, replay and skip, and turning it off.
    /// </summary>
    internal static class PilotRingTutorial
    {
        /// <summary>
        /// Suite key, also passed as the first argument to every Run call.
        /// </summary>
        private const string S = "ringtutorial";

        /// <summary>
        /// Colour index given to SetColour in Setup and used again in Looks to check the Bearer's
        /// tone.
        /// </summary>
        private const int Colour = 3;

        /// <summary>
        /// Greyling spawned in Setup and used by Safe; it is removed in Replay or at the end of
        /// Tutorial, whichever comes first.
        /// </summary>
        private static Character _foe;

        /// <summary>
        /// Paths of the screenshots that were kept during this run.
        /// </summary>
        private static readonly List<string> Shots = new List<string>();

        /// <summary>
        /// Shader property id looked up once and used by Brightest to read emission colours.
        /// </summary>
        private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");

        internal static void Register()
        {
            TestPilot.Suites[S] = Tutorial;
        }

        private static IEnumerator Tutorial(TestPilot t)
        {
            // Cleared first so Count only sees the shots from this run.
            Shots.Clear();
            // Each Run gets a name, the check coroutine cast to Func so the coroutine overload is
            // chosen, and a time limit in seconds. Checks rely on state left by earlier ones, so
            // their order matters.
            yield return t.Run(S, "setup", (Func<TestPilot.Check, IEnumerator>)Setup, 60f);
            yield return t.Run(S, "picking up the ring does not start it", (Func<TestPilot.Check, IEnumerator>)PickUp, 30f);
            yield return t.Run(S, "putting the ring on starts it", (Func<TestPilot.Check, IEnumerator>)Starts, 60f);
            yield return t.Run(S, "a fully geared warrior with glowing eyes", (Func<TestPilot.Check, IEnumerator>)Looks, 30f);
            yield return t.Run(S, "area is safe", (Func<TestPilot.Check, IEnumerator>)Safe, 40f);
            yield return t.Run(S, "steps advance with prompts and a demonstration", (Func<TestPilot.Check, IEnumerator>)Steps, 120f);
            yield return t.Run(S, "salutes, rises and is saved", (Func<TestPilot.Check, IEnumerator>)Finishes, 40f);
            yield return t.Run(S, "putting it on again does not repeat", (Func<TestPilot.Check, IEnumerator>)NoRepeat, 30f);
            yield return t.Run(S, "replay and skip", (Func<TestPilot.Check, IEnumerator>)Replay, 60f);
            yield return t.Run(S, "setting off", (Func<TestPilot.Check, IEnumerator>)SettingOff, 30f);
            // Count does not yield, so it is passed as an Action and given no time limit.
            yield return t.Run(S, "shots", (Action<TestPilot.Check>)Count);

            // Only needed when Replay did not already remove the greyling and clear _foe.
            if (_foe != null)
            {
                PilotKit.Remove(_foe.gameObject);
            }
        }

        private static List<ItemDrop.ItemData> Rings(Player p)
        {
            // ToList takes a snapshot, so DropRings can remove items from the inventory while it
            // loops over the result.
            return p.GetInventory().GetAllItems().Where(LanternRing.IsRing).ToList();
        }

        private static void DropRings(Player p)
        {
            foreach (ItemDrop.ItemData ring in Rings(p))
            {
                if (ring.m_equipped)
                {
                    // Unequipped first, so the ring is no longer worn when it leaves the
                    // inventory.
                    p.UnequipItem(ring, false);
                }
                p.GetInventory().RemoveItem(ring);
            }
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // These expectations are only recorded; Setup carries on even when they fail.
            c.Expect(LanternRing.On, "Lantern Ring is on");
            c.Expect(RingTutorial.Wanted != null && RingTutorial.Wanted.Value, "Ring tutorial is on by default");
            c.Expect(ZNetScene.instance.GetPrefab(RingTutorial.PrefabHash) != null, "the Last Bearer prefab is registered");

            // Forces the setting on and ends any running tutorial, then waits six seconds for it
            // to wind down before the state is reset.
            RingTutorial.Wanted.Value = true;
            RingTutorial.Skip();
            yield return new WaitForSeconds(6f);

            DropRings(p);
            // Removing this key makes the character look as if it has never finished the tutorial.
            p.m_customData.Remove("mp_lr_tutorial");
            LanternRing.SetColour(p, Colour, false);
            PilotDev5.ClearAround(p.transform.position, 40f, null);
            yield return new WaitForSeconds(1f);

            _foe = PilotDev5.Foe("Greyling", 9f, 4f);
            c.Expect(_foe != null, "a greyling stands nearby");
            yield return new WaitForSeconds(2f);

            // Armed only after the cleanup, so the next ring put on counts as a first ring.
            RingTutorial.Arm(p);
            c.Expect(RingTutorial.Armed, "armed for a first ring");
            c.Put("colour", LanternRing.NameOf(LanternRing.ColourOf(p)));
        }

        private static IEnumerator PickUp(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Gives the ring without putting it on, so PickUp can show that owning a ring alone
            // starts nothing.
            PilotKit.Give("MP_LanternRing_Green", 1, 1);
            yield return new WaitForSeconds(4f);
            c.Expect(Rings(p).Count == 1, "the ring is in the bag");
            // Both checks matter: the tutorial must not be active, and no Run may be pending
            // either.
            c.Expect(!RingTutorial.Active && RingTutorial.Run == null, "getting the ring alone does not start it");
        }

        private static IEnumerator Starts(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            var ring = Rings(p).FirstOrDefault();
            c.Expect(ring != null && p.EquipItem(ring, true), "the ring goes on");

            // Polls once per frame, for up to 20 seconds, until the Bearer object appears.
            float until = Time.time + 20f;
            while (RingTutorial.Bearer == null && Time.time < until)
            {
                yield return null;
            }

            GameObject body = RingTutorial.Bearer;
            c.Expect(body != null, "the Last Bearer comes down");
            // Every later check in this step needs the body, so it stops here without it.
            if (body == null)
            {
                yield break;
            }

            c.Expect(RingTutorial.Active, "the tutorial started on putting the ring on");
            var bearer = body.GetComponent<Character>();
            // Passes only when max health is at most 1000.
            c.Expect(bearer != null && bearer.GetMaxHealth() <= 1000f, "normal human health");
            c.Put("health", bearer != null ? bearer.GetMaxHealth().ToString("F0") : "?");

            yield return new WaitForSeconds(2.2f);
            // The player faces a point 2.5 m to the Bearer's right instead of his centre before
            // the landing shot.
            PilotDev5.Face(p, body.transform.position + body.transform.right * 2.5f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("ringtut2-landing", c);

            until = Time.time + 12f;
            // Step stays below zero until he starts talking; the wait ends when it changes or
            // after 12 seconds, and then it must be exactly 0.
            while (RingTutorial.Step < 0 && Time.time < until)
            {
                yield return null;
            }
            c.Expect(RingTutorial.Step == 0, "he lands and starts talking");

            yield return new WaitForSeconds(0.3f);
            c.Expect(GameObject.Find("MP_RingBearerPillar") == null, "the light pillar is gone after landing");
        }

        private static IEnumerator Looks(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            GameObject body = RingTutorial.Bearer;
            if (body == null)
            {
                c.Fail("no Last Bearer");
                yield break;
            }

            var bearer = body.GetComponent<Character>();
            c.Expect(VikingBody.IsViking(bearer), "built on the player body like the barracks steward");

            ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
            // Compares the item hashes stored on the ZDO with the stable hash of each prefab name.
            // An unset slot reads 0, so a missing piece fails.
            c.Expect(zdo.GetInt(ZDOVars.s_helmetItem, 0) == "HelmetFlametal".GetStableHashCode(), "flametal helmet");
            c.Expect(zdo.GetInt(ZDOVars.s_chestItem, 0) == "ArmorFlametalChest".GetStableHashCode(), "flametal chest");
            c.Expect(zdo.GetInt(ZDOVars.s_legItem, 0) == "ArmorFlametalLegs".GetStableHashCode(), "flametal legs");
            c.Expect(zdo.GetInt(ZDOVars.s_shoulderItem, 0) == "CapeAsh".GetStableHashCode(), "ash cape");
            // The weapon slots are only checked for being non-zero, so any items count.
            c.Expect(zdo.GetInt(ZDOVars.s_rightItem, 0) != 0 && zdo.GetInt(ZDOVars.s_leftItem, 0) != 0, "sword and shield in hand");
            c.Expect(zdo.GetInt(ZDOVars.s_trinketItem, 0) == "MP_LanternRing_Green".GetStableHashCode(), "wears the ring");

            var look = body.GetComponent<RingBearerBody>();
            var eyes = body.GetComponentsInChildren<Transform>().Where(x => x.name == "ring_bearer_eye").ToList();
            c.Expect(eyes.Count == 2 && eyes.All(e => e.gameObject.activeInHierarchy), "two glowing eyes");
            // Only the blue channel is compared, within 0.01, against the tone of Colour.
            c.Expect(look != null && Mathf.Abs(look.Tone.b - LanternRing.Tone(Colour).b) < 0.01f, "eyes and aura in the ring's colour");
            if (eyes.Count == 2 && look != null && look.Head != null)
            {
                // Recorded as data only; no expectation rests on this distance.
                c.Put("eye_from_head", Vector3.Distance(eyes[0].position, look.Head.position).ToString("F2"));
            }

            // Puts the player 2.2 m in front of the Bearer and 0.4 m to the side for a close shot
            // of the eyes.
            p.transform.position = body.transform.position + body.transform.forward * 2.2f + body.transform.right * 0.4f;
            PilotDev5.Face(p, body.transform.position + Vector3.up);

            // Gets write access to the camera's m_distance field through a field reference; it is
            // only used when both this reference and the camera exist.
            AccessTools.FieldRef<GameCamera, float> far = SafeAccess.FieldRef<GameCamera, float>("m_distance");
            float was = GameCamera.instance != null && far != null ? far(GameCamera.instance) : 0f;
            if (GameCamera.instance != null && far != null)
            {
                // Zooms the camera in to 1.2 for the eye shot. The old value is kept in was.
                far(GameCamera.instance) = 1.2f;
            }
            yield return new WaitForSeconds(1.2f);
            yield return Shot("ringtut2-eyes", c);
            if (GameCamera.instance != null && far != null)
            {
                // Restores the old distance but never below 3; for example, a value of 1.5 comes
                // back as 3.
                far(GameCamera.instance) = Mathf.Max(was, 3f);
            }

            // Steps the player back to 4 m so the next checks start from a distance.
            p.transform.position = body.transform.position + body.transform.forward * 4f + body.transform.right * 1.5f;
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Safe(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Skipped rather than failed when the greyling is gone or dead.
            if (_foe == null || _foe.IsDead())
            {
                c.Skip("no greyling left to test with");
                yield break;
            }

            BaseAI ai = _foe.GetBaseAI();
            if (ai != null)
            {
                // Switches the AI on so the greyling gets a chance to react while the tutorial
                // runs.
                ai.enabled = true;
            }
            yield return new WaitForSeconds(2f);
            c.Expect(ai != null && RingTutorial.Scared.Contains(ai), "the greyling is scared off");

            bool god = p.InGodMode();
            // God mode is switched off so the hit below can really lower health; the old state is
            // put back after the reading.
            p.SetGodMode(false);
            yield return new WaitForSeconds(0.3f);

            float before = p.GetHealth();
            var hit = new HitData();
            // A 30-point blunt hit from the greyling, applied directly to the player.
            hit.m_damage.m_blunt = 30f;
            hit.m_point = p.GetCenterPoint();
            hit.m_dir = Vector3.forward;
            hit.SetAttacker(_foe);
            p.Damage(hit);
            yield return new WaitForSeconds(1f);

            float after = p.GetHealth();
            p.SetGodMode(god);
            c.Put("health", before.ToString("F1") + " to " + after.ToString("F1"));
            // Allows one point of slack: going from 100 to 99.5 passes, going from 100 to 70
            // fails.
            c.Expect(after >= before - 1f, "the player takes no damage");

            var monster = ai as MonsterAI;
            c.Expect(monster == null || monster.GetTargetCreature() != p, "the greyling is not after the player");
            c.Put("foe_apart", Vector3.Distance(p.transform.position, _foe.transform.position).ToString("F1"));
        }

        private static IEnumerator Steps(TestPilot.Check c)
        {
            int count = RingTutorial.StepCount;
            bool team = (LanternTeam.Team != null && LanternTeam.Team.Value) || (LanternTeam.Support != null && LanternTeam.Support.Value);
            // Three base steps plus one or two for each feature that is on. With powers, flight,
            // team and oath all on, expected is 3 + 2 + 1 + 1 + 1 = 8. For flight and oath, any
            // value other than false counts as on.
            int expected = 3
                + (LanternPowers.On ? 2 : 0)
                + (LanternRing.FlightOn != false ? 1 : 0)
                + (team ? 1 : 0)
                + (RingOath.On != false ? 1 : 0);
            c.Expect(count == expected, "steps for the features that are on: " + count + " of " + expected);

            int seen = 0;
            bool demo = false;
            // Advances every step but the last one, which Finishes needs. With 8 steps it goes
            // from index 0 to 6, seen ends at 7, and Step rests at 7. The loop also stops if the
            // tutorial ends or Step goes negative.
            while (RingTutorial.Active && RingTutorial.Step >= 0 && RingTutorial.Step < count - 1)
            {
                int at = RingTutorial.Step;
                c.Expect(RingTutorial.Prompt.Length > 0, "step " + (at + 1) + " shows a key prompt");

                // Only the first step gets the hover, glow, framing and prompt-shot checks.
                if (at == 0)
                {
                    yield return new WaitForSeconds(0.6f);
                    GameObject bearer = RingTutorial.Bearer;
                    var look = bearer != null ? bearer.GetComponent<RingBearerBody>() : null;
                    string hover = look != null ? look.GetHoverText() : "";
                    c.Put("bearer_hover", hover.Replace("\n", " | "));
                    // A hover text that still holds "$KEY" has keys that were not filled in with
                    // real bindings.
                    c.Expect(hover.Length > 0 && hover.IndexOf("$KEY", StringComparison.Ordinal) < 0, "the Bearer's hover shows the real keys");

                    string where;
                    int lights;
                    float brightest = Brightest(bearer, out where, out lights);
                    c.Put("bearer_brightest", PilotKit.F(brightest) + " on " + where);
                    c.Put("bearer_lights", lights);
                    // The brightest emission channel on the Bearer, ignoring the eyes and
                    // particles, must be at most 0.2.
                    c.Expect(brightest <= 0.2f, "no bright glow left on the Bearer, the brightest is " + PilotKit.F(brightest) + " on " + where);
                    c.Expect(lights <= 1, "only the Bearer's own dim lamp is lit, found " + lights);

                    if (bearer != null)
                    {
                        Vector3 spot = bearer.transform.position + bearer.transform.forward * 3.4f + bearer.transform.right * 1.3f;
                        float ground;
                        // Snaps the spot down to solid ground plus 0.1 m when a height is found;
                        // otherwise the spot keeps the Bearer's own height.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000))
                        {
                            spot.y = ground + 0.1f;
                        }
                        Player me = PilotKit.Me;
                        me.transform.position = spot;
                        PilotDev5.Face(me, bearer.transform.position + Vector3.up * 1.2f);
                        yield return new WaitForSeconds(0.8f);
                        // Facing is set again after the 0.8-second wait, just before the frame is
                        // checked.
                        PilotDev5.Face(me, bearer.transform.position + Vector3.up * 1.2f);

                        Camera cam = Camera.main;
                        if (cam != null)
                        {
                            Vector3 view = cam.WorldToViewportPoint(bearer.transform.position + Vector3.up * 1.1f);
                            c.Put("bearer_on_screen", view.ToString("F2"));
                            // z above zero means the point is in front of the camera; x and y must
                            // sit inside a margin of the viewport.
                            c.Expect(view.z > 0f && view.x > 0.1f && view.x < 0.9f && view.y > 0.05f && view.y < 0.95f, "the Bearer is in frame for the prompt shot");
                        }
                    }
                    yield return Shot("ringtut2-prompt", c);
                }

                // demo makes sure this shot is taken once, at step index 2, and only when powers
                // are on.
                if (!demo && LanternPowers.On && at == 2)
                {
                    demo = true;
                    yield return new WaitForSeconds(1.35f);
                    yield return Shot("ringtut2-demo", c);
                    // Only the first line of the prompt is recorded.
                    c.Put("prompt_power", RingTutorial.Prompt.Split('\n')[0]);
                }

                // Each advance must move Step on by exactly one within half a second.
                RingTutorial.Next();
                yield return new WaitForSeconds(0.5f);
                c.Expect(RingTutorial.Step == at + 1, "step " + (at + 1) + " goes on to " + (at + 2));
                seen++;
            }

            c.Put("advanced", seen);
            c.Expect(RingTutorial.Active && RingTutorial.Step == count - 1, "on the last step");
        }

        private static IEnumerator Finishes(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The body is read before Next so it can still be tested after the farewell.
            GameObject body = RingTutorial.Bearer;
            // Calling Next on the last step starts the farewell.
            RingTutorial.Next();
            yield return new WaitForSeconds(1f);
            if (body != null)
            {
                PilotDev5.Face(p, body.transform.position + body.transform.right * 1.5f);
            }
            yield return Shot("ringtut2-farewell", c);

            float until = Time.time + 12f;
            // Waits up to 12 seconds for the tutorial to end on its own.
            while (RingTutorial.Active && Time.time < until)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);

            c.Expect(!RingTutorial.Active, "the tutorial ended");
            // Unity's overloaded equality makes a destroyed GameObject compare equal to null, so
            // this passes once the Bearer has been removed.
            c.Expect(body == null, "the Last Bearer rose away");
            c.Expect(RingTutorial.Done(p), "saved as done on the character");
            c.Expect(RingTutorial.Scared.Count == 0, "the creatures are back to normal");
            c.Expect(RingTutorial.Bodies.Count == 0, "no Last Bearer left behind");
            c.Expect(GameObject.Find("MP_RingTutorialPrompt") == null, "the key prompt is gone");
        }

        private static IEnumerator NoRepeat(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            var ring = Rings(p).FirstOrDefault();
            if (ring != null && ring.m_equipped)
            {
                p.UnequipItem(ring, false);
            }
            yield return new WaitForSeconds(0.5f);

            // Arms again on purpose, so only the saved done flag can stop a second run.
            RingTutorial.Arm(p);
            c.Expect(ring != null && p.EquipItem(ring, true), "the ring goes back on");
            yield return new WaitForSeconds(6f);
            c.Expect(!RingTutorial.Active && RingTutorial.Bearer == null, "putting it on again does not start it");
        }

        private static IEnumerator Replay(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Recorded before the greyling is removed, for comparison if the replay fails to
            // start.
            c.Put("foe_hunting_before", RingTutorial.Fighting(p).ToString());
            c.Put("busy_before", RingTutorial.Busy(p).ToString());
            if (_foe != null)
            {
                PilotKit.Remove(_foe.gameObject);
                // Cleared so the end of Tutorial does not try to remove the greyling again.
                _foe = null;
            }
            yield return new WaitForSeconds(0.5f);

            c.Expect(RingTutorial.Replay(), "the replay starts");
            float until = Time.time + 20f;
            while (RingTutorial.Step < 0 && Time.time < until)
            {
                yield return null;
            }
            // Expect returns whether it passed; on a failure, extra state is recorded to explain
            // the failure.
            if (!c.Expect(RingTutorial.Step == 0, "the replay talks"))
            {
                c.Put("busy_after", RingTutorial.Busy(p) + ", fighting " + RingTutorial.Fighting(p) + ", ground " + p.IsOnGround()
                    + ", boss " + RingTutorial.BossNear(p.transform.position, 60f));
            }

            RingTutorial.Skip();
            until = Time.time + 12f;
            while (RingTutorial.Active && Time.time < until)
            {
                yield return null;
            }
            c.Expect(!RingTutorial.Active, "skip ends it");
            // Skipping a replay must not clear the saved done flag.
            c.Expect(RingTutorial.Done(p), "still saved as done");
        }

        private static IEnumerator SettingOff(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Turns the setting off and then resets the ring, flag and arming as in Setup, so only
            // the setting can keep the tutorial from starting.
            RingTutorial.Wanted.Value = false;
            DropRings(p);
            p.m_customData.Remove("mp_lr_tutorial");
            RingTutorial.Arm(p);

            var ring = PilotKit.Give("MP_LanternRing_Green", 1, 1);
            if (ring != null)
            {
                p.EquipItem(ring, true);
            }
            yield return new WaitForSeconds(5f);
            c.Expect(!RingTutorial.Active, "off means no tutorial");

            // Turns the setting back on and writes the done flag, so the character is left as
            // finished.
            RingTutorial.Wanted.Value = true;
            p.m_customData["mp_lr_tutorial"] = "1";
        }

        /// <summary>The strongest emission on the body, leaving out the eyes and particles, and how many lights are on.</summary>
        private static float Brightest(GameObject body, out string where, out int lights)
        {
            // Returns 0 with "nothing" and no lights when there is no body.
            float best = 0f;
            where = "nothing";
            lights = 0;
            if (body == null)
            {
                return best;
            }

            var block = new MaterialPropertyBlock();
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
            {
                // Skips renderers that are disabled, the eye renderers and all particle renderers.
                if (!r.enabled || r.name == "ring_bearer_eye" || r is ParticleSystemRenderer)
                {
                    continue;
                }

                // Reads shared materials, which does not create per-renderer material copies.
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !m.HasProperty(GlowId))
                    {
                        continue;
                    }
                    Color glow = m.GetColor(GlowId);
                    // The level is the largest channel; for example, an emission of (0.1, 0.3,
                    // 0.05) gives 0.3.
                    float level = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                    if (level > best)
                    {
                        best = level;
                        where = r.name + "/" + m.name;
                    }
                }

                // A property block can set emission on one renderer without touching its material,
                // so it is checked as well.
                if (r.HasPropertyBlock())
                {
                    r.GetPropertyBlock(block);
                    if (block.HasColor(GlowId))
                    {
                        Color glow = block.GetColor(GlowId);
                        float level = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                        if (level > best)
                        {
                            best = level;
                            where = r.name + " block";
                        }
                    }
                }
            }

            // Counts enabled Light components, whatever their intensity.
            foreach (Light l in body.GetComponentsInChildren<Light>())
            {
                if (l.enabled)
                {
                    lights++;
                }
            }
            return best;
        }

        /// <summary>A screen shot that is kept only when it is not black, falling back to the common one.</summary>
        private static IEnumerator Shot(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame so the capture holds the finished image.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(PilotDev5.ShotDir(), name + ".png");
            float brightness = -1f;
            try
            {
                // The capture method is found by reflection; if it cannot be found, the exception
                // path is taken and brightness stays at -1.
                Type capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo grab = capture != null ? capture.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                var tex = grab != null ? grab.Invoke(null, null) as Texture2D : null;
                if (tex == null)
                {
                    throw new InvalidOperationException("no screen capture");
                }

                Color32[] pixels = tex.GetPixels32();
                long sum = 0L;
                // Samples every 97th pixel and adds up its red, green and blue values.
                for (int i = 0; i < pixels.Length; i += 97)
                {
                    sum += pixels[i].r + pixels[i].g + pixels[i].b;
                }
                // Averages the samples and divides by 765, the largest r+g+b, to give a value from
                // 0 to 1. A 1920×1080 screen gives 2073600 / 97 + 1 = 21378 samples, the same
                // number the loop reads. The 0.02 threshold is an average r+g+b of about 15.
                brightness = (float)sum / (pixels.Length / 97 + 1) / 765f;
                if (brightness >= 0.02f)
                {
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                }
                // The texture is destroyed whether or not the PNG was written.
                Object.Destroy(tex);
            }
            catch (Exception e)
            {
                TestPilot.Log("ring tutorial screen shot failed: " + e.Message);
            }

            // A dark or failed capture skips this branch and falls back to PilotDev5.Shot.
            if (brightness >= 0.02f)
            {
                Shots.Add(path);
                c.Put("shot_" + name, path);
                TestPilot.Log("screenshot " + path + " brightness " + brightness);
                yield break;
            }

            yield return PilotDev5.Shot(name, c);
            string saved;
            // The fallback path is only counted when it left a non-empty path under the shot key.
            if (c.Data.TryGetValue("shot_" + name, out saved) && !string.IsNullOrEmpty(saved))
            {
                Shots.Add(saved);
            }
        }

        private static void Count(TestPilot.Check c)
        {
            c.Put("count", Shots.Count);
            foreach (string shot in Shots)
            {
                c.Note(Path.GetFileName(shot));
            }
            // Passes with four or more kept shots.
            c.Expect(Shots.Count >= 4, "at least four shots that are not black");
        }
    }
}
