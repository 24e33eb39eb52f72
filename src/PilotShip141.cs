/*
 * Runs in-game checks of longships built at the shipyard while they sail at sea, using two
 * coroutine suites registered with TestPilot. Each suite first applies sailing and companion
 * config, removes existing companion bodies, then finds deep ocean and teleports the player there.
 * The steps must run in order because they share state: ToSea sets the sea point _sea, Launch or
 * Plain sets _ship, and an uncrewed Reverse stores a reversal time in _alone for a later crewed
 * run to compare against. Each step records values on its Check and asserts through Expect or
 * Fail. Leave removes one ship before the next one is made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotShip141
    {
        /// <summary>
        /// Suite key, also passed as the first argument of every Run call, so both suites report
        /// under the same name.
        /// </summary>
        private const string S = "ship141";
        /// <summary>
        /// The ship under test, shared by the steps. Launch or Plain sets it, Leave clears it, and
        /// Reverse, Posts, Camera and KitOnYardShip read it.
        /// </summary>
        private static Ship _ship;
        /// <summary>
        /// Deep-water point found by ToSea. Its y starts at 30 and is replaced by the zone water
        /// level once the area has loaded. Launch treats Vector3.zero as "no sea".
        /// </summary>
        private static Vector3 _sea;

        internal static void Register()
        {
            // "ship141crew" runs only the crew and reversal steps; the full run is registered
            // under S.
            TestPilot.Suites[S] = All;
            TestPilot.Suites["ship141crew"] = CrewOnly;
        }

        private static void Setup()
        {
            // Shipyard building and longship upgrades cost nothing here, and the busier-sea,
            // hazard and raider options are switched off for the runs.
            PilotKit.Cfg("10 - Sailing", "Shipyard", true);
            PilotKit.Cfg("10 - Sailing", "Shipyard cost", 0f);
            PilotKit.Cfg("10 - Sailing", "Longship upgrades", true);
            PilotKit.Cfg("10 - Sailing", "Longship upgrade cost", 0f);
            PilotKit.Cfg("0 - Features", "Living Water", true);
            PilotKit.Cfg("10 - Sailing", "Sea combat", true);
            PilotKit.Cfg("10 - Sailing", "Viking ship weapons", true);
            PilotKit.Cfg("10 - Sailing", "Ship handling", true);
            PilotKit.Cfg("10 - Sailing", "Battle oars", true);
            PilotKit.Cfg("10 - Sailing", "Sea gets busier", false);
            PilotKit.Cfg("10 - Sailing", "Sea hazards", false);
            PilotKit.Cfg("10 - Sailing", "Sea King raiders", false);
            PilotDev5.Day();
        }

        private static void CrewOn(bool on)
        {
            // Companions stay enabled either way; only the crewing option follows the argument.
            // The barracks requirement is off and the per-player value is set to 10.
            PilotKit.Cfg("0 - Features", "Companions", true);
            PilotKit.Cfg("7 - Companions", "Companions crew ships", on);
            PilotKit.Cfg("7 - Companions", "Companions need a barracks", false);
            PilotKit.Cfg("7 - Companions", "Companions per player", 10);
        }

        private static void SendHome()
        {
            // Bodies are gathered in one loop and destroyed in a second, so CompanionBehaviour.All
            // is fully enumerated before any destroy call runs.
            List<GameObject> made = new List<GameObject>();
            foreach (CompanionBehaviour bhv in CompanionBehaviour.All)
                if (bhv != null && bhv.Body != null) made.Add(bhv.Body.gameObject);
            foreach (GameObject bodyGo in made) ZNetScene.instance.Destroy(bodyGo);
        }

        private static IEnumerator CrewOnly(TestPilot t)
        {
            // The crewed Reverse depends on the uncrewed one before it: that run stores its
            // reversal time in _alone if the ship reads as a fitted shipyard ship, and the crewed
            // run must go backwards within 4 s of it.
            Setup();
            CrewOn(false);
            SendHome();
            yield return t.Run(S, "reach deep water", delegate (TestPilot.Check c) { return ToSea(c); }, 180f);
            yield return t.Run(S, "shipyard longship with every upgrade and a bow ballista shows the ballista",
                delegate (TestPilot.Check c) { return Launch(c, 2, false); }, 120f);
            yield return t.Run(S, "the helm reverses the shipyard longship with nobody crewing",
                delegate (TestPilot.Check c) { return Reverse(c, false); }, 240f);
            CrewOn(true);
            yield return t.Run(S, "companions take crew posts while the shipyard longship sails",
                delegate (TestPilot.Check c) { return Crew(c); }, 120f);
            yield return t.Run(S, "the helm reverses the shipyard longship with companions crewing",
                delegate (TestPilot.Check c) { return Reverse(c, true); }, 240f);
            yield return t.Run(S, "crew posts after reversing", delegate (TestPilot.Check c) { return Posts(c); }, 30f);
            yield return Leave();
        }

        private static string F(float v)
        {
            // Two fixed decimals in the invariant culture, so 1.5f gives "1.50" and -0.333f gives
            // "-0.33" whatever the locale.
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static IEnumerator All(TestPilot t)
        {
            // The full run covers four ships in turn: a bow-ballista shipyard ship (reverse,
            // camera, crew), a ram ship with the kit ballista bit (kit check, reverse) and a stock
            // longship with features off. Each ship is removed by Leave before the next.
            Setup();
            CrewOn(false);
            SendHome();

            yield return t.Run(S, "reach deep water", delegate (TestPilot.Check c) { return ToSea(c); }, 180f);
            yield return t.Run(S, "shipyard longship with every upgrade and a bow ballista shows the ballista",
                delegate (TestPilot.Check c) { return Launch(c, 2, false); }, 120f);
            yield return t.Run(S, "the helm reverses the shipyard longship",
                delegate (TestPilot.Check c) { return Reverse(c, false); }, 240f);
            yield return t.Run(S, "camera at the helm stays above the water",
                delegate (TestPilot.Check c) { return Camera(c); }, 90f);

            CrewOn(true);
            yield return t.Run(S, "companions take crew posts while the shipyard longship sails",
                delegate (TestPilot.Check c) { return Crew(c); }, 120f);
            yield return t.Run(S, "the helm reverses the shipyard longship with companions crewing",
                delegate (TestPilot.Check c) { return Reverse(c, true); }, 240f);
            yield return t.Run(S, "crew posts after reversing", delegate (TestPilot.Check c) { return Posts(c); }, 30f);

            // Crewing goes off before the second ship. Its uncrewed Reverse then overwrites _alone
            // if that ship also reads as fitted.
            CrewOn(false);
            yield return Leave();
            // bowChoice 1 picks a different bow option than the first ship's 2, and kitBallista
            // sets the kit ballista bit on top of the shipyard fit.
            yield return t.Run(S, "shipyard longship with a ram and a kit ballista bought before shows the ballista",
                delegate (TestPilot.Check c) { return Launch(c, 1, true); }, 120f);
            yield return t.Run(S, "the longship kit sends weapons on a shipyard ship to the Shipyard",
                delegate (TestPilot.Check c) { return KitOnYardShip(c); }, 60f);
            yield return t.Run(S, "the helm reverses the ram longship",
                delegate (TestPilot.Check c) { return Reverse(c, false); }, 240f);
            yield return Leave();

            // Control run: these options are switched off before a stock VikingShip is spawned,
            // and the last Reverse runs on it.
            string[][] off = new string[][] {
                new string[] { "10 - Sailing", "Shipyard" }, new string[] { "10 - Sailing", "Ship handling" },
                new string[] { "10 - Sailing", "Battle oars" }, new string[] { "10 - Sailing", "Longship upgrades" },
                new string[] { "10 - Sailing", "Surtling boost" }, new string[] { "10 - Sailing", "Sailing wind handling" },
                new string[] { "0 - Features", "Living Water" } };
            foreach (string[] s in off) PilotKit.Cfg(s[0], s[1], false);
            yield return t.Run(S, "control: a plain longship with the sailing features off reverses",
                delegate (TestPilot.Check c) { return Plain(c); }, 60f);
            yield return t.Run(S, "control: the plain longship at the helm",
                delegate (TestPilot.Check c) { return Reverse(c, false); }, 240f);
            yield return Leave();
        }

        private static IEnumerator Crew(TestPilot.Check c)
        {
            // Takes the helm, sets a full-strength debug wind along the ship's heading and presses
            // forward once so the ship is moving. It then tries three warrior summons 1.5 s apart.
            // "summoned" counts only the calls that returned true. After 15 s, Posts reports where
            // the companions ended up.
            Player me = PilotKit.Me;
            yield return TakeHelm(c);
            // Stops when TakeHelm left the check failed.
            if (c.Status == "FAIL") yield break;
            EnvMan.instance.SetDebugWind(_ship.transform.eulerAngles.y, 1f);
            _ship.ApplyControlls(new Vector3(0f, 0f, 1f));
            yield return new WaitForSeconds(0.5f);
            int asked = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Companion.TrySummon(me, Role.Warrior)) asked++;
                yield return new WaitForSeconds(1.5f);
            }
            c.Put("summoned", asked);
            yield return new WaitForSeconds(15f);
            yield return Posts(c);
        }

        private static IEnumerator Posts(TestPilot.Check c)
        {
            // Only records, makes no Expect, and reads _ship, so a ship must already exist. For
            // each live companion body it writes "post" or "free" and the body's position in ship
            // space, e.g. "post (0.50, 1.20, -2.00); ". Any ship colliders the body overlaps are
            // appended with their layer and depth.
            int atPost = 0;
            StringBuilder seen = new StringBuilder();
            foreach (CompanionBehaviour b in CompanionBehaviour.All)
            {
                if (b == null || b.Body == null)
                {
                    continue;
                }
                Vector3 local = _ship.transform.InverseTransformPoint(b.Body.transform.position);
                seen.Append(b.AtPost ? "post " : "free ").Append(local.ToString("F2"));
                // is the body inside the ship
                Collider bc = b.Body.GetComponent<Collider>();
                if (bc != null)
                {
                    foreach (Collider hc in _ship.GetComponentsInChildren<Collider>())
                    {
                        // Disabled colliders, triggers and layer pairs that physics ignores are
                        // skipped, so only overlaps the solver would act on are listed.
                        if (hc == null || !hc.enabled || hc.isTrigger || !bc.enabled) continue;
                        if (Physics.GetIgnoreLayerCollision(bc.gameObject.layer, hc.gameObject.layer)) continue;
                        Vector3 dir;
                        float dist;
                        // ComputePenetration returns false when the two colliders do not overlap;
                        // dist is the overlap depth in metres.
                        if (!Physics.ComputePenetration(bc, bc.transform.position, bc.transform.rotation,
                            hc, hc.transform.position, hc.transform.rotation, out dir, out dist)) continue;
                        seen.Append(" into ").Append(hc.name).Append('/')
                            .Append(LayerMask.LayerToName(hc.gameObject.layer)).Append(' ').Append(F(dist)).Append(" m");
                    }
                }
                seen.Append("; ");
                if (b.AtPost)
                {
                    atPost++;
                }
            }
            c.Put("at_posts", atPost);
            c.Put("posts", seen.ToString());
            c.Put("speed_setting", _ship.GetSpeedSetting());
            c.Put("along", F(Along()));
            yield break;
        }

        private static IEnumerator Plain(TestPilot.Check c)
        {
            // Spawns the stock "VikingShip" prefab 15 m along +x from the sea point, at water
            // level, and waits 3 s before taking it as _ship. It needs ToSea to have set _sea
            // first.
            GameObject longship = ZNetScene.instance.GetPrefab("VikingShip");
            GameObject made = UnityEngine.Object.Instantiate(
                longship, new Vector3(_sea.x + 15f, _sea.y, _sea.z), Quaternion.identity);
            yield return new WaitForSeconds(3f);
            _ship = made.GetComponent<Ship>();
            c.Expect(_ship != null, "no plain longship");
        }

        private static bool Deep(float x, float z)
        {
            // A point counts as deep water only if its biome is Ocean, all 48 samples are at
            // height 20 or lower, and the centre is below 20. The samples lie on rings of 60, 200
            // and 400 m, at 16 bearings 22.5° apart. A single sample above 20, such as a rock 200
            // m to one side, rejects the point.
            WorldGenerator gen = WorldGenerator.instance;
            if (gen.GetBiome(x, z) != Heightmap.Biome.Ocean)
            {
                return false;
            }
            foreach (float radius in new float[] { 60f, 200f, 400f })
            {
                for (int i = 0; i < 16; i++)
                {
                    float bearing = i * 22.5f * Mathf.Deg2Rad;
                    if (gen.GetHeight(x + Mathf.Cos(bearing) * radius, z + Mathf.Sin(bearing) * radius) > 20f)
                    {
                        return false;
                    }
                }
            }
            return gen.GetHeight(x, z) < 20f;
        }

        // Deep ocean: scan outward and take the first spot that passes
        private static IEnumerator ToSea(TestPilot.Check c)
        {
            // Rings start at 200 m and grow in 150 m steps while below 9000 m. That gives 59 rings
            // of 24 bearings 15° apart, or 1416 candidates. Inner rings are tried first, and the
            // first passing bearing on the first passing ring is kept.
            Player me = PilotKit.Me;
            Vector3 from = me.transform.position;
            bool found = false;
            for (float radius = 200f; radius < 9000f && !found; radius += 150f)
            {
                for (int i = 0; i < 24 && !found; i++)
                {
                    float bearing = i * 15f * Mathf.Deg2Rad;
                    float x = from.x + Mathf.Cos(bearing) * radius;
                    float z = from.z + Mathf.Sin(bearing) * radius;
                    if (Deep(x, z))
                    {
                        _sea = new Vector3(x, 30f, z);
                        found = true;
                    }
                }
            }
            if (!c.Expect(found, "no deep ocean within 9 km"))
            {
                yield break;
            }
            c.Put("sea", _sea);
            // Teleports 2 m above the provisional height of 30. It then waits up to 90 s, in 0.5 s
            // steps, until the teleport has ended and the zone at _sea has loaded, plus 4 s more.
            me.TeleportTo(_sea + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            for (float waited = 0f; waited < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_sea)); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(4f);
            // The water level goes into _sea.y only after loading. Later spawns and teleports use
            // it as the surface.
            _sea.y = ZoneSystem.instance.m_waterLevel;
            c.Put("water_level", F(_sea.y));
            c.Put("player_at", me.transform.position);
            c.Expect(!me.IsTeleporting(), "still teleporting");
        }

        // Each upgrade is on and, where a slot carries a top end, at it
        private static int[] AllUpgrades(Shipyard.Hull hull, int bowChoice)
        {
            // Starts from the hull defaults and sets one value per slot, by kind. "cargo1" gets 2
            // and other cargo slots 1, sails get 2, and kinds with a top end get Options.Length -
            // 1. Slots of any other kind keep their default.
            int[] c = Shipyard.Defaults(hull);
            for (int i = 0; i < hull.Slots.Length; i++)
            {
                Shipyard.Slot s = hull.Slots[i];
                if (s.Kind == Shipyard.Kind.Planks) c[i] = 1;
                else if (s.Kind == Shipyard.Kind.Reinforce) c[i] = s.Options.Length - 1;
                else if (s.Kind == Shipyard.Kind.Deck) c[i] = 1;
                else if (s.Kind == Shipyard.Kind.Mast) c[i] = s.Options.Length - 1;
                else if (s.Kind == Shipyard.Kind.Sail) c[i] = 2;
                else if (s.Kind == Shipyard.Kind.Rudder) c[i] = 1;
                else if (s.Kind == Shipyard.Kind.Side) c[i] = 1;
                else if (s.Kind == Shipyard.Kind.Rails) c[i] = 1;
                else if (s.Kind == Shipyard.Kind.Cargo) c[i] = s.Key == "cargo1" ? 2 : 1;
                else if (s.Kind == Shipyard.Kind.Benches) c[i] = s.Options.Length - 1;
                else if (s.Kind == Shipyard.Kind.Bow) c[i] = bowChoice;
            }
            // Walks slots from last to first, zeroing cargo and bench slots and rechecking weight
            // before each step, so it stops as soon as the design fits. Example: if zeroing the
            // last slot, a bench, brings the weight under Limit, earlier cargo keeps its value. If
            // the design is still over after every such slot is zeroed, it is returned over the
            // limit.
            for (int i = hull.Slots.Length - 1; i >= 0 && Shipyard.Measure(hull, c).Weight > hull.Limit; i--)
            {
                if (hull.Slots[i].Kind == Shipyard.Kind.Cargo || hull.Slots[i].Kind == Shipyard.Kind.Benches) c[i] = 0;
            }
            return c;
        }

        private static IEnumerator Launch(TestPilot.Check c, int bowChoice, bool kitBallista)
        {
            Player me = PilotKit.Me;
            GameObject yardPrefab = ZNetScene.instance.GetPrefab("MP_Shipyard");
            if (!c.Expect(yardPrefab != null, "no shipyard prefab") || !c.Expect(_sea != Vector3.zero, "no sea"))
            {
                yield break;
            }
            // The shipyard is placed 15 m along +x from the sea point, 0.2 m above the water
            // level.
            Vector3 near = new Vector3(_sea.x, _sea.y + 0.2f, _sea.z) + new Vector3(15f, 0f, 0f);
            GameObject yardObject = UnityEngine.Object.Instantiate(yardPrefab, near, Quaternion.identity);
            WearNTear wnt = yardObject.GetComponent<WearNTear>();
            // Both support flags on the piece's WearNTear are cleared before it settles over
            // water.
            if (wnt != null)
            {
                wnt.m_noSupportWear = false;
                wnt.m_supports = false;
            }
            yield return new WaitForSeconds(1f);
            ShipyardPiece yard = yardObject.GetComponent<ShipyardPiece>();
            // Every command below goes through yard.View, so the view must be valid.
            if (!c.Expect(yard != null && yard.View != null && yard.View.IsValid(), "the shipyard piece did not come up"))
            {
                yield break;
            }
            Shipyard.Hull hull = Shipyard.Longship;
            int[] choice = AllUpgrades(hull, bowChoice);
            c.Put("choice", string.Join(",", Array.ConvertAll(choice, x => x.ToString(CultureInfo.InvariantCulture))));
            c.Put("weight", F(Shipyard.Measure(hull, choice).Weight) + " of " + F(hull.Limit));
            // LaunchProblem is recorded, or "none" when null, but not asserted.
            c.Put("launch_problem", yard.LaunchProblem(hull) ?? "none");
            // The first command carries the written design. The loop below then works from the
            // build plan read back from the "MP_sy_build" ZDO string.
            Shipyard.Send(yard.View, 6, 0, 0, Shipyard.WriteDesign(hull, choice), "");
            yield return new WaitForSeconds(0.5f);
            // Up to 40 rounds. Each round rereads the plan and stops when it is missing, complete
            // or has no next slot. Otherwise it sends the units the next slot still lacks, Units
            // minus Done. Example: a slot needing 12 units with 5 done gets 7.
            for (int round = 0; round < 40; round++)
            {
                Shipyard.Plan plan = Shipyard.ReadPlan(yard.View.GetZDO().GetString("MP_sy_build", ""));
                if (plan == null || Shipyard.Complete(plan)) break;
                int slot = Shipyard.NextSlot(plan);
                if (slot < 0) break;
                Shipyard.Send(yard.View, 3, slot, Shipyard.Units(plan.Hull, slot, plan.Choice[slot]) - plan.Done[slot], "", "");
                yield return new WaitForSeconds(0.3f);
            }
            Shipyard.Plan built = Shipyard.ReadPlan(yard.View.GetZDO().GetString("MP_sy_build", ""));
            c.Put("plan_complete", built != null && Shipyard.Complete(built));
            // Launch: diff the ship list around the command
            HashSet<Ship> before = new HashSet<Ship>();
            // Ships present before the command go into a set, and the new ship is the Ship
            // instance missing from it. Polling runs every 0.5 s for up to 10 s. If several new
            // ships appear, the last one enumerated is kept.
            foreach (IMonoUpdater u in Ship.Instances)
            {
                Ship s = u as Ship;
                if (s != null) before.Add(s);
            }
            Shipyard.Send(yard.View, 5, 0, 0, "", "");
            _ship = null;
            for (float waited = 0f; waited < 10f && _ship == null; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                foreach (IMonoUpdater u in Ship.Instances)
                {
                    Ship s = u as Ship;
                    if (s != null && !before.Contains(s)) _ship = s;
                }
            }
            // The shipyard piece is destroyed whether or not a ship came out.
            ZNetScene.instance.Destroy(yardObject);
            if (!c.Expect(_ship != null, "the shipyard launched no ship"))
            {
                yield break;
            }
            ZDO zdo = _ship.GetComponent<ZNetView>().GetZDO();
            c.Put("fit", zdo.GetString("MP_sy_fit", ""));
            // Set the kit ballista bit the way an older purchase left it: the ship must still show the ballista
            if (kitBallista)
            {
                // The OR keeps the other bits of "MP_lsu"; "bits" then shows the whole field in
                // binary.
                zdo.Set("MP_lsu", zdo.GetInt("MP_lsu", 0) | 2048);
                c.Note("set the kit ballista bit the way a purchase before this fix left it");
            }
            c.Put("bits", Convert.ToString(zdo.GetInt("MP_lsu", 0), 2));
            yield return new WaitForSeconds(3f);
            ShipyardShip yardShip = _ship.GetComponent<ShipyardShip>();
            c.Expect(yardShip != null && yardShip.Fitted, "the ship does not read its shipyard fit");
            int bowTurrets = 0;
            int shown = 0;
            int bowSeen = 0;
            StringBuilder where = new StringBuilder();
            // The search includes inactive children. A turret counts as shown only when it is
            // active in the hierarchy and every renderer under it is enabled. It counts as a bow
            // turret only when it sits within 0.5 m of the centre line and more than 1 m forward
            // in ship space, and exactly one such turret must show.
            foreach (Transform piece in _ship.GetComponentsInChildren<Transform>(true))
            {
                if (!piece.name.StartsWith("tpl_turret(", StringComparison.Ordinal)) continue;
                bowTurrets++;
                bool on = piece.gameObject.activeInHierarchy;
                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>()) on = on && r.enabled;
                Vector3 local = _ship.transform.InverseTransformPoint(piece.position);
                if (on)
                {
                    shown++;
                    if (Mathf.Abs(local.x) < 0.5f && local.z > 1f) bowSeen++;
                }
                where.Append(piece.parent.parent.name).Append(" at ").Append(local.ToString("F2"))
                    .Append(on ? " shown" : " hidden").Append("; ");
            }
            c.Put("turrets", bowTurrets);
            c.Put("turrets_where", where.ToString());
            c.Put("deck_y", yardShip != null ? F(yardShip.DeckY) : "?");
            c.Put("bow_turrets", bowSeen);
            c.Expect(bowSeen == 1, "the bow ballista is not shown on the ship's centre line, or shows twice");
            // The side shot comes first. The player is then placed 3 m above the ship's origin and
            // aimed at a point 6 m ahead, from 1.6 m above the feet, for the second shot.
            yield return Side(kitBallista ? "ship141_ram_kitballista_side" : "ship141_bow_ballista_side", c);
            me.TeleportTo(_ship.transform.position + Vector3.up * 3f, _ship.transform.rotation, false);
            yield return new WaitForSeconds(2f);
            PilotKit.Aim(_ship.transform.position + _ship.transform.forward * 6f - (me.transform.position + Vector3.up * 1.6f));
            yield return new WaitForSeconds(1.5f);
            yield return PilotDev5.Shot(kitBallista ? "ship141_ram_kitballista" : "ship141_bow_ballista", c);
        }

        private static IEnumerator Side(string name, TestPilot.Check c)
        {
            // Disables GameCamera while the camera transform is placed 13 m to the ship's right
            // and 4 m up, looking at a point 1.5 m above the ship's origin. The saved position and
            // rotation are restored after the shot, and the camera is re-enabled. The catch covers
            // only the placement: after an exception the shot is still taken from wherever the
            // camera is.
            GameCamera cam = GameCamera.instance;
            Transform eye = cam.transform;
            Vector3 keepAt = eye.position;
            Quaternion keepTurn = eye.rotation;
            cam.enabled = false;
            try
            {
                eye.position = _ship.transform.position + _ship.transform.right * 13f + Vector3.up * 4f;
                eye.rotation = Quaternion.LookRotation(_ship.transform.position + Vector3.up * 1.5f - eye.position);
            }
            catch (Exception e)
            {
                c.Note("side camera: " + e.Message);
            }
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot(name, c);
            eye.position = keepAt;
            eye.rotation = keepTurn;
            cam.enabled = true;
        }

        private static IEnumerator TakeHelm(TestPilot.Check c)
        {
            // Returns at once when the player already controls _ship. Otherwise it teleports the
            // player 0.3 m above the helm's attach point, facing along the ship. It then interacts
            // with the helm up to 6 times, 1 s apart, until GetControlledShip returns _ship. The
            // final Expect fails the caller's check if that never happens.
            Player me = PilotKit.Me;
            ShipControlls helm = _ship.m_shipControlls;
            if (!c.Expect(helm != null, "no helm"))
            {
                yield break;
            }
            if (me.GetControlledShip() == _ship)
            {
                yield break;
            }
            me.TeleportTo(helm.m_attachPoint.position + Vector3.up * 0.3f, _ship.transform.rotation, false);
            yield return new WaitForSeconds(1.5f);
            for (int attempt = 0; attempt < 6 && me.GetControlledShip() != _ship; attempt++)
            {
                helm.Interact(me, false, false);
                yield return new WaitForSeconds(1f);
            }
            c.Expect(me.GetControlledShip() == _ship, "could not take the helm");
        }

        private static float Along()
        {
            // Signed speed along the ship's forward axis, negative when moving backwards, and 0
            // without a ship or Rigidbody. Example: 3 m/s straight astern gives -3.
            Rigidbody rb = _ship != null ? _ship.GetComponent<Rigidbody>() : null;
            return rb == null ? 0f : Vector3.Dot(rb.linearVelocity, _ship.transform.forward);
        }

        /// <summary>
        /// Reversal time in seconds from the uncrewed run on a fitted shipyard ship. -1 means none
        /// yet, and the crewed comparison is skipped while the value is not positive.
        /// </summary>
        private static float _alone = -1f;

        private static IEnumerator Reverse(TestPilot.Check c, bool crewed = false)
        {
            if (!c.Expect(_ship != null, "no ship"))
            {
                yield break;
            }
            yield return TakeHelm(c);
            if (c.Status == "FAIL")
            {
                yield break;
            }
            ZNetView view = _ship.GetComponent<ZNetView>();
            float heading = _ship.transform.eulerAngles.y;
            // Sets a full wind along the heading and presses forward three times, 0.4 s apart.
            // After 20 s to build speed, the "_full" values are recorded.
            EnvMan.instance.SetDebugWind(heading, 1f);
            for (int i = 0; i < 3; i++)
            {
                _ship.ApplyControlls(new Vector3(0f, 0f, 1f));
                yield return new WaitForSeconds(0.4f);
            }
            yield return new WaitForSeconds(20f);
            c.Put("speed_setting_full", _ship.GetSpeedSetting());
            c.Put("along_full", F(Along()));
            c.Put("owner_full", view.IsOwner());

            StringBuilder trace = new StringBuilder();
            float reversedAt = -1f;
            float t0 = Time.time;
            int presses = 0;
            // Runs for up to 60 s of game time. Backward is pressed while the setting is not Back,
            // 8 presses at most. Every 0.5 s a trace entry of time, first letter of the setting
            // and along-speed is added, plus ":notowner" when this client does not own the ship,
            // e.g. "12.50:B:-0.42 ".
            while (Time.time - t0 < 60f)
            {
                if (_ship.GetSpeedSetting() != Ship.Speed.Back && presses < 8)
                {
                    _ship.ApplyControlls(new Vector3(0f, 0f, -1f));
                    presses++;
                }
                yield return new WaitForSeconds(0.5f);
                // A ship that vanished during the wait fails the check.
                if (_ship == null)
                {
                    c.Fail("the ship broke up");
                    yield break;
                }
                float along = Along();
                trace.Append(F(Time.time - t0)).Append(':').Append(_ship.GetSpeedSetting().ToString()[0]).Append(':')
                    .Append(F(along)).Append(view.IsOwner() ? "" : ":notowner").Append(' ');
                // Reversal counts only when the setting is Back and the ship moves astern faster
                // than 0.3 m/s. The first such sample sets reversedAt, and the loop ends 6 s after
                // it. The first possible value is 0.5 s, so the "> 0" checks below are reliable.
                if (reversedAt < 0f && _ship.GetSpeedSetting() == Ship.Speed.Back && along < -0.3f)
                {
                    reversedAt = Time.time - t0;
                }
                if (reversedAt > 0f && Time.time - t0 > reversedAt + 6f)
                {
                    break;
                }
            }
            c.Put("presses", presses);
            c.Put("speed_setting_after", _ship.GetSpeedSetting());
            c.Put("trace", trace.ToString());
            c.Put("reversed_after_s", F(reversedAt));
            c.Put("backward_force", F(_ship.m_backwardForce));
            // Backward force, forward damping and sail force are recorded next to the stock
            // VikingShip prefab values.
            Ship prefabShip = ZNetScene.instance.GetPrefab("VikingShip").GetComponent<Ship>();
            c.Put("prefab_backward_force", F(prefabShip.m_backwardForce));
            c.Put("damping_forward", _ship.m_dampingForward.ToString("0.0000", CultureInfo.InvariantCulture) + " prefab " + prefabShip.m_dampingForward.ToString("0.0000", CultureInfo.InvariantCulture));
            c.Put("sail_force_factor", F(_ship.m_sailForceFactor) + " prefab " + F(prefabShip.m_sailForceFactor));
            c.Put("along_end", F(Along()));
            c.Expect(_ship.GetSpeedSetting() == Ship.Speed.Back, "the helm never reached reverse");
            c.Expect(reversedAt > 0f, "the ship never went backwards");
            // With companions crewing, the ship has to go backwards within 4 s of the time it took
            // with nobody aboard
            if (crewed && _alone > 0f)
            {
                c.Put("alone_reversed_after_s", F(_alone));
                c.Expect(reversedAt > 0f && reversedAt <= _alone + 4f
                    , "the crew held the ship back: it went backwards after " + F(reversedAt)
                    + " s against " + F(_alone) + " s with nobody aboard");
            }
            // Remember the time a fitted shipyard ship took with nobody aboard
            else if (!crewed && _ship.GetComponent<ShipyardShip>() != null && _ship.GetComponent<ShipyardShip>().Fitted)
            {
                _alone = reversedAt;
            }
            // The debug wind is cleared and forward pressed once before the next step.
            EnvMan.instance.ResetDebugWind();
            _ship.ApplyControlls(new Vector3(0f, 0f, 1f));
        }

        // The camera at the helm has to stay above the surface
        private static IEnumerator Camera(TestPilot.Check c)
        {
            // Takes the helm and reads GameCamera's private m_distance through Traverse. The look
            // direction is the ship's right axis tilted about its forward axis by 0, -10, 15 and
            // 35 degrees. After 1 s at each tilt it records the camera's clearance above the
            // liquid level there and its distance from the eye, and "lowest" keeps the smallest
            // clearance. Nothing here is asserted. A shot is taken at tilt 0.
            Player me = PilotKit.Me;
            if (!c.Expect(_ship != null, "no ship"))
            {
                yield break;
            }
            yield return TakeHelm(c);
            GameCamera cam = GameCamera.instance;
            float dist = Traverse.Create(cam).Field("m_distance").GetValue<float>();
            c.Put("max_boat", F(cam.m_maxDistanceBoat));
            c.Put("distance", F(dist));
            float lowest = float.MaxValue;
            StringBuilder seen = new StringBuilder();
            float[] pitches = new float[] { 0f, -10f, 15f, 35f };
            foreach (float pitch in pitches)
            {
                me.SetLookDir(Quaternion.AngleAxis(pitch, _ship.transform.forward) * _ship.transform.right, 0f);
                yield return new WaitForSeconds(1f);
                Vector3 at = cam.transform.position;
                float surface = Floating.GetLiquidLevel(at, 1f, LiquidType.All);
                float clear = at.y - surface;
                lowest = Mathf.Min(lowest, clear);
                seen.Append("pitch ").Append(F(pitch)).Append(" cam ").Append(at.ToString("F1"))
                    .Append(" above water ").Append(F(clear)).Append(" from eye ")
                    .Append(F(Vector3.Distance(at, me.m_eye.position))).Append("; ");
                if (pitch == 0f)
                {
                    yield return PilotDev5.Shot("ship141_helm_camera_level", c);
                }
            }
            c.Put("camera", seen.ToString());
            c.Put("lowest_above_water", F(lowest));
        }

        // The longship kit on a shipyard ship must leave the shipyard parts as they are
        private static IEnumerator KitOnYardShip(TestPilot.Check c)
        {
            // Needs a ShipKitRig on _ship. It reads "MP_lsu" first, and if MidgardSkills.Sailing
            // is nonzero, sets the player's Sailing skill level to 100 through the private
            // GetSkill.
            Player me = PilotKit.Me;
            ShipKitRig rig = _ship != null ? _ship.GetComponent<ShipKitRig>() : null;
            if (!c.Expect(rig != null, "no longship kit on the ship"))
            {
                yield break;
            }
            ZDO zdo = rig.View.GetZDO();
            int before = zdo.GetInt("MP_lsu", 0);
            c.Put("bits_before", Convert.ToString(before, 2));
            Skills skills = me.GetSkills();
            if (MidgardSkills.Sailing != 0)
            {
                Skills.Skill sailing = Traverse.Create(skills).Method("GetSkill", new Type[]
                    { typeof(Skills.SkillType) }, null).GetValue<Skills.Skill>(MidgardSkills.Sailing);
                if (sailing != null) sailing.m_level = 100f;
            }
            foreach (int part in new int[] { 7, 9 })
            {
                // RowPart is private and read through Traverse. IndexOf gives -1 when the part is
                // not listed, and that becomes Selected.
                int[] answers = Traverse.Create(typeof(ShipKit)).Field("RowPart").GetValue<int[]>();
                ShipKit.Selected = Array.IndexOf(answers, part);
                bool took = ShipKit.Interact(rig, me, false, false);
                yield return new WaitForSeconds(1f);
                // Each part passes when its bit in "MP_lsu" after the interaction equals the bit
                // before, whatever Interact returned.
                int after = zdo.GetInt("MP_lsu", 0);
                c.Put("row_" + part, "interact " + took + ", bit " + ShipKit.Has(after, part) + ", hover: "
                    + PilotKit.Plain(ShipKit.HoverText(rig)).Replace('\n', '|'));
                // the kit changes what an ordinary longship carries and does, and a shipyard
                // ship changes nothing
                c.Expect(ShipKit.Has(after, part) == ShipKit.Has(before, part)
                    , "the kit changed shipyard part " + part + " on a shipyard ship");
            }
        }

        private static IEnumerator Leave()
        {
            // Releases the helm, waits 1 s, destroys the ship and clears _ship, so the next Launch
            // or Plain starts from null. It then teleports the player 2 m above the sea point and
            // waits 3 s. After ToSea, _sea.y is the water level, so this lands just above the
            // surface.
            Player me = PilotKit.Me;
            if (me.GetControlledShip() != null)
            {
                me.StopDoodadControl();
            }
            yield return new WaitForSeconds(1f);
            if (_ship != null)
            {
                ZNetScene.instance.Destroy(_ship.gameObject);
                _ship = null;
            }
            me.TeleportTo(_sea + Vector3.up * 2f, Quaternion.identity, false);
            yield return new WaitForSeconds(3f);
        }
    }
}
