// Tests of SaddleClaimMath: when a mount is grafted with our saddle and when a refusal is explained.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Graft takes five flags and Explain takes four, and each fact pins one pattern of them.
    /// </summary>
    public class SaddleClaimMathTests
    {
        [Fact]
        public void AnotherModsSaddleWithOtherRidersIsNeverGrafted()
        {
            // When the third flag is set, true/true in the first two with the fourth false refuses
            // the graft, while false/false in the first two grafts whatever the last two are.
            Assert.False(SaddleClaimMath.Graft(true, true, true, false, true));
            Assert.True(SaddleClaimMath.Graft(false, false, true, true, true));
            Assert.True(SaddleClaimMath.Graft(false, false, true, false, false));
        }

        [Fact]
        public void WithoutASaddleOnlyTheEnabledOpenGateGrafts()
        {
            // When the third flag is clear, only the first two flags both being true grafts.
            Assert.True(SaddleClaimMath.Graft(true, true, false, false, true));
            Assert.False(SaddleClaimMath.Graft(true, false, false, false, false));
            Assert.False(SaddleClaimMath.Graft(false, true, false, false, false));
        }

        [Fact]
        public void ExplainOnlyForOurSeatAmongOtherRidersAndAForeignItemThatDoesNotFit()
        {
            // Explain is true only when the first two flags are true and the last two are false;
            // flipping any one of them gives false.
            Assert.True(SaddleClaimMath.Explain(true, true, false, false));
            Assert.False(SaddleClaimMath.Explain(false, true, false, false));
            Assert.False(SaddleClaimMath.Explain(true, false, false, false));
            Assert.False(SaddleClaimMath.Explain(true, true, true, false));
            Assert.False(SaddleClaimMath.Explain(true, true, false, true));
        }
    }
}
