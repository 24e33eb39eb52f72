// The engine's plain stand-in: the renderer of a MeshFilter's mesh; its bounds are the mesh's bounds in the world.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    return base.bounds;
                }
                return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
            set
            {
            }
        }
    }
}
