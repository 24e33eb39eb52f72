/*
 * Ticks the enchanting window after every Player.Update, but only for the local player and only
 * while enchanting is on or the panel lingers. Any exception sets a flag that stops all later
 * ticks, so the error is logged once and the panel is dropped.
 */
using HarmonyLib;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class EnchantPanelPatches
    {
        private static bool _failed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Keep(Player __instance)
        {
            if (_failed || __instance != Player.m_localPlayer || (!Enchanting.On && !EnchantPanel.Lingering))
                return;
            long t = Timing.Begin();
            try
            {
                EnchantPanel.Tick();
            }
            catch (System.Exception e)
            {
                // Set before logging so a throwing Drop or logger still cannot retrigger this
                // handler.
                _failed = true;
                Plugin.Log.LogError("The enchanting window tripped up and closed. The table still works with its keys, and this is only logged once. " + e);
                EnchantPanel.Drop();
            }
            finally { Timing.Add(TickTiming, t); }
        }

        private static readonly int TickTiming = Timing.Part("The enchanting window after Player.Update");
    }
}
