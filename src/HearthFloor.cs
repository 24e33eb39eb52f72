/*
 * Builds a build-menu piece by cloning the game's 2x2 stone floor and reshaping it to 0.5 units
 * tall with a centre snap point on top. Register creates and registers the piece once. Apply,
 * called on config sync and after pieces register, then enables or disables it from the synced
 * setting. While the piece exists, Apply also adds or strips a snap point at the origin of four
 * fire prefabs and pushes the change to live objects. Each placed floor joins the Floors set
 * through HearthFloorMark. A GetMaterialProperties patch gives exactly those floors fixed support
 * values while their material stays Stone.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A raised stone floor, cloned from the game's <c>stone_floor_2x2</c>, that carries load
    /// like wood and that fires snap onto the middle of.
    /// <para>If <c>stone_floor_2x2</c> is missing or will not clone to a placeable floor, the
    /// piece stays out of the build menu and nothing else is affected.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class HearthFloor
    {
        internal const string Name = "MP_HearthFloor";
        private const string Source = "stone_floor_2x2";
        private const float Height = 0.5f;
        private const string SnapTag = "snappoint";
        private const string SnapName = "_snappoint";

        /// <summary>
        /// The snap state last applied to the fire prefabs, so FireSnaps can skip a repeat request.
        /// </summary>
        private static bool _firesKnown;
        private static bool _firesSnap;

        internal static Synced<bool> Enabled;
        /// <summary>
        /// Keeps the event handlers from being added twice when Register runs more than once.
        /// </summary>
        private static bool _hooked;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Register()
        {
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
            }

            // The prefab already exists from an earlier call, so only the current setting is
            // reapplied.
            if (PrefabManager.Instance.GetPrefab(Name) != null)
            {
                Apply();
                return;
            }

            if (PrefabManager.Instance.GetPrefab(Source) == null)
            {
                Plugin.Log.LogWarning("CysaRa could not find the game's stone_floor_2x2, so the raised hearth floor stays out of the build menu. Nothing else is affected.");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Name, Source);
            // The clone is kept only if it has these components and Shape succeeds. Otherwise it
            // is destroyed, and no piece or snap point is added.
            if (clone == null || clone.GetComponent<Piece>() == null
                || clone.GetComponent<ZNetView>() == null || clone.GetComponent<WearNTear>() == null
                || !Shape(clone))
            {
                Plugin.Log.LogWarning("CysaRa could not make the raised hearth floor from the game's stone_floor_2x2, so it stays out of the build menu. Nothing else is affected.");
                if (clone != null) UnityEngine.Object.DestroyImmediate(clone);
                return;
            }

            Piece piece = clone.GetComponent<Piece>();
            // These flags are cleared so the raised floor can be placed on wood, on floors and off
            // the ground.
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_notOnWood = false;
            piece.m_notOnFloor = false;
            // The material is kept at Stone because BearsLikeWood only looks at Stone pieces.
            clone.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
            clone.AddComponent<HearthFloorMark>();

            CustomPiece piece2 = new CustomPiece(clone, fixReference: false, new PieceConfig
            {
                Name = Loc.Token("hearthfloor_name"),
                Description = Loc.Token("hearthfloor_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 2, Recover = true },
                },
            });

            // The piece is tracked only if it was added. An empty Pieces list makes Apply leave
            // the fire prefabs alone.
            if (PieceManager.Instance.AddPiece(piece2) && piece2.Piece != null)
            {
                Pieces.Add(piece2.Piece);
                Plugin.Log.LogInfo("Registered " + Name + ".");
            }
            Apply();
        }

        /// <summary>Moves the copied mesh so its bottom sits at the piece's origin, scales it
        /// to <see cref="Height"/> and adds a snap point at the middle of its top.</summary>
        private static bool Shape(GameObject prefab)
        {
            Transform root = prefab.transform;
            bool found = false;
            float low = float.MaxValue;
            float high = float.MinValue;
            Vector3 min = new Vector3(float.MaxValue, 0f, float.MaxValue);
            Vector3 max = new Vector3(float.MinValue, 0f, float.MinValue);

            // Gathers the height range and the XZ footprint of every mesh, in the root's local
            // space.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                Bounds bounds = mesh.bounds;
                // The three low bits of i pick min or max per axis. For example, i = 5 gives
                // (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    low = Mathf.Min(low, point.y);
                    high = Mathf.Max(high, point.y);
                    min = Vector3.Min(min, new Vector3(point.x, 0f, point.z));
                    max = Vector3.Max(max, new Vector3(point.x, 0f, point.z));
                    found = true;
                }
            }

            // Fails when there is no mesh or the mesh is flatter than 0.05, which would make the
            // scale blow up.
            if (!found || high - low < 0.05f) return false;

            // For example, a mesh 1 unit tall gives a scale of 0.5, which brings the top to
            // Height.
            float scale = Height / (high - low);
            // Children are lowered by low so the mesh bottom sits at the root's origin before the
            // Y scale is applied.
            for (int i = 0; i < root.childCount; i++)
                root.GetChild(i).localPosition -= new Vector3(0f, low, 0f);

            Vector3 size = root.localScale;
            root.localScale = new Vector3(size.x, size.y * scale, size.z);

            GameObject snap = new GameObject(SnapName) { tag = SnapTag };
            snap.transform.SetParent(root, false);
            // Placed in unscaled local units at the top centre. The root's new Y scale carries it
            // to the scaled top.
            snap.transform.localPosition = new Vector3((min.x + max.x) * 0.5f, high - low, (min.z + max.z) * 0.5f);
            return true;
        }

        private static void FireSnaps(bool on)
        {
            // Re-running with the same state does nothing after the first call.
            if (_firesKnown && on == _firesSnap) return;

            List<string> changed = new List<string>();
            foreach (string name in Fires)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                if (!on)
                {
                    // Turning off removes only the snap points tagged "hearth", and a prefab is
                    // listed only if something was removed.
                    if (AddedSnapPoint.Strip(prefab, "hearth") > 0) changed.Add(name);
                }
                else if (!HasBasePoint(prefab.transform))
                {
                    AddedSnapPoint.Add(prefab.transform, SnapName, "hearth", Vector3.zero);
                    changed.Add(name);
                }
            }
            _firesKnown = true;
            _firesSnap = on;

            if (changed.Count > 0)
                Plugin.Log.LogInfo((on
                    ? "Fires snap to the middle of a raised hearth floor: "
                    : "Fires lose the raised hearth floor snap point again: ")
                    + string.Join(", ", changed) + ".");
        }

        private static bool HasBasePoint(Transform root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                // Counts as a base point when it lies within 0.05 of the origin, since 0.05
                // squared is 0.0025.
                if (child.CompareTag(SnapTag) && child.localPosition.sqrMagnitude < 0.0025f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Enables or disables every registered floor piece. Fire snap points change only when the
        /// floor piece exists, and SyncLive pushes the change to live objects.
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Piece piece in Pieces)
                if (piece != null)
                    piece.m_enabled = on;
            if (Pieces.Count > 0)
            {
                FireSnaps(on);
                AddedSnapPoint.SyncLive();
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        private static void BearsLikeWood(WearNTear __instance, ref float maxSupport, ref float minSupport,
            ref float horizontalLoss, ref float verticalLoss)
        {
            // Exits early unless this is a Stone piece that is one of the placed raised floors.
            if (__instance == null || __instance.m_materialType != WearNTear.MaterialType.Stone
                || Floors.Count == 0 || !Floors.Contains(__instance))
                return;
            // Fixed support values for the raised floors, applied in place of their stone values.
            maxSupport = 100f;
            minSupport = 10f;
            verticalLoss = 0.125f;
            horizontalLoss = 0.2f;
        }

        /// <summary>
        /// Fire prefabs that get the centre snap point. Names not found are skipped.
        /// </summary>
        private static readonly string[] Fires = { "fire_pit", "fire_pit_iron", "bonfire", "hearth" };
        private static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// Live set of placed raised floors, filled and emptied by HearthFloorMark.
        /// </summary>
        internal static readonly HashSet<WearNTear> Floors = new HashSet<WearNTear>();
    }

    /// <summary>
    /// Sits on the raised floor prefab and keeps each placed floor in
    /// <see cref="HearthFloor.Floors"/> while it exists.
    /// </summary>
    internal sealed class HearthFloorMark : UnityEngine.MonoBehaviour
    {
        private WearNTear _wear;

        private void Awake()
        {
            // Registers the floor when it spawns so BearsLikeWood can recognise it.
            _wear = GetComponent<WearNTear>();
            if (_wear != null) HearthFloor.Floors.Add(_wear);
        }

        private void OnDestroy()
        {
            // Unregisters on destroy so the set never holds removed floors.
            if (_wear != null) HearthFloor.Floors.Remove(_wear);
        }
    }
}
