using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The map group of the curated pack, made available.</summary>
/// <remarks>Server map shares what one player has explored with everyone else.</remarks>
internal static class PackMap
{
    /// <summary>
    /// Nothing to set up here. These stay so every pack group has the same entry points.
    /// </summary>
    internal static void Init() { }

    internal static void Register() { }

    internal static void Tick()
    {
        // Called every frame from the plugin's loop, one feature after the other.
        MapShare.Tick();
        MultiplayerTweaks.Tick();
    }

    /// <summary>What happens when one of these lands here while the others are off.</summary>
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("server_map",
            "a map shared through the server",
            new[] { "6 - World/Server map share", "6 - World/Server map shares markers" },
            new[] { "Mydayyy-ServerSideMap" },
            new[] { "serversidemap" }),
        new StepAside.Rule("multiplayer_tweaks",
            "the Valkyrie ride, arrival message, trader pins, PvP and ping rules",
            new[] { "6 - World/Arrival message", "6 - World/Trader and start stone pins",
                    "6 - World/Player versus player", "6 - World/Map pings" },
            new[] { "VentureValheim-Venture_Multiplayer_Tweaks" },
            new[] { "venturemultiplayertweaks" }),
    };
}
