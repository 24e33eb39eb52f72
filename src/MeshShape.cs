/*
 * Fills caller-owned vertex and triangle lists with a mesh's positions and triangle indices. Read
 * clears both lists, then either copies from the CPU-side mesh data or, for an unreadable mesh on
 * a real graphics device, calls Card to read the GPU vertex and index buffers back as bytes. Any
 * failure or exception leaves both lists empty and returns false. FromCard counts successful GPU
 * reads, and _told limits the failure log to a single line per run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads a mesh's own shape even when the mesh is not readable. Mesh.GetVertices
    /// needs the CPU copy of the mesh, and an unreadable mesh does not have one.
    /// In that case the copy on the graphics card is read back as raw bytes.
    /// </summary>
    internal static class MeshShape
    {
        /// <summary>
        /// Set by the first exception, after which later failures are silent.
        /// </summary>
        private static bool _told;
        /// <summary>
        /// Counts meshes read back from the graphics card; it only ever grows.
        /// </summary>
        internal static int FromCard;

        internal static bool Read(Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            verts.Clear();
            tris.Clear();
            // Null or vertex-less meshes return false with both lists already emptied.
            if (mesh == null || mesh.vertexCount == 0)
            {
                return false;
            }
            try
            {
                if (mesh.isReadable)
                {
                    mesh.GetVertices(verts);
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        if (mesh.GetTopology(sub) == MeshTopology.Triangles)
                        {
                            tris.AddRange(mesh.GetTriangles(sub));
                        }
                    }
                    // Readable meshes keep only triangle submeshes; lines or points add no
                    // indices.
                    return verts.Count > 0;
                }
                // Without a graphics device there is no card to ask.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !Card(mesh, verts, tris))
                {
                    verts.Clear();
                    tris.Clear();
                    return false;
                }
                // Counted only after Card succeeded.
                FromCard++;
                return true;
            }
            catch (Exception e)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogInfo("The shape of " + mesh.name + " could not be read from the graphics card (" + e.Message + "), so it is measured by its box. This is only logged once.");
                }
                verts.Clear();
                tris.Clear();
                return false;
            }
        }

        private static bool Card(Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            // Only a position attribute stored as 32-bit or 16-bit floats can be decoded below;
            // any other format makes Card return false.
            if (!mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Position))
            {
                return false;
            }
            UnityEngine.Rendering.VertexAttributeFormat format = mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position);
            if (format != UnityEngine.Rendering.VertexAttributeFormat.Float32 && format != UnityEngine.Rendering.VertexAttributeFormat.Float16)
            {
                return false;
            }
            int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
            int offset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
            int stride = mesh.GetVertexBufferStride(stream);
            int count = mesh.vertexCount;
            GraphicsBuffer vertexBuffer = null;
            GraphicsBuffer indexBuffer = null;
            try
            {
                vertexBuffer = mesh.GetVertexBuffer(stream);
                if (vertexBuffer == null || stride <= 0)
                {
                    return false;
                }
                // The buffer is copied whole; vertex i's position starts at i·stride + offset, so
                // with stride 32 and offset 0 vertex 3 begins at byte 96.
                byte[] data = new byte[count * stride];
                vertexBuffer.GetData(data);
                for (int i = 0; i < count; i++)
                {
                    int at = i * stride + offset;
                    // Float32 components are 4 bytes apart and half floats 2 bytes apart, hence
                    // the +4/+8 and +2/+4 steps.
                    if (format == UnityEngine.Rendering.VertexAttributeFormat.Float32)
                    {
                        verts.Add(new Vector3(
                            BitConverter.ToSingle(data, at),
                            BitConverter.ToSingle(data, at + 4),
                            BitConverter.ToSingle(data, at + 8)));
                    }
                    else
                    {
                        verts.Add(new Vector3(
                            Mathf.HalfToFloat(BitConverter.ToUInt16(data, at)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(data, at + 2)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(data, at + 4))));
                    }
                }
                bool any = false;
                for (int i = 0; i < verts.Count && !any; i++)
                {
                    // Stops at the first vertex off the origin.
                    any = verts[i].sqrMagnitude > 0f;
                }
                if (!any)
                {
                    // All zeros: an unfilled stream.
                    return false;
                }
                indexBuffer = mesh.GetIndexBuffer();
                if (indexBuffer == null)
                {
                    // Without an index buffer the vertices are still returned, with an empty
                    // triangle list.
                    return true;
                }
                // GetIndexBuffer gives back the whole shared buffer even for a mesh
                // whose triangles only occupy part of it, so each submesh's own
                // range is what is read.
                bool bits32 = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
                // Index width in bytes follows the mesh's index format, so each index k is read at
                // k·width.
                int width = bits32 ? 4 : 2;
                byte[] indices = new byte[indexBuffer.count * width];
                indexBuffer.GetData(indices);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor part = mesh.GetSubMesh(sub);
                    if (part.topology != MeshTopology.Triangles)
                    {
                        continue;
                    }
                    // The end is clamped to the buffer's length, and k + 2 < last drops any
                    // trailing partial triangle: start 6 with 9 indices reads triangles at 6, 9
                    // and 12.
                    int last = Mathf.Min(part.indexStart + part.indexCount, indexBuffer.count);
                    for (int k = part.indexStart; k + 2 < last; k += 3)
                    {
                        for (int corner = 0; corner < 3; corner++)
                        {
                            // baseVertex is added, as submesh indices are relative to it.
                            int index = (bits32 ? BitConverter.ToInt32(indices, (k + corner) * 4) : BitConverter.ToUInt16(indices, (k + corner) * 2)) + part.baseVertex;
                            // Any index outside the vertex range becomes 0, so every stored index
                            // is valid for verts.
                            tris.Add(index >= 0 && index < count ? index : 0);
                        }
                    }
                }
                return true;
            }
            finally
            {
                // Both buffers are disposed on every exit, including the early returns and
                // exceptions.
                vertexBuffer?.Dispose();
                indexBuffer?.Dispose();
            }
        }
    }
}
