/*
 * Keeps supporter and contributor information visible in game. The lists are refreshed once the
 * game starts, except on a dedicated server. Supporter titles or a tag are appended to player
 * hover names. Named rune stones have their text rebuilt just before a player reads them.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class SupporterPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void ReadTheList()
        {
            // When ZNet has no instance yet the lists are still refreshed; only a dedicated server
            // skips it.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { return; }
            Supporters.Refresh();
            Contributors.Refresh();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
        private static void MeadGiverMark(Player __instance, ref string __result)
        {
            string named = Supporters.TitleOf(__instance);
            // A personal title takes precedence over the generic tag, so this method never appends
            // both.
            if (named.Length > 0)
            {
                __result = __result + " <color=#C8A24A>" + named + "</color>";
            }
            else if (Supporters.IsSupporter(__instance))
            {
                __result = __result + " <color=#C8A24A>" + Loc.T("rest_mead_giver_tag") + "</color>";
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static void CarveTheNames(RuneStone __instance)
        {
            if (__instance == null) { return; }
            // As a prefix this replaces m_text before the original Interact runs, so each read
            // reflects the current lists.
            if (__instance.m_label == "MP_Saga_Shrine")
            {
                __instance.m_text = Saga.ShrineTextWithLedger();
                return;
            }
            if (__instance.m_label == "MP_Hall_Of_Mead")
            {
                __instance.m_text = Saga.HallOfMeadText();
                return;
            }
            if (__instance.m_label == "MP_Bug_Smashers")
            {
                __instance.m_text = Saga.BugSmashersText();
                return;
            }
            if (__instance.m_randomTexts == null) { return; }
            foreach (RuneStone.RandomRuneText text in __instance.m_randomTexts)
            {
                if (text == null) { continue; }
                string line = Saga.OriginalStoneText(text.m_label);
                // Labels with no original text are left untouched; the others are rebuilt from the
                // original on every read, so the appended lines do not pile up.
                if (line != null)
                {
                    text.m_text = line + Saga.StoneSupporterLine(text.m_label)
                        + LegendRumours.StoneLine(__instance.transform.position, text.m_label)
                        + RingRumour.StoneLine(__instance.transform.position, text.m_label);
                }
            }
        }
    }
}
