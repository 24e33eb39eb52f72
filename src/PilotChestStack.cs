/*
 * Runs an in-game test suite, registered under the cheststack key, that checks stacking one wooden
 * chest on another and hanging cauldron pots and rolling pins flat on a wall once the plugin's
 * snap settings are turned on. Each test moves the player to open, buildable land and equips a
 * hammer, then builds pieces a few metres ahead. It sweeps the look pitch, waiting a few frames at
 * each step, and records where the camera ray lands, where the placement ghost sits and what
 * placement status the player reports. Results go into the check as named values and expectations,
 * and a placement at the first good pitch is made, photographed and removed. Static fields carry
 * the chosen site and the lower chest between tests, so the side test reuses the chest the lid
 * test leaves standing and builds its own only when none is there.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content {

    internal static class PilotChestStack {

        private const string S = "cheststack";
        private const string ChestSection = "8 - Containers";
        private const string ChestKey = "Chest snap points";
        private const string WallSection = "3 - Building";
        private const string WallKey = "Sign snap points";

        /// <summary>
        /// Field references into the player's private placement state: the tests read the ghost and
        /// its status, and write pitch, manual snap point index and rotation directly instead of
        /// sending input.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Player, int> ManualSnap = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        /// <summary>
        /// Formats with at most three decimals and an invariant culture, so 0.12345 prints as 0.123
        /// and NaN prints as NaN in the report rows.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        private static string N(UnityEngine.Object o) => o == null ? "none" : o.name;

        /// <summary>
        /// Reports what the ghost's colliders sink into, as up to four distinct labels joined by
        /// slashes, or "none" if nothing overlaps. soilOnly comes out true only when at least one
        /// overlap was found and every overlap was terrain, which the cauldron test uses to tell a
        /// ghost buried in the ground from one pushed into another piece.
        /// </summary>
        private static string ClipsWith(Player p, GameObject ghost, out bool soilOnly) {
            var seen = new List<string>();
            bool any = false, other = false;
            // Candidates are every collider within 10 m on the placement ray layers, checked
            // pairwise against each ghost collider, so the cost grows with both counts.
            var near = UnityEngine.Physics.OverlapSphere(ghost.transform.position, 10f, PlaceRayMask(p));
            foreach (var c in ghost.GetComponentsInChildren<UnityEngine.Collider>()) {
                foreach (var h in near) {
                    // Only overlaps deeper than 0.2 count; a surface merely touching the ghost at
                    // 0.05 is ignored.
                    if (UnityEngine.Physics.ComputePenetration(c, c.transform.position, c.transform.rotation, h, h.transform.position, h.transform.rotation, out _, out var d) && d > 0.2f) {
                        any = true;
                        var soil = h.GetComponentInParent<Heightmap>() != null;
                        if (!soil) {
                            other = true;
                        }

                        // A label such as "ground Terrain 0.31" names the owning piece when there
                        // is one, otherwise the collider itself, followed by the depth.
                        var name = (soil ? "ground " : "") + N(h.GetComponentInParent<Piece>() != null ? (UnityEngine.Object)h.GetComponentInParent<Piece>() : h) + " " + F(d);
                        if (seen.Count < 4 && !seen.Contains(name)) {
                            seen.Add(name);
                        }
                    }
                }
            }

            // With no overlaps both flags stay false, so soilOnly is false rather than true on an
            // empty result.
            soilOnly = any && !other;
            return any ? string.Join("/", seen.ToArray()) : "none";
        }

        /// <summary>
        /// Tries up to three times to stand the player on land where both the player's spot and the
        /// point 3.2 m ahead, where pieces get built, are outside no-build locations and the point
        /// ahead passes the ward access check. On success it sets _sited and returns; after three
        /// misses the check fails.
        /// </summary>
        private static IEnumerator Site(TestPilot.Check c) {
            var p = PilotKit.Me;

            for (var round = 0; round < 3; round++) {
                // A site found by an earlier test is reused as is, so later tests teleport to the
                // same place without searching again.
                if (!_sited) {
                    _site = OpenLand(p.transform.position);
                }

                yield return PilotDev5.TeleportNear(_site, c, 0f);
                PilotKit.Aim(Vector3.forward);
                var ahead = p.transform.position + Vector3.forward * 3.2f;
                // Both points are checked because the chest goes 3.2 m forward while the player
                // stands at the other end of the test.
                var noBuild = Location.IsInsideNoBuildLocation(ahead) || Location.IsInsideNoBuildLocation(p.transform.position);
                var warded = !PrivateArea.CheckAccess(ahead, 0f, false, false);
                c.Put("site", p.transform.position.ToString("F1"));
                c.Put("site_no_build", noBuild);
                c.Put("site_warded", warded);
                if (!noBuild && !warded) {
                    _sited = true;
                    yield break;
                }

                // Clearing the flag makes the next round search for a fresh spot instead of
                // returning to the rejected one.
                _sited = false;
            }

            c.Fail("could not find open land outside a no-build zone to place chests on");
        }

        // Looks for a flat patch of meadow above the water line, 120 to 260 m away, and falls back to where the player is.
        private static Vector3 OpenLand(Vector3 near) {
            var world = WorldGenerator.instance;
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Each try picks a random bearing and a random distance in the 120 to 260 m ring
            // around the given point.
            for (var tries = 0; tries < 3000; tries++) {
                var spot = near + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(120f, 260f);
                if (world.GetBiome(spot) != Heightmap.Biome.Meadows) {
                    continue;
                }

                var height = world.GetHeight(spot.x, spot.z);
                // With the default water level of 30 a spot must be at least 33 high, so a height
                // of 32.5 is skipped.
                if (height < water + 3f) {
                    continue;
                }

                var flat = true;
                // Checks eight points 8 m out at 45 degree steps; the loop stops at the first one
                // that differs from the centre by 1 or more.
                for (var i = 0; i < 8 && flat; i++) {
                    var edge = spot + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 8f;
                    flat = Mathf.Abs(world.GetHeight(edge.x, edge.z) - height) < 1f;
                }

                if (flat) {
                    // The returned spot carries the terrain height, so the teleport targets ground
                    // level rather than the input height.
                    spot.y = height;
                    return spot;
                }
            }

            // After 3000 misses the caller gets the input point back unchanged.
            return near;
        }

        private const string Shape = "piece_chest_wood";
        /// <summary>
        /// The chest stacked on; built by the lid test, reused by the side test and removed at the
        /// end of the side test.
        /// </summary>
        private static GameObject _lower;
        /// <summary>
        /// Set by Place to the new piece it found, or to null when none appeared; callers copy or
        /// remove it right after.
        /// </summary>
        private static GameObject _placed;
        /// <summary>
        /// The chosen site, valid only while _sited is true.
        /// </summary>
        private static Vector3 _site;
        private static bool _sited;

        internal static void Register() {
            // The suite key maps to Run, which runs the three tests one after another with the
            // given time limits.
            TestPilot.Suites[S] = Run;
        }

        private static IEnumerator Run(TestPilot t) {
            yield return t.Run(S, "1 a chest on a chest with the ray on the lid goes green and places, after the snap setting turned on", Lid, 300f);
            yield return t.Run(S, "2 a chest on a chest with the ray on the side of the one under it goes green when it sits on top", Side, 240f);
            yield return t.Run(S, "3 cauldron pots and rolling pins snap flat to a wall after the snap setting changed", Cauldron, 300f);
        }

        /// <summary>
        /// Shared setup for every test. Site may fail the check, but this coroutine still goes on,
        /// so each caller checks for a FAIL status after it.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c) {
            yield return Site(c);

            var p = PilotKit.Me;
            // Free building and an empty bag with one hammer leave the hammer's build list as the
            // only way pieces get selected.
            PilotKit.NoCost(true);
            PilotKit.ClearBag();
            var tool = PilotKit.Give("Hammer", 1, 1);
            p.EquipItem(tool);
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(0.5f);
            // Recorded rather than expected, so a missing place mode shows up in the report
            // without stopping the test here.
            c.Put("place_mode", p.InPlaceMode());
        }

        /// <summary>
        /// Writes one plugin config entry and waits 1.5 s so the change can settle before callers
        /// count snap points or read prefab flags.
        /// </summary>
        private static IEnumerator Setting(string section, string key, bool on) {
            PilotKit.Cfg(section, key, on);
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// Spawns a piece directly rather than through the player's placement, so it appears at the
        /// exact position and rotation given, and returns null when the prefab is unknown.
        /// </summary>
        private static GameObject Build(string prefab, Vector3 at, Quaternion turn) {
            var prefabGo = PilotKit.Prefab(prefab);
            if (prefabGo == null) {
                return null;
            }

            var go = UnityEngine.Object.Instantiate(prefabGo, at, turn);
            var piece = go.GetComponent<Piece>();
            if (piece != null) {
                // Marks the local player as creator, as a piece placed by hand would be.
                piece.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            }

            return go;
        }

        /// <summary>
        /// Keeps x and z and replaces only the height with the ground height there.
        /// </summary>
        private static Vector3 Ground(Vector3 at) {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>
        /// Returns the snap point count, or -1 when the object is null or has no Piece, so "not a
        /// piece" is told apart from zero snap points.
        /// </summary>
        private static int Snaps(GameObject go) {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null) {
                return -1;
            }

            var points = new List<Transform>();
            piece.GetSnapPoints(points);
            return points.Count;
        }

        /// <summary>
        /// Lowest and Highest give the world height of the lowest or highest snap point, or NaN
        /// when the piece has none; NaN then flows into the gap so Measure never marks such a ghost
        /// stacked.
        /// </summary>
        private static float Lowest(Piece piece) {
            var points = new List<Transform>();
            piece.GetSnapPoints(points);
            return points.Count == 0 ? float.NaN : points.Min(s => s.position.y);
        }

        private static float Highest(Piece piece) {
            var points = new List<Transform>();
            piece.GetSnapPoints(points);
            return points.Count == 0 ? float.NaN : points.Max(s => s.position.y);
        }

        private static bool Select(Player p, string prefab, TestPilot.Check c) {
            var part = PilotKit.Prefab(prefab);
            if (part == null) {
                c.Fail("no prefab " + prefab);
                return false;
            }

            // Rebuilds the player's list of available pieces through a private method before
            // selecting, so selection runs against the current build list.
            Traverse.Create(p).Method("UpdateAvailablePiecesList").GetValue();
            var got = p.SetSelectedPiece(part.GetComponent<Piece>());
            c.Put("selected_" + prefab, got);
            return got;
        }

        /// <summary>
        /// One sample of a pitch sweep: the aim used, what the camera ray hit, the ghost and its
        /// status, and the stacking measures filled in later by Measure.
        /// </summary>
        private sealed class Look {
            internal float Pitch;
            internal int Manual;
            internal bool Hit;
            internal Piece Target;
            internal Vector3 Point;
            internal Vector3 Normal;
            internal string Collider;
            internal GameObject Ghost;
            internal Player.PlacementStatus Status;
            internal float Gap;
            internal float Off;
            internal bool Stacked;
        }

        /// <summary>
        /// Sets yaw, pitch and the manual snap index, then lets the player update the ghost before
        /// reading anything. A manual value of -1 is what the sweeps pass when no snap point is
        /// forced.
        /// </summary>
        private static IEnumerator Aim(Player p, Vector3 toward, float pitch, int manual, Look look) {
            PilotKit.Aim(toward);
            LookPitch(p) = pitch;
            ManualSnap(p) = manual;
            // Six frames give the player's placement update time to move the ghost and set the
            // status for the new aim.
            for (var i = 0; i < 6; i++) {
                yield return null;
            }

            look.Pitch = pitch;
            look.Manual = manual;
            look.Ghost = Ghost(p);
            look.Status = Status(p);
            var cam = GameCamera.instance.transform;
            // A separate raycast from the camera, up to 50 m on the placement layers, shows which
            // surface the ray is on; the ghost position itself comes from the player.
            look.Hit = Physics.Raycast(cam.position, cam.forward, out var hit, 50f, PlaceRayMask(p));
            look.Target = look.Hit && hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            look.Point = hit.point;
            look.Normal = hit.normal;
            look.Collider = look.Hit ? N(hit.collider) : "nothing";
        }

        /// <summary>
        /// Stacked needs the ghost's lowest snap point within 0.05 of the lower chest's top and its
        /// centre within 0.3 of the chest's centre horizontally. For example, top 0.90 and ghost
        /// lowest 0.93 give a gap of 0.03, and with an offset of 0.1 that counts as stacked.
        /// </summary>
        private static void Measure(Look look, GameObject lower, float top) {
            look.Stacked = false;
            look.Gap = float.NaN;
            look.Off = float.NaN;
            if (look.Ghost == null || lower == null) {
                return;
            }

            var ghost = look.Ghost.GetComponent<Piece>();
            look.Gap = Lowest(ghost) - top;
            look.Off = Utils.DistanceXZ(look.Ghost.transform.position, lower.transform.position);
            look.Stacked = Mathf.Abs(look.Gap) < 0.05f && look.Off < 0.3f;
        }

        private static string Row(Look look) {
            // The hit surface is named lid when the ray is on the lower chest and the normal
            // points mostly up (y at least 0.8), side for the lower chest otherwise, and the
            // collider name for anything else.
            var on = !look.Hit ? "nothing" : look.Target != null && _lower != null && look.Target.gameObject == _lower ? look.Normal.y >= 0.8f ? "lid" : "side" : look.Collider;
            var ghost = look.Ghost == null ? "no ghost" : look.Stacked ? "stacked" : "gap " + F(look.Gap) + " off " + F(look.Off);
            // A row reads like "12:lid n.y 1 stacked Valid", with "/index" after the pitch when a
            // manual snap point is set.
            return F(look.Pitch) + (look.Manual >= 0 ? "/" + look.Manual : "") + ":" + on + " n.y " + F(look.Normal.y) + " " + ghost + " " + look.Status;
        }

        /// <summary>
        /// Describes the prefab's placement flags, support setting, layer and snap count, so the
        /// report shows how the settings changed the prefab.
        /// </summary>
        private static string Flags(string prefab) {
            var go = PilotKit.Prefab(prefab);
            var piece = go == null ? null : go.GetComponent<Piece>();
            var wear = go == null ? null : go.GetComponent<WearNTear>();
            return piece == null
                ? "no piece"
                : "notOnTiltingSurface " + piece.m_notOnTiltingSurface + " noClipping " + piece.m_noClipping + " supports " + (wear == null ? "no wear" : wear.m_supports.ToString()) + " layer " + LayerMask.LayerToName(go.layer) + " snaps " + Snaps(go);
        }

        // Captures the placement as TryPlacePiece is called, before anything could move the ghost, and polls for the piece
        // that came out over a few seconds.
        private static IEnumerator Place(Player p, string prefab, TestPilot.Check c, string key) {
            // Pieces that already exist are remembered so only pieces created by this placement
            // are counted.
            var before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
            // Assumes the prefab exists; callers reach here only after Select succeeded for it.
            var part = PilotKit.Prefab(prefab).GetComponent<Piece>();
            var ghost = Ghost(p);
            // The ghost position is read before TryPlacePiece, which is the point new pieces are
            // sorted by; with no ghost the player position stands in.
            var at = ghost != null ? ghost.transform.position : p.transform.position;
            var ok = p.TryPlacePiece(part);
            // Lists new matching pieces seen in the same frame as the call, to show whether the
            // piece appears at once or only later.
            c.Put(key + "_same_frame", string.Join(",", UnityEngine.Object.FindObjectsOfType<Piece>().Where(x => !before.Contains(x) && x.gameObject != ghost && Utils.GetPrefabName(x.gameObject) == prefab).Select(x => x.transform.position.ToString("F2")).ToArray()));
            c.Put(key + "_status_after", Status(p).ToString());
            GameObject placed = null;
            var every = "";
            // Polls 16 times at 0.25 s, up to 4 s, stopping at the first match.
            for (var i = 0; i < 16 && placed == null; i++) {
                yield return new WaitForSeconds(0.25f);
                // Only new pieces within 6 m of the player (36 is that squared) count, ordered
                // nearest to the ghost position first.
                var near = UnityEngine.Object.FindObjectsOfType<Piece>()
                    .Where(x => !before.Contains(x) && x.gameObject != ghost && (x.transform.position - p.transform.position).sqrMagnitude < 36f)
                    .OrderBy(x => (x.transform.position - at).sqrMagnitude).ToList();
                every = string.Join(",", near.Select(x => x.gameObject.name + "@" + F(Vector3.Distance(x.transform.position, at))).ToArray());
                // The nearest new piece of the same prefab wins; other new pieces only appear in
                // the listed names.
                placed = near.Where(x => Utils.GetPrefabName(x.gameObject) == prefab).Select(x => x.gameObject).FirstOrDefault();
            }

            c.Put(key + "_new_pieces_near", every);
            c.Put(key + "_ghost_at", ghost != null ? at.ToString("F2") : "no ghost");
            c.Put(key + "_place_returned", ok);
            c.Put(key + "_placed", placed != null ? placed.transform.position.ToString("F2") : "nothing new");
            c.Expect(ok, "TryPlacePiece refused " + prefab + " (" + key + "), status " + Status(p));
            c.Expect(placed != null, "no new " + prefab + " appeared after placing (" + key + ")");
            _placed = placed;
        }

        /// <summary>
        /// Takes a screenshot from a chosen camera position: forces the debug time of day, turns
        /// off the camera's own control so the position holds, hides the HUD and the ghost, waits
        /// in real time, shoots, then restores them.
        /// </summary>
        private static IEnumerator Shot(string name, Vector3 focus, Vector3 from, TestPilot.Check c) {
            if (EnvMan.instance != null) {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            if (GameCamera.instance == null) {
                // Without a camera no shot is taken, but the time of day change above has already
                // been made.
                yield break;
            }

            GameCamera.instance.enabled = false;
            if (Hud.instance != null) {
                Hud.instance.gameObject.SetActive(false);
            }
            var ghost = Ghost(PilotKit.Me);
            // Only renderers that were enabled are hidden, so the restore does not turn on any
            // that were already off.
            var hidden = ghost != null ? ghost.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray() : new Renderer[0];
            foreach (var r in hidden) {
                r.enabled = false;
            }

            var cam = GameCamera.instance.transform;
            cam.position = from;
            cam.LookAt(focus);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return PilotDev5.Shot(name, c);
            foreach (var r in hidden) {
                // A renderer destroyed during the wait is skipped.
                if (r != null) {
                    r.enabled = true;
                }
            }

            GameCamera.instance.enabled = true;
            if (Hud.instance != null) {
                Hud.instance.gameObject.SetActive(true);
            }
        }

        // The chest under is built with the setting off, then the setting is turned on and every aim pitch is measured.
        // The first lid contact that stacks and turns green is placed and removed.
        private static IEnumerator Lid(TestPilot.Check c) {
            yield return Ready(c);
            // Ready leaves a failed site in the check status; testing on that land would not mean
            // anything.
            if (c.Status == "FAIL") {
                yield break;
            }

            var p = PilotKit.Me;
            // The lower chest is built with the setting off so the test shows whether turning it
            // on adds snap points to a chest that already exists.
            yield return Setting(ChestSection, ChestKey, false);
            c.Put("prefab_while_off", Flags(Shape));
            // Clears any chest left by an earlier run before building a new one 3.2 m ahead.
            PilotKit.Remove(_lower);
            _lower = Build(Shape, Ground(p.transform.position + Vector3.forward * 3.2f), Quaternion.identity);
            if (!c.Expect(_lower != null, "no wooden chest prefab")) {
                yield break;
            }

            yield return new WaitForSeconds(1.5f);
            c.Put("lower_snaps_built_while_off", Snaps(_lower));
            yield return Setting(ChestSection, ChestKey, true);
            c.Put("setting_on", Plugin.ChestSnapPointsEnabled != null && Plugin.ChestSnapPointsEnabled.Value);
            c.Put("prefab_while_on", Flags(Shape));
            var snaps = Snaps(_lower);
            c.Put("lower_snaps_after_on", snaps);
            // Exactly eight snap points, one per corner, are required on the existing chest once
            // the setting is on.
            c.Expect(snaps == 8, "the chest built before the setting turned on did not get its 8 corner snap points, it has " + snaps);
            var piece = _lower.GetComponent<Piece>();
            var top = Highest(piece);
            c.Put("lower_top", F(top));
            c.Put("lower_at", _lower.transform.position.ToString("F2"));

            if (!Select(p, Shape, c)) {
                yield break;
            }

            // Rotation 0 matches the identity rotation the lower chest was built with, so a
            // stacked ghost lines up with it.
            PlaceRotation(p) = 0;
            yield return new WaitForSeconds(0.5f);

            var toChest = _lower.transform.position - p.transform.position;
            var rows = new List<string>();
            var lidStacked = 0;
            var lidValid = 0;
            var goodPitch = float.NaN;
            var look = new Look();
            // Sweeps 36 pitches from 0 to 70 in steps of 2, reusing one Look that each Aim
            // overwrites.
            for (var pitch = 0f; pitch <= 70f; pitch += 2f) {
                yield return Aim(p, toChest, pitch, -1, look);
                Measure(look, _lower, top);
                rows.Add(Row(look));
                // A row counts only when the ray is on the lower chest's lid and the ghost is
                // stacked; the first such row that is also Valid gives the pitch to place at.
                if (look.Hit && look.Target != null && look.Target.gameObject == _lower && look.Normal.y >= 0.8f && look.Stacked) {
                    lidStacked++;
                    if (look.Status == Player.PlacementStatus.Valid) {
                        lidValid++;
                        if (float.IsNaN(goodPitch)) {
                            goodPitch = pitch;
                        }
                    }
                }
            }

            c.Put("aim_rows", string.Join(" | ", rows.ToArray()));
            c.Put("lid_stacked_green", lidValid + " green of " + lidStacked);
            c.Expect(lidStacked > 0, "the ghost never sat on top of the chest with the ray on the lid");
            // Every stacked lid row must be green, not just one of them.
            c.Expect(lidStacked > 0 && lidValid == lidStacked, "a chest snapped on top turned red with the ray on the lid");
            if (!float.IsNaN(goodPitch)) {
                // The sweep leaves the pitch at 70, so the good pitch is aimed again before
                // placing.
                yield return Aim(p, toChest, goodPitch, -1, look);
                yield return Place(p, Shape, c, "lid");
                if (_placed != null) {
                    c.Put("lid_placed_gap", F(Lowest(_placed.GetComponent<Piece>()) - top));
                    c.Put("lid_placed_off", F(Utils.DistanceXZ(_placed.transform.position, _lower.transform.position)));
                }

                var mid = _lower.transform.position + Vector3.up * 0.7f;
                // The camera sits 3.2 m back from the chest's middle, turned 35 degrees around it
                // and 0.9 m up.
                yield return Shot("cheststack-1-lid", mid, mid + Quaternion.Euler(0f, 35f, 0f) * -toChest.normalized * 3.2f + Vector3.up * 0.9f, c);
                PilotKit.Remove(_placed);
                _placed = null;
            }

            // The lower chest is left standing for the side test.
            yield return new WaitForSeconds(0.5f);
        }

        // The ray is held on the side of the chest under, near its top back left corner, with the ghost's bottom back left
        // corner chosen as the manual snap point. A ghost that sits on top must go green, one that hangs beside must not.
        private static IEnumerator Side(TestPilot.Check c) {
            yield return Ready(c);
            if (c.Status == "FAIL") {
                yield break;
            }

            var p = PilotKit.Me;
            yield return Setting(ChestSection, ChestKey, true);
            // Builds the lower chest only when no earlier test left one, and gives it the same
            // settle time.
            if (_lower == null) {
                _lower = Build(Shape, Ground(p.transform.position + Vector3.forward * 3.2f), Quaternion.identity);
                yield return new WaitForSeconds(1.5f);
            }

            if (!c.Expect(_lower != null, "no wooden chest to stack on")) {
                yield break;
            }

            var piece = _lower.GetComponent<Piece>();
            var top = Highest(piece);
            var snaps = new List<Transform>();
            piece.GetSnapPoints(snaps);
            // The chest's extent comes from its snap points in its own local space, taking the
            // per-axis minimum and maximum.
            var min = snaps.Select(s => _lower.transform.InverseTransformPoint(s.position)).Aggregate(Vector3.Min);
            var max = snaps.Select(s => _lower.transform.InverseTransformPoint(s.position)).Aggregate(Vector3.Max);
            c.Put("chest_size", (max - min).ToString("F3"));
            c.Put("ghost_snap_names", string.Join(",", snaps.Select(s => s.name).ToArray()));
            if (!Select(p, Shape, c)) {
                yield break;
            }

            PlaceRotation(p) = 0;
            yield return new WaitForSeconds(0.5f);

            // The top corner is the aim target; the bottom corner's index in the lower chest's
            // list is used as the ghost's manual snap point, since the ghost is the same prefab.
            var corner = snaps.FirstOrDefault(s => s.name == "Corner_TopLeftBack");
            var bottomCorner = snaps.FindIndex(s => s.name == "Corner_BottomLeftBack");
            if (!c.Expect(corner != null && bottomCorner >= 0, "the chest has no named top-left-back and bottom-left-back corners")) {
                yield break;
            }

            c.Put("corner", corner.position.ToString("F2"));
            var rows = new List<string>();
            var look = new Look();
            var sideHits = 0;
            var stacked = 0;
            var stackedValid = 0;
            var beside = 0;
            var besideValid = 0;
            var goodPitch = float.NaN;
            var goodWay = Vector3.zero;
            // Tries aim points 0.3, 0.15 and 0.45 along the chest's right from the top corner, in
            // that order, each with a pitch sweep from 5 to 50 in steps of 1.
            foreach (var inward in new[] { 0.3f, 0.15f, 0.45f }) {
                var way = corner.position + _lower.transform.right * inward - p.transform.position;
                for (var pitch = 5f; pitch <= 50f; pitch++) {
                    yield return Aim(p, way, pitch, bottomCorner, look);
                    Measure(look, _lower, top);
                    // Only rows with the ray on a near-vertical face of the lower chest (normal y
                    // below 0.3) and a ghost present are counted.
                    if (look.Hit && look.Target != null && look.Target.gameObject == _lower && look.Normal.y < 0.3f && look.Ghost != null) {
                        sideHits++;
                        // The distance from the hit point to the top corner separates ghosts
                        // hanging right at that corner from ones farther down the side.
                        var reach = Vector3.Distance(look.Point, corner.position);
                        rows.Add(F(inward) + "/" + Row(look) + " reach " + F(reach));
                        if (look.Stacked) {
                            stacked++;
                            if (look.Status == Player.PlacementStatus.Valid) {
                                stackedValid++;
                                if (float.IsNaN(goodPitch)) {
                                    goodPitch = pitch;
                                    goodWay = way;
                                }
                            }
                        } else if (reach < 0.5f) {
                            beside++;
                            if (look.Status == Player.PlacementStatus.Valid) {
                                besideValid++;
                            }
                        }
                    }
                }

                // Later offsets are only tried while nothing has stacked yet; counts carry over
                // between offsets.
                if (stacked > 0) {
                    break;
                }
            }

            c.Put("side_hits", sideHits);
            // Clears the forced snap point so it does not carry into later aiming; it is set again
            // for the placement and cleared after it.
            ManualSnap(p) = -1;
            c.Put("side_rows", string.Join(" | ", rows.ToArray()));
            c.Put("side_stacked_green", stackedValid + " green of " + stacked);
            c.Put("side_beside_green", besideValid + " green of " + beside);
            c.Expect(sideHits > 0, "the ray never hit the side of the lower chest near its top corner");
            c.Expect(stacked > 0, "the bottom corner snap point never put the chest on top while the ray stayed on the side of the chest under it");
            c.Expect(stacked > 0 && stackedValid == stacked, "a chest sitting on top turned red because the ray hit the side of the chest under it");
            // No hanging ghost may be green, whatever the stacked rows show.
            c.Expect(besideValid == 0, "a chest hanging off the side of the chest under it showed green, so the tilting surface rule was lost");
            if (!float.IsNaN(goodPitch)) {
                yield return Aim(p, goodWay, goodPitch, bottomCorner, look);
                yield return Place(p, Shape, c, "side");
                ManualSnap(p) = -1;
                if (_placed != null) {
                    c.Put("side_placed_gap", F(Lowest(_placed.GetComponent<Piece>()) - top));
                    c.Put("side_placed_off", F(Utils.DistanceXZ(_placed.transform.position, _lower.transform.position)));
                }

                var mid = _lower.transform.position + Vector3.up * 0.7f;
                yield return Shot("cheststack-2-side", mid, mid + Quaternion.Euler(0f, -35f, 0f) * -goodWay.normalized * 3.2f + Vector3.up * 0.9f, c);
                PilotKit.Remove(_placed);
                _placed = null;
            }

            // The side test ends by removing the lower chest, so a later run starts from a fresh
            // one.
            PilotKit.Remove(_lower);
            _lower = null;
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Cauldron(TestPilot.Check c) {
            yield return Ready(c);
            if (c.Status == "FAIL") {
                yield break;
            }

            var p = PilotKit.Me;
            // The wall is built with the setting off, so the test checks that turning it on
            // changes the pots and pins prefabs afterwards.
            yield return Setting(WallSection, WallKey, false);
            c.Put("pots_while_off", Flags("cauldron_ext4_pots"));
            c.Put("pins_while_off", Flags("cauldron_ext6_rollingpins"));

            var wallTo = Ground(p.transform.position + Vector3.forward * 3.2f);
            var wall = Build("woodwall", wallTo, Quaternion.identity);

            // The wall is raised so its lowest snap point sits 0.1 below the ground height it was placed at.
            {
                var piece = wall == null ? null : wall.GetComponent<Piece>();
                if (piece != null) {
                    // Raises the wall until its lowest snap point sits 0.1 below the ground
                    // height. With ground at 40 and the lowest snap point at 39.6 the gap is 0.3,
                    // lifting that point to 39.9; a wall already that high is left where it is.
                    var gap = wallTo.y - 0.1f - Lowest(piece);
                    if (!float.IsNaN(gap) && gap > 0f) {
                        wall.transform.position += Vector3.up * gap;
                        var net = wall.GetComponent<ZNetView>();
                        if (net != null && net.IsValid()) {
                            // The networked position is updated too, so the stored position
                            // matches the moved transform.
                            net.GetZDO().SetPosition(wall.transform.position);
                        }
                    }

                    // Recorded even when nothing moved, so a negative or NaN gap shows up in the
                    // report.
                    c.Put("wall_raised", F(gap));
                }
            }

            // The cauldron stands 1.6 m ahead and 2.2 m to the right, beside the wall rather than
            // in front of it.
            var bench = Build("piece_cauldron", Ground(p.transform.position + Vector3.forward * 1.6f + Vector3.right * 2.2f), Quaternion.identity);
            if (!c.Expect(wall != null && bench != null, "no wall or cauldron prefab")) {
                yield break;
            }

            yield return new WaitForSeconds(1.5f);
            yield return Setting(WallSection, WallKey, true);
            c.Put("setting_on", Plugin.SignSnapPointsEnabled != null && Plugin.SignSnapPointsEnabled.Value);
            c.Put("pots_while_on", Flags("cauldron_ext4_pots"));
            c.Put("pins_while_on", Flags("cauldron_ext6_rollingpins"));
            var potPrefab = PilotKit.Prefab("cauldron_ext4_pots");
            var pinPrefab = PilotKit.Prefab("cauldron_ext6_rollingpins");
            // Both extensions must have a _mp_wallback child once the setting is on; later steps
            // measure flatness against that marker.
            c.Expect(potPrefab != null && potPrefab.transform.Find("_mp_wallback") != null, "the pots got no back marker after the setting turned on");
            c.Expect(pinPrefab != null && pinPrefab.transform.Find("_mp_wallback") != null, "the rolling pins got no back marker after the setting turned on");
            var all = wall.GetComponent<Piece>();
            var top = Highest(all);
            // The wall's snap point span is the height range a ghost must stay within to count as
            // on the face.
            var bottom = Lowest(all);

            var toWall = wall.transform.position - p.transform.position;
            var placed = new GameObject[2];
            string[] parts = { "cauldron_ext4_pots", "cauldron_ext6_rollingpins" };
            string[] keys = { "pots", "pins" };
            for (var i = 0; i < 2; i++) {
                if (!Select(p, parts[i], c)) {
                    continue;
                }

                yield return new WaitForSeconds(0.5f);
                var rows = new List<string>();
                var onWall = 0;
                var aligned = 0;
                var flush = 0;
                var faceStacked = 0;
                var faceValid = 0;
                var goodPitch = float.NaN;
                var look = new Look();
                c.Put(keys[i] + "_place_rotation", PlaceRotation(p));
                c.Put(keys[i] + "_wall_span", F(bottom) + " to " + F(top));

                // Sweeps 16 pitches from 10 to 40 in steps of 2 for each extension, toward the
                // wall.
                for (var pitch = 10f; pitch <= 40f; pitch += 2f) {
                    yield return Aim(p, toWall, pitch, -1, look);
                    // A wall hit needs the ray on the wall and a near-horizontal normal (y within
                    // 0.2), which rules out its top edge.
                    var wallHit = look.Hit && look.Target != null && look.Target.gameObject == wall && Mathf.Abs(look.Normal.y) < 0.2f;
                    var flushNote = "";
                    if (wallHit && look.Ghost != null) {
                        onWall++;
                        var mark = look.Ghost.transform.Find("_mp_wallback");
                        // The gap is the marker's distance from the hit point along the wall
                        // normal, and facing is how closely the marker's forward points into the
                        // wall; fits needs a gap under 0.05 and facing above 0.99.
                        var gap = mark != null ? Mathf.Abs(Vector3.Dot(mark.position - look.Point, look.Normal)) : float.NaN;
                        var facing = mark != null ? Vector3.Dot(mark.forward, -look.Normal) : float.NaN;
                        var fits = mark != null && gap < 0.05f && facing > 0.99f;
                        var ghostPiece = look.Ghost.GetComponent<Piece>();
                        var lowest = Lowest(ghostPiece);
                        var highest = Highest(ghostPiece);
                        var clip = ClipsWith(p, look.Ghost, out var groundOnly);
                        // On the face means the ghost's snap points stay within the wall's span
                        // with 0.05 slack and it is not sunk only into the ground; a ghost with no
                        // overlaps at all can still count.
                        var onFace = lowest > bottom - 0.05f && highest < top + 0.05f && !groundOnly;
                        // Calls the player's private clipping test with 0.2 through reflection;
                        // the result only goes into the row text.
                        var placeable = (bool)Traverse.Create(p).Method("TestGhostClipping", new Type[] { typeof(GameObject), typeof(float) }).GetValue(look.Ghost, 0.2f);
                        flushNote = " held " + SignSnapPoints.Held + " gap " + F(gap) + " facing " + F(facing) + " span " + F(lowest) + " to " + F(highest) + (onFace ? " on the face" : groundOnly ? " in the ground" : " off the face") + " clips " + placeable + " with " + clip + " recheck " + SignSnapPoints.LastRecheck + " hit.y " + F(look.Point.y);
                        if (SignSnapPoints.Held) {
                            aligned++;
                        }

                        if (fits) {
                            flush++;
                        }

                        if (onFace) {
                            faceStacked++;
                            if (look.Status == Player.PlacementStatus.Valid) {
                                faceValid++;
                                // The placement pitch needs a ghost that is on the face, green and
                                // flush all at once.
                                if (fits && float.IsNaN(goodPitch)) {
                                    goodPitch = pitch;
                                }
                            }
                        }
                    }

                    var row = F(look.Pitch) + ":" + (wallHit ? "wall" : look.Collider) + " n.y " + F(look.Normal.y) + " " + look.Status + flushNote;
                    rows.Add(row);
                }

                c.Put(keys[i] + "_rows", string.Join(" | ", rows.ToArray()));
                c.Put(keys[i] + "_on_wall", onWall + " aimed, " + aligned + " locked to a snap point, " + flush + " flush, " + faceStacked + " on the face of which " + faceValid + " green");
                c.Expect(onWall > 0, "the ray never hit the wall with the " + keys[i] + " selected");
                c.Expect(onWall > 0 && aligned > 0, "the " + keys[i] + " never locked onto one of the wall's snap points");
                // Flush is required on every wall row, not only the first one.
                c.Expect(onWall > 0 && flush == onWall, "the " + keys[i] + " did not turn and sit flat against the wall every time the ray was on it");
                c.Expect(faceStacked > 0 && faceValid == faceStacked, "the " + keys[i] + " turned red while sitting on the face of the wall");
                if (!float.IsNaN(goodPitch)) {
                    // Re-aiming at the good pitch also refreshes look, so the placed gap below is
                    // measured against that pitch's hit point and normal.
                    yield return Aim(p, toWall, goodPitch, -1, look);
                    yield return Place(p, parts[i], c, keys[i]);
                    placed[i] = _placed;
                    _placed = null;
                    if (placed[i] != null) {
                        var hung = placed[i].transform.Find("_mp_wallback");
                        c.Put(keys[i] + "_placed_gap", hung != null ? F(Mathf.Abs(Vector3.Dot(hung.position - look.Point, look.Normal))) : "no marker");
                    }

                    var mid = wall.transform.position + Vector3.up * 1f;
                    yield return Shot("cheststack-3-" + keys[i], mid, mid + Quaternion.Euler(0f, 40f, 0f) * -toWall.normalized * 5f + Vector3.up * 0.8f, c);
                    PilotKit.Remove(placed[i]);
                    placed[i] = null;
                }

                yield return new WaitForSeconds(0.5f);
            }

            // With the cauldron gone the pots on the face of the wall must report the missing station and never go green.
            PilotKit.Remove(bench);
            yield return new WaitForSeconds(1f);
            if (Select(p, "cauldron_ext4_pots", c)) {
                yield return new WaitForSeconds(0.5f);
                var rows = new List<string>();
                var onFace = 0;
                var missing = 0;
                var missingValid = 0;
                var look = new Look();
                // Same sweep and face test as the first pass, now counting how many face rows are
                // green and how many report a missing station.
                for (var pitch = 10f; pitch <= 40f; pitch += 2f) {
                    yield return Aim(p, toWall, pitch, -1, look);
                    var wallHit = look.Hit && look.Target != null && look.Target.gameObject == wall && Mathf.Abs(look.Normal.y) < 0.2f;
                    var flushNote = "";
                    if (wallHit && look.Ghost != null) {
                        var ghostPiece = look.Ghost.GetComponent<Piece>();
                        var lowest = Lowest(ghostPiece);
                        var highest = Highest(ghostPiece);
                        var clip = ClipsWith(p, look.Ghost, out var groundOnly);
                        var face = lowest > bottom - 0.05f && highest < top + 0.05f && !groundOnly;
                        flushNote = " held " + SignSnapPoints.Held + (face ? " on the face" : groundOnly ? " in the ground" : " off the face") + " with " + clip + " recheck " + SignSnapPoints.LastRecheck;
                        if (face) {
                            onFace++;
                            if (look.Status == Player.PlacementStatus.Valid) {
                                missingValid++;
                            }

                            if (look.Status == Player.PlacementStatus.ExtensionMissingStation) {
                                missing++;
                            }
                        }
                    }

                    rows.Add(F(look.Pitch) + ":" + (wallHit ? "wall" : look.Collider) + " n.y " + F(look.Normal.y) + " " + look.Status + flushNote);
                }

                c.Put("nostation_rows", string.Join(" | ", rows.ToArray()));
                c.Put("nostation_on_face", onFace + " on the face, " + missing + " missing a station, " + missingValid + " green");
                c.Expect(onFace > 0, "the ray never put the pots on the face of the wall once the cauldron was gone");
                c.Expect(onFace > 0 && missingValid == 0, "the pots turned green on the wall with no cauldron in range");
                // Every face row must report the missing station, so any other red status fails
                // here as well.
                c.Expect(onFace > 0 && missing == onFace, "the pots did not report the missing cauldron on every row on the face of the wall");
            }

            // The wall is removed last; the cauldron is already gone.
            PilotKit.Remove(wall);
            yield return new WaitForSeconds(0.5f);
        }
    }
}
