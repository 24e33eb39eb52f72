// The engine's plain stand-in: the holder of a mesh.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
