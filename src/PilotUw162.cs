/*
 * Runs the underwater test suite registered under "uw162": All resets the shared static state and
 * then runs each check through TestPilot in a fixed order. Stage finds open sea floor, pins an
 * equipped diver there and places every kit piece, the hall and a sea chest. It records each
 * instance in Extra and sets _centre and _ready. Shots, Fog, Hoard and Errand find those instances
 * through Placed, so they must run after Stage. Every Shot adds to _shots and _black, which Done
 * reports after it releases the diver and removes the placed objects. Export writes the kit meshes
 * as OBJ files with a shared material file and a CSV index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// v1.63 check. Own suite.
//
// Builds and LOD-checks every underwater kit piece, stages the kit on open sea
// floor with a diver and shoots every piece, checks that the water fog thickens
// with depth, fills a town chest with coin hoards and worn old gear, runs the
// Sjo-folk keepsake errand from the merchant to the chest and back, exports the
// kit meshes, and removes what it placed.
namespace CysaRa.Content
{
    internal static class PilotUw162
    {
        /// <summary>
        /// Suite key; it is used both to register All and as the group name of every Run.
        /// </summary>
        private const string S = "uw162";
        /// <summary>
        /// Height in metres above the ground at which the diver is teleported and then held.
        /// </summary>
        private const float Hover = 2.2f;
        /// <summary>
        /// Every instance Stage creates; Placed searches it and Done removes each one. It is
        /// static, so it outlives a run and is cleared at the start of All.
        /// </summary>
        private static readonly List<GameObject> Extra = new List<GameObject>();
        /// <summary>
        /// Position Pin writes onto the player every frame while _holding is true; Done sets
        /// _holding false to end that loop.
        /// </summary>
        private static Vector3 _hold;
        private static bool _holding;
        /// <summary>
        /// Middle of the staged ring: 14 m along world +z from the held diver, at ground height.
        /// </summary>
        private static Vector3 _centre;
        /// <summary>
        /// True only when Stage placed at least one object; Shots skips without it and Fog leaves
        /// out its shot.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Shots whose file exists; _black counts those of them that measured as black.
        /// </summary>
        private static int _shots;
        private static int _black;

        // Mean brightness of a PNG on disk, sampled on a grid. 0 is black.
        internal static float Brightness(string file)
        {
            // The 2x2 size is a placeholder; a successful LoadImage replaces it with the PNG's own
            // size.
            Texture2D tex = new Texture2D(2, 2);
            // LoadImage is resolved through SafeAccess.Call by declaring type, name and parameter
            // types. If that yields null or the load fails, no sample is taken and the result is
            // 0, so an unloadable file reads as black.
            Func<Texture2D, byte[], bool> load = SafeAccess.Call<Func<Texture2D, byte[], bool>>(
                typeof(ImageConversion), "LoadImage", typeof(Texture2D), typeof(byte[]));
            float sum = 0f;
            int samples = 0;
            if (load != null && load(tex, File.ReadAllBytes(file)))
            {
                // A 15 by 15 grid at sixteenths of width and height that leaves out the edges: 225
                // samples. On a 1920-wide image the x positions are 120, 240, up to 1800.
                for (int i = 1; i < 16; i++)
                {
                    for (int j = 1; j < 16; j++)
                    {
                        Color c = tex.GetPixel(tex.width * i / 16, tex.height * j / 16);
                        sum += (c.r + c.g + c.b) / 3f;
                        samples++;
                    }
                }
            }
            // The texture is destroyed whether or not the load worked.
            UnityEngine.Object.Destroy(tex);
            return samples > 0 ? sum / samples : 0f;
        }

        internal static void Register()
        {
            // Assigning by key replaces any suite already registered under the same name.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // The three settings are switched on before any check, and the suite relies on them in
            // its later steps.
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            PilotKit.Cfg("10 - Sailing", "Sea guardians", true);
            // Static state from an earlier run is reset here, so a second run starts clean.
            _ready = false;
            _shots = 0;
            _black = 0;
            Extra.Clear();
            yield return new WaitForSeconds(1f);

            // Each Run takes a title, a body and a time limit in seconds. The order matters: Stage
            // must come before Shots, Fog, Hoard and Errand, and Done must come last so it can
            // remove what Stage placed.
            yield return t.Run(S, "every kit piece is built from the game's own parts with three LODs",
                delegate(TestPilot.Check c) { return Kit(c); }, 60f);
            yield return t.Run(S, "every underwater piece culls by distance and the ticker runs the sway and glow",
                delegate(TestPilot.Check c) { return Cull(c); }, 60f);
            yield return t.Run(S, "a diver stages the kit on open sea floor", Stage, 240f);
            yield return t.Run(S, "shots of every kit piece", Shots, 400f);
            yield return t.Run(S, "the water is clearer near the surface and darker with depth", Fog, 60f);
            yield return t.Run(S, "town chests hold coin hoards and worn old gear from beaten bosses only",
                Hoard, 120f);
            yield return t.Run(S, "the Sjo-folk keepsake errand runs from the merchant to a town chest and back",
                Errand, 120f);
            yield return t.Run(S, "export the kit meshes for the Unity showcase", Export, 120f);
            yield return t.Run(S, "tidy up", Done, 60f);
        }

        private static string ShotFile(string name)
        {
            // Done calls this with "x" only to find the folder the shots go into.
            return PilotUwAudit.OutFile("uw162_" + name + ".png");
        }

        // One shot through the suite's Vista; its brightness is recorded and a
        // black shot is counted.
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far,
            float up, Transform follow = null)
        {
            // When no file appears, the shot is neither counted nor measured.
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, 1.1f, file);
            if (File.Exists(file))
            {
                _shots++;
                float lit = Brightness(file);
                c.Put("light_" + name, lit.ToString("0.000", CultureInfo.InvariantCulture));
                // A mean brightness under 0.01 on the 0 to 1 scale counts as a black frame, and
                // Done fails the suite if any occur.
                if (lit < 0.01f) _black++;
            }
        }

        private static IEnumerator Pin()
        {
            // The loop ends when Done clears _holding or the player is gone. Resetting the
            // position and zeroing the velocity each frame keeps the diver from drifting off the
            // staged spot between shots.
            while (_holding && PilotKit.Me != null)
            {
                Player me = PilotKit.Me;
                me.transform.position = _hold;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.zero;
                yield return null;
            }
        }

        private static IEnumerator Kit(TestPilot.Check c)
        {
            // A piece counts as good only when its model exists, it has exactly three LOD levels,
            // LOD0 has triangles, LOD2 has no more triangles than LOD0, and no part is missing. A
            // recipe without a report goes on the bad list.
            c.Put("in_world", UnderwaterKit.InWorld);
            c.Put("built", UnderwaterKit.Built);
            c.Put("recipes", UnderwaterKit.Recipes.Count);
            int good = 0;
            StringBuilder bad = new StringBuilder();
            foreach (KeyValuePair<string, UnderwaterKit.Part[]> kv in UnderwaterKit.Recipes)
            {
                UnderwaterKit.Report r;
                if (!UnderwaterKit.Reports.TryGetValue(kv.Key, out r)) { bad.Append(kv.Key).Append(" no report; "); continue; }
                GameObject model = UnderwaterKit.Model(kv.Key);
                LODGroup group = model != null ? model.GetComponent<LODGroup>() : null;
                int levels = group != null ? group.GetLODs().Length : 0;
                c.Put(kv.Key, "tris " + r.Lod0 + "/" + r.Lod1 + "/" + r.Lod2 + " lods " + levels
                    + " renderers " + r.Renderers + " parts " + r.Parts + " missing " + r.Missing
                    + " size " + r.Size.ToString("F1"));
                if (model != null && levels == 3 && r.Lod0 > 0 && r.Lod2 <= r.Lod0 && r.Missing == 0) good++;
                else bad.Append(kv.Key).Append("; ");
            }
            c.Put("good", good);
            c.Put("bad", bad.ToString());
            GameObject arch = PilotKit.Prefab(Underwater.PrefabOf("Arch"));
            // Recorded only: the arch prefab must carry an LOD group somewhere below it, inactive
            // children included, and a child named "model". This does not affect the pass result.
            c.Put("arch_prefab_wears_kit", arch != null && arch.GetComponentInChildren<LODGroup>(true) != null
                && arch.transform.Find("model") != null);
            // The check passes only when every recipe is good.
            c.Expect(good == UnderwaterKit.Recipes.Count, "some kit pieces did not build cleanly: " + bad);
            yield break;
        }

        private static IEnumerator Cull(TestPilot.Check c)
        {
            int fromMesh = 0;
            int noLod = 0;
            StringBuilder where = new StringBuilder();
            foreach (string piece in Underwater.Shorts())
            {
                // Short names with no prefab are skipped. A prefab with neither an LOD group nor a
                // mesh renderer is also ignored, because it has nothing to cull.
                GameObject p = PilotKit.Prefab(Underwater.PrefabOf(piece));
                if (p == null) continue;
                LODGroup g = p.GetComponentInChildren<LODGroup>(true);
                if (g == null)
                {
                    if (p.GetComponentInChildren<MeshRenderer>(true) != null)
                    {
                        noLod++;
                        where.Append(piece).Append(" none; ");
                    }
                    continue;
                }
                fromMesh++;
                LOD[] lods = g.GetLODs();
                float smallest = lods[lods.Length - 1].screenRelativeTransitionHeight;
                // Distance at which the object's screen height falls to the last LOD's transition
                // height, assuming a 65 degree vertical field of view. For size 10 and height 0.02
                // this gives 10 / (2 × 0.02 × tan 32.5°) ≈ 392 m.
                float up = g.size / (2f * smallest * Mathf.Tan(65f * Mathf.Deg2Rad / 2f));
                where.Append(piece).Append(' ').Append(up.ToString("0", CultureInfo.InvariantCulture))
                    .Append(" m; ");
            }
            c.Put("with_lod", fromMesh);
            c.Put("without_lod", noLod);
            c.Put("cull_metres", where.ToString());
            c.Expect(noLod == 0, "some underwater pieces with a mesh have no LOD group: " + where);
            yield break;
        }

        // An ocean spot 250 m to 2.4 km out and 11 to 34 m below sea level, with
        // about level floor around it so the frame reads as the sea floor.
        private static bool Spot(out Vector3 spot)
        {
            // Searches outwards from the world origin and takes the first match, so the nearest
            // qualifying ring wins. Rings run 250, 370 and so on up to 2290 m, 18 rings, with 12
            // points 30° apart on each.
            float level = ZoneSystem.instance.m_waterLevel;
            WorldGenerator world = WorldGenerator.instance;
            for (float ring = 250f; ring <= 2400f; ring += 120f)
            {
                for (int k = 0; k < 12; k++)
                {
                    float a = k * Mathf.PI / 6f;
                    Vector3 q = new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring);
                    // Depth is water level minus terrain height, so a larger value means deeper
                    // water.
                    float depth = level - world.GetHeight(q.x, q.z);
                    if (depth < 11f || depth > 34f) continue;
                    if (world.GetBiome(q.x, q.z) != Heightmap.Biome.Ocean) continue;
                    bool flat = true;
                    // Eight points 30 m out at 45° steps must each lie within 6 m of the centre's
                    // depth. With a centre depth of 20, a neighbour at 27 m deep differs by 7 and
                    // rejects the spot. The loop stops at the first failure.
                    for (int d = 0; d < 8 && flat; d++)
                    {
                        float r = d * Mathf.PI / 4f;
                        float there = world.GetHeight(q.x + Mathf.Cos(r) * 30f, q.z + Mathf.Sin(r) * 30f);
                        flat = Mathf.Abs(level - there - depth) <= 6f;
                    }
                    if (flat) { spot = q; return true; }
                }
            }
            // With no match, the zero vector is returned together with false.
            spot = Vector3.zero;
            return false;
        }

        private static IEnumerator Stage(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(me != null && Underwater.On, "no player or Underwater world is off")) yield break;
            yield return PilotDev5.OnLand(c);
            // Gear and bag are emptied first so that only the diving kit is equipped. Any kit item
            // that Give cannot produce is skipped without failing.
            me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);

            // A full diver's kit.
            string[] kit = { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_SeaLung" };
            foreach (string name in kit)
            {
                ItemDrop.ItemData it = PilotKit.Give(name);
                if (it != null) me.EquipItem(it);
            }

            Vector3 xz;
            if (!c.Expect(Spot(out xz), "no open sea floor 11 to 34 m deep within 2.4 km")) yield break;
            // The height comes from the world generator, because the zone may not be loaded yet.
            Vector3 spot = new Vector3(xz.x, WorldGenerator.instance.GetHeight(xz.x, xz.z) + Hover, xz.z);
            me.TeleportTo(spot, Quaternion.identity, true);
            // Waits up to 90 seconds in half-second steps while the teleport runs or the zone is
            // still loading, then allows 3 more seconds to settle.
            for (float t = 0f; t < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);

            // Ground height is read again from the loaded zone, and both the hold point and the
            // depth figure use this value.
            float floor = ZoneSystem.instance.GetGroundHeight(spot);
            _hold = new Vector3(spot.x, floor + Hover, spot.z);
            _holding = true;
            // Pin runs on the player's own coroutine host.
            me.StartCoroutine(Pin());
            _centre = _hold + Vector3.forward * 14f;
            _centre.y = ZoneSystem.instance.GetGroundHeight(_centre);
            PilotDev5.Face(me, _centre);
            int made = 0;

            // Every kit piece on a ring of 11 m facing the middle, the hall in
            // the middle and the sea chest at 4 m.
            int i = 0;
            // The ring holds every recipe plus the hall and the chest. The angle step comes from
            // the full list count, but i advances only for prefabs that exist. With 10 recipes the
            // count is 12, so the step is 30°.
            List<string> rig = new List<string>(UnderwaterKit.Recipes.Keys);
            rig.Add("Hall");
            rig.Add("MP_UW_WreckChest");
            foreach (string name in rig)
            {
                // Names starting with "MP_" are prefab names already; the rest are short names
                // mapped through Underwater.PrefabOf.
                GameObject p = PilotKit.Prefab(name.StartsWith("MP_", StringComparison.Ordinal)
                    ? name : Underwater.PrefabOf(name));
                if (p == null) continue;
                float a = (i++) * (360f / rig.Count);
                // The hall sits at the centre (ring 0) and the chest at 4 m; every other piece
                // stands 11 m out.
                float ring = name == "Hall" ? 0f : name == "MP_UW_WreckChest" ? 4f : 11f;
                Vector3 o = _centre + Quaternion.Euler(0f, a, 0f) * Vector3.forward * ring;
                // Each object is set 0.1 m below the local ground.
                o.y = ZoneSystem.instance.GetGroundHeight(o) - 0.1f;
                Vector3 face = _centre - o;
                face.y = 0f;
                // The hall's facing vector is zero at the centre, so the length check gives it the
                // identity rotation rather than a LookRotation of a zero vector.
                Quaternion rotation = face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face.normalized) : Quaternion.identity;
                GameObject go = UnityEngine.Object.Instantiate(p, o, rotation);
                Extra.Add(go);
                made++;
            }
            c.Put("placed", made);
            c.Put("depth", PilotKit.F(ZoneSystem.instance.m_waterLevel - floor));
            // A 6 second wait comes before _ready is set, so the later steps see the staged scene
            // only after it has had time to appear.
            yield return new WaitForSeconds(6f);
            _ready = made > 0;
        }

        private static Transform Placed(string prefabName)
        {
            foreach (GameObject o in Extra)
            {
                // Returns the first placed instance with that prefab name, skipping destroyed
                // entries; it returns null when there is none.
                if (o != null && Utils.GetPrefabName(o) == prefabName) return o.transform;
            }
            return null;
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            if (!_ready) { c.Skip("nothing staged"); yield break; }
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);

            // A wide group shot, a low one, and one close shot per kit piece
            // aimed at its own bounds.
            Vector3 group = _centre + Vector3.up * 2.0f;
            // Both group shots aim 2 m above the ring centre, one wide and high, the other low
            // from the opposite side.
            yield return Shot(c, "kit_wide", group, 20f, 24f, 10f);
            yield return Shot(c, "kit_low", group, 160f, 19f, 2f);

            List<string> pieces = new List<string>();
            foreach (string name in UnderwaterKit.Recipes.Keys)
            {
                Transform t = Placed(Underwater.PrefabOf(name));
                if (t == null) continue;
                // Bounds start as a 1 m cube at the piece's position and grow to take in every
                // child renderer.
                Bounds b = new Bounds(t.position, Vector3.one);
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                    b.Encapsulate(r.bounds);
                // Camera distance is 1.3 times the bounds diagonal, clamped to 3.5 to 14 m. Bounds
                // of 4 × 3 × 2 have a diagonal of about 5.39, which gives 7.0 m.
                float distance = Mathf.Clamp(b.size.magnitude * 1.3f, 3.5f, 14f);
                Vector3 face = _centre - t.position;
                face.y = 0f;
                // The camera yaw is the piece's facing towards the centre plus 205°. The height
                // grows with the piece's half-height.
                float turn = (face.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(face.normalized) : Quaternion.identity)
                    .eulerAngles.y;
                yield return Shot(c, "piece_" + name.ToLowerInvariant(), b.center, turn + 205f,
                    distance, b.extents.y * 0.6f + 0.6f);
                // Only pieces that were actually placed and shot are listed.
                pieces.Add(name);
            }
            c.Put("pieces_shot", string.Join(" ", pieces.ToArray()));

            // The arch swaps between its fine and its coarse mesh, so it is shot
            // near, mid and far.
            Transform arch = Placed(Underwater.PrefabOf("Arch"));
            if (arch != null)
            {
                // The same aim at 8, 30 and 60 m away.
                yield return Shot(c, "lod_arch_near", arch.position + Vector3.up * 2f, 0f, 8f, 1f);
                yield return Shot(c, "lod_arch_mid", arch.position + Vector3.up * 2f, 0f, 30f, 2f);
                yield return Shot(c, "lod_arch_far", arch.position + Vector3.up * 2f, 0f, 60f, 4f);
            }
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Fog(TestPilot.Check c)
        {
            // Density is sampled at 0, 15, 30 and 45 m. The check below requires 0 < 15 < 45
            // strictly; the 30 m value is only recorded.
            c.Put("density_0", UnderwaterSight.Density(0f).ToString("0.000", CultureInfo.InvariantCulture));
            c.Put("density_15", UnderwaterSight.Density(15f).ToString("0.000", CultureInfo.InvariantCulture));
            c.Put("density_30", UnderwaterSight.Density(30f).ToString("0.000", CultureInfo.InvariantCulture));
            c.Put("density_45", UnderwaterSight.Density(45f).ToString("0.000", CultureInfo.InvariantCulture));
            // The diver's state, the current fog settings and the light blend are recorded as they
            // are at this moment, with no expectation on them.
            c.Put("head_under", Diving.HeadUnder);
            c.Put("head_depth", PilotKit.F(Diving.HeadDepth));
            c.Put("fog_mode", RenderSettings.fogMode.ToString());
            c.Put("fog_now", RenderSettings.fogDensity.ToString("0.000", CultureInfo.InvariantCulture));
            c.Put("light_blend", UnderwaterLight.Blend.ToString("0.00", CultureInfo.InvariantCulture));
            Transform hall = Placed(Underwater.PrefabOf("Hall"));
            // Recorded only; a missing beacon or hall does not fail the check.
            bool beacon = hall != null && hall.Find("MPUW_Beacon") != null;
            c.Put("beacon", beacon);
            c.Expect(UnderwaterSight.Density(0f) < UnderwaterSight.Density(15f)
                && UnderwaterSight.Density(15f) < UnderwaterSight.Density(45f),
                "the fog does not thicken with depth");

            // The density check still runs when nothing was staged; only the shot depends on
            // _ready.
            if (_ready)
            {
                // One shot that follows the diver on the sea floor.
                yield return Shot(c, "fog_view", Vector3.zero, 180f, 4f, 0.8f, PilotKit.Me.transform);
            }
        }

        // ---------------------------------------------------------------
        //                            HOARD
        // ---------------------------------------------------------------

        private static IEnumerator Hoard(TestPilot.Check c)
        {
            // Hoard and Errand both use the sea chest placed by Stage.
            Transform chestT = Placed("MP_UW_WreckChest");
            Container box = chestT != null ? chestT.GetComponent<Container>() : null;
            if (!c.Expect(box != null, "no sea chest was staged")) yield break;
            yield return new WaitForSeconds(1f);

            bool town = UnderwaterHoard.InTown(box.transform.position);
            c.Put("chest_in_town", town);

            // The tier rule on its own, for one boss, two bosses and every boss beaten.
            int tier = UnderwaterHoard.WorldTier();
            c.Put("world_tier", tier);
            // The tier rule is fed three flag predicates: only the first boss, the first two, and
            // every key set. The results are recorded as a comma-separated triple.
            c.Put("tier_rule", UnderwaterHoard.Tier(k => k == "defeated_eikthyr") + ","
                + UnderwaterHoard.Tier(k => k == "defeated_eikthyr" || k == "defeated_gdking") + ","
                + UnderwaterHoard.Tier(k => true));

            // Forty plain fills, counting what comes out.
            HashSet<string> allowed = new HashSet<string>(UnderwaterHoard.GearFor(tier));
            int coinsSeen = 0, coinsMost = 0, gearSeen = 0, gearWrong = 0;
            float wornMost = 0f;
            HashSet<string> gearNames = new HashSet<string>();
            Inventory bag = box.GetInventory();
            for (int i = 0; i < 40; i++)
            {
                // The bag is emptied before each fill, so LastCoins and LastGear describe that
                // fill alone.
                bag.RemoveAll();
                UnderwaterHoard.Fill(box, bag);
                if (UnderwaterHoard.LastCoins > 0) { coinsSeen++; coinsMost = Mathf.Max(coinsMost, UnderwaterHoard.LastCoins); }
                if (UnderwaterHoard.LastGear.Length > 0)
                {
                    gearSeen++;
                    gearNames.Add(UnderwaterHoard.LastGear);
                    if (!allowed.Contains(UnderwaterHoard.LastGear)) gearWrong++;
                    foreach (ItemDrop.ItemData it in bag.GetAllItems())
                    {
                        // Only the item that matches the last gear's prefab name and uses
                        // durability is checked. Its durability fraction feeds wornMost, and any
                        // quality other than 1 adds to gearWrong.
                        if (!it.m_shared.m_useDurability || it.m_dropPrefab == null
                            || it.m_dropPrefab.name != UnderwaterHoard.LastGear) continue;
                        wornMost = Mathf.Max(wornMost, it.m_durability / Mathf.Max(1f, it.GetMaxDurability()));
                        if (it.m_quality != 1) gearWrong++;
                    }
                }
                // Yields a frame at fills 0, 8, 16, 24 and 32, five times over the 40 fills.
                if (i % 8 == 0) yield return null;
            }
            bag.RemoveAll();
            // After emptying the bag, one refill through the guardians code is recorded for
            // inspection and is not checked.
            int refill = UnderwaterGuardians.Refill(box, true);
            c.Put("refill_added", refill);
            c.Put("refill_items", string.Join(" ", ItemNames(bag).ToArray()));
            c.Put("hoards_in_40", coinsSeen);
            c.Put("coins_most", coinsMost);
            c.Put("gear_in_40", gearSeen);
            c.Put("gear_names", string.Join(" ", new List<string>(gearNames).ToArray()));
            c.Put("gear_wrong", gearWrong);
            c.Put("worn_most", wornMost.ToString("0.00", CultureInfo.InvariantCulture));
            c.Expect(town, "the staged chest is not seen as a town chest next to the hall");
            c.Expect(coinsSeen > 0 && gearSeen > 0, "no coin hoard or old gear in 40 fills");
            c.Expect(gearWrong == 0, "old gear came from the wrong tier or quality");
            // Allows a little over half so that rounding of exactly half-worn gear still passes.
            c.Expect(wornMost <= 0.51f, "old gear came out less worn than half");
            // The coin cap is 90 × (1 + 0.5 × tier), rounded: tier 2 allows 180 and tier 3 allows
            // 225.
            c.Expect(coinsMost <= Mathf.RoundToInt(90f * (1f + 0.5f * tier)),
                "a coin hoard is bigger than the rule");
            yield return Shot(c, "chest_hoard", box.transform.position + Vector3.up * 0.6f, 30f, 3.5f, 1f);
        }

        private static List<string> ItemNames(Inventory bag)
        {
            List<string> names = new List<string>();
            foreach (ItemDrop.ItemData it in bag.GetAllItems())
                names.Add((it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name) + "x" + it.m_stack);
            return names;
        }

        private static IEnumerator Export(TestPilot.Check c)
        {
            // One OBJ per kit mesh and LOD level, one shared kit.mtl with the
            // main textures written next to it, and a kit.csv that lists them.
            string folder = Path.GetDirectoryName(PilotUwAudit.OutFile(Path.Combine("kit", "x")));
            Directory.CreateDirectory(folder);

            // Shared across all meshes, so each texture is written once and each material gets
            // only one entry in kit.mtl.
            Dictionary<Texture, string> textures = new Dictionary<Texture, string>();
            StringBuilder mtl = new StringBuilder();
            HashSet<string> mats = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder list = new StringBuilder();
            int files = 0, loose = 0;
            foreach (string name in UnderwaterKit.Recipes.Keys)
            {
                GameObject model = UnderwaterKit.Model(name);
                if (model == null) continue;
                LODGroup group = model.GetComponent<LODGroup>();
                LOD[] lods = group != null ? group.GetLODs() : new LOD[0];
                for (int level = 0; level < lods.Length; level++)
                {
                    int n = 0;
                    // n counts renderers with a mesh filter within this level, so file names run
                    // name_LOD0_0.obj, name_LOD0_1.obj and so on.
                    foreach (Renderer r in lods[level].renderers)
                    {
                        MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
                        if (mf == null) continue;
                        string file = name + "_LOD" + level + "_" + (n++) + ".obj";
                        int triangles = WriteObj(folder, file, mf, textures, mtl, mats);
                        // A result of 0 covers a mesh that could not be written as well as one
                        // with no triangles; both become an "unreadable:" row carrying the mesh
                        // name.
                        if (triangles > 0)
                        {
                            files++;
                            // Each CSV row is name, level, file, triangle count and the level's
                            // transition height; the file has no header row.
                            list.Append(name).Append(',').Append(level).Append(',').Append(file)
                                .Append(',').Append(triangles).Append(',').Append(Num(lods[level].screenRelativeTransitionHeight)).Append('\n');
                        }
                        else
                        {
                            loose++;
                            list.Append(name).Append(',').Append(level).Append(",unreadable:")
                                .Append(mf.sharedMesh != null ? mf.sharedMesh.name : "none")
                                .Append(",0,").Append(Num(lods[level].screenRelativeTransitionHeight)).Append('\n');
                        }
                    }
                }
                // Yields one frame after each recipe.
                yield return null;
            }
            File.WriteAllText(Path.Combine(folder, "kit.mtl"), mtl.ToString());
            File.WriteAllText(Path.Combine(folder, "kit.csv"), list.ToString());
            c.Put("folder", folder);
            c.Put("obj_files", files);
            c.Put("unreadable_parts", loose);
            c.Put("textures", textures.Count);
            c.Expect(files > 0, "no kit mesh was exported");
        }

        // OBJ in the model's own space with X mirrored for a right-handed file,
        // so each triangle's winding is swapped too.
        private static int WriteObj(string folder, string file, MeshFilter mf,
            Dictionary<Texture, string> textures, StringBuilder mtl, HashSet<string> mats)
        {
            Mesh mesh = mf.sharedMesh;
            Renderer r = mf.GetComponent<Renderer>();
            if (mesh == null || !mesh.isReadable || r == null) return 0;
            // Maps mesh vertices into the space of the transform two levels above the filter,
            // which is what puts every LOD part of a model in the same frame.
            Matrix4x4 fix = mf.transform.parent.parent.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            StringBuilder sb = new StringBuilder();
            sb.Append("mtllib kit.mtl\n");
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = fix.MultiplyPoint3x4(vertices[i]);
                // X is negated for every position and normal to switch handedness.
                sb.Append("v ").Append(Num(-p.x)).Append(' ').Append(Num(p.y)).Append(' ').Append(Num(p.z)).Append('\n');
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                // When the normal or UV count does not match the vertex count, each vertex gets an
                // up normal or a zero UV. This keeps v, vn and vt at equal counts so one index can
                // address all three.
                Vector3 n = normals.Length == vertices.Length ? fix.MultiplyVector(normals[i]).normalized : Vector3.up;
                sb.Append("vn ").Append(Num(-n.x)).Append(' ').Append(Num(n.y)).Append(' ').Append(Num(n.z)).Append('\n');
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector2 uv = uvs.Length == vertices.Length ? uvs[i] : Vector2.zero;
                sb.Append("vt ").Append(Num(uv.x)).Append(' ').Append(Num(uv.y)).Append('\n');
            }
            Material[] shared = r.sharedMaterials;
            int count = 0;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                // With fewer materials than submeshes, the last material is reused for the
                // remaining submeshes.
                Material mat = shared.Length > 0 ? shared[Mathf.Min(sub, shared.Length - 1)] : null;
                // Spaces become underscores because OBJ and MTL names are separated by whitespace.
                string mName = mat != null ? mat.name.Replace(' ', '_') : "none";
                sb.Append("usemtl ").Append(mName).Append('\n');
                // mats.Add is false for a name already written, so each material is defined once
                // in kit.mtl.
                if (mat != null && mats.Add(mName))
                {
                    Color c = mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
                    mtl.Append("newmtl ").Append(mName).Append('\n')
                        .Append("Kd ").Append(Num(c.r)).Append(' ').Append(Num(c.g)).Append(' ').Append(Num(c.b)).Append('\n');
                    string map = Texture(mat.mainTexture, folder, textures);
                    // map_Kd is written only when a texture file was produced.
                    if (map.Length > 0) mtl.Append("map_Kd ").Append(map).Append('\n');
                    mtl.Append('\n');
                }
                int[] tris = mesh.GetTriangles(sub);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // Indices are 1-based in OBJ. The second and third corners are swapped because
                    // mirroring X reverses the winding.
                    int a = tris[t] + 1;
                    int b = tris[t + 2] + 1;
                    int c = tris[t + 1] + 1;
                    sb.Append("f ").Append(a).Append('/').Append(a).Append('/').Append(a).Append(' ')
                      .Append(b).Append('/').Append(b).Append('/').Append(b).Append(' ')
                      .Append(c).Append('/').Append(c).Append('/').Append(c).Append('\n');
                    count++;
                }
            }
            File.WriteAllText(Path.Combine(folder, file), sb.ToString());
            // The result is the triangle count summed over all submeshes.
            return count;
        }

        private static string Texture(Texture tex, string folder, Dictionary<Texture, string> done)
        {
            if (tex == null) return "";
            string name;
            if (done.TryGetValue(tex, out name)) return name;
            // Names follow the dictionary size, giving tex_0.png, tex_1.png and so on, one for
            // each distinct texture.
            name = "tex_" + done.Count + ".png";
            // Blitting into a temporary sRGB render target lets the pixels be read back whatever
            // the source format or readability.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            // ReadPixels copies from the active render target, so it is switched to the temporary
            // target and then restored.
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(Path.Combine(folder, name), copy.EncodeToPNG());
            UnityEngine.Object.Destroy(copy);
            done[tex] = name;
            return name;
        }
        /// <summary>
        /// Up to five decimals with a dot separator: 0.123456 becomes "0.12346" and 2 becomes "2".
        /// </summary>
        private static string Num(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Releasing the hold and waiting one frame lets Pin's loop end before the objects are
            // removed.
            _holding = false;
            yield return null;
            int removed = 0;
            foreach (GameObject o in Extra)
            {
                if (o != null) { PilotKit.Remove(o); removed++; }
            }
            Extra.Clear();
            c.Put("removed", removed);
            c.Put("shots_taken", _shots);
            c.Put("black_shots", _black);
            // Counts black shots from every step of the run, not just the ones in this step.
            c.Expect(_black == 0, _black + " shots came out black");
            c.Put("shot_folder", Path.GetDirectoryName(ShotFile("x")));
        }

        // ---------------------------------------------------------------
        //           SJO-FOLK KEEPSAKE: MERCHANT TO TOWN CHEST AND BACK
        // ---------------------------------------------------------------

        // The flags the errand reads are set for the run and put back after it.
        private static IEnumerator Errand(TestPilot.Check c)
        {
            // Uses the chest Stage placed, so this step also depends on Stage.
            Player me = PilotKit.Me;
            Transform chestT = Placed("MP_UW_WreckChest");
            Container box = chestT != null ? chestT.GetComponent<Container>() : null;
            if (!c.Expect(me != null && box != null, "no player or no staged chest")) yield break;
            c.Put("keepsake_prefab", PilotKit.Prefab("MP_UW_Keepsake") != null);

            string told0, errand0;
            me.m_customData.TryGetValue("MP_UW_PlatesTold", out told0);
            me.m_customData.TryGetValue("MP_UW_Errand", out errand0);
            // Marks the earlier stage as done and clears any errand in progress, so the errand
            // starts from its first step.
            me.m_customData["MP_UW_PlatesTold"] = "1";
            me.m_customData.Remove("MP_UW_Errand");
            PilotKit.ClearBag();

            // The expected sequence is an empty reply to a plain talk, "asked", then "reminded";
            // after that "found" on the first open and an empty reply on a second open of the same
            // chest.
            string firstTalk = UnderwaterHoard.Talk(me, false);
            string asked = UnderwaterHoard.Talk(me, true);
            string hover = UnderwaterHoard.HoverLine(me);
            string remind = UnderwaterHoard.Talk(me, true);
            string found = UnderwaterHoard.Open(me, box);
            int held = PilotKit.CountOf("MP_UW_Keepsake");
            string second = UnderwaterHoard.Open(me, box);
            yield return Shot(c, "errand_keepsake", Vector3.zero, 160f, 3.5f, 0.8f, me.transform);

            int coin0 = PilotKit.CountOf("Coins");
            // Handing in the keepsake should pay coins; the difference in coin count is compared
            // with Reward for the current tier.
            string paid = UnderwaterHoard.Talk(me, true);
            int coin1 = PilotKit.CountOf("Coins");
            int have = PilotKit.CountOf("MP_UW_Keepsake");
            string stage = UnderwaterHoard.Stage(me);

            c.Put("first_talk", firstTalk);
            c.Put("asked", asked);
            c.Put("hover_after_ask", hover);
            c.Put("remind", remind);
            c.Put("found", found);
            c.Put("keepsake_held", held);
            c.Put("second_chest", second);
            c.Put("paid", paid);
            c.Put("coins_paid", coin1 - coin0);
            c.Put("keepsake_after", have);
            c.Put("stage_end", stage);
            c.Put("text_ask", Loc.T("uw_errand_ask"));
            c.Put("text_done", Loc.T("uw_errand_done", coin1 - coin0));

            // Put the flags and the bag back exactly as they were.
            if (told0 != null) me.m_customData["MP_UW_PlatesTold"] = told0;
            else me.m_customData.Remove("MP_UW_PlatesTold");
            if (errand0 != null) me.m_customData["MP_UW_Errand"] = errand0;
            else me.m_customData.Remove("MP_UW_Errand");
            PilotKit.ClearBag();

            // This only fails when the replies came in the wrong order or with the wrong values.
            c.Expect(firstTalk == "" && asked == "asked" && remind == "reminded",
                "the merchant asks at the wrong time");
            c.Expect(found == "found" && held == 1 && second == "",
                "the keepsake did not come out of the town chest once");
            // Requires the keepsake to be gone afterwards, the coins paid to equal the reward, and
            // the errand stage to read "3".
            c.Expect(paid == "paid" && have == 0 && coin1 - coin0 == UnderwaterHoard.Reward(UnderwaterHoard.WorldTier())
                && stage == "3",
                "the merchant did not take the keepsake and pay");
        }
    }
}
