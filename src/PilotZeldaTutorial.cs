/*
 * Plays through the tutorial as a registered test suite: All runs the rows in order, and each row
 * acts on the game, then waits through WaitStep until At reports that the tutorial's current step
 * id has moved on, and checks the result. Rows share state through static fields. Setup finds a
 * land and sea pair next to a meadow shore, GluePlanks stores the new contraption in _body for
 * every later row, and the plank Lift grabs is still in the hand when GluePlanks runs, so the rows
 * only work in the order All gives. Loose pieces collect in Made and each direct call is noted in
 * Direct; Done destroys the first and reports the second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BatteryKind = CysaRa.Content.DeviceBatteryMath;

namespace CysaRa.Content
{
    /// <summary>
    /// Plays the Zelda tutorial end to end as a character would: lifting and
    /// gluing parts with the Ultrahand, putting the wheels, rollers, battery and
    /// bellows on, starting it, driving it, driving off, lifting the contraption
    /// with the hand and letting it run on water. Every step is driven through
    /// the object the real key or aim reaches and the state it sets is read back
    /// from the tracker and the body, so a step that stays unmet waits exactly as
    /// it does in a play through. The held attack key on "Ultrahand.Grab" is
    /// replaced by the pilot hold and the held Block key by a one frame press,
    /// because the game reads those as Input.GetKey which no input can be
    /// injected into; gluing still runs through Ultrahand.Release. Direct calls
    /// are listed in every row's notes.
    /// </summary>
    internal static class PilotZeldaTutorial
    {
        /// <summary>
        /// Suite name used by Register and passed with every t.Run call.
        /// </summary>
        private const string Suite = "zeldatutorial";
        /// <summary>
        /// Objects Done destroys at tidy up: Kit adds the practice kit pieces and Apart adds
        /// whatever came off the body.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// One note for each row that used a direct call instead of the key, aim or console path;
        /// cleared in All and written out in Done.
        /// </summary>
        private static readonly List<string> Direct = new List<string>();
        /// <summary>
        /// The contraption GluePlanks makes from the two planks; every later row reads it and ends
        /// early with a failed check while it is null.
        /// </summary>
        private static Contraption _body;
        /// <summary>
        /// Dry meadow point one metre above the ground, found by Setup next to deep water.
        /// </summary>
        private static Vector3 _land;
        /// <summary>
        /// Point on the water surface 20 m from _land where the sea bed lies at least 2.5 m under
        /// the water level; Carry and Boat move the body there.
        /// </summary>
        private static Vector3 _sea;
        /// <summary>
        /// True only when Setup found a land and sea pair; without one, Boat passes its step with
        /// the skip flag instead.
        /// </summary>
        private static bool _shore;
        /// <summary>
        /// Plan name made in SavePlan and deleted in Done; stays null if SavePlan never got that
        /// far.
        /// </summary>
        private static string _plan;
        /// <summary>The frame the Block key reads as just pressed, or -1.</summary>
        private static int _blockFrame = -1;
        /// <summary>
        /// Harmony instance that owns the GetButtonDown postfix; PressBlock creates it on its first
        /// call and reuses it after that.
        /// </summary>
        private static Harmony _keys;

        /// <summary>
        /// Puts All into TestPilot.Suites under the Suite name so the pilot can start the whole
        /// play through by that name.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// Turns on each feature the steps rely on and sets the Ultrahand to a 2000 weight limit
        /// with no stamina cost. PilotDev5.Day runs before these settings.
        /// </summary>
        private static void Settings()
        {
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune motion stones", true);
            PilotKit.Cfg("0 - Features", "Autobuild", true);
            PilotKit.Cfg("0 - Features", "Ultrahand", true);
            PilotKit.Cfg("3 - Building", "Ultrahand weight limit", 2000f);
            PilotKit.Cfg("3 - Building", "Ultrahand stamina cost", 0f);
        }

        /// <summary>
        /// Runs the rows one after another, and the order matters: BatteryOffer clears the offer
        /// flag before Start waits for the offer, the plank Lift grabs is still held when
        /// GluePlanks runs, and from GluePlanks on every row works on the same _body.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            Settings();
            Made.Clear();
            Direct.Clear();
            _body = null;
            // Reset before Setup because the shore search loops only while _shore is false; if it
            // were left true from an earlier run, the search would be skipped and stale points
            // used. _land and _sea need no reset, since they are only read while _shore is true.
            _shore = false;

            yield return t.Run(Suite, "a meadow shore, every Zelda setting on and a fresh tutorial",
                c => Setup(c), 200f);
            yield return t.Run(Suite, "the first use offer also shows for a Device Battery alone",
                c => BatteryOffer(c), 30f);
            yield return t.Run(Suite, "the one time offer shows and the console starts the tutorial with the tracker",
                c => Start(c), 40f);
            yield return t.Run(Suite, "the practice kit lands once per character",
                c => Kit(c), 30f);
            yield return t.Run(Suite, "step 1 waits until the Rune Hand is taken out with its hotbar key",
                c => Out(c), 30f);
            yield return t.Run(Suite, "step 2 says the hint again at 20 s, the stuck line at 60 s, then a lift ends it",
                c => Lift(c), 40f);
            yield return t.Run(Suite, "step 3 ends when the plank glues to the other plank",
                c => GluePlanks(c), 40f);
            yield return t.Run(Suite, "steps 4 and 5 end when two rollers and the cradle are glued on",
                c => Wheels(c), 90f);
            yield return t.Run(Suite, "step 6 ends when the battery is seated with its hotbar key",
                c => Battery(c), 30f);
            yield return t.Run(Suite, "step 7 ends when the bellows is glued on",
                c => Bellows(c), 40f);
            yield return t.Run(Suite, "step 8 ends when the use key starts it",
                c => StartIt(c), 30f);
            yield return t.Run(Suite, "step 9 ends after it rolls 8 metres",
                c => Drive(c), 60f);
            yield return t.Run(Suite, "step 10 ends when a part comes off",
                c => Apart(c), 40f);
            yield return t.Run(Suite, "steps 11 and 12 end with a saved plan and its ghost",
                c => SavePlan(c), 40f);
            yield return t.Run(Suite, "step 13 ends when the whole contraption is lifted",
                c => Carry(c), 30f);
            yield return t.Run(Suite, "step 14 ends with the contraption running on water and the finish shows",
                c => Boat(c), 60f);
            yield return t.Run(Suite, "progress stays on the character, a restart goes back to step 1 and the skip key skips",
                c => Restart(c), 40f);
            yield return t.Run(Suite, "the guide page opens from the Rune Hand",
                c => Page(c), 30f);
            yield return t.Run(Suite, "an unbound key says where to bind it and the button opens F9 settings",
                c => Unbound(c), 30f);
            yield return t.Run(Suite, "every device the tutorial names has a hover line",
                c => Devices(c), 20f);

            // Tidy up comes last, so the body, the loose parts and the saved plan from every
            // earlier row are removed and the list of direct calls is complete when it is
            // reported.
            yield return t.Run(Suite, "tidy up", c => Done(c), 30f);
        }

        // ----- reading what the tutorial shows ---------------------------------

        private static string Tracker()
        {
            // A null tracker text reads as an empty string, so callers can search it without a
            // null check.
            return PilotKit.Plain(ZeldaTracker.Shown ?? "");
        }

        private static bool Has(string text, string line)
        {
            // Both texts go through PilotKit.Plain before the substring test, so the match ignores
            // whatever Plain strips from either side; a null on either side is a miss, not an
            // exception.
            return text != null && line != null && PilotKit.Plain(text).Contains(PilotKit.Plain(line));
        }

        /// <summary>
        /// Reports where the tutorial stands. While it runs, this is the current step's id, or
        /// "none" if there is no step; otherwise it is "finished" or "stopped". Every wait and
        /// check in the suite compares against these strings.
        /// </summary>
        private static string At()
        {
            Player p = PilotKit.Me;
            ZeldaStep step = ZeldaTutorial.Current(p);
            if (ZeldaTutorial.Running(p))
            {
                return step == null ? "none" : step.Id;
            }
            return ZeldaTutorial.Finished(p) ? "finished" : "stopped";
        }

        /// <summary>
        /// Makes the Block key read as just pressed on the next frame only. A held
        /// key on "ZInput.GetButtonDown" would be felt by every later check in the
        /// mod, so the press is cleared as soon as the window passes.
        /// </summary>
        private static IEnumerator PressBlock()
        {
            // The postfix goes on the string overload of GetButtonDown once and stays there.
            // BlockDown only changes a result in the one chosen frame, so between presses the
            // patch leaves every read as it was.
            if (_keys == null)
            {
                _keys = new Harmony("cysara.pilot.zeldatutorial.keys");
                _keys.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new Type[] { typeof(string) }),
                    postfix: new HarmonyMethod(typeof(PilotZeldaTutorial), nameof(BlockDown)));
            }
            // A coroutine resumes one frame later, so the press lands in the frame after this
            // call. Example: called in frame 500, _blockFrame becomes 501; the first yield resumes
            // in 501 while the key reads pressed, the second in 502, and only then is the frame
            // cleared.
            _blockFrame = Time.frameCount + 1;
            yield return null;
            yield return null;
            _blockFrame = -1;
        }

        /// <summary>
        /// Harmony postfix. Harmony matches name to the patched method's argument and __result to
        /// its return value by their names. The method only sets true, and only for the "Block"
        /// button in the frame PressBlock picked; any other button or frame keeps the game's own
        /// result.
        /// </summary>
        private static void BlockDown(string name, ref bool __result)
        {
            if (_blockFrame >= 0 && Time.frameCount == _blockFrame && name == "Block")
            {
                __result = true;
            }
        }

        /// <summary>Waits until the step moves on or a long while passes.</summary>
        private static IEnumerator WaitStep(string past, float most)
        {
            // Polls four times a second while the step id still equals past, then always adds half
            // a second so the effects of the step change can show. Example: with most at 3 and the
            // step moving after 1.1 s, this is about 1.25 s of polling plus 0.5 s. A step that
            // never moves returns after about 3.5 s with At() still equal to past, and the
            // caller's check reports it.
            float until = Time.time + most;
            while (Time.time < until && At() == past)
            {
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Runs a console command through Console.instance.TryRunCommand. With no console instance
        /// nothing runs at all, so the caller's following check on the unchanged state is what
        /// shows it.
        /// </summary>
        private static void Run(string command)
        {
            Terminal shell = Console.instance;
            if (shell != null)
            {
                shell.TryRunCommand(command, false, true);
            }
        }

        /// <summary>
        /// Keeps the kit pieces ZeldaTutorial.KitMade lists that still exist with a valid network
        /// view and match the prefab name. Pieces whose object is gone or whose view is no longer
        /// valid drop out, so counts shrink as parts stop being loose.
        /// </summary>
        private static List<GameObject> Practice(string prefab)
        {
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject go in ZeldaTutorial.KitMade)
            {
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && Utils.GetPrefabName(go) == prefab)
                {
                    found.Add(go);
                }
            }
            return found;
        }

        /// <summary>
        /// Scans every Piece in the scene for the prefab with a valid view within 30 m of the
        /// player, so it also finds pieces that are not in KitMade.
        /// </summary>
        private static List<GameObject> Loose(string prefab)
        {
            List<GameObject> found = new List<GameObject>();
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && Utils.GetPrefabName(piece.gameObject) == prefab
                    && Vector3.Distance(piece.transform.position, PilotKit.Me.transform.position) < 30f)
                {
                    found.Add(piece.gameObject);
                }
            }
            return found;
        }

        /// <summary>
        /// Turns the player toward the point through PilotKit.Aim, then writes the caller's pitch
        /// in degrees straight into the m_lookPitch field by reflection; positive values look down,
        /// as in Apart's pitch formula. The suite passes 25 for the body and 30 for a wheel.
        /// </summary>
        private static void Look(Vector3 at, float pitch)
        {
            Player p = PilotKit.Me;
            PilotKit.Aim(at - p.transform.position);
            AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(p, pitch);
        }

        /// <summary>
        /// Returns the number the suite passes to UseHotbarItem and to the tracker's key lines for
        /// the first top row item the test accepts: grid x 0 gives 1, x 4 gives 5. Items outside
        /// row 0 are ignored, and -1 means no match.
        /// </summary>
        private static int Slot(Func<ItemDrop.ItemData, bool> which)
        {
            foreach (ItemDrop.ItemData item in ((Humanoid)PilotKit.Me).GetInventory().GetAllItems())
            {
                if (item != null && item.m_gridPos.y == 0 && which(item))
                {
                    return item.m_gridPos.x + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// First item of any battery kind anywhere in the inventory, not only the hotbar; null when
        /// the bag holds none. It shares its name with the Battery row, which takes a Check
        /// instead.
        /// </summary>
        private static ItemDrop.ItemData Battery()
        {
            foreach (ItemDrop.ItemData item in ((Humanoid)PilotKit.Me).GetInventory().GetAllItems())
            {
                if (DeviceBattery.KindOf(item) != BatteryKind.None)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Glues one loose piece to the body the way a player does it: the piece
        /// is grabbed and held at a point over a body corner while the attack key
        /// is down, and the attack key is let go to glue it, exactly what the
        /// held input does.
        /// </summary>
        private static IEnumerator UltraGlue(GameObject piece, Vector3 target, TestPilot.Check c, string label)
        {
            Player p = PilotKit.Me;
            // A null piece is recorded under the label and nothing else happens; the calling row's
            // own checks show the gap.
            if (piece == null)
            {
                c.Put(label, "no piece");
                yield break;
            }
            // The body is made kinematic for the glue and set back to its earlier value on both
            // later exits, so a body the caller already froze, as in Wheels, stays frozen.
            Rigidbody rb = _body != null ? _body.GetComponent<Rigidbody>() : null;
            bool was = rb != null && rb.isKinematic;
            if (rb != null)
            {
                rb.isKinematic = true;
            }
            Renderer box = piece.GetComponentInChildren<Renderer>();
            // Offset from the piece's pivot to the centre of its first renderer's bounds. Adding
            // it to the target makes the visible middle of the piece, not its pivot, land on the
            // target point.
            Vector3 spot = box != null ? box.bounds.center - piece.transform.position : Vector3.zero;
            // PilotHold stands in for the held attack key, and PilotPoint fixes where the held
            // piece is carried.
            Ultrahand.PilotHold = true;
            Ultrahand.PilotPoint = target + spot;
            // Grab returns null on success and a reason otherwise; with a reason, the hold is
            // dropped and the kinematic flag is restored before the routine ends.
            string taken = Ultrahand.Grab(p, piece);
            if (taken != null)
            {
                Ultrahand.PilotHold = false;
                Ultrahand.PilotPoint = null;
                c.Put(label, "grab " + taken);
                if (rb != null) { rb.isKinematic = was; }
                yield break;
            }
            // Gives the piece time to travel to the hold point before the glue readiness is
            // sampled.
            yield return new WaitForSeconds(1.5f);
            bool glows = Ultrahand.GlueReady;
            ZNetView stick = piece.GetComponent<ZNetView>();
            // The network id is read before the release because the wait below looks the loose
            // instance up by it; ZDOID.None stands in when the piece has no view or ZDO.
            ZDOID id = stick != null && stick.GetZDO() != null ? stick.GetZDO().m_uid : ZDOID.None;
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            Ultrahand.Release(p, true);
            float waited = 0f;
            // Waits up to six seconds, polling every quarter second, for the loose instance to no
            // longer be found in ZNetScene. A piece that stays loose uses the full six seconds.
            while (waited < 6f && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.75f);
            if (rb != null)
            {
                rb.isKinematic = was;
            }
            // Only records whether the glue glowed before release and the Ultrahand's last line;
            // the calling row judges success from the step id or the part counts.
            c.Put(label, "glow " + glows + ", said " + Ultrahand.LastSaid);
        }

        // ----- the world --------------------------------------------------------

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            // One meadow shore first, so the boat step can run on real water. The
            // search is bounded and a miss only skips that step with the key, it
            // does not fail the rest of the play through.
            WorldGenerator gen = WorldGenerator.instance;
            float sea = ZoneSystem.instance.m_waterLevel;
            Vector3 me = p.transform.position;
            // Rings every 40 m from 40 m out to 1760 m, each tried at 12 bearings 30 degrees
            // apart. That is at most 44 × 12 = 528 candidate points, and each loop stops at the
            // first hit through the !_shore test.
            for (float r = 40f; r < 1800f && !_shore; r += 40f)
            {
                for (int a = 0; a < 12 && !_shore; a++)
                {
                    float ang = a * 30f * Mathf.Deg2Rad;
                    Vector3 at = me + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    float ground = gen.GetHeight(at.x, at.z);
                    // A candidate must be ground 1.5 to 4.5 m above the water level in the Meadows
                    // biome. Example: with the water level at 30, ground between 31.5 and 34.5
                    // passes.
                    if (ground < sea + 1.5f || ground > sea + 4.5f
                        || gen.GetBiome(at.x, at.z, 0.02f, false) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }
                    // From an accepted point, eight directions 45 degrees apart are tried 20 m
                    // out; the first whose ground lies at least 2.5 m under the water level
                    // becomes the sea point.
                    for (int s = 0; s < 8 && !_shore; s++)
                    {
                        float side = s * 45f * Mathf.Deg2Rad;
                        Vector3 through = at + new Vector3(Mathf.Cos(side) * 20f, 0f, Mathf.Sin(side) * 20f);
                        if (sea - gen.GetHeight(through.x, through.z) >= 2.5f)
                        {
                            // The land point sits one metre over the ground and the sea point on
                            // the water surface; Carry later holds the body two metres above the
                            // sea point.
                            _land = new Vector3(at.x, ground + 1f, at.z);
                            _sea = new Vector3(through.x, sea, through.z);
                            _shore = true;
                        }
                    }
                }
            }
            if (_shore)
            {
                yield return PilotDev5.TeleportNear(_land, c, 0f);
                // The aim vector runs level from the sea point toward the land point.
                PilotKit.Aim(new Vector3(_land.x - _sea.x, 0f, _land.z - _sea.z));
            }
            else
            {
                c.Note("no meadow shore within 1.8 km, so the boat step is skipped with the skip key instead");
                yield return PilotDev5.OnLand(c);
            }
            // Empties the bag, heals the player and clears objects and growth within 30 m, the
            // same radius Loose searches later.
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 30f);
            yield return new WaitForSeconds(0.5f);

            Vector3 dry = p.transform.position;
            // Stands the player 0.1 m above the ground height at the current spot.
            PilotHits.Place(p, new Vector3(dry.x, ZoneSystem.instance.GetGroundHeight(dry) + 0.1f, dry.z));
            // Any pilot hold left from an earlier run is cleared. Then the tutorial is reset and
            // the mp_zt_kit and mp_zt_told entries are removed from the character, so the kit and
            // the one time offer can come again.
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            ZeldaTutorial.Reset(p);
            p.m_customData.Remove("mp_zt_kit");
            p.m_customData.Remove("mp_zt_told");

            // Without the Elder beaten the bellows, drive and boat steps drop out,
            // so the count is read before the Elder is taken as beaten for the
            // rest of the play through.
            ZeldaTutorial.PilotElder = false;
            bool elder = BossGates.Beaten("defeated_gdking");
            int before = ZeldaTutorial.Steps().Count;
            ZeldaTutorial.PilotElder = true;
            yield return new WaitForSeconds(1f);
            c.Put("elder_dead_in_world", elder);
            c.Put("steps_before_elder", before);
            // With the Elder beaten in this world, all 14 steps are expected; without, 11, three
            // fewer.
            c.Expect(elder ? before == 14 : before == 11,
                "without the Elder the bellows, drive and boat steps did not drop out");

            c.Put("shore", _shore);
            c.Put("steps", ZeldaTutorial.Steps().Count);
            c.Put("chapters", ZeldaTutorial.Chapters().Count);
            c.Expect(ZeldaTutorial.Available, "the tutorial is not available with contraptions on");
            // These checks run after PilotElder is set, so 14 steps in 8 chapters are expected
            // whatever the world says.
            c.Expect(ZeldaTutorial.Steps().Count == 14 && ZeldaTutorial.Chapters().Count == 8,
                "the tutorial does not have 14 steps in 8 chapters with every setting on");
            c.Expect(!ZeldaTutorial.Running(p) && !ZeldaTutorial.Finished(p),
                "the reset left the tutorial running or finished");
        }

        private static IEnumerator Start(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Giving the Rune Hand is what should bring the offer. The expected line is built with
            // the board key when one is bound and with the no key text otherwise, then polled for
            // up to 12 s.
            PilotKit.Give("MP_RuneHand", 1, 1);
            string key = ZeldaTutorial.BoardKey();
            string offerLine = key != null ? Loc.T("zx_tut_offer", key) : Loc.T("zx_tut_offer_nokey");
            float until = Time.time + 12f;
            while (Time.time < until && !Has(ZeldaTutorial.LastSaid, offerLine))
            {
                yield return new WaitForSeconds(0.5f);
            }
            string said = ZeldaTutorial.LastSaid;
            c.Put("offer", said);
            c.Expect(Has(said, offerLine), "no one time offer");

            // The console command starts the tutorial, whose first step has the id "out".
            Run("runehandtutorial");
            yield return new WaitForSeconds(1f);
            c.Put("at", At());
            c.Put("tracker", Tracker());
            c.Put("tracker_visible", ZeldaTracker.Visible);
            c.Expect(ZeldaTutorial.Running(p) && At() == "out", "the console did not start the tutorial at step 1");
            // The tracker must read step 1 of 14 with that step's objective.
            c.Expect(Has(Tracker(), Loc.T("zx_tr_step", 1, 14, ZeldaTutorial.Objective("out"))), "the tracker does not say step 1 of 14");
            c.Expect(Has(Tracker(), ZeldaTutorial.SkipLine()), "the tracker does not show the skip key");
            c.Expect(ZeldaTracker.Visible, "the tracker panel is not on screen");
            yield return PilotUiAudit.Snap("zeldatutorial_tracker_step1", c);
        }

        private static IEnumerator Kit(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Asked twice: the first call places the kit, and the second must be refused with the
            // already had line, which is what LastSaid holds afterwards.
            Run("runehandtutorial kit");
            yield return new WaitForSeconds(1.5f);
            // Counts are taken between the two calls. The full kit is two planks, two wheels, one
            // cradle, one bellows and one sled, plus a battery in the bag.
            int planks = Practice("wood_floor").Count;
            int wheels = Practice("MP_Part_Hvel").Count;
            int cradles = Practice("MP_Part_Vogga").Count;
            int fans = Practice("MP_Part_Vindbelgr").Count;
            int sleds = Practice("MP_Part_Sled").Count;
            ItemDrop.ItemData battery = Battery();
            string said = ZeldaTutorial.LastSaid;

            Run("runehandtutorial kit");
            yield return new WaitForSeconds(0.5f);
            c.Put("parts", planks + " planks, " + wheels + " wheels, " + cradles + " cradle, " + fans + " bellows, " + sleds + " sled");
            c.Put("battery", battery != null ? PilotKit.F(DeviceBattery.Units(battery)) : "none");
            c.Put("said", said);
            c.Put("second", ZeldaTutorial.LastSaid);
            c.Expect(planks == 2 && wheels == 2 && cradles == 1 && fans == 1 && sleds == 1,
                "the practice kit did not land in full");
            // The charge is compared against 119.99, just under 120.
            c.Expect(battery != null && DeviceBattery.Units(battery) >= 119.99f, "no charged battery in the bag");
            c.Expect(ZeldaTutorial.KitGiven(p), "the kit is not remembered on the character");
            c.Expect(Has(ZeldaTutorial.LastSaid, Loc.T("zx_tut_kit_had")), "a second kit was not refused");

            // Every kit piece goes into Made so Done can remove whatever is still loose at the
            // end.
            foreach (string prefab in new[] { "wood_floor", "MP_Part_Hvel", "MP_Part_Vogga", "MP_Part_Vindbelgr", "MP_Part_Sled" })
            {
                Made.AddRange(Practice(prefab));
            }
        }

        private static IEnumerator Out(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return new WaitForSeconds(1f);
            // Before any press the step must still be "out".
            bool idle = At() == "out";
            // The tracker's key line must name the same hotbar number Slot finds for the Rune
            // Hand.
            int slot = Slot(RuneHand.Is);
            string shown = Tracker();
            c.Put("slot", slot);
            c.Put("tracker", shown);
            c.Expect(idle, "step 1 moved on before the Rune Hand was out");
            c.Expect(slot > 0 && Has(shown, Loc.T("zx_sk_out", slot)), "the tracker does not name the Rune Hand hotbar key");

            // The real press: using the hotbar entry equips the hand in the right
            // hand and fires it the way the hotbar key does.
            if (slot > 0)
            {
                p.UseHotbarItem(slot);
            }
            yield return WaitStep("out", 5f);
            c.Put("held", RuneHand.Held(p));
            c.Put("at", At());
            c.Expect(RuneHand.Held(p) && At() == "lift", "the hotbar key did not take the Rune Hand out and end step 1");
        }

        private static IEnumerator Lift(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return new WaitForSeconds(0.5f);

            // PilotAge is called with 20.5 and later with 40. The hint is read after the first
            // call and must come without the stuck flag; the stuck line is read from the tracker
            // after the second.
            ZeldaTutorial.PilotAge(20.5f);
            yield return new WaitForSeconds(0.6f);
            bool hinted = ZeldaTutorial.Hinted && !ZeldaTutorial.Stuck
                && Has(ZeldaTutorial.LastSaid, ZeldaTutorial.Objective("lift"));
            ZeldaTutorial.PilotAge(40f);
            yield return new WaitForSeconds(0.6f);
            bool stuck = ZeldaTutorial.Stuck && Has(Tracker(), ZeldaTutorial.StuckLine(p, "lift"));
            c.Put("hint_said", ZeldaTutorial.LastSaid);
            c.Put("tracker_stuck", Tracker());
            c.Expect(hinted, "no hint again after 20 s");
            c.Expect(stuck, "no stuck line after 60 s");
            c.Expect(At() == "lift", "step 2 moved on without a lift");

            // Lifting a loose plank is the proof, through the same Ultrahand.Grab
            // the held attack key calls. Only the held attack key itself is not
            // pressed, because the game reads it as Input.GetKey which no input
            // can be injected into, so it is replaced by the pilot hold.
            List<GameObject> planks = Practice("wood_floor");
            // c.Expect returns the check's result, so a failed check ends the row at once; the
            // other rows use the same pattern.
            if (!c.Expect(planks.Count >= 2, "no practice planks"))
            {
                yield break;
            }
            Ultrahand.PilotHold = true;
            // The plank at index 1 is lifted and held 1.5 m over the one at index 0. The hold is
            // left on on purpose, so GluePlanks takes over with the plank still in the hand.
            Ultrahand.PilotPoint = (Vector3?)(planks[0].transform.position + Vector3.up * 1.5f);
            string why = Ultrahand.Grab(p, planks[1]);
            Direct.Add("lift: Ultrahand.Grab with the pilot hold, the held attack key is not pressed");
            yield return WaitStep("lift", 3f);
            c.Put("grab", why ?? "ok");
            c.Put("at", At());
            // A null from Grab is success.
            c.Expect(why == null && At() == "glue", "lifting the plank did not end step 2");
        }

        private static IEnumerator GluePlanks(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Relies on Lift having left a plank in the hand; the other plank is the last kit
            // plank that is not the held one.
            GameObject held = Ultrahand.Held;
            GameObject other = null;
            foreach (GameObject plank in Practice("wood_floor"))
            {
                if (plank != held)
                {
                    other = plank;
                }
            }
            if (!c.Expect(other != null && held != null, "no plank held or none to glue to"))
            {
                yield break;
            }
            // The target lies two metres along the other plank's local right axis. The held
            // plank's centre offset is added so its middle lands there.
            Vector3 spot = other.transform.position + other.transform.right * 2f;
            Renderer box = held.GetComponentInChildren<Renderer>();
            Vector3 hold = box != null ? box.bounds.center - held.transform.position : Vector3.zero;
            Ultrahand.PilotPoint = (Vector3?)(spot + hold);
            // Turns the held plank by the signed yaw difference so both lie the same way. Example:
            // held at 350 degrees and the other at 10 gives DeltaAngle 20, not -340.
            Ultrahand.TurnBy(Mathf.DeltaAngle(held.transform.eulerAngles.y, other.transform.eulerAngles.y), 0f);
            yield return new WaitForSeconds(2f);
            bool glows = Ultrahand.GlueReady;

            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            Ultrahand.Release(p, true);
            Direct.Add("glue: Ultrahand.Release with glue, letting go of the attack key is not pressed");
            yield return WaitStep("glue", 6f);

            // Contraption.For gives the player's contraption after the glue; it becomes the shared
            // body for every later row.
            _body = Contraption.For(p);
            c.Put("glows", glows);
            c.Put("said", Ultrahand.LastSaid);
            // The glued line is checked by its fixed opening. The localized text is built with "|"
            // as its argument and cut there, so only the part before the substituted value is
            // compared.
            c.Expect(Ultrahand.LastSaid.StartsWith(Loc.T("uh_glued", "|").Split('|')[0], StringComparison.Ordinal), "no glued line after the glue");
            c.Expect(!Has(Ultrahand.LastSaid, Loc.T("grab_no_answer")), "the glue said the server did not answer");
            c.Put("parts", _body != null ? _body.Count : -1);
            c.Put("at", At());
            // Two planks glued together must make a body with Count 2.
            c.Expect(_body != null && _body.Count == 2, "the planks did not become one contraption");
            c.Expect(At() == "wheels", "gluing did not end step 3");
        }

        private static IEnumerator Wheels(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            // The body is carried the way the hand carries it, held up off the
            // ground while the parts go on, so the rollers and the floor do not
            // fight.
            Rigidbody body = _body.GetComponent<Rigidbody>();
            body.isKinematic = true;
            Vector3 up = _body.transform.position;
            // The lift is 1.4 m over the ground below the body's spot. Both the Rigidbody and the
            // transform are moved so they agree at once.
            up.y = ZoneSystem.instance.GetGroundHeight(up) + 1.4f;
            body.position = up;
            _body.transform.position = up;
            Direct.Add("wheels: the contraption was held 1.4 m up while the wheels were glued under it, the way a player lifts it with the Rune Hand first");
            yield return new WaitForSeconds(0.5f);

            Transform t = _body.transform;
            List<GameObject> wheels = Practice("MP_Part_Hvel");
            List<GameObject> sleds = Practice("MP_Part_Sled");
            // Local offsets 0.8 m below the body's origin: the two rollers sit 3.4 m apart along x
            // at z 0.7, and the sled sits between them at x 1 on the other side, z -0.8.
            Vector3[] corners = { new Vector3(-0.7f, -0.8f, 0.7f), new Vector3(2.7f, -0.8f, 0.7f) };
            // At most two wheels are glued, even if more are found.
            for (int i = 0; i < wheels.Count && i < 2; i++)
            {
                yield return UltraGlue(wheels[i], t.TransformPoint(corners[i]), c, "wheel_" + i);
            }
            if (sleds.Count > 0)
            {
                yield return UltraGlue(sleds[0], t.TransformPoint(new Vector3(1f, -0.8f, -0.8f)), c, "sled");
            }

            // The body is let fall only after all the glues, and 2.5 s passes before ground
            // contacts are counted; any two wheels or sleds touching down pass the check.
            body.isKinematic = false;
            yield return new WaitForSeconds(2.5f);
            c.Put("wheels_down", _body.WheelsDownNow);
            c.Put("sleds_down", _body.SledsDownNow);
            c.Expect(_body.WheelsDownNow + _body.SledsDownNow >= 2,
                "the wheels do not reach the ground after the glue");

            // The step and the hover text are read after the rollers and before the cradle. The
            // hover must say nothing pushes the body yet, and after the cradle it must say how to
            // seat a battery.
            string afterRollers = At();
            string before = PilotKit.Plain(_body.GetHoverText());

            List<GameObject> cradle = Practice("MP_Part_Vogga");
            if (cradle.Count > 0)
            {
                // The cradle goes on top at x 1, z 0.5, 0.4 m above the origin.
                yield return UltraGlue(cradle[0],
                    t.TransformPoint(new Vector3(1f, 0.4f, 0.5f)), c, "cradle");
            }
            yield return WaitStep("cradle", 3f);
            string after = PilotKit.Plain(_body.GetHoverText());
            c.Put("after_rollers", afterRollers);
            c.Put("hover_before_cradle", before);
            c.Put("hover_after_cradle", after);
            c.Put("at", At());
            c.Expect(afterRollers == "cradle", "two rollers did not end step 4");
            c.Expect(Has(before, Loc.T("zx_body_no_push")), "the body does not say nothing pushes it");
            c.Expect(Has(after, Loc.T("zx_body_battery_how")), "the body does not say how to seat a battery");
            c.Expect(At() == "battery", "the cradle did not end step 5");
        }

        private static IEnumerator Battery(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            // Polls for up to 2 s, rereading the slot and tracker, until the tracker names the
            // battery's hotbar key. The loop ends anyway when time runs out, and the check below
            // reports it.
            int slot = Slot(item => DeviceBattery.KindOf(item) != BatteryKind.None);
            string key = Tracker();
            float shown = Time.time + 2f;
            while (Time.time < shown && (slot <= 0 || !Has(key, Loc.T("zx_sk_battery", slot))))
            {
                yield return new WaitForSeconds(0.25f);
                slot = Slot(item => DeviceBattery.KindOf(item) != BatteryKind.None);
                key = Tracker();
            }
            // Looks at the body from 25 degrees down and gives the hover 1.5 s to settle. The
            // hotbar key is used only when the hovered object belongs to this body.
            Look(_body.transform.position, 25f);
            yield return new WaitForSeconds(1.5f);
            GameObject aim = ((Humanoid)p).GetHoverObject();
            bool aimed = aim != null && aim.GetComponentInParent<Contraption>() == _body;
            if (aimed && slot > 0)
            {
                p.UseHotbarItem(slot);
            }
            else
            {
                // The fallback hands the battery item to the body; Battery() here is the item
                // helper, not this row.
                _body.UseItem(p, Battery());
                Direct.Add("battery: the aim did not land on the body, so Contraption.UseItem was called the way the hotbar key calls it");
            }
            yield return WaitStep("battery", 4f);
            c.Put("slot", slot);
            c.Put("aimed", aimed);
            c.Put("tracker_before", key);
            c.Put("power", _body.Power);
            c.Put("at", At());
            c.Expect(slot > 0 && Has(key, Loc.T("zx_sk_battery", slot)), "the tracker does not name the battery hotbar key");
            // Any Power other than zero counts as seated.
            c.Expect(_body.Power != 0 && At() == "bellows", "seating the battery did not end step 6");
        }

        private static IEnumerator Bellows(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            List<GameObject> fans = Practice("MP_Part_Vindbelgr");
            if (fans.Count > 0)
            {
                // The bellows goes on top on the far side from the cradle, at z -0.6 against the
                // cradle's 0.5.
                yield return UltraGlue(fans[0],
                    _body.transform.TransformPoint(new Vector3(1f, 0.4f, -0.6f)), c, "bellows");
            }
            yield return WaitStep("bellows", 3f);
            c.Put("fans", _body.Of(PartKind.RuneBellows));
            c.Put("at", At());
            c.Expect(At() == "start", "the bellows did not end step 7");
        }

        private static IEnumerator StartIt(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            Look(_body.transform.position, 25f);
            yield return new WaitForSeconds(1.5f);
            // Only a hover that resolves to this body's Contraption counts as aimed.
            GameObject aim = ((Humanoid)p).GetHoverObject();
            bool aimed = aim != null && aim.GetComponentInParent<Contraption>() == _body;
            if (aimed)
            {
                // The player's Interact is found by AccessTools on its GameObject, bool, bool form
                // and invoked with the hovered object and both flags false.
                AccessTools.Method(typeof(Humanoid), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                    .Invoke(p, new object[] { aim, false, false });
            }
            else
            {
                _body.Interact(p, false, false);
                Direct.Add("start: the aim did not land on the body, so Contraption.Interact was called the way the use key calls it");
            }
            yield return WaitStep("start", 4f);
            c.Put("aimed", aimed);
            c.Put("running", _body.Running);
            c.Put("at", At());
            // The body must be running and the step must have moved to "drive".
            c.Expect(_body.Running && At() == "drive", "the use key did not start it and end step 8");
        }

        private static IEnumerator Drive(TestPilot.Check c)
        {
            if (!c.Expect(_body != null && _body.Running, "no running body"))
            {
                yield break;
            }
            Vector3 from = _body.transform.position;
            // A 25 s budget. The loop leaves as soon as the step moves past "drive", which the row
            // title ties to 8 m of rolling.
            float until = Time.time + 25f;
            bool righted = false;
            while (Time.time < until && At() == "drive")
            {
                // A body that stopped or tipped too far is set upright once, which
                // a player would do by walking and re-drawing the aim. The check
                // on the stepper is the gait, not this.
                Vector3 gone = _body.transform.position - from;
                gone.y = 0f;
                // Righting happens at most once, and only after the first 10 s (until minus 15 s),
                // when the tilt is under 0.7 or the body has covered under 1 m across the ground.
                // Example: at 12 s with 0.6 m covered, it is set upright; at 8 s nothing happens
                // yet.
                if (!righted && Time.time > until - 15f && (_body.Tilt < 0.7f || gone.magnitude < 1f))
                {
                    righted = true;
                    Rigidbody rb = _body.GetComponent<Rigidbody>();
                    Vector3 spot = _body.transform.position;
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 2f;
                    rb.position = spot;
                    // Only the yaw is kept, so the body stands level facing the same way, with
                    // both velocities cleared.
                    rb.rotation = Quaternion.Euler(0f, _body.transform.eulerAngles.y, 0f);
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    Direct.Add("drive: the body tipped or stood still for 10 s, so it was set upright 2 m over the ground once, as the contraptions suite does");
                }
                yield return new WaitForSeconds(0.5f);
            }
            Vector3 moved = _body.transform.position - from;
            moved.y = 0f;
            // Level distance from the player to the body, used below to bring the pilot to it.
            Vector3 apart = _body.transform.position - PilotKit.Me.transform.position;
            apart.y = 0f;
            c.Put("moved", PilotKit.F(moved.magnitude));
            c.Put("player_gap", PilotKit.F(apart.magnitude));
            c.Put("righted", righted);
            c.Put("at", At());
            c.Expect(At() == "apart", "rolling 8 metres did not end step 9");

            // Engine down, away from the body, so the next step reaches it again.
            if (_body.Running)
            {
                _body.AskRun();
                yield return new WaitForSeconds(1f);
            }
            // When the body is more than 8 m away, the pilot is set 3 m from it and looks at it
            // again, so Apart starts within reach of a wheel.
            if (apart.magnitude > 8f)
            {
                yield return PilotDev5.TeleportNear(_body.transform.position, c, 3f);
                Look(_body.transform.position, 25f);
                yield return new WaitForSeconds(1f);
                Direct.Add("drive: the pilot stood still while the body rolled " + PilotKit.F(apart.magnitude) + " m away, so it was moved 3 m from the body, the way a player walks along with it");
            }
        }

        private static IEnumerator Apart(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            ContraptionPart wheel = null;
            // The loop keeps the last wheel in Holders, so with two wheels the one listed later is
            // taken.
            foreach (ContraptionPart holder in _body.Holders)
            {
                if (holder != null && holder.Kind == PartKind.Wheel)
                {
                    wheel = holder;
                }
            }
            if (!c.Expect(wheel != null, "no wheel on the body"))
            {
                yield break;
            }

            // The aim and the block key go through Contraptions.TryUnglue, the
            // call the held key makes, after a real look so the aimed part is the
            // wheel and not the body behind it.
            Vector3 gap = wheel.transform.position - p.transform.position;
            gap.y = 0f;
            c.Put("pilot_gap", PilotKit.F(gap.magnitude));
            // Beyond 3.5 m across the ground, the pilot is first set 2.5 m from the wheel.
            if (gap.magnitude > 3.5f)
            {
                yield return PilotDev5.TeleportNear(wheel.transform.position, c, 2.5f);
            }
            Look(wheel.transform.position, 30f);
            yield return new WaitForSeconds(1.5f);
            int turns = 0;
            // At most eight re-aims, two seconds in all, and only while AimedPart still finds
            // nothing.
            while (turns < 8 && GameCamera.instance != null && Contraptions.AimedPart(p) == null)
            {
                // The look point depends on where the camera sits, which turning
                // moves, so the point is re-found from the camera four times a
                // second until the wheel is in the aimed part.
                Vector3 away = wheel.transform.position - GameCamera.instance.transform.position;
                Vector3 dir = away.normalized;
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    AccessTools.Field(typeof(Player), "m_lookYaw").SetValue(p, Quaternion.LookRotation(flat.normalized));
                }
                // Pitch in degrees from the vertical part of the direction, positive when looking
                // down and held within ±89. Example: dir.y of -0.5 gives asin of -30 degrees, so
                // the pitch is 30.
                AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(p, Mathf.Clamp(-Mathf.Asin(dir.y) * Mathf.Rad2Deg, -89f, 89f));
                turns++;
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("crosshair_turns", turns);
            // Part count before the key, so a drop in Count shows a removal even if the step id
            // lags.
            int countBefore = _body.Count;
            ContraptionPart aim = Contraptions.AimedPart(p);
            c.Put("aimed_part", aim != null ? Utils.GetPrefabName(aim.gameObject) : "none");
            c.Put("rune_hand_out", RuneHand.Held(p));

            // The held Block key is a Input.GetKey one, which no input can be
            // injected into, so its read is held to the one frame the check needs
            // through a postfix on the plain "Block" button the key OR-s with.
            yield return PressBlock();
            float keyUntil = Time.time + 2f;
            // Waits up to 2 s, in tenth of a second polls, for the step to leave "apart" or the
            // body to lose a part.
            while (Time.time < keyUntil && At() == "apart" && _body != null && _body.Count >= countBefore)
            {
                yield return new WaitForSeconds(0.1f);
            }
            bool blockPath = At() != "apart" || (_body != null && _body.Count < countBefore);
            c.Put("block_key_path", blockPath);
            c.Expect(blockPath, "pressing the Block key with the Rune Hand on a glued part took nothing off");

            bool tried = blockPath;
            if (!blockPath)
            {
                // Only if the key path failed does the same call go straight,
                // and that is said in the notes rather than passed off as the key.
                tried = Contraptions.TryUnglue(p);
                // When TryUnglue reports false, the unglue is asked by the body's network id and
                // the wheel's index instead.
                if (!tried)
                {
                    Contraptions.AskUnglue(_body.View.GetZDO().m_uid, wheel.Index);
                    Direct.Add("apart: the aim did not land on a part, so the unglue call was sent straight");
                }
                else
                {
                    Direct.Add("apart: the Block key took nothing off, so Contraptions.TryUnglue was called");
                }
            }
            yield return WaitStep("apart", 4f);

            // Any of the five kit prefabs counts, since the freed part is looked for by kind and
            // not by identity. The search repeats every quarter second for up to 3 s and stops at
            // the first result that is not empty.
            string[] kinds = { "MP_Part_Hvel", "wood_floor", "MP_Part_Vogga", "MP_Part_Vindbelgr", "MP_Part_Sled" };
            List<GameObject> loose = new List<GameObject>();
            float until = Time.time + 3f;
            while (true)
            {
                loose.Clear();
                foreach (string kind in kinds)
                {
                    loose.AddRange(Loose(kind));
                }
                if (loose.Count > 0 || Time.time >= until)
                {
                    break;
                }
                yield return new WaitForSeconds(0.25f);
            }
            // Whatever is found goes into Made so Done removes it.
            Made.AddRange(loose);
            c.Put("block_path", tried);
            c.Put("loose_parts", loose.Count);
            c.Put("loose_names", string.Join(",", loose.ConvertAll(go => Utils.GetPrefabName(go)).ToArray()));
            c.Put("at", At());
            c.Expect(At() == "save", "taking a part off did not end step 10");
            c.Expect(loose.Count > 0, "no part came off as a loose piece");
        }

        private static IEnumerator SavePlan(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            // The frame count makes the plan name differ between runs; frame 48213 gives
            // "zt48213".
            _plan = "zt" + Time.frameCount.ToString(CultureInfo.InvariantCulture);
            Look(_body.transform.position, 25f);
            yield return new WaitForSeconds(1f);

            // The console save is the call the Save button makes. The plan is
            // deleted again at the end.
            Run("contraption save " + _plan);
            yield return WaitStep("save", 3f);
            // If the step has not moved after the console save, the plan is saved straight from
            // the body, and the logged text goes into the Direct note.
            if (At() == "save")
            {
                Autobuild.SaveBody(p, _plan, _body, out string logged);
                Direct.Add("save: the console save did not land, so Autobuild.SaveBody was called, said " + (logged ?? "nothing"));
                yield return WaitStep("save", 3f);
            }
            // Read before the ghost call so steps 11 and 12 are judged apart: "ghost" is expected
            // here and "carry" after Begin.
            string afterSave = At();

            // The ghost is drawn from the plan the way the Build button draws it.
            string why = Autobuild.Begin(p, _plan);
            Direct.Add("ghost: Autobuild.Begin, the call the Build button makes");
            yield return WaitStep("ghost", 3f);
            c.Put("after_save", afterSave);
            c.Put("begin", why ?? "ok");
            c.Put("at", At());
            c.Expect(afterSave == "ghost", "saving through the console did not end step 11");
            c.Expect(At() == "carry", "the ghost did not end step 12");
            // Stop ends the ghost before the carry row.
            Autobuild.Stop();
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Carry(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            // Lifting the whole contraption with the hand is the central grab's
            // path, so it is the real call with the held key replaced by the
            // pilot hold, the way the rest of this suite does it.
            Ultrahand.PilotHold = true;
            // The whole body is grabbed and held 1.5 m above its own position.
            Ultrahand.PilotPoint = (Vector3?)(_body.transform.position + Vector3.up * 1.5f);
            string why = Ultrahand.Grab(p, _body.gameObject);
            Direct.Add("carry: Ultrahand.Grab with the pilot hold");
            yield return WaitStep("carry", 3f);
            c.Put("grab", why ?? "ok");
            c.Put("at", At());
            c.Expect(why == null && At() == "boat", "lifting the whole contraption did not end step 13");

            // Off the meadow shore and out over the water while it is held, so
            // dropping it afterwards puts it on the sea rather than to one side of
            // the shore.
            if (_shore && why == null)
            {
                Ultrahand.PilotPoint = (Vector3?)new Vector3(_sea.x, _sea.y + 2f, _sea.z);
                yield return new WaitForSeconds(4f);
            }
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            // The false argument lets go without gluing, unlike the true used for every glue, so
            // the body is dropped where it is held.
            Ultrahand.Release(p, false);
            yield return new WaitForSeconds(1f);
        }

        private static bool OverSea()
        {
            if (_body == null)
            {
                return false;
            }
            // True when the ground under the body lies more than half a metre below the water
            // level. Example: with water at 30, ground at 29.6 is not over the sea but ground at
            // 29.4 is. A null body gives false.
            return ZoneSystem.instance.GetGroundHeight(_body.transform.position)
                < ZoneSystem.instance.m_waterLevel - 0.5f;
        }

        private static IEnumerator Boat(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(_body != null, "no body"))
            {
                yield break;
            }
            if (!_shore)
            {
                // Without a shore, PilotSkip stands in for holding the skip key until the step
                // moves or 4 s pass, then it is cleared.
                ZeldaTutorial.PilotSkip = true;
                yield return WaitStep("boat", 4f);
                ZeldaTutorial.PilotSkip = false;
                c.Note("no shore, the boat step was skipped with the skip key");
            }
            else
            {
                Rigidbody body = _body.GetComponent<Rigidbody>();
                if (!OverSea())
                {
                    // The carry from the previous step is let go over the water.
                    // If it still did not land there the body is set over the sea,
                    // which a player reaches by carrying it the few metres over
                    // the waves.
                    body.position = new Vector3(_sea.x, _sea.y + 1f, _sea.z);
                    body.linearVelocity = Vector3.zero;
                    Direct.Add("boat: the Ultrahand carry did not reach the water, so the body was set over the water");
                }
                // Three seconds for the dropped body to settle before the run check.
                yield return new WaitForSeconds(3f);
                if (!_body.Running)
                {
                    _body.AskRun();
                    Direct.Add("boat: started with the run call, the aim over water is not driven");
                }
                yield return WaitStep("boat", 8f);
                c.Put("over_water", OverSea());
                // Height of the body over the water level, recorded to show it floats.
                c.Put("floating_y", PilotKit.F(_body.transform.position.y - ZoneSystem.instance.m_waterLevel));
                c.Put("running", _body.Running);
                c.Put("units", PilotKit.F(_body.Units));
            }
            yield return new WaitForSeconds(0.5f);
            c.Put("at", At());
            c.Put("tracker", Tracker());
            c.Put("said", ZeldaTutorial.LastSaid);
            // The finish checks apply in both branches, skipped or sailed.
            c.Expect(ZeldaTutorial.Finished(p), "the tutorial did not finish after the last step");
            c.Expect(Has(Tracker(), Loc.T("zx_tr_done_title")), "the tracker does not show the finish");
            yield return PilotUiAudit.Snap("zeldatutorial_finish", c);

            if (_body != null && _body.Running)
            {
                _body.AskRun();
            }
        }

        private static IEnumerator Restart(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Read before the reset: finishing should have left "1" in mp_zt_fin on the character.
            bool kept = p.m_customData.TryGetValue("mp_zt_fin", out string fin) && fin == "1";

            // One character across the game, so a second play through is asked
            // for with the restart line.
            ((Humanoid)p).UnequipAllItems();
            yield return new WaitForSeconds(0.5f);
            // The reset must put the tutorial back at "out". Everything was unequipped first, so
            // the Rune Hand is not already out when step 1 begins.
            Run("runehandtutorial reset");
            yield return new WaitForSeconds(1f);
            string atReset = At();

            // The skip key is held for two seconds and the first step is passed,
            // the way a fast play through does it.
            ZeldaTutorial.PilotSkip = true;
            // The flag stays on for 2.8 s, past the two second hold.
            yield return new WaitForSeconds(2.8f);
            ZeldaTutorial.PilotSkip = false;
            yield return new WaitForSeconds(0.5f);
            string afterSkip = At();
            string skipSaid = ZeldaTutorial.LastSaid;

            // Stop must hide the tracker and keep the step id in mp_zt_at; starting again must
            // pick up from that id, not from step 1.
            Run("runehandtutorial stop");
            yield return new WaitForSeconds(0.6f);
            bool hidden = !ZeldaTracker.Visible;
            string saved = p.m_customData.TryGetValue("mp_zt_at", out string at) ? at : "";
            Run("runehandtutorial");
            yield return new WaitForSeconds(1f);
            string resumed = At();
            c.Put("finished_kept", kept);
            c.Put("at_reset", atReset);
            c.Put("after_skip", afterSkip);
            c.Put("saved_step", saved);
            c.Put("resumed", resumed);
            c.Expect(kept, "the finish was not kept on the character");
            c.Expect(atReset == "out", "the restart did not go back to step 1");
            c.Expect(afterSkip == "lift" && Has(skipSaid, Loc.T("zx_tut_skip_step")), "holding the skip key did not skip step 1");
            c.Expect(hidden && saved == "lift", "stopping did not hide the tracker and keep the step");
            c.Expect(resumed == "lift", "starting again did not carry on from the kept step");
            // The tutorial is paused before the page and key rows that follow.
            ZeldaTutorial.Pause(p);
        }

        /// <summary>
        /// A Device Battery alone in the bag brings the same one time offer the
        /// Rune Hand does. Whether Eikthyr is beaten is recorded with it.
        /// </summary>
        private static IEnumerator BatteryOffer(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // The told entry is removed so the one time offer can show again for this check.
            p.m_customData.Remove("mp_zt_told");
            // A Small battery is given, with the amount DeviceBatteryMath.Size returns for that
            // kind as its third argument.
            DeviceBattery.Give(p, (int)BatteryKind.Small, DeviceBatteryMath.Size((int)BatteryKind.Small));
            string key = ZeldaTutorial.BoardKey();
            string line = key != null ? Loc.T("zx_tut_offer", key) : Loc.T("zx_tut_offer_nokey");
            float until = Time.time + 12f;
            while (Time.time < until && !Has(ZeldaTutorial.LastSaid, line))
            {
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("eikthyr_dead", BossGates.Beaten("defeated_eikthyr"));
            c.Put("said", ZeldaTutorial.LastSaid);
            c.Expect(Has(ZeldaTutorial.LastSaid, line), "a Device Battery alone did not bring the one time offer");
            // The bag and the told entry are cleared again so Start, the next row, has no battery
            // and can get the offer from the Rune Hand.
            PilotKit.ClearBag();
            p.m_customData.Remove("mp_zt_told");
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// A key the player has left unset is named where to bind it, instead of
        /// saying the key is held when nothing is bound at all.
        /// </summary>
        private static IEnumerator Unbound(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ConfigEntry<KeyboardShortcut> entry = Ultrahand.TurnLeftKey;
            if (!c.Expect(entry != null, "no turn key setting"))
            {
                yield break;
            }
            // The old binding is kept and put back after the panel closes.
            KeyboardShortcut was = entry.Value;
            entry.Value = KeyboardShortcut.Empty;

            // With the turn key set to Empty, the bellows step's key line must contain the text
            // UnsetWhere gives for that entry, and UnsetKeys must list it.
            string line = ZeldaTutorial.KeyLine(p, "bellows");
            string where = ZeldaHints.UnsetWhere(entry);
            bool listed = ZeldaHints.UnsetKeys().Contains(entry);

            // The button the visible line points at opens the panel at the Rune
            // Hand's section, which is the path from an unset key to binding it.
            AdminPanel.OpenKeySetting(entry);
            yield return new WaitForSeconds(1.5f);
            bool open = AdminPanel.IsOpen;
            AdminPanel.Close();
            entry.Value = was;
            yield return new WaitForSeconds(0.5f);
            c.Put("line", line);
            c.Put("listed", listed);
            c.Put("panel_open", open);
            c.Expect(where != null && Has(line, where), "the bellows step does not say where to bind the unset turn key");
            c.Expect(listed, "the page does not list the unset key for a bind button");
            c.Expect(open, "the bind button did not open the F9 panel");
        }

        /// <summary>
        /// The tutorial points at the bellows, the battery and the contraption,
        /// so each of those and the other machines have the line the hover names
        /// and the Craft tab show.
        /// </summary>
        private static IEnumerator Devices(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Seven part kinds. For each one, the device line must exist and appear inside the
            // part text built for it; a kind that fails is listed by its number.
            int[] shown =
            {
                PartKind.RuneBellows, PartKind.Battery, PartKind.Contraption,
                PartKind.Wheel, PartKind.SpikedWheel, PartKind.Craftsman, PartKind.Inventor
            };
            List<string> missing = new List<string>();
            foreach (int kind in shown)
            {
                string desc = ZeldaHints.DeviceLine(kind);
                if (desc == null || !Has(ZeldaHints.PartText(kind, "part", p), desc))
                {
                    missing.Add(kind.ToString(CultureInfo.InvariantCulture));
                }
            }
            c.Put("missing", string.Join(",", missing));
            c.Expect(missing.Count == 0, "some devices have no hover line");
            // Yields once so the row runs as a coroutine like the others.
            yield return null;
        }

        /// <summary>
        /// With the Rune Hand out, the leaderboard key opens the Rune Hand page,
        /// so the page can be checked without replaying the play through.
        /// </summary>
        private static IEnumerator Page(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            int slot = Slot(RuneHand.Is);
            // The Rune Hand is given only when no hotbar slot holds it and HasHand also finds
            // none; the slot is then looked up again.
            if (slot <= 0 && !ZeldaHints.HasHand(p))
            {
                PilotKit.Give("MP_RuneHand", 1, 1);
                yield return new WaitForSeconds(0.5f);
                slot = Slot(RuneHand.Is);
            }
            if (slot > 0 && !RuneHand.Held(p))
            {
                p.UseHotbarItem(slot);
            }
            float until = Time.time + 3f;
            // Waits up to 3 s for the hand to be held before the board check.
            while (Time.time < until && !RuneHand.Held(p))
            {
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("slot", slot);
            c.Put("held", RuneHand.Held(p));
            c.Expect(ZeldaTutorial.OpensOnBoard(p), "the leaderboard key would not open the Rune Hand page with the Rune Hand out");

            // The page is opened the way the key opens it, through the method the
            // key calls, and the screenshot is taken with it on screen.
            AdminPanel.OpenRuneHandGuide();
            yield return new WaitForSeconds(1.5f);
            c.Put("shown", AdminPanel.RuneHandGuideShown);
            c.Expect(AdminPanel.RuneHandGuideShown, "the Rune Hand page did not open");
            yield return PilotUiAudit.Snap("zeldatutorial_page", c);
            AdminPanel.Close();
            yield return new WaitForSeconds(0.5f);
        }

        // ----- tidy up ----------------------------------------------------------

        private static IEnumerator Done(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Every pilot override is cleared first so no later suite inherits a held hand, a skip
            // or the Elder override. Then the tutorial is reset on the character.
            Ultrahand.PilotHold = false;
            Ultrahand.PilotPoint = null;
            ZeldaTutorial.PilotSkip = false;
            ZeldaTutorial.PilotElder = false;
            ZeldaTutorial.Reset(p);
            // The saved plan is deleted only if SavePlan named one.
            if (_plan != null)
            {
                Autobuild.Delete(p, _plan);
            }
            // The body, and each object in Made, is destroyed only while its own view is valid, so
            // objects that are already gone are passed over.
            if (_body != null && _body.View != null && _body.View.IsValid())
            {
                ZNetScene.instance.Destroy(_body.gameObject);
            }
            foreach (GameObject go in Made)
            {
                if (go != null && go.GetComponent<ZNetView>() != null && go.GetComponent<ZNetView>().IsValid())
                {
                    ZNetScene.instance.Destroy(go);
                }
            }
            Made.Clear();
            _body = null;
            yield return new WaitForSeconds(1f);
            // All direct call notes are reported in one field, joined with " | ".
            c.Put("direct_calls", string.Join(" | ", Direct.ToArray()));
            c.Note("steps driven by direct calls are listed in direct_calls, the rest went through the real hotbar, use, console or physics path");
        }
    }
}
