/*
 * Adds a "mining" console command and answers it: with no argument, or with "vein" in any letter
 * case, it reports the vein-mining status, and with anything else it prints the usage text. Say
 * sends each reply to the in-game console when there is one, and always to the log.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The mining console command, which reports the vein-mining status.
    /// </summary>
    internal static class MiningCommand
    {
        private static bool _added;

        internal static void Register()
        {
            if (_added) return;
            // The flag is set before the add is tried, so a failed add is not tried again on a
            // later call.
            _added = true;
            try
            {
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Command());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not add the mining console command: " + ex.Message);
            }
        }

        internal static void Say(string text)
        {
            try
            {
                if (Console.instance != null) Console.instance.Print(text);
            }
            catch (Exception) { }
            Plugin.Log.LogInfo(text);
        }

        internal static bool Cheats()
        {
            return Terminal.m_cheat || AdminPanel.LocalAdmin();
        }

        private static void Run(string[] args)
        {
            string what = args != null && args.Length != 0 ? args[0].ToLowerInvariant() : "vein";
            if (what == "vein")
            {
                Say(VeinMining.Status());
                return;
            }
            Say(Loc.T("mining_cmd_usage"));
        }

        private sealed class Command : Jotunn.Entities.ConsoleCommand
        {
            public override string Name { get { return "mining"; } }
            public override string Help { get { return Loc.T("mining_cmd_help"); } }

            public override void Run(string[] args)
            {
                MiningCommand.Run(args);
            }
        }
    }
}
