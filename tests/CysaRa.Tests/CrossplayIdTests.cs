/*
 * Tests of CrossplayIds, which match a player against admin or ban lists whatever ID form an entry
 * was copied in, and which read and display platform IDs.
 */
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    // Admin and ban lists name a player in any of the forms a server owner may have copied.
    public class CrossplayIdTests
    {
        [Fact]
        public void AListedPlayerIsFoundInEveryFormAndBlankEntriesMatchNobody()
        {
            // A bare number matches the same number with a Steam_ prefix, and a padded playfab_
            // entry matches a bare PlayFab ID.
            Assert.True(CrossplayIds.Listed(new[] { "76561198000000001" }, "Steam_76561198000000001", null));
            Assert.True(CrossplayIds.Listed(new[] { " playfab_ABC123 " }, "", "ABC123"));
            Assert.False(CrossplayIds.Listed(new[] { "76561198000000002" }, "Steam_76561198000000001", null));
            // Empty, whitespace and null entries match nothing, even against empty IDs.
            Assert.False(CrossplayIds.Listed(new[] { "", "  ", null }, "", ""));
        }

        [Fact]
        public void ShortHeadsReadAsTheirPlatformAndConsoleIdsAreShownScrambled()
        {
            string platform, user;
            Assert.True(CrossplayIds.TryParse("X_42", out platform, out user));
            Assert.Equal("Xbox", platform);
            Assert.Equal("42", user);
            Assert.False(CrossplayIds.TryParse("V_", out platform, out user));
            // Console numbers are shown multiplied by Scramble with unchecked ulong arithmetic, so
            // the product wraps instead of throwing; a non-numeric user keeps the full platform
            // name.
            Assert.Equal("X_" + unchecked(42UL * CrossplayIds.Scramble), CrossplayIds.Shown("Xbox", "42"));
            Assert.Equal("V_42", CrossplayIds.Shown("Steam", "42"));
            Assert.Equal("Xbox_abc", CrossplayIds.Shown("Xbox", "abc"));
        }
    }
}
