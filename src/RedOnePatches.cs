/*
 * Hooks the game through Harmony so the Red One's summon works: a postfix on Game.Start registers
 * the summon message, two RuneStone prefixes pass the local player's item use or plain use key to
 * RedOneShrine.Offer and skip the game's handling when it accepts, and a postfix adds a hover
 * line.
 */
using System;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the Red One be called at the saga stone: the summon message is registered at the
    /// game start, a Wanderer's Eye laid on the stone (or the use key) offers it, and the stone's
    /// hover text tells about the Eye.
    /// </summary>
    [HarmonyPatch]
    internal static class RedOnePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterSummon()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no routed RPC instance nothing is registered, so the stone cannot call the Red
            // One this session.
            if (rpc == null) return;
            try
            {
                rpc.Register<ZPackage>(RedOneShrine.SummonRpc, RedOneShrine.OnSummon);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the " + RedOneShrine.SummonRpc + " message, so the Red One will not answer the saga stone this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool LayTheEyeOnTheStone(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Other characters and remote players keep the stone's own behaviour.
            if (player == null || player != Player.m_localPlayer) return true;
            // Returning false skips the game's UseItem; a true result reports the item as used.
            if (RedOneShrine.Offer(player, __instance, item)) { __result = true; return false; }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool LayTheEyeWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Held or alternate presses keep the game's behaviour; a plain press offers with no
            // item chosen.
            if (hold || alt) return true;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (RedOneShrine.Offer(player, __instance, null)) { __result = true; return false; }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutTheEye(RuneStone __instance, ref string __result)
        {
            // A stone that shows no text gets no Eye line either.
            if (__result == null || __result == "") return;
            string line = RedOneShrine.HoverLine(__instance);
            if (line.Length > 0) __result += "\n" + line;
        }
    }
}
