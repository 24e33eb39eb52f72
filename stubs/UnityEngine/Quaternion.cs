// The engine's plain stand-in: Quaternion, rotations with their maths (Euler order Z, X, Y as in the engine).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>, IFormattable
    {
        public const float kEpsilon = 0.000001f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public Vector3 eulerAngles
        {
            get => ToEuler(this);
            set => this = Euler(value);
        }

        public Quaternion normalized => Normalize(this);

        public void Set(float newX, float newY, float newZ, float newW)
        {
            x = newX;
            y = newY;
            z = newZ;
            w = newW;
        }

        public void Normalize()
        {
            this = Normalize(this);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float length = (float)Math.Sqrt(Dot(q, q));
            if (length < Mathf.Epsilon)
            {
                return identity;
            }
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion rotation)
        {
            float squared = Dot(rotation, rotation);
            if (squared < Mathf.Epsilon)
            {
                return identity;
            }
            return new Quaternion(-rotation.x / squared, -rotation.y / squared, -rotation.z / squared, rotation.w / squared);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return IsEqualUsingDot(dot) ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        private static bool IsEqualUsingDot(float dot) => dot > 1f - kEpsilon;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unit = axis.normalized;
            if (unit.sqrMagnitude < Mathf.Epsilon)
            {
                return identity;
            }
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float sine = (float)Math.Sin(half);
            return new Quaternion(unit.x * sine, unit.y * sine, unit.z * sine, (float)Math.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            float halfX = x * Mathf.Deg2Rad * 0.5f;
            float halfY = y * Mathf.Deg2Rad * 0.5f;
            float halfZ = z * Mathf.Deg2Rad * 0.5f;
            var rotationX = new Quaternion((float)Math.Sin(halfX), 0f, 0f, (float)Math.Cos(halfX));
            var rotationY = new Quaternion(0f, (float)Math.Sin(halfY), 0f, (float)Math.Cos(halfY));
            var rotationZ = new Quaternion(0f, 0f, (float)Math.Sin(halfZ), (float)Math.Cos(halfZ));
            return rotationY * rotationX * rotationZ;
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        private static Vector3 ToEuler(Quaternion q)
        {
            q = Normalize(q);
            float sineX = 2f * (q.w * q.x - q.y * q.z);
            float angleX;
            float angleY;
            float angleZ;
            if (Math.Abs(sineX) >= 0.99999f)
            {
                angleX = (float)Math.PI / 2f * Math.Sign(sineX);
                float m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
                float m20 = 2f * (q.x * q.z - q.w * q.y);
                angleY = (float)Math.Atan2(-m20, m00);
                angleZ = 0f;
            }
            else
            {
                angleX = (float)Math.Asin(sineX);
                angleY = (float)Math.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
                angleZ = (float)Math.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
            }
            return new Vector3(WrapDegrees(angleX * Mathf.Rad2Deg), WrapDegrees(angleY * Mathf.Rad2Deg), WrapDegrees(angleZ * Mathf.Rad2Deg));
        }

        private static float WrapDegrees(float angle)
        {
            angle %= 360f;
            if (angle < 0f)
            {
                angle += 360f;
            }
            if (angle >= 359.9999f)
            {
                angle = 0f;
            }
            return angle;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 axisZ = forward.normalized;
            // A zero forward gives identity silently here; Unity also logs that the look rotation
            // viewing vector is zero.
            if (axisZ.sqrMagnitude < Mathf.Epsilon)
            {
                return identity;
            }
            Vector3 axisX = Vector3.Cross(upwards, axisZ);
            if (axisX.sqrMagnitude < 1e-10f)
            {
                return FromToRotation(Vector3.forward, axisZ);
            }
            axisX.Normalize();
            Vector3 axisY = Vector3.Cross(axisZ, axisX);
            return FromAxes(axisX, axisY, axisZ);
        }

        internal static Quaternion FromAxes(Vector3 axisX, Vector3 axisY, Vector3 axisZ)
        {
            float m00 = axisX.x, m01 = axisY.x, m02 = axisZ.x;
            float m10 = axisX.y, m11 = axisY.y, m12 = axisZ.y;
            float m20 = axisX.z, m21 = axisY.z, m22 = axisZ.z;
            float trace = m00 + m11 + m22;
            Quaternion result;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                result = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                result = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                result = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                result = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(result);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized;
            Vector3 to = toDirection.normalized;
            if (from.sqrMagnitude < Mathf.Epsilon || to.sqrMagnitude < Mathf.Epsilon)
            {
                return identity;
            }
            float dot = Vector3.Dot(from, to);
            if (dot >= 1f - 1e-6f)
            {
                return identity;
            }
            if (dot <= -1f + 1e-6f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    axis = Vector3.Cross(Vector3.up, from);
                }
                return AngleAxis(180f, axis.normalized);
            }
            Vector3 cross = Vector3.Cross(from, to);
            return Normalize(new Quaternion(cross.x, cross.y, cross.z, 1f + dot));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = Dot(a, b);
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            if (dot > 0.9995f)
            {
                return LerpUnclamped(a, b, t);
            }
            float theta = (float)Math.Acos(Mathf.Clamp(dot, -1f, 1f));
            float sine = (float)Math.Sin(theta);
            float weightA = (float)Math.Sin((1f - t) * theta) / sine;
            float weightB = (float)Math.Sin(t * theta) / sine;
            return Normalize(new Quaternion(a.x * weightA + b.x * weightB, a.y * weightA + b.y * weightB, a.z * weightA + b.z * weightB, a.w * weightA + b.w * weightB));
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f)
            {
                return to;
            }
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x2 = rotation.x * 2f;
            float y2 = rotation.y * 2f;
            float z2 = rotation.z * 2f;
            float xx = rotation.x * x2;
            float yy = rotation.y * y2;
            float zz = rotation.z * z2;
            float xy = rotation.x * y2;
            float xz = rotation.x * z2;
            float yz = rotation.y * z2;
            float wx = rotation.w * x2;
            float wy = rotation.w * y2;
            float wz = rotation.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
                (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
                (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
        }

        public static bool operator ==(Quaternion lhs, Quaternion rhs) => IsEqualUsingDot(Dot(lhs, rhs));
        public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);

        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Quaternion quaternion && Equals(quaternion);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format))
            {
                format = "F5";
            }
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return "(" + x.ToString(format, formatProvider) + ", " + y.ToString(format, formatProvider) + ", " + z.ToString(format, formatProvider) + ", " + w.ToString(format, formatProvider) + ")";
        }
    }
}
