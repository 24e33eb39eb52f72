/*
 * Drives the drag-to-build feature through the running game and checks what really lands in the
 * world and in the player's bag. Suite saves four config values, sets known ones, runs Body, then
 * clears the DragBuild pilot inputs, turns no cost off, removes everything recorded in Made and
 * restores the saved values. Body finds a flat meadow spot and clears, empties and levels it, then
 * gives a hammer and a workbench. It then runs four drags, each followed by Undo: a wall line, a
 * floor with too little wood, a free floor and a wall line crossing a foreign ward. Drag,
 * AimForValid, Stand and Undo steer the game by setting DragBuild's Pilot fields and the player's
 * private look and placement fields, then yield frames or seconds so the game's update can react.
 * Why, Blocks, Screen, Overview and the other helpers only record findings on the Check.
 */
namespace CysaRa.Content
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;
    using Random = UnityEngine.Random;

    /// <summary>
    ///     Drag to build, driven through the game.
    ///     It sets the keys to pilot the feature and checks what the player really does in game:
    ///     with the hammer and a wood wall, a drag puts down a straight line of five walls, all facing the
    ///     same way and paid for one by one; with the wood floor and wood for seven pieces, a 4 by 3 drag
    ///     puts down exactly seven; in no cost mode the same drag lays the whole grid with an empty bag;
    ///     walls inside somebody else's ward are skipped; and Undo takes each drag back as a single item.
    ///     Runs when the pilot is started, all the suites or this one by itself.
    /// </summary>
    internal static class PilotDragBuild
    {
        /// <summary>
        /// Key under which Register stores Suite, and the suite name passed to Run.
        /// </summary>
        private const string S = "dragbuild";
        /// <summary>
        /// Config section holding the four drag settings that Suite saves, overrides and restores.
        /// </summary>
        private const string Section = "3 - Building";
        /// <summary>
        /// Objects to remove once the run is over: the bench, the ward and the walls and floors
        /// gathered at the end of Body. Suite destroys each one after Run and then empties the
        /// list.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Ghost position when the latest Drag began; used only to centre that drag's overview
        /// render halfway to the end point.
        /// </summary>
        private static Vector3 _dragStart;

        /// <summary>
        /// Delegate to TerrainComp's DoOperation, looked up once through SafeAccess. Level checks
        /// it for null and reports "no terrain call" instead of calling it.
        /// </summary>
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> DoOperation =
            SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp),
                "DoOperation");

        internal static void Register()
        {
            // Indexer assignment, so registering a second time replaces the entry instead of
            // throwing.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // CfgGet may return null; the restores at the end fall back to fixed defaults with ??.
            var wasOn = PilotKit.CfgGet(Section, "Drag to build");
            var wasWide = PilotKit.CfgGet(Section, "Build area width");
            var wasLong = PilotKit.CfgGet(Section, "Build area length");
            var wasMost = PilotKit.CfgGet(Section, "Drag to build most pieces");
            // Width and length at 1 and the piece limit at 20 are exactly what Body checks before
            // it starts.
            PilotKit.Cfg(Section, "Drag to build", true);
            PilotKit.Cfg(Section, "Build area width", 1);
            PilotKit.Cfg(Section, "Build area length", 1);
            PilotKit.Cfg(Section, "Drag to build most pieces", 20);
            // Everything below is cleanup. It runs once Run has finished, also when Body stopped
            // early through yield break.
            yield return t.Run(S, "drag a wall line and a floor rectangle with the hammer, pay per piece, undo the whole drag", Body, 420f);
            // Resets every pilot input that Drag and Undo set, so none of them stays set after the
            // suite.
            DragBuild.PilotKey = null;
            DragBuild.PilotAttack = null;
            DragBuild.PilotAim = null;
            DragBuild.PilotRemove = false;
            PilotKit.NoCost(false);
            // Body fixed the time of day for its screenshots; this hands it back to the game.
            if (EnvMan.instance != null)
                EnvMan.instance.m_debugTimeOfDay = false;
            foreach (var piece in Made)
                PilotKit.Remove(piece);
            Made.Clear();
            PilotKit.Cfg(Section, "Drag to build", wasOn ?? false);
            PilotKit.Cfg(Section, "Build area width", wasWide ?? 1);
            PilotKit.Cfg(Section, "Build area length", wasLong ?? 1);
            PilotKit.Cfg(Section, "Drag to build most pieces", wasMost ?? 20);
        }

        /// <summary>
        /// Reads the player's private placement status and converts it to text, so an enum value
        /// compares as its name, such as "Valid".
        /// </summary>
        private static string Status(Player p)
        {
            return Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());
        }

        private static GameObject Ghost(Player p)
        {
            // Null when the player has no placement ghost.
            return Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
        }

        private static bool GhostValid(Player p)
        {
            var g = Ghost(p);
            // All three are needed: the ghost can exist but be hidden, as it is while dragging, or
            // be shown with a status other than Valid.
            return g != null && g.activeSelf && Status(p) == "Valid";
        }

        private static string Label()
        {
            // Reads DragBuild's private label. A label that exists but is not active in the
            // hierarchy is reported the same way as a missing one.
            var text = Traverse.Create(typeof(DragBuild)).Field("_text").GetValue<Text>();
            return text != null && text.gameObject.activeInHierarchy ? text.text : "(no label)";
        }

        private static int Wood(Player p)
        {
            // Counts by the shared item name token, so every stack of wood in the bag is included.
            return p.GetInventory().CountItems("$item_wood");
        }

        private static int Cost(Piece piece)
        {
            // Adds up only the wood entries of the piece's recipe; other resources are ignored,
            // and a recipe without wood gives 0.
            return piece.m_resources.Where(r => r.m_resItem != null && r.m_resItem.m_itemData.m_shared.m_name == "$item_wood")
                .Sum(r => r.m_amount);
        }

        /// <summary>
        /// Pieces within 60 m of the point that have the given prefab name and were made by the
        /// given player. Callers count before and after a drag, so pieces already standing nearby
        /// cancel out.
        /// </summary>
        private static List<Piece> Mine(string prefab, Vector3 at, long me)
        {
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, 60f, found);
            return found.Where(x => x != null && Utils.GetPrefabName(x.gameObject) == prefab && x.GetCreator() == me)
                .ToList();
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame so the capture shows a fully drawn frame.
            yield return new WaitForEndOfFrame();
            var path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is found by name through reflection. If the type or the method is
            // missing, nothing is captured and the check records "(not written)".
            var type = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            type?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            // The file may not exist yet when CaptureScreenshot returns, so this waits in real
            // time before looking for it.
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("screen_" + name, File.Exists(path) ? path : "(not written)");
            // Adds a second shot through PilotDev5 under the same name with "_3d" appended.
            yield return PilotDev5.Shot(name + "_3d", c);
        }

        // Turns and tilts the view until the game's own ghost is valid, and notes where that was.
        private static IEnumerator AimForValid(Player p, TestPilot.Check c, string label, Vector3 way)
        {
            // At most four headings times seven pitches, 28 tries in all. Each try waits three
            // frames and then up to fifteen more for the ghost to turn valid.
            var pitches = new[] { 20f, 25f, 15f, 30f, 35f, 12f, 40f };
            var found = false;
            for (var turn = 0; turn < 4 && !found; turn++)
            {
                // Turns the requested way by 0, 90, 180 and 270 degrees in turn.
                PilotKit.Aim(Quaternion.Euler(0f, 90f * turn, 0f) * way);
                foreach (var pitch in pitches)
                {
                    Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
                    // Gives the game three frames to move the ghost to the new view before it is
                    // tested.
                    for (var i = 0; i < 3; i++)
                        yield return null;
                    for (var i = 0; i < 15 && !GhostValid(p); i++)
                        yield return null;
                    // A valid ghost ends the pitch loop through break and the heading loop through
                    // its condition.
                    found = GhostValid(p);
                    if (found)
                    {
                        // Notes where the ghost became valid, for example "90/25" for the second
                        // heading at pitch 25.
                        c.Put("look_" + label, (turn * 90) + "/" + pitch);
                        break;
                    }
                }
            }
            // The status is recorded even when nothing was found; callers test GhostValid
            // themselves afterwards.
            c.Put("ghost_" + label, Status(p));
        }

        private static void Turn(Player p, Vector3 way, float pitch)
        {
            // Sets the view without waiting; callers yield afterwards so the game can catch up.
            PilotKit.Aim(way);
            Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
        }

        private static IEnumerator Select(Player p, string prefab, TestPilot.Check c)
        {
            // If the hammer refuses the piece, its name is added to the private known recipes and
            // the available list is rebuilt, then selection is tried again. A null recipe set is
            // skipped through ?.
            var piece = PilotKit.Prefab(prefab).GetComponent<Piece>();
            if (!p.SetSelectedPiece(piece))
            {
                Traverse.Create(p).Field("m_knownRecipes").GetValue<HashSet<string>>()?.Add(piece.m_name);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
                yield return null;
                c.Put("learned_" + prefab, true);
            }
            // This second call makes the selection itself as well as giving the result to check.
            c.Expect(p.SetSelectedPiece(piece), prefab + " is selected in the hammer");
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Drag(Player p, Vector3 to, TestPilot.Check c, string label, Vector3 viewWay,
            float viewPitch)
        {
            // Ghost must not be null here; every caller runs Drag only after GhostValid has
            // passed.
            _dragStart = Ghost(p).transform.position;
            // The key is held for one frame before attack is pressed, so the key is already down
            // when the press comes.
            DragBuild.PilotKey = true;
            yield return null;
            // Up to three presses, each given ten frames to start a drag. After a failed press the
            // state is logged, attack is released and a 0.3 second wait follows, so the next try
            // begins from a released button.
            for (var tries = 0; tries < 3 && !DragBuild.Dragging; tries++)
            {
                c.Put(label + "_before_press_" + tries, Why(p));
                DragBuild.PilotAttack = true;
                for (var i = 0; i < 10 && !DragBuild.Dragging; i++)
                    yield return null;
                if (!DragBuild.Dragging)
                {
                    c.Put(label + "_after_press_" + tries, Why(p));
                    DragBuild.PilotAttack = false;
                    yield return new WaitForSeconds(0.3f);
                }
            }
            c.Expect(DragBuild.Dragging, label + ": holding the key and pressing attack starts a drag");
            // Sets the drag's end point directly, instead of moving the view there.
            DragBuild.PilotAim = to;
            yield return new WaitForSeconds(0.5f);
            // The camera is turned only after the end point is set, so the screenshot shows the
            // line from the side.
            Turn(p, viewWay, viewPitch);
            yield return new WaitForSeconds(1.5f);
            var ghost = Ghost(p);
            c.Put(label + "_ghost_hidden", ghost == null || !ghost.activeSelf);
            c.Expect(ghost == null || !ghost.activeSelf, label + ": the game's own ghost hides while dragging");
            var root = GameObject.Find("CysaRa_DragBuild");
            // Counts only direct children of the preview root, the shown ghosts. The root itself
            // and deeper children fail the parent test.
            var shown = root != null
                ? root.GetComponentsInChildren<Transform>(false).Count(x => x.parent == root.transform)
                : 0;
            c.Put(label + "_ghosts_shown", shown);
            c.Put(label + "_label", Label());
            c.Put(label + "_blocked_spots", Blocks(p));
            yield return Screen("drag_" + label + "_dragging", c);
            // Centred halfway between where the drag began and its end point.
            Overview("drag_" + label + "_dragging_view", (_dragStart + to) * 0.5f, p, c);
            // Attack is released while the end point is still set, and PilotAim is cleared only
            // two frames later.
            DragBuild.PilotAttack = false;
            yield return null;
            yield return null;
            DragBuild.PilotAim = null;
            c.Expect(!DragBuild.Dragging, label + ": letting go ends the drag");
            yield return new WaitForSeconds(1.5f);
            c.Put(label + "_label_after", Label());
            // Null, not false, so no attack override stays set once the drag is over.
            DragBuild.PilotAttack = null;
        }

        /// <summary>
        /// One-line dump of DragBuild's gates and private state, read through reflection, logged
        /// when a press fails to start a drag. KeyHeld takes no arguments; Ready is passed the
        /// player.
        /// </summary>
        private static string Why(Player p)
        {
            var type = typeof(DragBuild);
            var held = AccessTools.Method(type, "KeyHeld").Invoke(null, null);
            var ready = AccessTools.Method(type, "Ready").Invoke(null, new object[] { p });
            var piece = p.GetSelectedPiece();
            var g = Ghost(p);
            var told = Traverse.Create(type).Field("Told").GetValue<HashSet<string>>();
            return "on " + DragBuild.On + " key " + held + " ready " + ready + " status " + Status(p) + " ghost " +
                   (g != null ? g.activeSelf.ToString() : "none") + " selected " +
                   (piece != null ? piece.name : "none") + " refused " + DragBuild.Refused(piece) + " busy " +
                   Ui.Busy() + " placing " + Blueprints.Placing + " pieces " +
                   Hud.IsPieceSelectionVisible() + " radial " + Hud.InRadial() + " placemode " +
                   p.InPlaceMode() + " swallow " + Traverse.Create(type).Field("_swallowRemove").GetValue() +
                   " broken " + Traverse.Create(type).Field("_broken").GetValue() + " was " +
                   Traverse.Create(type).Field("_pilotAttackWas").GetValue() + " told " +
                   (told != null ? string.Join(",", told.ToArray()) : "");
        }

        /// <summary>
        /// Destroys every networked tree, log, destructible, rock or pickable within the radius,
        /// measured flat on XZ. Ownership is claimed before each destroy. Objects with none of
        /// those components, such as pieces, stay. Returns the number destroyed.
        /// </summary>
        private static int Clearing(Vector3 at, float radius)
        {
            var removed = 0;
            foreach (var obj in Object.FindObjectsOfType<ZNetView>())
            {
                if (obj == null || !obj.IsValid() || Utils.DistanceXZ(obj.transform.position, at) > radius)
                    continue;
                if (obj.GetComponent<TreeBase>() == null && obj.GetComponent<TreeLog>() == null &&
                    obj.GetComponent<Destructible>() == null && obj.GetComponent<MineRock>() == null &&
                    obj.GetComponent<MineRock5>() == null && obj.GetComponent<Pickable>() == null)
                    continue;
                obj.ClaimOwnership();
                ZNetScene.instance.Destroy(obj.gameObject);
                removed++;
            }
            return removed;
        }

        private static string Standing(Vector3 at, float radius)
        {
            // Counts what still stands in the radius, grouped by prefab name, and returns the
            // eight biggest groups as "name count", or "nothing".
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            var left = new Dictionary<string, int>();
            foreach (var col in Physics.OverlapSphere(at, radius, mask))
            {
                // FindHitObject maps a collider to the object it belongs to; anything on a
                // character is skipped.
                var go = col != null ? Projectile.FindHitObject(col) : null;
                if (go == null || go.GetComponentInParent<Character>() != null)
                    continue;
                var name = Utils.GetPrefabName(go);
                left[name] = left.TryGetValue(name, out var n) ? n + 1 : 1;
            }
            return left.Count > 0
                ? string.Join(", ", left.OrderByDescending(k => k.Value).Take(8).Select(k => k.Key + " " + k.Value))
                : "nothing";
        }

        /// <summary>
        /// Removes every non-player character within the radius of the player and returns how many.
        /// </summary>
        private static int Creatures(Player p, float radius)
        {
            var around = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, radius, around);
            var removed = 0;
            foreach (var c in around)
            {
                if (c == null || c.IsPlayer())
                    continue;
                PilotKit.Remove(c.gameObject);
                removed++;
            }
            return removed;
        }

        private static float GroundSpread(Vector3 at, float half)
        {
            var lo = float.MaxValue;
            var hi = float.MinValue;
            // Samples ground heights on a 2 m grid across the square and returns highest minus
            // lowest. With half at 12 that is 13 by 13 samples.
            for (var dx = -half; dx <= half; dx += 2f)
            for (var dz = -half; dz <= half; dz += 2f)
            {
                float h = ZoneSystem.instance.GetGroundHeight(at + new Vector3(dx, 0f, dz));
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            return hi - lo;
        }

        // Levels a square of ground around the centre with the game's own terrain operation, at the
        // ground height of the centre.
        private static string Level(Vector3 centre, float half, TestPilot.Check c)
        {
            // Measured over a square 2 m smaller than the levelled one, so the uneven rim is left
            // out.
            c.Put("ground_spread_before", PilotKit.F(GroundSpread(centre, half - 2f)));
            if (DoOperation == null || ZoneSystem.instance == null)
                return "no terrain call";
            // A square level operation of radius 2.5 with no raising, smoothing or painting.
            var settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = 2.5f,
                m_levelOffset = 0f,
                m_square = true,
                m_raise = false,
                m_smooth = false,
                m_paintCleared = false
            };
            // One height, that of the centre, is used for every operation, so the whole square is
            // flattened to it.
            var h = ZoneSystem.instance.GetGroundHeight(centre);
            var done = 0;
            var skipped = 0;
            var maps = new List<Heightmap>();
            // Points 3 m apart with squares of radius 2.5 overlap. With half at 14 each axis runs
            // -14 to 13, which gives 10 by 10 points.
            for (var dx = -half; dx <= half; dx += 3f)
            for (var dz = -half; dz <= half; dz += 3f)
            {
                var at = new Vector3(centre.x + dx, h, centre.z + dz);
                maps.Clear();
                // A point near a border touches several heightmaps; each one found within 3 m is
                // levelled.
                Heightmap.FindHeightmap(at, 3f, maps);
                foreach (var map in maps)
                {
                    var comp = map != null ? map.GetAndCreateTerrainCompiler() : null;
                    if (comp == null)
                        continue;
                    // Only terrain this client owns is changed; the rest is counted as skipped.
                    if (comp.IsOwner())
                    {
                        DoOperation(comp, at, Vector3.zero, settings);
                        done++;
                    }
                    else
                        skipped++;
                }
            }
            // For example "100 ops at 34.2", with ", 4 not ours" added when any were skipped.
            return done + " ops at " + PilotKit.F(h) + (skipped > 0 ? ", " + skipped + " not ours" : "");
        }

        // Every spot the current drag refused, with its reason, the ground and the creatures near it.
        private static string Blocks(Player p)
        {
            // Reads DragBuild's private current drag, then its Reasons and Spots lists. These
            // match by index, and a null reason marks a spot that was accepted.
            var drag = Traverse.Create(typeof(DragBuild)).Field("_drag").GetValue();
            if (drag == null)
                return "no drag";
            var reasons = Traverse.Create(drag).Field("Reasons").GetValue<List<string>>();
            var spots = Traverse.Create(drag).Field("Spots").GetValue<List<Vector3>>();
            if (reasons == null || spots == null)
                return "unreadable";
            var now = new List<string>();
            var nearby = new List<Character>();
            // Stops at the shorter list, so lists of different lengths cannot run out of range.
            for (var i = 0; i < reasons.Count && i < spots.Count; i++)
            {
                if (reasons[i] == null)
                    continue;
                nearby.Clear();
                Character.GetCharactersInRange(spots[i], 4f, nearby);
                var who = string.Join("+",
                    nearby.Where(x => x != null).Select(x =>
                        Utils.GetPrefabName(x.gameObject) + "@" + PilotKit.F(Vector3.Distance(x.transform.position, spots[i]))));
                // The ground figure is ground height minus spot height, so a positive value means
                // the spot lies below the ground.
                now.Add(i + ": " + reasons[i] + " at " + spots[i].ToString("F1") + ", ground " +
                        PilotKit.F(ZoneSystem.instance.GetGroundHeight(spots[i]) - spots[i].y) + ", player " +
                        PilotKit.F(Utils.DistanceXZ(p.transform.position, spots[i])) +
                        (who.Length > 0 ? ", near " + who : ""));
            }
            return now.Count > 0 ? string.Join(" | ", now) : "none";
        }

        private static void Overview(string name, Vector3 centre, Player p, TestPilot.Check c)
        {
            // Draws a separate 1600 by 900 view from behind and above the centre and saves it as a
            // PNG. Only the check records a missing camera.
            var main = Utils.GetMainCamera();
            if (main == null)
            {
                c.Note("no camera for " + name);
                return;
            }
            var ahead = centre - p.transform.position;
            ahead.y = 0f;
            // When the centre is almost straight under the player, the player's forward is used so
            // a zero vector is never normalized.
            if (ahead.sqrMagnitude < 0.01f)
                ahead = p.transform.forward;
            ahead.Normalize();
            var eye = new GameObject("MP_PilotEye");
            var target = new RenderTexture(1600, 900, 24, RenderTextureFormat.ARGB32);
            var saved = RenderTexture.active;
            try
            {
                var cam = eye.AddComponent<Camera>();
                // Kept disabled, so it draws only on the explicit Render call and not every frame.
                cam.enabled = false;
                cam.fieldOfView = 55f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 600f;
                // Copies the main camera's culling and clearing, so the render shows the same
                // layers and sky.
                cam.cullingMask = main.cullingMask;
                cam.clearFlags = main.clearFlags;
                cam.backgroundColor = main.backgroundColor;
                // Behind and above the centre, on the player's side, looking down at it.
                eye.transform.position = centre - ahead * 11f + Vector3.up * 7f;
                eye.transform.LookAt(centre);
                cam.targetTexture = target;
                cam.Render();
                // ReadPixels copies from the active render texture, so the target has to be made
                // active first.
                RenderTexture.active = target;
                var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
                tex.Apply();
                var file = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
                File.WriteAllBytes(file, tex.EncodeToPNG());
                Object.Destroy(tex);
                c.Put("view_" + name, file);
            }
            finally
            {
                // Runs even when writing the file throws: the previous render texture comes back
                // and the camera object and texture are freed.
                RenderTexture.active = saved;
                Object.Destroy(eye);
                target.Release();
                Object.Destroy(target);
            }
        }

        // Turns the axis so it points to the player's right.
        private static Vector3 Side(Player p, Vector3 axis)
        {
            return Vector3.Dot(axis, p.transform.right) < 0f ? -axis : axis;
        }

        private static Vector3 Away(Player p, Vector3 start, Vector3 axis)
        {
            // Flips the axis so it points away from the player through the start. If the start
            // lies ahead and the axis points back, the dot product is negative and the negated
            // axis is returned.
            var from = start - p.transform.position;
            from.y = 0f;
            return Vector3.Dot(axis, from) < 0f ? -axis : axis;
        }

        // Puts the player on whatever surface is at the spot, a little above it, and turns the view
        // the given way once the player has settled.
        private static IEnumerator Stand(Player p, Vector3 from, Vector3 way)
        {
            // Starts at generated terrain height. A ray from 30 m above, 60 m long, then lifts the
            // spot onto whatever terrain or piece top it hits; if it misses, the generated height
            // stays.
            from.y = WorldGenerator.instance.GetHeight(from.x, from.z);
            if (Physics.Raycast(from + Vector3.up * 30f, Vector3.down, out var hit, 60f,
                    LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                from.y = hit.point.y;
            from.y += 0.3f;
            p.transform.position = from;
            // The body is moved as well and its speed zeroed, so physics neither pulls the player
            // back nor carries old motion on.
            var body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = from;
                body.velocity = Vector3.zero;
            }
            yield return new WaitForSeconds(2f);
            PilotKit.Aim(way);
            // A fixed downward pitch of 28 after settling; AimForValid then searches from there.
            Traverse.Create(p).Field("m_lookPitch").SetValue(28f);
            yield return new WaitForSeconds(1.5f);
        }

        // The flattest meadow spot, well above the water, sixty to three hundred metres from where the
        // pilot stands.
        private static Vector3 Flat(Vector3 near, TestPilot.Check c)
        {
            // Tries 1500 random points 60 to 300 m away in any direction and keeps only meadows.
            // For each it samples an 11 by 11 grid, 2 m apart, over 20 m.
            var world = WorldGenerator.instance;
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var found = near;
            var best = float.MaxValue;
            for (var i = 0; i < 1500; i++)
            {
                var step = near + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward *
                           Random.Range(60f, 300f);
                if (world.GetBiome(step) != Heightmap.Biome.Meadows)
                    continue;
                var lo = float.MaxValue;
                var hi = float.MinValue;
                for (var dx = -10; dx <= 10; dx += 2)
                for (var dz = -10; dz <= 10; dz += 2)
                {
                    var h = world.GetHeight(step.x + dx, step.z + dz);
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                }
                // Points whose lowest sample is within 3 m of the water level are dropped, as are
                // any not flatter than the best so far.
                if (lo < water + 3f || hi - lo >= best)
                    continue;
                best = hi - lo;
                found = new Vector3(step.x, world.GetHeight(step.x, step.z), step.z);
                // Any spread under 0.4 is taken at once. If no point passed, near is returned and
                // the spread is recorded as float.MaxValue.
                if (best < 0.4f)
                    break;
            }
            c.Put("land_spread", best);
            return found;
        }

        // Holds the drag key and presses remove, which takes the last drag back.
        private static IEnumerator Undo(Player p)
        {
            // The key is held one frame before remove is pressed. PilotRemove stays true after
            // this; Suite clears it at the end.
            DragBuild.PilotKey = true;
            yield return null;
            DragBuild.PilotRemove = true;
            yield return null;
            yield return null;
            DragBuild.PilotKey = null;
            yield return new WaitForSeconds(1.5f);
        }

        private static IEnumerator Body(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Each Expect returns whether it passed, so a failure ends Body with yield break and
            // Suite still cleans up.
            if (!c.Expect(p != null && DragBuild.On, "no player, or Drag to build did not switch on"))
                yield break;
            var wide = AreaSize.MaxWidth(AreaSize.Kind.Build);
            var deep = AreaSize.MaxLength(AreaSize.Kind.Build);
            c.Put("build_area", wide + " by " + deep);
            c.Put("drag_side", DragBuild.Side());
            // Confirms the overrides Suite set took effect: a 1 by 1 build area and a drag limit
            // of 20.
            if (!c.Expect(wide == 1 && deep == 1 && DragBuild.Side() == 20,
                    "the build area is not at 1 or the drag limit is not at its default"))
                yield break;
            // Costs stay on for the wall line and the first floor.
            PilotKit.NoCost(false);
            if (EnvMan.instance != null)
            {
                // Fixes the time of day for the whole run; Suite turns the override off again.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            var ground = Flat(p.transform.position, c);
            yield return PilotDev5.TeleportNear(ground, c, 0f);
            // Pulls the camera to at most 6 m, or less if the game allows less.
            if (GameCamera.instance != null)
                Traverse.Create(GameCamera.instance).Field("m_distance")
                    .SetValue(Mathf.Min(6f, GameCamera.instance.m_maxDistance));
            // Clears resources, then records what still stands, then removes creatures, then
            // levels a 28 m square, all before building starts.
            c.Put("cleared", Clearing(p.transform.position, 30f));
            c.Put("left_standing", Standing(p.transform.position, 30f));
            c.Put("creatures_cleared", Creatures(p, 30f));
            c.Put("levelled", Level(p.transform.position, 14f, c));
            yield return new WaitForSeconds(2f);
            c.Put("ground_spread_after", PilotKit.F(GroundSpread(p.transform.position, 12f)));
            // An empty bag but for the lantern's ring, then the hammer.
            PilotKit.ClearBagBut(i => LanternRing.IsRing(i));
            var hammer = PilotKit.Give("Hammer", 1, 1);
            p.EquipItem(hammer);
            var me = p.GetPlayerID();
            var home = p.transform.position;
            var forward = p.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // A workbench the player owns goes 5 m behind the starting spot, at generated ground
            // height, and is recorded for removal.
            var benchAt = home - forward * 5f;
            benchAt.y = WorldGenerator.instance.GetHeight(benchAt.x, benchAt.z);
            var bench = Object.Instantiate(PilotKit.Prefab("piece_workbench"), benchAt,
                Quaternion.LookRotation(forward));
            bench.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(bench);
            yield return new WaitForSeconds(2f);

            // Walls first, with plenty of wood.
            var wall = PilotKit.Prefab("woodwall").GetComponent<Piece>();
            var wallCost = Cost(wall);
            PilotKit.Give("Wood", 100, 1);
            yield return Select(p, "woodwall", c);
            yield return AimForValid(p, c, "wall", forward);
            if (!c.Expect(GhostValid(p), "the wall ghost is valid on open ground"))
                yield break;
            // The first valid ghost gives the line's start and the rotation every wall must share.
            var start = Ghost(p).transform.position;
            var turn = Ghost(p).transform.rotation;
            var aim = p.transform.forward;
            // The line runs along the wall's own right axis, flipped if needed to the player's
            // right.
            var wallRight = Side(p, turn * Vector3.right);
            var woodBefore = Wood(p);
            var before = Mine("woodwall", start, me).Count;
            // The test expects an 8 m drag along the wall to make four steps, that is five walls.
            yield return Drag(p, start + wallRight * 8f, c, "wall", Quaternion.Euler(0f, 25f, 0f) * aim, 15f);
            var walls = Mine("woodwall", start, me);
            // Placed is a difference of counts, so walls near the start from before the drag do
            // not count.
            var wallsPlaced = walls.Count - before;
            c.Put("wall_cost_each", wallCost);
            c.Put("wall_placed", wallsPlaced);
            c.Put("wall_wood_used", woodBefore - Wood(p));
            c.Expect(wallsPlaced == 5, "a drag of four steps puts down a line of five walls");
            c.Expect(woodBefore - Wood(p) == wallCost * wallsPlaced,
                "every wall in the line was paid for once");
            // Every wall stands on the line from the start along the wall's right, and faces the same
            // way as the first.
            var offLine = walls.Select(w => Vector3.Cross(w.transform.position - start, wallRight.normalized).magnitude)
                .DefaultIfEmpty(99f).Max();
            c.Put("wall_off_line", offLine);
            c.Expect(offLine < 0.05f, "the walls stand in one straight line from the start");
            // Within half a degree of the first ghost's rotation.
            c.Expect(walls.All(w => Quaternion.Angle(w.transform.rotation, turn) < 0.5f),
                "every wall faces the same way as the first");
            yield return new WaitForSeconds(1f);
            Overview("drag_wall_built_view", start + wallRight * 4f, p, c);
            yield return Screen("drag_wall_built", c);
            // Taken just before the undo, so the refund is measured on its own.
            var woodBeforeUndo = Wood(p);
            yield return Undo(p);
            var after = Mine("woodwall", start, me).Count - before;
            c.Put("wall_after_undo", after);
            c.Put("wall_wood_back", Wood(p) - woodBeforeUndo);
            c.Expect(after == 0, "one undo takes the whole wall line back");
            c.Expect(Wood(p) - woodBeforeUndo == wallCost * wallsPlaced,
                "the undo gives back every wall's wood");

            // Then the floor, with wood for seven pieces only.
            var floor = PilotKit.Prefab("wood_floor").GetComponent<Piece>();
            var floorCost = Cost(floor);
            // Keeps only the hammer and the lantern's ring, then gives wood for exactly seven
            // floors.
            PilotKit.ClearBagBut(i => ReferenceEquals(i, hammer) || LanternRing.IsRing(i));
            PilotKit.Give("Wood", floorCost * 7, 1);
            yield return Select(p, "wood_floor", c);
            // Pitch 0 first; Stand then sets 28 once the player has settled at the starting spot.
            Turn(p, forward, 0f);
            yield return Stand(p, home, forward);
            yield return AimForValid(p, c, "floor", forward);
            if (!c.Expect(GhostValid(p), "the floor ghost is valid on open ground"))
                yield break;
            start = Ghost(p).transform.position;
            turn = Ghost(p).transform.rotation;
            aim = p.transform.forward;
            var floorRight = Side(p, turn * Vector3.right);
            // Ahead is the floor's forward axis, flipped to point away from the player, so the
            // grid grows away from where the player stands.
            var floorAhead = Away(p, start, turn * Vector3.forward);
            before = Mine("wood_floor", start, me).Count;
            woodBefore = Wood(p);
            // 6 m right and 4 m ahead are expected to make a 4 by 3 grid, twelve spots, of which
            // the wood pays for seven.
            yield return Drag(p, start + floorRight * 6f + floorAhead * 4f, c, "floor", Quaternion.Euler(0f, 20f, 0f) * aim,
                25f);
            var floors = Mine("wood_floor", start, me).Count - before;
            c.Put("floor_cost_each", floorCost);
            c.Put("floor_placed", floors);
            c.Put("floor_wood_used", woodBefore - Wood(p));
            c.Expect(floors == 7, "a 4 by 3 floor with wood for 7 puts down exactly 7");
            // Zero wood left means exactly seven floors' worth was spent, no more and no less.
            c.Expect(Wood(p) == 0, "all the wood went into the floor and none was lost");
            yield return new WaitForSeconds(1f);
            Overview("drag_floor_partial_view", start + floorRight * 3f + floorAhead * 2f, p, c);
            yield return Screen("drag_floor_partial", c);
            yield return Undo(p);
            c.Put("floor_after_undo", Mine("wood_floor", start, me).Count - before);
            c.Expect(Mine("wood_floor", start, me).Count - before == 0, "one undo takes the whole floor back");
            // The refund brings the bag back to exactly seven floors' worth of wood.
            c.Expect(Wood(p) == floorCost * 7, "the floor undo gives back its wood");

            // With no cost on, the same drag lays the whole grid down with an empty bag, and one undo
            // takes it back again without putting any wood in the bag.
            PilotKit.ClearBagBut(i => ReferenceEquals(i, hammer) || LanternRing.IsRing(i));
            PilotKit.NoCost(true);
            yield return new WaitForSeconds(0.5f);
            Turn(p, forward, 0f);
            yield return Stand(p, home, forward);
            yield return AimForValid(p, c, "free", forward);
            if (!c.Expect(GhostValid(p), "the floor ghost is valid with no cost on"))
                yield break;
            start = Ghost(p).transform.position;
            turn = Ghost(p).transform.rotation;
            aim = p.transform.forward;
            floorRight = Side(p, turn * Vector3.right);
            floorAhead = Away(p, start, turn * Vector3.forward);
            before = Mine("wood_floor", start, me).Count;
            yield return Drag(p, start + floorRight * 6f + floorAhead * 4f, c, "free", Quaternion.Euler(0f, 20f, 0f) * aim,
                25f);
            var freePieces = Mine("wood_floor", start, me);
            floors = freePieces.Count - before;
            c.Put("free_placed", floors);
            // All twelve spots of the same 4 by 3 drag, with no wood at all.
            c.Expect(floors == 12, "in no cost mode the whole 4 by 3 floor goes down with an empty bag");
            // Each floor's height difference from the first ghost; 99 when no floor was found.
            var freeSpread = freePieces.Select(f => Mathf.Abs(f.transform.position.y - start.y)).DefaultIfEmpty(99f).Max();
            c.Put("free_height_spread", freeSpread);
            c.Expect(freeSpread < 0.05f, "the floor is flat at the first piece's height");
            yield return new WaitForSeconds(1f);
            Overview("drag_floor_free_view", start + floorRight * 3f + floorAhead * 2f, p, c);
            yield return Screen("drag_floor_free", c);
            yield return Undo(p);
            c.Put("free_after_undo", Mine("wood_floor", start, me).Count - before);
            c.Expect(Mine("wood_floor", start, me).Count - before == 0, "one undo takes the free floor back too");
            c.Put("free_bag_after_undo", Wood(p));
            // Taking back a free drag refunds nothing, so the bag stays at zero wood.
            c.Expect(Wood(p) == 0, "a free drag gives nothing back when taken back");
            PilotKit.NoCost(false);

            // Last, a wall line dragged across somebody else's ward near its far end.
            yield return Select(p, "woodwall", c);
            PilotKit.Give("Wood", 100, 1);
            Turn(p, forward, 0f);
            c.Put("bench_alive", bench != null);
            yield return Stand(p, home, forward);
            yield return AimForValid(p, c, "ward", forward);

            if (c.Expect(GhostValid(p), "the wall ghost is valid for the ward check"))
            {
                start = Ghost(p).transform.position;
                turn = Ghost(p).transform.rotation;
                wallRight = Side(p, turn * Vector3.right);
                // A ward 12 m along the line and 3 m to the wall's front, made by a creator id
                // other than the player's, with radius 4, switched on through its ZDO.
                var ward = Object.Instantiate(PilotKit.Prefab("guard_stone"),
                    start + wallRight * 12f + turn * Vector3.forward * 3f, Quaternion.identity);
                Made.Add(ward);
                var private_ = ward.GetComponent<PrivateArea>();
                ward.GetComponent<Piece>().SetCreator(424242, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                private_.m_radius = 4f;
                ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
                yield return new WaitForSeconds(1f);
                c.Put("ward_blocks_far_end", !PrivateArea.CheckAccess(start + wallRight * 12f, 0f, false));
                before = Mine("woodwall", start, me).Count;
                // An 18 m line passes through the ward's area, so the test expects some walls but
                // fewer than ten.
                yield return Drag(p, start + wallRight * 18f, c, "ward", Quaternion.Euler(0f, 30f, 0f)
                    * p.transform.forward, 15f);
                walls = Mine("woodwall", start, me);
                wallsPlaced = walls.Count - before;
                c.Put("ward_placed", wallsPlaced);
                c.Expect(wallsPlaced > 0 && wallsPlaced < 10,
                    "walls inside somebody else's ward are skipped, the rest go down");
                // Each placed wall must stand where the access check passes.
                c.Expect(walls.All(w => PrivateArea.CheckAccess(w.transform.position, 0f, false)),
                    "no wall went inside the ward");
                Overview("drag_wall_ward_view", start + wallRight * 9f, p, c);
                yield return Screen("drag_wall_ward", c);
                yield return Undo(p);
            }
            // Gathers the remaining walls and floors within 60 m of the start for Suite to remove,
            // including the ward line when its ghost was never valid. Earlier yield breaks skip
            // this step.
            Made.AddRange(Mine("woodwall", home, me).Select(x => x.gameObject));
            Made.AddRange(Mine("wood_floor", home, me).Select(x => x.gameObject));
        }
    }
}
