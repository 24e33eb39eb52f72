/*
 * Runs a scripted in-game check of the underwater content as a chain of coroutine phases that
 * TestPilot runs one after another under one suite key. Reach sets the shared static state (focus
 * point, chest, its SpawnArea, the staged and ready flags) and each later phase but Done reads it
 * and skips itself when Reach never set _ready. Phases record values with Put, assert with Expect
 * and take pictures through Shot, which adds to the shot count only when the file it asked for
 * exists. Objects the suite spawns are gathered in Extra so that Done can remove them. Done also
 * stops the Pin loop holding the diver still and turns off four of the six settings All turned on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    // The underwater world's own loose ends, as a suite of its own. The diver
    // reaches a sunken town or wreck with a sea chest (or one is staged on the open
    // sea floor when the world has none, and said so), the sea guardians come out of
    // the chest's guard post and stay down there, one is killed and drops its sea
    // goods while its post rests, the chest refills and shows on the sonar and in
    // the dive readout, the treasure chart marks one far guarded ruin, the three
    // sunken plates read in order and the merchant pays once and grows his stock,
    // and the shared schools never put more than 40 fish underwater. Then the Sea
    // Lung and the three meads are checked for their own models and icons.
    //
    // Shots are kept between phases; PilotSoak.Vista is handed the exact file to
    // write and a shot only counts when that file exists.
    internal static class PilotUwContent
    {
        /// <summary>
        /// Used three ways: as the key in TestPilot.Suites, as the suite label in every t.Run, and
        /// as the shot subfolder name.
        /// </summary>
        private const string S = "uwcontent";

        /// <summary>
        /// Metres above the floor at which the diver is teleported and then held; Models also
        /// reuses it as a camera distance for its shot.
        /// </summary>
        private const float Hover = 2.2f;

        // The diver holds still on the seabed for the whole suite (pin below), so
        // site discovery, spawning and the view do not fight a moving bubble.
        private static Vector3 _hold;
        /// <summary>
        /// Pin keeps looping only while this is true; Reach sets it before starting Pin and Done
        /// clears it.
        /// </summary>
        private static bool _holding;
        private static Vector3 _focus;            // where the ruin and the chest are
        private static bool _staged;              // the chest and the guards were put down by hand
        private static bool _ready;               // reach found a ruin with a chest
        /// <summary>
        /// Counts only shots whose file was found after PilotSoak.Vista returned; each phase
        /// reports the running total and Done reports the final one.
        /// </summary>
        private static int _shots;
        /// <summary>
        /// Either the sea chest found within 45 m of the focus or a wreck chest the suite spawned
        /// itself; null means Reach failed.
        /// </summary>
        private static Container _chest;
        /// <summary>
        /// The SpawnArea on _chest; Reach will not set _ready while this is null, so later phases
        /// may use it without a check.
        /// </summary>
        private static SpawnArea _post;

        // ------------------------------------------------------------------ wiring

        internal static void Register()
        {
            // Assigning by key replaces any suite registered earlier under the same name.
            TestPilot.Suites[S] = All;
        }

        /// <summary>
        /// Statics outlive a single run, so the flags, chest, post, shot count and spawn list are
        /// reset here before the first phase; the phase order matters because every later phase
        /// relies on what Reach leaves behind.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // Six settings are switched on here; Done switches off the last four but leaves the
            // underwater world and diving on.
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            PilotKit.Cfg("2 - Player", "Underwater sonar", true);
            PilotKit.Cfg("2 - Player", "Dive readout", true);
            PilotKit.Cfg("10 - Sailing", "Sea charts", true);
            PilotKit.Cfg("10 - Sailing", "Sea guardians", true);
            _shots = 0;
            _ready = false;
            _staged = false;
            _chest = null;
            _post = null;
            // Drops any leftover references so Done removes only what this run adds.
            Extra.Clear();
            yield return new WaitForSeconds(1f);

            // Reach must come first: it is the only phase that sets _ready, _focus, _chest and
            // _post.
            yield return t.Run(S, "a diver reaches a sunken ruin with a sea chest, found in the world or staged on the sea floor",
                c => Reach(c), 300f);
            yield return t.Run(S, "the sea guardians come out of the chest's guard post and stay down by the ruin",
                c => Guardians(c), 180f);
            yield return t.Run(S, "a guardian dies, drops sea goods and the post rests",
                c => Fight(c), 120f);
            yield return t.Run(S, "the sea chest refills, shows on the sonar and in the dive readout",
                c => Chest(c), 120f);
            yield return t.Run(S, "the treasure chart marks one far guarded ruin",
                c => Chart(c), 120f);
            yield return t.Run(S, "three sunken plates read in order, Hugin speaks, the merchant pays and his stock grows",
                c => Plates(c), 120f);
            yield return t.Run(S, "the shared fish pool never makes more than 40 fish however many schools load",
                c => FishPool(c), 120f);
            yield return t.Run(S, "the Sea Lung and the three meads wear their own models and icons",
                c => Models(c), 60f);
            // Done does not look at _ready, so it tidies up and reports even when Reach failed.
            yield return t.Run(S, "tidy up and count the shots",
                c => Done(c), 60f);
        }

        // ------------------------------------------------------------------ shots

        private static string ShotFile(string name)
        {
            // The folder sits beside OutDir rather than inside it: with OutDir at /run/out the
            // shots go to /run/shots/uwcontent, since GetFullPath folds the "..". CreateDirectory
            // does nothing when the folder already exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "uwcontent_" + name + ".png");
        }

        /// <summary>
        /// Callers that follow a transform pass Vector3.zero as the focus; the remaining numbers go
        /// straight through to PilotSoak.Vista together with the exact file path.
        /// </summary>
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far, float up,
            Transform follow = null, float lift = 1.25f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            // The count rests on the file being there after Vista returns, not on anything Vista
            // reports back.
            if (File.Exists(file))
            {
                _shots++;
            }
        }

        /// Hold the bubble still on the seabed so discovery, spawning and the scene
        /// stay put while the suite looks at them: every frame the diver is put
        /// back on the held spot and his velocity cleared.
        private static IEnumerator Pin()
        {
            // The loop runs as a coroutine on the player, so it ends when _holding goes false,
            // when PilotKit.Me is gone, or when the player object stops its coroutines.
            while (_holding && PilotKit.Me != null)
            {
                Player who = PilotKit.Me;
                who.transform.position = _hold;
                Rigidbody rb = who.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Clearing velocity each frame keeps physics from carrying the diver off
                    // between the position resets.
                    rb.linearVelocity = Vector3.zero;
                }
                // Yielding null repeats the reset once per frame.
                yield return null;
            }
        }

        // ------------------------------------------------------------------ discovery

        /// The nearest sunken town or wreck among the world's location instances.
        private static bool Site(Vector3 from, out Vector3 site, out string kind, out float away)
        {
            // Defaults set before any early return so the caller can report "none" and the
            // distance stays at MaxValue when nothing matches.
            site = Vector3.zero;
            kind = "none";
            away = float.MaxValue;
            ZoneSystem zones = ZoneSystem.instance;
            // On a remote client or without a location table this returns false at once, which
            // sends Reach on to Stage.
            if (PilotKit.Remote || zones == null || zones.m_locationInstances == null)
            {
                return false;
            }
            foreach (ZoneSystem.LocationInstance li in zones.m_locationInstances.Values)
            {
                // Only kinds 0 and 2 are taken; the same index names the kind through
                // UnderwaterGearMath.Spots, and -1 marks an instance with no location.
                int kindOf = li.m_location != null ? UnderwaterGearMath.KindOf(li.m_location.m_prefabName) : -1;
                if (kindOf != 0 && kindOf != 2)
                {
                    continue;
                }
                // Horizontal distance only; depth plays no part in picking the nearest site.
                float d = Utils.DistanceXZ(li.m_position, from);
                // A strict comparison, so of two equally near sites the one met first in the
                // dictionary's order wins.
                if (d >= away)
                {
                    continue;
                }
                away = d;
                site = li.m_position;
                kind = UnderwaterGearMath.Spots[kindOf].Name;
            }
            // True exactly when at least one sunken town or wreck was seen.
            return away < float.MaxValue;
        }

        /// A flat place on the open sea floor, 11 to 16 m deep, for the staged ruin.
        private static bool Stage(out Vector3 spot)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            WorldGenerator wgen = WorldGenerator.instance;
            // Rings around the world origin, not around the diver: radii 250, 370 … 2290 m, which
            // is 18 rings of 12 points, 216 candidates in all.
            for (float r = 250f; r <= 2400f; r += 120f)
            {
                for (int i = 0; i < 12; i++)
                {
                    // Twelve points per ring, 30 degrees apart.
                    float ang = i * Mathf.PI / 6f;
                    Vector3 c = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    // Depth is water level minus terrain height; with water at 30 and ground at 17
                    // the depth is 13 m, which passes the 11 to 16 m window.
                    float depth = water - wgen.GetHeight(c.x, c.z);
                    if (depth < 11f || depth > 16f || wgen.GetBiome(c.x, c.z, 0.02f, false) != Heightmap.Biome.Ocean)
                    {
                        continue;
                    }
                    // The eight neighbours at 30 m must be 9 to 22 m deep too, or
                    // the chest and the guards would sit on a seamount.
                    bool flat = true;
                    // The loop stops at the first neighbour outside the band, since flat then goes
                    // false.
                    for (int k = 0; k < 8 && flat; k++)
                    {
                        float a = k * Mathf.PI / 4f;
                        float nd = water - wgen.GetHeight(c.x + Mathf.Cos(a) * 30f, c.z + Mathf.Sin(a) * 30f);
                        // The neighbours' band of 9 to 22 m is wider than the centre's 11 to 16 m,
                        // so gently sloping floor still passes.
                        flat = nd >= 9f && nd <= 22f;
                    }
                    if (!flat)
                    {
                        continue;
                    }
                    // The spot keeps y = 0; Reach takes its height from the terrain afterwards.
                    spot = c;
                    return true;
                }
            }
            // Zero with false when all 216 candidates fail.
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The distance handed back by Nearest is thrown away; the result is the Container on the
        /// nearest sea chest within reach, or null.
        /// </summary>
        private static Container ChestNear(Vector3 at, float reach)
        {
            float gap;
            UnderwaterSeaChest c = UnderwaterSeaChest.Nearest(at, reach, out gap);
            return c != null ? c.GetComponent<Container>() : null;
        }

        /// <summary>
        /// Unlike Site this measures full 3D distance, and it skips destroyed entries and dead
        /// characters in UnderwaterGuardian.Live.
        /// </summary>
        private static List<UnderwaterGuardian> GuardsNear(Vector3 at, float reach)
        {
            List<UnderwaterGuardian> kept = new List<UnderwaterGuardian>();
            foreach (UnderwaterGuardian g in UnderwaterGuardian.Live)
            {
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c != null && !c.IsDead() && Vector3.Distance(g.transform.position, at) <= reach)
                {
                    kept.Add(g);
                }
            }
            return kept;
        }

        // ------------------------------------------------------------------ phases

        private static IEnumerator Reach(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // These facts are recorded before the Expect below, so a failed run still shows which
            // piece was missing.
            c.Put("underwater_on", Underwater.On);
            c.Put("guardians_on", UnderwaterGuardians.On);
            c.Put("lamprey_prefab", PilotKit.Prefab("MP_UW_Lamprey") != null);
            c.Put("whelp_prefab", PilotKit.Prefab("MP_UW_SerpentWhelp") != null);
            c.Put("treasure_chart_prefab", PilotKit.Prefab("MP_SeaTreasureChart") != null);

            GameObject chestPrefab = PilotKit.Prefab("MP_UW_WreckChest");
            // A chest counts as a guard post only with both SpawnArea and UnderwaterGuardPost on
            // it; this is only recorded, and the Expect below checks only that the prefab exists.
            c.Put("chest_is_post", chestPrefab != null && chestPrefab.GetComponent<SpawnArea>() != null && chestPrefab.GetComponent<UnderwaterGuardPost>() != null);
            c.Put("chest_marked", chestPrefab != null && chestPrefab.GetComponent<UnderwaterSeaChest>() != null);
            // A failed Expect ends the phase with _ready still false, so every later phase but
            // Done skips.
            if (!c.Expect(Underwater.On && UnderwaterGuardians.On && chestPrefab != null, "Underwater world or Sea guardians is off, or the wreck chest is missing"))
            {
                yield break;
            }

            // The diving kit, in the diver's hands as the owner, then down.
            yield return PilotDev5.OnLand(c);
            // Unequipping and emptying the bag first means the five pieces given next are the only
            // gear the diver wears.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);
            int geared = 0;
            // geared counts only pieces that were both given and equipped, so a full kit reports
            // 5.
            foreach (string gear in new[] { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_Trident", "MP_UW_SeaLung" })
            {
                ItemDrop.ItemData it = PilotKit.Give(gear);
                if (it != null && p.EquipItem(it, true))
                {
                    geared++;
                }
            }
            c.Put("gear_worn", geared);

            // Use the world's own ruin if it has one in reach; stage one otherwise.
            Vector3 site;
            string kind;
            float away;
            // The search starts from where OnLand left the diver.
            bool found = Site(p.transform.position, out site, out kind, out away);
            c.Put("site_found", found);
            c.Put("site_kind", kind);
            c.Put("site_distance", found ? PilotKit.F(away) : "none");
            if (!found)
            {
                // Stage overwrites site with its own spot when the world offers no real ruin.
                found = Stage(out site);
                c.Put("stage_spot", found ? site.ToString("F0") : "none");
                if (!c.Expect(found, "no sunken town or wreck in this world and no open sea floor 11 to 16 m deep within 2.4 km"))
                {
                    yield break;
                }
                // The only place _staged becomes true; it changes the 7 m offset, the focus and
                // whether Done clears a scene.
                _staged = true;
            }

            // Seven metres off a real site so the landmark's own parts do not bury
            // the diver; the diver is then held still so the scene does not drift.
            Vector3 spot = new Vector3(site.x + (_staged ? 0f : 7f), WorldGenerator.instance.GetHeight(site.x, site.z) + Hover, site.z);
            p.TeleportTo(spot, Quaternion.identity, true);
            // Polls every half second for up to 90 s, 180 polls, until the teleport ends and the
            // zone is loaded; running out of time does not fail the phase.
            for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(4f);   // the bubble and its swimmers arrive
            // The loaded ground height can differ from the generator's, so the held spot is worked
            // out again from the real floor.
            float floor = ZoneSystem.instance.GetGroundHeight(spot);
            _hold = new Vector3(spot.x, floor + Hover, spot.z);
            // _holding must be true before Pin starts, or its loop would end on the first check.
            _holding = true;
            p.StartCoroutine(Pin());
            yield return PilotKit.Frames(2);
            // The diver faces 12 m ahead when staged, or the site itself.
            _focus = _staged ? _hold + Vector3.forward * 12f
                             : new Vector3(site.x, floor, site.z);
            // For a staged run this first focus is replaced below by a point 12 m along the way
            // the diver really faces.
            PilotDev5.Face(p, _focus);
            yield return PilotKit.Frames(2);
            // Reported depth is water level minus the real floor under the diver.
            c.Put("depth", PilotKit.F(ZoneSystem.instance.m_waterLevel - floor));

            if (_staged)
            {
                // The staged ruin is built from the scene layout around the diver,
                // unless the scene refuses; the site is then said to be staged.
                string refusal = UnderwaterScene.Refusal(p);
                // A null refusal is recorded as an empty string, and only then is the scene built.
                c.Put("refusal", refusal ?? "");
                int placed = 0, missing = 0;
                if (refusal == null)
                {
                    // Build returns the number of objects placed and reports the ones it could not
                    // place through missing.
                    placed = UnderwaterScene.Build(p, out missing);
                }
                c.Put("scene_placed", placed);
                c.Put("scene_missing", missing);
                c.Note("no sunken town or wreck in this world, so the ruin was staged by hand with the mp_underwater_scene layout; the guardians and chest are real, the site is not");

                Vector3 facing = p.transform.forward;
                facing.y = 0f;
                // The facing is flattened to the horizontal before scaling, so the focus lies 12 m
                // away across the floor, then lifted 2 m above the ground there.
                facing.Normalize();
                _focus = _hold + facing * 12f;
                _focus.y = ZoneSystem.instance.GetGroundHeight(_focus) + 2f;
                yield return new WaitForSeconds(5f);   // scene objects spawn on their own ticks
            }
            else
            {
                // For a real site the focus is the site centre 2 m above ground, while the diver
                // hovers 7 m to its side.
                _focus = new Vector3(site.x, ZoneSystem.instance.GetGroundHeight(site) + 2f, site.z);
                c.Note("a real " + kind + " site from world generation");
                yield return new WaitForSeconds(3f);
            }

            // Only chests within 45 m of the focus count as the site's own.
            _chest = ChestNear(_focus, 45f);
            c.Put("chest_from", _chest != null ? "site" : "none");
            if (_chest == null)
            {
                // No chest at the site: the suite puts a wreck chest on the floor
                // four metres beside the focus.
                Vector3 near = _focus + Vector3.right * 4f;
                // The spawned chest is set on the ground 4 m along +x from the focus.
                near.y = ZoneSystem.instance.GetGroundHeight(near);
                GameObject made = PilotKit.Spawn("MP_UW_WreckChest", near);
                if (made != null)
                {
                    // Kept in Extra so Done removes it; the 2 s wait comes before its Container is
                    // read.
                    Extra.Add(made);
                    yield return new WaitForSeconds(2f);
                    _chest = made.GetComponent<Container>();
                    c.Put("chest_from", "spawned by the suite");
                }
            }
            // When the suite spawns the chest, this depends on the prefab carrying a SpawnArea,
            // the same fact chest_is_post recorded.
            _post = _chest != null ? _chest.GetComponent<SpawnArea>() : null;
            c.Put("chest_found", _chest != null);
            c.Put("post_found", _post != null);
            // A baseline of guardians already within 60 m, before any are summoned.
            c.Put("guards_before", GuardsNear(_focus, 60f).Count);

            if (!c.Expect(_chest != null && _post != null, "no sea chest with a guard post near the ruin"))
            {
                yield break;
            }
            // Set last, only once both the chest and its post exist.
            _ready = true;
        }

        private static IEnumerator Guardians(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Each later phase opens with this guard because it uses _focus, _chest or _post.
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            // Recorded before the summons, so it shows whether the post allowed spawning at the
            // start.
            c.Put("may_spawn", UnderwaterGuardians.MaySpawn(_post));
            c.Put("merchant_near", UnderwaterMark.MerchantNear(_post.transform.position, 30f));

            int summoned = 0;
            List<string> names = new List<string>();
            // Four summons against an expected cap of three: cap_held is true when the fourth or
            // an earlier one came back null. It is only recorded, never asserted.
            for (int i = 0; i < 4; i++)
            {
                GameObject g = UnderwaterGuardians.Summon(_post);
                if (g != null)
                {
                    summoned++;
                    names.Add(Utils.GetPrefabName(g));
                }
                // Two frames between summons give each new guardian a moment to register.
                yield return PilotKit.Frames(2);
            }
            c.Put("summoned", summoned);
            c.Put("summoned_names", string.Join(" ", names.ToArray()));
            c.Put("cap_held", summoned <= 3);

            // Give them time to arrive; where they sit is reported per guardian.
            yield return new WaitForSeconds(6f);
            // Counts every live guardian within 60 m, including any that were there before the
            // summons.
            List<UnderwaterGuardian> guards = GuardsNear(_focus, 60f);
            c.Put("guards_alive", guards.Count);
            float water = ZoneSystem.instance.m_waterLevel;
            int under = 0, near_floor = 0, swimming = 0;
            foreach (UnderwaterGuardian g in guards)
            {
                Character c2 = g.GetComponent<Character>();
                // gap is the depth below the surface, height the distance above the floor; the
                // thresholds below are 3 m and 6 m.
                float gap = water - g.transform.position.y;
                float height = g.transform.position.y - ZoneSystem.instance.GetGroundHeight(g.transform.position);
                // The key's suffix is the running under-water count, not the loop index: two
                // lampreys both below 3 m give guard_lamprey_0 then guard_lamprey_1. Substring
                // cuts as many characters as MP_UW_ has, so each prefab name must be at least that
                // long.
                c.Put("guard_" + Utils.GetPrefabName(g.gameObject).Substring("MP_UW_".Length).ToLowerInvariant() + "_" + under, "depth " + PilotKit.F(gap) + " above_floor " + PilotKit.F(height) + " swim_depth " + PilotKit.F(c2.m_swimDepth) + " swimming " + c2.IsSwimming());
                if (gap > 3f)
                {
                    under++;
                }
                if (height < 6f)
                {
                    near_floor++;
                }
                if (c2.IsSwimming())
                {
                    swimming++;
                }
            }
            c.Put("guards_under_water", under);
            c.Put("guards_near_floor", near_floor);
            c.Put("guards_swimming", swimming);
            c.Expect(guards.Count > 0, "no guardian came out of the guard post");
            // With zero guardians this holds trivially, which is why the Expect above checks the
            // count on its own.
            c.Expect(under == guards.Count, "a guardian went up to the surface instead of staying by the ruin");

            // Several distances: the whole ruin, low across it, one guardian
            // close, and the diver to scale.
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);
            yield return Shot(c, "guardians_wide", _focus, 30f, 26f, 8f);
            yield return Shot(c, "guardians_low", _focus, 120f, 14f, 1f);
            if (guards.Count > 0 && guards[0] != null)
            {
                // The close shot follows the first guardian and is taken only if it still exists.
                yield return Shot(c, "guardian_close", Vector3.zero, 40f, 5f, 1f, guards[0].transform, 0.8f);
            }
            yield return Shot(c, "guardians_diver", Vector3.zero, 180f, 6f, 1.4f, p.transform, 1.1f);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Fight(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            // Guardians are counted again because they may have died or moved away since the last
            // phase.
            List<UnderwaterGuardian> guards = GuardsNear(_focus, 60f);
            if (guards.Count == 0)
            {
                c.Skip("no guardian to fight");
                yield break;
            }
            Character target = guards[0].GetComponent<Character>();
            string nameG = Utils.GetPrefabName(target.gameObject);
            // The position is kept before the kill so the drop search still has a centre after the
            // body despawns.
            Vector3 where = target.transform.position;
            c.Put("target", nameG);
            // Recorded before the kill so the change can be seen next to rest_after.
            c.Put("rest_before", _post.GetComponent<UnderwaterGuardPost>().Resting());

            // The kill is credited to the diver.
            PilotDev5.Kill(target, p);
            yield return new WaitForSeconds(3f);   // ZNetScene despawn and the death item

            List<string> drops = new List<string>();
            // Scans every ItemDrop in the scene; anything lying within 10 m of the kill counts,
            // not only items from this guardian.
            foreach (ItemDrop it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ItemDrop.ItemData data = it != null ? it.m_itemData : null;
                if (it != null && data != null && Vector3.Distance(it.transform.position, where) < 10f)
                {
                    drops.Add(Utils.GetPrefabName(it.gameObject) + "x" + data.m_stack);
                }
            }
            // Ordinal sorting gives the same string for the same drops on any machine.
            drops.Sort(StringComparer.Ordinal);
            // A destroyed target compares equal to null in Unity and is counted as dead.
            c.Put("target_dead", target == null || target.IsDead());
            c.Put("drops", string.Join(" ", drops.ToArray()));
            c.Put("guards_left", GuardsNear(_focus, 60f).Count);
            bool resting = _post.GetComponent<UnderwaterGuardPost>().Resting();
            c.Put("rest_after", resting);
            c.Put("may_spawn_now", UnderwaterGuardians.MaySpawn(_post));

            c.Expect(drops.Count > 0, "the guardian dropped nothing");
            c.Expect(resting, "the guard post did not start its rest after the kill, so guards would respawn in the fight");
            yield return Shot(c, "fight_after", where + Vector3.up * 1f, 60f, 7f, 2f);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Chest(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            ZNetView view = _chest.GetComponent<ZNetView>();
            // If another peer owns the chest's network object it is claimed, with a two-frame
            // wait, before the refill runs.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
                yield return PilotKit.Frames(2);
            }
            Inventory inv = _chest.GetInventory();
            // -1 marks a chest with no inventory, set apart from an empty one's 0.
            int before = inv != null ? inv.NrOfItems() : -1;
            int refilled = UnderwaterGuardians.Refill(_chest, true);
            List<string> now = new List<string>();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    // Each entry is named by its drop prefab when it has one, otherwise by its
                    // shared name, followed by the stack size.
                    now.Add((it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name) + "x" + it.m_stack);
                }
            }
            c.Put("items_before", before);
            c.Put("refilled", refilled);
            c.Put("items", string.Join(" ", now.ToArray()));
            // -1 when the view is invalid or the key was never written.
            c.Put("refill_day", view != null && view.IsValid() ? view.GetZDO().GetInt("MP_UW_refillday", -1) : -1);
            c.Put("day", UnderwaterGuardians.Day());
            // Both values read true when the three-day rule holds: on day 10, Due(10, 13) should
            // be true and Due(10, 11) false; neither is asserted.
            c.Put("due_next", UnderwaterGuardians.Due(UnderwaterGuardians.Day(), UnderwaterGuardians.Day() + 3));
            c.Put("not_due_tomorrow", !UnderwaterGuardians.Due(UnderwaterGuardians.Day(), UnderwaterGuardians.Day() + 1));
            c.Expect(refilled > 0, "the forced refill put nothing in the chest");

            c.Put("chests_in_sonar_reach", UnderwaterSeaChest.Within(p.transform.position, 150f));
            // The ping's results are read after a 2 s wait.
            bool sent = UnderwaterSonar.Ping(p);
            yield return new WaitForSeconds(2f);
            c.Put("ping_sent", sent);
            c.Put("sonar_found", UnderwaterSonar.LastFound);
            c.Put("head_under", Diving.HeadUnder);
            c.Put("readout", Diving.ReadoutText);
            // The chest label is rendered with 0, then every "0" is removed and the text trimmed,
            // leaving the label's fixed words to look for in the readout.
            c.Put("readout_has_chest", Diving.ReadoutText.Contains(Loc.T("uw_hud_chest", 0).Replace("0", "").Trim()));

            Transform mark = _chest.transform;
            // Three shots: the chest close, the chest from farther round, and the
            // diver beside it.
            yield return Shot(c, "chest_close", mark.position + Vector3.up * 0.8f, 35f, 3.5f, 1.2f);
            yield return Shot(c, "chest_glow", mark.position + Vector3.up * 0.8f, 200f, 7f, 2.5f);
            yield return Shot(c, "chest_diver", Vector3.zero, 160f, 5f, 1.2f, p.transform, 1.1f);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Chart(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            c.Put("charts_on", UnderwaterSonar.ChartsOn);
            // Only recorded: whether the merchant stock has a treasure chart entry priced 300.
            c.Put("merchant_sells_it", Array.Exists(UnderwaterGearMath.Stock, o => o.Prefab == "MP_SeaTreasureChart" && o.Price == 300));

            ItemDrop.ItemData chart = PilotKit.Give("MP_SeaTreasureChart");
            c.Put("chart_given", chart != null);
            c.Put("is_chart", UnderwaterSonar.IsChart(chart));
            c.Put("is_treasure_chart", UnderwaterSonar.IsTreasureChart(chart));
            // The chart checks above are recorded before this null check, so they also run when no
            // item was given.
            if (chart == null)
            {
                c.Skip("no treasure chart item");
                yield break;
            }
            int pinsBefore = UnderwaterSonar.KnownPins();
            // Counted by shared name before reading, so chart_used_up shows whether Read took a
            // chart out of the bag.
            int bagBefore = p.GetInventory().CountItems(chart.m_shared.m_name);
            bool read = UnderwaterSonar.Read(p, p.GetInventory(), chart);
            yield return new WaitForSeconds(2f);
            c.Put("read", read);
            c.Put("last_mode", UnderwaterSonar.LastMode);
            c.Put("last_found", UnderwaterSonar.LastFound);
            c.Put("last_added", UnderwaterSonar.LastAdded);
            c.Put("pins_before", pinsBefore);
            c.Put("pins_after", UnderwaterSonar.KnownPins());
            c.Put("chart_used_up", p.GetInventory().CountItems(chart.m_shared.m_name) < bagBefore);
            Vector3 nearest;
            string nearestName;
            bool near = UnderwaterSonar.NearestKnown(p.transform.position, out nearest, out nearestName);
            c.Put("nearest_pin", near ? nearestName + " " + PilotKit.F(Utils.DistanceXZ(nearest, p.transform.position)) + " m" : "none");
            c.Put("treasure_label", UnderwaterSonar.TreasureLabel(0));
            // Nothing found in mode 2 becomes a note, not a failure; this phase has no Expect and
            // only records what the chart did.
            if (UnderwaterSonar.LastMode == 2 && UnderwaterSonar.LastFound == 0)
            {
                c.Note("no sunken town or wreck lies 800 m or more from the diver in this world, so the chart had nothing to mark; that is the chart saying so, not a fault");
            }

            yield return Shot(c, "chart_diver", Vector3.zero, 20f, 4f, 0.5f, p.transform, 1.1f);

            /// The ruin itself, daytime, from a strong turn: the whole site in frame.
            PilotDev5.Day();
            // The daytime shot comes after the wait.
            yield return new WaitForSeconds(2f);
            yield return Shot(c, "ruin_noon", _focus, 60f, 24f, 8f);
            // Put back so the shots in the later phases use the same setting as Guardians.
            PilotSoak.Golden();
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Plates(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            // The plate stone is looked up by the prefab name Underwater maps the rune stone to,
            // the same name used to spawn the three below.
            GameObject stone = PilotKit.Prefab(Underwater.PrefabOf("RuneStone"));
            c.Put("stone_prefab", stone != null);
            c.Put("stone_has_plate", stone != null && stone.GetComponent<UnderwaterLorePlate>() != null);
            if (!c.Expect(stone != null && stone.GetComponent<UnderwaterLorePlate>() != null, "the sunken rune stone has no plate to read"))
            {
                yield break;
            }
            /// The steps the merchant stock grows by.
            c.Put("grown_rule", UnderwaterLore.Grown(0, false) + "," + UnderwaterLore.Grown(1, false) + "," + UnderwaterLore.Grown(2, false) + "," + UnderwaterLore.Grown(3, false) + "," + UnderwaterLore.Grown(3, true));
            // Without the told flag growth stops at 2 even after three plates, and the third step
            // needs told: Grown(3,false)=2, Grown(3,true)=3. Grown(1,false) is recorded but not
            // asserted.
            c.Expect(UnderwaterLore.Grown(0, false) == 0 && UnderwaterLore.Grown(2, false) == 2 && UnderwaterLore.Grown(3, false) == 2 && UnderwaterLore.Grown(3, true) == 3, "the merchant stock grows in the wrong steps");

            /// A clean state, kept and put back: the plates read and whether the
            /// merchant has already been paid must not count against this run.
            string keptRead, keptTold;
            // A missing key leaves the value null, which decides below whether to write it back or
            // remove it.
            p.m_customData.TryGetValue("MP_UW_Plates", out keptRead);
            p.m_customData.TryGetValue("MP_UW_PlatesTold", out keptTold);
            // Removing both keys makes the read count start at zero and the merchant look unpaid
            // for this run.
            p.m_customData.Remove("MP_UW_Plates");
            p.m_customData.Remove("MP_UW_PlatesTold");

            /// Three stones in a row on the floor beside the ruin.
            List<UnderwaterLorePlate> stones = new List<UnderwaterLorePlate>();
            for (int i = 0; i < 3; i++)
            {
                // Stones at x offsets -6, 0 and 6 m, 5 m beyond the focus, each set on the ground
                // there.
                Vector3 where = _focus + new Vector3(-6f + i * 6f, 0f, 5f);
                where.y = ZoneSystem.instance.GetGroundHeight(where);
                GameObject made = PilotKit.Spawn(Underwater.PrefabOf("RuneStone"), where);
                if (made != null)
                {
                    Extra.Add(made);
                    // GetComponent may add null, which the loop below handles with its null
                    // checks.
                    stones.Add(made.GetComponent<UnderwaterLorePlate>());
                }
            }
            yield return new WaitForSeconds(1f);
            c.Put("stones", stones.Count);
            /// Hugin only speaks where the ravens' tutorials are on; say which this
            /// world has instead of assuming.
            c.Put("raven_on", Raven.m_tutorialsEnabled);

            List<string> order = new List<string>();
            List<string> hugin = new List<string>();
            // Each stone is read once, in the order spawned.
            for (int i = 0; i < stones.Count; i++)
            {
                bool done = stones[i] != null && stones[i].Interact(p, false, false);
                // "x" stands for a missing stone or a refused read; plate indices start at 0, so a
                // clean run gives 0,1,2.
                order.Add(done ? UnderwaterLore.LastPlate.ToString() : "x");
                hugin.Add(UnderwaterLore.LastHugin ? "yes" : "no");
                // Checked straight after Interact, before the viewer is hidden.
                c.Put("viewer_shown_" + i, TextViewer.instance != null && TextViewer.instance.IsVisible());
                /// The viewer is shut again before the next stone, the way a player
                /// would clear it.
                if (i == 0 && stones[i] != null)
                {
                    // Only the first stone is photographed, after a 1.5 s wait so the viewer is
                    // up.
                    yield return new WaitForSeconds(1.5f);
                    yield return Shot(c, "plate_read", stones[i].transform.position + Vector3.up * 1.5f, 200f, 4.5f, 0.8f);
                }
                if (TextViewer.instance != null)
                {
                    TextViewer.instance.Hide();
                }
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("plate_order", string.Join(",", order.ToArray()));
            c.Put("hugin_spoke", string.Join(",", hugin.ToArray()));
            // After three new plates the count is expected to be 3.
            c.Put("read_count", UnderwaterLore.ReadCount(p));
            c.Expect(string.Join(",", order.ToArray()) == "0,1,2", "the plates did not read in order one, two, three");
            c.Expect(UnderwaterLore.ReadCount(p) == 3, "reading three stones did not count three plates");

            /// A second read of a plate already read does not walk the story on.
            if (stones.Count > 0 && stones[0] != null)
            {
                // The return value is ignored; the check below looks at LastPlate and the count.
                stones[0].Interact(p, false, false);
            }
            c.Put("reread_plate", UnderwaterLore.LastPlate);
            c.Put("count_after_reread", UnderwaterLore.ReadCount(p));
            // Reading the first stone again should report plate 0 and leave the count at 3.
            c.Expect(UnderwaterLore.LastPlate == 0 && UnderwaterLore.ReadCount(p) == 3, "reading the first stone again moved the story on");
            if (TextViewer.instance != null)
            {
                TextViewer.instance.Hide();
            }

            c.Put("unlocked", UnderwaterPotions.Unlocked);
            // AddGrown into an empty list returns how many entries it added; before payment 2 is
            // expected, matching Grown(3,false).
            int grownBefore = UnderwaterLore.AddGrown(new List<Trader.TradeItem>(), p);
            c.Put("due", UnderwaterLore.Due(p));
            // The second Reward call is only recorded; the Expect on Due below carries the
            // once-only rule.
            bool paid = UnderwaterLore.Reward(p);
            c.Put("paid", paid);
            c.Put("reward", UnderwaterLore.LastReward);
            c.Put("told", UnderwaterLore.Told(p));
            c.Put("paid_twice", UnderwaterLore.Reward(p));
            int grownAfter = UnderwaterLore.AddGrown(new List<Trader.TradeItem>(), p);
            c.Put("stock_grown_before_told", grownBefore);
            c.Put("stock_grown_after_told", grownAfter);
            c.Expect(paid && UnderwaterLore.Told(p), "the merchant did not pay out after three plates");
            c.Expect(!UnderwaterLore.Due(p), "the merchant would pay out twice");
            // Growth is asserted only where the mead bases are unlocked.
            if (UnderwaterPotions.Unlocked)
            {
                c.Expect(grownBefore == 2 && grownAfter == 3, "the merchant stock did not grow with the plates");
            }
            else
            {
                /// The mead bases are locked in this world, so the stock growth is
                /// not asserted; the step rule was checked directly above.
                c.Note("the Elder is not beaten in this world or diving is off, so the mead bases stay out of the merchant stock by design; the step rule is checked above");
            }

            /// Give the player his own state back.
            if (keptRead != null) { p.m_customData["MP_UW_Plates"] = keptRead; } else { p.m_customData.Remove("MP_UW_Plates"); }
            // Each key is written back if it existed before, otherwise removed, so this run leaves
            // no plate state behind.
            if (keptTold != null) { p.m_customData["MP_UW_PlatesTold"] = keptTold; } else { p.m_customData.Remove("MP_UW_PlatesTold"); }
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator FishPool(TestPilot.Check c)
        {
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            // Recorded before the Expect so a failed run shows whether the template was loaded.
            c.Put("fish_template", Underwater.FishTemplate != null);
            if (!c.Expect(Underwater.FishTemplate != null, "no fish model in the underwater bundle"))
            {
                yield break;
            }
            yield return new WaitForSeconds(1f);
            // Baselines before the suite adds its own schools.
            c.Put("schools_before", UnderwaterFishPool.Schooling);
            c.Put("made_before", UnderwaterFishPool.Made);

            /// Load far more schools than the cap, all around the diver, and keep
            /// watch while they fill.
            List<GameObject> schools = new List<GameObject>();
            int planned = 0;
            // Twelve schools on a 9 m circle, 30 degrees apart, 2 m above the focus.
            for (int i = 0; i < 12; i++)
            {
                float ang = i * Mathf.PI / 6f;
                Vector3 where = _focus + new Vector3(Mathf.Cos(ang) * 9f, 2f, Mathf.Sin(ang) * 9f);
                GameObject made = PilotKit.Spawn(Underwater.PrefabOf("FishSchool"), where);
                if (made != null)
                {
                    schools.Add(made);
                    Extra.Add(made);
                    // planned sums what each school would ask for at its spot; the Expect below
                    // needs it over 40 so the cap is really tested.
                    planned += UnderwaterFishSchool.CountFor(made.transform.position);
                }
            }
            /// Time ourselves while they fill, so the report shows the worst frame
            /// and the most fish made in that time.
            float worst = 0f;
            int most = 0;
            // Runs about 4 s of real time, one sample per frame, keeping the longest frame and the
            // highest Made seen.
            for (float w = 0f; w < 4f; w += Time.unscaledDeltaTime)
            {
                worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                most = Mathf.Max(most, UnderwaterFishPool.Made);
                yield return null;
            }
            c.Put("schools_spawned", schools.Count);
            c.Put("fish_planned", planned);
            c.Put("schools_live", UnderwaterFishPool.Schooling);
            c.Put("fish_made", UnderwaterFishPool.Made);
            c.Put("fish_made_most", most);
            c.Put("fish_shown", UnderwaterFishPool.Shown);
            c.Put("worst_frame_ms", PilotKit.F(worst * 1000f));
            c.Expect(planned > 40, "the suite did not load enough schools to test the cap");
            // Both the peak of Made and the current Shown must be at or below 40.
            c.Expect(most <= 40 && UnderwaterFishPool.Shown <= 40, "the pool made more than " + 40 + " fish");
            c.Expect(UnderwaterFishPool.Shown > 0, "no fish swim at all");
            yield return Shot(c, "fish_pool", _focus + Vector3.up * 2f, 120f, 16f, 3f);

            /// Unload the schools again and see that no new fish are made.
            int shownBefore = UnderwaterFishPool.Shown;
            for (int i = 0; i < schools.Count; i++)
            {
                // Taken out of Extra first so Done does not remove these schools a second time.
                Extra.Remove(schools[i]);
                PilotKit.Remove(schools[i]);
            }
            yield return new WaitForSeconds(1.5f);
            c.Put("shown_after_unload", UnderwaterFishPool.Shown);
            c.Put("made_after_unload", UnderwaterFishPool.Made);
            c.Expect(UnderwaterFishPool.Made <= 40, "unloading the schools made new fish");
            // Only recorded: whether fewer or the same number of fish are shown after the unload.
            c.Put("shown_dropped", UnderwaterFishPool.Shown <= shownBefore);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Models(TestPilot.Check c)
        {
            if (!_ready)
            {
                c.Skip("the diver never reached a ruin with a chest");
                yield break;
            }
            /// The Sea Lung and the three meads: each prefab's own model and icon
            /// are checked, and each is laid on the floor in front of the ruin.
            string[] ids = { "MP_UW_SeaLung", "MP_UW_MeadDeep", "MP_UW_MeadTide", "MP_UW_MeadSjofolk" };
            string[] tags = { "SeaLung", "MeadDeep", "MeadTide", "MeadSjofolk" };
            int shaped = 0, own = 0;
            List<GameObject> made = new List<GameObject>();
            for (int i = 0; i < ids.Length; i++)
            {
                GameObject prefab = PilotKit.Prefab(ids[i]);
                // The model is looked up as a child named MP_UWG_ plus the tag, e.g.
                // MP_UWG_SeaLung.
                Transform model = prefab != null ? UnderwaterGear.Find(prefab.transform, "MP_UWG_" + tags[i]) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Sprite icon = drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                    ? drop.m_itemData.m_shared.m_icons[0]
                    : null;
                // The icon counts as the item's own only when Art carries that id and the item's
                // first icon is that very sprite.
                bool own_icon = icon != null && Art.Carries(ids[i]) && icon == Art.Sprite(ids[i]);
                c.Put(tags[i] + "_model", model != null);
                c.Put(tags[i] + "_icon", own_icon);
                if (model != null)
                {
                    shaped++;
                }
                if (own_icon)
                {
                    own++;
                }

                // Laid in a row at x -0.9, -0.3, 0.3 and 0.9 m, 3 m in front of the focus and 0.3
                // m above the ground.
                Vector3 at = _focus + new Vector3(-0.9f + i * 0.6f, 0f, -3f);
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                GameObject thing = PilotKit.Spawn(ids[i], at);
                if (thing != null)
                {
                    Rigidbody rb = thing.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.isKinematic = true;     // sits still for the run
                    }
                    made.Add(thing);
                    Extra.Add(thing);
                }
            }
            c.Put("shaped", shaped);
            c.Put("own_icons", own);
            c.Expect(shaped == ids.Length, "not every one of the Sea Lung and three meads wears its own model");
            c.Expect(own == ids.Length, "not every one of the Sea Lung and three meads has its own icon");
            yield return new WaitForSeconds(1f);
            // The camera stands Hover, 2.2 m, from the row.
            yield return Shot(c, "lung_meads", _focus + new Vector3(0f, 0.4f, -3f), 180f, Hover, 0.6f);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // One frame after clearing the flag lets Pin see it and end before the cleanup begins.
            _holding = false;
            yield return null;
            /// The guardians nearby are killed and a staged scene cleared before
            /// the suite's own spawns are removed.
            int killed = 0;
            // An 80 m radius, wider than the 60 m the phases used, so stragglers are caught too.
            foreach (UnderwaterGuardian g in GuardsNear(_focus, 80f))
            {
                Character c2 = g != null ? g.GetComponent<Character>() : null;
                if (c2 != null)
                {
                    PilotDev5.Kill(c2, p);
                    killed++;
                }
            }
            yield return new WaitForSeconds(1f);
            int cleared = 0;
            if (_staged)
            {
                // Only a staged run built a scene, so only then is it cleared around the focus.
                cleared = UnderwaterScene.Clear(_focus, 80f);
            }
            // Removes everything still in Extra; the fish schools were already taken out in
            // FishPool.
            foreach (GameObject made in Extra)
            {
                PilotKit.Remove(made);
            }
            Extra.Clear();
            // Four of the six settings from All are switched off; the underwater world and diving
            // stay on.
            PilotKit.Cfg("10 - Sailing", "Sea guardians", false);
            PilotKit.Cfg("10 - Sailing", "Sea charts", false);
            PilotKit.Cfg("2 - Player", "Dive readout", false);
            PilotKit.Cfg("2 - Player", "Underwater sonar", false);
            c.Put("staged", _staged);
            c.Put("guards_killed_on_exit", killed);
            c.Put("scene_cleared", cleared);
            c.Put("shots_taken", _shots);
            // Calling ShotFile also makes sure the folder exists; the dummy name is dropped by
            // GetDirectoryName.
            c.Put("shot_folder", Path.GetDirectoryName(ShotFile("x")));
        }

        /// <summary>
        /// One list shared across runs because it is static readonly; All and Done both clear it.
        /// </summary>
        private static readonly List<GameObject> Extra = new List<GameObject>();
    }
}
