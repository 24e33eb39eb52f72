// The engine's plain stand-in: the renderer of a UI element; it holds the colour and materials it was given.
namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        private Material[] _materials = new Material[0];

        public int materialCount
        {
            get => _materials.Length;
            set => System.Array.Resize(ref _materials, Mathf.Max(0, value));
        }

        public Color GetColor() => _color;

        public void SetColor(Color color)
        {
            _color = color;
        }

        public Material GetMaterial() => GetMaterial(0);

        public Material GetMaterial(int index) => index >= 0 && index < _materials.Length ? _materials[index] : null;
    }
}
