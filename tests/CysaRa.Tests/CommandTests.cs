// The console commands CysaRa registers, run at the host as a user types them: their answers, the files and state they change.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// All tests share one host run through the Session fixture. A test can therefore see state
    /// left by lines another test reads, and the order of Lines is built around that.
    /// </summary>
    public class CommandTests : IClassFixture<CommandTests.Session>
    {
        // One start runs every line below, in this order; each test reads the answers it needs.
        private static readonly string[] Lines =
        {
            "cysara", "cysara report", "cysara fishing",
            "cysara kraken hitboxes", "cysara kraken hitboxes",
            "cysara water clear 900", "cysara water clear abc",
            "cysara map", "cysara map all on", "cysara map", "cysara map all off",
            "cysara pregen", "cysara hallow", "cysara recovery", "cysara gravejarl", "cysara tameskills",
            "mp_import status", "mp_import undo", "mp_import x",
            "mp_itemsafe", "mp_itemsafe chest", "mp_itemsafe all",
            "realms", "realms found", "season", "sieges", "servercharacter",
            "ringtutorial skip", "ringtutorial", "ringtutorial", "ringtutorial skip", "mp_ring x", "mp_ring 5",
            "runehandtutorial", "runehandtutorial next", "runehandtutorial back", "runehandtutorial stop", "runehandtutorial stop",
            "guild", "guild list", "guild create Wolves", "guild foo",
            "voice", "voice mute Bob", "voice mutes", "voice unmute Bob", "voice mutes",
            "voice volume Bob 0.5", "voice volume", "voice volume Bob 9", "voice volume Bob", "voice stats", "voice devices",
            "voice mute Carl",
            "blueprint", "blueprint list", "blueprint save", "blueprint clear", "blueprint cancel",
            "mining", "mining foo",
            "mp_altar_reset", "mp_dragon foo", "mp_underwater_scene clear",
            "where", "tp me 100 200", "where",
            "tp Nobody me", "tp me Nobody",
            "settime noon", "weather Rain", "weather reset", "weather Foo", "kill 5", "kill", "broadcast Hello all",
            "alias hi broadcast hi", "alias", "hi", "unalias hi", "alias", "unalias hi", "alias tp x",
            "quit"
        };

        // Features the commands need, switched on before the start; the rest keep their defaults (off).
        private const string Settings =
            "[0 - Features]\n" +
            "Contraptions = true\n" +
            "Lantern Ring = true\n" +
            "Dvergr rune devices = true\n" +
            "Wild dragons = true\n" +
            "Underwater world = true\n\n" +
            "[3 - Building]\n" +
            "Blueprints = true\n" +
            "Grab and glue = true\n\n" +
            "[6 - World]\n" +
            "Proximity voice = true\n";

        /// <summary>
        /// Creates a fresh folder with a settings file and starts the host once, with every line as
        /// typed input. It then splits the console output into line and answer pairs, and Dispose
        /// removes the folder.
        /// </summary>
        public sealed class Session : IDisposable
        {
            /// <summary>
            /// A new Guid per run keeps this folder apart from any other run's.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "cysara-commands-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// The whole console output, kept so failure messages can show it.
            /// </summary>
            public readonly string Output;
            /// <summary>
            /// A list rather than a dictionary, because the same line is typed more than once and
            /// each answer must keep its place.
            /// </summary>
            private readonly List<KeyValuePair<string, string>> answers = new List<KeyValuePair<string, string>>();

            public Session()
            {
                // The settings file is written to BepInEx/config/cysara.cfg under the folder
                // before the host starts.
                string config = Path.Combine(Folder, "BepInEx", "config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, "cysara.cfg"), Settings);
                // Newlines join the lines, with one more at the end, so the last line, quit, is
                // also complete.
                Output = HostRun.Start(Folder, string.Join("\n", Lines) + "\n");

                // The console echoes each line as "[console] > line"; what follows up to the next echo is its answer.
                string command = null;
                var answer = new List<string>();
                foreach (string line in Output.Split('\n'))
                {
                    if (line.StartsWith("[console] > ", StringComparison.Ordinal))
                    {
                        // When a new echo appears, the answer gathered for the previous line is
                        // stored first.
                        if (command != null) answers.Add(new KeyValuePair<string, string>(command, string.Join("\n", answer)));
                        command = line.Substring("[console] > ".Length).TrimEnd('\r');
                        answer.Clear();
                    }
                    else if (command != null && line.StartsWith("[", StringComparison.Ordinal) && !line.StartsWith("[Info", StringComparison.Ordinal))
                    {
                        // Only lines starting with "[" and not with "[Info" count as answer text.
                        // Output before the first echo is ignored because command is still null.
                        answer.Add(line.TrimEnd('\r'));
                    }
                }
                // The last line's answer has no echo after it, so it is stored here.
                if (command != null) answers.Add(new KeyValuePair<string, string>(command, string.Join("\n", answer)));
            }

            // The answer to the given line, the n-th time (from 0) it was typed.
            public string Answer(string command, int time = 0)
            {
                // Collects, in order, every answer recorded for exactly this line. If there are
                // fewer than asked for, the test fails and prints the full output.
                var found = answers.Where(pair => pair.Key == command).Select(pair => pair.Value).ToList();
                Assert.True(found.Count > time, "no answer to '" + command + "' in:\n" + Output);
                return found[time];
            }

            public void Dispose()
            {
                // Deletes recursively, taking the settings file, the report and anything else the
                // host wrote there.
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
        }

        private readonly Session session;

        /// <summary>
        /// xUnit hands every test the same Session instance, so the host is started only once.
        /// </summary>
        public CommandTests(Session session)
        {
            this.session = session;
        }

        // An answer a user can read: there is one, and no line of it is a bare translation key or an unfilled game token.
        private string English(string command, int time = 0)
        {
            string answer = session.Answer(command, time);
            Assert.False(string.IsNullOrWhiteSpace(answer), "'" + command + "' gave no answer");
            foreach (string line in answer.Split('\n'))
            {
                // Text after the first "]" drops the log prefix. A line with no "]" keeps all its
                // text, since IndexOf returns -1.
                string text = line.Substring(line.IndexOf(']') + 1).Trim();
                // A key looks like lowercase words joined by underscores, such as "a_b". A single
                // word with no underscore passes.
                Assert.False(Regex.IsMatch(text, @"^[a-z0-9]+(_[a-z0-9]+)+$"), "'" + command + "' answered a key: " + text);
                // "[mp_" and "$mp_" mark game tokens left unfilled.
                Assert.DoesNotContain("[mp_", text);
                Assert.DoesNotContain("$mp_", text);
            }
            return answer;
        }

        [Fact]
        public void CysaraWritesTheReportFileAndSubcommandsAnswerTheirStateAndUsage()
        {
            // With no word after it, cysara answers with its usage.
            Assert.Contains("Usage: cysara report", English("cysara"));

            // The report is written in BepInEx beside config, and the answer quotes its full path.
            string report = Path.Combine(session.Folder, "BepInEx", "cysara-report.txt");
            Assert.Contains("Report saved to " + report, English("cysara report"));
            Assert.True(File.Exists(report));
            string text = File.ReadAllText(report);
            Assert.Contains("CysaRa report", text);
            Assert.Contains("CysaRa: 1.66.1", text);

            Assert.Contains("Fishing off", English("cysara fishing"));
            Assert.Contains("hitboxes shown", English("cysara kraken hitboxes"));
            // Typing the same command a second time toggles it back.
            Assert.Contains("hitboxes hidden", English("cysara kraken hitboxes", 1));
            // The reply keeps the radius between 1 and 500 metres; a word that is no number means 50.
            Assert.Contains("within 500 m", English("cysara water clear 900"));
            Assert.Contains("within 50 m", English("cysara water clear abc"));
            // "cysara map all on" comes between the two map answers, so the second answer shows
            // the change. The later "all off" is not read.
            Assert.Contains("Show everything: Off", English("cysara map"));
            English("cysara map all on");
            Assert.Contains("Show everything: On", English("cysara map", 1));
            Assert.Contains("Usage: cysara pregen", English("cysara pregen"));
            Assert.Contains("Usage: cysara hallow", English("cysara hallow"));
            Assert.Contains("World recovery", English("cysara recovery"));
            Assert.Contains("The Gravejarl is off", English("cysara gravejarl"));
            Assert.Contains("Tame skills are switched off", English("cysara tameskills"));
        }

        [Fact]
        public void CharacterImportTellsItsStatusRefusesWhenOffAndAnswersABadWordWithItsHelp()
        {
            // Import is off by default, so undo is refused, and a bad word gets help that names
            // mp_import.
            Assert.Contains("Character import: not done yet", English("mp_import status"));
            Assert.Contains("switched off", English("mp_import undo"));
            Assert.Contains("mp_import", English("mp_import x"));
        }

        [Fact]
        public void ItemSafeTellsWhatIsWaiting()
        {
            Assert.Contains("The item safe is on.", English("mp_itemsafe"));
            Assert.Contains("Nothing is waiting.", English("mp_itemsafe chest"));
            Assert.Contains("Asked the server.", English("mp_itemsafe all"));
        }

        [Fact]
        public void SeasonSiegesAndServerCharacterCommandsAreThereAndAnswerWhileOff()
        {
            // These features are not switched on in Settings, so each answers that it is off.
            Assert.Contains("Seasons are switched off", English("season"));
            Assert.Contains("Sieges are switched off", English("sieges"));
            Assert.Contains("Usage: servercharacter", English("servercharacter"));
        }

        [Fact]
        public void RealmsAnswerWhileOffAndTheRingTutorialRunsOnceAndIsSkipped()
        {
            Assert.Contains("Realms are off.", English("realms"));
            Assert.Contains("Realms founded again: 0.", English("realms found"));
            // The first skip comes before any tutorial, so there is none to skip. The first plain
            // "ringtutorial" starts one, the second finds it running, and the second skip ends it.
            Assert.Contains("There is no ring tutorial to run.", English("ringtutorial skip"));
            Assert.Contains("already running", English("ringtutorial", 1));
            Assert.Contains("Tutorial skipped.", English("ringtutorial skip", 1));
            // A word that is no number gets usage. A number gets past that check and is refused
            // because ring levels are off.
            Assert.Contains("Usage: mp_ring", English("mp_ring x"));
            Assert.Contains("Ring levels are switched off", English("mp_ring 5"));
        }

        [Fact]
        public void RuneHandTutorialStartsStepsAndStops()
        {
            // next, back and stop each act on the tutorial that has just begun.
            Assert.Contains("The tutorial has begun.", English("runehandtutorial"));
            Assert.Contains("Step skipped.", English("runehandtutorial next"));
            Assert.Contains("Back one step.", English("runehandtutorial back"));
            Assert.Contains("The tutorial stopped.", English("runehandtutorial stop"));
            // Once stopped, there is nothing left to stop.
            Assert.DoesNotContain("stopped", session.Answer("runehandtutorial stop", 1));
        }

        [Fact]
        public void GuildAnswersUsageListAndRefusesWhileGuildsAreOff()
        {
            // Guilds keep their default of off, so list shows no guild and create is refused.
            Assert.Contains("guild create <name>", English("guild"));
            Assert.Contains("You are in no guild.", English("guild list"));
            Assert.Contains("Guilds are switched off", English("guild create Wolves"));
            Assert.Contains("Usage: guild", English("guild foo"));
        }

        [Fact]
        public void VoiceMutesAndSetsVolumesKeptInTheSettingsFile()
        {
            Assert.Contains("volume", English("voice"));
            // Bob is muted, listed, then unmuted, after which the list is empty.
            Assert.Contains("Muted Bob.", English("voice mute Bob"));
            Assert.Contains("Muted: Bob", English("voice mutes"));
            Assert.Contains("Unmuted Bob.", English("voice unmute Bob"));
            Assert.Contains("You have muted nobody.", English("voice mutes", 1));
            Assert.Contains("Bob now speaks at volume 0.5.", English("voice volume Bob 0.5"));
            Assert.Contains("Bob=0.5", English("voice volume"));
            // A volume of 9 is not taken as given, and a volume with no number gets usage.
            Assert.DoesNotContain("volume 9", English("voice volume Bob 9"));
            Assert.Contains("Usage: voice volume", English("voice volume Bob"));
            Assert.Contains("Microphone", English("voice stats"));
            Assert.Contains("No microphones found.", English("voice devices"));

            // Carl is muted after Bob was unmuted, so the settings file should list Carl alone,
            // with a newline ending the value.
            English("voice mute Carl");
            string config = File.ReadAllText(Path.Combine(session.Folder, "BepInEx", "config", "cysara.cfg"));
            Assert.Contains("Voice muted players = Carl\n", config);
        }

        [Fact]
        public void BlueprintListsItsFolderAndAnswersAWordWithoutANameWithUsage()
        {
            Assert.Contains("Usage: blueprint", English("blueprint"));
            // Blueprints live in cysara-blueprints under the config folder, which is empty in a
            // fresh run.
            Assert.Contains("No blueprints in " + Path.Combine(session.Folder, "BepInEx", "config", "cysara-blueprints"), English("blueprint list"));
            Assert.Contains("Usage: blueprint", English("blueprint save"));
            Assert.Contains("Blueprint marks cleared.", English("blueprint clear"));
            Assert.Contains("Blueprint cancelled.", English("blueprint cancel"));
        }

        [Fact]
        public void MiningAltarsDragonsAndTheUnderwaterSceneAnswer()
        {
            Assert.Contains("Vein mining off", English("mining"));
            Assert.Contains("Usage: mining", English("mining foo"));
            // The altar reset searches 60 m, and an unknown dragon kind is answered with the list
            // of six kinds.
            Assert.Contains("No world altar within 60 m held a wrong item.", English("mp_altar_reset"));
            Assert.Contains("Kinds: forest, swamp, frost, plains, dusk, ash", English("mp_dragon foo"));
            Assert.Contains("Cleared 0 objects.", English("mp_underwater_scene clear"));
        }

        [Fact]
        public void AdminCommandsMoveThePlayerSetTimeAndWeatherKillBroadcastAndKeepAliases()
        {
            // The player starts at 0, 0. After "tp me 100 200", the second "where" shows the new
            // place.
            Assert.Contains("0, 0", English("where"));
            Assert.Contains("Teleported to 100, 200.", English("tp me 100 200"));
            Assert.Contains("100, 200", English("where", 1));
            Assert.Contains("The time is now noon", English("settime noon"));
            Assert.Contains("The weather is held at Rain.", English("weather Rain"));
            Assert.Contains("goes back to its own way", English("weather reset"));
            Assert.Contains("There is no weather called Foo.", English("weather Foo"));
            // tp reads its first name as a player online and its second as a place, so the same
            // unknown name gets two different refusals.
            Assert.Contains("Nobody online is called Nobody.", English("tp Nobody me"));
            Assert.Contains("Cannot find a place called Nobody.", English("tp me Nobody"));
            Assert.Contains("within 5 m", English("kill 5"));
            // Without a radius, kill reaches 30 metres.
            Assert.Contains("within 30 m", English("kill"));
            Assert.Contains("Told everyone: Hello all", English("broadcast Hello all"));
            // Index 1 of "alias" is the listing typed after "unalias hi", when nothing is left.
            Assert.Contains("You have no aliases.", English("alias", 1));
            Assert.Contains("hi now stands for broadcast hi.", English("alias hi broadcast hi"));
            Assert.Contains("Your aliases: hi", English("alias"));
            // An alias stands for a whole line, so typing hi runs "broadcast hi".
            Assert.Contains("Told everyone: hi", English("hi"));
            Assert.Contains("Removed the alias hi.", English("unalias hi"));
            // A second unalias finds no alias left to remove.
            Assert.Contains("There is no alias called hi.", English("unalias hi", 1));
            // A command's own name cannot be taken by an alias.
            Assert.Contains("tp is already a command", English("alias tp x"));
        }
    }
}
