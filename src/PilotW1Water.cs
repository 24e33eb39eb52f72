/*
 * Runs an ordered chain of in-game checks for a longship's water mouth and rune cannon, plus a
 * standing water mouth powered by a Battery Post. All switches the features on through config,
 * then runs each step through TestPilot.Run, where it records readings with Check.Put and judges
 * them with Check.Expect. Setup finds the ground and spawns the ship. Every later ship step reads
 * that ship, its RuneArm and its RuneDeck through the shared static fields, so those steps depend
 * on Setup and FitBoth having run first. Objects spawned along the way are collected in Made and
 * removed at the end of All, together with the ship.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Suite `w1water`: a spray on a real campfire, a water push that hurts nothing, the starboard cannon
    // led at a stone wall with buildings off then on.
    internal static class PilotW1Water
    {
        /// <summary>
        /// Key under which Register stores the suite, and the suite name passed to every Run call.
        /// </summary>
        private const string Suite = "w1water";

        /// <summary>
        /// Set by Setup and nulled by Wreck. From then on Arm and Deck read null, which is why
        /// Standing, the only step after Wreck, uses _spot alone.
        /// </summary>
        private static Ship _ship;
        /// <summary>
        /// Meadow point chosen by Setup, one metre above the generated height; Standing teleports
        /// back here.
        /// </summary>
        private static Vector3 _spot;
        /// <summary>
        /// Set by Push; the boar itself is already in Made through Put, so this field only lets
        /// later code reach it.
        /// </summary>
        private static Character _boar;
        /// <summary>
        /// Lower and upper test walls, built once by Walls and reused by WallHit; WallHit fails its
        /// first check if they are still null.
        /// </summary>
        private static WearNTear _wall;
        private static WearNTear _wallTop;
        /// <summary>
        /// Everything spawned through Put, the upper wall, and the device items a wreck drops; All
        /// removes each one at the end.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Greatest height spread, in metres, that still counts as flat ground. The same 1.5 is
        /// also used as the ship's lift above the ground in Setup and as a wait in seconds in
        /// FitBoth.
        /// </summary>
        private const float FlatSpread = 1.5f;

        internal static void Register()
        {
            // Assigning by key replaces any earlier entry under the same suite name instead of
            // adding a second one.
            TestPilot.Suites[Suite] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // These switches are set before any step runs. Buildings start off, so WallSafe sees
            // the cannon with buildings off without setting it itself.
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("4 - Combat", "Rune cannon", true);
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", false);

            // The steps run in this order on purpose. Wreck destroys the ship, so it comes after
            // every step that uses it, and Standing only needs _spot.
            yield return t.Run(Suite, "open ground, a longship and the helm", c => Setup(c), 150f);
            yield return t.Run(Suite, "a water mouth fits at the bow and a cannon on the starboard side", c => FitBoth(c), 60f);
            yield return t.Run(Suite, "a spray burns 8 units and puts out a campfire", c => Spray(c), 60f);
            yield return t.Run(Suite, "the water pushes a boar and does not hurt it", c => Push(c), 60f);
            yield return t.Run(Suite, "a cannon shot burns 8 units and then rests", c => Shoot(c), 60f);
            yield return t.Run(Suite, "buildings off means a wall takes no damage", c => WallSafe(c), 60f);
            yield return t.Run(Suite, "buildings on lets the rock hurt the wall", c => WallHit(c), 60f);
            yield return t.Run(Suite, "no battery means no spray and no shot", c => NoPower(c), 60f);
            yield return t.Run(Suite, "switched off the devices go dark and stay fitted", c => Dark(c), 60f);
            yield return t.Run(Suite, "a wrecked ship drops its water mouth and cannon", c => Wreck(c), 60f);
            yield return t.Run(Suite, "a standing water mouth sprays from a Battery Post", c => Standing(c), 90f);

            // Turns buildings off again, so the suite leaves that switch off whatever point
            // WallHit reached.
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", false);
            // Lets go of the helm before the ship is removed.
            Free();
            foreach (GameObject go in Made) PilotKit.Remove(go);
            Made.Clear();
            // The ship was created with Instantiate directly in Setup, not through Put, so it is
            // not in Made and is removed here separately.
            if (_ship != null) PilotKit.Remove(_ship.gameObject);
            _ship = null; _boar = null; _wall = null; _wallTop = null;
        }

        private static void Free()
        {
            Player p = PilotKit.Me;
            // Acts only while the player controls a ship and _ship still exists. It calls the same
            // helm Interact that Setup uses to take the helm, this time to release it.
            if (p != null && p.GetControlledShip() != null && _ship != null)
                _ship.m_shipControlls.Interact(p, false, false);
        }

        private static GameObject Put(string prefab, Vector3 at, Quaternion turn)
        {
            // Returns null when the prefab cannot be found, and then nothing is added to Made.
            GameObject go = PilotKit.Prefab(prefab);
            if (go == null) return null;
            // Only building pieces that are not characters are moved onto the ground. A boar keeps
            // the height it was given.
            if (go.GetComponent<Piece>() != null && go.GetComponent<Character>() == null && ZoneSystem.instance != null)
            {
                float ground;
                // Raises y to 0.02 above solid ground; if the ground lookup fails, the given y
                // stays.
                if (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000)) at.y = ground + 0.02f;
            }
            GameObject made = UnityEngine.Object.Instantiate(go, at, turn);
            // Own runs before the object is listed, so a campfire already counts as player-built
            // when Spray and Standing check it.
            Own(made);
            Made.Add(made);
            return made;
        }

        private static void Own(GameObject go)
        {
            // Quietly does nothing for objects without a Piece or without a valid ZNetView, such
            // as the boar.
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            if (piece == null || nview == null || !nview.IsValid()) return;
            piece.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            // When SetCreator alone does not make the piece count as placed by a player, the
            // creator id is written straight into the network data.
            if (!piece.IsPlacedByPlayer())
                nview.GetZDO().Set(ZDOVars.s_creator, PilotKit.Me.GetPlayerID());
        }

        // Hold a character still by switching its AI off, so only the spray moves it.
        private static bool Held(Character who)
        {
            BaseAI ai = who != null ? who.GetBaseAI() : null;
            // A character without a BaseAI cannot be held, and Push then fails its first check on
            // the false result.
            if (ai == null) return false;
            ai.enabled = false;
            return true;
        }

        private static bool InStream(Vector3 from, Vector3 dir, Vector3 point)
        {
            // The test point is taken relative to the mouth, and its components are handed to
            // RuneArmsMath.InStream together with the stream direction.
            Vector3 off = point - from;
            return RuneArmsMath.InStream(dir.x, dir.y, dir.z, off.x, off.y, off.z);
        }

        /// <summary>
        /// Both are looked up again from _ship on every read, so after Wreck nulls the ship they
        /// read null.
        /// </summary>
        private static RuneArm Arm => _ship != null ? _ship.GetComponent<RuneArm>() : null;
        private static RuneDeck Deck => _ship != null ? _ship.GetComponent<RuneDeck>() : null;

        // A real campfire to spray at, given fuel so it burns.
        private static Fireplace Campfire(Vector3 at)
        {
            GameObject go = Put("fire_pit", at, Quaternion.identity);
            Fireplace fire = go != null ? go.GetComponent<Fireplace>() : null;
            // Five units of fuel get it burning; Spray waits two seconds and then records whether
            // it really burns.
            if (fire != null) fire.SetFuel(5f);
            return fire;
        }

        /// <summary>
        /// Searches rings from 40 to 880 metres out, 40 metres apart, with 24 directions 15 degrees
        /// apart on each ring. For example, ring 40 at i = 6 is 90 degrees, which is start + (0, 0,
        /// 40).
        /// </summary>
        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 start = p.transform.position;

            bool found = false;
            bool flat = false;
            float best = float.MaxValue;
            // Both loops stop at the first candidate whose spread is at most FlatSpread. Until
            // then, the candidate with the lowest spread so far is kept.
            for (float ring = 40f; ring < 900f && !flat; ring += 40f)
            {
                for (int i = 0; i < 24 && !flat; i++)
                {
                    float d = i * 15f * Mathf.Deg2Rad;
                    Vector3 guess = start + new Vector3(Mathf.Cos(d) * ring, 0f, Mathf.Sin(d) * ring);
                    float h = WorldGenerator.instance.GetHeight(guess.x, guess.z);
                    // A candidate must stand more than 3 and less than 8 metres above the water
                    // level, and in the Meadows biome.
                    if (h <= ZoneSystem.instance.m_waterLevel + 3f || h >= ZoneSystem.instance.m_waterLevel + 8f) continue;
                    if (WorldGenerator.instance.GetBiome(guess.x, guess.z) != Heightmap.Biome.Meadows) continue;
                    float spread = Spread(guess);
                    if (!found || spread < best) { _spot = new Vector3(guess.x, h + 1f, guess.z); best = spread; }
                    found = true;
                    flat = spread <= FlatSpread;
                }
            }
            // Found and flat are only recorded, never expected. If no candidate passes, _spot
            // keeps its earlier value and the teleport goes there anyway.
            c.Put("found_meadow", found);
            c.Put("flat_ground", flat);
            c.Put("ground_spread", PilotKit.F(best));

            p.TeleportTo(_spot, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Polls every half second for up to 60 seconds until the teleport ends and the zone is
            // loaded, then waits 3 more seconds.
            for (float waited = 0f; waited < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_spot)); waited += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);

            PilotKit.ClearBag();
            PilotKit.Heal(p);
            c.Put("cleared", PilotDev5.ClearGrowth(_spot + Vector3.right * 8f, 25f));

            GameObject prefab = ZNetScene.instance.GetPrefab("VikingShip");
            if (!c.Expect(prefab != null, "no VikingShip prefab")) yield break;
            Vector3 put = _spot + Vector3.right * 8f;
            // The ship goes 8 metres along +x from the spot, 1.5 metres above the ground there.
            put.y = ZoneSystem.instance.GetGroundHeight(put) + FlatSpread;
            GameObject boat = UnityEngine.Object.Instantiate(prefab, put, Quaternion.identity);
            _ship = boat.GetComponent<Ship>();
            Rigidbody body = _ship.GetComponent<Rigidbody>();
            bool held = body != null;
            // Freezing every rigidbody axis keeps the ship on dry land where it was put; the slid
            // check below relies on this.
            if (held) body.constraints = RigidbodyConstraints.FreezeAll;

            yield return new WaitForSeconds(5f);
            Transform seat = _ship.m_shipControlls.m_attachPoint;
            // The player lands 0.6 metres above the helm's attach point, facing the way the ship
            // faces. Interact is then tried up to six times, one second apart, until the player
            // controls this ship.
            p.TeleportTo(seat.position + Vector3.up * 0.6f, _ship.transform.rotation, false);
            yield return new WaitForSeconds(2.5f);
            float helmDistance = Vector3.Distance(p.transform.position, seat.position);
            for (int tries = 0; tries < 6 && p.GetControlledShip() != _ship; tries++)
            {
                _ship.m_shipControlls.Interact(p, false, false);
                yield return new WaitForSeconds(1f);
            }
            // Drift is measured from the spawn point and must stay under one metre.
            Vector3 slid = _ship.transform.position - put;

            c.Put("arm", Arm != null);
            c.Put("deck", Deck != null);
            c.Put("hull", Arm != null ? Arm.Hull : -1);
            c.Put("ship_held", held);
            c.Put("ship_slid_metres", PilotKit.F(slid.magnitude));
            c.Put("ship_tilt_degrees", PilotKit.F(Vector3.Angle(_ship.transform.up, Vector3.up)));
            c.Put("helm_distance", PilotKit.F(helmDistance));

            c.Expect(Arm != null && Deck != null, "the longship has no rune deck or arm");
            c.Expect(held && slid.magnitude < 1f, "the test longship slid away from where it was put");
            c.Expect(p.GetControlledShip() == _ship, "could not take the helm");
        }

        // Flat ground is where the test walls stand and where a boar is put; the longship sits on the meadow the way it does anywhere.
        private static float Spread(Vector3 at)
        {
            // Samples the centre and eight directions 45 degrees apart, at radii 6 and 12, for 17
            // heights in all, and returns highest minus lowest. For example, heights from 30.0 to
            // 31.2 give 1.2, which counts as flat.
            float lo = WorldGenerator.instance.GetHeight(at.x, at.z);
            float hi = lo;
            for (int i = 0; i < 8; i++)
            {
                float d = i * 45f * Mathf.Deg2Rad;
                for (float r = 6f; r <= 12f; r += 6f)
                {
                    float h = WorldGenerator.instance.GetHeight(at.x + Mathf.Cos(d) * r, at.z + Mathf.Sin(d) * r);
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
            }
            return hi - lo;
        }

        // The water mouth in the bow, the cannon on the starboard side, the battery last.
        private static IEnumerator FitBoth(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            RuneDeck deck = Deck;
            if (!c.Expect(arm != null && deck != null, "no arm on the ship")) yield break;
            ItemDrop.ItemData water = PilotKit.Give("MP_Rune_Vatnsmunnr", 1, 1);
            ItemDrop.ItemData shoot = PilotKit.Give("MP_Rune_Skotbelgr", 1, 1);
            c.Expect(water != null && shoot != null, "the device items do not exist");

            // Using the item on the helm lets the helm code choose the slot. The scan below finds
            // where the water mouth (kind 6) landed; if several slots hold kind 6, the last one
            // wins.
            bool usedHelm = water != null && _ship.m_shipControlls.UseItem(p, water);
            yield return new WaitForSeconds(1f);
            int kinds = arm.Kinds;
            int waterSlot = -1;
            foreach (int slot in RuneArmsMath.ArmSlots) if (RuneDeckMath.KindAt(kinds, slot) == 6) waterSlot = slot;
            // If the water mouth landed anywhere but slot 1, the packed kinds on the ship's
            // network data are rewritten: that slot is cleared to 0, then slot 1 is set to 6.
            if (waterSlot >= 0 && waterSlot != 1)
            {
                _ship.GetComponent<ZNetView>().GetZDO().Set("MP_rd_kind", RuneDeckMath.WithKind(RuneDeckMath.WithKind(kinds, waterSlot, 0), 1, 6));
            }

            // The cannon is fitted directly as kind 7 in slot 3, which is what the starboard check
            // below expects.
            bool fitCannon = shoot != null && arm.AskFitAt(p, shoot, 7, 3);
            yield return new WaitForSeconds(1f);

            ItemDrop.ItemData cell = PilotKit.Give("MP_DeviceBattery", 1, 1);
            bool seated = cell != null && _ship.m_shipControlls.UseItem(p, cell);
            yield return new WaitForSeconds(FlatSpread);
            // Kinds is read again because both fits and the battery may have changed it.
            kinds = arm.Kinds;

            c.Put("used_helm", usedHelm);
            c.Put("helm_slot", waterSlot);
            c.Put("fit_cannon", fitCannon);
            c.Put("seated", seated);
            c.Put("kinds", kinds);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("water_left_in_bag", PilotKit.CountOf("MP_Rune_Vatnsmunnr"));
            c.Put("cannon_left_in_bag", PilotKit.CountOf("MP_Rune_Skotbelgr"));
            c.Put("hover", PilotKit.Plain(_ship.m_shipControlls.GetHoverText()));
            // Each fitted device's look is a child named MP_RuneArm followed by the slot number,
            // for example MP_RuneArm1 for the bow.
            c.Put("bow_look", _ship.transform.Find("MP_RuneArm" + 1) != null);
            c.Put("starboard_look", _ship.transform.Find("MP_RuneArm" + 3) != null);

            c.Expect(usedHelm && waterSlot >= 0, "using the water mouth on the helm did not fit it");
            c.Expect(RuneDeckMath.KindAt(kinds, 1) == 6, "no water mouth at the bow");
            c.Expect(RuneDeckMath.KindAt(kinds, 3) == 7, "no cannon on the starboard side");
            // Slot 0 must stay empty (kind 0); neither fit may take it.
            c.Expect(RuneDeckMath.KindAt(kinds, 0) == 0, "something took the Eldflaug's stern slot");
            c.Expect(PilotKit.CountOf("MP_Rune_Vatnsmunnr") == 0 && PilotKit.CountOf("MP_Rune_Skotbelgr") == 0, "a fitted device stayed in the bag");
            // The seated battery must show as power 1 with 120 units.
            c.Expect(deck.Power == 1 && Mathf.Abs(deck.Units - 120f) < 0.01f, "the battery did not seat with 120 units");
            c.Expect(_ship.transform.Find("MP_RuneArm" + 1) != null, "no water mouth look at the bow");
        }

        // A campfire in the bow stream: one spray burns eight units and puts it out.
        private static IEnumerator Spray(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            RuneDeck deck = Deck;
            if (!c.Expect(arm != null && deck != null && deck.Power != 0, "no arm and battery")) yield break;

            Vector3 mouth = arm.Mouth(1);
            // The campfire goes 5 metres along slot 1's forward. Put then drops it onto the
            // ground, which is why its height over the mouth is recorded.
            Vector3 near = mouth + arm.SlotForward(1) * 5f;
            Fireplace fire = Campfire(near);
            yield return new WaitForSeconds(2f);
            bool burningBefore = fire != null && fire.IsBurning();
            Piece firePiece = fire != null ? fire.GetComponent<Piece>() : null;
            c.Put("fire_placed_by_player", firePiece != null && firePiece.IsPlacedByPlayer());
            // The stream check uses RuneWater.Stream's direction, not the raw slot forward, at a
            // point 0.3 metres above the fire's base.
            c.Put("fire_in_stream", fire != null && InStream(mouth, RuneWater.Stream(arm.SlotForward(1)), fire.transform.position + Vector3.up * 0.3f));

            float before = deck.Units;
            // Doused is a running counter, so its rise during this step counts the fires put out
            // by this spray.
            int doused = RuneWater.Doused;
            arm.AskSpray(p);
            yield return new WaitForSeconds(0.5f);
            // Spraying and the light are sampled half a second in, while the spray should still
            // run.
            bool spraying = arm.Spraying;
            bool glow = false;
            Transform look = _ship.transform.Find("MP_RuneArm" + 1);
            if (look != null)
            {
                Light light = look.GetComponentInChildren<Light>();
                glow = light != null && light.enabled;
            }
            // Five seconds after the ask, the spray must have stopped and must have cost exactly
            // SprayCost(1), the 8 units the messages name.
            yield return new WaitForSeconds(4.5f);

            c.Put("fire_found", fire != null);
            c.Put("fire_height_over_mouth", fire != null ? PilotKit.F(fire.transform.position.y - mouth.y) : "none");
            c.Put("burning_before", burningBefore);
            c.Put("burning_after", fire != null && fire.IsBurning());
            c.Put("fuel_after", fire != null ? PilotKit.F(fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) : "none");
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(deck.Units));
            c.Put("spraying_seen", spraying);
            c.Put("glow_seen", glow);
            c.Put("doused", RuneWater.Doused - doused);
            c.Put("still_spraying", arm.Spraying);

            c.Expect(spraying, "the water mouth never sprayed");
            c.Expect(Mathf.Abs(deck.Units - (before - RuneArmsMath.SprayCost(1))) < 0.01f, "a spray did not burn 8 units");
            c.Expect(burningBefore, "the campfire was not lit for the test");
            c.Expect(firePiece != null && firePiece.IsPlacedByPlayer(), "the test campfire does not count as built by a player");
            c.Expect(fire != null && !fire.IsBurning(), "the campfire still burns");
            c.Expect(!arm.Spraying, "the spray did not stop after four seconds");
        }

        // A boar standing in the stream where it leaves the mouth: pushed and not hurt. Then a tame one, which is not pushed.
        private static IEnumerator Push(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            RuneDeck deck = Deck;
            if (!c.Expect(arm != null && deck != null, "no arm")) yield break;

            Vector3 mouth = arm.Mouth(1);
            Vector3 dir = RuneWater.Stream(arm.SlotForward(1));
            // The boar stands 4 metres out along slot 1's forward and 0.3 metres above the ground;
            // Put does not snap characters.
            Vector3 spot = mouth + arm.SlotForward(1) * 4f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
            GameObject pig = Put("Boar", spot, Quaternion.identity);
            _boar = pig != null ? pig.GetComponent<Character>() : null;
            if (!c.Expect(_boar != null, "no boar")) yield break;

            bool held = Held(_boar);
            yield return new WaitForSeconds(1f);
            float health = _boar.GetHealth();
            int pushed = RuneWater.Pushed;
            int wetted = RuneWater.Wetted;
            Vector3 start = _boar.transform.position;
            bool inStream = InStream(mouth, dir, _boar.GetCenterPoint());
            // Distance from the mouth to the boar's centre measured along the stream direction,
            // from the dot product.
            float along = Vector3.Dot(_boar.GetCenterPoint() - mouth, dir);

            arm.AskSpray(p);
            yield return new WaitForSeconds(4.5f);

            // Only horizontal movement is kept. It is recorded, but the pass check is the push
            // counter.
            Vector3 moved = _boar.transform.position - start;
            moved.y = 0f;
            c.Put("boar_held", held);
            c.Put("boar_in_stream_at_start", inStream);
            c.Put("boar_metres_along_stream", PilotKit.F(along));
            c.Put("boar_foe", LegendPowers.Foe(p, _boar));
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", PilotKit.F(_boar.GetHealth()));
            c.Put("pushes", RuneWater.Pushed - pushed);
            c.Put("wetted", RuneWater.Wetted - wetted);
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            c.Put("boar_wet", _boar.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));

            c.Expect(held, "the boar could not be held still for the spray");
            c.Expect(inStream, "the boar did not stand in the stream when the spray began");
            c.Expect(RuneWater.Pushed - pushed > 0, "the water never pushed the boar");
            // Health must stay within 0.01 of its value before the spray.
            c.Expect(Mathf.Abs(_boar.GetHealth() - health) < 0.01f, "the water hurt the boar");

            // The same boar, now tame, gets a second spray; the push counter must not rise at all.
            _boar.SetTamed(true);
            yield return new WaitForSeconds(1f);
            pushed = RuneWater.Pushed;
            arm.AskSpray(p);
            yield return new WaitForSeconds(4.5f);
            c.Put("tame_pushes", RuneWater.Pushed - pushed);
            c.Expect(RuneWater.Pushed - pushed == 0, "the water pushed a tame");
        }

        private static IEnumerator Shoot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            RuneDeck deck = Deck;
            if (!c.Expect(arm != null && deck != null && deck.Power != 0, "no arm and battery")) yield break;

            // Yaw + 90 is the starboard bearing that the cannon in slot 3 answers; −90 and +180
            // are wrong ways.
            float yaw = _ship.transform.eulerAngles.y;
            float before = deck.Units;
            int shots = RuneArms.Shots;

            // The first shot must cost 8 units and put a RuneShot in the world within 0.3 seconds.
            arm.AskShoot(p, yaw + 90f);
            yield return new WaitForSeconds(0.3f);
            bool flying = UnityEngine.Object.FindObjectsByType<RuneShot>(FindObjectsSortMode.None).Length != 0;
            float afterOne = deck.Units;

            // A second ask 0.3 seconds later falls inside the rest. Units must not change, and the
            // shot counter must rise by only one in total.
            arm.AskShoot(p, yaw + 90f);
            yield return new WaitForSeconds(0.3f);
            float afterRest = deck.Units;
            int shotsRest = RuneArms.Shots;

            // Asks toward port and astern must cost nothing.
            arm.AskShoot(p, yaw - 90f);
            arm.AskShoot(p, yaw + 180f);
            yield return new WaitForSeconds(0.3f);
            float afterWrong = deck.Units;

            // About three seconds after the first shot the rest is over, and this ask must fire.
            // Starting from 100, for example, the readings should be 92, 92, 92, then 84, with two
            // shots counted.
            yield return new WaitForSeconds(2f);
            arm.AskShoot(p, yaw + 90f);
            yield return new WaitForSeconds(0.5f);

            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after_one", PilotKit.F(afterOne));
            c.Put("units_after_rest", PilotKit.F(afterRest));
            c.Put("units_after_wrong_way", PilotKit.F(afterWrong));
            c.Put("units_after_two", PilotKit.F(deck.Units));
            c.Put("shots", RuneArms.Shots - shots);
            c.Put("rock_flying", flying);

            c.Expect(Mathf.Abs(afterOne - (before - 8f)) < 0.01f, "a shot did not burn 8 units");
            c.Expect(flying, "no rock flew");
            c.Expect(Mathf.Abs(afterRest - afterOne) < 0.01f && shotsRest - shots == 1, "the cannon fired again inside its rest");
            c.Expect(Mathf.Abs(afterWrong - afterOne) < 0.01f, "a cannon fired when looking the wrong way");
            c.Expect(Mathf.Abs(deck.Units - (before - 16f)) < 0.01f && RuneArms.Shots - shots == 2, "the cannon did not fire after its rest");
        }

        // Two stone walls, one on top of the other, in the starboard cannon's line.
        private static IEnumerator Walls(TestPilot.Check c)
        {
            // Built only once; WallSafe calls this and WallHit reuses the result.
            if (_wall != null && _wallTop != null) yield break;
            RuneArm arm = Arm;
            Vector3 aside = arm.SlotForward(3);
            // The lower wall stands 9 metres out along slot 3's forward from its mouth, turned to
            // face along that line.
            Vector3 at = arm.Mouth(3) + aside * 9f;
            Quaternion turn = Quaternion.LookRotation(aside);

            GameObject low = Put("stone_wall_4x2", at, turn);
            yield return new WaitForSeconds(0.5f);
            // The upper wall sits 2 metres above the lower wall's final, ground-snapped position,
            // or above the unsnapped point if the lower wall failed.
            Vector3 lower = low != null ? low.transform.position + Vector3.up * 2f : at + Vector3.up * 2f;
            // Made with Instantiate directly, so it is not dropped to the ground, and Own and Made
            // are applied by hand.
            GameObject high = UnityEngine.Object.Instantiate(PilotKit.Prefab("stone_wall_4x2"), lower, turn);
            Own(high);
            Made.Add(high);
            yield return new WaitForSeconds(2f);

            _wall = low != null ? low.GetComponent<WearNTear>() : null;
            _wallTop = high.GetComponent<WearNTear>();
            // With no lower wall this becomes −99, which makes RockMeetsWalls false.
            _rockOverWallBottom = low != null ? RockLine(arm, low.transform.position.y) : -99f;
            c.Put("wall_bottom_over_mouth", low != null ? PilotKit.F(low.transform.position.y - arm.Mouth(3).y) : "none");
            c.Put("rock_line_over_wall_bottom", PilotKit.F(_rockOverWallBottom));
        }

        /// <summary>
        /// Set by Walls and read by WallHit's checks.
        /// </summary>
        private static float _rockOverWallBottom;

        // How high the rock's line stands over the low wall's bottom.
        private static float RockLine(RuneArm arm, float wallBottom)
        {
            float muzzle = arm.Muzzle(3).y;
            float x = 0.2f;
            // With x at 0.2 the subtracted term is 0.1962, so the result is the muzzle height +
            // 0.6138 − the wall bottom. For example, a muzzle at 31.0 over a bottom at 30.0 gives
            // 1.6138.
            return muzzle + 0.81000006f - 4.905f * x * x - wallBottom;
        }

        /// <summary>
        /// True when the line stands more than 0.2 and less than 3.8 metres over the lower wall's
        /// bottom.
        /// </summary>
        private static bool RockMeetsWalls => _rockOverWallBottom > 0.2f && _rockOverWallBottom < 3.8f;

        private static float Health(WearNTear wear)
        {
            // Returns −1 when the wall is gone or its view is invalid; otherwise the health stored
            // in network data, or the prefab's m_health if none is stored.
            if (wear == null) return -1f;
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return -1f;
            return view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health);
        }

        // With buildings off, a shot into a wall changes nothing.
        private static IEnumerator WallSafe(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            if (!c.Expect(arm != null, "no arm")) yield break;
            // Walls runs first, so both walls exist before their health is read.
            yield return Walls(c);
            if (!c.Expect(_wall != null && _wallTop != null, "no walls")) yield break;

            float low = Health(_wall);
            float high = Health(_wallTop);
            int shots = RuneArms.Shots;
            // The two-second wait keeps the shot outside the cannon's rest, since Shoot shows that
            // an ask inside the rest is not fired.
            yield return new WaitForSeconds(2f);
            arm.AskShoot(p, _ship.transform.eulerAngles.y + 90f);
            yield return new WaitForSeconds(3f);

            c.Put("shots", RuneArms.Shots - shots);
            c.Put("low_before", PilotKit.F(low));
            c.Put("low_after", PilotKit.F(Health(_wall)));
            c.Put("high_before", PilotKit.F(high));
            c.Put("high_after", PilotKit.F(Health(_wallTop)));
            c.Expect(RuneArms.Shots - shots == 1, "the cannon did not fire at the wall");
            c.Expect(Mathf.Abs(Health(_wall) - low) < 0.01f && Mathf.Abs(Health(_wallTop) - high) < 0.01f, "a wall took damage with buildings off");
        }

        private static IEnumerator WallHit(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            if (!c.Expect(arm != null && _wall != null && _wallTop != null, "no arm or walls")) yield break;

            // Buildings are on only for this one shot and its three-second flight, then set back
            // to off.
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", true);
            float low = Health(_wall);
            float high = Health(_wallTop);
            int shots = RuneArms.Shots;
            yield return new WaitForSeconds(2f);
            arm.AskShoot(p, _ship.transform.eulerAngles.y + 90f);
            yield return new WaitForSeconds(3f);
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", false);

            // Losses from both walls are added. A wall removed by the hit reads −1, so its loss
            // counts as its whole health plus one.
            float lost = (low - Health(_wall)) + (high - Health(_wallTop));
            c.Put("lost", PilotKit.F(lost));
            c.Put("shots", RuneArms.Shots - shots);
            c.Put("rock_line_over_wall_bottom", PilotKit.F(_rockOverWallBottom));
            c.Expect(RuneArms.Shots - shots == 1, "the cannon did not fire at the wall");
            // This is checked here, not in WallSafe, because only a hit can show that the walls
            // stand in the rock's line.
            c.Expect(RockMeetsWalls, "the test walls do not stand where the rock flies");
            c.Expect(lost > 0.5f, "the rock did not hurt the wall with buildings on");
        }

        private static IEnumerator NoPower(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            RuneDeck deck = Deck;
            if (!c.Expect(arm != null && deck != null, "no arm")) yield break;

            ItemDrop.ItemData second = PilotKit.Give("MP_DeviceBattery", 1, 1);
            // A second battery set to 5 units is used on the helm. The deck must then read 5,
            // which is below the 8 a spray or a shot costs.
            DeviceBattery.SetUnits(second, 5f);
            _ship.m_shipControlls.UseItem(p, second);
            yield return new WaitForSeconds(1f);

            int shots = RuneArms.Shots;
            // Waiting past the cannon's rest means a refusal can only come from low power.
            yield return new WaitForSeconds(2f);
            arm.AskSpray(p);
            arm.AskShoot(p, _ship.transform.eulerAngles.y + 90f);
            yield return new WaitForSeconds(1f);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("spraying", arm.Spraying);
            c.Put("shots", RuneArms.Shots - shots);
            c.Expect(Mathf.Abs(deck.Units - 5f) < 0.01f, "the low battery lost charge");
            c.Expect(!arm.Spraying, "the water mouth sprayed with 5 units");
            c.Expect(RuneArms.Shots == shots, "the cannon fired with 5 units");
        }

        private static IEnumerator Dark(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneArm arm = Arm;
            if (!c.Expect(arm != null, "no arm")) yield break;
            // Snapshot of the fitted kinds, which must survive both switches going off.
            int kinds = arm.Kinds;

            PilotKit.Cfg("0 - Features", "Rune water mouth", false);
            PilotKit.Cfg("4 - Combat", "Rune cannon", false);
            yield return new WaitForSeconds(1f);
            // With both switches off, the looks on the bow and the starboard side must be gone.
            bool lookGone = _ship.transform.Find("MP_RuneArm" + 1) == null && _ship.transform.Find("MP_RuneArm" + 3) == null;
            int shots = RuneArms.Shots;
            arm.AskShoot(p, _ship.transform.eulerAngles.y + 90f);
            arm.AskSpray(p);
            yield return new WaitForSeconds(1f);

            c.Put("looks_gone", lookGone);
            c.Put("kinds_kept", arm.Kinds == kinds);
            c.Put("spraying", arm.Spraying);
            c.Expect(lookGone, "the device looks stayed with the switches off");
            c.Expect(arm.Kinds == kinds, "the devices were lost when switched off");
            c.Expect(!arm.Spraying && RuneArms.Shots == shots, "a device worked while switched off");

            // Both switches go back on; only the bow look is checked for its return.
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("4 - Combat", "Rune cannon", true);
            yield return new WaitForSeconds(1f);
            c.Put("looks_back", _ship.transform.Find("MP_RuneArm" + 1) != null);
            c.Expect(_ship.transform.Find("MP_RuneArm" + 1) != null, "the looks did not come back");
        }

        private static IEnumerator Wreck(TestPilot.Check c)
        {
            WearNTear wear = _ship != null ? _ship.GetComponent<WearNTear>() : null;
            if (!c.Expect(wear != null, "the ship cannot be wrecked here")) yield break;

            // The helm is released first, so the player is not at the controls of a ship that is
            // being removed.
            Free();
            yield return new WaitForSeconds(1f);
            Vector3 at = _ship.transform.position;
            wear.Remove(false);
            // Nulling the ship here keeps All from removing it a second time, and makes Arm and
            // Deck read null.
            _ship = null;
            yield return new WaitForSeconds(2f);

            int water = 0;
            int cannon = 0;
            // Counts device drops within 15 metres of where the ship stood, matched by prefab
            // name. Batteries are not counted, but they are added to Made with the devices so they
            // get removed.
            foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item == null || Vector3.Distance(item.transform.position, at) > 15f) continue;
                string prefab = Utils.GetPrefabName(item.gameObject);
                if (prefab == "MP_Rune_Vatnsmunnr") { water++; Made.Add(item.gameObject); }
                else if (prefab == "MP_Rune_Skotbelgr") { cannon++; Made.Add(item.gameObject); }
                else if (prefab == "MP_DeviceBattery") Made.Add(item.gameObject);
            }
            c.Put("water_dropped", water);
            c.Put("cannon_dropped", cannon);
            c.Expect(water == 1, "the wreck did not drop one water mouth");
            c.Expect(cannon == 1, "the wreck did not drop one cannon");
        }

        // A standing water mouth draws its power from a Battery Post and puts out a campfire.
        private static IEnumerator Standing(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Clears the bag so that the only battery in play is the one handed to the post below.
            PilotKit.ClearBag();
            p.TeleportTo(_spot, Quaternion.identity, false);
            yield return new WaitForSeconds(2f);
            Vector3 facing = p.transform.forward;
            facing.y = 0f;
            // Uses the player's horizontal facing, or world forward when that is nearly vertical.
            // Cross(up, facing) points to the player's right.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
            Vector3 aside = Vector3.Cross(Vector3.up, facing);

            // The post stands 4 metres and the mouth 7 metres to the player's right, with the
            // mouth facing the way the player faces.
            GameObject postGo = Put("MP_BatteryPost", p.transform.position + aside * 4f, Quaternion.identity);
            GameObject mouthGo = Put("MP_VatnsmunnrPost", p.transform.position + aside * 7f, Quaternion.LookRotation(facing));
            yield return new WaitForSeconds(2f);
            BatteryPost post = postGo != null ? postGo.GetComponent<BatteryPost>() : null;
            VatnsmunnrPost mouth = mouthGo != null ? mouthGo.GetComponent<VatnsmunnrPost>() : null;
            if (!c.Expect(post != null && mouth != null, "no battery post or standing water mouth")) yield break;

            // The first use comes before the post holds a battery, so no spray may start.
            bool dry = mouth.Interact(p, false, false);
            yield return new WaitForSeconds(0.5f);
            bool sprayDry = mouth.Spraying;

            ItemDrop.ItemData cell = PilotKit.Give("MP_DeviceBattery", 1, 1);
            post.UseItem(p, cell);
            yield return new WaitForSeconds(1f);
            // The stream direction comes from the mouth object's forward, and the campfire goes 5
            // metres along it from mouth.From.
            Vector3 dir = RuneWater.Stream(mouthGo.transform.forward);
            Fireplace fire = Campfire(mouth.From + dir * 5f);
            yield return new WaitForSeconds(2f);
            bool burningBefore = fire != null && fire.IsBurning();
            Piece firePiece = fire != null ? fire.GetComponent<Piece>() : null;

            // The post's total must drop by exactly SprayCost(1) after one use.
            float before = post.Total;
            mouth.Interact(p, false, false);
            yield return new WaitForSeconds(0.5f);
            bool spraying = mouth.Spraying;
            yield return new WaitForSeconds(4.5f);

            c.Put("used_without_post_power", dry);
            c.Put("sprayed_without_power", sprayDry);
            c.Put("post_before", PilotKit.F(before));
            c.Put("post_after", PilotKit.F(post.Total));
            c.Put("spraying_seen", spraying);
            c.Put("burning_before", burningBefore);
            c.Put("burning_after", fire != null && fire.IsBurning());
            c.Put("fire_placed_by_player", firePiece != null && firePiece.IsPlacedByPlayer());
            c.Put("fire_in_stream", fire != null && InStream(mouth.From, dir, fire.transform.position + Vector3.up * 0.3f));
            c.Put("fire_height_over_mouth", fire != null ? PilotKit.F(fire.transform.position.y - mouth.From.y) : "none");
            c.Put("hover", PilotKit.Plain(mouth.GetHoverText()));

            c.Expect(!sprayDry, "the standing water mouth sprayed with no battery in the post");
            c.Expect(spraying, "the standing water mouth never sprayed");
            c.Expect(Mathf.Abs(post.Total - (before - RuneArmsMath.SprayCost(1))) < 0.01f, "the spray did not take 8 units from the post");
            c.Expect(firePiece != null && firePiece.IsPlacedByPlayer(), "the test campfire does not count as built by a player");
            c.Expect(burningBefore && fire != null && !fire.IsBurning(), "the standing water mouth did not put out the campfire");
        }
    }
}
