/*
 * A Harmony postfix on Character.OnDeath checks each dead non-player character's object name
 * against four boss names and, on a match, has Tell broadcast a localized center-screen line
 * through the routed ShowMessage RPC, addressed to target 0. Fallen only reads a global key from
 * the zone system and is false while there is none.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A line shown in the center of the screen to everybody when one of the smaller
/// bosses dies.
/// </summary>
[HarmonyPatch]
internal static class BossTales
{
    internal static bool Fallen(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

    internal static void Tell(string token)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, Loc.Token(token));
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPostfix]
    private static void Fell(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer())
        {
            return;
        }

        string name = __instance.gameObject.name;
        // Spawned copies carry a suffix after "(", so the prefix with the bracket catches them,
        // the exact name catches the bare object, and a longer name such as "MP_MosskinX" matches
        // neither.
        if (name.StartsWith("MP_Mosskin(", System.StringComparison.Ordinal) || name == "MP_Mosskin")
        {
            Tell("mosskin_fall");
        }
        else if (name.StartsWith("MP_Gravejarl(", System.StringComparison.Ordinal) || name == "MP_Gravejarl")
        {
            Tell("gravejarl_fall");
        }
        else if (name.StartsWith("MP_RedOne(", System.StringComparison.Ordinal) || name == "MP_RedOne")
        {
            Tell("redone_fall");
        }
        else if (name.StartsWith("MP_Vordr(", System.StringComparison.Ordinal) || name == "MP_Vordr")
        {
            Tell("vordr_fall");
        }
    }
}
