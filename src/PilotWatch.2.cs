/*
 * Two Harmony patches watch the game without changing it, and both do nothing unless a TestPilot
 * instance exists. A postfix on ZNet's admin-list RPC adds each received list, with a real-time
 * timestamp, to a shared static list and the log. A prefix on VisEquipment.AttachItem logs
 * attaches whose item hash ObjectDB cannot resolve, along with the player's equipped items and a
 * stack trace.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Presences the pilot reads rather than sets: every admin list the client receives, and the
/// equipment attaches whose item the catalogue cannot name, logged with the worn set beside them.
/// </summary>
[HarmonyPatch]
internal static class PilotWatch
{
    /// <summary>
    /// One entry per admin-list packet seen, in arrival order.
    /// </summary>
    internal static readonly List<string> AdminPackets = [];

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "RPC_AdminList")]
    private static void SawAdminList(ZNet __instance)
    {
        if (TestPilot.Instance == null)
        {
            return;
        }

        List<string> got = __instance.GetAdminList() ?? [];
        string line = $"{Time.realtimeSinceStartup.ToString("0.0", CultureInfo.InvariantCulture)}s: {got.Count} [{string.Join(",", got.ToArray())}]";
        AdminPackets.Add(line);
        TestPilot.Log("admin list packet " + line);
    }
}

[HarmonyPatch]
internal static class PilotAttachWatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    private static void Missing(VisEquipment __instance, int itemHash, Transform joint)
    {
        // An early return when the hash resolves to a prefab, so only unknown items are logged.
        if (TestPilot.Instance == null || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(itemHash) != null)
        {
            return;
        }

        Player w = __instance.GetComponent<Player>();
        string worn = "";
        if (w != null)
        {
            foreach (ItemDrop.ItemData i in w.GetInventory().GetEquippedItems())
            {
                // Each worn item is written as name=hash with its drop prefab's stable hash, so it
                // can be compared with itemHash, or 0 when it has no drop prefab.
                worn += (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + "=" + (i.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0) + " ";
            }
        }

        // Skipping one frame starts the trace at this prefix's caller.
        TestPilot.Log($"missing attach {itemHash} at {(joint != null ? joint.name : "none")} on {__instance.name}, worn: {worn}\n{new StackTrace(1, false)}");
    }
}
