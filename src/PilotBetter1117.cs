/*
 * Runs five live-game checks one after another, each as a coroutine under the key "better1117".
 * Each check changes settings through PilotKit.Cfg, spawns what it needs, records values with
 * c.Put and asserts with c.Expect, then removes its objects. Several checks call private patch
 * members through Harmony Traverse, such as Sweep, OnPath, UpdateHealth and the m_hovering field,
 * so no real input or waiting for game timers is needed. When all five have run, the suite puts
 * the touched settings back to off or neutral values. Snap writes screenshots into a shots folder
 * named after the suite.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Suite "better1117". It checks these things:
    /// a crop's hover counts the bees and shows how far the crop grew;
    /// the beehive hover says what its bees do, and a ring shows around a built hive;
    /// a hammer's repair mends the area, and only the struck piece while crouching;
    /// a road speed boost only counts on the road;
    /// carts show on the map only with their setting.
    /// </summary>
    internal static class PilotBetter1117
    {
        /// <summary>
        /// Serves as the suite key, as the group name for every check, and as the screenshot
        /// subfolder name.
        /// </summary>
        private const string S = "better1117";

        internal static void Register()
        {
            // Assigning by key replaces any suite already stored under this name.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "crop hover counts the bees in its time and shows how far it grew", c =>
            {
                return Crop(c);
            }, 90f);
            yield return t.Run(S, "beehive hover says what the bees do, and the ring shows on a built hive", c =>
            {
                return Hive(c);
            }, 60f);
            yield return t.Run(S, "area repair mends everything near, and only one piece while crouching", c =>
            {
                return Repair(c);
            }, 90f);
            yield return t.Run(S, "road speed counts on the road, not on a floor built above it", c =>
            {
                return Road(c);
            }, 90f);
            yield return t.Run(S, "carts get a marker on the big map only with Carts on the map", c =>
            {
                return CartPins(c);
            }, 90f);

            // These resets run only once the coroutine gets past the last check, so every later
            // suite starts with map markers off, a 1x path speed, no bee boost, no range ring and
            // no area repair.
            PilotKit.Cfg("1 - Quality of Life", "Ships and portals on the map", false);
            PilotKit.Cfg("1 - Quality of Life", "Carts on the map", false);
            PilotKit.Cfg("2 - Player", "Path speed multiplier", 1f);
            PilotKit.Cfg("5 - Production", "Beehives speed up crops", 0f);
            PilotKit.Cfg("5 - Production", "Show beehive pollination range", false);
            PilotKit.Cfg("3 - Building", "Area repair radius", 0f);
        }

        /// <summary>
        /// Returns null when the spawn fails or the object has no Plant, so callers must test the
        /// result.
        /// </summary>
        private static Plant MakePlant(TestPilot.Check c, Vector3 at)
        {
            GameObject plant = PilotKit.Spawn("sapling_carrot", at);
            Plant component = plant != null ? plant.GetComponent<Plant>() : null;
            if (component == null) return null;
            component.m_needCultivatedGround = false;
            // Casting -1 to the flags enum sets every bit, so the biome check matches wherever the
            // sapling is placed.
            component.m_biome = (Heightmap.Biome)(-1);
            return component;
        }

        private static string Healthy(Plant plant)
        {
            // Runs the private UpdateHealth(double) with 0 so the status is current before it is
            // read; the Crop check also calls this once just for that side effect.
            Traverse.Create(plant).Method("UpdateHealth", new[] { typeof(double) }).GetValue(0d);
            return plant.GetStatus().ToString();
        }

        /// <summary>
        /// Reads the crop hover with the bee boost at 0 first, then sets the boost to 0.25, adds a
        /// hive and reads it again, so the two hovers differ only by the bees.
        /// </summary>
        private static IEnumerator Crop(TestPilot.Check c)
        {
            PilotKit.Cfg("1 - Quality of Life", "Show grow timers", true);
            PilotKit.Cfg("5 - Production", "Beehives speed up crops", 0f);
            PilotKit.Cfg("5 - Production", "Beehive pollination range", 10f);
            // Logged so a hover without grow timers can be read against whether the gate allowed
            // them.
            c.Put("timers_allowed", GrowTimerGate.Allowed());
            // The sapling at side offset 2 and the hive at offset -2 are 4 m apart, inside the 10
            // m range set above.
            Plant plant = MakePlant(c, PilotKit.Ahead(3f, 2f));
            if (!c.Expect(plant != null, "no carrot sapling")) yield break;
            yield return new UnityEngine.WaitForSeconds(1.5f);
            c.Put("status", Healthy(plant));
            string plain = plant.GetHoverText();
            c.Put("hover_no_bees", plain.Replace("\n", " | "));

            // The boost is switched on only after the plain hover has been taken.
            PilotKit.Cfg("5 - Production", "Beehives speed up crops", 0.25f);
            GameObject hive = PilotKit.Spawn("piece_beehive", PilotKit.Ahead(3f, -2f));
            yield return new UnityEngine.WaitForSeconds(2.5f);
            Healthy(plant);
            // BoostAt gives the multiplier and reports through its out values whether water and
            // bees apply.
            float boost = CropBoostPatches.BoostAt(plant, out bool wet, out bool bees);
            c.Put("boost", boost.ToString("0.00"));
            c.Put("bees", bees);
            c.Put("wet", wet);
            string withBees = plant.GetHoverText();
            c.Put("hover_bees", withBees.Replace("\n", " | "));
            c.Expect(bees && boost >= 0.25f, "the bees do not count for a crop 4 m from the hive");
            c.Expect(withBees.Contains("%"), "no growth percent on the crop hover");
            // Either localized line passes: the one for bees alone or the one for both causes.
            c.Expect(withBees.Contains(Loc.T("rest_farm_faster_bees"))
                     || withBees.Contains(Loc.T("rest_farm_faster_both")),
                "the crop hover does not say the bees speed it up");
            // Compares the whole hover strings, so any change in the text with the bees counts.
            c.Expect(plain != withBees, "the ready time did not change with the bees");

            PilotKit.Remove(hive);
            PilotKit.Remove(plant.gameObject);
        }

        /// <summary>
        /// Needs a range of 10, which this check does not set; it comes from the setting the Crop
        /// check left behind.
        /// </summary>
        private static IEnumerator Hive(TestPilot.Check c)
        {
            PilotKit.Cfg("5 - Production", "Beehives speed up crops", 0.25f);
            PilotKit.Cfg("5 - Production", "Show beehive pollination range", true);
            GameObject hive = PilotKit.Spawn("piece_beehive", PilotKit.Ahead(2.2f, 0f));
            if (!c.Expect(hive != null, "no beehive")) yield break;
            yield return new UnityEngine.WaitForSeconds(1.5f);
            Beehive bee = hive.GetComponent<Beehive>();
            string text = bee.GetHoverText();
            c.Put("hive_hover", text.Replace("\n", " | "));
            // Expects 10 from that range and 25 from the 0.25 boost set above.
            c.Expect(text.Contains("10") && text.Contains("25"),
                "the hive hover does not tell the range and the boost");

            // Looking at a built hive: the ring shows around it.
            Player player = PilotKit.Me;
            // The hover target is the first child collider's object when there is one, else the
            // hive root.
            Collider hit = hive.GetComponentInChildren<Collider>();
            GameObject target = hit != null ? hit.gameObject : hive;
            // Writing m_hovering directly stands in for the player looking at the hive; Tick then
            // reads it at once instead of waiting for a frame.
            Traverse.Create(player).Field("m_hovering").SetValue(target);
            BeehiveRange.Tick();
            GameObject looking = player.GetHoverObject();
            c.Put("hovering", looking != null ? looking.name : "nothing");
            // The ring is found by its object name, so whether that object exists is the drawn
            // state.
            GameObject ring = GameObject.Find("CysaRa_BeehiveRange");
            bool drawn = ring != null;
            c.Put("ring_drawn", drawn);
            c.Expect(drawn, "no ring while looking at a built hive");
            if (drawn)
            {
                LineRenderer line = ring.GetComponent<LineRenderer>();
                // Measures the ring from the hive centre on the ground plane, plus its vertical
                // spread; points about 10 m out give widest near 10.0, and 9.8 would still pass
                // the 0.3 tolerance.
                float widest = 0f, lowest = float.MaxValue, highest = float.MinValue;
                for (int i = 0; i < line.positionCount; i++)
                {
                    Vector3 p = line.GetPosition(i);
                    widest = Mathf.Max(widest, Vector2.Distance(new Vector2(p.x, p.z),
                        new Vector2(hive.transform.position.x, hive.transform.position.z)));
                    lowest = Mathf.Min(lowest, p.y);
                    highest = Mathf.Max(highest, p.y);
                }
                c.Put("ring_radius", widest.ToString("0.0"));
                c.Put("ring_height_span", (highest - lowest).ToString("0.00"));
                c.Expect(Mathf.Abs(widest - 10f) < 0.3f, "the ring is not 10 m out");
            }
            // Turns the view toward the hive for the screenshot; after the yielded frame the hover
            // is set again and ticked, so the ring is present when Snap captures.
            PilotKit.Aim(hive.transform.position - player.transform.position);
            yield return null;
            Traverse.Create(player).Field("m_hovering").SetValue(target);
            BeehiveRange.Tick();
            yield return Snap("hive_ring");

            // Clearing the hover and ticking should take the ring away straight off.
            Traverse.Create(player).Field("m_hovering").SetValue(null);
            BeehiveRange.Tick();
            bool gone = GameObject.Find("CysaRa_BeehiveRange") == null;
            c.Put("ring_gone_when_looking_away", gone);
            c.Expect(gone, "the ring stayed after looking away");

            // The ring is shown again before the setting goes off, and no Tick follows, so the 0.5
            // s wait lets the setting change remove it on its own.
            Traverse.Create(player).Field("m_hovering").SetValue(target);
            BeehiveRange.Tick();
            PilotKit.Cfg("5 - Production", "Show beehive pollination range", false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            gone = GameObject.Find("CysaRa_BeehiveRange") == null;
            c.Put("ring_gone_when_off", gone);
            c.Expect(gone, "the ring stayed with the setting off");
            PilotKit.Remove(hive);
        }

        /// <summary>
        /// Checks two Sweep calls on the same four damaged walls: one with OnePiece forced true,
        /// which must mend none, then one standing, which must mend all.
        /// </summary>
        private static IEnumerator Repair(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            PilotKit.Cfg("3 - Building", "Area repair radius", 8f);
            // Turned off again at the end of this check.
            PilotKit.NoCost(true);
            ItemDrop.ItemData hammer = PilotKit.Give("Hammer", 1);
            player.EquipItem(hammer);
            yield return new UnityEngine.WaitForSeconds(1f);
            c.Put("place_mode", player.InPlaceMode());
            List<WearNTear> walls = new List<WearNTear>();
            // Walls at side offsets -3, -1, 1 and 3, 3 m ahead, all well inside the 8 m repair
            // radius.
            for (int i = 0; i < 4; i++)
            {
                GameObject wall = PilotKit.Spawn("woodwall", PilotKit.Ahead(3f, -3f + 2f * i));
                if (wall == null) continue;
                // Each wall is marked as built by the local player.
                wall.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                walls.Add(wall.GetComponent<WearNTear>());
            }
            yield return new UnityEngine.WaitForSeconds(1.5f);
            c.Expect(walls.Count == 4, "only " + walls.Count + " walls");
            // Every wall drops to 40% health, so Count should give 4.
            Hurt(walls);
            int damaged = Count(walls);

            // OnePiece is swapped for one that always answers true to act as crouching, and the
            // real one is put back right after the first sweep; crouch_key_now records the actual
            // key state.
            System.Func<bool> real = AreaRepairPatches.OnePiece;
            AreaRepairPatches.OnePiece = () => true;
            Traverse.Create(typeof(AreaRepairPatches)).Method("Sweep", new[] { typeof(Player), typeof(ItemDrop.ItemData) },
                new object[] { player, hammer }).GetValue();
            int afterCrouch = Count(walls);
            AreaRepairPatches.OnePiece = real;
            c.Put("crouch_key_now", real());

            // One frame passes between the two sweeps.
            yield return null;
            Traverse.Create(typeof(AreaRepairPatches)).Method("Sweep", new[] { typeof(Player), typeof(ItemDrop.ItemData) },
                new object[] { player, hammer }).GetValue();
            int afterSweep = Count(walls);
            c.Put("damaged", damaged);
            c.Put("still_damaged_after_crouch_sweep", afterCrouch);
            c.Put("still_damaged_after_standing_sweep", afterSweep);
            c.Expect(damaged == 4, "the walls did not take damage");
            c.Expect(afterCrouch == damaged, "crouching still swept the area");
            // After the standing sweep no wall may still be damaged.
            c.Expect(afterSweep == 0, "standing did not mend the walls nearby");

            PilotKit.NoCost(false);
            player.UnequipItem(hammer);
            foreach (WearNTear wall in walls) { if (wall != null) PilotKit.Remove(wall.gameObject); }
        }

        /// <summary>
        /// _nextCheck is zeroed before every call, so each OnPath call starts from the same state.
        /// </summary>
        private static bool OnRoad(Player p)
        {
            Traverse.Create(typeof(PathSpeedPatches)).Field("_nextCheck").SetValue(0f);
            return Traverse.Create(typeof(PathSpeedPatches)).Method("OnPath", new[] { typeof(Player) },
                new object[] { p }).GetValue<bool>();
        }

        /// <summary>
        /// Logs the name of the collider the player last stood on, or "none".
        /// </summary>
        private static string GroundName(Player p)
        {
            Collider ground = p.GetLastGroundCollider();
            return ground != null ? ground.name : "none";
        }

        /// <summary>Why a spot is not a place to make the test a road, or null when it is.</summary>
        private static string Unfit(Vector3 at)
        {
            // The spot must be at least 0.5 m above the water level.
            if (at.y < ZoneSystem.instance.m_waterLevel + 0.5f) return "at or under the water";
            if (Heightmap.FindHeightmap(at) == null) return "no loaded ground";
            float lowest = at.y, highest = at.y;
            // Samples the ground 1.5 m out in four directions; with heights 10.0 at the spot and
            // 9.9 to 10.5 around, the span is 0.6 and passes, while 0.7 is rejected.
            foreach (Vector3 step in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                float near = ZoneSystem.instance.GetGroundHeight(at + step * 1.5f);
                lowest = Mathf.Min(lowest, near);
                highest = Mathf.Max(highest, near);
            }
            if (highest - lowest > 0.6f) return "slope of " + PilotKit.F(highest - lowest) + " m";
            // A sphere of radius 1.2 centred 1.2 m up reaches from the ground to 2.4 m, so
            // anything built or static in that space rejects the spot.
            if (Physics.CheckSphere(at + Vector3.up * 1.2f, 1.2f,
                LayerMask.GetMask("piece", "piece_nonsolid", "static_solid")))
                return "something built or solid stands there";
            return null;
        }

        /// <summary>Level ground to paint on. Where FindTerrainCompiler answers nothing,
        /// the compiler is made as the game does on the first hoe stroke.</summary>
        private static TerrainComp RoadGround(Player p, TestPilot.Check c, out Vector3 spot)
        {
            // Tries a spot 4 m ahead first, then 32 more on rings of 4, 6, 9 and 12 m at 45° steps
            // around the player's facing, and takes the first one that passes.
            List<string> rejected = new List<string>();
            List<Vector3> candidates = new List<Vector3> { PilotKit.Ahead(4f, 0f) };
            foreach (float range in new[] { 4f, 6f, 9f, 12f })
                for (int i = 0; i < 8; i++)
                    candidates.Add(p.transform.position + Quaternion.Euler(0f, i * 45f, 0f) * p.transform.forward * range);
            foreach (Vector3 candidate in candidates)
            {
                Vector3 at = candidate;
                // Each candidate is dropped to the ground height before it is tested.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                string why = Unfit(at);
                if (why != null) { rejected.Add(at.ToString("F0") + " " + why); continue; }
                TerrainComp comp = TerrainComp.FindTerrainCompiler(at);
                string made = "found";
                if (comp == null)
                {
                    Heightmap map = Heightmap.FindHeightmap(at);
                    comp = map != null ? map.GetAndCreateTerrainCompiler() : null;
                    made = "made, as the game does for the first hoe stroke on fresh ground";
                }
                if (comp == null) { rejected.Add(at.ToString("F0") + " the game would not make a terrain compiler"); continue; }
                c.Put("terrain_comp", made);
                c.Put("road_spot", at.ToString("F1") + ", " + PilotKit.F(Vector3.Distance(at, p.transform.position)) + " m from the player");
                // Reports how many spots were rejected and the reasons for the first eight at
                // most.
                c.Put("road_spots_passed", rejected.Count + (rejected.Count > 0 ? ": " + string.Join("; ", rejected.GetRange(0, Mathf.Min(8, rejected.Count)).ToArray()) : ""));
                spot = at;
                return comp;
            }
            c.Put("terrain_comp", "none");
            c.Put("road_spots_passed", rejected.Count + ": " + string.Join("; ", rejected.GetRange(0, Mathf.Min(8, rejected.Count)).ToArray()));
            // On failure the spot is zero and the returned compiler is null; the caller tests only
            // the compiler.
            spot = Vector3.zero;
            return null;
        }

        private static IEnumerator Road(TestPilot.Check c)
        {
            // Paints a paved road, checks that the player standing on it gets the path bonus, then
            // checks that a floor built above the road does not.
            Player p = PilotKit.Me;
            PilotKit.Cfg("2 - Player", "Path speed multiplier", 1.5f);

            // The hoe's road tool, found where the game keeps it. The terrain paint is the
            // same call the game makes when the player strikes the ground.
            TerrainOp paved = null;
            // The chained null checks give null if the hoe, its item data or its build pieces are
            // missing.
            PieceTable hoePieces = ObjectDB.instance.GetItemPrefab("Hoe")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (hoePieces != null)
                foreach (GameObject piece in hoePieces.m_pieces)
                    if (piece != null && piece.name.StartsWith("paved_road", System.StringComparison.Ordinal))
                    { paved = piece.GetComponent<TerrainOp>(); break; }
            System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> paint =
                SafeAccess.Call<System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp), "DoOperation");
            c.Put("road_piece", paved != null ? paved.name : "none");
            if (!c.Expect(paved != null && paint != null,
                "could not paint a road: " + (paved == null ? "the hoe has no paved road piece" : "the game's terrain paint call is gone"))) yield break;

            Vector3 spot;
            TerrainComp comp = RoadGround(p, c, out spot);
            if (!c.Expect(comp != null, "could not paint a road: no level, dry, open ground within 12 m, see road_spots_passed")) yield break;

            // Clears growth within 4 m of the spot before painting.
            PilotDev5.ClearGrowth(spot, 4f);
            yield return null;
            paint(comp, spot, Vector3.zero, paved.m_settings);
            yield return new UnityEngine.WaitForSeconds(2f);
            // Both the transform and the rigidbody are moved so the physics step keeps the player
            // at the spot.
            p.transform.position = spot + Vector3.up * 0.4f;
            p.GetComponent<Rigidbody>().position = p.transform.position;
            yield return new UnityEngine.WaitForSeconds(2f);
            Heightmap map = Heightmap.FindHeightmap(spot);
            // Logs the blue channel of the paint mask at the spot, as a record of what the paint
            // left.
            c.Put("paint_b", map != null ? map.GetPaintMask(spot).b.ToString("0.00") : "no heightmap");

            bool onRoad = OnRoad(p);
            c.Put("ground_on_road", GroundName(p));
            c.Put("bonus_on_road", onRoad);
            c.Expect(onRoad, "no road bonus standing on the paved road");

            // A floor built above the road with the player standing on it: no road bonus there.
            GameObject floor = PilotKit.Spawn("wood_floor", spot + Vector3.up * 1.5f);
            yield return new UnityEngine.WaitForSeconds(1f);
            p.transform.position = spot + Vector3.up * 2f;
            p.GetComponent<Rigidbody>().position = p.transform.position;
            yield return new UnityEngine.WaitForSeconds(2f);
            bool under = OnRoad(p);
            c.Put("ground_on_floor", GroundName(p));
            c.Put("bonus_on_floor", under);
            c.Expect(!under, "the road bonus still counts on a floor above the road");
            PilotKit.Remove(floor);
        }

        /// <summary>Minimap pin names are already localized, so this compares the
        /// localized "$tool_cart" rather than the raw key, which would never match.</summary>
        private static int CartMarkers()
        {
            int count = 0;
            string wanted = Localization.instance.Localize("$tool_cart");
            // Counts only pins whose name equals the localized cart name; null pins are skipped.
            foreach (Minimap.PinData pin in MapMarkers.Shown)
                if (pin != null && pin.m_name == wanted) count++;
            return count;
        }

        private static IEnumerator OpenMapFor(float seconds)
        {
            // Opens the large map and waits so its markers can be built before they are counted.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new UnityEngine.WaitForSeconds(seconds);
        }

        /// <summary>
        /// Ships and portals on the map stays on for both readings, so only the cart setting
        /// differs between them.
        /// </summary>
        private static IEnumerator CartPins(TestPilot.Check c)
        {
            GameObject cart = PilotKit.Spawn("Cart", PilotKit.Ahead(6f, 0f));
            if (!c.Expect(cart != null, "no cart")) yield break;

            PilotKit.Cfg("1 - Quality of Life", "Ships and portals on the map", true);
            PilotKit.Cfg("1 - Quality of Life", "Carts on the map", false);
            yield return new UnityEngine.WaitForSeconds(1f);
            yield return OpenMapFor(7f);
            int off = CartMarkers();
            c.Put("markers_total_carts_off", MapMarkers.Shown.Count);
            c.Put("cart_markers_with_setting_off", off);

            // The map goes back to small before the setting changes, then 6 s pass before it is
            // opened again.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            PilotKit.Cfg("1 - Quality of Life", "Carts on the map", true);
            yield return new UnityEngine.WaitForSeconds(6f);
            yield return OpenMapFor(7f);
            int on = CartMarkers();
            c.Put("markers_total_carts_on", MapMarkers.Shown.Count);
            c.Put("cart_markers_with_setting_on", on);
            // The screenshot is taken before the asserts, so it is kept whatever they find.
            yield return Snap("cart_markers");

            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            c.Expect(off == 0, "carts showed with Carts on the map off");
            c.Expect(on >= 1, "no cart marker with Carts on the map on");
            PilotKit.Remove(cart);
        }

        /// <summary>
        /// Writes 40% of each wall's m_health into its ZDO; walls that are null or have no valid
        /// view are skipped.
        /// </summary>
        private static void Hurt(List<WearNTear> walls)
        {
            foreach (WearNTear wall in walls)
            {
                ZNetView view = wall != null ? wall.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_health, wall.m_health * 0.4f);
            }
        }

        /// <summary>
        /// Counts the walls that AreaRepairPatches.Damaged reports as damaged.
        /// </summary>
        private static int Count(List<WearNTear> walls)
        {
            int damaged = 0;
            foreach (WearNTear wall in walls) if (AreaRepairPatches.Damaged(wall)) damaged++;
            return damaged;
        }

        private static IEnumerator Snap(string name)
        {
            // Waits for the end of the frame so the whole frame is drawn before capture.
            yield return new WaitForEndOfFrame();
            // The folder sits two levels above the output folder, in shots/better1117, and is
            // created if missing.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(dir);
            // ScreenCapture is looked up by reflection; if the type or method is not found the
            // chain yields null and nothing is captured.
            System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
                ?.GetMethod("CaptureScreenshot", new[] { typeof(string) })
                ?.Invoke(null, new object[] { Path.Combine(dir, name + ".png") });
            // A real-time wait that still passes when the game's time scale is changed.
            yield return new WaitForSecondsRealtime(0.8f);
        }
    }
}
