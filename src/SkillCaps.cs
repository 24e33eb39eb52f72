using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// No skill goes past the cap for the number of bosses beaten.
    /// 
    /// The caps are one number per count of bosses beaten, the first for
    /// none beaten. Past the end of the list nothing is capped.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillCaps
    {
        /// <summary>
        /// The cap list as text, parsed into numbers when it changes.
        /// </summary>
        internal static Synced<string> CapsByBoss;

        private static string _text;
        private static List<int> _caps = new List<int>();

        /// <summary>The cap that applies today. 100 means nothing is capped.</summary>
        internal static int Cap()
        {
            // Set aside, the caps never apply.
            if (StepAside.IsAside("6 - World/Skill caps by bosses beaten")) return 100;

            string text = CapsByBoss?.Value ?? "";
            // Reparsed only when the text differs, so every raise does not parse the list again.
            if (text != _text) { _text = text; _caps = BossGates.Ints(text); }

            if (_caps.Count == 0) return 100;

            // Past the end of the list the cap is lifted.
            int beaten = BossGates.YoursBeaten();
            // Beaten counts past the list read its last entry; with four entries and six bosses
            // the fourth applies.
            int cap = _caps[Mathf.Clamp(beaten, 0, _caps.Count - 1)];
            // Once past the list the cap rises to at least 100, which lifts it.
            if (beaten >= _caps.Count) cap = Mathf.Max(cap, 100);
            // Entries out of range are held to 0 to 100.
            return Mathf.Clamp(cap, 0, 100);
        }

        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        private static readonly AccessTools.FieldRef<Skills, Player> Owner =
            SafeAccess.FieldRef<Skills, Player>("m_player");

        /// <summary>Higher than the skill multipliers, so the cap is the last word on the skill.</summary>
        [HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal)]
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static bool HeldBack(Skills __instance, Skills.SkillType skillType)
        {
            // Any case it cannot judge lets the game raise the skill.
            if (__instance == null || skillType == Skills.SkillType.None || SkillData == null) return true;
            int cap = Cap();
            if (cap >= 100) return true;

            var skills = SkillData(__instance);
            if (skills == null || !skills.TryGetValue(skillType, out Skills.Skill skill) || skill == null) return true;
            // A skill already below the cap may still rise; the rise itself can step past it.
            if (skill.m_level < cap) return true;

            Tell(__instance, skill, cap);
            // False skips the game's raise and every lower priority prefix.
            return false;
        }

        // Said once per skill until the cap changes, so a man chopping trees is not told so a hundred times.
        private static readonly HashSet<Skills.SkillType> Told = new HashSet<Skills.SkillType>();
        /// <summary>
        /// -1 matches no cap, so the first telling always clears the list.
        /// </summary>
        private static int _toldAt = -1;

        private static void Tell(Skills skills, Skills.Skill skill, int cap)
        {
            // A new cap starts the tellings over for every skill.
            if (_toldAt != cap) { _toldAt = cap; Told.Clear(); }
            if (!Told.Add(skill.m_info.m_skill)) return;

            Player player = Owner != null ? Owner(skills) : null;
            // Only the local player is messaged, but the skill is still marked as told.
            if (player == null || player != Player.m_localPlayer) return;

            // Added skills are not named members of the enum, so they get a plain wording.
            string name = System.Enum.IsDefined(typeof(Skills.SkillType), skill.m_info.m_skill)
                ? Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant())
                : Loc.T("skillcap_this_skill");

            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T(BossProgress.On ? "skillcap_reached_yours" : "skillcap_reached", name, cap));
        }
    }
}
