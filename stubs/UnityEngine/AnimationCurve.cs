// The engine's plain stand-in: AnimationCurve and Keyframe (hermite evaluation between keys), WrapMode.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            inWeight = 0f;
            outWeight = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
            : this(time, value, inTangent, outTangent)
        {
            this.inWeight = inWeight;
            this.outWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }

        public float value { get => m_Value; set => m_Value = value; }

        public float inTangent { get => m_InTangent; set => m_InTangent = value; }

        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }

        /// <summary>
        /// The weights are stored, but Evaluate never reads them because this stub has no
        /// weightedMode; Unity uses them for keys set to weighted mode.
        /// </summary>
        public float inWeight { get; set; }

        public float outWeight { get; set; }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set
            {
                _keys = (value ?? Array.Empty<Keyframe>()).ToList();
                _keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public Keyframe this[int index] => _keys[index];

        public int length => _keys.Count;

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;

        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            if (_keys.Any(existing => existing.time == key.time))
            {
                return -1;
            }
            _keys.Add(key);
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
            return _keys.IndexOf(key);
        }

        public void CopyFrom(AnimationCurve other)
        {
            _keys = other._keys.ToList();
            preWrapMode = other.preWrapMode;
            postWrapMode = other.postWrapMode;
        }

        /// <summary>
        /// The weight argument is ignored here, while Unity applies it: the key takes the straight
        /// slope between its neighbours, so neighbours (0, 0) and (2, 4) give in and out tangents
        /// of 2.
        /// </summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index <= 0 || index >= _keys.Count - 1)
            {
                return;
            }
            Keyframe previous = _keys[index - 1];
            Keyframe next = _keys[index + 1];
            Keyframe key = _keys[index];
            float slope = (next.value - previous.value) / (next.time - previous.time);
            key.inTangent = slope;
            key.outTangent = slope;
            _keys[index] = key;
        }

        public float Evaluate(float time)
        {
            if (_keys.Count == 0)
            {
                return 0f;
            }
            if (_keys.Count == 1)
            {
                return _keys[0].value;
            }
            float start = _keys[0].time;
            float end = _keys[_keys.Count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(time, start, span, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, span, postWrapMode);
            }
            if (time <= start)
            {
                return _keys[0].value;
            }
            if (time >= end)
            {
                return _keys[_keys.Count - 1].value;
            }
            for (int i = 0; i < _keys.Count - 1; i++)
            {
                Keyframe left = _keys[i];
                Keyframe right = _keys[i + 1];
                if (time < left.time || time > right.time)
                {
                    continue;
                }
                float duration = right.time - left.time;
                if (duration <= 0f)
                {
                    return right.value;
                }
                if (float.IsInfinity(left.outTangent) || float.IsInfinity(right.inTangent))
                {
                    return left.value;
                }
                float t = (time - left.time) / duration;
                float t2 = t * t;
                float t3 = t2 * t;
                float h00 = 2f * t3 - 3f * t2 + 1f;
                float h10 = t3 - 2f * t2 + t;
                float h01 = -2f * t3 + 3f * t2;
                float h11 = t3 - t2;
                return h00 * left.value + h10 * duration * left.outTangent + h01 * right.value + h11 * duration * right.inTangent;
            }
            return _keys[_keys.Count - 1].value;
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, span);
                default:
                    return time;
            }
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return ReferenceEquals(this, other) || (_keys.SequenceEqual(other._keys) && preWrapMode == other.preWrapMode && postWrapMode == other.postWrapMode);
        }

        public override bool Equals(object o) => o is AnimationCurve curve && Equals(curve);

        public override int GetHashCode() => _keys.Count;
    }
}
