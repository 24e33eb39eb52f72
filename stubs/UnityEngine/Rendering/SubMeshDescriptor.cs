// The engine's plain stand-in: the description of one sub-mesh (its run of indices and how they are joined).
namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }

        public int indexCount { get; set; }

        public MeshTopology topology { get; set; }

        public int baseVertex { get; set; }

        public int firstVertex { get; set; }

        public int vertexCount { get; set; }

        public Bounds bounds { get; set; }
    }
}
