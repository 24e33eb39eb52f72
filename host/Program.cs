// The start: prepares the game folder, does the loader's part, raises the game's start-up and runs console lines from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class Program
    {
        /// <summary>The name the host answers to as the game's process (the client executable).</summary>
        public const string ProcessFileName = "valheim.exe";

        /// <summary>The object the test pilot makes when it is on (-mptest on the game's command line or in its flag file).</summary>
        private const string TestPilotObjectName = "CysaRaTestPilot";

        private const int FramesAtStart = 10;
        private const int FramesAfterLine = 5;
        private const float FrameSeconds = 0.02f;

        /// <summary>An input line that presses a key with its modifiers, as cysara.cfg writes them ("#press LeftAlt + U").</summary>
        private const string PressLine = "#press ";

        /// <summary>An input line that lets the given seconds of game time pass ("#wait 5").</summary>
        private const string WaitLine = "#wait ";

        private static int _printedShown;

        // The windows shown on the plug-ins' GUI layers, with the title each was printed under.
        private static readonly List<KeyValuePair<GameObject, string>> _windowsShown = new List<KeyValuePair<GameObject, string>>();

        public static int Main(string[] args)
        {
            if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                System.Console.Error.WriteLine("Usage: dotnet run --project host -- <game folder> [the game's command line]");
                return 2;
            }
            string gameFolder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(gameFolder);
            EngineStandIn.GameFolder = gameFolder;
            Paths.SetExecutablePath(Path.Combine(gameFolder, ProcessFileName));
            // The game's command line as the game sees it: its executable, then the arguments after the folder.
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new[] { Paths.ExecutablePath }.Concat(args.Skip(1)).ToArray());
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            var consoleListener = new ConsoleLogListener();
            BepInEx.Logging.Logger.Listeners.Add(consoleListener);
            ManualLogSource unityLog = BepInEx.Logging.Logger.CreateLogSource(ConsoleLogListener.UnityLogSourceName);
            Application.logMessageReceived += (condition, stackTrace, type) => unityLog.Log(LevelOf(type), condition);

            new PluginLoader(Path.GetDirectoryName(typeof(Program).Assembly.Location)).LoadAll();

            Run("starting the main menu", GameStandIn.StartMainMenu);
            // The test pilot starts its own world through the menu, as a player would.
            if (GameObject.Find(TestPilotObjectName) == null)
            {
                Run("starting the world", () => GameStandIn.StartWorld());
            }
            Run("running frames", () => RunFrames(FramesAtStart));
            ShowPrinted();

            string line;
            while (!Application.HasQuit && (line = System.Console.In.ReadLine()) != null)
            {
                string command = line.Trim();
                if (command == "quit")
                {
                    break;
                }
                if (command.Length == 0)
                {
                    continue;
                }
                if (command.StartsWith(PressLine, StringComparison.Ordinal))
                {
                    Run("pressing " + command.Substring(PressLine.Length), () => Press(command.Substring(PressLine.Length)));
                }
                else if (command.StartsWith(WaitLine, StringComparison.Ordinal))
                {
                    Run("letting time pass", () => Wait(command.Substring(WaitLine.Length)));
                }
                else
                {
                    Run("running the console line", () => GameStandIn.RunConsoleLine(command));
                    Run("running frames", () => RunFrames(FramesAfterLine));
                }
                ShowPrinted();
            }

            if (!Application.HasQuit)
            {
                Run("quitting", Application.Quit);
            }
            ShowPrinted();
            BepInEx.Logging.Logger.Listeners.Remove(consoleListener);
            return 0;
        }

        /// <summary>Holds the modifiers, taps the main key for one frame, lets go of the modifiers and runs frames.</summary>
        private static void Press(string keys)
        {
            KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(keys);
            if (shortcut.MainKey == KeyCode.None)
            {
                throw new ArgumentException("no key named '" + keys.Trim() + "' (write it as cysara.cfg does, e.g. LeftAlt + U)");
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                EngineStandIn.Press(modifier);
            }
            EngineStandIn.Tap(shortcut.MainKey);
            RunFrames(1);
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                EngineStandIn.Release(modifier);
            }
            RunFrames(FramesAfterLine);
        }

        /// <summary>Runs frames for the given seconds of game time, or until the game quits.</summary>
        private static void Wait(string seconds)
        {
            if (!float.TryParse(seconds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float time) || time < 0f)
            {
                throw new ArgumentException("'" + seconds.Trim() + "' is not a number of seconds");
            }
            RunFrames((int)Math.Ceiling(time / FrameSeconds));
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count && !Application.HasQuit; i++)
            {
                EngineStandIn.RunFrame(FrameSeconds);
                if (i % 50 == 49)
                {
                    ShowPrinted();
                }
            }
        }

        /// <summary>Runs one step of the game's part; a failure is printed and the host goes on.</summary>
        private static void Run(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                ShowPrinted();
                System.Console.Error.WriteLine("Error while " + step + ": " + error);
            }
        }

        /// <summary>Prints the lines the console and the on-screen messages showed since the last call.</summary>
        private static void ShowPrinted()
        {
            while (_printedShown < GameStandIn.Printed.Count)
            {
                System.Console.Out.WriteLine(GameStandIn.Printed[_printedShown]);
                _printedShown++;
            }
            ShowWindows();
            System.Console.Out.Flush();
        }

        /// <summary>Prints the windows that opened or closed on the plug-ins' GUI layers since the last call, by their first text.</summary>
        private static void ShowWindows()
        {
            var open = new List<GameObject>();
            foreach (GameObject layer in new[] { GUIManager.CustomGUIBack, GUIManager.CustomGUIFront })
            {
                if (layer == null)
                {
                    continue;
                }
                foreach (Transform window in layer.transform)
                {
                    if (window.gameObject.activeInHierarchy)
                    {
                        open.Add(window.gameObject);
                    }
                }
            }
            foreach (KeyValuePair<GameObject, string> shown in _windowsShown.Where(shown => !open.Any(window => ReferenceEquals(window, shown.Key))).ToList())
            {
                _windowsShown.Remove(shown);
                System.Console.Out.WriteLine("[window closed] " + shown.Value);
            }
            foreach (GameObject window in open.Where(window => !_windowsShown.Any(shown => ReferenceEquals(shown.Key, window))))
            {
                Text text = window.GetComponentInChildren<Text>();
                string title = text != null ? text.text : window.name;
                _windowsShown.Add(new KeyValuePair<GameObject, string>(window, title));
                System.Console.Out.WriteLine("[window] " + title);
            }
        }

        private static LogLevel LevelOf(LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    return LogLevel.Error;
                case LogType.Warning:
                    return LogLevel.Warning;
                default:
                    return LogLevel.Info;
            }
        }
    }
}
