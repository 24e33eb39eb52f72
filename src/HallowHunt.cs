/*
 * Coordinates the Hallow Hunt parts. Init and Register run each part's setup through Safe, so a
 * part that throws is logged and left off while the rest still load. Tick drives the parts' ticks
 * in a fixed order. Command routes the second console argument to the king, night or horde
 * handler. Register does its work only once and releases the mp_hallow bundle after every part has
 * registered.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallowHunt
    {
        private static bool _registered;

        /// <summary>
        /// False while the setting is not yet bound.
        /// </summary>
        internal static bool On { get { return HallowSettings.Enabled != null && HallowSettings.Enabled.Value; } }
        /// <summary>
        /// Follows BossTales.Fallen for the defeated_eikthyr key.
        /// </summary>
        internal static bool Unlocked { get { return BossTales.Fallen("defeated_eikthyr"); } }

        internal static void Init()
        {
            Safe("HallowLoot", HallowLoot.Init);
            Safe("HallowKing", HallowKing.Init);
            Safe("HallowHorde", HallowHorde.Init);
        }

        internal static void Register()
        {
            // Repeat calls return at once, so parts never register twice.
            if (_registered) { return; }
            _registered = true;
            Safe("HallowLoot", HallowLoot.Register);
            Safe("HallowPieces", HallowPieces.Register);
            Safe("HallowShrine", HallowShrine.Register);
            Safe("HallowKing", HallowKing.Register);
            Safe("HallowHorde", HallowHorde.Register);
            Safe("HallowEvernight", HallowEvernight.Register);
            Bundles.Release("mp_hallow.bundle");
        }

        internal static void Tick()
        {
            HallowHorde.Tick();
            HallowEvernight.Tick();
            HallowBanner.Tick();
            HallowKing.Tick();
            HallowNight.Tick();
            HallowKingWhere.Tick();
        }

        internal static void Command(string[] args, Action<string> print)
        {
            // The verb is the second argument, lowercased. Null or short args give an empty verb,
            // which prints the usage line.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            switch (verb)
            {
                case "king":
                    HallowKing.Command(args, print);
                    break;
                case "night":
                    HallowNight.Command(args, print);
                    break;
                case "horde":
                    HallowHordeCommand.Command(args, print);
                    break;
                default:
                    print(Loc.T("hallow_cmd_usage"));
                    break;
            }
        }

        /// <summary>
        /// Swallows any exception from the step after logging it with the part name, so callers
        /// always continue to the next step.
        /// </summary>
        private static void Safe(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(name + " could not load, so that part of the Hallow Hunt is off this session. The rest carries on. " + e);
            }
        }
    }
}
