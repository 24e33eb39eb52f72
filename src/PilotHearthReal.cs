/*
 * Runs two in-game check suites for the rune hearth piece. They are stored by name in
 * TestPilot.Suites and run as coroutines that yield waits and report through a TestPilot.Check.
 * The "hearthreal" check empties the bag, makes the piece unknown and spawns a stonecutter and a
 * chest. It then waits for the hearth to be learned, reads the HUD's cost rows, and places a free
 * copy and then a paid one, comparing bag and chest counts after each. The "hearthfloor" check
 * builds a roofed wooden room on reset ground and places a paid hearth on its floor. Private
 * fields of Player and RuneHearth are read and reset through Harmony's Traverse and AccessTools,
 * so the helpers depend on those field names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// MP_RuneHearth through the real build-menu route: learning, the menu's cost display, the ghost
// and TryPlacePiece, first as the free copy and then as a paid one.
internal static class PilotHearthReal
{
    /// <summary>
    /// Key and run name for the main suite; Register and Suite both use it, while the floor suite's
    /// name is written out as a literal.
    /// </summary>
    private const string S = "hearthreal";

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
        TestPilot.Suites["hearthfloor"] = FloorSuite;
    }

    // Puts the player on a wood floor in a room with a roof and checks where the hearth ends up.
    private static IEnumerator FloorSuite(TestPilot t)
    {
        yield return t.Run("hearthfloor", "hearth on a wood floor inside a roofed room", Floor, 180f);
    }

    /// <summary>
    /// Returns null without adding anything when the prefab is not found, so made holds only real
    /// instances. The caller later removes everything in made. SetCreator is skipped for objects
    /// without a Piece.
    /// </summary>
    private static GameObject Build(string prefab, Vector3 at, Quaternion turn, long me, List<GameObject> made)
    {
        GameObject pf = PilotKit.Prefab(prefab);
        if (pf == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(pf, at, turn);
        go.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        made.Add(go);
        return go;
    }

    private static float Top(GameObject go)
    {
        float t = float.MinValue;
        // Highest top edge over the solid (non-trigger) colliders. Example: a tile whose collider
        // spans y 10.4 to 10.6 gives 10.6. With no solid collider the result stays float.MinValue.
        foreach (Collider c in go.GetComponentsInChildren<Collider>()) if (!c.isTrigger) t = Mathf.Max(t, c.bounds.max.y);
        return t;
    }

    private static string BuiltFor(long me)
    {
        // Built is a private static map on RuneHearth from player ID to ZDOIDs. The string lists
        // each id with its ZDO position, or "gone" when ZDOMan no longer has it, and is used only
        // for logging.
        Dictionary<long, List<ZDOID>> all = Traverse.Create(typeof(RuneHearth)).Field("Built").GetValue<Dictionary<long, List<ZDOID>>>();
        List<ZDOID> mine;
        if (all == null || !all.TryGetValue(me, out mine)) return "none";
        return string.Join(" ", mine.Select(id => id.ToString() + "@" + (ZDOMan.instance.GetZDO(id) != null ? ZDOMan.instance.GetZDO(id).GetPosition().ToString() : "gone")).ToArray());
    }

    private static IEnumerator Floor(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // ToggleNoPlacementCost flips the setting, so it is only called when the cheat is on. This
        // way requirements and resource use apply as they would in normal play.
        if (me.NoCostCheat()) { me.ToggleNoPlacementCost(); }

        // The hearth must be able to stand on a wood floor, but not in water.
        Piece hearth = PilotKit.Prefab("MP_RuneHearth").GetComponent<Piece>();
        // Logs every placement flag so that a failing expectation below shows which flag blocked
        // the floor.
        c.Put("flags", "groundOnly " + hearth.m_groundOnly + " groundPiece " + hearth.m_groundPiece + " notOnFloor " + hearth.m_notOnFloor + " notOnWood " + hearth.m_notOnWood + " noInWater " + hearth.m_noInWater + " biome " + hearth.m_onlyInBiome + " dungeons " + hearth.m_allowedInDungeons);
        c.Expect(!hearth.m_groundOnly && !hearth.m_groundPiece && !hearth.m_notOnFloor && !hearth.m_notOnWood, "the hearth may stand on floors and wood");
        c.Expect(hearth.m_noInWater, "the hearth is still kept out of water");

        // OpenLand hands back the start position unchanged when it finds no spot, so the room may
        // then be built where the player already stood.
        Vector3 spot = PilotHearthReal.OpenLand(me.transform.position);
        yield return PilotDev5.TeleportNear(spot, c, 0f);

        // Leaves only ring items in the bag, then gives a ring, the hammer and materials. The main
        // suite gives two cores and keeps two in a chest; with no chest here, the bag gets four.
        PilotRings.ClearHearths(me);
        PilotKit.ClearBagBut(i => LanternRing.IsRing(i));
        PilotRings.EnsureRing(me, -1);
        ItemDrop.ItemData hammer = PilotKit.Give("Hammer", 1, 1);
        ((Humanoid)me).EquipItem(hammer, true);
        PilotKit.Give("Stone", 30, 1);
        PilotKit.Give("SurtlingCore", 4, 1);
        PilotKit.Give("Crystal", 4, 1);
        PilotKit.Give("Iron", 6, 1);

        long id = me.GetPlayerID();
        List<GameObject> built = new List<GameObject>();
        // The room is centred 3 m ahead of the player.
        Vector3 centre = me.transform.position + me.transform.forward * 3f;
        // Logs the largest gap between actual and generated ground before and after resetting a 9
        // m area, so that earlier terrain edits under the room show up.
        c.Put("ground_above_world_before", PilotKit.F(PilotHearthReal.GroundAbove(centre, 5f)));
        c.Put("ground_reset", PilotKit.ResetGround(centre, 9f));
        yield return PilotKit.GroundRebuilt();
        c.Put("ground_above_world_reset", PilotKit.F(PilotHearthReal.GroundAbove(centre, 5f)));

        // The floor is held 0.6 m above the highest ground under the room.
        float near = float.MinValue;
        // Samples generated height on an 11 by 11 grid at 1 m steps around the centre and keeps
        // the maximum. Example: a highest sample of 42.0 puts the floor at 42.6, so no tile is
        // sunk into a rise.
        for (int x = -5; x <= 5; x++)
            for (int z = -5; z <= 5; z++)
                near = Mathf.Max(near, WorldGenerator.instance.GetHeight(centre.x + x, centre.z + z));
        float floorAt = near + 0.6f;
        for (int x = 0; x < 4; x++)
            for (int z = 0; z < 4; z++)
            {
                // Offsets -3, -1, 1 and 3 m give a 4 by 4 grid of tiles around the centre. A
                // second identical layer 4.2 m higher forms the ceiling.
                PilotHearthReal.Build("wood_floor", new Vector3(centre.x - 3f + 2f * x, floorAt, centre.z - 3f + 2f * z), Quaternion.identity, id, built);
                PilotHearthReal.Build("wood_floor", new Vector3(centre.x - 3f + 2f * x, floorAt + 4.2f, centre.z - 3f + 2f * z), Quaternion.identity, id, built);
            }
        // Four walls up to a ceiling.
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 2; y++)
            {
                // Two rows of walls at 1 m and 3 m above the floor, placed along the four edges at
                // ±4 m. The walls on the x edges are turned 90°.
                float wy = floorAt + 1f + 2f * y;
                float offset = -3f + 2f * x;
                PilotHearthReal.Build("woodwall", new Vector3(centre.x + offset, wy, centre.z - 4f), Quaternion.identity, id, built);
                PilotHearthReal.Build("woodwall", new Vector3(centre.x + offset, wy, centre.z + 4f), Quaternion.identity, id, built);
                PilotHearthReal.Build("woodwall", new Vector3(centre.x - 4f, wy, centre.z + offset), Quaternion.Euler(0f, 90f, 0f), id, built);
                PilotHearthReal.Build("woodwall", new Vector3(centre.x + 4f, wy, centre.z + offset), Quaternion.Euler(0f, 90f, 0f), id, built);
            }
        // The y term cancels centre.y, so the stonecutter stands at height near, 7 m east of the
        // centre and outside the room.
        PilotHearthReal.Build("piece_stonecutter", centre + new Vector3(7f, 0f, 0f) + Vector3.up * (near - centre.y), Quaternion.identity, id, built);
        c.Put("pieces", built.Count);
        yield return new WaitForSeconds(3f);

        // Only tiles within 0.1 m of floorAt count, which leaves out the ceiling layer at +4.2.
        // StartsWith matches names that carry a suffix. With no matching tile, top is NaN.
        float top = built.Where(g => g != null && g.name.StartsWith("wood_floor") && Mathf.Abs(g.transform.position.y - floorAt) < 0.1f).Select(Top).DefaultIfEmpty(float.NaN).Max();
        c.Put("floor_top", top);

        // Stand inside the room, facing the far corner.
        me.TeleportTo(new Vector3(centre.x - 2.5f, top + 0.3f, centre.z - 2.5f), Quaternion.LookRotation(new Vector3(1f, 0f, 1f)), false);
        yield return new WaitForSeconds(3f);
        // The player may be at most 0.3 m below the floor top; a lower y means they fell through
        // or landed beside the room.
        c.Put("stood", me.transform.position);
        c.Expect(me.transform.position.y > top - 0.3f, "the player stands on the wood floor");

        // Resets RuneHearth's latch fields before the affordability check, so earlier state from
        // the mod does not carry into this placement.
        PilotHearthReal.Reask();
        c.Expect(me.HaveRequirements(hearth, Player.RequirementMode.CanBuild), "the hearth is affordable");
        c.Expect(me.SetSelectedPiece(hearth), "the hearth is selected in the hammer");
        yield return new WaitForSeconds(1f);

        // Each tilt is set as the look pitch while aiming diagonally at the far corner. Each one
        // waits up to 15 frames for a valid ghost and logs "tilt:status", stopping at the first
        // valid one.
        float[] tilts = new float[] { 20f, 25f, 30f, 35f, 15f, 40f, 45f, 12f };
        List<string> tried = new List<string>();
        foreach (float tilt in tilts)
        {
            PilotKit.Aim(new Vector3(1f, 0f, 1f));
            Traverse.Create(me).Field("m_lookPitch").SetValue(tilt);
            for (int i = 0; i < 15 && !PilotHearthReal.GhostValid(me); i++) yield return null;
            tried.Add(tilt + ":" + PilotHearthReal.Status(me));
            if (PilotHearthReal.GhostValid(me)) break;
        }
        c.Put("tried", string.Join(" ", tried.ToArray()));
        c.Expect(PilotHearthReal.GhostValid(me), "the ghost is valid on the wood floor inside the room");

        // Snapshot of all hearths, so Newest can pick out the one this placement creates.
        HashSet<RuneHearthLook> before = new HashSet<RuneHearthLook>(RuneHearthLook.All);
        c.Put("built_before", PilotHearthReal.BuiltFor(id));
        // Built is logged right before and right after placement, and again after the wait, to
        // show when the new ZDO is registered.
        bool placed = PilotHearthReal.PlaceLikeTheHammer(me, hearth);
        c.Put("built_placed", PilotHearthReal.BuiltFor(id));
        yield return new WaitForSeconds(2f);

        Piece made = PilotHearthReal.Newest(id, before);
        c.Put("built_after", PilotHearthReal.BuiltFor(id));
        c.Put("placed", placed);
        c.Put("hearths_mine", RuneHearthLook.All.Count(h => h != null && h.Creator == id));
        c.Put("hearths_all", RuneHearthLook.All.Count(h => h != null));
        c.Put("told", Traverse.Create(typeof(RuneHearth)).Field("_told").GetValue());
        // Counts item drops within 8 m of the centre, which would show resources dropped by a
        // failed or broken placement.
        c.Put("drops_near", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => Vector3.Distance(d.transform.position, centre) < 8f));
        c.Expect(placed && made != null, "the hearth is placed on the floor");
        if (made != null)
        {
            float rested = made.transform.position.y;
            c.Put("hearth_y", rested);
            c.Put("terrain_y", WorldGenerator.instance.GetHeight(made.transform.position.x, made.transform.position.z));
            // Lowest bottom edge of the enabled solid colliders, or NaN with none. A NaN bottom
            // makes the flat-on-floor expectation fail, because any comparison with NaN is false.
            float bottom = made.GetComponentsInChildren<Collider>().Where(b => b.enabled && !b.isTrigger).Select(b => b.bounds.min.y).DefaultIfEmpty(float.NaN).Min();
            c.Put("hearth_bottom", bottom);
            // Both the pivot height and the collider bottom must lie within 0.3 m of the floor
            // top.
            c.Expect(Mathf.Abs(rested - top) < 0.3f && Mathf.Abs(bottom - top) < 0.3f, "the hearth sits flat on the floor top");
            c.Expect(Vector3.Angle(made.transform.up, Vector3.up) < 1f, "the hearth stands upright");
            c.Expect(made.GetComponentsInChildren<Collider>().Any(b => b.enabled && !b.isTrigger), "the hearth keeps a solid collider");
            // Inside the room: under our roof.
            c.Expect(Mathf.Abs(made.transform.position.x - centre.x) < 4f && Mathf.Abs(made.transform.position.z - centre.z) < 4f, "the hearth is inside the room");
            // The ceiling tiles sit about 4 m above the hearth, so a 5 m ray starting 3 m up
            // should hit them.
            Vector3 under = made.transform.position + Vector3.up * 3f;
            c.Expect(Physics.Raycast(under, Vector3.up, 5f), "there is a roof over it");
            // A lower pitch of 10 frames the room for the screenshot.
            Traverse.Create(me).Field("m_lookPitch").SetValue(10f);
            yield return new WaitForSeconds(1.5f);
            yield return PilotHearthReal.Screen("hearthfloor-room", c);
            yield return new WaitForSeconds(8f);
            // A destroyed object compares equal to null in Unity, and a ZNetView that is no longer
            // valid also fails, so both a removed and an unregistered hearth are caught.
            c.Expect(made != null && made.GetComponent<ZNetView>() != null && made.GetComponent<ZNetView>().IsValid(), "the hearth still stands a few seconds later");
            if (made != null) PilotKit.Remove(made.gameObject);
        }

        // Logs the material counts left after the paid placement, then removes every piece the
        // room was built from.
        c.Put("bag_after", PilotHearthReal.Bag(me));
        foreach (GameObject g in built) PilotKit.Remove(g);
    }

    private static IEnumerator Suite(TestPilot t)
    {
        yield return t.Run(S, "free hearth through the real build menu and placement", Check, 180f);
    }

    /// <summary>
    /// Item name tokens for the four materials; their order is the order of the counts in Bag.
    /// </summary>
    private static readonly string[] Mats = new[] { "$item_stone", "$item_surtlingcore", "$item_crystal", "$item_iron" };

    private static string Bag(Player p)
    {
        Inventory inv = p.GetInventory();
        // Comma-separated counts in the order of Mats, for example "0,0,0,0" for an empty bag.
        return string.Join(",", Mats.Select(m => inv.CountItems(m, -1, true).ToString()).ToArray());
    }

    private static int BagTotal(Player p)
    {
        Inventory inv = p.GetInventory();
        return Mats.Sum(m => inv.CountItems(m, -1, true));
    }

    /// <summary>
    /// Samples (2·half+1)² points at 1 m steps and returns the signed difference, actual minus
    /// generated ground, with the largest magnitude. Example: half 5 gives 121 samples. The result
    /// is 0 when no point differs.
    /// </summary>
    private static float GroundAbove(Vector3 at, float half)
    {
        float biggest = 0f;
        for (float x = -half; x <= half; x++)
            for (float z = -half; z <= half; z++)
            {
                Vector3 p = at + new Vector3(x, 0f, z);
                float gap = ZoneSystem.instance.GetGroundHeight(p) - WorldGenerator.instance.GetHeight(p.x, p.z);
                if (Mathf.Abs(gap) > Mathf.Abs(biggest)) biggest = gap;
            }
        return biggest;
    }

    /// <summary>
    /// One diagnostic line: placement status, the latch fields as seconds since they were set,
    /// whether a free copy is owed, ring state, the count of own standing hearths and the Built
    /// list.
    /// </summary>
    private static string Why(Player p)
    {
        Traverse told = Traverse.Create(typeof(RuneHearth));
        return "status " + PilotHearthReal.Status(p)
            + " told " + told.Field("_told").GetValue() + " told " + PilotKit.F(Time.time - told.Field("_toldAt").GetValue<float>()) + " s ago"
            + ", asked " + PilotKit.F(Time.time - told.Field("_askedAt").GetValue<float>()) + " s ago"
            + ", owed " + RuneHearthFree.Owed(p) + ", ring " + LanternRing.HasRing(p)
            + ", mine standing " + RuneHearthLook.All.Count(h => h != null && h.Creator == p.GetPlayerID())
            + ", built " + PilotHearthReal.BuiltFor(p.GetPlayerID());
    }

    /// <summary>
    /// Reads the private m_placementStatus field and turns it into text, which GhostValid compares
    /// with "Valid".
    /// </summary>
    private static string Status(Player p) => Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());

    private static bool GhostValid(Player p)
    {
        GameObject ghost = Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
        // Valid only when a ghost exists and its status text is exactly "Valid".
        return ghost != null && Status(p) == "Valid";
    }

    private static bool Listed(Player p, Piece piece)
    {
        // True only when the player's current piece table holds the piece.
        PieceTable table = Traverse.Create(p).Field("m_buildPieces").GetValue<PieceTable>();
        return table != null && table.GetPieceIndex(piece, out _, out _);
    }

    /// <summary>
    /// Removes three materials from known materials and the piece from known recipes. Each removal
    /// has its own try, so one failing does not stop the rest. Stone stays known. The list refresh
    /// at the end drops the piece from the menu.
    /// </summary>
    private static void Forget(Player p, Piece piece)
    {
        try { Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>()?.Remove("$item_crystal"); } catch { }
        try { Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>()?.Remove("$item_iron"); } catch { }
        try { Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>()?.Remove("$item_surtlingcore"); } catch { }
        try { Traverse.Create(p).Field("m_knownRecipes").GetValue<HashSet<string>>()?.Remove(piece.m_name); } catch { }
        try { AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null); } catch { }
    }

    // Put the told-latch back to how the mod first found it.
    private static void Reask()
    {
        Traverse told = Traverse.Create(typeof(RuneHearth));
        // The time fields are set 100 s before time zero, so Why reports them as at least that
        // long ago.
        told.Field("_told").SetValue(-1);
        told.Field("_toldAt").SetValue(-100f);
        told.Field("_askedAt").SetValue(-100f);
    }

    // Turns a quarter at a time and tries a few pitches until the ghost is valid.
    private static IEnumerator AimForValid(Player p, TestPilot.Check c, string label)
    {
        // Up to four quarter turns with seven pitches each, and up to 15 frames per pitch. Only
        // failed tries go into "tried". On success, "look_" records turn and pitch; for example,
        // valid on the second turn at pitch 8 gives "90/8".
        float[] pitches = new float[] { 12f, 8f, 16f, 20f, 25f, 5f, 30f };
        List<string> tried = new List<string>();
        for (int turn = 0; turn < 4 && !GhostValid(p); turn++)
        {
            PilotKit.Aim(Quaternion.Euler(0f, 90f * turn, 0f) * Vector3.forward);
            foreach (float pitch in pitches)
            {
                Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
                for (int i = 0; i < 15 && !GhostValid(p); i++) yield return null;
                if (GhostValid(p)) { c.Put("look_" + label, turn * 90 + "/" + pitch); break; }
                tried.Add(turn * 90 + "/" + pitch + ":" + Status(p));
            }
        }
        c.Put("tried_" + label, string.Join(" ", tried.ToArray()));
        c.Put("ghost_" + label, Status(p));
    }

    // The same shape as the hammer's own placement. Settled runs even when TryPlacePiece throws.
    private static bool PlaceLikeTheHammer(Player p, Piece piece)
    {
        bool placed = false;
        try
        {
            // TryPlacePiece runs only when the requirements pass. Resources are consumed only
            // after a successful placement and only while the piece's free-build global key is not
            // set.
            if (p.HaveRequirements(piece, Player.RequirementMode.CanBuild) && p.TryPlacePiece(piece))
            {
                placed = true;
                if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                {
                    p.ConsumeResources(piece.m_resources, 0);
                }
            }
        }
        finally
        {
            AccessTools.Method(typeof(RuneHearthFree), "Settled").Invoke(null, null);
        }
        return placed;
    }

    /// <summary>
    /// First hearth not in the snapshot whose creator is the given player, or null. If several new
    /// ones exist, the order of RuneHearthLook.All decides which is returned.
    /// </summary>
    private static Piece Newest(long me, HashSet<RuneHearthLook> before) =>
        RuneHearthLook.All.Where(h => h != null && !before.Contains(h) && h.Creator == me)
            .Select(h => h.GetComponent<Piece>()).FirstOrDefault();

    private static IEnumerator Screen(string name, TestPilot.Check c)
    {
        // The capture waits for the end of the frame. ScreenCapture is looked up by name, and a
        // missing type or method is skipped through ?.; the later File.Exists check then logs
        // "(not written)".
        yield return new WaitForEndOfFrame();
        string path = System.IO.Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
        Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { path });
        yield return new WaitForSecondsRealtime(2f);
        c.Put("screen_" + name, System.IO.File.Exists(path) ? path : "(not written)");
    }

    // A flat Meadows spot 90-220 m away, well above the water line.
    private static Vector3 OpenLand(Vector3 near)
    {
        WorldGenerator world = WorldGenerator.instance;
        // Falls back to a water level of 30 when there is no ZoneSystem.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Up to 3000 random picks at a random bearing. A spot is kept only if it is Meadows, its
        // ground is at least 3 m above water, and all eight points 10 m away at 45° steps lie
        // within 1.5 m of it.
        for (int tries = 0; tries < 3000; tries++)
        {
            Vector3 spot = near + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(90f, 220f);
            if (world.GetBiome(spot) != Heightmap.Biome.Meadows) continue;
            float ground = world.GetHeight(spot.x, spot.z);
            if (ground < water + 3f) continue;
            bool flat = true;
            for (int ring = 0; ring < 8 && flat; ring++)
            {
                Vector3 edge = spot + Quaternion.Euler(0f, ring * 45f, 0f) * Vector3.forward * 10f;
                flat = Mathf.Abs(world.GetHeight(edge.x, edge.z) - ground) < 1.5f;
            }
            if (!flat) continue;
            spot.y = ground;
            return spot;
        }
        return near;
    }

    private static IEnumerator Check(TestPilot.Check c)
    {
        Player me = PilotKit.Me;

        Vector3 spot = OpenLand(me.transform.position);
        c.Put("spot", spot);
        yield return PilotDev5.TeleportNear(spot, c, 0f);
        c.Put("stood", me.transform.position);
        // The ring feature must be on, because learning and the free copy below depend on it.
        c.Expect(LanternRing.On, "Lantern Ring is on");
        if (me.NoCostCheat()) { me.ToggleNoPlacementCost(); }

        PilotRings.ClearHearths(me);
        // This entry is cleared before the run expects RuneHearthFree.Owed to be true at the
        // stonecutter.
        me.m_customData.Remove("MP_RH_FirstFree");
        PilotKit.ClearBagBut(i => LanternRing.IsRing(i));

        // The ring and the hammer, and nothing else in the bag.
        PilotRings.EnsureRing(me, -1);
        ItemDrop.ItemData hammer = PilotKit.Give("Hammer", 1, 1);
        ((Humanoid)me).EquipItem(hammer, true);

        Piece hearth = PilotKit.Prefab("MP_RuneHearth").GetComponent<Piece>();
        // After Forget, the hearth must be unknown, absent from the menu and not buildable, so
        // that the learning below starts from scratch.
        Forget(me, hearth);
        c.Expect(!me.IsRecipeKnown(hearth.m_name), "the hearth starts unknown");
        c.Expect(!Listed(me, hearth), "the hearth starts out of the menu");
        c.Expect(!me.HaveRequirements(hearth, Player.RequirementMode.CanBuild), "no stonecutter yet, so it cannot be built");

        PilotKit.Aim(Vector3.forward);
        Vector3 here = me.transform.position;
        // Resets the ground within 9 m and logs the gap before and after, as in the floor suite.
        c.Put("ground_above_world_before", PilotKit.F(GroundAbove(here, 6f)));
        c.Put("ground_reset", PilotKit.ResetGround(here, 9f));
        yield return PilotKit.GroundRebuilt();
        c.Put("ground_above_world_reset", PilotKit.F(GroundAbove(here, 6f)));

        // A stonecutter in reach and a chest holding two surtling cores.
        GameObject cutter = PilotKit.Spawn("piece_stonecutter", here - Vector3.forward * 4f + Vector3.right * 3f, 1);
        GameObject chestObject = PilotKit.Spawn("piece_chest_wood", here - Vector3.forward * 3f - Vector3.right * 3f, 1);
        yield return new WaitForSeconds(2f);

        Container chest = chestObject != null ? chestObject.GetComponent<Container>() : null;
        chestObject?.GetComponent<Piece>()?.SetCreator(me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        c.Expect(cutter != null && chest != null, "stonecutter and chest are spawned");
        // Two cores go into the chest; the paid copy later must take exactly these.
        chest?.GetInventory().AddItem("SurtlingCore", 2, 1, 0, 0L, "", false, false);
        yield return new WaitForSeconds(2f);

        c.Put("chest_start", chest != null ? chest.GetInventory().CountItems("$item_surtlingcore", -1, true) : -1);
        c.Expect(CraftingStation.HaveBuildStationInRange("$piece_stonecutter", me.transform.position) != null, "the stonecutter is in range");
        c.Expect(RuneHearthFree.Owed(me), "the first one is owed");

        // Polls for up to 40 × 0.25 s = 10 s. Nothing here teaches the recipe, so learning must
        // come from ring and stonecutter alone.
        for (int attempt = 0; attempt < 40 && !me.IsRecipeKnown(hearth.m_name); attempt++)
            yield return new WaitForSeconds(0.25f);

        c.Expect(me.IsRecipeKnown(hearth.m_name), "the hearth is learned with ring and stonecutter only");
        c.Expect(Listed(me, hearth), "the hearth is in the hammer menu");
        c.Put("category", hearth.m_category);
        c.Expect(hearth.m_category == Piece.PieceCategory.Misc, "the hearth is in Misc");
        // All three modes must pass with an empty bag while the free copy is owed.
        foreach (Player.RequirementMode mode in new[] { Player.RequirementMode.IsKnown, Player.RequirementMode.CanAlmostBuild, Player.RequirementMode.CanBuild })
            c.Expect(me.HaveRequirements(hearth, mode), "HaveRequirements " + mode + " passes with an empty bag");
        c.Put("bag_before", Bag(me));
        c.Expect(BagTotal(me) == 0, "the bag holds no materials");
        c.Expect(me.SetSelectedPiece(hearth), "the hearth is selected through the build menu");
        yield return null;

        c.Expect(RuneHearth.IsHearth(me.GetSelectedPiece()), "the selected piece is the hearth");
        Hud.instance.TogglePieceSelection();
        yield return new WaitForSeconds(1.5f);

        // The menu's cost display for the free copy.
        AccessTools.Method(typeof(Hud), "SetupPieceInfo").Invoke(Hud.instance, new object[] { hearth });
        int stationSlot = hearth.m_craftingStation != null && hearth.m_resources != null ? hearth.m_resources.Length : -1;
        bool costShown = Hud.instance.m_requirementItems.Select((g, i) => i == stationSlot || g == null || !g.activeSelf).All(ok => ok);
        c.Expect(costShown, "the build menu shows no cost for the free hearth");
        // The station row is left out of costShown and checked on its own for being active.
        if (stationSlot >= 0 && stationSlot < Hud.instance.m_requirementItems.Length)
        {
            GameObject slot = Hud.instance.m_requirementItems[stationSlot];
            c.Put("station_shown", slot != null && slot.activeSelf);
            c.Expect(slot != null && slot.activeSelf, "the free hearth no longer shows the Stonecutter it needs");
        }
        c.Put("info", Hud.instance.m_pieceDescription != null ? Hud.instance.m_pieceDescription.text : "");
        yield return Screen("hearthreal-menu", c);

        // Closes the selection panel that was opened above before aiming the ghost.
        Hud.instance.TogglePieceSelection();
        yield return new WaitForSeconds(1f);
        yield return AimForValid(me, c, "first");
        c.Expect(GhostValid(me), "the ghost is valid, not red, with an empty bag");
        yield return Screen("hearthreal-ghost", c);

        // The free one.
        HashSet<RuneHearthLook> before = new HashSet<RuneHearthLook>(RuneHearthLook.All);
        // Why is logged around placement to capture the latch and Built state on both sides.
        c.Put("before_first", Why(me));
        bool placed = PlaceLikeTheHammer(me, hearth);
        c.Put("after_first", Why(me));
        yield return new WaitForSeconds(1.5f);

        Piece first = Newest(me.GetPlayerID(), before);
        c.Expect(placed && first != null, "the first hearth is placed through TryPlacePiece");
        c.Put("bag_after_first", Bag(me));
        c.Put("chest_after_first", chest != null ? chest.GetInventory().CountItems("$item_surtlingcore", -1, true) : -1);
        // The free copy must leave the bag empty and the chest still holding its 2 cores.
        c.Expect(BagTotal(me) == 0, "nothing came into or out of the bag");
        c.Expect(chest != null && chest.GetInventory().CountItems("$item_surtlingcore", -1, true) == 2, "the chest still holds 2 surtling cores");
        c.Expect(!RuneHearthFree.Owed(me), "the free one is used up");
        c.Expect(RuneHearthFree.IsFreeCopy(first), "the first hearth is marked free");
        if (first != null)
        {
            Vector3 at = first.transform.position;
            // Drops within 6 m are counted before and after DropResources(null); equal counts mean
            // the free copy refunds nothing.
            int dropsBefore = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => Vector3.Distance(d.transform.position, at) < 6f);
            first.DropResources(null);
            yield return new WaitForSeconds(1f);
            int dropsAfter = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => Vector3.Distance(d.transform.position, at) < 6f);
            c.Expect(dropsAfter == dropsBefore, "the free one refunds nothing");
            PilotKit.Remove(first.gameObject);
        }
        yield return new WaitForSeconds(2f);

        // The paid one: the full recipe in the bag, the cores from the chest.
        Reask();
        // With the free copy used, an empty bag must no longer be enough.
        c.Expect(!me.HaveRequirements(hearth, Player.RequirementMode.CanBuild), "the second hearth cannot be built from an empty bag");
        // The bag gets two cores; the test expects the remaining cores to come from the 2 in the
        // chest.
        PilotKit.Give("Stone", 30, 1);
        PilotKit.Give("SurtlingCore", 2, 1);
        PilotKit.Give("Crystal", 4, 1);
        PilotKit.Give("Iron", 6, 1);
        c.Put("chest_before_second", chest != null ? chest.GetInventory().CountItems("$item_surtlingcore", -1, true) : -1);
        c.Expect(me.HaveRequirements(hearth, Player.RequirementMode.CanBuild), "the second hearth is affordable with 2 surtling in the chest");
        yield return new WaitForSeconds(5f);
        yield return AimForValid(me, c, "second");

        // New snapshot so Newest finds only the second hearth.
        before = new HashSet<RuneHearthLook>(RuneHearthLook.All);
        placed = PlaceLikeTheHammer(me, hearth);
        yield return new WaitForSeconds(1.5f);

        Piece second = Newest(me.GetPlayerID(), before);
        c.Expect(placed && second != null, "the second hearth is placed");
        c.Put("bag_after_second", Bag(me));
        c.Put("chest_after_second", chest != null ? chest.GetInventory().CountItems("$item_surtlingcore", -1, true) : -1);
        // Both the bag and the chest must end at zero, so every item given was used.
        c.Expect(BagTotal(me) == 0, "the second one took the full recipe from the bag");
        c.Expect(chest != null && chest.GetInventory().CountItems("$item_surtlingcore", -1, true) == 0, "the second one took the 2 surtling cores from the chest");
        c.Expect(!RuneHearthFree.IsFreeCopy(second), "the second hearth is not marked free");
        // Removes the second hearth, the chest and the stonecutter.
        if (second != null) PilotKit.Remove(second.gameObject);
        PilotKit.Remove(chestObject);
        PilotKit.Remove(cutter);
    }
}
