using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CysaRa.Tests
{
    // The start as a user runs it: the host does the loader's part and the game's start-up, then reads console lines.
    public class StartTests
    {
        private static string HostDll()
        {
            // tests/CysaRa.Tests/bin/<Configuration>/net10.0 -> host/bin/<Configuration>/net10.0/Host.dll
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = here.Name, configuration = here.Parent.Name;
            string root = here.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "host", "bin", configuration, framework, "Host.dll");
        }

        private static string Start(string gameFolder, string input)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + HostDll() + "\" \"" + gameFolder + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using (Process host = Process.Start(start))
            {
                var error = host.StandardError.ReadToEndAsync();
                host.StandardInput.Write(input);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(240000), "the host did not stop");
                return output + error.Result;
            }
        }

        [Fact]
        public void AwakeFinishesWritesItsSettingsAndTheNextStartReadsThemBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cysara-start-" + Guid.NewGuid().ToString("N"));
            try
            {
                string first = Start(folder, "cysara\nquit\n");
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
                string second = Start(folder, "quit\n");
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
