/*
 * Handles /guild and /party typed into chat, ahead of the game's own chat handling. A trimmed line
 * that starts with either word, in any letter case, hands its remaining space-separated words to
 * Guilds.Run or Parties.Run and empties the input box. Any other line, or an error while reading
 * it, goes on to the game unchanged.
 */
using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// The /guild and /party chat commands.
    /// </summary>
    [HarmonyPatch]
    internal static class GroupPatches
    {
        /// <summary>Runs a /guild or /party command and clears the line, else lets the game have it.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Chat), "InputText")]
        private static bool GroupCommandFromChat(Chat __instance)
        {
            try
            {
                Traverse input = Traverse.Create(__instance).Field("m_input");
                string line = input.Property<string>("text")?.Value;
                if (string.IsNullOrEmpty(line))
                {
                    return true;
                }

                string typed = line.Trim();
                string rest;
                if (Matches(typed, "/guild", out rest))
                {
                    Guilds.Run(Split(rest));
                }
                else if (Matches(typed, "/party", out rest))
                {
                    Parties.Run(Split(rest));
                }
                else
                {
                    return true;
                }

                // Emptying the input and returning false skips the game's InputText, so the
                // command is never posted as chat.
                input.Property<string>("text").Value = "";
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Groups: could not read a chat command, so it went to chat instead: " + e.Message);
                return true;
            }
        }

        private static bool Matches(string line, string word, out string rest)
        {
            rest = "";
            if (!line.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The word must end the line or be followed by a space: "/guildx" fails, while
            // "/guild" alone gives an empty rest.
            if (line.Length > word.Length && line[word.Length] != ' ')
            {
                return false;
            }

            rest = line.Substring(word.Length).Trim();
            return true;
        }

        private static string[] Split(string rest)
        {
            // For example, "invite  Bob" gives {"invite", "Bob"}, and an empty rest gives no
            // words.
            return rest.Length == 0 ? new string[0] : rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
