// The engine's plain stand-in: the vertices and triangles of a UI mesh being built; it keeps them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v)
        {
            _vertices.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
