/*
 * Registers a test-pilot suite that turns on the underwater features, takes a fully geared diver
 * to a sunken ruin and saves camera stills of the ruin pieces, the diver and a merchant stall. The
 * five checks run in order and share static state. Reach sets the hold point, the camera focus,
 * the staged flag and the ready flag, and Ruins, Diver and Merchant skip unless that ready flag is
 * set. While the holding flag is on, a Pin coroutine keeps the player at the hold point, so later
 * checks move the diver by changing that point or by stopping the pin, teleporting and starting it
 * again. Done removes whatever staging placed, and each saved PNG raises a shared counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content
{
    // What the sunken places look like. The dive stages and sonar are covered by the other suites;
    // this one puts a diver on the ruin kit. If the world already has a sunken town or market the
    // diver goes to it, otherwise the mp_underwater_scene layout and a ring of the ruin pieces are
    // staged on an open patch of sea floor and that is said out loud every time it happens.
    internal static class PilotShowSea
    {
        /// <summary>
        /// Used as the suite key, as the group name for every check run, and as the name of the
        /// shot subfolder.
        /// </summary>
        private const string S = "showsea";
        /// <summary>
        /// Height above the ground at which the diver is held; the merchant_stall shot also reuses
        /// it as its up value.
        /// </summary>
        private const float Hover = 2.2f;

        /// <summary>
        /// Short names, without the MP_UW_ prefix. Ring turns them into prefabs through
        /// Underwater.PrefabOf, and Ruins matches them against the keys from Near. Their order sets
        /// the ring angles: with twelve names, piece i sits at i times 30 degrees.
        /// </summary>
        private static readonly string[] Pieces = new[]
        {
            "Arch", "Stairs", "Plinth", "Column", "ColumnTall", "WallBroken",
            "GiantShell", "Anchor", "ShipRibs", "CoralTeal", "KelpTall", "Mushrooms",
        };

        /// <summary>
        /// Ring pieces placed by hand in this run; Done removes them only when the scene was
        /// staged.
        /// </summary>
        private static readonly List<GameObject> Extra = new List<GameObject>();

        /// <summary>
        /// Position that Pin writes to the player every frame; changing it moves a held diver
        /// without restarting Pin.
        /// </summary>
        private static Vector3 _hold;
        /// <summary>
        /// Loop condition for Pin; clearing it ends the running Pin the next time it resumes.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Point the site shots aim at, 2 m above the ground at the ruin; Done also clears staged
        /// objects around it.
        /// </summary>
        private static Vector3 _focus;
        /// <summary>
        /// Set only when no world site was found and the scene was built by hand; Done's cleanup
        /// depends on it.
        /// </summary>
        private static bool _staged;
        /// <summary>
        /// Set only at the very end of Reach, so any early exit there makes the later checks skip.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Count of stills whose PNG exists after capture, reported by each check that shoots.
        /// </summary>
        private static int _shots;

        internal static void Register()
        {
            // Maps the suite key to All in TestPilot's suite table.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Day preset and feature switches are applied before any check, so every check sees
            // diving, sonar and the readout turned on.
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            PilotKit.Cfg("2 - Player", "Underwater sonar", true);
            PilotKit.Cfg("2 - Player", "Dive readout", true);
            // Resets counters and flags, so a rerun of the suite starts with no site, no staging
            // and no shots.
            _shots = 0;
            _ready = false;
            _staged = false;
            Extra.Clear();
            yield return new WaitForSeconds(1.0f);

            // Each check is yielded in turn, so they run one after another and later ones see the
            // state left by Reach.
            yield return t.Run(S, "a diver in full gear reaches a sunken ruin, found in the world or staged on the sea floor", c => Reach(c), 300f);
            yield return t.Run(S, "the ruin kit from wide, low and close", c => Ruins(c), 300f);
            yield return t.Run(S, "the diver with the Sea Lung, a sonar ping and the dive readout", c => Diver(c), 180f);
            yield return t.Run(S, "the Sjo-folk merchant at his stall", c => Merchant(c), 240f);
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 60f);
        }

        /// <summary>A file name for this suite, so the PNGs land in shots/showsea beside the output folder.</summary>
        private static string ShotFile(string name)
        {
            // Goes up one level from OutDir into shots/showsea; for example, OutDir run/out
            // resolves to the full path of run/shots/showsea. CreateDirectory does nothing if the
            // folder already exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            // For example, the name ruins_wide gives showsea_ruins_wide.png.
            return Path.Combine(dir, "showsea_" + name + ".png");
        }

        /// <summary>Aim the camera and take a still; it counts once the file is there.</summary>
        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn,
            float far, float up, Transform follow = null, float lift = 1.25f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
            // The counter rises only if Vista left a file at that path, so a capture that wrote
            // nothing is not counted.
            if (File.Exists(file)) _shots++;
        }

        /// <summary>
        /// Each frame sets the player's position to _hold and zeroes its rigidbody velocity, so the
        /// diver cannot drift between shots. The loop ends once holding is cleared or there is no
        /// local player.
        /// </summary>
        private static IEnumerator Pin()
        {
            while (_holding && PilotKit.Me != null)
            {
                Player me = PilotKit.Me;
                me.transform.position = _hold;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.zero;
                yield return null;
            }
        }

        /// <summary>
        /// Picks the location instance nearest to from, by horizontal distance only, among those
        /// whose prefab KindOf maps to 0 or 1. It returns false when running remote, when there is
        /// no zone system, or when no such location exists; in that case away stays at
        /// float.MaxValue and kind stays "none".
        /// </summary>
        private static bool Site(Vector3 from, out Vector3 site, out string kind, out float away)
        {
            site = Vector3.zero;
            kind = "none";
            away = float.MaxValue;
            ZoneSystem zs = ZoneSystem.instance;
            if (PilotKit.Remote || zs == null || zs.m_locationInstances == null) return false;
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                int kindIdx = li.m_location != null
                    ? UnderwaterGearMath.KindOf(li.m_location.m_prefabName) : -1;
                // Locations with no location data get -1 and are skipped, along with every kind
                // other than 0 and 1.
                if (kindIdx != 0 && kindIdx != 1) continue;
                float d = Utils.DistanceXZ(li.m_position, from);
                // The strict comparison keeps the first of two equally distant sites.
                if (d >= away) continue;
                away = d;
                site = li.m_position;
                kind = UnderwaterGearMath.Spots[kindIdx].Name;
            }
            return away < float.MaxValue;
        }

        /// <summary>
        /// A place on the sea floor with open water and a little cover around it, a few hundred
        /// metres out. Used only when the world has no sunken town or market of its own.
        /// </summary>
        private static bool Stage(out Vector3 spot)
        {
            // Walks rings around the world origin, not around the player, at radii 250, 370 and so
            // on up to 2290 m, which makes 18 rings. Each ring is tried at 12 angles 30 degrees
            // apart, and the first point that passes is returned, so nearer rings win. The
            // returned spot has y set to 0, and the caller works out the height.
            float water = ZoneSystem.instance.m_waterLevel;
            WorldGenerator wg = WorldGenerator.instance;
            for (float r = 250f; r <= 2400f; r += 120f)
            {
                for (int k = 0; k < 12; k++)
                {
                    float ang = k * Mathf.PI / 6f;
                    Vector3 p = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    float d = water - wg.GetHeight(p.x, p.z);
                    // Depth is water level minus terrain height; with water at 30 and ground at
                    // 16, the depth is 14, which is inside the 11 to 16 m window.
                    if (d < 11f || d > 16f) continue;
                    if (wg.GetBiome(p.x, p.z) != Heightmap.Biome.Ocean) continue;
                    bool open = true;
                    // Eight probes 30 m out at 45 degree steps must each be 9 to 22 m deep. The
                    // loop stops at the first probe that fails.
                    for (int a = 0; a < 8 && open; a++)
                    {
                        float ang2 = a * Mathf.PI / 4f;
                        float d2 = water - wg.GetHeight(p.x + Mathf.Cos(ang2) * 30f,
                            p.z + Mathf.Sin(ang2) * 30f);
                        open = d2 >= 9f && d2 <= 22f;
                    }
                    if (!open) continue;
                    spot = p;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Places each piece whose prefab exists on a 9 m circle around centre, starting from
        /// forward. The angle comes from the piece's index, so a missing prefab leaves a gap in the
        /// ring instead of shifting the others. Returns how many pieces were placed.
        /// </summary>
        private static int Ring(Vector3 centre, Vector3 forward)
        {
            int n = 0;
            for (int i = 0; i < Pieces.Length; i++)
            {
                GameObject prefab = PilotKit.Prefab(Underwater.PrefabOf(Pieces[i]));
                if (prefab == null) continue;
                float ang = (float)i / Pieces.Length * 360f;
                Vector3 at = centre + Quaternion.Euler(0f, ang, 0f) * forward * 9f;
                // Sunk 0.15 m below the ground height at that point.
                at.y = ZoneSystem.instance.GetGroundHeight(at) - 0.15f;
                // The direction to the centre is flattened, so each piece turns toward the middle
                // without tilting.
                Vector3 face = centre - at;
                face.y = 0f;
                GameObject o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(face.normalized));
                Extra.Add(o);
                n++;
            }
            return n;
        }

        /// <summary>One transform per MP_UW_ piece in range, nearest of each kind kept.</summary>
        private static Dictionary<string, Transform> Near(Vector3 at, float reach)
        {
            // Scans every valid ZNetView and keeps those whose prefab name starts with MP_UW_ and
            // that lie within reach in full 3D distance. The key is the rest of the name, so
            // MP_UW_Arch becomes Arch. Any MP_UW_ prefab counts, so keys outside Pieces can
            // appear.
            var found = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (z == null || !z.IsValid()) continue;
                string name = Utils.GetPrefabName(z.gameObject);
                if (!name.StartsWith("MP_UW_", StringComparison.Ordinal)) continue;
                if (Vector3.Distance(z.transform.position, at) > reach) continue;
                string key = name.Substring("MP_UW_".Length);
                Transform prior;
                // When a key repeats, the nearer transform replaces the one already stored.
                if (!found.TryGetValue(key, out prior) ||
                    Vector3.Distance(z.transform.position, at) < Vector3.Distance(prior.position, at))
                    found[key] = z.transform;
            }
            return found;
        }

        private static IEnumerator Reach(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            c.Put("underwater_on", Underwater.On);
            c.Put("have_models", Underwater.HaveModels);
            c.Put("have_ruins", Underwater.HaveRuins);
            // Both the feature and the model bundle are required; stopping here leaves _ready
            // false, so the later checks skip.
            if (!c.Expect(Underwater.On && Underwater.HaveModels,
                "Underwater world is off or the mp_underwater bundle is missing")) yield break;

            yield return PilotDev5.OnLand(c);
            // Unequips and empties the bag so that only the listed gear is worn; two frames then
            // pass before equipping.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);
            // Counts only the items that were both given and equipped. The count is recorded, not
            // asserted.
            int worn = 0;
            foreach (string prefab in new[]
            {
                "MP_UW_DivingHelmet", "MP_UW_DivingChest",
                "MP_UW_DivingLegs", "MP_UW_Trident",
                "MP_UW_SeaLung",
            })
            {
                ItemDrop.ItemData it = PilotKit.Give(prefab);
                if (it != null && p.EquipItem(it)) worn++;
            }
            c.Put("gear_worn", worn);

            Vector3 site;
            string kind;
            float away;
            // Searches from wherever the player stands after OnLand.
            bool found = Site(p.transform.position, out site, out kind, out away);
            c.Put("site_found", found);
            c.Put("site_kind", kind);
            c.Put("site_distance", found ? PilotKit.F(away) : "none");

            if (!found)
            {
                // The fallback runs only without a world site; if it also fails, the check ends
                // with _ready false.
                bool got = Stage(out site);
                c.Put("stage_spot", got ? site.ToString("F0") : "none");
                if (!c.Expect(got, "no sunken town or market in this world and no open sea floor "
                    + "11 to 16 m deep within 2.4 km")) yield break;
                _staged = true;
            }

            // The diver goes to the site, or to the stage.
            Vector3 there = _staged ? site : new Vector3(site.x + 7f, site.y, site.z);
            WorldGenerator wg = WorldGenerator.instance;
            // Height is terrain height at the site plus Hover; ground at -12 gives -9.8. Off a
            // world site, the diver stands 7 m along +x from its centre.
            Vector3 spot2 = new Vector3(there.x, wg.GetHeight(site.x, site.z) + Hover, there.z);
            p.TeleportTo(spot2, Quaternion.identity, true);
            // Polls every 0.5 s for up to 90 s until the teleport has finished and the zone is
            // loaded, then waits a fixed 4 s more.
            for (float w = 0f; w < 90f; w += 0.5f)
            {
                if (!p.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(spot2)) break;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(4.0f);
            // Ground height is read again after the zone has loaded, and the hold point is set
            // Hover above it before Pin starts on the player.
            float floor = ZoneSystem.instance.GetGroundHeight(spot2);
            _hold = new Vector3(spot2.x, floor + Hover, spot2.z);
            _holding = true;
            p.StartCoroutine(Pin());
            yield return PilotKit.Frames(2);

            // When staged, the diver faces 12 m along world +z from the hold point; otherwise the
            // diver faces the site centre.
            Vector3 ahead = _staged ? _hold + Vector3.forward * 12f
                : new Vector3(site.x, floor, site.z);
            PilotDev5.Face(p, ahead);
            yield return PilotKit.Frames(2);
            // Depth is water level minus the floor under the hold point.
            c.Put("depth", PilotKit.F(ZoneSystem.instance.m_waterLevel - floor));
            c.Put("lung_worn", UnderwaterPotions.LungWorn(p));

            if (_staged)
            {
                // The refusal is taken once, up front, not discovered piece by piece. The refusal
                // and the counts are recorded rather than asserted: what a missing piece costs is
                // that piece, not the diver being in the right place.
                string refusal = UnderwaterScene.Refusal(p);
                // A null refusal is stored as an empty string, and the scene is built only when
                // there is no refusal.
                c.Put("refusal", refusal ?? "");
                int scene = 0, missing = 0;
                if (refusal == null) scene = UnderwaterScene.Build(p, out missing);
                // Flattened facing after Face. The ring centre is 12 m ahead and its radius is 9
                // m, so the pieces lie 3 to 21 m from the diver horizontally.
                Vector3 forward = p.transform.forward;
                forward.y = 0f;
                forward.Normalize();
                int rn = Ring(_hold + forward * 12f, forward);
                c.Put("scene_placed", scene);
                c.Put("scene_missing", missing);
                c.Put("ring_placed", rn);
                c.Note("no sunken town or market in this world, so the ruin kit was staged by hand "
                    + "on the sea floor with the mp_underwater_scene layout plus a ring of the new "
                    + "ruin pieces; these shots show the pieces, not a world site");
                _focus = _hold + forward * 12f;
                // The focus is the ring centre, lifted to 2 m above the ground there.
                _focus.y = ZoneSystem.instance.GetGroundHeight(_focus) + 2f;
                // Staged pieces get 6 s to settle; a world site gets 3 s.
                yield return new WaitForSeconds(6.0f);
            }
            else
            {
                _focus = new Vector3(site.x, ZoneSystem.instance.GetGroundHeight(site) + 2f, site.z);
                c.Note("a real " + kind + " site from world generation, nothing placed by hand");
                yield return new WaitForSeconds(3.0f);
            }

            // Sorted with ordinal comparison so the recorded list is in a stable order.
            List<string> near = new List<string>(Near(_focus, 45f).Keys);
            near.Sort(StringComparer.Ordinal);
            c.Put("pieces_near", string.Join(" ", near.ToArray()));
            c.Put("pieces_near_count", near.Count);
            // Only reached when every step above went through.
            _ready = true;
        }

        private static IEnumerator Ruins(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready) { c.Skip("the diver never reached a ruin"); yield break; }

            // Golden preset for the site shots, with 2 s to take effect.
            PilotSoak.Golden();
            yield return new WaitForSeconds(2.0f);

            // The site as a whole: the kit reads from here.
            yield return Shot(c, "ruins_wide", _focus, 20f, 30f, 9f);
            // The three site views differ only in the turn, far and up values passed: wide is
            // 20/30/9, low is 110/16/1 and high is 200/24/14.
            yield return Shot(c, "ruins_low", _focus, 110f, 16f, 1f);
            yield return Shot(c, "ruins_high", _focus, 200f, 24f, 14f);

            // The diver dwarfed by the pieces.
            yield return Shot(c, "ruins_diver", Vector3.zero, 180f, 6f, 1.2f, p.transform, 1f);

            // Every ruin piece that is actually here, close up; missing ones are skipped.
            Dictionary<string, Transform> near = Near(_focus, 45f);
            // Records which pieces actually got a still.
            List<string> shot = new List<string>();
            foreach (string shortName in Pieces)
            {
                Transform tr;
                // Pieces with no instance within 45 m of the focus are skipped without failing the
                // check.
                if (!near.TryGetValue(shortName, out tr)) continue;
                // Aims 1.2 m above the piece's position; the name is lower-cased, so ColumnTall
                // gives showsea_piece_columntall.png.
                yield return Shot(c, "piece_" + shortName.ToLowerInvariant(),
                    tr.position + Vector3.up * 1.2f, 35f, 6.5f, 2f);
                shot.Add(shortName);
            }
            c.Put("pieces_shot", string.Join(" ", shot.ToArray()));

            // The same site in the two clear presets.
            PilotDev5.Day();
            // Two seconds after switching to Day before the noon shot.
            yield return new WaitForSeconds(2.0f);
            yield return Shot(c, "ruins_noon", _focus, 60f, 26f, 8f);
            // Sets Golden again after the noon shot.
            PilotSoak.Golden();
            // A running total across checks, not a count for this check alone.
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Diver(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready) { c.Skip("the diver never reached a ruin"); yield break;}

            // Taken before the ping, so pins_before and pins_after show what the ping added.
            int before = UnderwaterSonar.KnownPins();
            bool sent = UnderwaterSonar.Ping(p);
            // Waits 1.5 s before reading LastFound and LastAdded from the sonar.
            yield return new WaitForSeconds(1.5f);
            c.Put("lung_worn", UnderwaterPotions.LungWorn(p));
            c.Put("ping_sent", sent);
            c.Put("sonar_found", UnderwaterSonar.LastFound);
            c.Put("sonar_added", UnderwaterSonar.LastAdded);
            c.Put("pins_before", before);
            c.Put("pins_after", UnderwaterSonar.KnownPins());
            c.Put("head_under", Diving.HeadUnder);
            c.Put("head_depth", PilotKit.F(Diving.HeadDepth));
            c.Put("readout", Diving.ReadoutText);

            // Focus is zero because each shot follows the diver's transform; the four views turn
            // 20, 90, 180 and 140 degrees around the diver.
            yield return Shot(c, "diver_front", Vector3.zero, 20f, 4f, 0.4f, p.transform, 1.1f);
            yield return Shot(c, "diver_side", Vector3.zero, 90f, 4.5f, 0.6f, p.transform, 1.1f);
            yield return Shot(c, "diver_back_ruins", Vector3.zero, 180f, 5f, 1.4f, p.transform, 1.1f);
            yield return Shot(c, "diver_above", Vector3.zero, 140f, 6f, 4f, p.transform, 1.1f);
            c.Put("shots_so_far", _shots);
        }

        /// <summary>Nearest merchant stall, world placement or hand placed, within a fixed reach.</summary>
        private static Transform MerchantNear(Vector3 at, float reach)
        {
            // Linear scan for the exact prefab name MP_UW_Merchant. It keeps the nearest one
            // within reach, and equal distances keep the first found.
            Transform best = null;
            foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (z == null || !z.IsValid()) continue;
                if (Utils.GetPrefabName(z.gameObject) != "MP_UW_Merchant") continue;
                float d = Vector3.Distance(z.transform.position, at);
                if (d > reach || (best != null && d >= Vector3.Distance(best.position, at))) continue;
                best = z.transform;
            }
            return best;
        }

        private static IEnumerator Merchant(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!_ready) { c.Skip("the diver never reached a ruin"); yield break; }
            // Records whether the merchant prefab exists at all, separate from whether one was
            // found nearby.
            c.Put("merchant_prefab",
                PilotKit.Prefab("MP_UW_Merchant") != null);

            // Looks within 70 m of the focus, wider than the 45 m used for ruin pieces.
            Transform m = MerchantNear(_focus, 70f);
            string where = m != null ? (_staged ? "staged scene" : "world site") : "none";

            // A hand-staged spot may have no Sjo-folk stall within reach, but a real sunken
            // market nearby is where the diver goes instead of calling it absent.
            if (m == null && !PilotKit.Remote && ZoneSystem.instance != null
                && ZoneSystem.instance.m_locationInstances != null)
            {
                // Nearest location with kind 1, by horizontal distance from the diver.
                Vector3 market = Vector3.zero;
                float best = float.MaxValue;
                foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
                {
                    if (li.m_location == null
                        || UnderwaterGearMath.KindOf(li.m_location.m_prefabName) != 1) continue;
                    float d = Utils.DistanceXZ(li.m_position, p.transform.position);
                    if (d >= best) continue;
                    best = d;
                    market = li.m_position;
                }
                c.Put("market_distance", best < float.MaxValue ? PilotKit.F(best) : "none");
                if (best < float.MaxValue)
                {
                    WorldGenerator wg = WorldGenerator.instance;
                    // Lands 5 m along +x from the market centre, Hover above the terrain there.
                    Vector3 spot = new Vector3(market.x + 5f, wg.GetHeight(market.x + 5f, market.z)
                        + Hover, market.z);
                    // The flag stays false through the teleport and the waits, so the old Pin
                    // exits when it next resumes, and only the Pin started below holds the diver.
                    _holding = false;
                    yield return null;
                    p.TeleportTo(spot, Quaternion.identity, true);
                    // Same polling as in Reach: up to 90 s in 0.5 s steps, then a fixed 4 s.
                    for (float w = 0f; w < 90f; w += 0.5f)
                    {
                        if (!p.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(spot)) break;
                        yield return new WaitForSeconds(0.5f);
                    }
                    yield return new WaitForSeconds(4.0f);
                    _hold = new Vector3(spot.x, ZoneSystem.instance.GetGroundHeight(spot) + Hover,
                        spot.z);
                    _holding = true;
                    p.StartCoroutine(Pin());
                    yield return new WaitForSeconds(2.0f);
                    // Searches 40 m around the market centre, not around the old focus.
                    m = MerchantNear(market, 40f);
                    where = m != null ? "world market site" : "none";
                }
            }

            c.Put("merchant_found", m != null);
            c.Put("merchant_from", where);
            // Ends the check as a skip, not a failure, when no stall is found.
            if (m == null) { c.Skip("no Sjo-folk merchant near the ruin and no sunken market in this world"); yield break; }

            // In front of the stall, looking at it.
            Vector3 stall = m.position + m.forward * 3f;
            // Moving the hold point relocates the diver through the running Pin to 3 m in front of
            // the stall, along its forward.
            _hold = new Vector3(stall.x, ZoneSystem.instance.GetGroundHeight(stall) + Hover, stall.z);
            yield return PilotKit.Frames(2);
            PilotDev5.Face(p, m.position);
            yield return new WaitForSeconds(1.0f);

            // Camera turns are added to the stall's yaw so the views stay the same relative to how
            // the stall faces; +310 is 50 degrees the other way.
            float yaw = m.eulerAngles.y;
            yield return Shot(c, "merchant_close", m.position + Vector3.up * 1.4f, yaw + 25f, 3.5f, 0.6f);
            yield return Shot(c, "merchant_stall", m.position + Vector3.up * 1.2f, yaw + 310f, 8f, Hover);
            yield return Shot(c, "merchant_diver", Vector3.zero, 160f, 5f, 1.2f, p.transform, 1.1f);
            c.Put("shots_so_far", _shots);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Releases the diver and waits a frame so Pin exits.
            _holding = false;
            yield return null;

            int cleared = 0;
            // A world site had nothing placed, so nothing is cleared. When staged, the scene is
            // cleared within 80 m of the focus and the ring pieces are removed.
            if (_staged)
            {
                cleared = UnderwaterScene.Clear(_focus, 80f);
                foreach (GameObject o in Extra) PilotKit.Remove(o);
                Extra.Clear();
            }
            // Turns off only the readout and sonar; the underwater world and diving stay on.
            PilotKit.Cfg("2 - Player", "Dive readout", false);
            PilotKit.Cfg("2 - Player", "Underwater sonar", false);
            c.Put("staged", _staged);
            c.Put("scene_cleared", cleared);
            c.Put("shots_taken", _shots);
            // ShotFile is called only for its folder, which it also creates if it is absent.
            c.Put("shot_folder", Path.GetDirectoryName(ShotFile("x")));
        }
    }
}
