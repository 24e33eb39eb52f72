/*
 * Groups the world pack features. Its Tick passes each call on to LeviathanReturn, and its Aside
 * array gives StepAside four rules: location reset, dropped item lifetime, felled trees growing
 * back, and which items float. Init and Register do nothing.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The world group of the curated pack.</summary>
internal static class PackWorld
{
    internal static void Init() { }

    internal static void Register() { }

    /// <summary>
    /// Only LeviathanReturn ticks here. Item despawn, tree regrowth and floating items have rules
    /// in Aside but no call from this group.
    /// </summary>
    internal static void Tick()
    {
        // The location_reset rule below covers a World recovery leviathans entry, the config side
        // of the leviathans this call handles.
        LeviathanReturn.Tick();
    }

    /// <summary>What happens when one of these lands here while the others are off.</summary>
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("location_reset",
            "resetting dungeons, places and leviathans",
            new[] { "6 - World/World recovery", "6 - World/World recovery leviathans" },
            new[] { "VentureValheim-Venture_Location_Reset", "VentureValheim-VentureLocationReset" },
            new[] { "locationreset", "dungeonreset" }),
        new StepAside.Rule("item_despawn",
            "how long dropped items lie on the ground",
            new[] { "6 - World/Dropped items vanish after", "6 - World/Dropped items stay in safe places", "6 - World/Dropped items tidy into chests" },
            new[] { "Smoothbrain-TimedItemDestruction" }, new[] { "timeditemdestruction", "itemdespawn" }),
        new StepAside.Rule("trees_reborn",
            "felled trees growing back",
            new[] { "5 - Production/Felled trees replant themselves", "5 - Production/Tree replant keep clear",
                    "5 - Production/Tree replant species", "5 - Production/Tree replanting follows the seasons" },
            new[] { "TastyChickenLegs-TreesReborn", "aedenthorn_mods-TreeRespawn" }, new[] { "treesreborn", "treerespawn" }),
        new StepAside.Rule("floating_items",
            "which dropped items float or sink",
            new[] { "6 - World/Everything floats", "6 - World/Items that float", "6 - World/Items that sink" },
            new[] { "VentureValheim-Venture_Floating_Items", "VentureValheim-VentureFloatingItems" },
            new[] { "floatingitems" }),
    };
}
