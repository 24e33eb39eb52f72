/*
 * Gives a boss character one damage kind at Weak and another at VeryResistant by editing a copy of
 * his damage modifiers and writing the copy back only if at least one kind was recognised. Set
 * maps a kind name, matched without regard to case, to its modifier field. Line builds the
 * matching localized description. Both Apply and Line treat an empty name, "None" or a resistance
 * equal to the weakness as absent.
 */
using System;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Sets a boss's weakness and resistance onto his character: he takes more from
/// the one damage kind and much less from the other.
/// </summary>
internal static class BossWeakness
{
    internal static readonly string[] Kinds =
    {
        "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe",
    };

    internal static void Apply(GameObject made, string weakTo, string resists, string who)
    {
        Character character = made == null ? null : made.GetComponent<Character>();
        if (character == null)
        {
            return;
        }

        // The modifiers are a struct copy, so nothing reaches the character until the write-back
        // below.
        HitData.DamageModifiers modifiers = character.m_damageModifiers;
        int noted = 0;
        if (Set(ref modifiers, weakTo, HitData.DamageModifier.Weak))
        {
            noted++;
        }

        // The same kind twice would be a wash, so a boss whose counters match
        // is left with just the weakness.
        if (!string.Equals(resists, weakTo, StringComparison.OrdinalIgnoreCase)
            && Set(ref modifiers, resists, HitData.DamageModifier.VeryResistant))
        {
            noted++;
        }

        // Nothing recognised, whether empty, "None" or an unknown name, leaves the character
        // untouched and logs nothing.
        if (noted == 0)
        {
            return;
        }

        character.m_damageModifiers = modifiers;
        Plugin.Log.LogInfo(who + " takes more from " + Named(weakTo) + " and shrugs off " + Named(resists) + ".");
    }

    private static string Named(string kind) => string.IsNullOrEmpty(kind) ? "nothing" : kind.ToLowerInvariant();

    /// <summary>
    /// Applies one counter to the working copy. Returns whether the kind was one
    /// the game actually has.
    /// </summary>
    private static bool Set(ref HitData.DamageModifiers how, string kind, HitData.DamageModifier to)
    {
        if (string.IsNullOrEmpty(kind) || string.Equals(kind, "None", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Lower-casing lets "FIRE" and "Fire" both land on m_fire; an unknown name falls to
        // default and leaves the struct unchanged.
        switch (kind.ToLowerInvariant())
        {
            case "fire":
                how.m_fire = to;
                return true;
            case "frost":
                how.m_frost = to;
                return true;
            case "lightning":
                how.m_lightning = to;
                return true;
            case "poison":
                how.m_poison = to;
                return true;
            case "spirit":
                how.m_spirit = to;
                return true;
            case "blunt":
                how.m_blunt = to;
                return true;
            case "slash":
                how.m_slash = to;
                return true;
            case "pierce":
                how.m_pierce = to;
                return true;
            case "chop":
                how.m_chop = to;
                return true;
            case "pickaxe":
                how.m_pickaxe = to;
                return true;
            default:
                return false;
        }
    }

    internal static string Line(string weakTo, string resists)
    {
        bool hasWeak = !string.IsNullOrEmpty(weakTo) && !string.Equals(weakTo, "None", StringComparison.OrdinalIgnoreCase);
        // The same case-insensitive check as in Apply, so "Fire" against "fire" describes only the
        // weakness.
        bool hasResist = !string.IsNullOrEmpty(resists) && !string.Equals(resists, "None", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(resists, weakTo, StringComparison.OrdinalIgnoreCase);
        if (!hasWeak && !hasResist)
        {
            return "";
        }

        if (hasWeak && hasResist)
        {
            // Each kind becomes a key by lower-casing, e.g. "Frost" gives "boss_damage_frost".
            return Loc.T("boss_weakness_both", Loc.T("boss_damage_" + weakTo.ToLowerInvariant()), Loc.T("boss_damage_" + resists.ToLowerInvariant()));
        }

        return hasResist
            ? Loc.T("boss_weakness_hard", Loc.T("boss_damage_" + resists.ToLowerInvariant()))
            : Loc.T("boss_weakness_weak", Loc.T("boss_damage_" + weakTo.ToLowerInvariant()));
    }
}
