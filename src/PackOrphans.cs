/*
 * Holds only a table of StepAside rules for pack features that fit no other group. The other group
 * classes have Init, Register and Tick, but this one has none of them, so nothing runs from here
 * each frame. Each rule ties a short key and a plain description to three lists: the config
 * entries it covers, the package names of standalone mods offering the same thing, and lowercase
 * identifier strings.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Things with nowhere else to live that are long enough to be their own pack feature.</summary>
internal static class PackOrphans
{
    /// <summary>
    /// There are ten rules. Each config entry is written as a numbered section title, a slash, then
    /// the entry name. Build camera lists six packages that share one identifier. Target portal,
    /// server characters and dual wield each give an identifier wrapped in ^ and $ plus a bare
    /// fragment. Groups and guilds give only the anchored form.
    /// </summary>
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("craftindex",
            "crafting tabs, sorting, search and pinned recipes",
            new[] { "1 - Quality of Life/Craft category tabs", "1 - Quality of Life/Craft sort button",
                    "1 - Quality of Life/Crafting search", "1 - Quality of Life/Pinned recipes" },
            new[] { "Azumatt-AAA_Crafting" }, new[] { "aaacrafting", "antiarthriticcrafting" }),
        new StepAside.Rule("area_repair",
            "repairing every damaged piece near you with one hammer press",
            new[] { "3 - Building/Area repair radius" },
            new[] { "Azumatt-AzuAreaRepair" }, new[] { "azuarearepair" }),
        new StepAside.Rule("recycle",
            "breaking crafted things back down into materials",
            new[] { "9 - Crafting and inventory/Recycling", "9 - Crafting and inventory/Recycle tab",
                    "9 - Crafting and inventory/Trash recycles" },
            new[] { "Azumatt-Recycle_N_Reclaim" }, new[] { "recyclenreclaim" }),
        new StepAside.Rule("auto_store",
            "chests that put your things away by themselves",
            new[] { "8 - Containers/Chests collect items on the ground",
                    "9 - Crafting and inventory/Quick-stack at home" },
            new[] { "Azumatt-AzuAutoStore" }, new[] { "azuautostore" }),
        new StepAside.Rule("build_camera",
            "a free flying camera for building",
            new[] { "3 - Building/Build camera", "3 - Building/Build camera placement" },
            new[] { "Azumatt-Build_Camera", "Matheba-Build_Camera_Custom_Hammers_Edition",
                    "gittywithexcitement-Build_Camera", "Stonaar-ValheimBuildCamera",
                    "EndoCo-MyBuildCamera", "Chazman-RunicBuildCamera" },
            new[] { "buildcamera" }),
        new StepAside.Rule("target_portal",
            "picking any portal in the world as where you go",
            new[] { "1 - Quality of Life/Portal destination picker",
                    "1 - Quality of Life/Pick a portal on the map" },
            new[] { "Smoothbrain-TargetPortal" },
            new[] { @"^orgbepinexpluginstargetportal$", "targetportal" }),
        new StepAside.Rule("server_characters",
            "keeping each player's character on the server",
            new[] { "6 - World/Server keeps characters", "6 - World/Server characters start fresh" },
            new[] { "Smoothbrain-ServerCharacters" },
            new[] { @"^orgbepinexpluginsservercharacters$", "servercharacters" }),
        new StepAside.Rule("dual_wield",
            "holding a weapon in each hand",
            new[] { "0 - Features/Dual wielding" },
            new[] { "Smoothbrain-DualWield" },
            new[] { @"^orgbepinexpluginsdualwield$", "dualwield" }),
        new StepAside.Rule("groups",
            "player parties",
            new[] { "6 - World/Parties" },
            new[] { "Smoothbrain-Groups" },
            new[] { @"^orgbepinexpluginsgroups$" }),
        new StepAside.Rule("guilds",
            "player guilds",
            new[] { "6 - World/Guilds" },
            new[] { "Smoothbrain-Guilds" },
            new[] { @"^orgbepinexpluginsguilds$" }),
    };
}
