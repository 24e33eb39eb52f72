using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// <c>mp_dragon</c>: brings one of the wild drakes, vipers and wyrms out
    /// for an admin who wants to see one. The kind's prefab is put on solid
    /// ground in front of the player, facing them.
    /// </summary>
    [HarmonyPatch]
    internal static class WildDragonCommand
    {
        internal const string Name = "mp_dragon";

        /// <summary>How far in front of the player the dragon is put.</summary>
        private const float Ahead = 30f;

        /// <summary>
        /// Adds the command whenever the terminal sets up its commands. A
        /// failure is logged and the command is left out.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static void AddCommand()
        {
            try
            {
                // Words is passed as the source of the argument suggestions, so they always list
                // the current kinds.
                new Terminal.ConsoleCommand(Name, Loc.T("wilddragons_cmd_help"), Run, false, false, false, false, false, false, Words);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The " + Name + " command could not be added: " + ex.Message);
            }
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // The arguments and their terminal may be null; each message is then simply dropped.
            Terminal context = args?.Context;
            if (!AdminPanel.AdminAvailable)
            {
                context?.AddString(Loc.T("admin_not_admin"));
                return;
            }
            if (!WildDragons.On)
            {
                context?.AddString(Loc.T("wilddragons_cmd_off"));
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Index 0 is the command itself, so index 1 is the first word typed after it.
            WildDragonKind kind = args != null && args.Length > 1 ? Find(args[1]) : null;
            if (kind == null)
            {
                context?.AddString(Loc.T("wilddragons_cmd_usage", string.Join(", ", Words().ToArray())));
                return;
            }
            // The point is 30 metres ahead along the player's facing, at the player's height until
            // it is grounded.
            GameObject dragon = Spawn(kind, player.transform.position + player.transform.forward * Ahead);
            context?.AddString(dragon != null
                ? Loc.T("wilddragons_cmd_done", Localization.instance.Localize(Loc.Token(kind.NameToken)))
                : Loc.T("wilddragons_cmd_missing"));
        }

        /// <summary>Matches what was typed against the kind's key, its prefab, or plainly <c>wyvern</c>, case-insensitively.</summary>
        internal static WildDragonKind Find(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return null;
            }
            word = word.Trim();
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                if (string.Equals(kind.Key, word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kind.Prefab, word, StringComparison.OrdinalIgnoreCase))
                {
                    return kind;
                }
            }
            if (string.Equals(word, "wyvern", StringComparison.OrdinalIgnoreCase))
            {
                // When several kinds are wyverns, the first in the list's order is the one
                // returned.
                return System.Linq.Enumerable.FirstOrDefault(WildDragons.Kinds, k => k.Wyvern);
            }
            return null;
        }

        /// <summary>
        /// Puts one of the kind on solid ground near the point, facing the
        /// player. Null if the game has no such prefab.
        /// </summary>
        internal static GameObject Spawn(WildDragonKind kind, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind.Prefab) : null;
            if (prefab == null)
            {
                return null;
            }
            float ground;
            // When no solid height is found, the point keeps the player's height; otherwise it is
            // put 1 metre above the ground.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
            {
                at.y = ground + 1f;
            }
            Player player = Player.m_localPlayer;
            Quaternion facing = Quaternion.identity;
            if (player != null)
            {
                Vector3 toward = player.transform.position - at;
                toward.y = 0f;
                // Directly under or over the player there is no direction to face, so identity
                // rotation is used rather than looking along a zero vector.
                if (toward.sqrMagnitude > 0.01f)
                {
                    facing = Quaternion.LookRotation(toward.normalized);
                }
            }
            return UnityEngine.Object.Instantiate(prefab, at, facing);
        }

        private static List<string> Words()
        {
            return WildDragons.Kinds.Select(k => k.Lower).ToList();
        }
    }
}
