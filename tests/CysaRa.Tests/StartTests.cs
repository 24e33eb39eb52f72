/*
 * Starts the program through HostRun in a temporary game folder, feeds it console input, then
 * checks its output text and the files it leaves. The first test starts twice in one folder, so
 * the second start reads the config the first one wrote. The others get a fresh folder from
 * HostRun.NewFolder, optionally seeded with config text, and clean up with HostRun.Remove. Each
 * run sits in try/finally, so the folder goes even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CysaRa.Tests
{
    // The start as a user runs it: the host does the loader's part and the game's start-up, then reads console lines.
    public class StartTests
    {
        [Fact]
        public void AwakeFinishesWritesItsSettingsAndTheNextStartReadsThemBack()
        {
            // A GUID-named folder under the temp path keeps repeated or parallel runs from sharing
            // a config.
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

                // The edit matches a line ending in a bare newline, so it only takes effect if the
                // first run wrote \n endings. The last check then shows the second start read 3
                // and kept it rather than writing back the default.
                File.WriteAllText(config, text.Replace("Stack size multiplier = 1\n", "Stack size multiplier = 3\n"));
                string second = HostRun.Start(folder, "quit\n");
                Assert.Contains("CysaRa v1.66.1 loaded in", second);
                Assert.Contains("Stack size multiplier = 3\n", File.ReadAllText(config));
            }
            finally
            {
                // The delete is recursive, so everything the runs created is removed, even after a
                // failed assertion.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AWindowOpensFromItsKeyAndEscapeClosesIt()
        {
            // The seeded config turns on the browser with a two-key binding and the importer, each
            // in its own section.
            string folder = HostRun.NewFolder("window",
                "[1 - Quality of Life]\nItem and recipe browser = true\nItem and recipe browser key = B + LeftAlt\n\n" +
                "[6 - World]\nCharacter importer = true\n");
            try
            {
                string output = HostRun.Start(folder, "#press B\n#press LeftAlt + B\n#press Escape\nmp_import\n#press Escape\nquit\n");
                Assert.DoesNotContain("Error while", output);
                // B alone is not the key; Left Alt + B opens the browser, Escape closes it; mp_import opens the import panel.
                string[] windows = output.Split('\n').Where(line => line.StartsWith("[window", StringComparison.Ordinal)).ToArray();
                Assert.Equal(new[]
                {
                    "[window] Item browser", "[window closed] Item browser",
                    "[window] Bring in a character", "[window closed] Bring in a character"
                }, windows);
            }
            finally
            {
                HostRun.Remove(folder);
            }
        }

        [Fact]
        public void TheTestPilotStartsItsWorldFromTheMenuRunsItsSuitesAndQuits()
        {
            string folder = HostRun.NewFolder("pilot");
            try
            {
                // The pilot quits the game when its suites end, in the middle of the wait: the line after it never runs.
                string output = HostRun.Start(folder, "#wait 600\ncysara\n", "-mptest piecedump,walletwrite");
                Assert.DoesNotContain("> cysara", output);
                string[] results = Directory.GetFiles(Path.Combine(folder, "BepInEx", "mptest-results"), "*.jsonl");
                Assert.Single(results);
                string text = File.ReadAllText(results[0]);
                // Checks are matched as exact JSON text, so they depend on the key order suite,
                // check, status and on there being no spaces.
                Assert.Contains("\"suite\":\"run\",\"check\":\"menu\",\"status\":\"PASS\"", text);
                Assert.Contains("\"suite\":\"piecedump\",\"check\":\"roof beam thatch pieces\",\"status\":\"PASS\"", text);
                Assert.Contains("\"suite\":\"walletwrite\",\"check\":\"wallet holds more than the bag before saving\",\"status\":\"PASS\"", text);
                // Besides the named passes, no check in any suite may report FAIL.
                Assert.DoesNotContain("\"status\":\"FAIL\"", text);
            }
            finally
            {
                HostRun.Remove(folder);
            }
        }
    }
}
