/*
 * Prints one localized line for the horde subcommand, chosen by whether the Hallow Hunt setting is
 * on.
 */
using System;
using HarmonyLib;

namespace CysaRa.Content
{
    internal static class HallowHordeCommand
    {
        internal static void Command(string[] args, Action<string> print)
        {
            print(Loc.T(HallowHunt.On ? "hallow_hunt_cmd_none" : "hallow_hunt_cmd_off"));
        }
    }
}
