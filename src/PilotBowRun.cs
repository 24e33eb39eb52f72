/*
 * Drives a scripted run that measures how fast the local player moves while drawing a bow. It
 * measures with the walk-while-drawing setting off and on, before and after taking Hlaupskot on
 * the great tree. A Harmony prefix on Player.SetControls reads the shared flags _drive and _hold,
 * and Measure raises and lowers those flags around a timed sample window. Setup must run first,
 * because it stores the start pose and the plain-run speed that every later case resets to and
 * compares against. Suite snapshots the settings it changes, then undoes its node takes in reverse
 * and restores those settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Walking while drawing a bow, and taking Hlaupskot on the great tree,
    /// which lets the player run while drawing. TestPilot carries this run out.
    /// </summary>
    [HarmonyPatch]
    internal static class PilotBowRun
    {
        /// <summary>
        /// Key under which the suite is registered and the label passed to every t.Run.
        /// </summary>
        const string S = "bowrun1124";
        const string Combat = "4 - Combat";
        const string World = "6 - World";
        const string WalkKey = "Walk while drawing a bow";
        // Roots first, so each node's parent is already held when its turn comes.
        static readonly string[] Path = new[]
        {
            "ranged_s0", "ranged_s1", "ranged_s2", "ranged_s3", "ranged_s4",
            "ranged_volley_0", "ranged_volley_1", "ranged_volley_2",
            "ranged_volley_4", "ranged_volley_5",
            "ranged_volley_n2", "ranged_volley_n3",
        };
        /// <summary>
        /// Ids of the nodes this run itself took, in the order taken, so the cleanup sends back
        /// only those and leaves nodes the character already held.
        /// </summary>
        static readonly List<string> Taken = new List<string>();
        /// <summary>
        /// Read by Drive on every SetControls call: _hold forces a held attack and _drive forces a
        /// forward run; Measure is the only place that sets them true.
        /// </summary>
        static bool _drive, _hold;
        /// <summary>
        /// Pose and plain-run speed recorded by Setup; Back resets the player to this pose, and
        /// every later case compares against _plain.
        /// </summary>
        static Vector3 _start;
        static Quaternion _facing;
        static float _plain;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Steers the pilot forwards at a run and, when it is meant to be
        /// drawing, keeps the bow held for the whole count.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "SetControls")]
        static void Drive(Player __instance, ref Vector3 movedir, ref bool attackHold,
            ref bool run, ref bool crouch, ref bool block, ref bool blockHold)
        {
            // Only the local player's controls are overridden, so other characters passing through
            // SetControls are left alone.
            if (__instance != Player.m_localPlayer)
                return;
            if (_hold)
            {
                // The attack stays held and both block inputs are forced off, so only the draw
                // reaches the player.
                attackHold = true;
                block = false;
                blockHold = false;
            }
            if (_drive)
            {
                // A forward run with no crouch is forced, so any drop in speed comes from the
                // drawing and not from the input.
                movedir = Vector3.forward;
                run = true;
                crouch = false;
            }
        }

        static IEnumerator Suite(TestPilot t)
        {
            // Snapshots of each setting the run changes; Restore skips a null snapshot, so such a
            // setting keeps the value the run left it with.
            object walkWas = PilotKit.CfgGet(Combat, WalkKey);
            object upgradeWas = PilotKit.CfgGet(World, "Upgrade tree");
            object greatWas = PilotKit.CfgGet(World, "Great tree");
            object ceilingsWas = PilotKit.CfgGet(World, "Great tree point ceilings");
            object offWas = PilotKit.CfgGet(World, "Great tree nodes off");
            // Cleared before the cases so nodes recorded by an earlier run are never sent back
            // twice.
            Taken.Clear();
            try
            {
                yield return t.Run(S, "a bow in hand, a plain run sets the pace to beat",
                    (c) => Setup(c), 90f);
                yield return t.Run(S,
                    "Walk while drawing a bow off, no Hlaupskot: the game's own jog while drawing, not a run",
                    (c) => Off(c), 60f);
                yield return t.Run(S,
                    "Walk while drawing a bow on, no Hlaupskot: drawing drops you to a walk",
                    (c) => On(c), 60f);
                yield return t.Run(S, "Hlaupskot is taken on the great tree", (c) => Take(c), 120f);
                // The earned cases run only once Take has actually made the run earned, so a
                // failed take does not produce misleading speed failures.
                if (Archery.RunEarned)
                {
                    yield return t.Run(S,
                        "Walk while drawing a bow off with Hlaupskot: you run while you draw",
                        (c) => OffEarned(c), 60f);
                    yield return t.Run(S,
                        "Walk while drawing a bow on with Hlaupskot: you run while you draw",
                        (c) => OnEarned(c), 60f);
                }
            }
            finally
            {
                // Cleared in finally so the controls patch stops steering and holding even if the
                // iterator is stopped inside the try.
                _drive = false;
                _hold = false;
            }
            // Back down the way it was climbed, tip first, so the pilot ends
            // holding what he started with.
            for (int i = Taken.Count - 1; i >= 0; i--)
            {
                // Sends each node back tip first, in the reverse of the order it was taken, with
                // 0.4 s between sends.
                GreatTree.SendBack(Taken[i]);
                yield return new WaitForSeconds(0.4f);
            }
            Taken.Clear();
            // Settings come back in the reverse of the order Take set them.
            Restore(Combat, WalkKey, walkWas);
            Restore(World, "Great tree nodes off", offWas);
            Restore(World, "Great tree point ceilings", ceilingsWas);
            Restore(World, "Great tree", greatWas);
            Restore(World, "Upgrade tree", upgradeWas);
        }

        /// <summary>
        /// Writes a setting back only when a value was read before the run.
        /// </summary>
        static void Restore(string section, string key, object was)
        {
            if (was != null)
                PilotKit.Cfg(section, key, was);
        }

        static IEnumerator Setup(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null && !p.IsSwimming() && !p.InWater(),
                "the pilot is not on dry land, where running can be measured"))
                yield break;
            // The setting is turned off so the baseline plain run is not shaped by it.
            PilotKit.Cfg(Combat, WalkKey, false);
            // Unencumbered: a player over his carry weight cannot run, so the
            // check would be measuring his bag and not the drawing.
            PilotKit.ClearBag();
            ItemDrop.ItemData bow = PilotKit.Give("BowFineWood", 1);
            ItemDrop.ItemData arrows = PilotKit.Give("ArrowWood", 100);
            // One frame passes before the given items are checked and equipped.
            yield return null;
            if (!c.Expect(bow != null && arrows != null, "no bow or arrows"))
                yield break;
            p.EquipItem(bow);
            p.EquipItem(arrows);
            // The pause gives the equipping time to settle before the carry figures and the
            // baseline are read.
            yield return new WaitForSeconds(1.5f);
            c.Put("carry", PilotKit.F(p.GetInventory().GetTotalWeight()) + " of " + PilotKit.F(p.GetMaxCarryWeight()));
            c.Put("encumbered", p.IsEncumbered());
            c.Put("other_archery_mod", Archery.Stood);
            c.Expect(!p.IsEncumbered(),
                "the pilot is over his carry weight, which stops any run");
            c.Expect(!Archery.Stood,
                "another archery mod has the bow, so CysaRa leaves running while drawing to it");
            // This pose becomes the fixed start line that Back returns the player to before every
            // measurement.
            _start = p.transform.position;
            _facing = p.transform.rotation;
            c.Put("start", _start.ToString("F1"));
            Dictionary<string, string> plain = new Dictionary<string, string>();
            // Measured with draw false, so this is the plain-run speed that later cases are judged
            // against.
            yield return Measure(plain, false);
            _plain = Speed(plain);
            foreach (KeyValuePair<string, string> kv in plain)
                c.Put("plain_" + kv.Key, kv.Value);
            // A baseline of 4 m/s or less means the run itself was blocked, which would make every
            // later ratio meaningless.
            c.Expect(_plain > 4f,
                "a plain run with the bow in hand only reached " + PilotKit.F(_plain)
                    + " m/s, so the ground is blocked or the pilot cannot run here");
        }

        /// <summary>
        /// Expects the game's own jog: between 35% and 85% of the plain run, with almost no running
        /// or walk samples. For a plain run of 6 m/s, that accepts 2.1 to 5.1 m/s.
        /// </summary>
        static IEnumerator Off(TestPilot.Check c)
        {
            PilotKit.Cfg(Combat, WalkKey, false);
            yield return new WaitForSeconds(0.5f);
            c.Put("run_earned", Archery.RunEarned);
            if (Archery.RunEarned)
                c.Note("this character already holds Hlaupskot, so the run is earned and this case cannot show the game's jog");
            Dictionary<string, string> got = new Dictionary<string, string>();
            yield return Measure(got, true);
            Report(c, "off", got);
            // With the run already earned, the figures are only reported and none of the jog
            // checks apply.
            if (Archery.RunEarned)
                yield break;
            float speed = Speed(got);
            c.Expect(Ratio(got, "drawing") >= 0.8f,
                "the bow was not drawn for most of the run, so the check measured nothing");
            c.Expect(Ratio(got, "running") <= 0.1f,
                "the game counted the drawn jog as running in " + got["running"]
                    + " of the samples, past what the game allows");
            c.Expect(Ratio(got, "walking") <= 0.1f,
                "the walk was set while drawing in " + got["walking"]
                    + " of the samples with the setting off");
            c.Expect(speed <= _plain * 0.85f,
                "with the setting off and no Hlaupskot, drawing still moved at " + PilotKit.F(speed)
                    + " m/s against " + PilotKit.F(_plain) + " m/s for a plain run");
            c.Expect(speed >= _plain * 0.35f,
                "with the setting off, drawing only moved at " + PilotKit.F(speed)
                    + " m/s, slower than the game's jog");
        }

        /// <summary>
        /// Expects a walk while drawing, at no more than half the plain run. With a 6 m/s baseline,
        /// any speed above 3 m/s fails.
        /// </summary>
        static IEnumerator On(TestPilot.Check c)
        {
            PilotKit.Cfg(Combat, WalkKey, true);
            yield return new WaitForSeconds(0.5f);
            c.Put("run_earned", Archery.RunEarned);
            if (Archery.RunEarned)
                c.Note("this character already holds Hlaupskot, so the walk is lifted and this case cannot show the walk");
            Dictionary<string, string> got = new Dictionary<string, string>();
            yield return Measure(got, true);
            Report(c, "on", got);
            if (Archery.RunEarned)
                yield break;
            float speed = Speed(got);
            c.Expect(Ratio(got, "drawing") >= 0.8f,
                "the bow was not drawn for most of the run, so the check measured nothing");
            c.Expect(Ratio(got, "walking") >= 0.8f,
                "the walk was not set while drawing in " + got["walking"]
                    + " of the samples");
            c.Expect(Ratio(got, "running") <= 0.1f,
                "the game still counted the drawn walk as running in " + got["running"]
                    + " of the samples");
            c.Expect(speed <= _plain * 0.5f,
                "with the setting on, drawing still moved at " + PilotKit.F(speed)
                    + " m/s against " + PilotKit.F(_plain) + " m/s for a plain run");
        }

        /// <summary>
        /// Turns the great tree on and sums the cost of the path nodes not yet held. If that is
        /// short, it credits free points, then takes each node in path order and waits for each
        /// take.
        /// </summary>
        static IEnumerator Take(TestPilot.Check c)
        {
            PilotKit.Cfg(World, "Upgrade tree", true);
            PilotKit.Cfg(World, "Great tree", true);
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree point ceilings",
                "200, 200, 200, 200, 200, 200, 200, 300");
            // Asks for a fresh tree state and waits up to 20 s for it to become active.
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active, 20f);
            c.Put("tree_active", GreatTree.Active);
            if (!c.Expect(GreatTree.Active, "no great tree state came back from the server"))
                yield break;
            TreeNodeDef ned = GreatTree.Def?.Of("ranged_volley_n3");
            c.Put("node_in_data", ned != null);
            if (!c.Expect(ned != null, "the data file has no ranged_volley_n3"))
                yield break;
            c.Put("node_name", GreatTree.NodeName(ned));
            c.Put("node_gloss", GreatTree.NodeGloss(ned));
            // Nodes already held or absent from the data add nothing. If ranged_s0 and ranged_s1
            // are held, only the costs of the other ten are summed.
            int need = 0;
            foreach (string id in Path)
            {
                TreeNodeDef nd = GreatTree.Def.Of(id);
                if (nd != null && !Holds(id))
                    need += nd.Cost;
            }
            c.Put("points_needed", need);
            c.Put("available_before", GreatTree.Available);
            // The credit is the whole of need rather than the shortfall, and the check then waits
            // up to 10 s for Available to reach need.
            if (GreatTree.Available < need)
            {
                c.Put("credited", CysaRa.Api.TreeApi.AddFreePoints(PilotKit.Me.GetPlayerID(), need, "bowrun"));
                GreatTree.AskSoon();
                yield return Wait(() => GreatTree.Available >= need, 10f);
            }
            c.Put("available", GreatTree.Available);
            if (!c.Expect(GreatTree.Available >= need,
                "too few tree points to reach Hlaupskot: " + GreatTree.Available + " of " + need))
                yield break;
            // One node at a time, and every take is waited on.
            foreach (string id in Path)
            {
                if (Holds(id))
                    continue;
                // A node goes into Taken only once the take is seen held, so a failed take is
                // never sent back later.
                yield return TakeNode(id);
                if (Holds(id))
                    Taken.Add(id);
            }
            c.Put("taken", string.Join(",", Taken));
            c.Put("holds_node", Holds("ranged_volley_n3"));
            c.Put("stat", PilotKit.F(GreatTree.Stat("draw_run")));
            c.Put("run_earned", Archery.RunEarned);
            // Passes only if the tip node is held and Archery reports the run as earned.
            c.Expect(Holds("ranged_volley_n3") && Archery.RunEarned,
                "Hlaupskot was not taken or gives nothing");
        }

        static IEnumerator OffEarned(TestPilot.Check c)
        {
            PilotKit.Cfg(Combat, WalkKey, false);
            yield return new WaitForSeconds(0.5f);
            yield return Runs(c, "off_earned");
        }

        static IEnumerator OnEarned(TestPilot.Check c)
        {
            PilotKit.Cfg(Combat, WalkKey, true);
            yield return new WaitForSeconds(0.5f);
            yield return Runs(c, "on_earned");
        }

        /// <summary>
        /// Expects a real run while drawing: mostly running samples, almost no walk samples, and at
        /// least 85% of the plain speed. With a 6 m/s baseline, that is 5.1 m/s or more.
        /// </summary>
        static IEnumerator Runs(TestPilot.Check c, string tag)
        {
            c.Put("run_earned", Archery.RunEarned);
            Dictionary<string, string> got = new Dictionary<string, string>();
            yield return Measure(got, true);
            Report(c, tag, got);
            float speed = Speed(got);
            c.Expect(Ratio(got, "drawing") >= 0.8f,
                "the bow was not drawn for most of the run, so the check measured nothing");
            c.Expect(Ratio(got, "walking") <= 0.1f,
                "the walk was still set while drawing in " + got["walking"]
                    + " of the samples");
            c.Expect(Ratio(got, "running") >= 0.8f,
                "the game did not count the drawn run as running in " + got["running"]
                    + " of the samples");
            c.Expect(speed >= _plain * 0.85f,
                "with Hlaupskot, drawing and holding run reached " + PilotKit.F(speed)
                    + " m/s against " + PilotKit.F(_plain) + " m/s for a plain run");
        }

        /// <summary>
        /// Puts the pilot back at the start, then runs him forwards, with the bow
        /// drawn when asked, and leaves every figure the checks read in <paramref name="got"/>.
        /// </summary>
        static IEnumerator Measure(Dictionary<string, string> got, bool draw)
        {
            // Timing: 1 s after the reset, 0.8 s for the draw to start when asked, 0.8 s of
            // running before the count, a 1.6 s count, then a 1.2 s settle.
            Player p = PilotKit.Me;
            Back(p);
            yield return new WaitForSeconds(1f);
            // Stamina is kept full for the whole count, so a drained bar cannot
            // stop the run.
            p.AddStamina(p.GetMaxStamina());
            _hold = draw;
            if (draw)
                yield return new WaitForSeconds(0.8f);
            _drive = true;
            yield return new WaitForSeconds(0.8f);
            // The start point is taken only after the run-up, so acceleration is left out of the
            // speed.
            Vector3 from = p.transform.position;
            float began = Time.time;
            int samples = 0, drawing = 0, running = 0, walking = 0;
            float most = 0f;
            // The count is bounded by game time, so the number of samples follows the physics step
            // rate.
            while (Time.time - began < 1.6f)
            {
                p.AddStamina(p.GetMaxStamina());
                // Each sample is taken right after a physics step, once the player's state has
                // been updated.
                yield return new WaitForFixedUpdate();
                samples++;
                if (p.IsDrawingBow())
                    drawing++;
                if (p.IsRunning())
                    running++;
                if (p.GetWalk())
                    walking++;
                most = Mathf.Max(most, p.GetAttackDrawPercentage());
            }
            Vector3 moved = p.transform.position - from;
            // Only ground distance counts: the height change is zeroed before the magnitude is
            // taken.
            moved.y = 0f;
            // Clamped so a zero span cannot divide by zero.
            float span = Mathf.Max(0.01f, Time.time - began);
            // Both flags drop at once, so the player stops running and drawing when the count
            // ends.
            _drive = false;
            _hold = false;
            // Stored as text and parsed back by Speed. A 9.6 m move over 1.6 s gives 6 m/s.
            got["speed"] = PilotKit.F(moved.magnitude / span);
            got["samples"] = samples.ToString();
            // Each count is stored as "hits/samples" for Ratio to read back.
            got["drawing"] = drawing + "/" + samples;
            got["running"] = running + "/" + samples;
            got["walking"] = walking + "/" + samples;
            got["most_draw"] = PilotKit.F(most);
            got["run_speed_field"] = PilotKit.F(p.m_runSpeed);
            got["walk_speed_field"] = PilotKit.F(p.m_walkSpeed);
            got["jog_speed_field"] = PilotKit.F(p.m_speed);
            yield return new WaitForSeconds(1.2f);
        }

        /// <summary>
        /// Moves both the rigidbody and the transform to the start pose, so physics does not pull
        /// the player back. The private m_lookYaw is set through Traverse, together with
        /// SetLookDir, so the run heads the recorded way.
        /// </summary>
        static void Back(Player p)
        {
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.position = _start;
                rb.rotation = _facing;
            }
            p.transform.position = _start;
            p.transform.rotation = _facing;
            Traverse.Create(p).Field("m_lookYaw").SetValue(_facing);
            p.SetLookDir(_facing * Vector3.forward, 0f);
        }

        /// <summary>
        /// Copies every measured figure under the case's tag, together with the baseline and the
        /// current setting, so each case's output stands alone.
        /// </summary>
        static void Report(TestPilot.Check c, string tag, Dictionary<string, string> got)
        {
            foreach (KeyValuePair<string, string> kv in got)
                c.Put(tag + "_" + kv.Key, kv.Value);
            c.Put(tag + "_plain_speed", PilotKit.F(_plain));
            c.Put(tag + "_setting", PilotKit.CfgGet(Combat, WalkKey));
        }

        /// <summary>
        /// Parses with the invariant culture. A missing or unreadable value gives 0, which fails
        /// every speed floor but passes every ceiling.
        /// </summary>
        static float Speed(Dictionary<string, string> got)
        {
            string text;
            if (!got.TryGetValue("speed", out text)
                || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return 0f;
            return v;
        }

        /// <summary>
        /// "17/20" gives 0.85. A missing key, wrong shape or a zero count gives 0, which fails the
        /// "most of" checks but passes the "at most 10%" ones.
        /// </summary>
        static float Ratio(Dictionary<string, string> got, string key)
        {
            if (!got.TryGetValue(key, out string value))
                return 0f;
            string[] part = value.Split('/');
            if (part.Length != 2 || !int.TryParse(part[0], out int on)
                || !int.TryParse(part[1], out int of) || of <= 0)
                return 0f;
            return (float)on / of;
        }

        /// <summary>
        /// Linear scan of the held node ids for an exact match.
        /// </summary>
        static bool Holds(string id)
        {
            foreach (string held in GreatTree.Held)
            {
                if (held == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records the view version, sends the take, then waits up to 8 s until the node is held or
        /// the version has moved on by more than one. It then waits up to 2 s more for the node to
        /// show as held, then one frame.
        /// </summary>
        static IEnumerator TakeNode(string id)
        {
            int before = GreatTree.ViewVersion;
            GreatTree.SendTake(id);
            yield return Wait(() => Holds(id) || GreatTree.ViewVersion > before + 1, 8f);
            yield return Wait(() => Holds(id), 2f);
            yield return null;
        }

        /// <summary>
        /// Waits in real seconds, whatever the time scale, and ends on success or timeout alike
        /// without saying which, so callers check the condition again.
        /// </summary>
        static IEnumerator Wait(Func<bool> done, float most)
        {
            float until = Time.realtimeSinceStartup + most;
            while (!done() && Time.realtimeSinceStartup < until)
                yield return null;
        }
    }
}
