using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Optional. A tree hit resets the attack chain, so an axe combo restarts
    // on every tree. When enabled, a player's axe swing keeps its chain going
    // through a tree hit.
    [HarmonyPatch]
    internal static class AxeComboPatches
    {
        /// <summary>
        /// SafeAccess may hand back null for either accessor, which the prefix checks before use so
        /// a missing field turns the patch off instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static void KeepComboOnTrees(Attack __instance)
        {
            if (__instance == null || WeaponOf == null || CharacterOf == null) return;
            if (Plugin.AxeCombosOnTrees == null || !Plugin.AxeCombosOnTrees.Value) return;
            // The rest of the checks only matter when this attack would reset on a tree hit at
            // all.
            if ((__instance.m_resetChainIfHit & DestructibleType.Tree) == DestructibleType.None) return;

            var weapon = WeaponOf(__instance);
            if (weapon == null || weapon.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.Axes) return;
            // Only the player's swing. A creature in an axe set keeps the
            // game's own rule.
            if (!(CharacterOf(__instance) is Player)) return;
            // Clears just the tree bit and leaves other destructible types that reset the chain as
            // they are.
            __instance.m_resetChainIfHit &= ~DestructibleType.Tree;
        }
    }
}
