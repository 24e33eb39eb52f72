/*
 * Harmony patches tie the Gravejarl summon to the Oath Stone. A Game.Start postfix registers the
 * summon message handler, and two RuneStone prefixes pass the local player's item or plain use
 * press to GravejarlAltar.Offer. When Offer accepts, they set the result to true and skip the
 * stone's own method; otherwise the original runs. A hover postfix appends the altar's line.
 */
using System;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the Gravejarl be called at the Oath Stone: the summon message is registered at the
    /// game start, an Oathring laid on the stone (or the use key) offers it, and the stone's hover
    /// text tells about the ring.
    /// </summary>
    [HarmonyPatch]
    internal static class GravejarlPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterSummon()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            try
            {
                rpc.Register<ZPackage>(GravejarlAltar.SummonRpc, GravejarlAltar.OnSummon);
            }
            catch (Exception e)
            {
                // A failed registration is caught and only logged, so Game.Start and the rest of
                // the set-up carry on.
                Plugin.Log.LogError("Could not set up the " + GravejarlAltar.SummonRpc + " message, so the Gravejarl will not answer the Oath Stone this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool LayTheRingOnTheStone(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Only the local player's own use is handled; other humanoids fall through to the
            // stone's usual behaviour.
            if (player == null || player != Player.m_localPlayer) return true;
            // Returning false skips RuneStone.UseItem, and __result true reports the item as used.
            if (GravejarlAltar.Offer(player, __instance, item)) { __result = true; return false; }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool LayTheRingWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold and alt presses keep the stone's own handling, so only a plain press offers,
            // with no item.
            if (hold || alt) return true;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (GravejarlAltar.Offer(player, __instance, null)) { __result = true; return false; }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutTheRing(RuneStone __instance, ref string __result)
        {
            // A null or empty hover text is left as it is, so a stone that shows nothing gains no
            // ring line.
            if (__result == null || __result == "") return;
            string line = GravejarlAltar.HoverLine(__instance);
            // An empty line from HoverLine adds nothing.
            if (line.Length > 0) __result += "\n" + line;
        }
    }
}
