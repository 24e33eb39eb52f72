// Tests of BossGates: boss names and numbers read from config text.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class BossGatesTests
    {
        [Fact]
        public void ANameAndNumberPairReadsWithOrWithoutASpaceAfterTheColon()
        {
            var numbers = BossGates.Numbers("Eikthyr:2, The Elder: 3, Moder 4");
            Assert.Equal(2f, numbers["Eikthyr"]);
            Assert.Equal(3f, numbers["The Elder"]);
            Assert.Equal(4f, numbers["Moder"]);
            Assert.Equal(3, numbers.Count);
        }
    }
}
