// Tests of UnderwaterCull's LOD bands: the last band is widened to the reach, never narrowed.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class UnderwaterLodTests
    {
        [Fact]
        public void AnObjectThatAlreadyCullsFartherKeepsItsReach()
        {
            float[] set = UnderwaterCull.Heights(new[] { 0.5f, 0.1f, 0.01f }, 0.03f);
            Assert.Equal(0.01f, set[2], 4);
            Assert.Equal(0.1f, set[1], 4);

            float[] widened = UnderwaterCull.Heights(new[] { 0.5f, 0.1f, 0.05f }, 0.03f);
            Assert.Equal(0.03f, widened[2], 4);
        }
    }
}
