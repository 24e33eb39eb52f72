using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     How the depth chart is painted.
    ///
    ///     A band is every full <see cref="Step" /> below the waterline, so the first six metres are
    ///     band zero. Where a point's band differs from the band to its right or above it, a contour
    ///     line is drawn.
    /// </summary>
    internal static class SeaTopoMath
    {
        /// <summary>The contour spacing in metres.</summary>
        internal const float Step = 6f;

        /// <summary>
        ///     The depth from which no more contour lines are drawn.
        /// </summary>
        internal const float Deepest = Step * 15f;

        /// <summary>
        ///     What a point of the chart shows: nothing where it is 0.5 m deep or less, a contour line at a band
        ///     edge above <see cref="Deepest" />, and otherwise a shade by band.
        /// </summary>
        internal static Color32 Paint(float depth, float right, float up)
        {
            if (depth <= 0.5f)
            {
                return new Color32(0, 0, 0, 0);
            }

            int band = Band(depth);
            // A band that differs from its neighbour to the right or above is a rim. Past Deepest,
            // every band is 15 and no lines are drawn.
            bool rim = depth < Deepest && (band != Band(right) || band != Band(up));
            if (rim)
            {
                // A fixed light grey for the contour lines.
                return new Color32(214, 226, 214, 92);
            }

            // Odd bands get 6 more so neighbours alternate, e.g. band 3 gives 10 + 12 + 6 = 28.
            // The Min keeps alpha at 70 at most.
            int shade = 10 + band * 4 + ((band & 1) == 0 ? 0 : 6);
            return new Color32(16, 34, 52, (byte)Mathf.Min(shade, 70));
        }

        /// <summary>Which band a depth falls in, where band zero is the first Step below the waterline.</summary>
        internal static int Band(float depth)
        {
            // Depths of 0.5 m or less give -1, so a dry neighbour next to wet water draws a rim. A
            // depth of 5.9 is band 0 and 6 is band 1.
            return depth <= 0.5f ? -1 : Mathf.Min((int)(depth / Step), 15);
        }
    }
}
