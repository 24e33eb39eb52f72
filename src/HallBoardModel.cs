/*
 * Replaces a prefab's look and colliders with a notice board assembled from scaled cube blocks
 * that use the game's own plank and pole materials. Build first gathers a cube mesh and materials
 * and gives up with false before touching the prefab if the mesh or planks are missing. Otherwise
 * Clear strips the old LOD group, colliders and children, and Block adds each part under one "New"
 * container. Build then adds colliders and inactive snap points beside that container and points
 * the WearNTear states at it.
 */
using System;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallBoardModel
    {
        /// <summary>
        /// Half the distance between the post centres, so the board spans 2 × 1.45 = 2.9 m.
        /// </summary>
        private const float PostX = 1.45f;
        private const float PostHeight = 2.7f;
        private const float BoardBottom = 0.9f;
        private const float BoardTop = 2.35f;
        private const float BoardDepth = 0.09f;
        /// <summary>
        /// Height of the roof ridge; both roof panels are placed so their upper edges meet here.
        /// </summary>
        private const float Peak = 3.05f;

        /// <summary>
        /// Returns false when no cube mesh or plank material is found; the prefab is still
        /// untouched then, since Clear runs only after these checks.
        /// </summary>
        internal static bool Build(GameObject prefab)
        {
            Mesh cube = CubeMesh();
            Material planks = BountyBoardModel.MaterialOf("woodwall", "woodwall");
            Material posts = BountyBoardModel.MaterialOf("wood_pole2", "woodpole");
            if (cube == null || planks == null)
            {
                Plugin.Log.LogWarning("Could not find the game's planks for the Hall Board, so it stays a big sign.");
                return false;
            }
            // Without the pole material, the posts, rails and pins reuse the planks.
            if (posts == null)
            {
                posts = planks;
            }

            Material paper = BountyBoardModel.Tinted(planks, "MP_HallPaper", Parchment);
            Material paperOld = BountyBoardModel.Tinted(planks, "MP_HallPaperOld", OldParchment);
            Material seal = BountyBoardModel.Tinted(planks, "MP_HallSeal", Seal);
            Material cord = BountyBoardModel.Tinted(planks, "MP_HallCord", Cord);

            Clear(prefab);
            // Reset the scale so the block sizes below are not multiplied by an inherited prefab
            // scale.
            prefab.transform.localScale = Vector3.one;
            int layer = prefab.layer;
            // Every visual block hangs under this one container, so WearNTear can show it as a
            // single object; colliders and snap points stay outside it.
            GameObject model = new GameObject("New");
            model.layer = layer;
            model.transform.SetParent(prefab.transform, false);

            foreach (float x in new[] { -PostX, PostX })
            {
                // Each post is centred at half its height, 2.7 / 2 = 1.35, so its base rests at y
                // = 0.
                Block(model, "post", cube, posts, new Vector3(x, PostHeight / 2f, 0f),
                    new Vector3(0.22f, PostHeight, 0.22f), Vector3.zero);
                Block(model, "foot", cube, posts, new Vector3(x, 0.08f, 0f), new Vector3(0.34f, 0.16f, 0.5f), Vector3.zero);
            }

            // 2.35 - 0.9 = 1.45 m of board, centred at 1.625.
            float boardHeight = BoardTop - BoardBottom;
            Block(model, "board", cube, planks, new Vector3(0f, (BoardBottom + BoardTop) / 2f, 0f),
                new Vector3(PostX * 2f, boardHeight, BoardDepth), Vector3.zero);
            // The rails are 0.12 thick and offset by half that, 0.06, so each one meets an edge of
            // the board.
            Block(model, "rail_top", cube, posts, new Vector3(0f, BoardTop + 0.06f, 0f), new Vector3(3.2f, 0.12f, 0.16f), Vector3.zero);
            Block(model, "rail_low", cube, posts, new Vector3(0f, BoardBottom - 0.06f, 0f), new Vector3(3.2f, 0.12f, 0.16f), Vector3.zero);
            Block(model, "shelf", cube, planks, new Vector3(0f, BoardBottom - 0.14f, 0.12f),
                new Vector3(PostHeight, 0.05f, 0.26f), Vector3.zero);
            Block(model, "brace", cube, posts, new Vector3(0f, 0.45f, 0f), new Vector3(2.9f, 0.1f, 0.12f), Vector3.zero);

            float roofAngle = 32f;
            float roofRun = 0.85f;
            // Each panel is tilted 32° about X and then shifted so its inner edge lands on the
            // ridge. The shift is half the run along the slope: 0.425 × sin 32° ≈ 0.225 down and
            // 0.425 × cos 32° ≈ 0.36 outward, putting the centre near y 2.825, z ±0.36.
            float drop = roofRun * 0.5f * Mathf.Sin(roofAngle * Mathf.Deg2Rad);
            float reach = roofRun * 0.5f * Mathf.Cos(roofAngle * Mathf.Deg2Rad);
            Block(model, "roof_front", cube, planks, new Vector3(0f, Peak - drop, reach), new Vector3(3.6f, 0.06f, roofRun), new Vector3(roofAngle, 0f, 0f));
            Block(model, "roof_back", cube, planks, new Vector3(0f, Peak - drop, -reach), new Vector3(3.6f, 0.06f, roofRun), new Vector3(-roofAngle, 0f, 0f));
            Block(model, "ridge", cube, posts, new Vector3(0f, Peak, 0f), new Vector3(3.7f, BoardDepth, BoardDepth), Vector3.zero);

            // The board's front face is at 0.045; the extra 0.006 keeps the notes from sharing the
            // plank surface.
            float frontZ = BoardDepth / 2f + 0.006f;
            int placed = 0;
            // Each Notes entry packs x and y as the position, z as the width (height is 1.3 ×
            // width) and w as the tilt in degrees about Z.
            foreach (Vector4 note in Notes)
            {
                // Indexes 1, 4, 7 and 10 get the old paper, and the others get fresh paper.
                Material pasted = placed % 3 == 1 ? paperOld : paper;
                Block(model, "note", cube, pasted, new Vector3(note.x, note.y, frontZ), new Vector3(note.z, note.z * 1.3f, 0.008f), new Vector3(0f, 0f, note.w));
                // Even indexes get a red seal and odd ones a pin. Both sit at y + 0.55 × width, a
                // little under the top edge at 0.65 × width; for the first note that is 2.02 +
                // 0.176 ≈ 2.196 against a top at ≈ 2.228.
                if (placed % 2 == 0)
                {
                    Block(model, "seal", cube, seal, new Vector3(note.x, note.y + note.z * 0.55f, frontZ + 0.006f), new Vector3(0.05f, 0.05f, 0.012f), Vector3.zero);
                }
                else
                {
                    Block(model, "pin", cube, posts, new Vector3(note.x, note.y + note.z * 0.55f, frontZ + 0.008f), new Vector3(0.035f, 0.035f, 0.03f), Vector3.zero);
                }
                placed++;
            }

            // Two thin cords tilted 60° and -70° across the front of the board.
            Block(model, "cord", cube, cord, new Vector3(-0.85f, 1.72f, frontZ + 0.004f), new Vector3(0.012f, 0.6f, 0.006f), new Vector3(0f, 0f, 60f));
            Block(model, "cord", cube, cord, new Vector3(0.4f, 1.76f, frontZ + 0.004f), new Vector3(0.012f, 0.55f, 0.006f), new Vector3(0f, 0f, -70f));

            // Three old notes on the back face (-frontZ) at x -0.7, 0 and 0.7, at y 1.8, 1.6 and
            // 1.8, tilted -4°, 0° and 4°.
            for (int i = 0; i < 3; i++)
            {
                Block(model, "note", cube, paperOld,
                    new Vector3(-0.7f + i * 0.7f, 1.7f + (i % 2 == 0 ? 0.1f : -0.1f), -frontZ),
                    new Vector3(0.32f, 0.42f, 0.008f), new Vector3(0f, 0f, (i - 1) * 4f));
            }

            // Two boxes on one child: the body spans 3.2 m wide from the ground to 2.8 m, and the
            // roof box covers 2.59 to 3.07 m with 1.3 m of depth.
            GameObject collider = new GameObject("collider") { layer = layer };
            collider.transform.SetParent(prefab.transform, false);
            BoxCollider body = collider.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 1.4f, 0f);
            body.size = new Vector3(PostX * 2f + 0.3f, 2.8f, 0.34f);
            BoxCollider roof = collider.AddComponent<BoxCollider>();
            roof.center = new Vector3(0f, 2.83f, 0f);
            roof.size = new Vector3(PostX * 2f + 0.7f, 0.48f, 1.3f);
            // Snap points at the foot and the top of each post, left inactive and tagged
            // "snappoint".
            foreach (Vector3 spot in new[] { new Vector3(-PostX, 0f, 0f), new Vector3(PostX, 0f, 0f),
                new Vector3(-PostX, PostHeight, 0f), new Vector3(PostX, PostHeight, 0f) })
            {
                GameObject snap = new GameObject("_snappoint") { tag = "snappoint", layer = layer };
                snap.transform.SetParent(prefab.transform, false);
                snap.transform.localPosition = spot;
                snap.SetActive(false);
            }

            // All three damage states share the one model, so the look does not change with wear.
            // The wet, fragment and snow references are cleared because they would point at
            // children that Clear destroyed.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_wet = null;
                wear.m_fragmentRoots = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            BuildingPieces.TellLook("Hall Board", planks);
            Plugin.Detail("The Hall Board is built from the game's planks and poles: two posts on feet, a wide plank board with notes pinned and sealed on the front and a few old ones on the back, a shelf, a brace and a small gabled roof, " + 3.2f.ToString("0.00") + " m wide and " + Peak.ToString("0.00") + " m tall, standing on whatever is under it.");
            return true;
        }

        /// <summary>
        /// Uses DestroyImmediate with allowDestroyingAssets true, since the target is a prefab
        /// rather than a scene object. Children are removed from the last index down, so each
        /// removal leaves the remaining indexes unchanged.
        /// </summary>
        private static void Clear(GameObject prefab)
        {
            LODGroup lods = prefab.GetComponent<LODGroup>();
            if (lods != null)
            {
                UnityEngine.Object.DestroyImmediate(lods, true);
            }
            foreach (Collider alien in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(alien, true);
            }
            Transform content = prefab.transform;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject, true);
            }
        }

        /// <summary>
        /// Size goes straight into localScale, so with a unit cube mesh it is the block's extent in
        /// the parent's units.
        /// </summary>
        private static void Block(GameObject parent, string name, Mesh mesh, Material material, Vector3 at, Vector3 size, Vector3 turn)
        {
            GameObject block = new GameObject(name) { layer = parent.layer };
            block.transform.SetParent(parent.transform, false);
            block.transform.localPosition = at;
            block.transform.localRotation = Quaternion.Euler(turn);
            block.transform.localScale = size;
            block.AddComponent<MeshFilter>().sharedMesh = mesh;
            block.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Takes the first mesh whose name starts with "Cube" from the wood_beam prefab. Failing
        /// that, it falls back to the mesh of a Unity cube primitive, whose temporary GameObject is
        /// destroyed while the shared mesh is returned.
        /// </summary>
        private static Mesh CubeMesh()
        {
            GameObject someBeam = PrefabManager.Instance.GetPrefab("wood_beam");
            if (someBeam != null)
            {
                MeshFilter[] filters = someBeam.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter filter in filters)
                {
                    if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("Cube"))
                    {
                        return filter.sharedMesh;
                    }
                }
            }
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(primitive);
            return mesh;
        }

        private static readonly Color Parchment = new Color(1.9f, 1.75f, 1.45f, 1f);
        private static readonly Color OldParchment = new Color(1.55f, 1.35f, 1f, 1f);
        private static readonly Color Seal = new Color(1.2f, 0.25f, 0.2f, 1f);
        private static readonly Color Cord = new Color(0.55f, 0.42f, 0.28f, 1f);
        /// <summary>
        /// Six notes form an upper row near y 2.0 and five a lower row near y 1.46.
        /// </summary>
        private static readonly Vector4[] Notes = new[]
        {
            new Vector4(-1.05f, 2.02f, 0.32f, -4f),
            new Vector4(-0.6f, 2.06f, 0.3f, 3f),
            new Vector4(-0.15f, 1.99f, 0.34f, -2f),
            new Vector4(0.32f, 2.04f, 0.3f, 5f),
            new Vector4(0.78f, 2.0f, 0.32f, -3f),
            new Vector4(1.15f, 2.05f, 0.24f, 4f),
            new Vector4(-0.92f, 1.48f, 0.34f, 2f),
            new Vector4(-0.4f, 1.45f, 0.3f, -5f),
            new Vector4(0.12f, 1.5f, 0.32f, 3f),
            new Vector4(0.62f, 1.44f, 0.3f, -2f),
            new Vector4(1.08f, 1.47f, 0.3f, 6f)
        };
    }
}
