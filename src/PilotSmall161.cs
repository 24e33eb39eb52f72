/*
 * Registers four TestPilot suites that check 1.6.1 content in a running game: the mooring post
 * model and its tie and cast-off behaviour, grow lists that take added seconds beside multipliers,
 * and the rest pose and cast of a legendary staff. Each suite is a coroutine that changes settings
 * through PilotKit.Cfg, spawns prefabs or gives items, and runs named checks through t.Run. Those
 * checks record values with Put and assertions with Expect, and each suite then resets the
 * settings it changed. The combined suite yields the grow, staff and mooring suites in that order.
 * Screenshots come from one helper that moves the game camera and hides the HUD while it shoots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Verification suites for the 1.6.1 additions: the mooring posts, the three-part grow
    /// lists and the Draugadrottinn staff hold.
    /// </summary>
    internal static class PilotSmall161
    {
        /// <summary>
        /// Key of the combined suite and also the group name given to every t.Run, so checks from
        /// all three sub-suites report under one name.
        /// </summary>
        private const string S = "small161";
        internal static void Register()
        {
            // Indexer assignment overwrites any suite already stored under a key, so calling
            // Register again replaces the entries instead of adding more.
            TestPilot.Suites[S] = All;
            TestPilot.Suites["small161moor"] = MoorOnly;
            TestPilot.Suites["small161grow"] = GrowOnly;
            TestPilot.Suites["small161staff"] = StaffOnly;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Each sub-suite is yielded as a nested enumerator, so it runs to its end, including
            // its own setting resets, before the next one starts.
            yield return GrowOnly(t);
            yield return StaffOnly(t);
            yield return MoorOnly(t);
        }

        // ------------------------------------------------------------------ mooring posts

        private static IEnumerator MoorOnly(TestPilot t)
        {
            // Day and clear weather are set before the checks, and the Moor screenshots are taken
            // under them.
            PilotDev5.Day();
            Clear(true);
            // Model is a plain method wrapped in a lambda over the check, while Off and Moor are
            // coroutine methods passed directly with a float argument.
            yield return t.Run(S, "the mooring post is a log post with a cross peg and a far look",
                c => Model(c));
            yield return t.Run(S, "with Mooring posts off the post ties nothing", Off, 60f);
            yield return t.Run(S, "a mooring post ties a ship, holds it through a shove and casts it off",
                Moor, 300f);
            // Leaves the mooring setting off after the suite, even though Moor turns it on.
            PilotKit.Cfg("10 - Sailing", "Mooring posts", false);
            Clear(false);
        }

        private static void Clear(bool on)
        {
            // Sets EnvMan's debug environment to "Clear" when on and to an empty string when off;
            // when no EnvMan exists it does nothing.
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = on ? "Clear" : "";
        }

        private static IEnumerator GrowOnly(TestPilot t)
        {
            yield return t.Run(S, "grow lists read +seconds next to multipliers",
                c => Reads(c));
            yield return t.Run(S, "a crop takes its added seconds on top of its grow time", Crop, 60f);
            yield return t.Run(S, "bushes, babies, taming and breeding take added seconds", Animals, 60f);
            // Resets every grow setting the sub-checks touch, so a check that returned early, such
            // as Crop when no sapling appears, still leaves empty lists and a global multiplier of
            // 1.
            PilotKit.Cfg("5 - Production", "Crop grow times", "");
            PilotKit.Cfg("5 - Production", "Bush regrow times", "");
            PilotKit.Cfg("5 - Production", "Plant grow time multiplier", 1f);
            PilotKit.Cfg("6 - World", "Animal grow up times", "");
            PilotKit.Cfg("6 - World", "Taming times", "");
            PilotKit.Cfg("6 - World", "Breeding times", "");
        }

        private static IEnumerator StaffOnly(TestPilot t)
        {
            PilotDev5.Day();
            Clear(true);
            yield return t.Run(S, "Draugadrottinn stands upright at rest and casts like the Dead Raiser", Staff, 120f);
            PilotKit.ClearBag();
            Clear(false);
        }

        /// <summary>
        /// Three decimals in the invariant culture, so recorded values always use a dot, e.g. 2
        /// becomes "2.000" on any system locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        // The model: one near look, one far look that is the game's own low log mesh, a cross
        // peg on the post, the named holes the ship attaches to, and a collider that fits.
        private static void Model(TestPilot.Check c)
        {
            // The checks read the prefab itself, not a spawned copy.
            GameObject prefab = PilotKit.Prefab("MP_MooringPost");
            if (!c.Expect(prefab != null, "no mooring post prefab")) return;
            LODGroup lods = prefab.GetComponent<LODGroup>();
            // A missing LODGroup counts as zero looks, so the counts below record 0 and the length
            // check fails instead of throwing.
            LOD[] looks = lods != null ? lods.GetLODs() : new LOD[0];
            c.Put("lods", looks.Length);
            c.Put("near", looks.Length > 0 ? looks[0].renderers.Count(r => r != null) : 0);
            c.Put("far", looks.Length > 1 ? looks[1].renderers.Count(r => r != null) : 0);
            c.Expect(looks.Length == 2, "the post does not have a near and a far look");
            // The && keeps looks[1] from being read when there are fewer than two looks; every far
            // renderer must carry a mesh of that name, and a missing MeshFilter or mesh gives null
            // and fails.
            c.Expect(looks.Length == 2 && looks[1].renderers.All(r => r != null
                && r.GetComponent<MeshFilter>()?.sharedMesh?.name == "VerticalLog_lod"),
                "the far look does not use the game's low log mesh");
            // Find with a slash path looks one level down from the child New, so both pegs must
            // sit directly under it.
            c.Expect(prefab.transform.Find("New/peg") != null && prefab.transform.Find("New/peg_cross") != null,
                "no cross peg on the post");
            c.Expect(prefab.transform.Find("WornBroken/peg") != null, "the worn post has no peg");
            // Only the first box collider in the hierarchy is measured, and its height must be
            // within 0.01 of 2.
            BoxCollider collider = prefab.GetComponentsInChildren<BoxCollider>().FirstOrDefault();
            c.Put("collider", collider != null ? F(collider.size.y) + " high at " + F(collider.center.y) : "none");
            c.Expect(collider != null && Mathf.Abs(collider.size.y - 2f) < 0.01f, "the collider does not fit the post");
            // Triangle counts are recorded but not asserted; a mesh that is not CPU-readable
            // counts as 0, and triangles holds three indices per triangle, so 300 indices count as
            // 100.
            int nearTris = 0; int farTris = 0;
            foreach (Renderer r in looks.Length > 0 ? looks[0].renderers : new Renderer[0])
            {
                Mesh m = r?.GetComponent<MeshFilter>()?.sharedMesh;
                nearTris += m != null && m.isReadable ? m.triangles.Length / 3 : 0;
            }
            foreach (Renderer r in looks.Length > 1 ? looks[1].renderers : new Renderer[0])
            {
                Mesh m = r?.GetComponent<MeshFilter>()?.sharedMesh;
                farTris += m != null && m.isReadable ? m.triangles.Length / 3 : 0;
            }
            c.Put("tris_near", nearTris);
            c.Put("tris_far", farTris);
        }

        // Off: the post sits untouched and its button does nothing at all.
        private static IEnumerator Off(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // One frame passes after the change before MooringPost.On is read.
            PilotKit.Cfg("10 - Sailing", "Mooring posts", false);
            yield return null;
            c.Expect(!MooringPost.On, "the setting is off but the posts still work");
            // The post is spawned 3 m ahead only after the setting is off, and half a second
            // passes before its component is read.
            GameObject post = PilotKit.Spawn("MP_MooringPost", PilotKit.Ahead(3f, 0f));
            yield return new WaitForSeconds(0.5f);
            MooringPostPost comp = post != null ? post.GetComponent<MooringPostPost>() : null;
            // Expect returns its condition, so the hover and interact checks run only when the
            // component exists.
            if (c.Expect(comp != null, "no mooring post"))
            {
                c.Put("hover", PilotKit.Plain(comp.GetHoverText()));
                // Both texts go through PilotKit.Plain, so they are compared in the same form.
                c.Expect(PilotKit.Plain(comp.GetHoverText()).Contains(PilotKit.Plain(Loc.T("moor_off"))),
                    "the hover does not say mooring posts are off");
                comp.Interact(p, false, false);
                yield return null;
                // Every ship that MooringPost.Ships returns is checked, not just one; a ship
                // without a ZNetView passes a null ZDO to Moored.
                c.Expect(MooringPost.Ships().All(s => !MooringPost.Moored(s.GetComponent<ZNetView>()?.GetZDO())),
                    "a ship got tied while the setting is off");
            }
            // Removed whether or not the checks passed.
            PilotKit.Remove(post);
        }

        // On: put a karve at the coast by the post, tie it up, prove the rope, the peg hold with the
        // ship shoved and the heading kept, then cast off and check the rope goes.
        private static IEnumerator Moor(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Cfg("10 - Sailing", "Mooring posts", true);
            Vector3 coast; Vector3 land;
            // When Coast finds no water and land pair, the check is skipped rather than failed.
            if (!PilotRides.Coast(p.transform.position, out coast, out land))
            {
                c.Skip("no coast within 6 km");
                yield break;
            }
            // Teleports 2 m above the land point, then polls every half second for up to 90
            // seconds until teleporting has ended and the zone is loaded, then waits 3 more
            // seconds.
            p.TeleportTo(land + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(land)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);
            PilotDev5.Day();

            Vector3 here = land;
            // Flattened direction from the coast point to the land point; the post, the ship
            // heading and both camera spots are laid out from it.
            Vector3 seaward = here - coast;
            seaward.y = 0f;
            // The post stands at the solid ground height under the land point.
            float ground = ZoneSystem.instance.GetSolidHeight(here);
            GameObject post = PilotKit.Spawn("MP_MooringPost", new Vector3(here.x, ground, here.z));
            GameObject boat = PilotKit.Spawn("Karve", coast + Vector3.up * 0.5f);
            // If either spawn failed, both are removed and the check ends.
            if (!c.Expect(post != null && boat != null, "no mooring post or no karve"))
            {
                PilotKit.Remove(post);
                PilotKit.Remove(boat);
                yield break;
            }
            // Cross(up, d) turns d by 90 degrees about the vertical, so the ship lies across that
            // direction; for d = (0,0,1) it faces (1,0,0).
            boat.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, seaward.normalized));
            Vector3 ashore = Vector3.Cross(Vector3.up, seaward.normalized);
            // The player stands 6 m along that direction from the post and 4 m to the side, 1 m
            // up.
            p.TeleportTo(here + seaward.normalized * 6f + ashore * 4f + Vector3.up, Quaternion.identity, false);
            yield return new WaitForSeconds(4f);

            Ship ship = boat.GetComponent<Ship>();
            MooringPostPost comp = post.GetComponent<MooringPostPost>();
            ZDO zdo = boat.GetComponent<ZNetView>().GetZDO();
            // The gap is only recorded, while the rope height must be 1.15 above the post's pivot,
            // within 0.01.
            c.Put("gap", F(MooringPost.Gap(ship, comp.Top)));
            c.Put("rope_height", F(comp.Top.y - post.transform.position.y));
            c.Expect(Mathf.Abs(comp.Top.y - post.transform.position.y - 1.15f) < 0.01f, "the rope is not tied at the peg");
            {
                Vector3 focus = post.transform.position + Vector3.up * 0.9f;
                // Close shot of a point 0.9 m up the post, taken from 2.8 m along the
                // coast-to-land direction, 1.6 m to the side and 0.5 m up; the braces only scope
                // the locals.
                yield return Shot(c, "mooringpost_close", focus,
                    focus + seaward.normalized * 2.8f + ashore * 1.6f + Vector3.up * 0.5f, post);
            }
            c.Put("hover", PilotKit.Plain(comp.GetHoverText()));
            // The first interaction on a free ship ties it up.
            comp.Interact(p, false, false);
            yield return new WaitForSeconds(1f);
            // Everything after this needs a moored ship, so on failure both objects are removed
            // and the check ends.
            if (!c.Expect(MooringPost.Moored(zdo), "the post did not tie the ship up"))
            {
                PilotKit.Remove(post);
                PilotKit.Remove(boat);
                yield break;
            }
            // The rope is looked for as a child named MP_MooringRope on the boat.
            Transform ropeOn = boat.transform.Find("MP_MooringRope");
            LineRenderer rope = ropeOn != null ? ropeOn.GetComponent<LineRenderer>() : null;
            c.Expect(rope != null && rope.enabled, "no rope to the post");
            c.Expect(PilotKit.Plain(comp.GetHoverText()).Contains(PilotKit.Plain(Loc.T("moor_hover_cast"))),
                "the hover does not offer to cast off");

            // The tie point stored in the ship's ZDO, with the boat's current position as fallback
            // if the key is missing; the heading is kept as yaw.
            Vector3 at = zdo.GetVec3("MP_ShipMoorAt", boat.transform.position);
            float course = boat.transform.eulerAngles.y;
            {
                // Focus 40% of the way from the peg top to the boat; the camera sits 8 m to the
                // side of that rope line, 3 m along the coast-to-land direction and 4.5 m up.
                Vector3 shown = Vector3.Lerp(comp.Top, boat.transform.position, 0.4f);
                Vector3 over = Vector3.Cross(Vector3.up, (boat.transform.position - comp.Top).normalized);
                yield return Shot(c, "mooringpost_tied", shown,
                    shown + over * 8f + seaward.normalized * 3f + Vector3.up * 4.5f, post);
            }

            // Shove the ship and spin it: the peg has to hold it there.
            Rigidbody body = ShipAnchor.Body(ship);
            // For one second in 0.1 s steps, ten pushes in all, the body gets 4 m/s away from land
            // and a 0.6 rad/s spin; with no body the loop is skipped.
            for (float u = 0f; u < 1f && body != null; u += 0.1f)
            {
                body.linearVelocity = -seaward.normalized * 4f;
                body.angularVelocity = new Vector3(0f, 0.6f, 0f);
                yield return new WaitForSeconds(0.1f);
            }
            // Eight seconds for the mooring to pull the ship back.
            yield return new WaitForSeconds(8f);
            Vector3 now = boat.transform.position;
            // Drift is horizontal only, so bobbing does not count; DeltaAngle wraps, so 359 and 3
            // degrees differ by 4, not 356.
            float drift = Vector3.Distance(new Vector3(now.x, 0f, now.z), new Vector3(at.x, 0f, at.z));
            float turned = Mathf.Abs(Mathf.DeltaAngle(course, boat.transform.eulerAngles.y));
            c.Put("drift", F(drift));
            c.Put("turned", F(turned));
            c.Expect(drift < 2.5f, "the ship did not come back to where it was tied");
            c.Expect(turned < 12f, "the ship did not hold its heading");

            // A second interaction on the same post casts off.
            comp.Interact(p, false, false);
            yield return new WaitForSeconds(1f);
            c.Expect(!MooringPost.Moored(zdo), "casting off left the ship tied");
            // Unity's == null is also true for a destroyed component, so a destroyed rope passes
            // as well as a disabled one.
            c.Expect(rope == null || !rope.enabled, "the rope stayed after casting off");
            PilotKit.Remove(post);
            PilotKit.Remove(boat);
            yield return new WaitForSeconds(0.5f);
        }

        // ------------------------------------------------------------------ grow lists

        // The value's read, including the added seconds and what each multiplier spells out.
        private static void Reads(TestPilot.Check c)
        {
            // Expected readings: +600 is scale 1 plus 600 s, 0.5 is a plain multiplier, +90s is 90
            // s added, +-5 is skipped and leaves the shift Plain, 2x is scale 2; Turnip is never
            // looked up.
            string raw = "Carrot=+600, Barley=0.5, Onion=+90s, Flax=+-5, Turnip=fast, Oak=2x";
            // Read is called once per name on the same raw string, each time with that single
            // name.
            Shift carrot = PerType.Read(raw, "pilot grow list", new[] { "Carrot" });
            Shift barley = PerType.Read(raw, "pilot grow list", new[] { "Barley" });
            Shift onion = PerType.Read(raw, "pilot grow list", new[] { "Onion" });
            Shift flax = PerType.Read(raw, "pilot grow list", new[] { "Flax" });
            Shift oak = PerType.Read(raw, "pilot grow list", new[] { "Oak" });
            c.Put("carrot", F(carrot.Scale) + "x+" + F(carrot.Add));
            c.Put("barley", F(barley.Scale) + "x+" + F(barley.Add));
            c.Expect(Mathf.Approximately(carrot.Scale, 1f) && Mathf.Approximately(carrot.Add, 600f),
                "Carrot=+600 is not 600 added seconds");
            c.Expect(Mathf.Approximately(barley.Scale, 0.5f) && Mathf.Approximately(barley.Add, 0f),
                "Barley=0.5 is not a plain multiplier any more");
            c.Expect(Mathf.Approximately(onion.Add, 90f), "Onion=+90s is not 90 added seconds");
            c.Expect(flax.Plain, "Flax=+-5 was read instead of skipped");
            c.Expect(Mathf.Approximately(oak.Scale, 2f), "Oak=2x is not read as twice");
            // Seconds(1000, 2) must be 1000 × 2 + 600 = 2600, and Factor(1000, 1) must be (1000 ×
            // 1 + 600) / 1000 = 1.6.
            c.Expect(Mathf.Approximately(carrot.Seconds(1000f, 2f), 2600f), "1000 seconds at 2x plus 600 is not 2600");
            c.Expect(Mathf.Approximately(carrot.Factor(1000f, 1f), 1.6f), "the factor for 1000 seconds plus 600 is not 1.6");
        }

        /// <summary>
        /// Fetched by name through Harmony's AccessTools, which also finds non-public methods, and
        /// invoked with no arguments; the boxed result is cast to float.
        /// </summary>
        private static readonly MethodInfo PlantTime = AccessTools.Method(typeof(Plant), "GetGrowTime");
        private static float Grow(Plant plant) { return (float)PlantTime.Invoke(plant, null); }

        // The crop's seconds land on top of its grow time, so the global multiplier can no
        // longer scale them away.
        private static IEnumerator Crop(TestPilot.Check c)
        {
            // An empty list and a global 1 make the first reading the unmodified grow time.
            PilotKit.Cfg("5 - Production", "Crop grow times", "");
            PilotKit.Cfg("5 - Production", "Plant grow time multiplier", 1f);
            GameObject made = PilotKit.Spawn("sapling_carrot", PilotKit.Ahead(3f, 0f));
            yield return new WaitForSeconds(0.5f);
            Plant plant = made != null ? made.GetComponent<Plant>() : null;
            if (!c.Expect(plant != null, "no carrot sapling"))
            {
                PilotKit.Remove(made);
                yield break;
            }
            float plain = Grow(plant);
            PilotKit.Cfg("5 - Production", "Crop grow times", "Carrot=+600");
            yield return null;
            float added = Grow(plant);
            // With +600 still set, doubling the global must give plain × 2 + 600, so the added
            // seconds are not doubled.
            PilotKit.Cfg("5 - Production", "Plant grow time multiplier", 2f);
            yield return null;
            float doubled = Grow(plant);
            float least, most;
            // The range shown while planting; its low end must reach m_growTime × 2 + 599, one
            // second of slack.
            Planting.GrowTime(plant, out least, out most);
            // 0.5x with the global x2 is the plain time again.
            PilotKit.Cfg("5 - Production", "Crop grow times", "Carrot=0.5");
            yield return null;
            // With plain = 1000: 1000 × 2 × 0.5 = 1000, so this must match plain within a second.
            float halfAgain = Grow(plant);
            c.Put("plain", F(plain));
            c.Put("added", F(added));
            c.Put("doubled_added", F(doubled));
            c.Put("shown", F(least) + " to " + F(most));
            c.Put("x2_x0.5", F(halfAgain));
            c.Expect(Mathf.Abs(added - plain - 600f) < 1f, "Carrot=+600 did not add 600 seconds to the grow time");
            c.Expect(Mathf.Abs(doubled - (plain * 2f + 600f)) < 1f, "the global multiplier and the added seconds do not stack as time x2 + 600");
            c.Expect(least >= plant.m_growTime * 2f + 599f, "the grow time shown while planting leaves out the added seconds");
            c.Expect(Mathf.Abs(halfAgain - plain) < 1f, "Carrot=0.5 with the global x2 is no longer the plain time");
            // Resets here as well as in GrowOnly, so the carrot settings do not reach the Animals
            // check.
            PilotKit.Cfg("5 - Production", "Crop grow times", "");
            PilotKit.Cfg("5 - Production", "Plant grow time multiplier", 1f);
            PilotKit.Remove(made);
        }

        // Bushes, babies, taming and breeding: seconds added to each, scaling untouched.
        private static IEnumerator Animals(TestPilot.Check c)
        {
            // Uses prefabs and computes each time through the GrowthPatches helpers instead of
            // waiting for anything to grow.
            GameObject bushPrefab = PilotKit.Prefab("RaspberryBush");
            Pickable bush = bushPrefab != null ? bushPrefab.GetComponent<Pickable>() : null;
            GameObject growPrefab = PilotKit.Prefab("Boar_piggy");
            Growup grow = growPrefab != null ? growPrefab.GetComponent<Growup>() : null;
            GameObject animalPrefab = PilotKit.Prefab("Boar");
            Procreation mate = animalPrefab != null ? animalPrefab.GetComponent<Procreation>() : null;
            Tameable tame = animalPrefab != null ? animalPrefab.GetComponent<Tameable>() : null;
            if (!c.Expect(bush != null && grow != null && mate != null && tame != null,
                    "missing the raspberry bush, the piglet or the boar"))
                yield break;

            PilotKit.Cfg("5 - Production", "Bush regrow times", "Raspberry=+600");
            PilotKit.Cfg("6 - World", "Animal grow up times", "Boar=+600");
            PilotKit.Cfg("6 - World", "Taming times", "Boar=+600");
            PilotKit.Cfg("6 - World", "Breeding times", "Boar=+600");
            yield return null;
            // Minutes become seconds, then the multiplier; for base + 600 the multiplier must be
            // (base + 600) / base, e.g. 18000 s needs about 1.0333.
            float regrow = bush.m_respawnTimeMinutes * 60f *
                CysaRa.Patches.GrowthPatches.RegrowMultiplier(bush);
            // AnimalMultiplier gets the setting, its name, the piglet, its grown prefab and its
            // base time.
            float up = grow.m_growTime * CysaRa.Patches.GrowthPatches.AnimalMultiplier(
                Plugin.AnimalGrowUpTimes, "Animal grow up times", grow.gameObject, grow.m_grownPrefab, grow.m_growTime);
            float bred = mate.m_pregnancyDuration * CysaRa.Patches.GrowthPatches.BreedingMultiplier(mate);
            float tamed = tame.m_tamingTime * CysaRa.Patches.GrowthPatches.TamingFactor(tame);
            c.Put("regrow", F(bush.m_respawnTimeMinutes * 60f) + " -> " + F(regrow));
            c.Put("grow_up", F(grow.m_growTime) + " -> " + F(up));
            c.Put("breed", F(mate.m_pregnancyDuration) + " -> " + F(bred));
            c.Put("tame", F(tame.m_tamingTime) + " -> " + F(tamed));
            c.Expect(Mathf.Abs(regrow - (bush.m_respawnTimeMinutes * 60f + 600f)) < 1f,
                "Raspberry=+600 did not add 600 seconds to the regrow");
            c.Expect(Mathf.Abs(up - (grow.m_growTime + 600f)) < 1f, "Boar=+600 did not add 600 seconds to growing up");
            c.Expect(Mathf.Abs(bred - (mate.m_pregnancyDuration + 600f)) < 1f, "Boar=+600 did not add 600 seconds to breeding");
            c.Expect(Mathf.Abs(tamed - (tame.m_tamingTime + 600f)) < 1f, "Boar=+600 did not add 600 seconds to taming");
            PilotKit.Cfg("5 - Production", "Bush regrow times", "");
            PilotKit.Cfg("6 - World", "Animal grow up times", "");
            PilotKit.Cfg("6 - World", "Taming times", "");
            PilotKit.Cfg("6 - World", "Breeding times", "");
        }

        // ------------------------------------------------------------------ the staff hold

        private static Animator Body(Player p)
        {
            // Reads the player's m_animator field through Harmony's Traverse, falling back to the
            // first Animator among the children when that is null.
            return Traverse.Create(p).Field("m_animator").GetValue<Animator>() ?? p.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// Names of clips weighted above 0.05 on each layer's current and next state; layers past
        /// the base are skipped below weight 0.05, and the set drops repeats.
        /// </summary>
        private static HashSet<string> Playing(Animator anim)
        {
            HashSet<string> clips = new HashSet<string>();
            for (int i = 0; i < anim.layerCount; i++)
            {
                if (i > 0 && anim.GetLayerWeight(i) < 0.05f) continue;
                foreach (AnimatorClipInfo c in anim.GetCurrentAnimatorClipInfo(i).Concat(anim.GetNextAnimatorClipInfo(i)))
                    if (c.clip != null && c.weight > 0.05f)
                        clips.Add(c.clip.name);
            }
            return clips;
        }

        // One free cast: collect every clip that plays while it runs and the statei at rest.
        private static IEnumerator Cast(TestPilot.Check c, ItemDrop.ItemData item, string tag,
            HashSet<string> rest, HashSet<string> cast, bool shot)
        {
            // Unequips everything and equips only this item, then waits 1.5 s before reading the
            // rest clips.
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            yield return null;
            c.Expect(p.EquipItem(item), tag + " could not be equipped");
            yield return new WaitForSeconds(1.5f);
            Animator anim = Body(p);
            // The rest clips are merged into the caller's set, and the state value and the
            // right-hand match are recorded for Staff to read back.
            rest.UnionWith(Playing(anim));
            c.Put(tag + "_state", anim.GetInteger("statei"));
            c.Put(tag + "_right", GameAccess.RightItem(p) == item);
            c.Put(tag + "_rest", string.Join("+", rest.OrderBy(x => x)));
            if (shot)
                yield return Shot(c, "staffhold_rest", p.transform.position + Vector3.up * 1.1f,
                    p.transform.position + p.transform.forward * 2.6f + p.transform.right * 1.2f + Vector3.up * 1.4f, null);

            // Attack costs are zeroed so the cast can start without eitr, stamina or health, and
            // are restored after the sampling loop.
            Attack atk = item.m_shared.m_attack;
            float eitr = atk.m_attackEitr, stamina = atk.m_attackStamina;
            float health = atk.m_attackHealth, healthPart = atk.m_attackHealthPercentage;
            atk.m_attackEitr = 0f; atk.m_attackStamina = 0f;
            atk.m_attackHealth = 0f; atk.m_attackHealthPercentage = 0f;
            p.AddStamina(p.GetMaxStamina());
            // Starts the primary attack, with stamina topped up first.
            bool started = p.StartAttack(null, false);
            c.Put(tag + "_started", started);
            // With no shot wanted, snapped starts true and the loop only waits.
            bool snapped = !shot;
            // Samples for 2 s in 0.05 s steps, forty samples, and counts as cast only clips absent
            // at rest; when shooting, the shot replaces the wait of one early step.
            for (float w = 0f; w < 2f; w += 0.05f)
            {
                foreach (string name in Playing(anim)) if (!rest.Contains(name)) cast.Add(name);
                if (!snapped && w >= 0.1f)
                {
                    snapped = true;
                    yield return Shot(c, "staffhold_cast", p.transform.position + Vector3.up * 1.2f,
                        p.transform.position + p.transform.forward * 2.8f + p.transform.right * 1.6f + Vector3.up * 1.5f, null);
                }
                else yield return new WaitForSeconds(0.05f);
            }
            atk.m_attackEitr = eitr; atk.m_attackStamina = stamina;
            atk.m_attackHealth = health; atk.m_attackHealthPercentage = healthPart;
            c.Put(tag + "_cast", string.Join("+", cast.OrderBy(x => x)));
            yield return new WaitForSeconds(1f);
        }

        // The legend stands upright and casts like Dead Raiser.
        private static IEnumerator Staff(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // The legend entry is found by its prefab name.
            Legend legend = SupporterLegendaries.All.FirstOrDefault(l => l.Prefab == "MP_Legend_Draugadrottinn");
            ItemDrop.ItemData staff = PilotKit.Give("MP_Legend_Draugadrottinn");
            ItemDrop.ItemData raiser = PilotKit.Give("StaffSkeleton");
            if (!c.Expect(legend != null && staff != null && raiser != null, "could not give Draugadrottinn and the Dead Raiser"))
                yield break;
            c.Expect(LegendStaffHold.Stands(legend, staff.m_shared), "Draugadrottinn is not set to stand upright");
            HashSet<string> vanillaRest = new HashSet<string>(), vanillaCast = new HashSet<string>();
            // The Dead Raiser is cast first, without a shot, to collect the baseline clips.
            yield return Cast(c, raiser, "raiser", vanillaRest, vanillaCast, false);
            HashSet<string> rest = new HashSet<string>(), cast = new HashSet<string>();
            yield return Cast(c, staff, "staff", rest, cast, true);
            // Reads back values Cast recorded with Put as text: the state must equal 12 in
            // invariant form, and the hand check must read "True", bool's ToString.
            c.Expect(c.Data.TryGetValue("staff_state", out string state) && state == 12.ToString(CultureInfo.InvariantCulture),
                "Draugadrottinn at rest is not in the staff pose");
            c.Expect(c.Data.TryGetValue("staff_right", out string right) && right == "True", "Draugadrottinn is not in the right hand");
            // The staff must rest differently from the Dead Raiser.
            c.Expect(!rest.SetEquals(vanillaRest), "Draugadrottinn rests like the Dead Raiser, not like a staff");
            c.Expect(cast.Count > 0, "no cast animation played");
            // An overlap is required only when the Dead Raiser produced cast clips; full equality
            // is only recorded.
            c.Expect(vanillaCast.Count == 0 || cast.Overlaps(vanillaCast), "the cast does not play the Dead Raiser's animation");
            c.Put("same_cast", cast.SetEquals(vanillaCast));
            p.UnequipAllItems();
            // Removes every non-player character within 40 m, including anything the casts brought
            // in.
            foreach (Character near in PilotKit.Near<Character>(p.transform.position, 40f))
                if (near != null && near != p && !near.IsPlayer()) PilotKit.Remove(near.gameObject);
        }

        // Move the game camera somewhere else, hide the hud and shoot from there.
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, Vector3 from, GameObject keep)
        {
            // With no game camera, no shot is taken.
            if (GameCamera.instance == null) yield break;
            // GameCamera is disabled so it does not move the camera back, and the HUD state is
            // remembered so it is shown again only if it was visible.
            GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            Transform camera = GameCamera.instance.transform;
            camera.position = from;
            camera.LookAt(focus);
            // Real-time wait, so it ends even when game time is paused.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return PilotDev5.Shot(name, c);
            GameCamera.instance.enabled = true;
            if (Hud.instance != null & hud) Hud.instance.gameObject.SetActive(true);
        }
    }
}
