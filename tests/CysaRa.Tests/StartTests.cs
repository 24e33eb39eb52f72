using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CysaRa.Tests
{
    // The start as a user runs it: the host does the loader's part and the game's start-up, then reads console lines.
    public class StartTests
    {
        [Fact]
        public void AwakeFinishesWritesItsSettingsAndTheNextStartReadsThemBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cysara-start-" + Guid.NewGuid().ToString("N"));
            try
            {
                string first = HostRun.Start(folder, "cysara\nquit\n");
                Assert.Contains("Loading [CysaRa 1.66.1]", first);
                Assert.Contains("CysaRa v1.66.1 loaded in", first);
                Assert.DoesNotContain("Error while", first);
                // Every patch class finds its game method, and every method it binds to by signature.
                Assert.DoesNotContain("could not patch the game", first);
                Assert.DoesNotContain("Cannot bind to the target method", first);
                Assert.Contains("> cysara", first);

                string config = Path.Combine(folder, "BepInEx", "config", "cysara.cfg");
                Assert.True(File.Exists(config));
                string text = File.ReadAllText(config);
                Assert.Contains("[1 - Quality of Life]", text);
                Assert.Contains("Stack size multiplier = 1", text);

                File.WriteAllText(config, text.Replace("Stack size multiplier = 1\n", "Stack size multiplier = 3\n"));
                string second = HostRun.Start(folder, "quit\n");
                Assert.Contains("CysaRa v1.66.1 loaded in", second);
                Assert.Contains("Stack size multiplier = 3\n", File.ReadAllText(config));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
