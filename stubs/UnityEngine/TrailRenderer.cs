// The engine's plain stand-in: a trail behind a moving object; it holds its settings and keeps no points (nothing moves it).
namespace UnityEngine
{
    public class TrailRenderer : Renderer
    {
        private Gradient _colorGradient = new Gradient();

        public bool emitting { get; set; } = true;

        public float time { get; set; } = 5f;

        public float minVertexDistance { get; set; } = 0.1f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public Gradient colorGradient
        {
            get => _colorGradient;
            set => _colorGradient = value ?? new Gradient();
        }

        public int positionCount => 0;

        public int GetPositions(Vector3[] positions) => 0;

        public void Clear()
        {
        }
    }
}
