// The engine's plain stand-in: Mesh, holding vertices, normals, tangents, colours, UVs, triangles per sub-mesh, bone weights and bind poses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Color[] _colors = Array.Empty<Color>();
        private Vector2[][] _uvs = new Vector2[8][];
        private List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private Bounds _bounds;

        public Mesh()
        {
            name = string.Empty;
        }

        /// <summary>
        /// Always true here. In Unity it is false for meshes imported without read/write access, or
        /// after UploadMeshData(true).
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(Array.Empty<int>());
                }
                while (_subMeshes.Count > value && _subMeshes.Count > 0)
                {
                    _subMeshes.RemoveAt(_subMeshes.Count - 1);
                }
            }
        }

        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }

        public int vertexBufferCount => _vertices.Length > 0 ? 1 : 0;

        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;

        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;

        private List<(UnityEngine.Rendering.VertexAttribute Attribute, int Dimension, int Offset)> Layout()
        {
            var layout = new List<(UnityEngine.Rendering.VertexAttribute, int, int)>();
            int count = _vertices.Length;
            if (count == 0)
            {
                return layout;
            }
            int offset = 0;
            layout.Add((UnityEngine.Rendering.VertexAttribute.Position, 3, offset));
            offset += 12;
            if (_normals.Length == count)
            {
                layout.Add((UnityEngine.Rendering.VertexAttribute.Normal, 3, offset));
                offset += 12;
            }
            if (_tangents.Length == count)
            {
                layout.Add((UnityEngine.Rendering.VertexAttribute.Tangent, 4, offset));
                offset += 16;
            }
            if (_colors.Length == count)
            {
                layout.Add((UnityEngine.Rendering.VertexAttribute.Color, 4, offset));
                offset += 16;
            }
            // Only UV channels 0 to 3 enter the vertex layout here, so channels 4 to 7 never show
            // up as attributes, unlike Unity, which exposes TexCoord0 to TexCoord7.
            for (int channel = 0; channel < 4; channel++)
            {
                if (_uvs[channel] != null && _uvs[channel].Length == count)
                {
                    layout.Add((UnityEngine.Rendering.VertexAttribute.TexCoord0 + channel, 2, offset));
                    offset += 8;
                }
            }
            return layout;
        }

        public bool HasVertexAttribute(UnityEngine.Rendering.VertexAttribute attr) => Layout().Exists(entry => entry.Attribute == attr);

        /// <summary>
        /// Returns Float32 for every attribute, including ones the mesh lacks. Unity reports the
        /// format actually stored, such as UNorm8 for colours set as Color32.
        /// </summary>
        public UnityEngine.Rendering.VertexAttributeFormat GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute attr) => UnityEngine.Rendering.VertexAttributeFormat.Float32;

        public int GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;

        public int GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute attr)
        {
            foreach (var entry in Layout())
            {
                if (entry.Attribute == attr)
                {
                    return entry.Offset;
                }
            }
            return -1;
        }

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0)
            {
                return 0;
            }
            int stride = 0;
            foreach (var entry in Layout())
            {
                stride += entry.Dimension * 4;
            }
            return stride;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || _vertices.Length == 0)
            {
                return null;
            }
            int stride = GetVertexBufferStride(0);
            var bytes = new byte[stride * _vertices.Length];
            var layout = Layout();
            for (int vertex = 0; vertex < _vertices.Length; vertex++)
            {
                foreach (var entry in layout)
                {
                    float[] values = AttributeValues(entry.Attribute, vertex);
                    for (int component = 0; component < entry.Dimension; component++)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(bytes, vertex * stride + entry.Offset + component * 4, 4), values[component]);
                    }
                }
            }
            return new GraphicsBuffer(vertexBufferTarget, _vertices.Length, stride, bytes);
        }

        private float[] AttributeValues(UnityEngine.Rendering.VertexAttribute attribute, int vertex)
        {
            switch (attribute)
            {
                case UnityEngine.Rendering.VertexAttribute.Position:
                    return new[] { _vertices[vertex].x, _vertices[vertex].y, _vertices[vertex].z };
                case UnityEngine.Rendering.VertexAttribute.Normal:
                    return new[] { _normals[vertex].x, _normals[vertex].y, _normals[vertex].z };
                case UnityEngine.Rendering.VertexAttribute.Tangent:
                    return new[] { _tangents[vertex].x, _tangents[vertex].y, _tangents[vertex].z, _tangents[vertex].w };
                case UnityEngine.Rendering.VertexAttribute.Color:
                    return new[] { _colors[vertex].r, _colors[vertex].g, _colors[vertex].b, _colors[vertex].a };
                default:
                    Vector2 uv = _uvs[attribute - UnityEngine.Rendering.VertexAttribute.TexCoord0][vertex];
                    return new[] { uv.x, uv.y };
            }
        }

        public UnityEngine.Rendering.VertexAttributeDescriptor[] GetVertexAttributes()
        {
            return Layout().Select(entry => new UnityEngine.Rendering.VertexAttributeDescriptor(entry.Attribute, UnityEngine.Rendering.VertexAttributeFormat.Float32, entry.Dimension, 0)).ToArray();
        }

        public int GetVertexAttributes(UnityEngine.Rendering.VertexAttributeDescriptor[] attributes)
        {
            UnityEngine.Rendering.VertexAttributeDescriptor[] all = GetVertexAttributes();
            int count = Math.Min(all.Length, attributes.Length);
            Array.Copy(all, attributes, count);
            return count;
        }

        public void GetVertexAttributes(List<UnityEngine.Rendering.VertexAttributeDescriptor> attributes)
        {
            attributes.Clear();
            attributes.AddRange(GetVertexAttributes());
        }

        public UnityEngine.Rendering.SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            int[] indices = _subMeshes[index];
            var descriptor = new UnityEngine.Rendering.SubMeshDescriptor((int)GetIndexStart(index), indices.Length);
            if (indices.Length > 0)
            {
                int first = indices.Min();
                int last = indices.Max();
                descriptor.firstVertex = first;
                descriptor.vertexCount = last - first + 1;
                var bounds = new Bounds(first < _vertices.Length ? _vertices[first] : Vector3.zero, Vector3.zero);
                foreach (int vertex in indices)
                {
                    if (vertex < _vertices.Length)
                    {
                        bounds.Encapsulate(_vertices[vertex]);
                    }
                }
                descriptor.bounds = bounds;
            }
            return descriptor;
        }

        public void SetSubMesh(int index, UnityEngine.Rendering.SubMeshDescriptor desc)
        {
            SetSubMesh(index, desc, 0);
        }

        public void SetSubMesh(int index, UnityEngine.Rendering.SubMeshDescriptor desc, int flags)
        {
            int[] all = _subMeshes.SelectMany(indices => indices).ToArray();
            subMeshCount = Math.Max(subMeshCount, index + 1);
            _subMeshes[index] = all.Skip(desc.indexStart).Take(desc.indexCount).Select(vertex => vertex + desc.baseVertex).ToArray();
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = _subMeshes.SelectMany(indices => indices).ToArray();
            bool wide = indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
            int width = wide ? 4 : 2;
            var bytes = new byte[all.Length * width];
            for (int i = 0; i < all.Length; i++)
            {
                if (wide)
                {
                    BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 4, 4), all[i]);
                }
                else
                {
                    // No range check is made here: indices above 65535 wrap in the ushort cast
                    // when the format is UInt16.
                    BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 2, 2), (ushort)all[i]);
                }
            }
            return new GraphicsBuffer(indexBufferTarget, all.Length, width, bytes);
        }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value?.ToArray() ?? Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            // Any length is stored here, and an array whose length differs from the vertex count
            // is just left out of the layout. Unity logs an out-of-bounds error instead.
            set => _normals = value?.ToArray() ?? Array.Empty<Vector3>();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value?.ToArray() ?? Array.Empty<Vector4>();
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = value?.ToArray() ?? Array.Empty<Color>();
        }

        public Color32[] colors32
        {
            get => _colors.Select(color => (Color32)color).ToArray();
            set => _colors = value?.Select(color => (Color)color).ToArray() ?? Array.Empty<Color>();
        }

        public Vector2[] uv { get => GetUv(0); set => _uvs[0] = value?.ToArray(); }
        public Vector2[] uv2 { get => GetUv(1); set => _uvs[1] = value?.ToArray(); }

        private Vector2[] GetUv(int channel) => _uvs[channel] == null ? Array.Empty<Vector2>() : (Vector2[])_uvs[channel].Clone();

        public int[] triangles
        {
            get => _subMeshes.SelectMany(indices => indices).ToArray();
            set
            {
                _subMeshes = new List<int[]> { value?.ToArray() ?? Array.Empty<int>() };
            }
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = value?.ToArray() ?? Array.Empty<BoneWeight>();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value?.ToArray() ?? Array.Empty<Matrix4x4>();
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored. Because the layout is rebuilt from the stored arrays,
        /// clearing them always drops it, whereas Unity keeps the attribute layout when the flag is
        /// true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            _uvs = new Vector2[8][];
            _subMeshes = new List<int[]> { Array.Empty<int>() };
            _boneWeights = Array.Empty<BoneWeight>();
            _bounds = new Bounds();
        }

        /// <summary>
        /// Empty here. In Unity this marks the mesh buffers for frequent updates, which affects
        /// performance only.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Does nothing here, so the mesh stays readable. In Unity, passing true frees the CPU-side
        /// data and makes isReadable false.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds();
                return;
            }
            var bounds = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices)
            {
                bounds.Encapsulate(vertex);
            }
            _bounds = bounds;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            foreach (int[] indices in _subMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i];
                    int b = indices[i + 1];
                    int c = indices[i + 2];
                    if (a >= normals.Length || b >= normals.Length || c >= normals.Length)
                    {
                        continue;
                    }
                    Vector3 normal = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    normals[a] += normal;
                    normals[b] += normal;
                    normals[c] += normal;
                }
            }
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = normals[i].normalized;
            }
            _normals = normals;
        }

        /// <summary>
        /// Every tangent is set to the fixed (1, 0, 0, 1). Unity computes tangents from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < _tangents.Length; i++)
            {
                _tangents[i] = new Vector4(1f, 0f, 0f, 1f);
            }
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = inVertices?.Skip(start).Take(length).ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors, int start, int length) => colors = inColors?.Skip(start).Take(length).ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => _uvs[channel] = uvs?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs?.ToArray();
        /// <summary>
        /// The z and w parts are dropped here, in this overload and the next. Unity keeps UVs of 3
        /// or 4 components.
        /// </summary>
        public void SetUVs(int channel, List<Vector3> uvs) => _uvs[channel] = uvs?.Select(uv => (Vector2)uv).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => _uvs[channel] = uvs?.Select(uv => (Vector2)uv).ToArray();

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(_normals);
        }

        public void GetTangents(List<Vector4> tangents)
        {
            tangents.Clear();
            tangents.AddRange(_tangents);
        }

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(_colors);
        }

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            colors.AddRange(_colors.Select(color => (Color32)color));
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUv(channel));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUv(channel).Select(uv => (Vector3)uv));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUv(channel).Select(uv => (Vector4)uv));
        }

        public Unity.Collections.NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[_boneWeights.Length];
            for (int i = 0; i < _boneWeights.Length; i++)
            {
                BoneWeight weight = _boneWeights[i];
                counts[i] = (byte)((weight.weight0 > 0f ? 1 : 0) + (weight.weight1 > 0f ? 1 : 0) + (weight.weight2 > 0f ? 1 : 0) + (weight.weight3 > 0f ? 1 : 0));
            }
            return new Unity.Collections.NativeArray<byte>(counts, Unity.Collections.Allocator.None);
        }

        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var all = new List<BoneWeight1>();
            foreach (BoneWeight weight in _boneWeights)
            {
                AddInfluence(all, weight.boneIndex0, weight.weight0);
                AddInfluence(all, weight.boneIndex1, weight.weight1);
                AddInfluence(all, weight.boneIndex2, weight.weight2);
                AddInfluence(all, weight.boneIndex3, weight.weight3);
            }
            return new Unity.Collections.NativeArray<BoneWeight1>(all.ToArray(), Unity.Collections.Allocator.None);
        }

        private static void AddInfluence(List<BoneWeight1> all, int boneIndex, float weight)
        {
            if (weight > 0f)
            {
                all.Add(new BoneWeight1 { boneIndex = boneIndex, weight = weight });
            }
        }

        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < _subMeshes.Count ? (int[])_subMeshes[submesh].Clone() : Array.Empty<int>();

        /// <summary>
        /// applyBaseVertex is ignored. SetTriangles has already added baseVertex to the stored
        /// indices, so they always come back as if it were applied.
        /// </summary>
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => GetTriangles(submesh);

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(GetTriangles(submesh));
        }

        public uint GetIndexCount(int submesh) => (uint)GetTriangles(submesh).Length;

        public uint GetIndexStart(int submesh)
        {
            uint start = 0;
            for (int i = 0; i < submesh && i < _subMeshes.Count; i++)
            {
                start += (uint)_subMeshes[i].Length;
            }
            return start;
        }

        /// <summary>
        /// Always Triangles here. SetIndices ignores its topology argument, whereas Unity stores
        /// and returns the topology given.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            _subMeshes[submesh] = (triangles ?? Array.Empty<int>()).Select(index => index + baseVertex).ToArray();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh, true, 0);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices, submesh, calculateBounds, 0);

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetTriangles(indices?.ToArray(), submesh, true, 0);

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices?.Skip(indicesStart).Take(indicesLength).ToArray(), submesh, calculateBounds, 0);

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subMeshes = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance instance in combine)
            {
                Mesh mesh = instance.mesh;
                if (mesh == null)
                {
                    continue;
                }
                int offset = vertices.Count;
                Matrix4x4 matrix = useMatrices ? instance.transform : Matrix4x4.identity;
                // Only positions, normals, UV channel 0 and indices are combined here, and
                // hasLightmapData is ignored. Unity also merges tangents, colours, the other UV
                // channels and bone weights.
                vertices.AddRange(mesh._vertices.Select(matrix.MultiplyPoint3x4));
                normals.AddRange(mesh._normals.Select(normal => matrix.MultiplyVector(normal).normalized));
                uvs.AddRange(mesh.GetUv(0));
                int[] indices = mesh.GetTriangles(instance.subMeshIndex).Select(index => index + offset).ToArray();
                if (mergeSubMeshes)
                {
                    merged.AddRange(indices);
                }
                else
                {
                    subMeshes.Add(indices);
                }
            }
            Clear();
            _vertices = vertices.ToArray();
            _normals = normals.Count == vertices.Count ? normals.ToArray() : Array.Empty<Vector3>();
            _uvs[0] = uvs.Count == vertices.Count ? uvs.ToArray() : null;
            _subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subMeshes.Count > 0 ? subMeshes : new List<int[]> { Array.Empty<int>() });
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy._uvs = _uvs.Select(channel => channel?.ToArray()).ToArray();
            copy._subMeshes = _subMeshes.Select(indices => indices.ToArray()).ToList();
            return copy;
        }
    }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }

        public bool Equals(BoneWeight other)
        {
            return boneIndex0 == other.boneIndex0 && boneIndex1 == other.boneIndex1 && boneIndex2 == other.boneIndex2 && boneIndex3 == other.boneIndex3
                && weight0 == other.weight0 && weight1 == other.weight1 && weight2 == other.weight2 && weight3 == other.weight3;
        }

        public override bool Equals(object other) => other is BoneWeight weight && Equals(weight);

        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);

        public static bool operator ==(BoneWeight lhs, BoneWeight rhs) => lhs.Equals(rhs);

        public static bool operator !=(BoneWeight lhs, BoneWeight rhs) => !lhs.Equals(rhs);
    }

    [Serializable]
    public struct BoneWeight1 : IEquatable<BoneWeight1>
    {
        public float weight { get; set; }

        public int boneIndex { get; set; }

        public bool Equals(BoneWeight1 other) => boneIndex == other.boneIndex && weight == other.weight;

        public override bool Equals(object other) => other is BoneWeight1 weight && Equals(weight);

        public override int GetHashCode() => HashCode.Combine(boneIndex, weight);
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public int subMeshIndex { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }
}
