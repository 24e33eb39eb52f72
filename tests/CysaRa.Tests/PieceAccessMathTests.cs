// Tests of PieceAccessMath: who may open, take down or change a chest or container vehicle under each access mode.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class PieceAccessMathTests
    {
        private const long Builder = 11L;
        private const long Other = 22L;

        [Fact]
        public void ModesCycleWithoutUnsetAndReadFromTheirWords()
        {
            // Next steps through the modes and wraps from Public back to Private; Unset and
            // unknown numbers restart at Private.
            Assert.Equal(PieceAccessMath.Party, PieceAccessMath.Next(PieceAccessMath.Private));
            Assert.Equal(PieceAccessMath.Private, PieceAccessMath.Next(PieceAccessMath.Public));
            Assert.Equal(PieceAccessMath.Private, PieceAccessMath.Next(PieceAccessMath.Unset));
            Assert.Equal(PieceAccessMath.Private, PieceAccessMath.Next(42));
            // ModeOf ignores case and reads the words; unknown words and null fall back to
            // Private.
            Assert.Equal(PieceAccessMath.PartyGuild, PieceAccessMath.ModeOf("party AND guild"));
            Assert.Equal(PieceAccessMath.Public, PieceAccessMath.ModeOf("Public"));
            Assert.Equal(PieceAccessMath.Private, PieceAccessMath.ModeOf("everyone"));
            Assert.Equal(PieceAccessMath.Private, PieceAccessMath.ModeOf(null));
        }

        [Fact]
        public void APiecesOwnSettingWinsElseTheDefaultWhenAskedElseNothing()
        {
            // A piece's own mode wins; Unset takes the default only when the flag asks for it, and
            // an unknown mode with default 0 stays Unset.
            Assert.Equal(PieceAccessMath.Guild, PieceAccessMath.Effective(PieceAccessMath.Guild, true, PieceAccessMath.Public));
            Assert.Equal(PieceAccessMath.Public, PieceAccessMath.Effective(PieceAccessMath.Unset, true, PieceAccessMath.Public));
            Assert.Equal(PieceAccessMath.Unset, PieceAccessMath.Effective(PieceAccessMath.Unset, false, PieceAccessMath.Public));
            Assert.Equal(PieceAccessMath.Unset, PieceAccessMath.Effective(9, true, 0));
            // PartyGuild asks for both a party and a guild lookup, while Guild and Party each ask
            // only for their own.
            Assert.True(PieceAccessMath.NeedsParty(PieceAccessMath.PartyGuild) && PieceAccessMath.NeedsGuild(PieceAccessMath.PartyGuild));
            Assert.False(PieceAccessMath.NeedsParty(PieceAccessMath.Guild));
            Assert.False(PieceAccessMath.NeedsGuild(PieceAccessMath.Party));
        }

        [Fact]
        public void UseFollowsTheModeWithBuilderAndAdminsAlwaysIn()
        {
            // The arguments are mode, builder, user, admin flag, party answer and guild answer,
            // each answer being No, Yes or Unknown.
            int no = PieceAccessMath.No;
            int yes = PieceAccessMath.Yes;
            int unknown = PieceAccessMath.Unknown;
            // A piece with builder 0, an Unset or Public piece, the builder and an admin get in
            // whatever the party and guild answers are.
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Private, 0L, Other, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Unset, Builder, Other, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Public, Builder, Other, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Private, Builder, Builder, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Private, Builder, Other, true, no, no));
            // Private shuts out everyone else even with both answers Yes, and Party shuts out user
            // 0.
            Assert.Equal(no, PieceAccessMath.Use(PieceAccessMath.Private, Builder, Other, false, yes, yes));
            Assert.Equal(no, PieceAccessMath.Use(PieceAccessMath.Party, Builder, 0L, false, yes, yes));
            // Party follows only the party answer and Guild only the guild answer, and an Unknown
            // guild answer stays Unknown.
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.Party, Builder, Other, false, yes, no));
            Assert.Equal(no, PieceAccessMath.Use(PieceAccessMath.Guild, Builder, Other, false, yes, no));
            Assert.Equal(unknown, PieceAccessMath.Use(PieceAccessMath.Guild, Builder, Other, false, yes, unknown));
            // PartyGuild lets in a guild member without a party; an Unknown guild answer stays
            // Unknown, and two No answers refuse.
            Assert.Equal(yes, PieceAccessMath.Use(PieceAccessMath.PartyGuild, Builder, Other, false, no, yes));
            Assert.Equal(unknown, PieceAccessMath.Use(PieceAccessMath.PartyGuild, Builder, Other, false, no, unknown));
            Assert.Equal(no, PieceAccessMath.Use(PieceAccessMath.PartyGuild, Builder, Other, false, no, no));
        }

        [Fact]
        public void APublicPieceIsTakenDownOnlyByItsBuilderOrAnAdmin()
        {
            int no = PieceAccessMath.No;
            int yes = PieceAccessMath.Yes;
            // A Public piece can be used by anyone but taken down only by its builder or an admin,
            // a piece with builder 0 by anyone, and a Party piece follows the party answer.
            Assert.Equal(no, PieceAccessMath.Remove(PieceAccessMath.Public, Builder, Other, false, yes, yes));
            Assert.Equal(yes, PieceAccessMath.Remove(PieceAccessMath.Public, Builder, Builder, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Remove(PieceAccessMath.Public, Builder, Other, true, no, no));
            Assert.Equal(yes, PieceAccessMath.Remove(PieceAccessMath.Public, 0L, Other, false, no, no));
            Assert.Equal(yes, PieceAccessMath.Remove(PieceAccessMath.Party, Builder, Other, false, yes, no));

            // Only the builder or an admin may change the mode; with builder 0 and user 0 the
            // change is refused.
            Assert.True(PieceAccessMath.MayChange(Builder, Builder, false));
            Assert.True(PieceAccessMath.MayChange(Builder, Other, true));
            Assert.False(PieceAccessMath.MayChange(Builder, Other, false));
            Assert.False(PieceAccessMath.MayChange(0L, 0L, false));
        }
    }
}
