using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    // Gives signs, item stands and other wall-mounted pieces on the hammer a grid of snap points
    // on their backs, plus a hidden marker that points out of the back. While placing such a
    // piece, its ghost is turned to face out of the wall it is aimed at and pulled flush against
    // it, then lined up with the nearest snap point of that wall within reach. Nothing is changed
    // while holding Alt.
    //
    // This works on the build table's own prefabs, which is what every ghost is made from.
    internal static class SignSnapPoints
    {
        private const string Tag = "snappoint";
        private const string Back = "_mp_wallback";
        private const float Reach = 0.5f;
        private static bool _applied;
        private static bool _known;

        // Set when the placement in hand was lined up with a snap point of the piece it is against.
        internal static bool Held { get; private set; }

        // Name fragments that mark a piece as one that hangs on a wall.
        private static readonly string[] Names =
        {
            "banner", "sconce", "walltorch", "wall_torch", "piece_cloth_hanging", "tapestry",
            "wallhanging", "wall_hanging", "wall_lantern", "walllantern", "lantern",
            "wallbrazier", "wall_brazier", "wallcandle", "wallshield", "wall_shield",
            "walltrophy", "wall_trophy"
        };

        // Prefab names that are always treated as wall pieces.
        private static readonly string[] Include =
        {
            "piece_walltorch", "piece_banner01", "piece_banner02", "piece_banner03",
            "piece_banner04", "piece_banner05", "piece_banner06", "piece_banner07",
            "piece_banner08", "piece_banner09", "piece_banner10", "piece_banner11",
            "piece_cloth_hanging_door", "piece_cloth_hanging_door_blue",
            "piece_cloth_hanging_door_blue2", "piece_xmasgarland", "piece_xmascrown",
            "piece_celebrationgarland", "piece_fairylightgarland", "piece_archerytarget",
            "piece_workbench_ext4", "cauldron_ext4_pots", "cauldron_ext6_rollingpins",
            "forge_ext6", "blackforge_ext5_apron", "piece_magetable_ext3",
            "piece_dvergr_lantern"
        };

        // Prefab names that stand on the floor even though their names or flags look like wall pieces.
        private static readonly string[] Exclude =
        {
            "piece_cookingstation_iron", "piece_workbench_ext2", "piece_artisanstation",
            "piece_sapcollector", "incinerator", "piece_moose_throne",
            "piece_dvergr_lantern_pole", "piece_maypole",
            "piece_groundtorch", "piece_groundtorch_wood", "piece_groundtorch_green",
            "piece_groundtorch_blue", "piece_groundtorch_mist"
        };

        // Pieces whose back side is set by hand rather than worked out from their shape.
        private static readonly Dictionary<string, Vector3> Backs =
            new Dictionary<string, Vector3>
            {
                { "piece_walltorch", Vector3.left },
                { "cauldron_ext6_rollingpins", Vector3.back },
                { "piece_birdnest", Vector3.back }
            };

        /// <summary>
        /// Each member looked up here is checked for null before use, so a game without it skips
        /// that step rather than throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, int> ManualSnap =
            SafeAccess.FieldRef<Player, int>("m_manualSnapPoint");
        private static readonly AccessTools.FieldRef<Player, bool> AltPlace =
            SafeAccess.FieldRef<Player, bool>("m_altPlace");
        private static readonly MethodInfo RayTest =
            AccessTools.Method(typeof(Player), "PieceRayTest");

        // The outcome of the last placement status recheck.
        internal static string LastRecheck = "";
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly MethodInfo Clipping =
            AccessTools.Method(typeof(Player), "TestGhostClipping");
        private static readonly MethodInfo BlockedByPlayers =
            AccessTools.Method(typeof(Player), "CheckPlacementGhostVSPlayers");
        private static readonly object[] ClipArgs = { null, 0.2f };
        /// <summary>
        /// These lists are reused on every placement update. Each use clears them before filling
        /// and after reading.
        /// </summary>
        private static readonly List<Transform> Mine = new List<Transform>();
        private static readonly List<Transform> Theirs = new List<Transform>();
        private static readonly List<Vector3> Own = new List<Vector3>();
        private static readonly List<Vector3> Spots = new List<Vector3>();

        // Keeps the hammer's wall pieces in step with the setting. Returns true when it applied
        // or removed the snap points.
        internal static bool Apply()
        {
            // A missing setting counts as off.
            bool want = Plugin.SignSnapPointsEnabled != null && Plugin.SignSnapPointsEnabled.Value;
            // _known stays false until the hammer was read once, so the first call always runs,
            // even when the setting is off.
            if (_known && want == _applied)
            {
                return false;
            }
            GameObject hammer = PrefabManager.Instance.GetPrefab("Hammer");
            ItemDrop.ItemData.SharedData data =
                hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            PieceTable table = data?.m_buildPieces;
            if (table == null || table.m_pieces == null)
            {
                Plugin.Log.LogWarning("Could not read the hammer's pieces, so wall pieces got no snap points.");
                return false;
            }
            // Set only after a successful read, so a failed read is tried again on the next call.
            _known = true;
            _applied = want;
            if (!want)
            {
                int undone = Remove(table);
                Plugin.Log.LogInfo("Sign snap points are off, so signs and other wall pieces place the way the game has always placed them" + (undone > 0 ? " (" + undone + " taken off again)" : "") + ".");
                return true;
            }
            List<string> done = new List<string>();
            List<string> left = new List<string>();
            foreach (GameObject prefab in table.m_pieces)
            {
                if (prefab == null)
                {
                    continue;
                }
                string mounted = Mounted(prefab, out string reason, out Vector3 min, out Vector3 max);
                if (mounted == null)
                {
                    if (reason != null)
                    {
                        left.Add(prefab.name + " (" + reason + ")");
                    }
                    continue;
                }
                // Counted before Add, so only the snap points the piece came with are reported.
                int had = Snaps(prefab);
                int added = Add(prefab, min, max, out bool turned);
                done.Add(prefab.name + " (" + mounted + (turned ? ", set back side" : "") +
                         (had > 0 ? ", kept its own " + had : "") + ", " + added + ")");
            }
            if (done.Count > 0)
            {
                Plugin.Log.LogInfo("Gave " + done.Count + " wall-mounted pieces snap points on their backs (why, snap points): " + string.Join(", ", done) + ".");
            }
            if (left.Count > 0)
            {
                Plugin.Log.LogInfo("Left " + left.Count + " possible wall pieces without new snap points (why): " + string.Join(", ", left) + ".");
            }
            if (done.Count == 0 && left.Count == 0)
            {
                Plugin.Log.LogInfo("Found no wall pieces on the hammer to give snap points.");
            }
            return true;
        }

        // Takes off the snap points this added and the back markers. Returns how many snap
        // points were removed.
        private static int Remove(PieceTable table)
        {
            int undone = 0;
            foreach (GameObject prefab in table.m_pieces)
            {
                if (prefab == null)
                {
                    continue;
                }
                undone += AddedSnapPoint.Strip(prefab, "wall");
                Transform back = prefab.transform.Find(Back);
                if (back != null)
                {
                    // Destroy only acts at the end of the frame, so a second pass in the same
                    // frame would still find the marker.
                    UnityEngine.Object.DestroyImmediate(back.gameObject);
                }
            }
            return undone;
        }

        // Why a piece counts as wall-mounted, or null, with a reason when it is worth logging,
        // when it does not. Also gives the bounds of its model.
        private static string Mounted(GameObject prefab, out string reason, out Vector3 min, out Vector3 max)
        {
            reason = null;
            min = Vector3.zero;
            max = Vector3.zero;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return null;
            }
            string name = prefab.name.ToLowerInvariant();
            bool sign = prefab.GetComponentInChildren<Sign>(true) != null ||
                        prefab.GetComponentInChildren<ItemStand>(true) != null;
            // The lists hold lower-case names because the name is lowered first. A hand-set back
            // alone makes a piece known.
            bool listed = Array.IndexOf(Include, name) >= 0 || Backs.ContainsKey(name);
            bool flat = false;
            foreach (string look in Names)
            {
                if (name.Contains(look))
                {
                    flat = true;
                    break;
                }
            }
            bool excluded = Array.IndexOf(Exclude, name) >= 0;
            // Measured once, since several tests below use it.
            bool found = Extent(prefab, out min, out max);
            bool thin = found && Thin(max - min);
            // Snap points it already has, read off its own children by tag.
            bool marked = Snaps(prefab) > 0;
            // Known as a wall piece by list or by name, and not excluded.
            bool places = (listed || flat) && !excluded;
            // Excluded and ceiling-only pieces get past this gate so they reach the checks below
            // and are logged with a reason.
            if (!(sign || listed || flat || piece.m_notOnFloor) && !excluded && !piece.m_inCeilingOnly)
            {
                // Nothing marks it as a wall piece, so only a thin shape without snap points of
                // its own goes on.
                if (!thin || marked)
                {
                    return null;
                }
            }
            if (prefab.GetComponent<Container>() != null)
            {
                reason = "a container";
                return null;
            }
            if (HasBack(prefab))
            {
                reason = "already done";
                return null;
            }
            // A piece that already has snap points keeps them unless it is a known wall piece.
            if (marked && !places)
            {
                reason = "already has snap points";
                return null;
            }
            if (!found)
            {
                reason = "size could not be read";
                return null;
            }
            // Signs and item stands, then listed pieces, are accepted before the exclude list is
            // looked at.
            if (sign)
            {
                return "sign or item stand";
            }
            if (listed)
            {
                return "known wall piece";
            }
            if (excluded)
            {
                reason = "stands on the floor, on the exclude list";
                return null;
            }
            if (piece.m_groundOnly)
            {
                reason = "ground only";
                return null;
            }
            if (piece.m_inCeilingOnly)
            {
                reason = "hangs from ceilings only";
                return null;
            }
            if (flat)
            {
                return "wall piece name";
            }
            if (piece.m_notOnFloor)
            {
                return "not allowed on floors";
            }
            if (Standing(prefab))
            {
                reason = "thin but a station, seat, bed, fire or other standing piece";
                return null;
            }
            return "thin upright shape";
        }

        // Thin along one horizontal axis and not lying flat.
        private static bool Thin(Vector3 size)
        {
            // Example: size 1.0 by 0.8 by 0.1 is thin, since 0.1 <= 0.4 and 0.8 > 0.25. Lying flat
            // at 1.0 by 0.2 by 0.05 fails, since 0.2 is not above 0.25.
            float thickness = Mathf.Min(size.x, size.z);
            float width = Mathf.Max(size.x, size.z);
            return thickness <= 0.5f * Mathf.Min(width, size.y) && size.y > 0.25f * width;
        }

        // The things that have to rest on the ground or a floor rather than against a wall.
        private static bool Standing(GameObject prefab)
        {
            return prefab.GetComponentInChildren<Chair>(true) != null ||
                   prefab.GetComponent<Bed>() != null ||
                   prefab.GetComponent<CraftingStation>() != null ||
                   prefab.GetComponent<StationExtension>() != null ||
                   prefab.GetComponent<Smelter>() != null ||
                   prefab.GetComponent<CookingStation>() != null ||
                   prefab.GetComponent<Fermenter>() != null ||
                   prefab.GetComponent<SapCollector>() != null ||
                   prefab.GetComponent<Fireplace>() != null ||
                   prefab.GetComponent<Door>() != null ||
                   prefab.GetComponent<Ship>() != null ||
                   prefab.GetComponent<Vagon>() != null ||
                   prefab.GetComponent<TeleportWorld>() != null;
        }

        // How many snap points a prefab has, counted off its direct children by tag.
        private static int Snaps(GameObject prefab)
        {
            Transform transform = prefab.transform;
            int count = 0;
            for (int index = 0; index < transform.childCount; index++)
            {
                if (transform.GetChild(index).CompareTag(Tag))
                {
                    count++;
                }
            }
            return count;
        }

        private static bool HasBack(GameObject prefab)
        {
            Transform transform = prefab.transform;
            for (int index = 0; index < transform.childCount; index++)
            {
                if (transform.GetChild(index).name == Back)
                {
                    return true;
                }
            }
            return false;
        }

        // The bounds of the piece in its own space. Solid box colliders are used, and pieces
        // with none fall back to their meshes. Triggers are left out.
        private static bool Extent(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            // Seeded with the extremes so the first corner sets both.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Transform root = prefab.transform;
            bool found = false;
            BoxCollider[] colliders = prefab.GetComponentsInChildren<BoxCollider>(true);
            foreach (BoxCollider collider in colliders)
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                Take(root, collider.transform, collider.center, collider.size * 0.5f, ref min, ref max);
                found = true;
            }
            // Meshes are read only when no solid box collider exists. Inactive children count in
            // both passes.
            if (!found)
            {
                MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter filter in filters)
                {
                    if (filter.sharedMesh == null)
                    {
                        continue;
                    }
                    Bounds box = filter.sharedMesh.bounds;
                    Take(root, filter.transform, box.center, box.extents, ref min, ref max);
                    found = true;
                }
            }
            // Fails when nothing was found or the diagonal is 0.1 or less.
            return found && (max - min).sqrMagnitude > 0.01f;
        }

        private static void Take(Transform root, Transform part, Vector3 center, Vector3 half,
            ref Vector3 min, ref Vector3 max)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so the loop covers all
                // eight corners.
                Vector3 point = center + new Vector3(
                    (corner & 1) == 0 ? -half.x : half.x,
                    (corner & 2) == 0 ? -half.y : half.y,
                    (corner & 4) == 0 ? -half.z : half.z);
                // Each corner goes through the part's transform to world and back into the root's
                // space, so a rotated part widens the bounds to cover its turned box.
                Vector3 local = root.InverseTransformPoint(part.TransformPoint(point));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
        }

        // Adds a three-by-three grid of snap points on the piece's back face and a hidden marker
        // that points out of it. Returns the number of snap points added.
        private static int Add(GameObject prefab, Vector3 min, Vector3 max, out bool turned)
        {
            Transform root = prefab.transform;
            Vector3 size = max - min;
            Vector3 centre = (min + max) * 0.5f;
            Sign sign = prefab.GetComponentInChildren<Sign>(true);
            ItemStand stand = prefab.GetComponentInChildren<ItemStand>(true);
            turned = Backs.TryGetValue(prefab.name.ToLowerInvariant(), out Vector3 forced);
            int up;
            bool high;
            if (turned)
            {
                up = 0;
                // This takes the largest component of the set direction. On a tie the earlier axis
                // stays.
                if (Mathf.Abs(forced.y) > Mathf.Abs(forced[up]))
                {
                    up = 1;
                }
                if (Mathf.Abs(forced.z) > Mathf.Abs(forced[up]))
                {
                    up = 2;
                }
                // high means the front faces the positive end of up, so the back is the min face
                // and points negative. Vector3.left picks axis 0 and gives the face at min.x,
                // pointing -x.
                high = forced[up] < 0f;
            }
            else if (sign != null)
            {
                // A sign's back is the side away from its text.
                up = Thinnest(size, true);
                // Without a text widget the text is taken as lying below the centre, so the back
                // lands on the max face.
                float text = centre[up] - 1f;
                if (sign.m_textWidget != null)
                {
                    text = root.InverseTransformPoint(sign.m_textWidget.transform.position)[up];
                }
                high = text >= centre[up];
            }
            else if (stand != null && stand.m_attachOther != null)
            {
                // An item stand's back lies along the way to its attach point, or on the face
                // nearer the pivot when that point sits at the centre.
                Vector3 pole = root.InverseTransformPoint(stand.m_attachOther.position) - centre;
                up = 0;
                if (Mathf.Abs(pole.y) > Mathf.Abs(pole[up]))
                {
                    up = 1;
                }
                if (Mathf.Abs(pole.z) > Mathf.Abs(pole[up]))
                {
                    up = 2;
                }
                if (Mathf.Abs(pole[up]) < 0.01f)
                {
                    up = Thinnest(size, true);
                    high = Mathf.Abs(min[up]) <= Mathf.Abs(max[up]);
                }
                else
                {
                    // An attach point on the positive side of the centre puts the back on the min
                    // face, away from it.
                    high = pole[up] >= 0f;
                }
            }
            else
            {
                // Otherwise the back is the face of the thinnest direction nearer the pivot.
                up = Thinnest(size, false);
                // Example: bounds z from -0.05 to 0.3 give 0.05 <= 0.3, so high is set and the
                // back is the face at z -0.05. Equal distances also pick the min face.
                high = Mathf.Abs(min[up]) <= Mathf.Abs(max[up]);
            }
            // plane is the back face's coordinate along up: the min face when high is set, else
            // the max face. Example: text at z 0.05, bounds z -0.02 to 0.06, centre 0.02: high is
            // set, plane is -0.02 and back points -z.
            float plane = high ? min[up] : max[up];
            // These are the two axes other than up, in ascending order: up 0 gives 1 and 2, up 1
            // gives 0 and 2, up 2 gives 0 and 1.
            int vertical0 = up == 0 ? 1 : 0;
            int vertical1 = up == 2 ? 1 : 2;
            Vector3 back = Vector3.zero;
            back[up] = high ? -1f : 1f;
            // The axis read as up and the one read across when naming the points.
            int across = vertical0 == 1 ? vertical0 : vertical1;
            int along = across == vertical0 ? vertical1 : vertical0;
            // Which way is right when looking at the back.
            Vector3 reading = up == 1 ? Vector3.right : Vector3.Cross(Vector3.up, back);
            float sign2 = reading[along] < 0f ? -1f : 1f;
            // Corners, edge middles and centre of the back face.
            List<Vector3> spots = new List<Vector3>();
            List<string> names = new List<string>();
            // Three values on each axis give nine points every time.
            float[] lows = { min[vertical0], centre[vertical0], max[vertical0] };
            float[] highs = { min[vertical1], centre[vertical1], max[vertical1] };
            foreach (float low in lows)
            {
                foreach (float high2 in highs)
                {
                    Vector3 spot = Vector3.zero;
                    spot[up] = plane;
                    spot[vertical0] = low;
                    spot[vertical1] = high2;
                    spots.Add(spot);
                    names.Add(BackName(spot, centre, across, along, sign2));
                }
            }
            for (int index = 0; index < spots.Count; index++)
            {
                AddedSnapPoint.Add(root, names[index], "wall", spots[index]);
            }
            Vector3 mark = centre;
            mark[up] = plane;
            GameObject marker = new GameObject(Back);
            marker.transform.SetParent(root, false);
            marker.transform.localPosition = mark;
            // The marker's forward is the back direction, which is what Snap reads. Vector3.up
            // would be parallel to a vertical back and leave the look rotation undefined, so
            // forward serves as the up hint then.
            marker.transform.localRotation = Quaternion.LookRotation(back, up == 1 ? Vector3.forward : Vector3.up);
            // The marker only carries a position and a direction, so it stays inactive.
            marker.SetActive(false);
            return spots.Count;
        }

        // Names a back snap point by where it sits: Top or Bottom, then Left or Right, or Centre
        // when it sits in the middle.
        private static string BackName(Vector3 spot, Vector3 centre, int up, int side, float facing)
        {
            // The 0.001 margin keeps a point computed from the centre from being named Top or
            // Right through rounding.
            string across = spot[up] > centre[up] + 0.001f ? "Top" :
                spot[up] < centre[up] - 0.001f ? "Bottom" : "";
            float key = (spot[side] - centre[side]) * facing;
            string spread = key > 0.001f ? "Right" : key < -0.001f ? "Left" : "";
            string where = across + spread;
            return "Back_" + (where.Length == 0 ? "Centre" : where);
        }

        // The thinnest axis; the vertical one only counts when upright is set.
        private static int Thinnest(Vector3 size, bool upright)
        {
            int index = 0;
            // Ties keep the earlier axis, x before y before z.
            if (upright && size.y < size[index])
            {
                index = 1;
            }
            if (size.z < size[index])
            {
                index = 2;
            }
            return index;
        }

        // Pulls the ghost of a wall piece flush against what it is aimed at. Only moves the
        // ghost, never what gets built from it.
        internal static void AfterGhost(Player player)
        {
            // Cleared first so every early return leaves it false.
            Held = false;
            if (Plugin.SignSnapPointsEnabled == null || !Plugin.SignSnapPointsEnabled.Value ||
                RayTest == null || Ghost == null || ManualSnap == null ||
                player != Player.m_localPlayer || !player.InPlaceMode())
            {
                return;
            }
            GameObject ghost = Ghost(player);
            if (ghost == null || !ghost.activeSelf)
            {
                return;
            }
            // Only pieces given a back marker are pulled, and not while Alt is held.
            Transform marker = ghost.transform.Find(Back);
            // Transform.Find also finds inactive children, so the hidden marker is found.
            if (marker == null || AltHeld(player))
            {
                return;
            }
            try
            {
                Snap(player, ghost, marker);
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("Wall piece snapping could not read the placement: " + error.Message);
            }
        }

        // Whether the alternative placement key is held, so the game's own placement is left alone.
        internal static bool AltHeld(Player player)
        {
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            {
                // On a gamepad outside classic controls, the game's own flag is read.
                return AltPlace != null && AltPlace(player);
            }
            // The gamepad alt key only counts while the rotate key is not held.
            return Keys.Button("AltPlace") || (Keys.Button("JoyAltPlace") && !Keys.Button("JoyRotate"));
        }

        // Finds the piece the placement is aimed at, turns the ghost to face out of it, puts its
        // back on the hit point and lines it up with the nearest snap point within reach. A
        // placement moved into a place that cannot be built on is put back.
        private static void Snap(Player player, GameObject ghost, Transform marker)
        {
            LastRecheck = "no snap";
            // These slots are filled through PieceRayTest's out parameters: 0 is the hit point, 1
            // the normal, 2 the piece hit, and 4 is passed on as the water collider.
            object[] args = { Vector3.zero, Vector3.zero, null, null, null, false };
            if (!(bool)RayTest.Invoke(player, args))
            {
                return;
            }
            Vector3 point = (Vector3)args[0];
            Vector3 normal = (Vector3)args[1];
            Piece against = args[2] as Piece;
            // Only a hit on another piece with nothing in the fourth slot is used.
            if (against == null || args[3] != null || against.gameObject == ghost)
            {
                return;
            }
            Transform holder = ghost.transform;
            Vector3 held = holder.position;
            Quaternion held2 = holder.rotation;
            Vector3 ahead = marker.forward;
            Vector3 surface;
            Quaternion target = held2;
            // Both the surface and the back must lie within 0.2 of horizontal. A wall piece aimed
            // at a floor with its back sideways is left as the game placed it.
            if (Mathf.Abs(normal.y) < 0.2f && Mathf.Abs(ahead.y) < 0.2f)
            {
                // On a wall: turn the piece so its back faces straight into it.
                surface = new Vector3(normal.x, 0f, normal.z).normalized;
                Vector3 facing = new Vector3(ahead.x, 0f, ahead.z).normalized;
                if (surface.sqrMagnitude < 0.5f || facing.sqrMagnitude < 0.5f)
                {
                    return;
                }
                // The yaw is applied in world space ahead of the held rotation, so any tilt is
                // kept. Example: a marker facing +x against a wall whose normal is -x needs no
                // turn; a normal of +x gives a half turn.
                target = Quaternion.Euler(0f, Vector3.SignedAngle(facing, -surface, Vector3.up), 0f) * held2;
            }
            else if (normal.y > 0.9f && ahead.y < -0.9f)
            {
                // Lying on a floor.
                surface = Vector3.up;
            }
            else if (normal.y < -0.9f && ahead.y > 0.9f)
            {
                // Hanging under a ceiling.
                surface = Vector3.down;
            }
            else
            {
                return;
            }
            // Put the back marker on the hit point.
            holder.rotation = target;
            holder.position += point - marker.position;
            // Its own snap points that lie on the surface, only the one chosen by hand if there is one.
            Mine.Clear();
            Own.Clear();
            Piece mine = ghost.GetComponent<Piece>();
            if (mine != null)
            {
                mine.GetSnapPoints(Mine);
            }
            int manual = ManualSnap(player);
            for (int index = 0; index < Mine.Count; index++)
            {
                // manual below zero means no point was chosen by hand. Otherwise it indexes the
                // list GetSnapPoints filled.
                if (manual < 0 || index == manual)
                {
                    // Only points within 0.02 of the plane through the hit point count as lying on
                    // the surface.
                    if (Mine[index] != null && Mathf.Abs(Vector3.Dot(Mine[index].position - point, surface)) < 0.02f)
                    {
                        Own.Add(Mine[index].position);
                    }
                }
            }
            Mine.Clear();
            // The rotation is restored too, since it may have been turned above.
            if (manual >= 0 && Own.Count == 0)
            {
                // The chosen snap point is not on the surface it is against.
                holder.position = held;
                holder.rotation = held2;
                return;
            }
            // The snap points of the piece it is against, with extra ones for pieces that have
            // only two or four.
            Theirs.Clear();
            Spots.Clear();
            against.GetSnapPoints(Theirs);
            foreach (Transform spot in Theirs)
            {
                if (spot != null)
                {
                    Spots.Add(against.transform.InverseTransformPoint(spot.position));
                }
            }
            Theirs.Clear();
            if (Spots.Count == 2 || Spots.Count == 4)
            {
                Spots.AddRange(ExtraSnapPoints.Extra(Spots, false));
            }
            // The closest pair within reach decides the nudge.
            float best = Reach;
            Vector3 nudge = Vector3.zero;
            bool chosen = false;
            foreach (Vector3 local in Spots)
            {
                Vector3 spot = against.transform.TransformPoint(local);
                // Flattened onto the surface, so only the slide along it is taken.
                spot -= surface * Vector3.Dot(spot - point, surface);
                foreach (Vector3 end in Own)
                {
                    float gap = Vector3.Distance(spot, end);
                    if (gap < best)
                    {
                        best = gap;
                        nudge = spot - end;
                        chosen = true;
                    }
                }
            }
            Spots.Clear();
            Own.Clear();
            holder.position += nudge;
            // Tested at the final position. On failure the ghost goes back to where the game put
            // it and no recheck runs, so the game's status stands.
            if (!PrivateArea.CheckAccess(holder.position, 0f, false, false) ||
                Location.IsInsideNoBuildLocation(holder.position))
            {
                holder.position = held;
                holder.rotation = held2;
                return;
            }
            // Held is set only after the moved placement passed the access checks.
            Held = chosen;
            Recheck(player, ghost, mine, against, normal, args[4] as Collider);
        }

        // Works the placement status out again for the surface the ghost was moved onto, when the
        // game had it as valid or invalid, and updates the ghost when it changed.
        private static void Recheck(Player player, GameObject ghost, Piece piece, Piece target,
            Vector3 normal, Collider water)
        {
            if (Status == null || piece == null)
            {
                return;
            }
            Player.PlacementStatus old = Status(player);
            // Other statuses are the game's own verdicts and are kept, and pieces that must
            // connect to something are left to the game as well.
            if ((old != Player.PlacementStatus.Valid && old != Player.PlacementStatus.Invalid) ||
                piece.m_mustConnectTo != null)
            {
                LastRecheck = "left " + old;
                return;
            }
            WearNTear attached = target.GetComponent<WearNTear>();
            bool block = attached != null && !attached.m_supports;
            // && binds before ||, so this blocks a water piece with no water, a no-water piece
            // with water, and any ground piece.
            if (piece.m_waterPiece && water == null ||
                piece.m_noInWater && water != null || piece.m_groundPiece || piece.m_groundOnly)
            {
                block = true;
            }
            if (piece.m_notOnWood && attached != null &&
                (attached.m_materialType == WearNTear.MaterialType.Wood ||
                 attached.m_materialType == WearNTear.MaterialType.HardWood))
            {
                block = true;
            }
            // These thresholds apply to the hit normal. A tilt counts below 0.8, ceiling-only
            // needs -0.5 or lower, and not-on-floor blocks anything above 0.1, which a wall normal
            // passes.
            if (piece.m_notOnTiltingSurface && normal.y < 0.8f || piece.m_inCeilingOnly && normal.y > -0.5f ||
                piece.m_notOnFloor && normal.y > 0.1f)
            {
                block = true;
            }
            if (!block && piece.m_noClipping && Clipping != null)
            {
                // ClipArgs is shared between calls, so the ghost is put in only for this call and
                // cleared after, so the static array does not keep hold of it.
                ClipArgs[0] = ghost;
                block = (bool)Clipping.Invoke(player, ClipArgs);
                ClipArgs[0] = null;
            }
            // Later checks overwrite earlier ones: wrong biome beats blocked by a player, which
            // beats more space, which beats a missing station.
            Player.PlacementStatus first = block ? Player.PlacementStatus.Invalid : Player.PlacementStatus.Valid;
            StationExtension extension = block ? null : piece.GetComponent<StationExtension>();
            if (extension != null)
            {
                if (extension.FindClosestStationInRange(ghost.transform.position) == null)
                {
                    first = Player.PlacementStatus.ExtensionMissingStation;
                }
                if (extension.OtherExtensionInRange(piece.m_spaceRequirement))
                {
                    first = Player.PlacementStatus.MoreSpace;
                }
            }
            if (!block && BlockedByPlayers != null && (bool)BlockedByPlayers.Invoke(player, null))
            {
                first = Player.PlacementStatus.BlockedbyPlayer;
            }
            if (!block && piece.m_onlyInBiome != 0 && (Heightmap.FindBiome(ghost.transform.position) & piece.m_onlyInBiome) == 0)
            {
                first = Player.PlacementStatus.WrongBiome;
            }
            LastRecheck = old + " to " + first;
            // Only a changed status is written, and the ghost is marked valid only for Valid.
            if (first != old)
            {
                Status(player) = first;
                SetValid?.Invoke(player, new object[] { first == Player.PlacementStatus.Valid });
            }
        }
    }
}
