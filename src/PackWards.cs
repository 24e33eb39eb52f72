using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The protective things the curated pack carries, made here and handed over when
/// their real top-level mod is installed.
/// </summary>
internal static class PackWards
{
    /// <summary>
    /// Wards have no per-frame work, but keep the same entry points as the other groups.
    /// </summary>
    internal static void Init() { }

    internal static void Register() { }

    internal static void Tick() { }

    /// <summary>What happens when one of these lands here while the others are off.</summary>
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("protective_wards",
            "guild wards, and wards that guard portals, stations, beds, crops, boats and carts or soften monster damage",
            new[] { "6 - World/Guild wards", "6 - World/Wards guard portals",
                    "6 - World/Wards guard stations and beds", "6 - World/Wards guard crops",
                    "6 - World/Wards guard boats and carts", "6 - World/Monster damage in wards" },
            new[] { "shudnal-ProtectiveWards" }, new[] { "protectivewards" }),
        new StepAside.Rule("tombstone_lock",
            "who can open a tombstone",
            new[] { "6 - World/Who can open a tombstone", "6 - World/Tombstone lock minutes" },
            new[] { "Smoothbrain-TombstoneLock" }, new[] { "tombstonelock" }),
        new StepAside.Rule("zen_world_settings",
            "tombstones that only give and early biomes that stay early",
            new[] { "6 - World/Tombstones only give", "6 - World/Early biomes stay early",
                    "6 - World/Early biomes safe radius" },
            new[] { "ZenDragon-ZenWorldSettings" }, new[] { "zenworldsettings" }),
    };
}
