/*
 * Gates the taming, breeding and info checks on the local player's Ranching skill and adds forage
 * details to the hover text of respawning pickables through a Harmony postfix. Each check asks for
 * the configured base level plus its own step, capped at 100. The forage lines unlock in three
 * tiers of Herbalist skill: amount at 10, regrow time at 30 and possible extra drops at 50.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

[HarmonyLib.HarmonyPatch]
internal static class HoverSkill
{
    internal static Synced<int>  TameLevel;
    internal static Synced<bool> Forage;

    private const int BreedingStep = 15;
    private const int InfoStep     = 30;
    private const int ForageAmount = 10;
    private const int ForageRegrow = 30;
    private const int ForageExtra  = 50;

    private static float Ranching()
    {
        Player player = Player.m_localPlayer;
        // With no local player the level is 0, so any positive requirement fails.
        return player != null ? player.GetSkillLevel(SkillsPack.Ranching) : 0f;
    }

    private static bool TameNeeds(int extra)
    {
        // Off or bare means the skill is not taken into account and follow the base game.
        int needed = TameLevel != null ? TameLevel.Value : 0;
        // A requirement of zero or less, or Ranching switched off, lets every check pass.
        if (needed <= 0 || RanchingSkill.Enabled == null || !RanchingSkill.Enabled.Value) return true;

        // With a base level of 80, taming needs 80, breeding needs min(100, 95) = 95 and info
        // needs min(100, 110) = 100.
        return Ranching() >= Mathf.Min(100, needed + extra);
    }

    internal static bool Taming()
    {
        return TameNeeds(0);
    }

    internal static bool Breeding()
    {
        return TameNeeds(BreedingStep);
    }

    internal static bool Info()
    {
        return TameNeeds(InfoStep);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(Pickable), "GetHoverText")]
    private static void ForageLines(Pickable __instance, ref string __result)
    {
        if (Forage == null || !Forage.Value || !Herbalism.On || __instance == null || string.IsNullOrEmpty(__result)
            || __instance.m_respawnTimeMinutes <= 0f) return;

        Player player = Player.m_localPlayer;
        if (player == null) return;

        float skill = player.GetSkillLevel(SkillsPack.Herbalist);
        if (skill < ForageAmount) return;

        List<string> lines = new()
        {
            Loc.T("i56_forage_gives", new object[] { Mathf.Max(1, __instance.m_amount) })
        };

        if (skill >= ForageRegrow)
            lines.Add(Loc.T("i56_forage_regrow",
                new object[] { Mathf.Max(1, Mathf.RoundToInt(__instance.m_respawnTimeMinutes)) }));

        if (skill >= ForageExtra && __instance.m_extraDrops != null && !__instance.m_extraDrops.IsEmpty())
        {
            List<string> extras = new();
            foreach (DropTable.DropData data in __instance.m_extraDrops.m_drops)
            {
                ItemDrop drop = data.m_item != null ? data.m_item.GetComponent<ItemDrop>() : null;
                string   name = drop?.m_itemData?.m_shared?.m_name;
                // Names are kept in order of first appearance without duplicates, and they are
                // localized together after being joined.
                if (!string.IsNullOrEmpty(name) && !extras.Contains(name)) extras.Add(name);
            }

            if (extras.Count > 0)
                lines.Add(Loc.T("i56_forage_extra",
                    new object[] { Localization.instance.Localize(string.Join(", ", extras)) }));
        }

        // The lines are appended below the game's text in a single coloured block.
        __result = __result + "\n<color=#9fd39f>" + string.Join("\n", lines) + "</color>";
    }
}
