// Starts the host as a user does, in a process of its own: the game folder, the game's command line and the lines typed.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CysaRa.Tests
{
    internal static partial class HostRun
    {
        public static string HostDll()
        {
            // tests/<test project>/bin/<Configuration>/net10.0 -> host/bin/<Configuration>/net10.0/Host.dll
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = here.Name, configuration = here.Parent.Name;
            string root = here.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "host", "bin", configuration, framework, "Host.dll");
        }

        /// <summary>A new game folder under the temporary folder, with cysara.cfg holding the given settings when there are any.</summary>
        public static string NewFolder(string name, string settings = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "cysara-" + name + "-" + Guid.NewGuid().ToString("N"));
            if (settings != null)
            {
                string config = Path.Combine(folder, "BepInEx", "config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, "cysara.cfg"), settings);
            }
            return folder;
        }

        /// <summary>Runs the host on the folder with the lines on standard input; returns what it printed, errors last.</summary>
        public static string Start(string gameFolder, string input, string commandLine = "")
        {
            var start = new ProcessStartInfo("dotnet", "\"" + HostDll() + "\" \"" + gameFolder + "\" " + commandLine)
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

        public static void Remove(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
