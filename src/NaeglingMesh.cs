/*
 * Splits a mesh into a core and loose pieces, using the integer part of each vertex's second-UV x
 * value as a part tag, and dresses a flying projectile with one of those pieces. Cut reads the
 * tags, finds each part's centre and calls Carve once per tag, then caches the finished split
 * under its source mesh. Lean and Turn give each piece a direction and a rotation from its id.
 * NaeglingShards reads the static Pieces and Skin, so they must be filled before Dress is called;
 * Dress adds the child object first and the component last, so that Start can find the child by
 * name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    internal static class NaeglingMesh
    {
        /// <summary>
        /// Only splits that succeed are stored, so a mesh that fails to cut is scanned again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<Mesh, NaeglingSplit> Made = new Dictionary<Mesh, NaeglingSplit>();

        /// <summary>
        /// Centre is the average position of the part's vertices in the source mesh's space, and
        /// Mesh holds those vertices shifted so that Centre becomes its origin.
        /// </summary>
        internal sealed class Piece
        {
            internal int Id;
            internal Vector3 Centre;
            internal Mesh Mesh;
        }

        /// <summary>
        /// Returns null when the mesh is null, unreadable or untagged, when all tags are zero, or
        /// when either the core or every piece comes out empty.
        /// </summary>
        internal static NaeglingSplit Cut(Mesh whole)
        {
            if (whole == null)
            {
                return null;
            }
            NaeglingSplit done;
            if (Made.TryGetValue(whole, out done) && done != null)
            {
                return done;
            }
            if (!whole.isReadable)
            {
                return null;
            }
            // Tags come from UV channel 1, and their count must equal the vertex count, so a mesh
            // without a second UV set gives an empty list and is rejected.
            List<Vector2> tags = new List<Vector2>();
            whole.GetUVs(1, tags);
            Vector3[] spots = whole.vertices;
            if (tags.Count != spots.Length || spots.Length == 0)
            {
                return null;
            }
            Vector3[] normals = whole.normals;
            Vector4[] tangents = whole.tangents;
            Vector2[] uvs = whole.uv;
            int[] ids = new int[spots.Length];
            int most = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                // The tag is floored, then clamped to 0–15: an x of 2.7 gives part 2, -1 gives 0
                // and 20 gives 15, so there are at most sixteen ids.
                ids[i] = Mathf.Clamp(Mathf.FloorToInt(tags[i].x), 0, 15);
                most = Mathf.Max(most, ids[i]);
            }
            // When every tag is zero there is no piece to break off.
            if (most == 0)
            {
                return null;
            }
            NaeglingSplit split = new NaeglingSplit();
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                if (ids[i] > 0)
                {
                    sum += spots[i];
                    count++;
                }
            }
            // Heart averages only the tagged vertices, which gives the middle of the breakable
            // region rather than of the whole mesh.
            split.Heart = count > 0 ? sum / count : Vector3.zero;
            // Id 0 keeps a zero centre, so the core stays in the original coordinates; ids with no
            // vertices, such as 2 when only 1 and 3 are used, are skipped.
            for (int id = 0; id <= most; id++)
            {
                Vector3 centre = Vector3.zero;
                if (id > 0)
                {
                    int seen = 0;
                    for (int i = 0; i < spots.Length; i++)
                    {
                        if (ids[i] == id)
                        {
                            centre += spots[i];
                            seen++;
                        }
                    }
                    if (seen == 0)
                    {
                        continue;
                    }
                    centre /= seen;
                }
                Mesh piece = Carve(whole, ids, id, centre, spots, normals, tangents, uvs);
                if (piece == null)
                {
                    continue;
                }
                if (id == 0)
                {
                    split.Core = piece;
                }
                else
                {
                    split.Pieces.Add(new Piece
                    {
                        Id = id,
                        Centre = centre,
                        Mesh = piece
                    });
                }
            }
            // A split needs both a core and at least one piece; anything less is returned as null
            // and left out of the cache.
            if (split.Core == null || split.Pieces.Count == 0)
            {
                return null;
            }
            Made[whole] = split;
            return split;
        }

        /// <summary>
        /// Each triangle goes to the part of its first vertex, and its other two vertices are
        /// copied whatever their own tags are. The seen map turns source indices into new ones, so
        /// a vertex shared by several kept triangles is copied once. The submesh count matches the
        /// source, so material slots still line up even when some submeshes end up empty.
        /// </summary>
        private static Mesh Carve(Mesh whole, int[] ids, int part, Vector3 centre, Vector3[] spots, Vector3[] normals, Vector4[] tangents, Vector2[] uvs)
        {
            Dictionary<int, int> seen = new Dictionary<int, int>();
            List<Vector3> heres = new List<Vector3>();
            List<Vector3> nose = new List<Vector3>();
            List<Vector4> grain = new List<Vector4>();
            List<Vector2> skin = new List<Vector2>();
            Mesh shard = new Mesh();
            shard.name = whole.name + "_" + part;
            shard.subMeshCount = whole.subMeshCount;
            List<int>[] faces = new List<int>[whole.subMeshCount];
            for (int i = 0; i < whole.subMeshCount; i++)
            {
                int[] first = whole.GetTriangles(i);
                List<int> list = new List<int>(first.Length / 2);
                for (int k = 0; k + 2 < first.Length; k += 3)
                {
                    if (ids[first[k]] != part)
                    {
                        continue;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        int at = first[k + j];
                        int index;
                        if (!seen.TryGetValue(at, out index))
                        {
                            index = heres.Count;
                            seen[at] = index;
                            // Positions are shifted by the centre: a vertex at (1,2,0) in a part
                            // centred on (1,1,0) is stored as (0,1,0).
                            heres.Add(spots[at] - centre);
                            // Normals, tangents and UVs are copied only when the source has one
                            // per vertex; otherwise the list stays short and the matching Set call
                            // below is skipped.
                            if (normals.Length == spots.Length)
                            {
                                nose.Add(normals[at]);
                            }
                            if (tangents.Length == spots.Length)
                            {
                                grain.Add(tangents[at]);
                            }
                            if (uvs.Length == spots.Length)
                            {
                                skin.Add(uvs[at]);
                            }
                        }
                        list.Add(index);
                    }
                }
                faces[i] = list;
            }
            if (heres.Count == 0)
            {
                return null;
            }
            // 16-bit indices can address no more than 65535 vertices, so a large piece switches to
            // 32-bit indices before the vertices are set.
            if (heres.Count > 65000)
            {
                shard.indexFormat = IndexFormat.UInt32;
            }
            shard.SetVertices(heres);
            if (nose.Count == heres.Count)
            {
                shard.SetNormals(nose);
            }
            if (grain.Count == heres.Count)
            {
                shard.SetTangents(grain);
            }
            if (skin.Count == heres.Count)
            {
                shard.SetUVs(0, skin);
            }
            for (int i = 0; i < faces.Length; i++)
            {
                shard.SetTriangles(faces[i], i);
            }
            // Bounds are recomputed because the shifted vertices no longer match the source's
            // bounds.
            shard.RecalculateBounds();
            return shard;
        }

        /// <summary>
        /// The way a piece leans off its outward direction: one way for even ids,
        /// the other way for odd ones.
        /// </summary>
        internal static Vector3 Lean(Vector3 outward, int id)
        {
            // A near-zero outward vector falls back to straight up. For example, outward (1,0,0)
            // with id 2 becomes (1,0,0.35), which normalises to about (0.944,0,0.330).
            Vector3 from = outward.sqrMagnitude < 0.0001f ? Vector3.up : outward.normalized;
            Vector3 turn = id % 2 == 0 ? new Vector3(0f, 0f, 0.35f) : new Vector3(0f, 0f, -0.25f);
            return (from + turn).normalized;
        }

        /// <summary>
        /// A turn for the piece, one of five by its id.
        /// </summary>
        internal static Vector3 Turn(int id)
        {
            // Ids 5, 10 and 15 fall to the default case.
            switch (id % 5)
            {
                case 1:  return new Vector3(0f, 18f, 9f);
                case 2:  return new Vector3(0f, -16f, -11f);
                case 3:  return new Vector3(14f, 0f, 7f);
                case 4:  return new Vector3(-12f, 0f, 16f);
                default: return new Vector3(10f, 0f, -18f);
            }
        }
    }

    /// <summary>
    /// The thrown weapon in flight: its own renderers are hidden and a piece of the
    /// cut mesh tumbles in their place, with a trail and a light in the throw's tone.
    /// </summary>
    internal sealed class NaeglingShards : MonoBehaviour
    {
        /// <summary>
        /// Shared by every shot; while Pieces is null or empty, Dress does nothing and Start leaves
        /// the chunk alone.
        /// </summary>
        internal static List<NaeglingMesh.Piece> Pieces;
        internal static Material[] Skin;

        private Transform _chunk;

        /// <summary>
        /// The shot starts with Pieces[0] from Dress, and here it swaps to a random piece and a
        /// random orientation, so shots fired together differ.
        /// </summary>
        private void Start()
        {
            Transform chunk = transform.Find("MP_NaeglingShard");
            _chunk = chunk;
            if (_chunk == null || Pieces == null || Pieces.Count == 0)
            {
                return;
            }
            MeshFilter filter = _chunk.GetComponent<MeshFilter>();
            if (filter != null)
            {
                filter.sharedMesh = Pieces[Random.Range(0, Pieces.Count)].Mesh;
            }
            _chunk.localRotation = Random.rotation;
        }

        private void Update()
        {
            if (_chunk != null)
            {
                // Transform.Rotate takes degrees, so the default Tumble turns the piece 420° a
                // second about its own x axis and 260° a second about its y axis.
                _chunk.Rotate(Tumble * Time.deltaTime, Space.Self);
            }
        }

        /// <summary>
        /// Puts the piece, its trail and its light on a flying shot at the given size.
        /// </summary>
        internal static void Dress(GameObject shot, Color tone, float size)
        {
            if (shot == null || Pieces == null || Pieces.Count == 0)
            {
                return;
            }
            // Every renderer except particle renderers is switched off, so the projectile's own
            // body disappears while its particle effects keep playing.
            foreach (Renderer r in shot.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is ParticleSystemRenderer))
                {
                    r.enabled = false;
                }
            }
            GameObject chunk = new GameObject("MP_NaeglingShard");
            chunk.transform.SetParent(shot.transform, false);
            // Size scales only the mesh; the trail's width is scaled on its own below.
            chunk.transform.localScale = Vector3.one * size;
            chunk.layer = shot.layer;
            chunk.AddComponent<MeshFilter>().sharedMesh = Pieces[0].Mesh;
            MeshRenderer tinted = chunk.AddComponent<MeshRenderer>();
            if (Skin != null)
            {
                tinted.sharedMaterials = Skin;
            }
            TrailRenderer trail = chunk.AddComponent<TrailRenderer>();
            trail.time = 0.22f;
            trail.startWidth = 0.09f * size;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.05f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.sharedMaterial = LegendKit.Energy(tone);
            trail.startColor = tone;
            // The trail ends in the same colour at zero alpha, so it fades out along its length.
            trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);
            Light glow = FxCalm.Calm(chunk.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tone;
            glow.range = 2.2f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
            // Added after the chunk exists, so Start's lookup by name finds it.
            shot.AddComponent<NaeglingShards>();
        }

        internal Vector3 Tumble = new Vector3(420f, 260f, 0f);
    }
}
