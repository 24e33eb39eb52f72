using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Tells you, when a hit you landed was a sneak attack, what the sneak bonus was and the total
    // damage the hit dealt. Only what the player is told changes; the hit itself is left as it is.
    [HarmonyPatch]
    internal static class SneakDamage
    {
        internal static ConfigEntry<bool> Readout;

        private static readonly AccessTools.FieldRef<Character, float> BackstabAt =
            SafeAccess.FieldRef<Character, float>("m_backstabTime");

        private static bool _toldTrouble;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Told(Character __instance, HitData hit)
        {
            // Without the backstab field there is no way to tell a sneak hit, so the readout stays
            // off.
            if (__instance == null || hit == null || BackstabAt == null)
            {
                return;
            }
            ConfigEntry<bool> readout = Readout;
            if (readout == null || !readout.Value)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // Only hits the local player dealt are reported.
            if (me == null || !hit.HaveAttacker() || !GameAccess.ByLocal(hit, me))
            {
                return;
            }
            try
            {
                // A sneak hit stamps the backstab time with the current time during the hit, so an
                // exact match in this postfix marks one.
                if (BackstabAt(__instance) != Time.time)
                {
                    return;
                }
                string back = hit.m_backstabBonus.ToString("0.#",
                    System.Globalization.CultureInfo.InvariantCulture);
                string total = hit.GetTotalDamage().ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture);
                me.Message(MessageHud.MessageType.TopLeft, Loc.T("archery_sneak", back, total));
            }
            catch (Exception error)
            {
                // Warns only once, so a recurring failure cannot flood the log on every hit.
                if (!_toldTrouble)
                {
                    _toldTrouble = true;
                    Plugin.Log.LogWarning("The sneak hit readout stumbled and stayed quiet. " + error);
                }
            }
        }
    }
}
