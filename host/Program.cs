// The start: prepares the game folder, does the loader's part, raises the game's start-up and runs console lines from standard input.
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        /// <summary>The name the host answers to as the game's process (the client executable).</summary>
        public const string ProcessFileName = "valheim.exe";

        private const int FramesAtStart = 10;
        private const int FramesAfterLine = 5;

        private static int _printedShown;

        public static int Main(string[] args)
        {
            if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                System.Console.Error.WriteLine("Usage: dotnet run --project host -- <game folder>");
                return 2;
            }
            string gameFolder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(gameFolder);
            EngineStandIn.GameFolder = gameFolder;
            Paths.SetExecutablePath(Path.Combine(gameFolder, ProcessFileName));
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            var consoleListener = new ConsoleLogListener();
            BepInEx.Logging.Logger.Listeners.Add(consoleListener);
            ManualLogSource unityLog = BepInEx.Logging.Logger.CreateLogSource(ConsoleLogListener.UnityLogSourceName);
            Application.logMessageReceived += (condition, stackTrace, type) => unityLog.Log(LevelOf(type), condition);

            new PluginLoader(Path.GetDirectoryName(typeof(Program).Assembly.Location)).LoadAll();

            Run("starting the main menu", GameStandIn.StartMainMenu);
            Run("starting the world", () => GameStandIn.StartWorld());
            Run("running frames", () => EngineStandIn.RunFrames(FramesAtStart));
            ShowPrinted();

            string line;
            while ((line = System.Console.In.ReadLine()) != null)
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
                Run("running the console line", () => GameStandIn.RunConsoleLine(command));
                Run("running frames", () => EngineStandIn.RunFrames(FramesAfterLine));
                ShowPrinted();
            }

            Run("quitting", EngineStandIn.Quit);
            ShowPrinted();
            BepInEx.Logging.Logger.Listeners.Remove(consoleListener);
            return 0;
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
            System.Console.Out.Flush();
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
