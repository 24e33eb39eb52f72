// The engine's plain stand-in: the renderer of a particle system; it holds its settings.
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public Mesh mesh { get; set; }

        public Material trailMaterial { get; set; }

        public float lengthScale { get; set; } = 2f;

        public float velocityScale { get; set; }

        public float maxParticleSize { get; set; } = 0.5f;
    }
}
