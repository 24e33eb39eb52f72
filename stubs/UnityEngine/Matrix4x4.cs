// The engine's plain stand-in: Matrix4x4, a column-major 4x4 float matrix (TRS, products, inverse, point and vector transforms).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m01 = column1.x; m02 = column2.x; m03 = column3.x;
            m10 = column0.y; m11 = column1.y; m12 = column2.y; m13 = column3.y;
            m20 = column0.z; m21 = column1.z; m22 = column2.z; m23 = column3.z;
            m30 = column0.w; m31 = column1.w; m32 = column2.w; m33 = column3.w;
        }

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 identity => new Matrix4x4(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 0f, 0f, 1f));

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Vector3 GetPosition() => new Vector3(m03, m13, m23);

        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

        public Quaternion rotation
        {
            get
            {
                Vector3 forward = GetColumn(2);
                Vector3 upwards = GetColumn(1);
                return Quaternion.LookRotation(forward, upwards);
            }
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 result = identity;
            result.m03 = vector.x;
            result.m13 = vector.y;
            result.m23 = vector.z;
            return result;
        }

        public static Matrix4x4 Scale(Vector3 vector)
        {
            Matrix4x4 result = identity;
            result.m00 = vector.x;
            result.m11 = vector.y;
            result.m22 = vector.z;
            return result;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x * 2f;
            float y = q.y * 2f;
            float z = q.z * 2f;
            float xx = q.x * x;
            float yy = q.y * y;
            float zz = q.z * z;
            float xy = q.x * y;
            float xz = q.x * z;
            float yz = q.y * z;
            float wx = q.w * x;
            float wy = q.w * y;
            float wz = q.w * z;
            Matrix4x4 result = identity;
            result.m00 = 1f - (yy + zz);
            result.m10 = xy + wz;
            result.m20 = xz - wy;
            result.m01 = xy - wz;
            result.m11 = 1f - (xx + zz);
            result.m21 = yz + wx;
            result.m02 = xz + wy;
            result.m12 = yz - wx;
            result.m22 = 1f - (xx + yy);
            return result;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

        public static Matrix4x4 LookAt(Vector3 from, Vector3 to, Vector3 up) => TRS(from, Quaternion.LookRotation(to - from, up), Vector3.one);

        public float determinant
        {
            get
            {
                double[,] values = ToArray(this);
                return (float)Determinant(values, 4);
            }
        }

        public Matrix4x4 inverse => Inverse(this);

        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            double[,] a = ToArray(m);
            double[,] inverse = new double[4, 4];
            for (int i = 0; i < 4; i++)
            {
                inverse[i, i] = 1.0;
            }
            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column]))
                    {
                        pivot = row;
                    }
                }
                if (Math.Abs(a[pivot, column]) < 1e-12)
                {
                    return zero;
                }
                if (pivot != column)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        (a[pivot, k], a[column, k]) = (a[column, k], a[pivot, k]);
                        (inverse[pivot, k], inverse[column, k]) = (inverse[column, k], inverse[pivot, k]);
                    }
                }
                double divisor = a[column, column];
                for (int k = 0; k < 4; k++)
                {
                    a[column, k] /= divisor;
                    inverse[column, k] /= divisor;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == column)
                    {
                        continue;
                    }
                    double factor = a[row, column];
                    for (int k = 0; k < 4; k++)
                    {
                        a[row, k] -= factor * a[column, k];
                        inverse[row, k] -= factor * inverse[column, k];
                    }
                }
            }
            var result = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    result[row, column] = (float)inverse[row, column];
                }
            }
            return result;
        }

        private static double[,] ToArray(Matrix4x4 m)
        {
            var values = new double[4, 4];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    values[row, column] = m[row, column];
                }
            }
            return values;
        }

        private static double Determinant(double[,] values, int size)
        {
            if (size == 1)
            {
                return values[0, 0];
            }
            double result = 0;
            for (int column = 0; column < size; column++)
            {
                var minor = new double[size - 1, size - 1];
                for (int row = 1; row < size; row++)
                {
                    int target = 0;
                    for (int k = 0; k < size; k++)
                    {
                        if (k == column)
                        {
                            continue;
                        }
                        minor[row - 1, target++] = values[row, k];
                    }
                }
                result += (column % 2 == 0 ? 1 : -1) * values[0, column] * Determinant(minor, size - 1);
            }
            return result;
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var result = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += lhs[row, k] * rhs[k, column];
                    }
                    result[row, column] = sum;
                }
            }
            return result;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
        {
            return new Vector4(
                lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
                lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
                lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
                lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
        }

        /// <summary>
        /// Unlike Unity, where == compares the four columns with Vector4's ==, which counts columns
        /// as equal when their difference has a very small squared length, this stub's == and !=
        /// use the exact element-by-element Equals. Matrices that differ only by float rounding,
        /// such as a product and its inverse compared with identity, are therefore unequal here.
        /// </summary>
        public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs) => lhs.Equals(rhs);
        public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) => !lhs.Equals(rhs);

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (this[i] != other[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 matrix && Equals(matrix);
        public override int GetHashCode() => GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format))
            {
                format = "F5";
            }
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            var text = new System.Text.StringBuilder();
            for (int row = 0; row < 4; row++)
            {
                text.Append(this[row, 0].ToString(format, formatProvider)).Append('\t')
                    .Append(this[row, 1].ToString(format, formatProvider)).Append('\t')
                    .Append(this[row, 2].ToString(format, formatProvider)).Append('\t')
                    .Append(this[row, 3].ToString(format, formatProvider)).Append('\n');
            }
            return text.ToString();
        }
    }
}
