/*
 * Runs an in-game check of how a seated player's cape cloth hangs on boat benches and at a ship's
 * helm, with and without the SeatCape shelf. Register adds All to TestPilot.Suites, and All runs
 * the checks in a fixed order: find deep ocean, spawn a karve and a longship, then for each cape
 * sit on both benches and take the longship helm. Each seat check measures how much cloth hangs
 * below the player's origin while SeatCape.Off is set and again after it is cleared. The static
 * fields pass state between checks, so each check relies on the ones before it having run, and
 * Leave removes the boats and returns the player to the starting point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;


namespace CysaRa.Content
{
    internal static class PilotCapeSeat
    {
        /// <summary>
        /// Suite key, also passed as the group name to every Run call.
        /// </summary>
        private const string S = "capeseat";
        /// <summary>
        /// Each cape gets three seat checks, and Capes[0] is also the cape worn while Boats waits
        /// for cloth to appear.
        /// </summary>
        private static readonly string[] Capes = { "CapeDeerHide", "CapeFeather", "MP_Legend_AllarixUlfhednarCape" };

        /// <summary>
        /// Set by ToSea: x and z of the found water, with y replaced by the water level once the
        /// zone is loaded; Boats spawns relative to it.
        /// </summary>
        private static Vector3 _sea;
        /// <summary>
        /// Where the player stood before ToSea; Leave teleports back here.
        /// </summary>
        private static Vector3 _home;
        /// <summary>
        /// Spawned by Boats, read through the Bench lambdas in All, destroyed and nulled in Leave.
        /// </summary>
        private static Ship _karve;
        private static Ship _longship;


        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }


        /// <summary>
        /// Three decimals in the invariant culture, so 0.12345f becomes "0.123" with a dot under
        /// any locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }


        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // ToSea must run first because every later check reads _sea.
            yield return t.Run(S, "reach deep water", c => ToSea(c), 180f);
            yield return t.Run(S, "a karve and a longship float", c => Boats(c), 60f);
            // The foreach variable is fresh on each pass in current C#, so each lambda below keeps
            // its own cape.
            foreach (string cape in Capes)
            {
                // The seat is looked up through a lambda so Bench reads _karve when the check
                // runs, after Boats has set it.
                yield return t.Run(S, cape + " on the karve bench", c => Seat(c, cape, "karve", () => Bench(_karve), false), 120f);
                yield return t.Run(S, cape + " on the longship bench", c => Seat(c, cape, "longship", () => Bench(_longship), false), 120f);
                // Null when the longship or its controls are missing, which Seat reports as no
                // seat.
                yield return t.Run(S, cape + " at the longship helm", c => Seat(c, cape, "helm", () =>
                    _longship == null || _longship.m_shipControlls == null ? null : _longship.m_shipControlls.m_attachPoint, true), 120f);
            }
            // Runs after every seat check, so it catches a shelf left over from any of them.
            yield return t.Run(S, "shelves are gone once nobody sits", c => Gone(c), 30f);
            yield return Leave();
        }


        // Ocean with no land within 60 m or 200 m in any direction.
        private static bool Deep(float x, float z)
        {
            WorldGenerator world = WorldGenerator.instance;
            // The biome is checked first, so land biomes are rejected before any height is
            // sampled.
            if (world.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Ocean)
            {
                return false;
            }
            // 16 bearings 22.5 degrees apart at each of two radii gives 32 samples; a single one
            // above height 20 rejects the spot.
            foreach (float dist in new[] { 60f, 200f })
            {
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * 22.5f * Mathf.Deg2Rad;
                    if (world.GetHeight(x + Mathf.Cos(ang) * dist, z + Mathf.Sin(ang) * dist) > 20f)
                    {
                        return false;
                    }
                }
            }
            // The centre itself must also lie below height 20.
            return world.GetHeight(x, z) < 20f;
        }


        // A boat needs a zone loaded under it and floats afterwards, so find some water
        // first and let the player be taken there.
        private static IEnumerator ToSea(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 land = me.transform.position;
            _home = land;
            bool found = false;
            // Rings start at 200 m and grow by 150 m, so the last ring is at 8900 m; the first
            // deep spot found ends both loops.
            for (float dist = 200f; dist < 9000f && !found; dist += 150f)
            {
                // 24 bearings 15 degrees apart on each ring.
                for (int i = 0; i < 24 && !found; i++)
                {
                    float ang = i * 15f * Mathf.Deg2Rad;
                    float tx = land.x + Mathf.Cos(ang) * dist;
                    float tz = land.z + Mathf.Sin(ang) * dist;
                    if (Deep(tx, tz))
                    {
                        // The y of 30 is replaced by the water level further down once the zone is
                        // loaded.
                        _sea = new Vector3(tx, 30f, tz);
                        found = true;
                    }
                }
            }
            if (!c.Expect(found, "no deep ocean within 9 km"))
            {
                yield break;
            }
            me.TeleportTo(_sea + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Polls every 0.5 s for at most 90 s until the teleport has finished and the zone
            // under _sea is loaded, then waits 3 s more.
            for (float i = 0f; i < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_sea)); i += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            // Boats spawn 0.3 m above this height, so it must be the real water surface.
            _sea.y = ZoneSystem.instance.m_waterLevel;
            c.Put("sea", _sea);
            EnvMan.instance.SetDebugWind(0f, 0.05f);
            c.Expect(!me.IsTeleporting(), "still teleporting");
        }


        /// <summary>
        /// Returns null if the prefab is unknown or its instance has no Ship component; callers
        /// check for null.
        /// </summary>
        private static Ship Float(string prefab, Vector3 at)
        {
            GameObject hull = ZNetScene.instance.GetPrefab(prefab);
            if (hull == null)
            {
                return null;
            }
            return UnityEngine.Object.Instantiate<GameObject>(hull, at, Quaternion.identity).GetComponent<Ship>();
        }


        private static IEnumerator Boats(TestPilot.Check c)
        {
            // The karve sits 12 m to one side and the longship 16 m to the other, 28 m apart.
            _karve = Float("Karve", _sea + new Vector3(12f, 0.3f, 0f));
            _longship = Float("VikingShip", _sea + new Vector3(-16f, 0.3f, 0f));
            yield return new WaitForSeconds(4f);
            c.Expect(_karve != null, "no karve");
            c.Expect(_longship != null, "no longship");
            // Counts include inactive chairs; they are reported only, never checked.
            c.Put("karve_seats", _karve == null ? 0 : _karve.GetComponentsInChildren<Chair>(true).Length);
            c.Put("longship_seats", _longship == null ? 0 : _longship.GetComponentsInChildren<Chair>(true).Length);
            yield return Dress(Capes[0], c);
            float waited = 0f;
            // Waits up to 40 s for a cloth component; a timeout fails nothing and is only
            // recorded.
            while (waited < 40f && PilotKit.Me.GetComponentInChildren<MagicaCloth2.MagicaCloth>() == null)
            {
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }
            c.Put("warm_up_wait", waited);
            c.Put("warm_up_cloth", PilotKit.Me.GetComponentInChildren<MagicaCloth2.MagicaCloth>() != null);
        }


        /// <summary>
        /// Picks the chair whose attach point scores lowest on -|x| + 0.1|z| in the ship's local
        /// space, favouring seats far from the centreline. For example, x=1.2, z=3 scores -0.9 and
        /// beats x=0.2, z=0 at -0.2. On a tie the earlier chair is kept, and the result is null if
        /// no chair has an attach point.
        /// </summary>
        private static Transform Bench(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }
            Chair best = null;
            float bestScore = float.MaxValue;
            Chair[] chairs = ship.GetComponentsInChildren<Chair>(true);
            foreach (Chair chair in chairs)
            {
                if (chair == null || chair.m_attachPoint == null)
                {
                    continue;
                }
                Vector3 local = ship.transform.InverseTransformPoint(chair.m_attachPoint.position);
                float score = -Mathf.Abs(local.x) + Mathf.Abs(local.z) * 0.1f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = chair;
                }
            }
            return best == null ? null : best.m_attachPoint;
        }


        private static IEnumerator Dress(string cape, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // The bag is emptied first so only this kit is given and equipped.
            PilotKit.ClearBag();
            string[] kit = { "ArmorLeatherChest", "ArmorLeatherLegs", cape };
            foreach (string drop in kit)
            {
                ItemDrop.ItemData item = PilotKit.Give(drop, 1, 1);
                // A missing item is recorded as a failure, but the other items are still equipped.
                if (c.Expect(item != null, "could not give " + drop))
                {
                    me.EquipItem(item, true);
                }
            }
            yield return new WaitForSeconds(1.5f);
            // A cape that still has no cloth instance after 6 s is taken off and put on again.
            for (float i = 0f; i < 12f && me.GetComponentInChildren<MagicaCloth2.MagicaCloth>() == null; i += 0.5f)
            {
                // Only the pass where i reaches 6 redresses, so this happens once; after 12 s the
                // loop ends without failing even if no cloth ever appears.
                if (Mathf.Approximately(i, 6f))
                {
                    me.UnequipAllItems();
                    PilotKit.ClearBag();
                    foreach (string drop in kit)
                    {
                        ItemDrop.ItemData item = PilotKit.Give(drop, 1, 1);
                        if (item != null)
                        {
                            me.EquipItem(item, true);
                        }
                    }
                    c.Note("the cape had no cloth after 6 s, dressed again");
                }
                yield return new WaitForSeconds(0.5f);
            }
        }


        // A player may already be seated or steering. Get clean before anything else.
        private static IEnumerator SitDown(Transform seat, bool helm, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Used only for the helm, through m_shipControlls.
            Ship ship = seat.GetComponentInParent<Ship>();
            // At most five attempts, 0.5 s apart, to leave the helm and any seat.
            for (int i = 0; i < 5 && (me.IsAttached() || me.GetControlledShip() != null); i++)
            {
                if (me.GetControlledShip() != null)
                {
                    me.StopDoodadControl();
                }
                me.AttachStop();
                yield return new WaitForSeconds(0.5f);
            }
            // Places the player 0.6 m above and 0.6 m in front of the seat, facing it.
            me.TeleportTo(seat.position + Vector3.up * 0.6f + seat.forward * 0.6f, Quaternion.LookRotation(-seat.forward), false);
            yield return new WaitForSeconds(2.5f);
            // Up to six interactions 1 s apart, stopping as soon as the player has an attach
            // point.
            for (int i = 0; i < 6 && me.GetAttachPoint() == null; i++)
            {
                if (helm)
                {
                    ship.m_shipControlls.Interact(me, false, false);
                }
                else
                {
                    seat.GetComponentInParent<Chair>().Interact(me, false, false);
                }
                yield return new WaitForSeconds(1f);
            }
            c.Expect(me.GetAttachPoint() != null, helm ? "could not take the helm" : "could not sit on the bench");
        }


        // Which fraction of the player's cloth vertices sit below the player's origin.
        private static float Below(Player me, out int total, out string names)
        {
            total = 0;
            int below = 0;
            List<string> seen = new List<string>();
            // One mesh is reused for every bake and destroyed once all have been read.
            Mesh baked = new Mesh();
            foreach (SkinnedMeshRenderer smr in me.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Only skinned meshes that have a MagicaCloth parent count.
                if (smr == null || smr.GetComponentInParent<MagicaCloth2.MagicaCloth>() == null)
                {
                    continue;
                }
                seen.Add(smr.name);
                // Baking gives the current deformed vertices in renderer space, which are then
                // moved through world space into the player's space.
                smr.BakeMesh(baked);
                foreach (Vector3 v in baked.vertices)
                {
                    Vector3 world = smr.transform.TransformPoint(v);
                    Vector3 local = me.transform.InverseTransformPoint(world);
                    total++;
                    // Only vertices more than 4 cm below the origin count, so 300 of 1200 gives
                    // 0.25.
                    if (local.y < -0.04f)
                    {
                        below++;
                    }
                }
            }
            UnityEngine.Object.Destroy(baked);
            names = string.Join(",", seen.ToArray());
            // With no vertices the result is 0, and Seat then skips judging.
            return total <= 0 ? 0f : (below / (float)total);
        }


        private static IEnumerator Shots(string tag, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            GameCamera cam = GameCamera.instance;
            // The game camera is disabled so it stops moving the view while its Camera is placed
            // by hand.
            Camera eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            if (cam != null)
            {
                cam.enabled = false;
            }
            if (Hud.instance != null)
            {
                Hud.instance.gameObject.SetActive(false);
            }
            Vector3 focus = me.transform.position + Vector3.up * 0.55f;
            Vector3[] dirs = { -me.transform.forward, me.transform.right, me.transform.forward * 0.7f + me.transform.right * 0.7f - me.transform.up * 0.2f };
            string[] names = { "behind", "side", "quarter" };
            for (int i = 0; i < 3; i++)
            {
                Vector3 d = dirs[i];
                // Dropping y flattens each direction, so the downward part of the quarter view has
                // no effect after normalising.
                d.y = 0f;
                d = d.normalized;
                // The camera sits 2.4 m out horizontally and 0.55 m above the focus, about 1.1 m
                // above the player's origin.
                eye.transform.position = focus + d * 2.4f + Vector3.up * 0.55f;
                eye.transform.LookAt(focus);
                yield return new WaitForSeconds(0.6f);
                yield return PilotDev5.Shot(tag + "_" + names[i], c);
            }
            // The HUD and game camera are turned back on only after all three shots are taken.
            if (Hud.instance != null)
            {
                Hud.instance.gameObject.SetActive(true);
            }
            if (cam != null)
            {
                cam.enabled = true;
            }
        }


        private static IEnumerator Seat(TestPilot.Check c, string cape, string where, Func<Transform> find, bool helm)
        {
            Player me = PilotKit.Me;
            Transform seat = find();
            if (!c.Expect(seat != null, "no seat on the " + where))
            {
                yield break;
            }
            yield return Dress(cape, c);
            // Shelf disabled before sitting, so the first measurement shows the cape without it.
            SeatCape.Off = true;
            yield return SitDown(seat, helm, c);
            if (me.GetAttachPoint() == null)
            {
                // Cleared on this early exit so later checks do not start with the shelf disabled.
                SeatCape.Off = false;
                yield break;
            }
            SeatCape watch = me.GetComponent<SeatCape>();
            c.Expect(watch != null, "the player has no SeatCape");
            c.Put("sitting_tag", me.IsSitting());
            c.Put("attach_point", seat.name);
            yield return new WaitForSeconds(3f);
            int totalBefore;
            string names;
            float before = Below(me, out totalBefore, out names);
            c.Put("cloths", names);
            c.Put("verts", totalBefore);
            c.Put("below_before", F(before));
            c.Put("shelf_before", watch != null && watch.Seated ? "yes" : "no");
            yield return Shots("capeseat_" + where + "_" + cape + "_before", c);
            // Clearing Off lets the shelf come up; after 3.5 s the cloth is measured again.
            SeatCape.Off = false;
            yield return new WaitForSeconds(3.5f);
            int totalAfter;
            float after = Below(me, out totalAfter, out names);
            c.Put("below_after", F(after));
            c.Put("shelf_after", watch != null && watch.Seated ? "yes" : "no");
            c.Put("shelf_held", watch == null ? -1 : watch.Held);
            c.Put("shelf_local_y", watch != null && watch.Shelf != null ? F(watch.Shelf.localPosition.y) : "none");
            yield return Shots("capeseat_" + where + "_" + cape + "_after", c);
            c.Expect(watch == null || watch.Seated, "the shelf did not come up while seated");
            // Zero vertices before means there was no cloth to compare, so the cloth checks are
            // skipped.
            if (totalBefore == 0)
            {
                c.Skip("the cape showed no cloth at all, so there is nothing to judge here");
            }
            else
            {
                c.Expect(watch == null || watch.Held > 0, "the shelf reached no cloth");
                // Equal fractions pass; only a rise fails.
                c.Expect(after <= before, "more of the cape hangs below the seat with the shelf than without");
            }
            // Stand up again and check nothing is left behind.
            if (me.GetControlledShip() != null)
            {
                me.StopDoodadControl();
            }
            me.AttachStop();
            yield return new WaitForSeconds(0.5f);
            // After 0.5 s standing, the shelf must be down and Held back at zero.
            c.Expect(watch == null || !watch.Seated, "the shelf stayed after standing up");
            c.Expect(watch == null || watch.Held == 0, "cloth lists were not given back after standing up");
        }


        private static IEnumerator Gone(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (me.GetControlledShip() != null)
            {
                me.StopDoodadControl();
            }
            me.AttachStop();
            yield return new WaitForSeconds(1f);
            int live = 0;
            // Only active transforms are searched, so a hidden shelf is not counted.
            foreach (Transform t in me.GetComponentsInChildren<Transform>(false))
            {
                if (t.name == "MP_SeatCapeShelf")
                {
                    live++;
                }
            }
            c.Put("live_shelves", live);
            c.Expect(live == 0, "a shelf is still active on a standing player");
            // Left cleared whatever the result, so the suite does not end with the shelf disabled.
            SeatCape.Off = false;
        }


        private static IEnumerator Leave()
        {
            Player me = PilotKit.Me;
            if (me.GetControlledShip() != null)
            {
                me.StopDoodadControl();
            }
            me.AttachStop();
            yield return new WaitForSeconds(1f);
            // The boats are removed through ZNetScene, and both fields are then nulled so a later
            // run spawns fresh ones.
            foreach (Ship ship in new[] { _karve, _longship })
            {
                if (ship != null)
                {
                    ZNetScene.instance.Destroy(ship.gameObject);
                }
            }
            _karve = null;
            _longship = null;
            // Returns 0.5 m above the position saved at the start of ToSea.
            me.TeleportTo(_home + Vector3.up * 0.5f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            yield return PilotKit.Settle(90f);
            yield return new WaitForSeconds(2f);
        }
    }
}
