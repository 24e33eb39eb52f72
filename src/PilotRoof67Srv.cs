/*
 * Registers two test suites that run on a client joined to a dedicated server. One checks that the
 * server setting reads on and that the hammer offers every name from Names. The other checks that
 * the setting reads off and that none of those names is offered. The build check levels a plot,
 * builds a pole and beam frame with pieces aligned by their snap points, adds five tested pieces,
 * takes two pictures twenty seconds apart, and counts pieces that vanished or shifted. Tell runs
 * only on the server and is throttled; Told and _prefabsTold keep its log state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // Suite roof67srv checks that on a dedicated server with the "Flat and small roof pieces" setting on all 17 pieces
    // are in the hammer, and that the tested pieces placed on a pilot frame stay where they were put. Suite roof67srvoff
    // checks that with the setting off on the server none of the 17 is offered. Tell logs what the server sees.
    internal static class PilotRoof67Srv
    {
        /// <summary>
        /// Section and Key together form the path "3 - Building/Flat and small roof pieces".
        /// SettingOn uses that path for the synced lookup, and uses the same pair for the local
        /// config entry.
        /// </summary>
        private const string Section = "3 - Building";
        private const string Key = "Flat and small roof pieces";
        /// <summary>
        /// Maps each ZDOID that Tell has logged to its prefab name. A null value marks one already
        /// reported as gone, so it is not reported twice. Entries are never removed, so an id that
        /// shows up again is not logged as placed a second time.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> Told = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Set on the first server pass of Tell, so the prefab lines are logged once per process.
        /// </summary>
        private static bool _prefabsTold;
        /// <summary>
        /// Time.time before which Tell does nothing. It starts at zero, so the first call goes
        /// through.
        /// </summary>
        private static float _next;

        internal static void Register()
        {
            // The dictionary key is the suite name. On runs the hammer check first and then the
            // build check.
            TestPilot.Suites["roof67srv"] = On;
            TestPilot.Suites["roof67srvoff"] = Off;
        }

        // Every Straw, Dark and Wood 67 degree piece and the two small wall pieces.
        internal static string[] Names()
        {
            // Three materials times five suffixes give 15 names, and the two small wall pieces
            // bring the total to the 17 that the check messages count. For example, "Straw" gives
            // "MP_RoofStraw67Half".
            var l = new List<string>();
            foreach (var m in new[] { "Straw", "Dark", "Wood" })
            {
                var root = "MP_Roof" + m + "67";
                l.Add(root + "Half");
                l.Add(root + "Short");
                l.Add(root + "Quarter");
                l.Add(root + "TopHalf");
                l.Add(root + "TopQuarter");
            }
            l.Add("MP_WoodWallRoof67Small");
            l.Add("MP_WoodWallRoof67SmallDown");
            return l.ToArray();
        }

        // Bounds of every solid box and mesh collider under the piece, in the piece's own space.
        internal static Bounds Box(GameObject go, out int count)
        {
            // count is the number of colliders that added to the bounds. If there are none, the
            // result is a zero-size box at the origin.
            count = 0;
            var b = new Bounds(Vector3.zero, Vector3.zero);
            var any = false;
            // Taking the root's inverse transform puts every corner into the root's local space,
            // wherever the object stands and however it is turned.
            var root = go.transform.worldToLocalMatrix;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger)
                    continue;
                Bounds l;
                // Box colliders give their local box and mesh colliders give their mesh bounds.
                // Any other collider type is skipped and not counted.
                if (c is BoxCollider bx)
                    l = new Bounds(bx.center, bx.size);
                else if (c is MeshCollider mc && mc.sharedMesh != null)
                    l = mc.sharedMesh.bounds;
                else
                    continue;
                ++count;
                // Maps a point from the collider's local space to world space and then into the
                // root's local space.
                var m = root * c.transform.localToWorldMatrix;
                for (var i = 0; i < 8; ++i)
                {
                    // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. For
                    // example, i = 5 gives (+1, -1, +1), so the eight values cover every corner.
                    var p = l.center + Vector3.Scale(l.extents, new Vector3(i % 2 == 0 ? -1f : 1f, (i / 2) % 2 == 0 ? -1f : 1f, i / 4 == 0 ? -1f : 1f));
                    var w = m.MultiplyPoint3x4(p);
                    // The first corner seeds the bounds, so the zero box at the origin is never
                    // encapsulated. Without this, colliders away from the origin would stretch the
                    // bounds back to it.
                    if (!any)
                    {
                        b = new Bounds(w, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(w);
                    }
                }
            }
            return b;
        }

        internal static string Print(GameObject go)
        {
            var b = Box(go, out var n);
            // Gives the count and the two corners to two decimals, the format used by every log
            // line and check value below.
            return n + " colliders " + b.min.ToString("F2") + " to " + b.max.ToString("F2");
        }

        internal static string LookOf(GameObject go)
        {
            // Only direct children are looked at. The first one named "steep" or "small", in child
            // order, decides the result.
            for (var i = 0; i < go.transform.childCount; ++i)
            {
                var n = go.transform.GetChild(i).name;
                if (n == "steep")
                    return "cut";
                if (n == "small")
                    return "scaled";
            }
            return "plain";
        }

        internal static void Tell()
        {
            // Skips unless the scene and network exist and this instance is the server. It also
            // skips until three seconds have passed since the last pass.
            if (Time.time < _next || ZNetScene.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            _next = Time.time + 3f;
            var names = Names();
            if (!_prefabsTold)
            {
                _prefabsTold = true;
                foreach (var n in names)
                {
                    var p = ZNetScene.instance.GetPrefab(n);
                    // Logs a line for every name, including those the server does not know, which
                    // are logged as missing.
                    Plugin.Log.LogInfo("[MPTEST] roof67srv server prefab " + n + ": " + (p == null ? "missing" : LookOf(p) + ", " + Print(p)));
                }
            }
            // m_instances is read by reflection through Harmony's Traverse. If it is null, the
            // loop below works on an empty array.
            var instances = Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue<Dictionary<ZDO, ZNetView>>();
            var alive = new HashSet<ZDOID>();
            // Iterates an array copy of the scene's instance dictionary rather than the live
            // dictionary.
            foreach (var kvp in instances != null ? instances.ToArray() : new KeyValuePair<ZDO, ZNetView>[0])
            {
                var view = kvp.Value;
                var zdo = kvp.Key;
                if (view == null || zdo == null)
                    continue;
                var name = Utils.GetPrefabName(view.gameObject);
                // The vanilla darkwood_roof_67 is followed as well as the 17 names.
                if (!names.Contains(name) && name != "darkwood_roof_67")
                    continue;
                // alive collects the ids present in this pass, for the disappearance check below.
                alive.Add(zdo.m_uid);
                if (!Told.ContainsKey(zdo.m_uid))
                {
                    Told[zdo.m_uid] = name;
                    Plugin.Log.LogInfo("[MPTEST] roof67srv server placed " + name + " at " + view.transform.position.ToString("F2") + " turn " + view.transform.eulerAngles.y.ToString("F0") + ": " + LookOf(view.gameObject) + ", " + Print(view.gameObject));
                }
            }
            // The keys are copied first because the loop writes into Told.
            foreach (var uid in Told.Keys.ToArray())
            {
                if (!alive.Contains(uid) && Told[uid] != null)
                {
                    Plugin.Log.LogInfo("[MPTEST] roof67srv server no longer has " + Told[uid] + " " + uid);
                    Told[uid] = null;
                }
            }
        }

        private static bool SettingOn()
        {
            // A value synced from the server wins when ConfigSync has one. Only the exact string
            // "true" counts as on.
            var effective = ConfigSync.EffectiveValue(Section + "/" + Key);
            if (effective != null)
                return effective == "true";
            // Without a synced value, the local entry is used. A missing entry or any serialized
            // value other than "true" means off.
            var entry = Plugin.Settings[new ConfigDefinition(Section, Key)];
            return entry != null && entry.GetSerializedValue() == "true";
        }

        private static List<string> Offered()
        {
            // Walks from the hammer item to its build piece table. A null anywhere along the way
            // gives an empty list.
            var table = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
                return new List<string>();
            // Only pieces whose Piece component has m_enabled set count, and they are reported by
            // object name.
            return table.m_pieces.Where(p => p != null && p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_enabled).Select(p => p.name).ToList();
        }

        private static bool Joined(TestPilot.Check c)
        {
            // True only when the network exists, this is not the server, and ConfigSync reports a
            // remote session. Expect's result lets callers stop early when it is false.
            var joined = ZNet.instance != null && !ZNet.instance.IsServer() && ConfigSync.RemoteSession;
            c.Put("joined_a_server", joined);
            return c.Expect(joined, "not joined to a dedicated server");
        }

        private static IEnumerator Off(TestPilot t)
        {
            yield return t.Run("roof67srvoff", "with the server setting off the 67 degree pieces are not in the hammer", NotOffered);
        }

        private static void NotOffered(TestPilot.Check c)
        {
            if (!Joined(c))
                return;
            var offered = Offered();
            // found keeps the Names order and lists every tested piece the hammer still offers.
            var found = Names().Where(offered.Contains).ToArray();
            c.Put("setting_on", SettingOn());
            c.Put("hammer_pieces", offered.Count);
            c.Put("offered_anyway", string.Join(", ", found));
            // Both expectations are checked even if the first fails, so one run reports both the
            // setting and the hammer.
            c.Expect(!SettingOn(), "the setting is on from the server");
            c.Expect(found.Length == 0, found.Length + " of the 17 pieces are still in the hammer");
        }

        private static IEnumerator On(TestPilot t)
        {
            yield return t.Run("roof67srv", "with the server setting on the 17 pieces are in the hammer", InHammer);
            // Both checks report under the roof67srv suite name and run one after the other. The
            // build check is a coroutine, so it may span many frames.
            yield return t.Run("roof67srv", "pieces placed by the hammer path stand on a supported frame", Build, 300f);
        }

        private static void InHammer(TestPilot.Check c)
        {
            if (!Joined(c))
                return;
            var offered = Offered();
            // missing keeps the Names order, so the check value shows which of the 17 is absent.
            var missing = Names().Where(n => !offered.Contains(n)).ToArray();
            c.Put("setting_on", SettingOn());
            c.Put("missing", string.Join(", ", missing));
            c.Expect(SettingOn(), "the setting is not on from the server");
            c.Expect(missing.Length == 0, missing.Length + " of the 17 pieces are not in the hammer");
        }

        // The snap points of the prefab, relative to its own origin.
        private static List<Vector3> LocalSnaps(GameObject prefab)
        {
            // Only direct children tagged snappoint count. The positions are in the prefab's own
            // frame, before any rotation.
            var l = new List<Vector3>();
            for (var i = 0; i < prefab.transform.childCount; ++i)
            {
                var t = prefab.transform.GetChild(i);
                if (t.CompareTag("snappoint"))
                    l.Add(t.localPosition);
            }
            return l;
        }

        /// <summary>
        /// Same walk as LocalSnaps, but it gives world positions, so the placed object's position
        /// and rotation are included.
        /// </summary>
        private static List<Vector3> WorldSnaps(GameObject go)
        {
            var l = new List<Vector3>();
            for (var i = 0; i < go.transform.childCount; ++i)
            {
                var t = go.transform.GetChild(i);
                if (t.CompareTag("snappoint"))
                    l.Add(t.position);
            }
            return l;
        }

        private static GameObject Place(Player p, string name, Vector3 pos, Quaternion rot, List<GameObject> placed, TestPilot.Check c)
        {
            var go = PilotKit.Prefab(name);
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null)
            {
                c.Expect(false, name + " is missing");
                return null;
            }
            // PlacePiece returns no handle, so the new instance is searched for below.
            p.PlacePiece(piece, pos, rot, false, false);
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 1.5f, pieces);
            // The nearest piece of the same prefab within 1.5 of pos, skipping any already in
            // placed. Without that exclusion, a second piece placed near an identical one could be
            // matched to the earlier object.
            var made = pieces.Where(k => k != null && Utils.GetPrefabName(k.gameObject) == name && !placed.Contains(k.gameObject)).OrderBy(k => Vector3.Distance(k.transform.position, pos)).FirstOrDefault();
            if (made == null)
            {
                c.Expect(false, name + " was not placed at " + pos.ToString("F2"));
                return null;
            }
            // placed holds every object built by this check, frame included, for the stability
            // count in Build.
            placed.Add(made.gameObject);
            return made.gameObject;
        }

        private static GameObject PlaceAt(Player p, string name, float turn, Vector3 target, List<GameObject> placed, TestPilot.Check c)
        {
            var go = PilotKit.Prefab(name);
            if (go == null)
            {
                c.Expect(false, name + " is missing");
                return null;
            }
            var rot = Quaternion.Euler(0f, turn, 0f);
            // Where the snap point of the piece lands on target, so parts that do not sit on the anchor are still in place.
            var snaps = LocalSnaps(go);
            // With no snap points, the pivot itself is placed on target.
            var pos = target;
            if (snaps.Count > 0)
                pos = target - (rot * snaps.OrderBy(v => v.y * 100f + v.x * 10f - v.z).First());
            return Place(p, name, pos, rot, placed, c);
        }

        private static string PoleName()
        {
            // Falls back to wood_pole2 when wood_pole_log_4 is not a known prefab.
            return PilotKit.Prefab("wood_pole_log_4") != null ? "wood_pole_log_4" : "wood_pole2";
        }

        // A frame of four poles, beams along both sides and beams across the top.
        private static void Frame(Player p, Vector3 o, List<GameObject> placed, TestPilot.Check c)
        {
            var pole = PoleName();
            // The pole's local bounds are used to place each pole so that its collider top sits 2
            // above o, centred on the corner. For a pole spanning y 0 to 4, the pivot goes to o.y
            // - 2.
            var b = Box(PilotKit.Prefab(pole), out var n);
            // Four corners at x ±1.5 and z ±2 make a 3 by 4 rectangle.
            foreach (var x in new[] { -1.5f, 1.5f })
            foreach (var z in new[] { -2f, 2f })
                Place(p, pole, o + new Vector3(x, 2f, z) - new Vector3(b.center.x, b.max.y, b.center.z), Quaternion.identity, placed, c);
            // Uses wood_beam_1 when it exists, otherwise wood_beam.
            var long8 = PilotKit.Prefab("wood_beam_1") != null ? "wood_beam_1" : "wood_beam";
            foreach (var z in new[] { -2f, 2f })
            {
                // Along each long side, one beam has its chosen snap at x -1.5 and another at x
                // 0.5, both at height 2.
                PlaceAt(p, "wood_beam", 0f, o + new Vector3(-1.5f, 2f, z), placed, c);
                PlaceAt(p, long8, 0f, o + new Vector3(0.5f, 2f, z), placed, c);
            }
            // Beams turned 90 degrees at x ±1.5 are snapped at z 2 and z 0.
            foreach (var x in new[] { -1.5f, 1.5f })
                foreach (var z in new[] { 2f, 0f })
                    PlaceAt(p, "wood_beam", 90f, o + new Vector3(x, 2f, z), placed, c);
        }

        private static float OffLine(Vector3 p, Vector3 a, Vector3 b)
        {
            // Distance from p to the line through a and b, measured flat in XZ, plus p's height
            // difference from a. For a = (0,0,0), b = (2,0,0) and p = (1,0.1,0.5), this gives 0.5
            // + 0.1 = 0.6.
            var d = b - a;
            d.y = 0f;
            var v = p - a;
            v.y = 0f;
            // When a and b nearly share x and z, there is no direction to project on, so the flat
            // distance to a is used instead.
            if (d.sqrMagnitude < 0.0001f)
                return v.magnitude + Mathf.Abs(p.y - a.y);
            return (v - Vector3.Project(v, d.normalized)).magnitude + Mathf.Abs(p.y - a.y);
        }

        // Tries every quarter turn of the piece against the eave snaps of the roofs. Prefers a spot outside the roofs that
        // shares a snap with them and has at least two snaps on the eave line; otherwise any spot that shares a snap.
        private static GameObject SnapOnto(Player p, string name, List<GameObject> roofs, List<GameObject> placed, List<Vector3> taken, TestPilot.Check c)
        {
            var go = PilotKit.Prefab(name);
            // A missing prefab, an empty roof list or any null roof fails the check before any
            // snap is read.
            if (go == null || roofs.Count == 0 || roofs.Any(r => r == null))
            {
                c.Expect(false, name + " or the roof is missing");
                return null;
            }
            var s = LocalSnaps(go);
            var theirs = roofs.SelectMany(WorldSnaps).ToList();
            // The two lowest roof snaps define the eave line, and the lowest sets its height. At
            // least two roof snaps are needed.
            var eave = theirs.OrderBy(v => v.y).Take(2).ToList();
            var eaveY = eave[0].y;
            var box = Box(go, out var count);
            var bestLaps = 0;
            var bestDist = float.MaxValue;
            var bestPos = Vector3.zero;
            var bestRot = Quaternion.identity;
            var anySnap = 0;
            var anyPos = Vector3.zero;
            var anyRot = Quaternion.identity;
            var tried = 0;
            var inside = 0;
            var low = 0;
            foreach (var turn in new[] { 0f, 90f, 180f, 270f })
            {
                // Each turn is measured from the first roof's yaw.
                var rot = Quaternion.Euler(0f, roofs[0].transform.eulerAngles.y + turn, 0f);
                foreach (var o in theirs.Where(v => Mathf.Abs(v.y - eaveY) < 0.08f))
                    foreach (var a in s)
                    {
                        // pos is the pivot that puts piece snap a exactly on roof snap o. Only
                        // roof snaps within 0.08 of the eave height are tried.
                        var pos = o - (rot * a);
                        // Spots within 0.5 of a spot already used in taken are skipped without
                        // being counted as tried.
                        if (taken.Any(t => Vector3.Distance(t, pos) < 0.5f))
                            continue;
                        ++tried;
                        var inRoof = false;
                        foreach (var r in roofs)
                        {
                            var rb = Box(r, out var rc);
                            // Shrinking each roof's bounds by 0.15 in size keeps a piece that only
                            // touches a roof face from counting as inside.
                            rb.Expand(-0.15f);
                            if (rb.Contains(r.transform.InverseTransformPoint(pos + rot * box.center)))
                                inRoof = true;
                        }
                        var mine = s.Select(l => pos + (rot * l)).ToList();
                        // Any piece snap more than 0.08 below the eave rejects the spot.
                        if (mine.Any(w => w.y < eaveY - 0.08f))
                        {
                            ++low;
                            continue;
                        }
                        var laps = mine.Count(w => theirs.Any(r => Vector3.Distance(r, w) < 0.08f));
                        var onPlane = mine.Count(w => OffLine(w, eave[0], eave[1]) < 0.08f);
                        // The score packs both counts into one number: 2 shared snaps and 3 on the
                        // line give 23. The /10 and %10 below unpack it.
                        var shared = laps * 10 + onPlane;
                        // d is the distance from the candidate's collider centre to the first
                        // roof's origin, used to break score ties.
                        var d = Vector3.Distance(pos + rot * box.center, roofs[0].transform.position);
                        // The loose pick keeps the first spot with the highest score that has at
                        // least one shared snap, even if it lies inside a roof.
                        if (laps >= 1 && shared > anySnap)
                        {
                            anySnap = shared;
                            anyPos = pos;
                            anyRot = rot;
                        }
                        if (inRoof)
                            ++inside;
                        else if (laps >= 1 && onPlane >= 2 && (shared > bestLaps || (shared == bestLaps && d < bestDist)))
                        {
                            bestLaps = shared;
                            bestDist = d;
                            bestPos = pos;
                            bestRot = rot;
                        }
                    }
            }
            c.Put(name + "_tried", tried + " placements, " + inside + " inside a roof, " + low + " below the eave");
            // The loose pick is used only when no strict spot was found.
            if (bestLaps == 0 && anySnap > 0)
            {
                bestLaps = anySnap;
                bestPos = anyPos;
                bestRot = anyRot;
                c.Put(name + "_rule", "loose: it overlaps the roof or meets the eave line at fewer than 2 snaps");
            }
            else
            {
                c.Put(name + "_rule", "strict");
            }
            c.Put(name + "_fit", bestLaps / 10 + " shared snaps, " + (bestLaps % 10) + " on the eave line, turn " + bestRot.eulerAngles.y.ToString("F0"));
            // A score of zero means no spot shared a snap, so nothing is placed and taken is left
            // unchanged.
            if (!c.Expect(bestLaps > 0, name + " found no eave end of the roof to snap to"))
                return null;
            // Recording the chosen spot stops a later call with the same taken list from reusing
            // it.
            taken.Add(bestPos);
            return Place(p, name, bestPos, bestRot, placed, c);
        }

        private static IEnumerator Look(Vector3 from, Vector3 at, string shot, TestPilot.Check c)
        {
            var cam = GameCamera.instance;
            // Uses the Camera on the game camera object, falling back to Camera.main.
            var cameraNow = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            var renderHud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            // The game camera component is switched off while the camera is posed by hand, and the
            // HUD is hidden so the picture shows only the scene.
            if (cam != null)
                cam.enabled = false;
            Hud.instance?.gameObject.SetActive(false);
            try
            {
                if (cameraNow != null)
                {
                    cameraNow.transform.position = from;
                    cameraNow.transform.LookAt(at);
                }
                // Waits 2.5 seconds before taking the picture.
                yield return new WaitForSeconds(2.5f);
                yield return PilotDev5.Shot(shot, c);
            }
            finally
            {
                // Runs even if the shot fails or the coroutine is stopped. The HUD is shown again
                // only if it was visible before.
                if (cam != null)
                    cam.enabled = true;
                if (renderHud)
                    Hud.instance.gameObject.SetActive(true);
            }
        }

        private static float Top(Vector3 o)
        {
            // Samples a 3 by 3 grid, x in -2, 0, 2 and z in -2.5, 0, 2.5, and keeps the highest
            // solid height.
            var z = float.MinValue;
            foreach (var x in new[] { -2f, 0f, 2f })
                foreach (var f in new[] { -2.5f, 0f, 2.5f })
                {
                    if (ZoneSystem.instance.GetSolidHeight(o + new Vector3(x, 0f, f), out var h))
                        z = Mathf.Max(z, h);
                }
            // When no sample finds solid ground, the given height is kept.
            return z > float.MinValue ? z : o.y;
        }

        private static IEnumerator Build(TestPilot.Check c)
        {
            if (!Joined(c))
                yield break;
            var p = PilotKit.Me;
            // Makes sure the player is on land, picks flat land near them, and moves to a point
            // offset from that site before clearing growth on the plot.
            yield return PilotDev5.OnLand(c);
            var site = PilotDev5.FlatLand(p.transform.position, c);
            yield return PilotDev5.TeleportNear(site + new Vector3(14f, 0f, 8f), c, 0f);
            yield return new WaitForSeconds(3f);
            PilotDev5.ClearSky();
            // Everything grown on the plot and beside it.
            var cleared = PilotDev5.ClearGrowth(site, 16f) + PilotDev5.ClearGrowth(site + new Vector3(7f, 0f, 0f), 12f);
            c.Put("cleared", cleared);
            yield return new WaitForSeconds(1f);
            // Free placement is turned on only if it was off. The finally block turns it back off
            // only in that case.
            var hadCost = p.NoCostCheat();
            if (!hadCost)
                p.ToggleNoPlacementCost();
            var placed = new List<GameObject>();
            var tested = new List<GameObject>();
            try
            {
                var o = site;
                // The plot origin sits 0.02 above the highest ground sample.
                o.y = Top(o) + 0.02f;
                var far = site + new Vector3(7f, 0f, 0f);
                far.y = Top(far) + 0.02f;
                c.Put("site", o.ToString("F1") + " " + (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(o).ToString() : "?"));
                c.Put("pole", PoleName());
                Frame(p, o, placed, c);
                // The tested pieces on the frame, each beside a vanilla or plain piece it leans on.
                PlaceAt(p, "MP_RoofDark67Short", 0f, o + new Vector3(-1.5f, 2f, 2f), placed, c);
                // PlaceAt returns null on failure, so tested can hold nulls until they are
                // filtered out below.
                tested.Add(PlaceAt(p, "MP_RoofDark67Quarter", 0f, o + new Vector3(0.5f, 2f, 2f), placed, c));
                PlaceAt(p, "MP_RoofDark67Short", 180f, o + new Vector3(0.5f, 2f, -2f), placed, c);
                tested.Add(PlaceAt(p, "MP_RoofDark67Quarter", 180f, o + new Vector3(1.5f, 2f, -2f), placed, c));
                PlaceAt(p, "darkwood_roof_top_67", 0f, o + new Vector3(-1.5f, 4f, 1f), placed, c);
                tested.Add(PlaceAt(p, "MP_RoofDark67TopQuarter", 0f, o + new Vector3(0.5f, 4f, 1f), placed, c));
                PlaceAt(p, "woodwall", 90f, o + new Vector3(1.5f, 2f, 1f), placed, c);
                tested.Add(PlaceAt(p, "MP_WoodWallRoof67Small", 90f, o + new Vector3(1.5f, 2f, 2f), placed, c));
                tested.Add(PlaceAt(p, "MP_WoodWallRoof67Small", -90f, o + new Vector3(1.5f, 2f, -2f), placed, c));
                // After dropping nulls, the count shows how many of the five tested pieces were
                // really placed. This is checked at the end.
                tested = tested.Where(g => g != null).ToList();
                c.Put("placed", placed.Count);
                foreach (var g in tested)
                    c.Put("client_" + Utils.GetPrefabName(g) + "_" + g.transform.eulerAngles.y.ToString("F0"), LookOf(g) + ", " + Print(g));
                // A picture right after placing and another after twenty seconds.
                yield return Look(o + new Vector3(6f, 4f, 7f), o + new Vector3(0f, 3f, 0f), "roof67srv_house", c);
                // Records the position of every placed piece, frame included, before the twenty
                // second wait.
                var was = placed.ToDictionary(g => g, g => g.transform.position);
                yield return new WaitForSeconds(20f);
                var gone = 0;
                var moved = 0;
                var problems = new List<string>();
                foreach (var kvp in was)
                    if (kvp.Key == null || !kvp.Key.activeInHierarchy)
                        ++gone;
                    else if (Vector3.Distance(kvp.Key.transform.position, kvp.Value) > 0.01f)
                    {
                        ++moved;
                        problems.Add(Utils.GetPrefabName(kvp.Key) + " moved");
                    }
                var support = new List<string>();
                foreach (var g in tested)
                {
                    var nv = g != null ? g.GetComponent<ZNetView>() : null;
                    var zdo = nv != null ? nv.GetZDO() : null;
                    // Reads each tested piece's support value from its ZDO, or writes "?" when the
                    // piece has no ZDO.
                    support.Add((g != null ? Utils.GetPrefabName(g) : "gone") + " " + (zdo != null ? zdo.GetFloat(ZDOVars.s_support, 0f).ToString("F0") : "?"));
                }
                c.Put("support", string.Join(", ", support));
                c.Put("after_20s", gone + " gone, " + moved + " moved " + string.Join(", ", problems));
                yield return Look(o + new Vector3(6f, 4f, 7f), o + new Vector3(0f, 3f, 0f), "roof67srv_house_after", c);
                c.Expect(tested.Count == 5, "only " + tested.Count + " of the 5 tested pieces were placed");
                c.Expect(gone == 0, gone + " pieces fell or broke");
                c.Expect(moved == 0, moved + " pieces moved");
            }
            finally
            {
                // Free placement is switched back off only when it was off at the start and is
                // still on.
                if (!hadCost && p != null && p.NoCostCheat())
                    p.ToggleNoPlacementCost();
            }
        }
    }
}
