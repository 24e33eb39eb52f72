// The engine's plain stand-in: a line through points; it holds its points, widths and colours.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps points in a list, which setting positionCount trims from the end or pads with zero
    /// vectors. SetPosition ignores an index out of range, and GetPosition gives zero for one.
    /// SetPositions and GetPositions copy only as many points as both sides hold.
    /// </summary>
    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private Gradient _colorGradient = new Gradient();

        public int positionCount
        {
            get => _positions.Count;
            set
            {
                int count = Mathf.Max(0, value);
                while (_positions.Count > count)
                {
                    _positions.RemoveAt(_positions.Count - 1);
                }
                while (_positions.Count < count)
                {
                    _positions.Add(Vector3.zero);
                }
            }
        }

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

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

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineAlignment alignment { get; set; }

        public LineTextureMode textureMode { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < _positions.Count)
            {
                _positions[index] = position;
            }
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < _positions.Count ? _positions[index] : Vector3.zero;

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null)
            {
                return;
            }
            for (int i = 0; i < positions.Length && i < _positions.Count; i++)
            {
                _positions[i] = positions[i];
            }
        }

        public int GetPositions(Vector3[] positions)
        {
            if (positions == null)
            {
                return 0;
            }
            int count = Mathf.Min(positions.Length, _positions.Count);
            for (int i = 0; i < count; i++)
            {
                positions[i] = _positions[i];
            }
            return count;
        }
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile,
        DistributePerSegment,
        RepeatPerSegment
    }
}
