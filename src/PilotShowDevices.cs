/*
 * Runs a suite of checks that places Dvergr rune devices near the player, works them, records
 * readings on each check and saves screenshots of each effect. All turns the device settings on,
 * then runs eight steps in a fixed order through TestPilot.Run. The steps share static state.
 * Shore sets _land, _sea and _shore, and the boat and longship steps skip when no shore was found.
 * Fan leaves _cart for StakeCart. Objects the steps make are added to Made so Done can remove
 * them, and Shot counts each screenshot whose file exists after capture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Takes these shots: the Runaljos light lit from a battery, the Vindbelgr fan blowing a cart, the Stikill stake pinning a cart, the Stikill stake holding a karve at the shore, the Eldkoll fuse bomb bursting on a tree and a rock, the Skotbelgr cannon firing, and the Vatnsmunnr water mouth spraying.
    /// </summary>
    internal static class PilotShowDevices
    {
        /// <summary>
        /// Suite key under TestPilot.Suites, and the name of the shots subfolder.
        /// </summary>
        private const string S = "showdevices";
        /// <summary>
        /// Tree prefabs tried in order. First places the first one that exists and has an
        /// IDestructible.
        /// </summary>
        private static readonly string[] Trees = { "Beech1", "Birch1", "Oak1", "FirTree", "Pine1" };
        /// <summary>
        /// Rock prefabs, tried the same way as Trees.
        /// </summary>
        private static readonly string[] Rocks = { "rock4_forest", "Rock_3", "MineRock_Tin", "MineRock_Copper", "rock1_mountain", "rock4_coast" };
        /// <summary>
        /// Objects made by the steps, so Done can remove those still alive. It is cleared at the
        /// start of All and again in Done.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>
        /// Ground point for the land steps. It is the meadow spot raised 1 m, or the player's
        /// position when no shore was found.
        /// </summary>
        private static Vector3 _land;
        /// <summary>
        /// Point on the water surface 26 m from the meadow spot. It only has meaning while _shore
        /// is true.
        /// </summary>
        private static Vector3 _sea;
        /// <summary>
        /// Set once Shore finds a spot, and it ends all three search loops. StakeBoat and ShipArms
        /// skip when it is false.
        /// </summary>
        private static bool _shore;
        /// <summary>
        /// Devices made by earlier steps and read by later ones. Done sets them all back to null.
        /// </summary>
        private static RuneLight _light;
        private static BatteryPost _post;
        /// <summary>
        /// Left by Fan and used by StakeCart, which skips when it is null.
        /// </summary>
        private static Vagon _cart;
        private static GameObject _stake;
        /// <summary>
        /// The karve from StakeBoat. ShipArms removes it, along with _boatStake, before the
        /// longship shots.
        /// </summary>
        private static Ship _karve;
        private static GameObject _boatStake;
        private static Ship _ship;
        /// <summary>
        /// Count of screenshots whose file existed after capture, reported by Done.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Set the suite
        /// </summary>
        internal static void Register()
        {
            // Assigning by key replaces any suite already stored under the same name.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune lights", true);
            PilotKit.Cfg("0 - Features", "Rune stakes", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("4 - Combat", "Rune cannon", true);
            // Cannon hits on buildings stay off for the whole suite.
            PilotKit.Cfg("4 - Combat", "Rune cannon hits buildings", false);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            // Resetting the shared state here means a second run of the suite starts from nothing.
            _shots = 0;
            _shore = false;
            Made.Clear();
            yield return new WaitForSeconds(1f);
            // The order matters because later steps read what earlier ones leave. Shore fixes the
            // place, Fan makes the cart StakeCart uses, StakeBoat makes the karve ShipArms
            // removes, and Done clears everything.
            yield return t.Run(S, "a shore meadow with water deep enough for a boat beside it", c => Shore(c), 150f);
            yield return t.Run(S, "a Runaljos light lit by a Battery Post with two Device Batteries", c => Light(c), 120f);
            yield return t.Run(S, "a Vindbelgr fan pushing a cart", c => Fan(c), 120f);
            yield return t.Run(S, "a Stikill stake holding the cart", c => StakeCart(c), 90f);
            yield return t.Run(S, "a Stikill stake holding a karve at the shore", c => StakeBoat(c), 120f);
            yield return t.Run(S, "an Eldkoll fuse bomb and its blast", c => Bomb(c), 120f);
            yield return t.Run(S, "a Skotbelgr cannon shot and a Vatnsmunnr spray from a longship", c => ShipArms(c), 240f);
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 60f);
        }

        private static string ShotFile(string name)
        {
            // The folder sits beside the output directory: up one level from OutDir, then shots
            // and the suite name, made absolute. CreateDirectory does nothing when the folder is
            // already there.
            var folder = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "showdevices_" + name + ".png");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far, float up,
            Transform follow = null, float lift = 1.25f)
        {
            var file = ShotFile(name);
            // The same file path goes to PilotSoak.Vista, so the count below rises only when that
            // file is on disk afterwards.
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            if (File.Exists(file)) _shots++;
        }

        // A charged battery in a fresh bag slot, for seating somewhere.
        private static ItemDrop.ItemData Battery(float units)
        {
            // Give puts one battery in the bag, then its charge is set to the given units. If Give
            // returns null, the null goes back, and callers treat that as not seated.
            var battery = PilotKit.Give("MP_DeviceBattery", 1, 1);
            if (battery != null) DeviceBattery.SetUnits(battery, units);
            return battery;
        }

        // Put a prefab in the world and note it for the tidy-up.
        private static GameObject Put(string prefab, Vector3 at, Quaternion turn)
        {
            var source = PilotKit.Prefab(prefab);
            // An unknown prefab name returns null, and nothing is added to Made.
            if (source == null) return null;
            var made = UnityEngine.Object.Instantiate(source, at, turn);
            // Only objects made here are added to Made automatically. Objects made with
            // PilotKit.Spawn are added by their callers.
            Made.Add(made);
            return made;
        }

        // A prefab that is built to be hit, for the bomb to burst on.
        private static GameObject First(string[] names, Vector3 at)
        {
            // Names are tried in array order, and a prefab with no IDestructible in its children
            // is passed over. For example, if Beech1 lacks one and Birch1 has one, a Birch1 is
            // placed. It returns null when none fits.
            foreach (var name in names)
            {
                var prefab = PilotKit.Prefab(name);
                if (prefab != null && prefab.GetComponentInChildren<IDestructible>() != null) return Put(name, at, Quaternion.identity);
            }

            return null;
        }

        // The horizontal part of a direction, normalised.
        private static Vector3 Flat(Vector3 v)
        {
            // For example, (3, 5, 4) becomes (3, 0, 4) and then (0.6, 0, 0.8). A straight up or
            // down vector flattens to zero length, and normalized then gives the zero vector.
            v.y = 0f;
            return v.normalized;
        }

        // Find a meadow shore with deep water beside it once, and land there. The cart sits on the grass and the boats sit on the water.
        private static IEnumerator Shore(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var gen = WorldGenerator.instance;
            var level = ZoneSystem.instance.m_waterLevel;
            var around = p.transform.position;

            // The search walks rings outward from the player, from 40 m up to 1760 m in 40 m
            // steps. Each ring is sampled at 12 bearings 30 degrees apart.
            for (float reach = 40f; reach < 1800f && !_shore; reach += 40f)
            {
                for (var ang = 0; ang < 12 && !_shore; ang++)
                {
                    var pick = ang * 30f * Mathf.Deg2Rad;
                    var spot = around + new Vector3(Mathf.Cos(pick) * reach, 0f, Mathf.Sin(pick) * reach);
                    var high = gen.GetHeight(spot.x, spot.z);
                    // The spot must stand 1.5 to 4.5 m above the water. With a water level of 30,
                    // terrain heights from 31.5 to 34.5 pass.
                    if (high < level + 1.5f || high > level + 4.5f) continue;
                    if (gen.GetBiome(spot.x, spot.z) != Heightmap.Biome.Meadows) continue;

                    // Around a kept spot, 8 bearings 45 degrees apart are tried. The point 26 m
                    // out must lie at least 3 m below the water level, and the point 50 m out at
                    // least 4 m below.
                    for (var side = 0; side < 8 && !_shore; side++)
                    {
                        var turn = side * 45f * Mathf.Deg2Rad;
                        var pond = spot + new Vector3(Mathf.Cos(turn) * 26f, 0f, Mathf.Sin(turn) * 26f);
                        var depth = level - gen.GetHeight(pond.x, pond.z);
                        var farther = spot + new Vector3(Mathf.Cos(turn) * 50f, 0f, Mathf.Sin(turn) * 50f);

                        // For example, with water at 30, ground at 26.5 at 26 m (depth 3.5) and 25
                        // at 50 m (depth 5) passes. Ground at 27.5 at 26 m (depth 2.5) fails.
                        if (depth >= 3f && level - gen.GetHeight(farther.x, farther.z) >= 4f)
                        {
                            // _land is raised 1 m over the terrain, and _sea sits on the water
                            // surface at the 26 m point. Setting _shore stops the loops right
                            // after this match.
                            _land = new Vector3(spot.x, high + 1f, spot.z);
                            _sea = new Vector3(pond.x, level, pond.z);
                            _shore = true;
                        }
                    }
                }
            }

            c.Put("shore_found", _shore);
            if (!_shore)
            {
                // No deep water this close to the start, so the boat steps are skipped and the land steps run where the player stands.
                c.Note("no meadow shore with 3 m of water beside it within 1.8 km, so the boat and longship steps are skipped and the land steps run on flat meadow");
                yield return PilotDev5.OnLand(c);
                // _land is read after OnLand has run, so it is wherever that left the player.
                _land = p.transform.position;
            }
            else
            {
                yield return PilotDev5.TeleportNear(_land, c, 0f);
            }

            // Emptying the bag means the devices and batteries given later are the only items in
            // it.
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // Fan and Bomb place things from the player's forward and right, so this facing
            // decides where they land.
            if (_shore) PilotDev5.Face(p, _sea);
            yield return PilotKit.Frames(2);
            PilotDev5.ClearSky();
            c.Put("land", p.transform.position.ToString("F0"));
            c.Put("sea", _shore ? _sea.ToString("F0") : "none");
            // Records whether each device feature reports itself on after the settings made in
            // All.
            c.Put("devices_on", RuneDevices.On);
            c.Put("lights_on", RuneLights.On);
            c.Put("stakes_on", RuneStakes.On);
            c.Put("fan_on", RuneFan.On);
        }

        // A light on its own post, lit by two batteries, then the glow and the hover text.
        private static IEnumerator Light(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Both objects come from PilotKit.Spawn, not Put, so each is added to Made by hand.
            var lamp = PilotKit.Spawn("MP_Rune_Runaljos", PilotKit.Ahead(4f, -2.5f), 1);
            _light = lamp != null ? lamp.GetComponent<RuneLight>() : null;
            if (lamp != null) Made.Add(lamp);
            var stand = PilotKit.Spawn("MP_BatteryPost", PilotKit.Ahead(4f, 1.5f), 1);
            _post = stand != null ? stand.GetComponent<BatteryPost>() : null;
            if (stand != null) Made.Add(stand);
            c.Put("light", _light != null);
            c.Put("post", _post != null);
            // The rest of the step needs both. When Expect returns false, the step ends here.
            if (!c.Expect(_light != null && _post != null, "the Runaljos or the Battery Post prefab is missing")) yield break;

            yield return new WaitForSeconds(2f);
            // Each battery carries 120 units and is seated through the post's UseItem. A failed
            // Give counts as not seated.
            var first = Battery(120f);
            var seated = first != null && _post.UseItem(p, first);
            yield return new WaitForSeconds(0.5f);
            var second = Battery(120f);
            var seatedTwo = second != null && _post.UseItem(p, second);
            // Clearing the bag removes any battery the post did not take.
            PilotKit.ClearBag();
            yield return new WaitForSeconds(4f);
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);

            c.Put("seated", seated);
            c.Put("seated_two", seatedTwo);
            // The post's total is read after both batteries, and lit and shown are read from the
            // light itself.
            c.Put("post_total", PilotKit.F(_post.Total));
            c.Put("lit", _light.Lit);
            c.Put("shown", _light.Shown);
            c.Put("hover", PilotKit.Plain(_light.GetHoverText()));

            // The rune stone is above the pin, so look at that, not at the ground.
            var glow = _light.transform.position + Vector3.up * 1.5f;
            yield return Shot(c, "light_wide", glow, 30f, 9f, 2.5f);
            yield return Shot(c, "light_close", glow, 320f, 3.5f, 1f);
            yield return Shot(c, "light_viking", Vector3.zero, 200f, 5f, 1.2f, p.transform, 1.1f);
            yield return Shot(c, "post_close", _post.transform.position + Vector3.up * 1.2f, 40f, 3f, 0.8f);
            // The focus is halfway between the glow point and the post's base, raised 0.4 m, so
            // both stand in one frame.
            yield return Shot(c, "post_and_light", (glow + _post.transform.position) * 0.5f + Vector3.up * 0.4f, 100f, 7f, 2f);
        }

        // A fan and a battery fitted to a bare cart, then a burst of wind and how far the cart went.
        private static IEnumerator Fan(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Forward is flattened so a pitched view still sets the cart level and ahead.
            var fwd = Flat(p.transform.forward);
            // The cart goes 7 m ahead and 5 m to the right, 0.6 m over the ground there, facing
            // the player's forward.
            var side = p.transform.position + fwd * 7f + p.transform.right * 5f;
            side.y = ZoneSystem.instance.GetGroundHeight(side) + 0.6f;
            var made = Put("Cart", side, Quaternion.LookRotation(fwd));
            _cart = made != null ? made.GetComponent<Vagon>() : null;
            if (!c.Expect(_cart != null, "no cart prefab")) yield break;
            yield return new WaitForSeconds(3f);

            // The rune deck is a component on the cart. Without it the fan has nowhere to go, and
            // the step ends.
            var deck = _cart.GetComponent<RuneDeck>();
            if (!c.Expect(deck != null, "the cart has no rune deck")) yield break;
            var fan = PilotKit.Give("MP_Rune_Vindbelgr", 1, 1);
            // The fan is fitted first, then the battery, each through the cart's UseItem.
            var fitted = fan != null && _cart.UseItem(p, fan);
            yield return new WaitForSeconds(1f);
            var battery = Battery(120f);
            var seated = battery != null && _cart.UseItem(p, battery);
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1f);
            // fitted needs both the UseItem result and the deck's HasFan.
            c.Put("fitted", fitted && deck.HasFan);
            c.Put("seated", seated);
            c.Put("units", PilotKit.F(deck.Units));

            // The start position is taken just before AskFan, so only movement after the request
            // counts.
            var start = _cart.transform.position;
            // AskFan is asked again at the end only while FanOn is true, which turns the fan back
            // off.
            deck.AskFan(p);
            // Poll across both windows rather than sample one frame.
            var seen = false;
            // Blowing is ORed in every frame, for 1.4 s before the two shots and 1.5 s after. One
            // true frame in either window marks it seen.
            for (float waited = 0f; waited < 1.4f; waited += Time.deltaTime)
            {
                seen |= deck.Blowing;
                yield return null;
            }
            yield return Shot(c, "fan_blowing", Vector3.zero, 150f, 6f, 2f, _cart.transform, 1f);
            yield return Shot(c, "fan_side", Vector3.zero, 80f, 8f, 2f, _cart.transform, 1f);
            for (float waited = 0f; waited < 1.5f; waited += Time.deltaTime)
            {
                seen |= deck.Blowing;
                yield return null;
            }

            // Only horizontal distance is reported. For example, a move of (3, 0.2, 4) reports 5
            // metres.
            var moved = _cart.transform.position - start;
            moved.y = 0f;
            c.Put("fan_on", deck.FanOn);
            c.Put("blowing_seen", seen);
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            // Comparing units_after with units shows how much charge the wind used.
            c.Put("units_after", PilotKit.F(deck.Units));
            if (deck.FanOn) deck.AskFan(p);
            yield return new WaitForSeconds(1f);
        }

        // A stake beside the cart, then what the player reads.
        private static IEnumerator StakeCart(TestPilot.Check c)
        {
            // Runs only after Fan has left a cart.
            if (_cart == null)
            {
                c.Skip("no cart");
                yield break;
            }

            // The stake goes 1.8 m to the cart's right, on the ground height there.
            var side = _cart.transform.position + _cart.transform.right * 1.8f;
            side.y = ZoneSystem.instance.GetGroundHeight(side);
            _stake = PilotKit.Spawn("MP_Rune_Stikill", side, 1);
            if (_stake != null) Made.Add(_stake);
            yield return new WaitForSeconds(2.5f);

            c.Put("stake", _stake != null && _stake.GetComponent<RuneStake>() != null);
            // CartGap is measured at the planned spot, not at the spawned stake's position.
            c.Put("gap", PilotKit.F(RuneStakes.CartGap(_cart, side)));
            c.Put("pinned", RuneStakes.Pinned(_cart.gameObject));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            yield return Shot(c, "stake_cart", side + Vector3.up * 0.8f, 40f, 5f, 1.5f);
            yield return Shot(c, "stake_cart_low", side + Vector3.up * 0.5f, 300f, 3.5f, 0.4f);
        }

        // The karve riding at the shore, with a stake on the ground beside it.
        private static IEnumerator StakeBoat(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!_shore)
            {
                c.Skip("no shore with deep water beside it");
                yield break;
            }

            // toward points from the water point to land, flattened. across is perpendicular to
            // it, so the karve lies side on to the shore.
            var toward = Flat(_land - _sea);
            var across = Vector3.Cross(toward, Vector3.up);
            // The karve is made 0.3 m above the water surface.
            var made = Put("Karve", _sea + Vector3.up * 0.3f, Quaternion.LookRotation(across));
            _karve = made != null ? made.GetComponent<Ship>() : null;
            if (!c.Expect(_karve != null, "no Karve prefab")) yield break;
            yield return new WaitForSeconds(4f);

            // Step the stake out from the boat until the mooring accepts the gap.
            var spot = _karve.transform.position + toward * 2.6f;
            // NaN means no trial distance has been accepted yet.
            var gap = float.NaN;
            // Distances are tried nearest first, and the first real gap over 0.2 and up to 2.7
            // wins. If none qualifies, the stake goes at 2.6 m, and the gap is read again there
            // for the report.
            foreach (var step in new[] { 2f, 2.6f, 3.2f, 3.8f })
            {
                var at = _karve.transform.position + toward * step;
                var free = MooringPost.Gap(_karve, at);
                if (!float.IsNaN(free) && free > 0.2f && free <= 2.7f)
                {
                    spot = at;
                    gap = free;
                    break;
                }
            }

            // Near the shore the ground height can fall below the water level, and that is
            // recorded as stake_under_water.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            _boatStake = PilotKit.Spawn("MP_Rune_Stikill", spot, 1);
            if (_boatStake != null) Made.Add(_boatStake);
            yield return new WaitForSeconds(3f);

            c.Put("stake", _boatStake != null);
            c.Put("gap", PilotKit.F(float.IsNaN(gap) ? MooringPost.Gap(_karve, spot) : gap));
            c.Put("stake_under_water", spot.y < ZoneSystem.instance.m_waterLevel);
            c.Put("pinned", RuneStakes.Pinned(_karve.gameObject));
            c.Put("hover", PilotKit.Plain(_karve.m_shipControlls.GetHoverText()));
            PilotDev5.Face(p, _karve.transform.position);
            yield return PilotKit.Frames(2);

            // Shoot relative to the boat's own heading, then the player facing the boat.
            var boat = _karve.transform.position + Vector3.up * 1f;
            // Shot angles are the boat's yaw plus an offset, so the framing follows whatever
            // heading the karve has after the 4 s wait.
            var homeYaw = _karve.transform.eulerAngles.y;
            yield return Shot(c, "stake_boat_wide", boat, homeYaw + 200f, 14f, 4f);
            yield return Shot(c, "stake_boat_close", spot + Vector3.up * 0.6f, homeYaw + 150f, 4f, 1.2f);
            yield return Shot(c, "stake_boat_viking", Vector3.zero, 200f, 6f, 1.6f, p.transform, 1.1f);
        }

        // A tree and a rock beside a spot, the bomb projectile dropped just over it, and three shots of the burst.
        private static IEnumerator Bomb(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            var point = PilotKit.Ahead(7f, -4f);
            var across = p.transform.right;
            // The tree goes 1.6 m to the player's right of the point and the rock 1.6 m to the
            // left. Either may be null if no listed prefab fits.
            var tree = First(Trees, point + across * 1.6f);
            var rock = First(Rocks, point - across * 1.6f);
            yield return new WaitForSeconds(2f);
            c.Put("tree", tree != null);
            c.Put("rock", rock != null);

            var prefab = PilotKit.Prefab("MP_Rune_Eldkoll_projectile");
            c.Put("projectile_prefab", prefab != null);
            if (!c.Expect(prefab != null, "no Eldkoll projectile prefab")) yield break;
            // The projectile is instantiated directly, not through Put, so it is not in Made. The
            // loop below treats it turning null as the burst.
            var shot = UnityEngine.Object.Instantiate(prefab, point + Vector3.up * 1.5f, Quaternion.LookRotation(Vector3.down));
            // The projectile is set up with the player as owner and a velocity of 4 m/s straight
            // down, from 1.5 m over the point.
            shot.GetComponent<Projectile>().Setup(p, Vector3.down * 4f, -1f, null, null, null);
            var fuse = shot.GetComponent<EldkollFuse>();

            // Wait up to three seconds for the fuse to be lit.
            var landed = false;
            // Lit is checked every frame. landed stays false if there is no fuse component or it
            // is not lit within 3 s.
            for (float waited = 0f; waited < 3f && !landed; waited += Time.deltaTime)
            {
                landed = fuse != null && fuse.Lit;
                yield return null;
            }

            c.Put("landed", landed);
            // Unity's null check is false once the object is destroyed, so no fuse shot is taken
            // if the bomb already went off.
            if (shot != null) yield return Shot(c, "bomb_fuse", shot.transform.position + Vector3.up * 0.3f, 30f, 3f, 1f);

            // Frame time is counted until the projectile is gone, up to 6 s, so a bomb that never
            // goes off reports about 6. Time spent on the bomb_fuse shot is not included.
            var waited0 = 0f;
            while (shot != null && waited0 < 6f)
            {
                waited0 += Time.deltaTime;
                yield return null;
            }

            c.Put("went_off_after", PilotKit.F(waited0));
            c.Put("shot_gone", shot == null);
            yield return Shot(c, "bomb_blast", point + Vector3.up * 1f, 60f, 6f, 2f);
            yield return new WaitForSeconds(1.5f);
            // These use Unity's null check, so they read false once the blast has destroyed the
            // object.
            c.Put("tree_left", tree != null);
            c.Put("rock_left", rock != null);
            yield return Shot(c, "bomb_after", point + Vector3.up * 1f, 120f, 6f, 2f);

            // The tree and rock are also in Made, but Done counts only the objects still alive.
            PilotKit.Remove(tree);
            PilotKit.Remove(rock);
        }

        // A viking longship with the Vatnsmunnr and a cannon fitted, spraying and shooting, with shots of each.
        private static IEnumerator ShipArms(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!_shore)
            {
                c.Skip("no shore with deep water beside it");
                yield break;
            }

            // The karve and the stake by the shore would come into the frame of the high shots, so they go.
            PilotKit.Remove(_boatStake);
            _boatStake = null;
            if (_karve != null)
            {
                PilotKit.Remove(_karve.gameObject);
                _karve = null;
            }
            yield return new WaitForSeconds(1f);

            // The longship is made in the water out past the shore, a little above the water level, and the player is put at the helm.
            var toward = Flat(_land - _sea);
            var across = Vector3.Cross(toward, Vector3.up);
            // The longship is placed 12 m farther out to sea than _sea and 0.3 m above the water
            // level, side on to the shore like the karve.
            var drop = _sea - toward * 12f;
            drop.y = ZoneSystem.instance.m_waterLevel + 0.3f;
            var made = Put("VikingShip", drop, Quaternion.LookRotation(across));
            _ship = made != null ? made.GetComponent<Ship>() : null;
            if (!c.Expect(_ship != null, "no VikingShip prefab")) yield break;
            yield return new WaitForSeconds(5f);

            var attach = _ship.m_shipControlls.m_attachPoint;
            // The player is moved 0.6 m above the helm's attach point with the ship's heading.
            p.TeleportTo(attach.position + Vector3.up * 0.6f, _ship.transform.rotation, false);
            yield return new WaitForSeconds(2.5f);
            // Interact is retried once a second, up to six times, until the player controls this
            // ship. helm records whether that happened.
            for (var push = 0; push < 6 && p.GetControlledShip() != _ship; push++)
            {
                _ship.m_shipControlls.Interact(p, false, false);
                yield return new WaitForSeconds(1f);
            }

            var arm = _ship.GetComponent<RuneArm>();
            var deck = _ship.GetComponent<RuneDeck>();
            c.Put("helm", p.GetControlledShip() == _ship);
            c.Put("arm", arm != null);
            c.Put("deck", deck != null);
            if (!c.Expect(arm != null && deck != null, "the longship has no rune deck or arm")) yield break;

            var spray = PilotKit.Give("MP_Rune_Vatnsmunnr", 1, 1);
            var cannon = PilotKit.Give("MP_Rune_Skotbelgr", 1, 1);
            // The water mouth is used on the helm, and its resulting slot is read back from
            // arm.Kinds below.
            var usedHelm = spray != null && _ship.m_shipControlls.UseItem(p, spray);
            yield return new WaitForSeconds(1f);

            // The mouth goes to the bow, the cannon to starboard. The mouth's place is found by what is in it, not by a slot number.
            var kinds = arm.Kinds;
            var mouthAt = -1;
            // If more than one slot holds kind 6, the last one in ArmSlots order wins.
            foreach (var slot in RuneArmsMath.ArmSlots)
                if (RuneDeckMath.KindAt(kinds, slot) == 6) mouthAt = slot;
            // When the mouth is found off the bow, a new kinds value is written to the ship's ZDO,
            // with the old slot set to 0 and slot 1 set to 6. For example, a mouth found in slot 3
            // leaves slot 3 empty and puts the mouth in slot 1. Nothing is written if no mouth was
            // found.
            if (mouthAt >= 0 && mouthAt != 1)
                _ship.GetComponent<ZNetView>().GetZDO().Set("MP_rd_kind", RuneDeckMath.WithKind(RuneDeckMath.WithKind(kinds, mouthAt, 0), 1, 6));

            // The arm fits the cannon directly as kind 7 in slot 3, before the battery is seated.
            var fitCannon = cannon != null && arm.AskFitAt(p, cannon, 7, 3);
            yield return new WaitForSeconds(1f);
            var battery = Battery(120f);
            var seated = battery != null && _ship.m_shipControlls.UseItem(p, battery);
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1.5f);
            // Kinds is read again after fitting to report where each device ended up.
            kinds = arm.Kinds;
            c.Put("used_helm", usedHelm);
            c.Put("fit_cannon", fitCannon);
            c.Put("seated", seated);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("water_at_bow", RuneDeckMath.KindAt(kinds, 1) == 6);
            c.Put("cannon_starboard", RuneDeckMath.KindAt(kinds, 3) == 7);
            // Child objects named by slot show whether a device model exists at the bow and at
            // starboard.
            c.Put("bow_look", _ship.transform.Find("MP_RuneArm1") != null);
            c.Put("starboard_look", _ship.transform.Find("MP_RuneArm3") != null);
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);

            // The whole ship fitted, then the mouth at the bow close up.
            yield return Shot(c, "ship_fitted", Vector3.zero, 40f, 18f, 5f, _ship.transform, 1.5f);
            yield return Shot(c, "ship_bow_mouth", arm.Mouth(1) + Vector3.up * 0.3f, _ship.transform.eulerAngles.y + 35f, 5f, 1.5f);

            // before holds the charge, so the spray's cost is the difference after the shots.
            var before = deck.Units;
            arm.AskSpray(p);
            yield return new WaitForSeconds(0.6f);
            // Spraying is sampled once, 0.6 s after the request.
            var spraying = arm.Spraying;
            var playMouth = arm.Mouth(1) + arm.SlotForward(1) * 3f;
            yield return Shot(c, "spray_bow", playMouth + Vector3.up * 0.5f, _ship.transform.eulerAngles.y + 50f, 8f, 2f, null, 1.25f);
            yield return Shot(c, "spray_wide", Vector3.zero, 25f, 22f, 6f, _ship.transform, 1.5f);
            c.Put("spraying_seen", spraying);
            c.Put("spray_units_used", PilotKit.F(before - deck.Units));
            if (!spraying) c.Note("the water mouth did not spray; w1water has known failures on other branches, the shot shows the fitted mouth only");
            // Waits in 0.5 s steps, for up to 5 s, for the spray to stop before the cannon is
            // tried.
            for (var wait = 0f; wait < 5f && arm.Spraying; wait += 0.5f) yield return new WaitForSeconds(0.5f);

            var yaw = _ship.transform.eulerAngles.y;
            // RuneArms.Shots is a running total, so the difference from this value gives the shots
            // fired in this step.
            var shots = RuneArms.Shots;
            before = deck.Units;
            // The aim is the ship's yaw plus 90 degrees, the starboard side where the cannon sits.
            arm.AskShoot(p, yaw + 90f);
            yield return new WaitForSeconds(0.2f);
            // Any RuneShot in the scene 0.2 s later counts as the rock in flight.
            var flying = UnityEngine.Object.FindObjectsByType<RuneShot>(FindObjectsSortMode.None).Length > 0;

            // The cannon fires sideways, so look along its own muzzle: the shot in flight, then the boat after another reload.
            var cannonMouth = arm.Muzzle(3);
            var cannonFwd = arm.SlotForward(3);
            yield return Shot(c, "cannon_shot", cannonMouth + cannonFwd * 4f + Vector3.up * 0.5f, yaw + 90f + 150f, 9f, 2.5f);
            yield return Shot(c, "cannon_wide", Vector3.zero, 110f, 20f, 5f, _ship.transform, 1.5f);
            c.Put("cannon_shots", RuneArms.Shots - shots);
            c.Put("rock_flying", flying);
            c.Put("shot_units_used", PilotKit.F(before - deck.Units));
            if (RuneArms.Shots - shots == 0) c.Note("the cannon did not fire; w1water has known failures on other branches, the shot shows the fitted cannon only");

            yield return new WaitForSeconds(2.5f);
            // A second request after the 2.5 s pause. cannon_shots_total then counts every shot
            // fired since the first request.
            arm.AskShoot(p, yaw + 90f);
            yield return new WaitForSeconds(0.35f);
            yield return Shot(c, "cannon_shot_again", cannonMouth + cannonFwd * 8f + Vector3.up * 1f, yaw + 90f + 200f, 12f, 3f, null, 1.25f);
            c.Put("cannon_shots_total", RuneArms.Shots - shots);
        }

        // Come off the ship, take the devices down, and count.
        private static IEnumerator Done(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Releases the helm if the player is steering, then detaches the player, before the
            // ship in Made is removed.
            if (p != null && p.GetControlledShip() != null) p.StopDoodadControl();
            if (p != null) p.AttachStop();
            yield return new WaitForSeconds(1f);
            var gone = 0;
            // Only objects still alive are removed and counted. Those already destroyed, by the
            // blast or by ShipArms, are skipped.
            foreach (var it in Made)
                if (it != null) { PilotKit.Remove(it); gone++; }
            Made.Clear();
            _light = null;
            _post = null;
            _cart = null;
            _stake = null;
            _karve = null;
            _boatStake = null;
            _ship = null;
            c.Put("removed", gone);
            c.Put("shots_taken", _shots);
            // ShotFile is called with a throwaway name only to get the folder path, and the call
            // also makes sure the folder exists.
            c.Put("shot_folder", Path.GetDirectoryName(ShotFile("x")));
        }
    }
}
