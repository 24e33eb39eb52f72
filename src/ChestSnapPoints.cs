using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Gives the game's chests a snap point at each corner of their box, so one chest
    /// can be set square on top of another, and lends the chest underneath support
    /// while the chest in the hand is measured.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestSnapPoints
    {
        /// <summary>
        /// Child objects carrying this tag count as existing snap points; a chest prefab that
        /// already has one gets no new corners.
        /// </summary>
        private const string Tag = "snappoint";

        // What was last applied, so Apply only acts when the setting changes.
        private static bool _applied;
        /// <summary>
        /// False until Apply has run once, so the first call always acts even when the setting is
        /// off and _applied starts false.
        /// </summary>
        private static bool _known;

        /// <summary>
        /// When on, a chest in the hand snaps only to snap points that belong to
        /// another chest.
        /// </summary>
        internal static PlayerOption<bool> OnlyChests;

        /// <summary>
        /// Adds or takes off the chest corner snap points to match the setting.
        /// </summary>
        internal static void Apply()
        {
            bool want = Plugin.ChestSnapPointsEnabled != null
                && Plugin.ChestSnapPointsEnabled.Value;

            // Once a state has been applied, calling again with the same setting does nothing, so
            // Apply can be called freely on each setting change.
            if (_known && want == _applied)
                return;
            _known = true;
            _applied = want;

            if (!want)
            {
                // Strip only takes off points added under the "chest" group, so snap points the
                // game itself put on a prefab are left alone.
                int taken = Remove();
                Plugin.Log.LogInfo("Chest snap points are off, so chests place the way the game "
                    + "has always placed them"
                    + (taken > 0 ? " (" + taken + " taken off again)" : "") + ".");
                return;
            }

            List<string> done = new List<string>();
            List<string> missing = new List<string>();
            List<string> already = new List<string>();
            foreach (string name in Chests)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) { missing.Add(name); continue; }

                // Add returns 0 both when the prefab already has snap points and when its size
                // cannot be measured, so both land in "already".
                int added = Add(prefab);
                if (added > 0) done.Add(name + " (" + added + ")");
                else already.Add(name);
            }

            if (done.Count > 0)
                Plugin.Log.LogInfo("Gave chests snap points: "
                    + string.Join(", ", done) + ".");
            if (already.Count > 0)
                Plugin.Log.LogInfo("Left without new snap points, they already had some or their "
                    + "size could not be read: " + string.Join(", ", already) + ".");
            if (missing.Count > 0)
                Plugin.Log.LogInfo("Not in this game, so no snap points for them: "
                    + string.Join(", ", missing) + ".");
        }

        /// <summary>Set when the placement ghost is updated, cleared by the first ray test after it.</summary>
        private static bool _firstRay;

        /// <summary>
        /// Marks the start of a placement ghost update.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void GhostIn()
        {
            // A depth rather than a flag, so a ray test outside any ghost update (depth 0) is
            // ignored by ChestOnChest.
            _ghostDepth++;
            _firstRay = true;
        }

        /// <summary>
        /// Once the ghost is settled, puts the tilting surface rule back on the ghost,
        /// marks the placement invalid if that rule was eased and the chest does not
        /// sit square on the chest under it, and takes the lent support off again.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static System.Exception GhostOut(System.Exception __exception, Player __instance)
        {
            // A finalizer runs even when the update throws, so the eased rule and the lent support
            // are always put back, and the exception is passed on unchanged.
            _ghostDepth--;
            if (_eased != null)
            {
                _eased.m_notOnTiltingSurface = true;
                // Only a placement the game judged valid is overturned; with the tilt rule eased,
                // a chest on a sloped face is accepted only if it truly sits square on the chest
                // under it.
                if (!Stacked(_eased, _under) && Status != null && Status(__instance) == Player.PlacementStatus.Valid)
                {
                    Status(__instance) = Player.PlacementStatus.Invalid;
                    // The status field alone does not change the ghost's look, so the game's own
                    // setter is called too, with false.
                    SetValid?.Invoke(__instance, Invalid);
                }
            }
            _eased = null;
            _under = null;
            _firstRay = false;
            if (_lent != null)
            {
                _lent.m_supports = false;
                _lent = null;
            }
            return __exception;
        }

        /// <summary>
        /// When the ray of a chest in the hand hits another chest, remembers that chest,
        /// eases the ghost's tilting surface rule on the first ray of the update if the
        /// face is sloped, and lends the chest underneath support while the ghost is
        /// measured.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static void ChestOnChest(Player __instance, bool __result, Vector3 normal, Piece piece)
        {
            // Read and cleared before any early return, so only the very first ray of an update
            // can ease the tilt rule.
            bool first = _firstRay;
            _firstRay = false;

            // _under already set means a chest was found earlier in this update; later rays keep
            // the first one.
            if (!__result || _ghostDepth <= 0 || _under != null || piece == null
                || Ghost == null || __instance != Player.m_localPlayer
                || Plugin.ChestSnapPointsEnabled == null
                || !Plugin.ChestSnapPointsEnabled.Value)
                return;

            GameObject ghost = Ghost(__instance);
            if (ghost == null || ghost.GetComponentInChildren<Container>() == null
                || piece.GetComponentInChildren<Container>() == null)
                return;

            _under = piece;

            // On the first ray of the update, a sloped face would refuse a chest that
            // may not stand on tilting ground; the rule is eased for this update and
            // GhostOut puts it back.
            if (first && ghost.GetComponent<Piece>() is Piece measured
                && measured.m_notOnTiltingSurface && normal.y < 0.8f)
            {
                measured.m_notOnTiltingSurface = false;
                _eased = measured;
            }

            // A chest holds nothing up, so the chest underneath is lent support for
            // as long as the ghost is measured.
            WearNTear below = piece.GetComponent<WearNTear>();
            // A piece that already supports is left as it is and not recorded, so GhostOut never
            // clears support the game gave it.
            if (below == null || below.m_supports)
                return;

            below.m_supports = true;
            _lent = below;
            if (!_toldStack)
            {
                _toldStack = true;
                Plugin.Log.LogInfo("Chest snap points: a chest goes on top of another chest. The game"
                    + " marks every chest as holding nothing up, so it refused the second one even"
                    + " when it snapped; with Chest snap points on, a chest counts as a floor for"
                    + " another chest while you place it. Chests never wear for want of support,"
                    + " so the top one stays put.");
            }
        }

        /// <summary>
        /// With the chests-only option on, drops a snap found for a chest in the hand
        /// when the snap point it would meet does not belong to a chest.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
        private static void ChestsSitOnTheFloor(Transform ghost, ref bool __result, ref Transform a, ref Transform b)
        {
            if (!__result || b == null || ghost == null || OnlyChests == null || !OnlyChests.Value)
                return;

            // The container lookup is cached per ghost, since this runs for every snap search
            // while the same ghost is held.
            if (!ReferenceEquals(ghost, _chestGhost))
            {
                _chestGhost = ghost;
                _ghostIsChest = ghost.GetComponentInChildren<Container>() != null;
            }

            // A snap point whose parents include a Container belongs to a chest, so the snap found
            // is kept.
            if (!_ghostIsChest || b.GetComponentInParent<Container>() != null)
                return;

            a = null;
            b = null;
            __result = false;
        }

        // While the placement ghost is being worked out.
        private static int _ghostDepth;

        // The last ghost asked about, and whether it holds a container.
        private static Transform _chestGhost;
        private static bool _ghostIsChest;

        // The piece lent support for the moment the ghost was measured, to be taken
        // off again.
        private static WearNTear _lent;

        // The piece whose tilting surface rule was eased, and the piece the ghost
        // landed on.
        private static Piece _eased;
        private static Piece _under;
        private static bool _toldStack;

        // The game's members, resolved once.
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly object[] Invalid = { false };

        // Scratch lists for Stacked, reused on every call.
        private static readonly List<Transform> Mine = new List<Transform>();
        private static readonly List<Transform> Theirs = new List<Transform>();

        // The chest prefabs given corner snap points.
        private static readonly string[] Chests =
        {
            "piece_chest_wood", "piece_chest", "piece_chest_private",
            "piece_chest_blackmetal", "piece_chest_barrel", "MP_ChestReinforced",
        };

        /// <summary>
        /// Whether the top chest sits square on the one under it: they share a snap
        /// point, the top chest's lowest snap point is level with the highest of the
        /// one under, and the top chest's centre lies over the lower one's footprint.
        /// </summary>
        private static bool Stacked(Piece top, Piece under)
        {
            if (top == null || under == null)
                return false;

            Mine.Clear();
            Theirs.Clear();
            top.GetSnapPoints(Mine);
            under.GetSnapPoints(Theirs);

            Transform local = under.transform;
            // Only x and z of low and high are used; y is left at 0 so the footprint check ignores
            // height.
            Vector3 low = new Vector3(float.MaxValue, 0f, float.MaxValue);
            Vector3 high = new Vector3(float.MinValue, 0f, float.MinValue);
            float theirs = float.MinValue;
            float mine = float.MaxValue;
            bool shared = false;

            foreach (Transform corner in Theirs)
            {
                if (corner == null)
                    continue;
                theirs = Mathf.Max(theirs, corner.position.y);
                Vector3 p = local.InverseTransformPoint(corner.position);
                low = Vector3.Min(low, p);
                high = Vector3.Max(high, p);
            }

            foreach (Transform corner in Mine)
            {
                if (corner == null)
                    continue;
                mine = Mathf.Min(mine, corner.position.y);
                foreach (Transform other in Theirs)
                {
                    if (other == null)
                        continue;
                    // 0.0004 is 0.02 squared: two points within 2 cm of each other count as the
                    // same snap point.
                    if ((corner.position - other.position).sqrMagnitude < 0.0004f)
                        shared = true;
                }
            }

            Mine.Clear();
            Theirs.Clear();

            // The top chest's lowest point must be within 3 cm of the lower chest's highest point,
            // so the top sits level on it.
            if (!shared || Mathf.Abs(mine - theirs) > 0.03f)
                return false;

            Vector3 centre = local.InverseTransformPoint(top.transform.position);
            // The top chest's centre may stray up to 5 cm beyond the lower chest's footprint on x
            // and z.
            return centre.x > low.x - 0.05f && centre.x < high.x + 0.05f
                && centre.z > low.z - 0.05f && centre.z < high.z + 0.05f;
        }

        private static int Remove()
        {
            int n = 0;
            foreach (string name in Chests)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (prefab != null)
                    n += AddedSnapPoint.Strip(prefab, "chest");
            }
            return n;
        }

        private static int Add(GameObject prefab)
        {
            Transform root = prefab.transform;
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).CompareTag(Tag)) return 0;

            // lowBack and highFront are the minimum and maximum corners of the box in the prefab's
            // own space.
            if (!Extent(prefab, out Vector3 lowBack, out Vector3 highFront))
                return 0;

            // One snap point at each of the box's eight corners.
            float[] xs = { lowBack.x, highFront.x };
            float[] ys = { lowBack.y, highFront.y };
            float[] zs = { lowBack.z, highFront.z };
            int added = 0;

            foreach (float x in xs)
                foreach (float y in ys)
                    foreach (float z in zs)
                    {
                        // Float equality is exact here since x, y and z are taken straight from
                        // lowBack and highFront; on a flat box where both bounds match, the corner
                        // takes the "Bottom", "Left" or "Back" name.
                        string corner = (y == lowBack.y ? "Bottom" : "Top")
                            + (x == lowBack.x ? "Left" : "Right")
                            + (z == lowBack.z ? "Back" : "Front");
                        AddedSnapPoint.Add(root, "Corner_" + corner, "chest", new Vector3(x, y, z));
                        added++;
                    }

            return added;
        }

        /// <summary>
        /// The box of what the chest is made of, in its own measure.
        ///
        /// Taken from its solid box colliders, falling back to the meshes shown.
        /// </summary>
        private static bool Extent(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Transform root = prefab.transform;
            bool found = false;

            // Inactive children are included in the search, then filtered by Shown, so hidden
            // parts do not widen the box.
            foreach (BoxCollider box in prefab.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box.isTrigger || !Shown(box.transform, root)) continue;
                Vector3 half = box.size * 0.5f;
                Take(root, box.transform, box.center, half, ref min, ref max);
                found = true;
            }

            if (!found)
                foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mesh.sharedMesh == null || !Shown(mesh.transform, root)) continue;
                    Bounds b = mesh.sharedMesh.bounds;
                    Take(root, mesh.transform, b.center, b.extents, ref min, ref max);
                    found = true;
                }

            // Nothing found, or too small to measure: no snap points.
            return found && (max - min).sqrMagnitude > 0.01f;
        }

        /// <summary>Whether the part and every parent up to the root are active.</summary>
        private static bool Shown(Transform part, Transform root)
        {
            for (Transform t = part; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                // Stops at the root, so whether the prefab root's parents are active does not
                // matter.
                if (t == root) break;
            }
            return true;
        }

        /// <summary>Adds one part's eight corners, in the root's own measure, since
        /// the part may sit offset or turned in the prefab.</summary>
        private static void Take(Transform root, Transform part, Vector3 center,
            Vector3 half, ref Vector3 min, ref Vector3 max)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign of x, y and z, giving all eight corners;
                // for example, i = 5 gives +x, -y, +z.
                Vector3 c = center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);

                // Goes from part space to world space and then into root space, so the root's own
                // placement cancels out.
                Vector3 p = root.InverseTransformPoint(part.TransformPoint(c));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
    }
}
