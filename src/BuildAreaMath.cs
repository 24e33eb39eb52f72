/*
 * Works out how a grid of build cells spreads out from a placed piece. Orient decides which of the
 * piece's right and forward axes carries the width and which the length, and the sign of each.
 * Offset turns a cell index into signed steps along those two axes, filling one row of width cells
 * before the next. Total is the cell count.
 */
using System;

namespace CysaRa.Content
{
    // Which way a build area's width and length run out from where it was set down, taken from the piece's own axes
    // and the way the builder is looking.
    internal static class BuildAreaMath
    {
        private const float Sideways = 0.05f;

        internal struct Axes
        {
            public bool Swap;
            public int AcrossSign;
            public int AlongSign;
        }

        internal static Axes Orient(float rightX, float rightZ, float forwardX, float forwardZ,
            float lookX, float lookZ, bool hasAcross, bool hasAlong, bool left)
        {
            float lookLength = (float)Math.Sqrt(lookX * lookX + lookZ * lookZ);
            if (lookLength < 0.0001f)
            {
                // A look with no length on the ground plane is treated as looking along +Z.
                lookX = 0f;
                lookZ = 1f;
                lookLength = 1f;
            }
            lookX /= lookLength;
            lookZ /= lookLength;
            // The direction square to the look, to the left or to the right.
            float steadyX = left ? -lookZ : lookZ;
            float steadyZ = left ? lookX : -lookX;
            // Swap only when both sizes are in use and the piece's forward axis lines up more
            // closely than its right axis with the sideways direction.
            bool swap = hasAcross && hasAlong
                && Math.Abs(Dot(forwardX, forwardZ, steadyX, steadyZ)) > Math.Abs(Dot(rightX, rightZ, steadyX, steadyZ)) + 0.001f;
            float acrossX = swap ? forwardX : rightX; // the direction counted across, whichever of the two is for it
            float acrossZ = swap ? forwardZ : rightZ;
            float alongX = swap ? rightX : forwardX;
            float alongZ = swap ? rightZ : forwardZ;
            Axes axes = new Axes
            {
                Swap = swap,
                AcrossSign = Sign(acrossX, acrossZ, steadyX, steadyZ, lookX, lookZ),
                AlongSign = Sign(alongX, alongZ, lookX, lookZ, steadyX, steadyZ)
            };
            return axes;
        }

        internal static void Offset(int index, int width, Axes axes, out int across, out int along)
        {
            if (width < 1)
            {
                width = 1;
            }
            // Fills row by row: with width 3, index 7 gives across 1 and along 2, each multiplied
            // by its sign.
            across = index % width * axes.AcrossSign;
            along = index / width * axes.AlongSign;
        }

        internal static int Total(int width, int length)
        {
            return Math.Max(1, width) * Math.Max(1, length);
        }

        /// <summary>
        /// Takes its sign from the first direction, unless the axis is within 0.05 of square to it;
        /// then the second direction decides. An axis with no length returns 1.
        /// </summary>
        private static int Sign(float x, float z, float firstX, float firstZ, float thenX, float thenZ)
        {
            float length = (float)Math.Sqrt(x * x + z * z);
            if (length < 0.0001f)
            {
                return 1;
            }
            float first = Dot(x, z, firstX, firstZ) / length;
            if (Math.Abs(first) > Sideways)
            {
                return first > 0f ? 1 : -1;
            }
            return Dot(x, z, thenX, thenZ) >= 0f ? 1 : -1;
        }

        private static float Dot(float ax, float az, float bx, float bz)
        {
            return ax * bx + az * bz;
        }
    }
}
