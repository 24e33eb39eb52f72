using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The bounty board, built from the game's own planks and poles: two posts,
    /// a plank board with notes pinned on both faces, and a small gabled roof.
    ///
    /// The building keeps the old sign's pivot at the middle of the board, so
    /// the model is built standing on the ground and then hung back down off
    /// that middle, and boards built before do not move.
    /// </summary>
    internal static class BountyBoardModel
    {
        private const string Tag = "snappoint";
        // Measurements in metres, on a model standing on the ground.
        private const float PostX = 1.05f;
        /// <summary>
        /// The post's own height on the model as built; Settle later rescales posts to run from the
        /// floor up to PostTop.
        /// </summary>
        private const float PostHeight = 2.45f;
        // The board keeps the place the old plank sat in, so a board built
        // before that is already in someone's world does not move: bottom at
        // 0.8 m, top at 2.0 m, with everything else hanging off its middle.
        private const float BoardBottom = 0.8f;
        private const float BoardTop = 2.0f;
        private const float BoardDepth = 0.08f;
        /// <summary>
        /// Height of the ridge pole; the roof slabs are hung from it by rise and drop.
        /// </summary>
        private const float Peak = 2.78f;
        // Height of the board's middle above the ground, where the pivot sits.
        internal const float Lift = (BoardTop + BoardBottom) * 0.5f;
        // Where the tops of the posts end when they are grown down to a floor.
        internal const float PostTop = 1.0500001f;
        // How far below the board a floor is looked for.
        internal const float StandingReach = 3f;
        internal static bool Build(GameObject prefab)
        {
            var cube = CubeMesh();
            var timber = MaterialOf("woodwall", "woodwall");
            var pole = MaterialOf("wood_pole2", "woodpole");
            // The cube and the plank material are both required; the pole material alone may be
            // missing and falls back to the plank.
            if (cube == null || timber == null)
            {
                Plugin.Log.LogWarning("Could not find the game's planks for the bounty board model, " +
                                      "so it stays a big sign.");
                return false;
            }
            if (pole == null) pole = timber;

            // The roof is the game's own timber, not its own colour of stain,
            // so it reads as part of the building instead of a second board.
            var roofing = timber;

            // Two tinted copies of the plank material: paper for the notes and
            // red for the seals. The piece shader keeps its own grain,
            // weathering and wet look.
            var note = Tinted(timber, "MP_BountyPaper", Parchment);
            var seal = Tinted(timber, "MP_BountySeal", Seal);

            // The old sign's children, colliders and LOD group must go first, or they would draw
            // and collide alongside the new model.
            Clear(prefab);
            prefab.transform.localScale = Vector3.one;
            int layer = prefab.layer;
            // Settle finds this child by the name "New", so the name must stay as it is.
            GameObject model = new GameObject("New") { layer = layer };
            model.transform.SetParent(prefab.transform, false);
            // Everything is built straight on the ground and then hung back at
            // the place the old plank sat.
            model.transform.localPosition = new Vector3(0f, -Lift, 0f);

            // Two posts, one under each edge of the board, standing on the ground.
            foreach (float side in new[] { -PostX, PostX })
            {
                Block(model, "post", cube, pole, new Vector3(side, PostHeight * 0.5f, 0f),
                    new Vector3(0.18f, PostHeight, 0.18f), Vector3.zero);
            }

            // The board itself: game plank, notes pinned on both faces.
            Block(model, "board", cube, timber, new Vector3(0f, Lift, 0f),
                new Vector3(2.1f, BoardTop - BoardBottom, BoardDepth), Vector3.zero);

            // A rail along the top and one low down tie the posts to the board.
            Block(model, "rail_top", cube, pole, new Vector3(0f, 2.05f, 0f),
                new Vector3(2.35f, 0.1f, 0.14f), Vector3.zero);
            Block(model, "rail_low", cube, pole, new Vector3(0f, 0.75f, 0f),
                new Vector3(2.35f, 0.1f, 0.14f), Vector3.zero);

            // A gabled roof: two slabs meeting at a ridge, each tilted 35
            // degrees off flat.
            float pitch = 35f;
            float halfSpan = 0.75f;
            // Each slab's centre sits half a slab below and out from the ridge: 0.375 * sin 35 is
            // about 0.215 m down, 0.375 * cos 35 is about 0.307 m out.
            float rise = halfSpan * 0.5f * Mathf.Sin(pitch * Mathf.Deg2Rad);
            float drop = halfSpan * 0.5f * Mathf.Cos(pitch * Mathf.Deg2Rad);
            Block(model, "roof_front", cube, roofing, new Vector3(0f, Peak - rise, drop),
                new Vector3(2.35f + 0.35f, 0.06f, halfSpan), new Vector3(pitch, 0f, 0f));
            Block(model, "roof_back", cube, roofing, new Vector3(0f, Peak - rise, -drop),
                new Vector3(2.35f + 0.35f, 0.06f, halfSpan), new Vector3(-pitch, 0f, 0f));
            Block(model, "ridge", cube, pole, new Vector3(0f, Peak, 0f),
                new Vector3(2.8f, BoardDepth, BoardDepth), Vector3.zero);

            // Six notes on each face, each hanging at a slight tilt; every other
            // one carries a red seal at its top edge. The numbers are
            // {cx, cy, size, degrees}.
            float after = 0.046f;
            int n = 0;
            foreach (var note1 in Notes)
            {
                foreach (float face in new[] { 1f, -1f })
                {
                    // The back face mirrors both the offset and the tilt, so the two faces match
                    // seen from either side.
                    Block(model, "note", cube, note, new Vector3(note1.x, note1.y, face * after),
                        new Vector3(note1.z, note1.z * 1.3f, 0.008f), new Vector3(0f, 0f, note1.w * face));
                    // n counts notes, not faces, so a sealed note carries a seal on both faces.
                    if (n % 2 == 0)
                    {
                        Block(model, "seal", cube, seal,
                            new Vector3(note1.x, note1.y + note1.z * 0.5f, face * (after + 0.006f)),
                            new Vector3(0.05f, 0.05f, 0.01f), Vector3.zero);
                    }
                }
                n += 1;
            }

            // Settle finds this child by the name "collider" and expects the board box first and
            // the roof box second.
            GameObject colliders = new GameObject("collider") { layer = layer };
            colliders.transform.SetParent(prefab.transform, false);
            colliders.transform.localPosition = new Vector3(0f, -Lift, 0f);

            // The board and its posts, from the ground up to under the roof.
            var board = colliders.AddComponent<BoxCollider>();
            // Centre at half the height, so the box runs from the ground at 0 up to 2.55 m, just
            // under the roof.
            board.center = new Vector3(0f, 1.275f, 0f);
            board.size = new Vector3(2.35f, 2.55f, 0.3f);

            // The roof gets its own box, so it can be turned off on its own.
            var roof = colliders.AddComponent<BoxCollider>();
            roof.center = new Vector3(0f, 2.58f, 0f);
            roof.size = new Vector3(2.35f + 0.35f, 0.45f, 1.2f);

            // Four snap points: at the foot and at the top of each post.
            foreach (Vector3 stand in new[]
                     {
                         new Vector3(-PostX, 0f, 0f), new Vector3(PostX, 0f, 0f),
                         new Vector3(-PostX, PostHeight, 0f), new Vector3(PostX, PostHeight, 0f)
                     })
            {
                // Snap points are found by this tag and kept inactive so they neither render nor
                // collide.
                var point = new GameObject("_snappoint") { tag = Tag, layer = layer };
                point.transform.SetParent(prefab.transform, false);
                // Shifted down by Lift like the model, so the feet sit at the ground and the tops
                // at the top of the posts.
                point.transform.localPosition = stand - new Vector3(0f, Lift, 0f);
                point.SetActive(false);
            }

            // Every wear state shows the same model; the old sign's wet, snow
            // and fragment looks are dropped.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three states point at one model, so wear never swaps in a look that the new
                // model lacks.
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_wet = null;
                wear.m_fragmentRoots = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            BuildingPieces.TellLook("bounty board", timber);
            Plugin.Detail(
                "The bounty board keeps the old sign's pivot at the middle of the board, so boards built " +
                "before stay where they were. A board on a wall shows only the board and its notes; one " +
                "standing free grows posts down to whatever is under it. " +
                "The bounty board is built from the game's planks and poles: two posts, a plank board " +
                "with notes pinned on both faces and a small gabled roof, " +
                $"{2.35f:0.00} m wide and {Peak:0.00} m tall, standing on the ground.");
            return true;
        }
        /// <summary>
        /// Grows the posts down to the floor under a free-standing board, or,
        /// when a wall is right in front of or behind it, hides the posts and
        /// the roof and shrinks the collider to the board. The board itself
        /// never moves; only the roof, the posts and the colliders change.
        /// </summary>
        internal static void Settle(GameObject board)
        {
            Transform model = board.transform.Find("New");
            Transform colliders = board.transform.Find("collider");
            if (model == null) return;
            Vector3 here = board.transform.position;
            Vector3 ahead = board.transform.forward;
            // Either face touching something within 0.4 m counts as a wall, so a board hung
            // backwards still lies flat.
            bool wall = Physics.Raycast(here, ahead, 0.4f, Ground) ||
                        Physics.Raycast(here, -ahead, 0.4f, Ground);
            float drop = StandingReach;
            bool floor = false;
            // The floor search starts 0.7 m below the pivot, under the board's bottom edge, so the
            // board itself is not hit; drop adds those 0.7 m back.
            if (!wall && Physics.Raycast(here + Vector3.down * 0.7f, Vector3.down, out RaycastHit hit,
                                         StandingReach, Ground))
            {
                floor = true;
                // With no floor, drop stays at StandingReach and the posts are hidden while
                // keeping that length.
                drop = 0.7f + hit.distance;
            }
            foreach (Transform child in model)
            {
                string name = child.name;
                if (name == "post")
                {
                    child.gameObject.SetActive(floor);
                    // Bottom and top are relative to the pivot. With a floor 1.2 m below the
                    // pivot, the post runs from -1.2 up to 1.05, is 2.25 m tall and is centred at
                    // Lift - 0.075.
                    float bottom = -drop, top = PostTop;
                    Vector3 post = child.localPosition;
                    child.localPosition = new Vector3(post.x, Lift + (top + bottom) * 0.5f, post.z);
                    child.localScale = new Vector3(child.localScale.x, top - bottom, child.localScale.z);
                }
                else if (name.StartsWith("roof") || name == "ridge")
                {
                    child.gameObject.SetActive(!wall);
                }
            }
            var blocks = colliders != null ? colliders.GetComponents<BoxCollider>() : new BoxCollider[0];
            // With fewer than two boxes, as on a board not built by Build, the colliders are left
            // alone.
            if (blocks.Length >= 2)
            {
                if (wall)
                {
                    blocks[0].center = new Vector3(0f, Lift, 0f);
                    // On a wall the box covers just the board, 1.5 m tall and centred on the
                    // pivot.
                    blocks[0].size = new Vector3(2.35f, 1.5f, 0.2f);
                }
                else
                {
                    // These numbers must match the ones Build uses, so that a board taken off a
                    // wall gets its full box back.
                    blocks[0].center = new Vector3(0f, 1.275f, 0f);
                    blocks[0].size = new Vector3(2.35f, 2.55f, 0.3f);
                }
                blocks[1].enabled = !wall;
            }
        }
        /// <summary>
        /// True when there is something solid right under the given point.
        /// </summary>
        internal static bool OnFloor(Vector3 at)
        {
            // Starts 0.15 m above the point and looks 0.35 m down, so anything from 0.15 m above
            // to 0.2 m below the point counts.
            return Physics.Raycast(at + Vector3.up * 0.15f, Vector3.down, 0.35f, Ground);
        }
        private static readonly int Ground = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");
        // A warm pale that reads as aged paper, and a red for the seals.
        private static readonly Color Parchment = new Color(1.9f, 1.75f, 1.45f, 1f);
        private static readonly Color Seal = new Color(1.2f, 0.25f, 0.2f, 1f);
        // Centre x, centre y, square size in metres, degrees of hang.
        private static readonly Vector4[] Notes =
        {
            new Vector4(-0.62f, 1.66f, 0.30f, -4f),
            new Vector4(-0.20f, 1.70f, 0.28f, 3f),
            new Vector4(0.25f, 1.62f, 0.32f, -2f),
            new Vector4(0.66f, 1.68f, 0.28f, 5f),
            new Vector4(-0.42f, 1.18f, 0.30f, 2f),
            new Vector4(0.44f, 1.16f, 0.30f, -5f)
        };
        private static void Clear(GameObject prefab)
        {
            // Strip the old sign's LOD group, colliders and children.
            var group = prefab.GetComponent<LODGroup>();
            // The second argument allows destroying parts of a prefab asset, not only of a scene
            // instance.
            if (group != null) UnityEngine.Object.DestroyImmediate(group, true);
            foreach (var collider in prefab.GetComponents<Collider>().ToList())
                UnityEngine.Object.DestroyImmediate(collider, true);
            var tform = prefab.transform;
            // The loop runs backwards so that destroying a child does not shift the indices still
            // to visit.
            for (int i = tform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(tform.GetChild(i).gameObject, true);
        }
        private static void Block(GameObject parent, string name, Mesh mesh, Material material,
            Vector3 at, Vector3 size, Vector3 turn)
        {
            GameObject node = new GameObject(name) { layer = parent.layer };
            node.transform.SetParent(parent.transform, false);
            node.transform.localPosition = at;
            node.transform.localRotation = Quaternion.Euler(turn);
            node.transform.localScale = size;
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// The unit cube the game's wood beam is built from, with a fresh
        /// primitive cube's mesh as the fallback.
        /// </summary>
        private static Mesh CubeMesh()
        {
            var beam = PrefabManager.Instance.GetPrefab("wood_beam");
            if (beam != null)
            {
                foreach (var filter in beam.GetComponentsInChildren<MeshFilter>(true))
                    if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("Cube"))
                        return filter.sharedMesh;
            }
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var mesh = probe.GetComponent<MeshFilter>().sharedMesh;
            // Only the throwaway object is destroyed; the shared primitive mesh it used stays
            // valid.
            UnityEngine.Object.DestroyImmediate(probe);
            return mesh;
        }
        /// <summary>
        /// A material off a game prefab's own renderers, preferring the one with
        /// the name that was asked for.
        /// </summary>
        internal static Material MaterialOf(string prefabName, string wanted)
        {
            var piece = PrefabManager.Instance.GetPrefab(prefabName);
            if (piece == null) return null;
            Material fallback = null;
            foreach (var renderer in piece.GetComponentsInChildren<MeshRenderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (material == null || material.shader == null) continue;
                // Only the game's own piece shaders; worn and snowed copies are
                // skipped too.
                if (!material.shader.name.Contains("Piece")) continue;
                string lowered = material.name.ToLowerInvariant();
                if (lowered.Contains("worn") || lowered.Contains("snow")) continue;
                // The first material whose name starts with the wanted name wins; otherwise it is
                // the first allowed material in child order.
                if (lowered.StartsWith(wanted.ToLowerInvariant())) return material;
                if (fallback == null) fallback = material;
            }
            return fallback;
        }
        /// <summary>
        /// Our own copy of a game material with one colour swapped. The shared
        /// material is never touched.
        /// </summary>
        internal static Material Tinted(Material source, string name, Color tint)
        {
            // Copying keeps the shader and its textures, so only the colour differs from the
            // game's plank.
            var copy = new Material(source) { name = name };
            if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
            return copy;
        }
    }
}
