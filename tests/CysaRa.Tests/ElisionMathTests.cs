// Tests of ElisionMath: the Italian article fused with "Orda" in names built from a place.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class ElisionMathTests
    {
        [Fact]
        public void OnlyALowercaseABeforeOrdaAsksForARewrite()
        {
            // Needed wants the lowercase form before Orda; all capitals, empty and null all give
            // false.
            Assert.True(ElisionMath.Needed("La Orda del Nord"));
            Assert.False(ElisionMath.Needed("LA ORDA"));
            Assert.False(ElisionMath.Needed(""));
            Assert.False(ElisionMath.Needed(null));
        }

        [Fact]
        public void ArticlesAreFusedKeepingTheirCase()
        {
            // Each article drops its final a for an apostrophe, so della becomes dell' and una
            // becomes un', and a leading capital stays a capital.
            Assert.Equal("L'Orda", ElisionMath.Italian("La Orda"));
            Assert.Equal("Il capo dell'Orda", ElisionMath.Italian("Il capo della Orda"));
            Assert.Equal("Dell'Orda e nell'Orda", ElisionMath.Italian("Della Orda e nella Orda"));
            Assert.Equal("Sull'Orda", ElisionMath.Italian("Sulla Orda"));
            Assert.Equal("Un'Orda", ElisionMath.Italian("Una Orda"));
            Assert.Equal("un'Orda", ElisionMath.Italian("una Orda"));
        }

        [Fact]
        public void WordsThatOnlyEndInAOrOrdaAsAPrefixAreLeftAlone()
        {
            // Only articles are fused, not just any word ending in a, and Ordalia is left alone
            // because Orda must be the whole word.
            Assert.Equal("Casa Orda", ElisionMath.Italian("Casa Orda"));
            Assert.Equal("Mela Orda", ElisionMath.Italian("Mela Orda"));
            Assert.Equal("La Ordalia", ElisionMath.Italian("La Ordalia"));
        }
    }
}
