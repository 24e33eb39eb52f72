// The engine's plain stand-in: Random, a seedable generator (xorshift128) with the engine's ranges (int exclusive, float inclusive).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static State _state = Seed(Environment.TickCount);

        /// <summary>
        /// The four state words are public fields here, unlike Unity, whose Random.State keeps them
        /// private and serialized.
        /// </summary>
        [Serializable]
        public struct State
        {
            public int s0;
            public int s1;
            public int s2;
            public int s3;
        }

        public static State state
        {
            get => _state;
            set => _state = value;
        }

        public static int seed
        {
            set => InitState(value);
        }

        public static void InitState(int seed)
        {
            _state = Seed(seed);
        }

        private static State Seed(int seed)
        {
            uint s = (uint)seed;
            var result = new State();
            result.s0 = (int)s;
            s = 1812433253u * s + 1u;
            result.s1 = (int)s;
            s = 1812433253u * s + 1u;
            result.s2 = (int)s;
            s = 1812433253u * s + 1u;
            result.s3 = (int)s;
            if (result.s0 == 0 && result.s1 == 0 && result.s2 == 0 && result.s3 == 0)
            {
                result.s0 = 1;
            }
            return result;
        }

        private static uint NextUInt()
        {
            uint t = (uint)_state.s0;
            uint s = (uint)_state.s3;
            _state.s0 = _state.s1;
            _state.s1 = _state.s2;
            _state.s2 = (int)s;
            t ^= t << 11;
            t ^= t >> 8;
            uint result = t ^ s ^ (s >> 19);
            _state.s3 = (int)result;
            return result;
        }

        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive > maxExclusive)
            {
                return maxExclusive + 1 + (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
            }
            return minInclusive + (int)(NextUInt() % (uint)((long)maxExclusive - minInclusive));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 direction = onUnitSphere;
                return direction * (float)Math.Pow(value, 1.0 / 3.0);
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = value * 2f * Mathf.PI;
                float radius = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle), z);
            }
        }

        public static Quaternion rotation
        {
            get
            {
                float u1 = value;
                float u2 = value * 2f * Mathf.PI;
                float u3 = value * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1);
                float b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color color = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            color.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return color;
        }
    }
}
