// The engine's plain stand-in: the renderer of a skinned mesh; it holds its mesh, bones and local bounds.
namespace UnityEngine
{
    /// <summary>
    /// The renderer holds its mesh and bones without skinning anything.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds _localBounds;
        private bool _localBoundsSet;

        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        public Transform rootBone { get; set; }

        public SkinQuality quality { get; set; }

        public bool updateWhenOffscreen { get; set; }

        public Bounds localBounds
        {
            get
            {
                if (!_localBoundsSet && sharedMesh != null)
                {
                    return sharedMesh.bounds;
                }
                return _localBounds;
            }
            set
            {
                _localBounds = value;
                _localBoundsSet = true;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Transform space = rootBone != null ? rootBone : transform;
                return TransformBounds(localBounds, space.localToWorldMatrix);
            }
            // Setting bounds is ignored in this stub, unlike Unity, where it overrides the world
            // bounds.
            set
            {
            }
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Copies the shared mesh as it is and ignores useScale, while Unity bakes the currently
        /// skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                return;
            }
            mesh.Clear();
            Mesh source = sharedMesh;
            if (source == null)
            {
                return;
            }
            mesh.vertices = source.vertices;
            mesh.normals = source.normals;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++)
            {
                mesh.SetTriangles(source.GetTriangles(i), i);
            }
            mesh.RecalculateBounds();
        }
    }

    public enum SkinQuality
    {
        Auto,
        Bone1,
        Bone2,
        Bone4
    }
}
