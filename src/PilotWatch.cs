using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PilotWatch
    {
        // Records every admin list the client receives, with its time and entries, so the report shows what arrived and
        // how often.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_AdminList")]
        private static void SawAdminList(ZNet __instance)
        {
            if (TestPilot.Instance == null) return;
            // A null list is logged as zero entries.
            List<string> names = __instance.GetAdminList() ?? new List<string>();
            string line = Time.realtimeSinceStartup.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s: " + names.Count
                + " [" + string.Join(",", names.ToArray()) + "]";
            AdminPackets.Add(line);
            TestPilot.Log("admin list packet " + line);
        }

        internal static readonly List<string> AdminPackets = new List<string>();
    }

    /// <summary>Logs an attach of an item hash the object database does not know, with where it was attached, what the
    /// player wears and the call stack.</summary>
    [HarmonyPatch]
    internal static class PilotAttachWatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static void Missing(VisEquipment __instance, int itemHash, Transform joint)
        {
            if (TestPilot.Instance == null || ObjectDB.instance == null) return;
            // Only hashes ObjectDB cannot resolve are logged; known attaches return here.
            if (ObjectDB.instance.GetItemPrefab(itemHash) != null) return;
            Player p = __instance.GetComponent<Player>();
            string worn = "";
            if (p != null)
                foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                    worn += (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name) + "=" + (it.m_dropPrefab != null ? it.m_dropPrefab.name.GetStableHashCode() : 0) + " ";
            TestPilot.Log("missing attach " + itemHash + " at " + (joint != null ? joint.name : "none") + " on " + __instance.name + ", worn: " + worn
                + "\n" + new System.Diagnostics.StackTrace(1, false));
        }
    }
}
