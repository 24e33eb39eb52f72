using Xunit;

namespace CysaRa.Tests
{
    // What the world keeps and runs, tried from the start as a player does: sieges answer with the world's event system,
    // the upgrade tree opens from its key, and a guild is saved with the world and read back by the next start.
    public class WorldTests
    {
        private const string Settings = "[0 - Features]\nUpgraded sieges = true\n[6 - World]\nGuilds = true\nUpgrade tree = true\n";

        [Fact]
        public void SiegesAnswerTheTreeOpensAndAGuildIsListedInTheNextStart()
        {
            string folder = HostRun.NewFolder("world", Settings);
            try
            {
                string first = HostRun.Start(folder, "sieges status\nsieges reload\nguild create Wolves\n#press LeftAlt + U\n#wait 1\nquit\n");
                Assert.Contains("No siege is on.", first);
                Assert.Contains("Next chance of a siege in", first);
                Assert.Contains("The siege book is read again.", first);
                Assert.DoesNotContain("Sieges are switched off.", first);
                Assert.Contains("You founded the guild Wolves.", first);
                Assert.DoesNotContain("could not save", first);
                Assert.DoesNotContain("The upgrade tree tripped up", first);

                string second = HostRun.Start(folder, "guild list\nquit\n");
                Assert.Contains("Wolves: 1 of", second);
            }
            finally
            {
                HostRun.Remove(folder);
            }
        }
    }
}
