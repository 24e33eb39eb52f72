using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Carries more for more skills, and carts are lighter to pull for a stronger back.</summary>
[HarmonyPatch]
internal static class PackhorseCarry
{
    /// <summary>
    /// A list of skill and weight pairs, such as "Run:20; Swim=10", split on commas or semicolons,
    /// with a colon or an equals sign between name and number.
    /// </summary>
    internal static Synced<string> FromSkills;
    internal static Synced<bool> EasierCarts;

    /// <summary>How much of a cart's weight strength takes off it, when it has all of it.</summary>
    private const float MostCartSaving = 0.5f;

    /// <summary>The skill line those arrived from, so the table is remade only when it changes.</summary>
    private static string _parsed;

    /// <summary>While on, the carry bonus is not added.</summary>
    [System.ThreadStatic] private static bool _asking;

    /// <summary>The carry weight each skill adds at its top level.</summary>
    private static readonly Dictionary<Skills.SkillType, float> Weights = new Dictionary<Skills.SkillType, float>();

    /// <summary>
    /// Null until the setting is bound, so carts stay untouched until then.
    /// </summary>
    private static bool CartsOn => EasierCarts != null && EasierCarts.Value;

    /// <summary>Reads the skill line into the table, once per change.</summary>
    private static void Parse()
    {
        string line = FromSkills == null ? "" : (FromSkills.Value ?? "");

        // _parsed starts null, so even an empty line is parsed once. After that, the table is
        // rebuilt only when the text really changes.
        if (string.Equals(line, _parsed, System.StringComparison.Ordinal)) return;
        _parsed = line;

        Weights.Clear();
        var missing = new List<string>();

        // A piece that is not exactly a name and a number, on either separator, is skipped without
        // a word.
        foreach (string part in line.Split(',', ';'))
        {
            string[] sides = part.Split(':');
            if (sides.Length != 2) sides = part.Split('=');
            if (sides.Length != 2) continue;

            string named = sides[0].Trim();
            // The number is read with the invariant culture, so "1.5" means the same on every
            // machine.
            if (named.Length == 0 || !float.TryParse(sides[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float carry)) continue;

            // A weight is clamped to 0 to 1000. A repeated skill keeps its last weight. A name
            // that does not resolve is listed in the log rather than failing the whole line.
            if (SkillGrowth.Resolve(named, out Skills.SkillType skill))
                Weights[skill] = Mathf.Clamp(carry, 0f, 1000f);
            else
                missing.Add(named);
        }

        // Only logs when the line has content, so an empty setting is silent.
        if (line.Trim().Length > 0)
        {
            Plugin.Log.LogInfo("Carry weight from skills: " + Weights.Count + " skills add carry weight"
                + (missing.Count > 0 ? "; not found this session, so left out: "
                    + string.Join(", ", missing) + "." : "."));
        }
    }

    /// <summary>The extra from the skills learned so far, scaled up by the Packhorse skill and its tuning.</summary>
    internal static float Bonus(Player player)
    {
        if (player == null || FromSkills == null || string.IsNullOrEmpty(FromSkills.Value)) return 0f;

        Parse();

        // Each weight counts in proportion to the skill's level. For example, 20 at half level
        // adds 10.
        float carried = 0f;
        foreach (var added in Weights)
            carried += added.Value * Mathf.Clamp01(player.GetSkillFactor(added.Key));
        if (carried <= 0f) return 0f;

        // The Packhorse skill raises the sum. With that skill at half level and tuning at 1, 10
        // becomes 10 × 1.5 = 15.
        return carried * (1f + MidgardSkills.Factor(MidgardSkills.Packhorse) * SkillTuning.Of(SkillTuning.Packhorse));
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    private static void CarryFromSkills(Player __instance, ref float __result)
    {
        // Only the local player gets the bonus. _asking lets code ask for the weight without it.
        if (__instance == null || __instance != Player.m_localPlayer || _asking) return;
        __result += Bonus(__instance);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Vagon), "SetMass")]
    private static void StrongBackLighterCart(Vagon __instance, ref float mass)
    {
        Player me = Player.m_localPlayer;
        if (!CartsOn || __instance == null || me == null) return;
        if (!__instance.IsAttached(me) || mass <= 0f) return;

        // This call passes through the postfix above, so it includes the skill bonus.
        // m_maxCarryWeight is the base without it.
        float carrying = me.GetMaxCarryWeight();
        float granted = me.m_maxCarryWeight;
        // With no bonus there is nothing to change, and a zero base would divide by zero.
        if (carrying <= granted || granted <= 0f) return;

        // For example, a base of 300 and 450 in all makes the cart weigh 300/450 ≈ 0.67 of its
        // mass. The cart never drops below half, which a total of twice the base or more already
        // reaches.
        mass *= Mathf.Max(0.5f, granted / carrying);
    }
}
