using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///     Companions' bow and crossbow rolls follow skill: with <see cref="CompanionBowsFollowSkill" />
///     a companion of the local player uses the player's own skill factor when scaling to skill
///     (or when levels are off), and otherwise its official level against the maximum level.
/// </summary>
[HarmonyPatch]
internal static class CompanionBowSkill
{
    internal static bool On
    {
        get { return Plugin.CompanionBowsFollowSkill != null && Plugin.CompanionBowsFollowSkill.Value; }
    }

    internal static bool Ranged(Skills.SkillType skill)
    {
        return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
    }

    internal static bool Applies(Character character, Skills.SkillType skill)
    {
        return On && Ranged(skill) && character != null && !character.IsPlayer()
               && character.m_group == "CysaRaCompanion";
    }

    /// <summary>The owner's skill factor if it applies, otherwise the level-derived factor, or -1.</summary>
    internal static float SkillOf(Character character, Skills.SkillType skill)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        bool scaled = (Plugin.CompanionScaleToSkill != null && Plugin.CompanionScaleToSkill.Value)
                      || !CompanionLevels.On;
        Player player = Player.m_localPlayer;
        if (scaled && player != null && zdo != null && CompanionDismiss.BelongsTo(zdo, player))
        {
            return Mathf.Clamp01(player.GetSkillFactor(skill));
        }

        // Returns -1 when levels are off and the owner's skill does not apply; the patch then
        // falls back to the game's own roll.
        return CompanionLevels.On ? Factor(CompanionLevels.Level(character), CompanionLevels.MaxLevel) : -1f;
    }

    internal static float Factor(int level, int maxLevel)
    {
        // Level and maximum are floored at 1, so level 0 counts as 1; for example level 5 of 10
        // gives 0.5.
        return Mathf.Clamp01(Mathf.Max(1, level) / (float)Mathf.Max(1, maxLevel));
    }

    /// <summary>
    ///     A base of 40 to 100% by skill, with a random spread of 15% either way.
    /// </summary>
    internal static float Roll(float skillFactor, float random)
    {
        // Skill 0 gives a base of 0.4 and skill 1 gives 1.0; skill 0.5 gives 0.7, so the roll
        // spans 0.55 to 0.85.
        float f = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(skillFactor));
        return Mathf.Lerp(Mathf.Clamp01(f - 0.15f), Mathf.Clamp01(f + 0.15f), Mathf.Clamp01(random));
    }

    /// <summary>
    ///     1 at one star, plus half for each further star.
    /// </summary>
    internal static float StarBonus(int stars)
    {
        // For example three stars give 2, so the roll is halved.
        return 1f + Mathf.Max(0, stars - 1) * 0.5f;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "GetRandomSkillFactor")]
    private static bool LikeAPlayer(Character __instance, Skills.SkillType skill, ref float __result)
    {
        // Returning true lets the game's own method run for anything that is not a companion using
        // a bow or crossbow.
        if (!Applies(__instance, skill))
        {
            return true;
        }

        float factor = SkillOf(__instance, skill);
        if (factor < 0f)
        {
            return true;
        }

        // The roll is divided by the star bonus, so higher-star companions end up with a lower
        // factor.
        __result = Roll(factor, Random.value) / StarBonus(__instance.GetLevel());
        return false;
    }
}
