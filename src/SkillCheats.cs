/*
 * Two Harmony prefixes on the game's raise and reset skill cheats match the typed name against the
 * added skills and handle a match themselves. Each lookup rebuilds the list of added skills, so
 * skills registered later by the pack are found too. A matched raise is clamped to 0 to 100, and
 * the prefix returns false so the game's cheat is skipped. "all" changes every listed skill and
 * returns true, so the game's cheat then runs over its own skills. Names that match nothing pass
 * to the game unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Console commands for the skills CysaRa added, the skills pack among them.
    ///
    /// Valheim's skill cheats only know its own skills, so the patch stands in
    /// FRONT of them:
    ///   - a name of an added skill, bare, with "cysara." before it, or
    ///     as its English or localized name, is raised or reset here,
    ///   - "all" raises (hidden skills left out) or resets the added skills,
    ///     then lets the game's own cheat go on.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillCheats
    {
        /// <summary>
        /// Found by reflection and may be null; Raise then reports -1, and the cheat falls through
        /// to the game.
        /// </summary>
        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> SkillOf =
            SafeAccess.Call<Func<Skills, Skills.SkillType, Skills.Skill>>(typeof(Skills), "GetSkill", typeof(Skills.SkillType));

        private struct Added { public Skills.SkillType Type; public string Key; public string Short; }

        /// <summary>
        /// Built fresh on every call, in this order, which is also the order Find checks.
        /// </summary>
        private static List<Added> All()
        {
            var list = new List<Added>();
            Add(list, MidgardSkills.Mining, "rest_skill_mining", "mining");
            Add(list, MidgardSkills.Foraging, "rest_skill_foraging", "foraging");
            Add(list, MidgardSkills.Sailing, "rest_skill_sailing", "sailing");
            Add(list, MidgardSkills.Packhorse, "rest_skill_packhorse", "packhorse");
            Add(list, MidgardSkills.Breathing, "rest_skill_breath", "breathholding");
            Add(list, LootingSkill.Looting, "looting_skill", "looting");
            Add(list, HuntingSkill.Hunting, "hunting_skill", "hunting");
            Add(list, Blacksmithing.Skill, "smith_skill", "blacksmithing");
            // Whatever is in the pack, from its own list.
            SkillsPack.AddCheats((type, key, shortName) => Add(list, type, key, shortName));
            return list;
        }

        private static void Add(List<Added> list, Skills.SkillType type, string key, string shortName)
        {
            // A skill that never got a type stays out of the list, so it can never be matched,
            // raised or reset.
            if (type == Skills.SkillType.None) return;
            list.Add(new Added { Type = type, Key = key, Short = shortName });
        }

        // Lower case, without spaces, underscores or dashes.
        internal static string Squash(string text)
        {
            // Null or empty becomes "", which Find treats as no match.
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
                if (!char.IsWhiteSpace(c) && c != '_' && c != '-') builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }

        internal static bool TryFind(string name, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            if (!Find(name, out Added hit)) return false;
            type = hit.Type;
            return true;
        }

        private static bool Find(string name, out Added found)
        {
            found = default(Added);
            // For example, "CysaRa.Mining" squashes to "cysara.mining" because dots are kept, and
            // "Breath_Holding" squashes to "breathholding".
            string key = Squash(name);
            if (key.Length == 0) return false;
            // The first entry whose short, prefixed, English or localized name matches wins.
            foreach (var entry in All())
                if (key == entry.Short
                    || key == ("cysara." + entry.Short)
                    || key == Squash(Loc.En(entry.Key))
                    || key == Squash(Loc.T(entry.Key))) { found = entry; return true; }
            return false;
        }

        private static float Raise(Skills skills, Skills.SkillType type, float value)
        {
            var skill = SkillOf?.Invoke(skills, type);
            if (skill == null) return -1f;
            // The level is clamped, so 95 raised by 10 gives 100, and a negative value lowers it
            // no further than 0.
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            return skill.m_level;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
        private static bool OnRaise(Skills __instance, string name, float value)
        {
            if (__instance == null || string.IsNullOrEmpty(name)) return true;

            // The hidden skills are left out of raising, and true lets the game's own cheat raise
            // its skills afterwards.
            if (Squash(name) == "all")
            {
                foreach (var entry in All())
                    if (!MidgardSkills.Hidden(entry.Type)) Raise(__instance, entry.Type, value);
                return true;
            }
            if (!Find(name, out Added hit)) return true;
            float level = Raise(__instance, hit.Type, value);
            // -1 means the skill could not be fetched, so the game's cheat is left to answer the
            // command.
            if (level < 0f) return true;

            string notice = Loc.T("skillcheat_raised", Loc.T(hit.Key), (int)level);
            Player player = Player.m_localPlayer;
            // The on-screen message is shown only when these skills belong to the local player;
            // the console always gets it.
            if (player != null && player.GetSkills() == __instance) player.Message(MessageHud.MessageType.TopLeft, notice);
            if (Console.instance != null) Console.instance.Print(notice);
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
        private static bool OnReset(Skills __instance, string name)
        {
            if (__instance == null || string.IsNullOrEmpty(name)) return true;

            if (Squash(name) == "all")
            {
                // Unlike raising, resetting "all" also covers the hidden skills.
                foreach (var entry in All())
                    __instance.ResetSkill(entry.Type);
                return true;
            }
            if (!Find(name, out Added hit)) return true;
            __instance.ResetSkill(hit.Type);
            if (Console.instance != null) Console.instance.Print(Loc.T("skillcheat_reset", Loc.T(hit.Key)));
            return false;
        }

    }
}
