// A small working replacement of the modding library Jotunn: registers plug-ins' console commands with the game's console.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Nothing in this stub is documented here with certainty as different from Jotunn's own
    /// command manager.
    /// </summary>
    public class CommandManager
    {
        private static CommandManager _instance;

        public static CommandManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CommandManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        internal readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (command == null || string.IsNullOrEmpty(command.Name)) return;
            if (CustomCommands.Exists(c => string.Equals(c.Name, command.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Jotunn.Logger.LogWarning("A console command named " + command.Name + " is already added.");
                return;
            }
            if (command.Name.Any(char.IsWhiteSpace))
            {
                Jotunn.Logger.LogWarning("The console command \"" + command.Name + "\" has white space in its name, so it was not added.");
                return;
            }
            CustomCommands.Add(command);
            Register(command);
        }

        // The game's console knows the command from here on; it passes the words after the name.
        internal static void Register(ConsoleCommand command)
        {
            ConsoleCommand own = command;
            new Terminal.ConsoleCommand(own.Name, own.Help, args => Run(own, args),
                optionsFetcher: () => own.CommandOptionList() ?? new List<string>());
        }

        internal void RegisterAll()
        {
            foreach (ConsoleCommand command in CustomCommands) Register(command);
        }

        private static void Run(ConsoleCommand command, Terminal.ConsoleEventArgs args)
        {
            string[] words = args != null && args.Args != null ? args.Args.Skip(1).ToArray() : new string[0];
            try
            {
                command.Run(words);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("The console command " + command.Name + " failed: " + e);
            }
        }
    }
}
