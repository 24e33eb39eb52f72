// Tests of SeaTopoMath: the depth chart's bands, contour lines and shades.
using CysaRa.Content;
using UnityEngine;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Band and Paint are checked against exact Color32 values at the shallow, edge and deepest
    /// cases.
    /// </summary>
    public class SeaTopoMathTests
    {
        /// <summary>
        /// Compares each channel separately, so a failing assert names the channel that differs.
        /// </summary>
        private static void Same(Color32 expected, Color32 actual)
        {
            Assert.Equal(expected.r, actual.r);
            Assert.Equal(expected.g, actual.g);
            Assert.Equal(expected.b, actual.b);
            Assert.Equal(expected.a, actual.a);
        }

        [Fact]
        public void BandsAreWholeStepsBelowTheWaterlineAndDryIsMinusOne()
        {
            // 0.5 is dry and gives -1. Bands are 6 deep, so 5.9 is band 0 and 6 is band 1, and 500
            // is capped at band 15.
            Assert.Equal(-1, SeaTopoMath.Band(0.5f));
            Assert.Equal(0, SeaTopoMath.Band(5.9f));
            Assert.Equal(1, SeaTopoMath.Band(6f));
            Assert.Equal(15, SeaTopoMath.Band(500f));
        }

        [Fact]
        public void ShallowIsClearBandEdgesDrawALineAndTheRestIsShadedByBand()
        {
            var line = new Color32(214, 226, 214, 92);
            // Depth 0.4 is clear. A neighbour in another band, including a dry neighbour at 0,
            // draws the line colour. Equal bands get the shade, whose alpha is 10 at band 0, 18 at
            // 13 and 28 at 20.
            Same(new Color32(0, 0, 0, 0), SeaTopoMath.Paint(0.4f, 10f, 10f));
            Same(line, SeaTopoMath.Paint(3f, 7f, 3f));
            Same(line, SeaTopoMath.Paint(3f, 3f, 0f));
            Same(new Color32(16, 34, 52, 10), SeaTopoMath.Paint(3f, 3f, 3f));
            Same(new Color32(16, 34, 52, 28), SeaTopoMath.Paint(20f, 20f, 20f));
            Same(new Color32(16, 34, 52, 18), SeaTopoMath.Paint(13f, 13f, 13f));
        }

        [Fact]
        public void PastTheDeepestNoLinesAreDrawnAndTheShadeIsCapped()
        {
            // At 95 the band edge towards 40 draws no line, and the alpha is capped at 70.
            Same(new Color32(16, 34, 52, 70), SeaTopoMath.Paint(95f, 40f, 40f));
        }
    }
}
