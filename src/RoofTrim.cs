/*
 * Makes roof meshes readable and cuts them down to a box. Open returns the mesh as is when it is
 * readable; otherwise it rebuilds a readable copy from the vertex and index buffers on the
 * graphics card and caches the result per source mesh, including a failed null result. Clip works
 * only on readable meshes. It moves each triangle's corners into the space the bounds are given
 * in, cuts the triangle against every finite bound in turn, and fans whatever polygon is left into
 * new triangles. Sub-mesh slots are kept in order, so sub-mesh i of the result comes from sub-mesh
 * i of the source.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// Chops a roof prefab down to a piece-sized shape by cutting its own triangles, so nothing of
    /// the cut-away part is left to come out.
    /// </summary>
    internal static class RoofTrim
    {
        /// <summary>
        /// Clip cuts in this order: x, then z, then y. With the x/z overload both y bounds are
        /// infinite, so only x and z actually cut.
        /// </summary>
        private static readonly int[] Axes = { 0, 2, 1 };

        /// <summary>
        /// One polygon corner carried through clipping. Its attributes are interpolated together by
        /// Mix whenever an edge is split.
        /// </summary>
        private struct V
        {
            /// <summary>
            /// Pos stays in mesh space and is what gets written out; At is the same point moved
            /// into edge space, and it is only used for the bound tests.
            /// </summary>
            public Vector3 Pos, At, Normal;
            public Vector4 Tangent;
            public Vector2 Uv, Uv2;
            public Color Colour;
        }

        /// <summary>
        /// Returns a readable version of the mesh: the mesh itself when it is readable, otherwise a
        /// copy read back from the graphics card, or null when that is not possible. Results are cached.
        /// </summary>
        internal static Mesh Open(Mesh mesh)
        {
            if (mesh == null) return null;
            if (mesh.isReadable) return mesh;
            // A cached null is returned here too, so a mesh whose read-back failed is not tried
            // again.
            if (Opened.TryGetValue(mesh, out Mesh opened)) return opened;

            Mesh result = null;
            // With the Null graphics device there are no buffers on a card to read, so the result
            // stays null and that null is cached.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                try { result = Copy(mesh); }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogInfo("Roof trim: " + mesh.name + " could not be read back from " +
                        "the graphics card (" + ex.Message + ").");
                    result = null;
                }
            }
            // Both a successful copy and a failure are stored under the source mesh.
            Opened[mesh] = result;
            return result;
        }

        /// <summary>Bytes one attribute of this format takes up, or 0 if it is not one we read.</summary>
        private static int Size(VertexAttributeFormat format)
        {
            // Formats that are not listed give 0, and Read then skips that attribute, so it never
            // reaches Value.
            switch (format)
            {
                case VertexAttributeFormat.Float32: return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: return 2;
                case VertexAttributeFormat.UNorm8:
                case VertexAttributeFormat.SNorm8: return 1;
                default: return 0;
            }
        }

        /// <summary>One number out of a vertex, in the range the format says it should be in.</summary>
        private static float Value(byte[] raw, int at, VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: return System.BitConverter.ToSingle(raw, at);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(System.BitConverter.ToUInt16(raw, at));
                case VertexAttributeFormat.UNorm16: return System.BitConverter.ToUInt16(raw, at) / 65535f;
                // Dividing the most negative 16-bit value, -32768, by 32767 gives about -1.00003,
                // so the result is clamped to -1; the 8-bit branch below does the same with
                // -128/127.
                case VertexAttributeFormat.SNorm16: return Mathf.Max(System.BitConverter.ToInt16(raw, at) / 32767f, -1f);
                case VertexAttributeFormat.UNorm8: return raw[at] / 255f;
                // Read only calls this after Size has passed the format, so in this file the
                // default branch only ever sees SNorm8.
                default: return Mathf.Max((sbyte)raw[at] / 127f, -1f);
            }
        }

        /// <summary>
        /// One attribute off one vertex stream, laid out the way the stream holds it. This reads by
        /// the format's own size rather than assuming every attribute is four floats.
        /// </summary>
        private static Vector4[] Read(Mesh mesh, Dictionary<int, byte[]> streams,
            VertexAttributeDescriptor layout, int count)
        {
            int size = Size(layout.format);
            if (size == 0 || !streams.TryGetValue(layout.stream, out byte[] raw)) return null;

            int stride = mesh.GetVertexBufferStride(layout.stream);
            int at = mesh.GetVertexAttributeOffset(layout.attribute);
            // Capped at 4 because each value is stored in a Vector4.
            int dimension = Mathf.Min(layout.dimension, 4);
            // Checks that the last vertex's last component fits in the buffer. For example, 100
            // vertices with stride 32, offset 12 and three 4-byte floats end at 99*32+12+12 =
            // 3192, which fits in 3200 bytes.
            if (at < 0 || stride <= 0 || (count - 1) * stride + at + dimension * size > raw.Length) return null;

            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                // Components the format does not supply keep these defaults, so a three-part
                // attribute comes back with w = 1.
                var value = new Vector4(0f, 0f, 0f, 1f);
                for (int d = 0; d < dimension; d++) value[d] = Value(raw, i * stride + at + d * size, layout.format);
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// Pulls a mesh down off the graphics card in its stored layout. New meshes always come back
        /// readable, whatever the one they were made from was.
        /// </summary>
        private static Mesh Copy(Mesh mesh)
        {
            int count = mesh.vertexCount;
            // No vertices or no position attribute means there is nothing to rebuild, and Open
            // caches the null.
            if (count == 0 || !mesh.HasVertexAttribute(VertexAttribute.Position)) return null;

            var descriptors = mesh.GetVertexAttributes();
            var streams = new Dictionary<int, byte[]>();
            foreach (var descriptor in descriptors)
            {
                // Several attributes can share one stream, so each stream's buffer is read only
                // once.
                if (streams.ContainsKey(descriptor.stream)) continue;
                int stride = mesh.GetVertexBufferStride(descriptor.stream);
                using var buffer = mesh.GetVertexBuffer(descriptor.stream);
                // The using declaration still disposes a fetched buffer on this early return.
                if (buffer == null || stride <= 0) return null;

                // The whole stream is copied, so every attribute in it can be read at its offset
                // plus i * stride.
                var raw = new byte[count * stride];
                buffer.GetData(raw);
                streams[descriptor.stream] = raw;
            }

            var attributes = new Dictionary<VertexAttribute, Vector4[]>();
            foreach (var layout in descriptors)
            {
                // Only these six attributes are rebuilt; any others on the source are left out of
                // the copy.
                if (layout.attribute != VertexAttribute.Position && layout.attribute != VertexAttribute.Normal &&
                    layout.attribute != VertexAttribute.Tangent && layout.attribute != VertexAttribute.Color &&
                    layout.attribute != VertexAttribute.TexCoord0 && layout.attribute != VertexAttribute.TexCoord1) continue;
                Vector4[] values = Read(mesh, streams, layout, count);
                if (values != null) attributes[layout.attribute] = values;
            }

            // A position attribute in a format Size does not accept reads as null, which fails the
            // whole copy.
            if (!attributes.TryGetValue(VertexAttribute.Position, out Vector4[] positions)) return null;
            bool any = false;
            // If every position comes back as zero, the read-back is treated as having given
            // nothing usable, and the copy is dropped.
            for (int i = 0; i < count && !any; i++) any = ((Vector3)positions[i]).sqrMagnitude > 0f;
            if (!any) return null;

            var copy = new Mesh { name = mesh.name + "_MPOpen" };
            // 16-bit indices can only address 65535 vertices, so larger meshes switch to 32-bit.
            if (count > 65000) copy.indexFormat = IndexFormat.UInt32;
            copy.SetVertices(System.Array.ConvertAll(positions, v => (Vector3)v));
            if (attributes.TryGetValue(VertexAttribute.Normal, out Vector4[] normals)) copy.SetNormals(System.Array.ConvertAll(normals, v => (Vector3)v));
            if (attributes.TryGetValue(VertexAttribute.Tangent, out Vector4[] tangents)) copy.SetTangents(tangents);
            if (attributes.TryGetValue(VertexAttribute.TexCoord0, out Vector4[] uv)) copy.SetUVs(0, System.Array.ConvertAll(uv, v => (Vector2)v));
            if (attributes.TryGetValue(VertexAttribute.TexCoord1, out Vector4[] uv2)) copy.SetUVs(1, System.Array.ConvertAll(uv2, v => (Vector2)v));
            if (attributes.TryGetValue(VertexAttribute.Color, out Vector4[] colors)) copy.SetColors(System.Array.ConvertAll(colors, v => (Color)v));

            var indices = mesh.GetIndexBuffer();
            // The finally block disposes the index buffer on every exit, including the null return
            // just below.
            try
            {
                if (indices == null) return null;
                // The index width follows the source's format: 4 bytes for UInt32, otherwise 2.
                bool wide = mesh.indexFormat == IndexFormat.UInt32;
                int width = wide ? 4 : 2;
                var raw = new byte[indices.count * width];
                indices.GetData(raw);

                copy.subMeshCount = mesh.subMeshCount;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    SubMeshDescriptor sub = mesh.GetSubMesh(s);
                    var triangles = new List<int>();
                    // A sub-mesh whose topology is not triangles gets an empty triangle list, but
                    // its slot is still kept. The loop end is capped at the buffer length and
                    // stops when fewer than three indices remain.
                    if (sub.topology == MeshTopology.Triangles)
                        for (int end = Mathf.Min(sub.indexStart + sub.indexCount, indices.count),
                                 i = sub.indexStart; i + 2 < end; i += 3)
                            for (int k = 0; k < 3; k++)
                            {
                                int at = i + k;
                                // baseVertex is added because indices are stored relative to the
                                // sub-mesh's first vertex.
                                int index = (wide ? System.BitConverter.ToInt32(raw, at * 4)
                                    : System.BitConverter.ToUInt16(raw, at * 2)) + sub.baseVertex;
                                // An index that falls outside the vertex range is replaced with 0
                                // instead of making SetTriangles throw.
                                triangles.Add(index >= 0 && index < count ? index : 0);
                            }
                    // Bounds are not worked out per sub-mesh here; RecalculateBounds does it once
                    // at the end.
                    copy.SetTriangles(triangles, s, false);
                }
                copy.RecalculateBounds();
                return copy;
            }
            finally { indices?.Dispose(); }
        }

        /// <summary>
        /// Keyed by source mesh and checked by Open before any read-back. A value is either a
        /// readable copy or null after a failed attempt.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Opened = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// The normal is renormalised because a lerp between unit vectors is shorter than 1;
        /// halfway between (1,0,0) and (0,1,0) has length about 0.707.
        /// </summary>
        private static V Mix(V a, V b, float t) => new V
        {
            Pos = Vector3.Lerp(a.Pos, b.Pos, t),
            At = Vector3.Lerp(a.At, b.At, t),
            Normal = Vector3.Lerp(a.Normal, b.Normal, t).normalized,
            Tangent = Vector4.Lerp(a.Tangent, b.Tangent, t),
            Uv = Vector2.Lerp(a.Uv, b.Uv, t),
            Uv2 = Vector2.Lerp(a.Uv2, b.Uv2, t),
            Colour = Color.Lerp(a.Colour, b.Colour, t),
        };

        /// <summary>Cuts a polygon in two across one axis, keeping one side.</summary>
        private static List<V> Cut(List<V> poly, int axis, float limit, bool keepBelow)
        {
            // Capacity is Count + 2 because one cut can add at most one vertex to a convex
            // polygon.
            var output = new List<V>(poly.Count + 2);
            if (poly.Count == 0) return output;
            for (int i = 0; i < poly.Count; i++)
            {
                V current = poly[i];
                // The modulo wraps the last corner back to the first, so the closing edge is
                // tested as well.
                V next = poly[(i + 1) % poly.Count];
                // This is the signed distance to the limit, positive on the side being kept.
                float cof = keepBelow ? limit - current.At[axis] : current.At[axis] - limit;
                float nof = keepBelow ? limit - next.At[axis] : next.At[axis] - limit;
                // The small tolerance keeps a corner that lies on the limit, up to rounding,
                // instead of splitting an edge at that corner.
                bool keep = cof >= -0.0001f;
                bool keepNext = nof >= -0.0001f;
                if (keep) output.Add(current);
                // When an edge crosses the limit, the crossing point is added after current, which
                // keeps the corner order and therefore the winding.
                if (keep != keepNext)
                {
                    // The denominator cannot be zero, since cof and nof lie on opposite sides of
                    // -0.0001. For example, with limit 1 kept below, a current corner at 0.5 and a
                    // next corner at 2 give t = 0.5/1.5 = 1/3, which lands at 1.0.
                    float t = cof / (cof - nof);
                    output.Add(Mix(current, next, t));
                }
            }
            return output;
        }

        /// <summary>
        /// A mesh with the sub-mesh slots but no shape, so a piece can come out with no triangles
        /// rather than as null.
        /// </summary>
        internal static Mesh Empty(Mesh mesh) => new Mesh
        {
            name = (mesh != null ? mesh.name : "roof") + "_MPTrim",
            subMeshCount = mesh != null ? Mathf.Max(1, mesh.subMeshCount) : 1,
        };

        /// <summary>
        /// Writes the part of a roof prefab that falls inside the given edges along x and z, with no
        /// limit in height.
        /// </summary>
        /// <param name="mesh">Roof mesh to cut.</param>
        /// <param name="into">Transform from the mesh into the space the edges are given in.</param>
        /// <param name="x0">Lower edge along x.</param>
        /// <param name="x1">Upper edge along x.</param>
        /// <param name="z0">Lower edge along z.</param>
        /// <param name="z1">Upper edge along z.</param>
        internal static Mesh Clip(Mesh mesh, Matrix4x4 into, float x0, float x1, float z0, float z1) =>
            Clip(mesh, into,
                new Vector3(x0, float.NegativeInfinity, z0),
                new Vector3(x1, float.PositiveInfinity, z1));

        /// <summary>
        /// One bound per axis; returns null when the mesh is not readable or nothing is left.
        /// </summary>
        /// <param name="low">Nothing below these, infinity when there is no edge there.</param>
        /// <param name="high">Nothing above these.</param>
        internal static Mesh Clip(Mesh mesh, Matrix4x4 into, Vector3 low, Vector3 high)
        {
            // Unlike Open, this does not read back from the card; an unreadable mesh simply gives
            // null.
            if (mesh == null || !mesh.isReadable) return null;
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            Vector2[] uv = mesh.uv;
            Vector2[] uv2 = mesh.uv2;
            Color[] colours = mesh.colors;
            // A channel is used only when it has one entry per vertex. Otherwise corners get the
            // defaults below and that channel is not set on the result.
            bool hasNormals = normals.Length == vertices.Length;
            bool hasTangents = tangents.Length == vertices.Length;
            bool hasUv = uv.Length == vertices.Length;
            bool hasUv2 = uv2.Length == vertices.Length;
            bool hasColours = colours.Length == vertices.Length;

            // Vertices are not shared between output polygons; each polygon that survives adds its
            // own copies.
            var outVertices = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outTangents = new List<Vector4>();
            var outUv = new List<Vector2>();
            var outUv2 = new List<Vector2>();
            var outColours = new List<Color>();
            var outTriangles = new List<int[]>();

            int kept = 0;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] indices = mesh.GetTriangles(sub);
                var triangles = new List<int>();
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    var poly = new List<V>(3);
                    for (int c = 0; c < 3; c++)
                    {
                        int index = indices[t + c];
                        poly.Add(new V
                        {
                            Pos = vertices[index],
                            At = into.MultiplyPoint3x4(vertices[index]),
                            Normal = hasNormals ? normals[index] : Vector3.up,
                            Tangent = hasTangents ? tangents[index] : new Vector4(1f, 0f, 0f, 1f),
                            Uv = hasUv ? uv[index] : Vector2.zero,
                            Uv2 = hasUv2 ? uv2[index] : Vector2.zero,
                            Colour = hasColours ? colours[index] : Color.white,
                        });
                    }
                    // An infinite bound means there is no edge on that side, so that cut is
                    // skipped.
                    foreach (int axis in Axes)
                    {
                        if (!float.IsInfinity(low[axis])) poly = Cut(poly, axis, low[axis], false);
                        if (!float.IsInfinity(high[axis])) poly = Cut(poly, axis, high[axis], true);
                    }
                    // Fewer than three corners means the triangle lay wholly outside the box, or
                    // was cut down to nothing.
                    if (poly.Count < 3) continue;

                    int first = outVertices.Count;
                    foreach (V v in poly)
                    {
                        outVertices.Add(v.Pos);
                        outNormals.Add(v.Normal);
                        outTangents.Add(v.Tangent);
                        outUv.Add(v.Uv);
                        outUv2.Add(v.Uv2);
                        outColours.Add(v.Colour);
                    }
                    // Cutting a triangle by axis planes always leaves a convex polygon, so a fan
                    // from the first corner covers it: n corners make n - 2 triangles, and a
                    // pentagon makes 3.
                    for (int i = 1; i + 1 < poly.Count; i++)
                    {
                        triangles.Add(first);
                        triangles.Add(first + i);
                        triangles.Add(first + i + 1);
                        kept++;
                    }
                }
                // An empty list is still added so that sub-mesh indices line up with the source.
                outTriangles.Add(triangles.ToArray());
            }

            // Nothing left gives null; Empty is there for callers that need an actual mesh with no
            // shape.
            if (kept == 0) return null;
            var result = new Mesh { name = mesh.name + "_MPTrim" };
            // Same 16-bit limit as in Copy.
            if (outVertices.Count > 65000) result.indexFormat = IndexFormat.UInt32;
            result.SetVertices(outVertices);
            if (hasNormals) result.SetNormals(outNormals);
            if (hasTangents) result.SetTangents(outTangents);
            if (hasUv) result.SetUVs(0, outUv);
            if (hasUv2) result.SetUVs(1, outUv2);
            if (hasColours) result.SetColors(outColours);
            result.subMeshCount = outTriangles.Count;
            for (int i = 0; i < outTriangles.Count; i++) result.SetTriangles(outTriangles[i], i);
            result.RecalculateBounds();
            return result;
        }
    }
}
