// The engine's plain stand-in: Gradient with its colour and alpha keys (blended or fixed evaluation).
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            // Any number of keys is kept. Unity allows at most eight colour keys and eight alpha
            // keys.
            set => _colorKeys = (value ?? Array.Empty<GradientColorKey>()).OrderBy(key => key.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(key => key.time).ToArray();
        }

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color color = EvaluateColor(time);
            color.a = EvaluateAlpha(time);
            return color;
        }

        private Color EvaluateColor(float time)
        {
            if (_colorKeys.Length == 0)
            {
                return Color.white;
            }
            if (time <= _colorKeys[0].time)
            {
                return _colorKeys[0].color;
            }
            for (int i = 0; i < _colorKeys.Length - 1; i++)
            {
                GradientColorKey left = _colorKeys[i];
                GradientColorKey right = _colorKeys[i + 1];
                if (time <= right.time)
                {
                    // PerceptualBlend is evaluated exactly like Blend, a linear Lerp of the stored
                    // values. Unity blends that mode in a perceptual colour space.
                    if (mode == GradientMode.Fixed)
                    {
                        return right.color;
                    }
                    float span = right.time - left.time;
                    return Color.Lerp(left.color, right.color, span > 0f ? (time - left.time) / span : 1f);
                }
            }
            return _colorKeys[_colorKeys.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            if (_alphaKeys.Length == 0)
            {
                return 1f;
            }
            if (time <= _alphaKeys[0].time)
            {
                return _alphaKeys[0].alpha;
            }
            for (int i = 0; i < _alphaKeys.Length - 1; i++)
            {
                GradientAlphaKey left = _alphaKeys[i];
                GradientAlphaKey right = _alphaKeys[i + 1];
                if (time <= right.time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return right.alpha;
                    }
                    float span = right.time - left.time;
                    return Mathf.Lerp(left.alpha, right.alpha, span > 0f ? (time - left.time) / span : 1f);
                }
            }
            return _alphaKeys[_alphaKeys.Length - 1].alpha;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return ReferenceEquals(this, other) || (_colorKeys.SequenceEqual(other._colorKeys) && _alphaKeys.SequenceEqual(other._alphaKeys) && mode == other.mode);
        }

        public override bool Equals(object o) => o is Gradient gradient && Equals(gradient);

        public override int GetHashCode() => _colorKeys.Length ^ (_alphaKeys.Length << 4);
    }
}
