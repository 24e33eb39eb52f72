using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Wraps three suites so they run with the pilot wearing a stock set of gear.
/// </summary>
internal static class PilotShowcase
{
    // The stock gear the pilot wears for pictures.
    private static readonly string[] Kit =
        { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", "SwordSilver",
          "ShieldSerpentscale" };

    /// <summary>
    /// Set only by Wrap, for the length of the wrapped suite.
    /// </summary>
    internal static bool On;

    internal static void Register()
    {
        // The wrapped suite is looked up only when the show runs, so it must be registered by
        // then.
        TestPilot.Suites["horseshow"] = t => Wrap(t, "horse");
        TestPilot.Suites["dragonshow"] = t => Wrap(t, "dragonwire");
        TestPilot.Suites["furyshow"] = t => Wrap(t, "fury");
    }

    /// <summary>
    /// Gears the pilot first and marks the showcase as on while the wrapped suite runs.
    /// </summary>
    private static IEnumerator Wrap(TestPilot t, string suite)
    {
        On = true;
        Gear();
        yield return new UnityEngine.WaitForSeconds(1f);
        // The wrapped suite runs to its end before On is cleared.
        yield return TestPilot.Suites[suite](t);
        On = false;
    }

    /// <summary>
    /// Whether the item is part of the showcase gear.
    /// </summary>
    internal static bool Keeps(ItemDrop.ItemData item)
    {
        string pre = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        // Matches by exact drop-prefab name. A null item, or one with no drop prefab, is never
        // kept.
        return System.Array.IndexOf(Kit, pre) >= 0;
    }

    /// <summary>
    /// Gives the pilot the showcase gear and equips it.
    /// </summary>
    internal static void Gear()
    {
        Player p = PilotKit.Me;
        // With no player, nothing is given and nothing is logged.
        if (p == null)
        {
            return;
        }

        foreach (string name in Kit)
        {
            ItemDrop.ItemData? item = PilotKit.Give(name, 1, 4);
            // A piece that cannot be given is skipped silently.
            if (item != null)
            {
                p.EquipItem(item);
            }
        }

        Plugin.Log.LogInfo("Showcase: the pilot is geared for pictures.");
    }
}
