// The engine's plain stand-in: a cloth component; it holds its settings, its particles are the skinned mesh's vertices, and nothing moves them.
namespace UnityEngine
{
    public class Cloth : Component
    {
        private ClothSkinningCoefficient[] _coefficients;

        public float bendingStiffness { get; set; }

        public float stretchingStiffness { get; set; } = 1f;

        public float damping { get; set; }

        public float friction { get; set; } = 0.5f;

        public bool useGravity { get; set; } = true;

        public float worldVelocityScale { get; set; } = 0.5f;

        public float worldAccelerationScale { get; set; } = 1f;

        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];

        public Vector3[] vertices
        {
            get
            {
                // Positions come straight from the shared mesh and never move in this stub, unlike
                // Unity, whose cloth simulation moves these particles.
                SkinnedMeshRenderer skin = gameObject != null ? gameObject.GetComponent<SkinnedMeshRenderer>() : null;
                Mesh mesh = skin != null ? skin.sharedMesh : null;
                return mesh != null ? mesh.vertices : new Vector3[0];
            }
        }

        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                int count = vertices.Length;
                if (_coefficients == null || _coefficients.Length != count)
                {
                    var fresh = new ClothSkinningCoefficient[count];
                    for (int i = 0; i < count; i++)
                    {
                        fresh[i] = _coefficients != null && i < _coefficients.Length ? _coefficients[i] : new ClothSkinningCoefficient { maxDistance = float.MaxValue };
                    }
                    _coefficients = fresh;
                }
                return (ClothSkinningCoefficient[])_coefficients.Clone();
            }
            set => _coefficients = value != null ? (ClothSkinningCoefficient[])value.Clone() : null;
        }
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }
}
