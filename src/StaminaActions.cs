// Weapon swing stamina: a server list of weapon skills and what their swing (or shot) costs, "Bows=0.2, Axes=1.5".
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class StaminaActions
    {
        internal static Synced<string> Swings;

        private const float Most = 10f;

        private static string _read;
        private static readonly Dictionary<Skills.SkillType, float> Factors = new Dictionary<Skills.SkillType, float>();

        // The factor on one swing of this weapon: 1 for a skill the list leaves out.
        internal static float SwingOf(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null || Swings == null)
            {
                return 1f;
            }
            Read(Swings.Value);
            float factor;
            return Factors.TryGetValue(weapon.m_shared.m_skillType, out factor) ? factor : 1f;
        }

        // Entries are "Skill=factor", split by commas or semicolons; a skill the game does not know, or a factor
        // that is no number, is skipped. Factors are held between 0 and 10.
        private static void Read(string text)
        {
            text = text ?? string.Empty;
            if (text == _read)
            {
                return;
            }
            _read = text;
            Factors.Clear();
            foreach (string entry in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = entry.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                Skills.SkillType skill;
                float factor;
                if (!Enum.TryParse(entry.Substring(0, equals).Trim(), true, out skill)
                    || !float.TryParse(entry.Substring(equals + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor)
                    || float.IsNaN(factor) || float.IsInfinity(factor))
                {
                    continue;
                }
                Factors[skill] = Math.Max(0f, Math.Min(Most, factor));
            }
        }

        // The swing's own cost: the hold of a drawn bow is a drain of its own and is left alone.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static void Swing(Attack __instance, ref float __result)
        {
            if (__instance == null || __result <= 0f)
            {
                return;
            }
            __result *= SwingOf(__instance.m_weapon);
        }
    }
}
