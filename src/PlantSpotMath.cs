using System;

namespace CysaRa.Content
{
    /// <summary>
    /// Where plants want to stand, kept free of the game's types.
    /// </summary>
    internal static class PlantSpotMath
    {
        /// <summary>
        /// Fills <paramref name="xs"/> and <paramref name="zs"/> with the offsets from the middle
        /// within <paramref name="reach"/> at <paramref name="step"/>, nearest first, and counts them.
        /// </summary>
        internal static int Pattern(float reach, float step, float[] xs, float[] zs)
        {
            if (xs == null || zs == null || step <= 0f || reach < 0f)
            {
                return 0;
            }
            // The shorter of the two decides how many fit, and the guard is what keeps the loop
            // below from writing outside them.
            int cap = Math.Min(xs.Length, zs.Length);
            // The small nudge keeps a reach that is an exact multiple of the step, such as 2 at
            // 0.5, from flooring to one ring too few through rounding.
            int n = (int)Math.Floor(reach / step + 0.0001f);
            // The same nudge on the circle keeps points lying exactly on its edge inside it.
            float circle = reach * reach + 0.0001f;
            int count = 0;
            for (int i = -n; i <= n; i++)
            {
                for (int k = -n; k <= n; k++)
                {
                    float x = i * step;
                    float z = k * step;
                    if (x * x + z * z > circle)
                    {
                        continue;
                    }
                    // The grid is walked a row at a time, so each point is inserted in order of
                    // its distance from the middle.
                    float d = x * x + z * z;
                    if (count >= cap)
                    {
                        // Once the arrays are full, a point nearer than the farthest kept takes its
                        // place; the others are dropped rather than written past their end.
                        if (cap == 0 || xs[cap - 1] * xs[cap - 1] + zs[cap - 1] * zs[cap - 1] <= d)
                        {
                            continue;
                        }
                        count--;
                    }
                    int at = count;
                    // An insertion sort on squared distance; equal distances keep the order they
                    // were walked in, so the middle point, at zero, always comes first.
                    while (at > 0 && xs[at - 1] * xs[at - 1] + zs[at - 1] * zs[at - 1] > d)
                    {
                        xs[at] = xs[at - 1];
                        zs[at] = zs[at - 1];
                        at--;
                    }
                    xs[at] = x;
                    zs[at] = z;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The point on a circle's edge nearest another point.
        /// </summary>
        internal static void Nearest(float cx, float cz, float radius, float px, float pz,
            out float x, out float z)
        {
            float dx = px - cx;
            float dz = pz - cz;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            // A point on the middle has no direction, and dividing by its length of zero would
            // give NaN.
            if (length < 0.0001f)
            {
                // Standing on the middle itself, so any way out will do.
                dx = 1f;
                dz = 0f;
                length = 1f;
            }
            x = cx + dx / length * radius;
            z = cz + dz / length * radius;
        }

        /// <summary>
        /// Where two circles cross. Returns how many answers there are.
        /// </summary>
        /// <remarks>
        /// They only cross when neither is inside the other and they are not too far apart; when
        /// they do not cross at all that reads as zero.
        /// </remarks>
        internal static int Cross(float ax, float az, float ar, float bx, float bz, float br,
            out float x1, out float z1, out float x2, out float z2)
        {
            x1 = z1 = x2 = z2 = 0f;
            float dx = bx - ax;
            float dz = bz - az;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Zero apart means the circles share a middle, which has no single crossing; the other
            // two tests catch circles too far apart or one inside the other.
            if (d < 0.0001f || d > ar + br || d < Math.Abs(ar - br))
            {
                return 0;
            }
            // How far along the line from the first out to the second the middle of the two points
            // sits, then how far out from that they are.
            float along = (ar * ar - br * br + d * d) / (2 * d);
            // Clamped at zero so rounding on circles that only just touch cannot take the root of
            // a small negative number.
            float height = (float)Math.Sqrt(Math.Max(0, ar * ar - along * along));
            float mx = ax + dx * along / d;
            float mz = az + dz * along / d;
            // The two answers sit either side of the line between the middles; when the circles
            // only just touch, both come out the same point.
            x1 = mx + height * dz / d;
            z1 = mz - height * dx / d;
            x2 = mx - height * dz / d;
            z2 = mz + height * dx / d;
            return 2;
        }

        /// <summary>
        /// The closest two plants of these bodies may sit, whichever way round they are measured.
        /// </summary>
        internal static float Apart(float mine, float myBody, float theirs, float theirBody)
        {
            // Both plants' radii are counted against the other's body, and the larger sum wins, so
            // the spacing holds from either side.
            return Math.Max(mine + theirBody, theirs + myBody);
        }

        /// <summary>
        /// How far along the direction being faced an offset lies, and how far off to the side it
        /// is, both in metres.
        /// </summary>
        internal static void Split(float dx, float dz, float fx, float fz,
            out float ahead, out float right)
        {
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            if (length < 0.0001f)
            {
                // Nothing is known of the direction faced, so straight along z is taken.
                fx = 0f;
                fz = 1f;
                length = 1f;
            }
            fx /= length;
            fz /= length;
            ahead = dx * fx + dz * fz;
            // Positive right is the side reached turning clockwise from the facing when seen from
            // above; for facing (0, 1), an offset of (1, 0) is 1 to the right.
            right = dx * fz - dz * fx;
        }

        /// <summary>
        /// A horizontal offset cut back to <paramref name="most"/> metres if it runs past that, and
        /// left alone otherwise. Zero offsets are left alone.
        /// </summary>
        internal static void Limit(ref float x, ref float z, float most)
        {
            float length = (float)Math.Sqrt(x * x + z * z);
            // The second test keeps a zero-length offset from a division by zero when most is
            // negative.
            if (length > most && length > 0.0001f)
            {
                x = x / length * most;
                z = z / length * most;
            }
        }

        /// <summary>
        /// Pulls a value onto the nearest multiple of a step, leaving it alone for no step.
        /// </summary>
        internal static float Round(float value, float step)
        {
            // Math.Round rounds halves to even, so 0.25 at step 0.5 becomes 0, not 0.5.
            return step <= 0f ? value : (float)Math.Round(value / step) * step;
        }
    }
}
