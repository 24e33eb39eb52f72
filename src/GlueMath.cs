/*
 * Plain-float pose math and the limits used by Glue. Finite, Unit and Paced check incoming values.
 * Same treats two poses as equal within 0.05 m and 2 degrees. Offset expresses a pose in a frame's
 * local space, and Apply maps it back.
 */
using System;

namespace CysaRa.Content
{
    internal static class GlueMath
    {
        internal const float PlaceSlack = 0.05f;

        internal const float TurnSlack = 2.0f;

        internal const float ReachDefault = 32f;

        internal const float ReachLeast = 4f;

        internal const float ReachMost = 64f;

        /// <summary>
        /// Glue refuses any move whose old or new height is above this value.
        /// </summary>
        internal const float Highest = 3000f;

        internal const float Gap = 0.5f;

        internal static bool Finite(params float[] values)
        {
            if (values == null) { return false; }
            foreach (float value in values)
            {
                // Besides NaN and infinity, any magnitude above one million is rejected.
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1e6f) { return false; }
            }
            return true;
        }

        internal static float Reach(float wanted)
        {
            // NaN or infinity falls back to the default of 32, and anything else is clamped to
            // 4..64.
            if (float.IsNaN(wanted) || float.IsInfinity(wanted)) { return ReachDefault; }
            return Math.Max(ReachLeast, Math.Min(ReachMost, wanted));
        }

        internal static float Distance(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx;
            float dy = ay - by;
            float dz = az - bz;
            return (float)System.Math.Sqrt((double)(dx * dx + dy * dy + dz * dz));
        }

        internal static float Angle(float ax, float ay, float az, float aw, float bx, float by, float bz, float bw)
        {
            float alen = (float)System.Math.Sqrt((double)(ax * ax + ay * ay + az * az + aw * aw));
            float blen = (float)System.Math.Sqrt((double)(bx * bx + by * by + bz * bz + bw * bw));
            // A near-zero quaternion returns 180, so Same fails for it.
            if (alen < 1e-6f || blen < 1e-6f) { return 180f; }
            // The absolute dot product treats q and -q as the same rotation. For identity against
            // a 90 degree turn about y, (0, 0.7071, 0, 0.7071), the dot is 0.7071, acos gives 45
            // degrees and doubling gives 90.
            float dot = Math.Abs((ax * bx + ay * by + az * bz + aw * bw) / (alen * blen));
            dot = Math.Min(1f, dot);
            return (float)(2.0 * System.Math.Acos((double)dot) * 180.0 / 3.141592653589793);
        }

        internal static bool Same(float ax, float ay, float az, float aqx, float aqy, float aqz, float aqw, float bx, float by, float bz, float bqx, float bqy, float bqz, float bqw)
        {
            return Distance(ax, ay, az, bx, by, bz) <= PlaceSlack
                && Angle(aqx, aqy, aqz, aqw, bqx, bqy, bqz, bqw) <= TurnSlack;
        }

        internal static bool Unit(float x, float y, float z, float w)
        {
            // len is the squared length, so 0.98..1.02 accepts lengths of roughly 0.99 to 1.01.
            float len = x * x + y * y + z * z + w * w;
            return Finite(x, y, z, w) && len > 0.98f && len < 1.02f;
        }

        internal static bool Paced(float now, float last, float gap)
        {
            return now - last >= gap || now < last;
        }

        internal static void Multiply(float ax, float ay, float az, float aw, float bx, float by, float bz, float bw, out float x, out float y, out float z, out float w)
        {
            // Hamilton product a times b, which applies b first and then a.
            x = aw * bx + ax * bw + ay * bz - az * by;
            y = aw * by - ax * bz + ay * bw + az * bx;
            z = aw * bz + ax * by - ay * bx + az * bw;
            w = aw * bw - ax * bx - ay * by - az * bz;
        }

        internal static void Rotate(float qx, float qy, float qz, float qw, float vx, float vy, float vz, out float x, out float y, out float z)
        {
            // Uses v + w·t + q×t with t = 2(q×v), which is only a true rotation for a unit q.
            float tx = 2f * (qy * vz - qz * vy);
            float ty = 2f * (qz * vx - qx * vz);
            float tz = 2f * (qx * vy - qy * vx);
            x = vx + qw * tx + (qy * tz - qz * ty);
            y = vy + qw * ty + (qz * tx - qx * tz);
            z = vz + qw * tz + (qx * ty - qy * tx);
        }

        internal static void Offset(float fx, float fy, float fz, float fqx, float fqy, float fqz, float fqw,
            float px, float py, float pz, float qx, float qy, float qz, float qw,
            out float ox, out float oy, out float oz, out float oqx, out float oqy, out float oqz, out float oqw)
        {
            // Negating x, y and z gives the conjugate, the inverse of a unit quaternion: the local
            // offset is inverse(f)·(p − f) and the local rotation is inverse(f)·q.
            Rotate(-fqx, -fqy, -fqz, fqw, px - fx, py - fy, pz - fz, out ox, out oy, out oz);
            Multiply(-fqx, -fqy, -fqz, fqw, qx, qy, qz, qw, out oqx, out oqy, out oqz, out oqw);
        }

        internal static void Apply(float fx, float fy, float fz, float fqx, float fqy, float fqz, float fqw,
            float ox, float oy, float oz, float oqx, float oqy, float oqz, float oqw,
            out float px, out float py, out float pz, out float qx, out float qy, out float qz, out float qw)
        {
            float rx, ry, rz;
            // Undoes Offset: p = f + f·o and q = f·o, so a round trip with a unit frame returns
            // the original pose up to float error.
            Rotate(fqx, fqy, fqz, fqw, ox, oy, oz, out rx, out ry, out rz);
            px = fx + rx;
            py = fy + ry;
            pz = fz + rz;
            Multiply(fqx, fqy, fqz, fqw, oqx, oqy, oqz, oqw, out qx, out qy, out qz, out qw);
        }
    }
}
