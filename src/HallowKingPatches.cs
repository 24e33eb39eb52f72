using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Harmony patches for the Hallow King.
    /// </summary>
    [HarmonyPatch]
    internal static class HallowKingPatches
    {
        /// <summary>
        /// Adds the Hallow King's boss event to the game's own list of events.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static void AddTheKingsEvent(RandEventSystem __instance)
        {
            // A failure here must not break the game's own event setup.
            try { HallowKingShow.AddEvent(__instance); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The Hallow King's boss event could not be added, so his fight "
                    + "keeps the sky and music it finds. " + error.Message);
            }
        }

        /// <summary>
        /// Keeps his behaviour inside what you set for him, without changing how thinking
        /// works.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "CanUseAttack")]
        private static void OnlyWhatTheSettingsAllow(BaseAI __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only narrows: an attack already refused stays refused.
            if (!__result || __instance == null || item == null) return;
            // A quick out for every other AI while no Hallow King mind is registered.
            if (HallowKingPowers.Minds.Count == 0 || !HallowKingPowers.Minds.Contains(__instance)) return;
            __result = HallowKingPowers.Allowed(__instance.GetComponent<Character>(), item);
        }


        /// <summary>
        /// What makes him a crowd: his own roots are handed on to be grown.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), "Setup")]
        private static void MoreRootsForACrowd(SpawnAbility __instance, Character owner)
        {
            // Only roots from his own roots prefab are grown; other spawn abilities on him are
            // left alone.
            if (__instance == null || owner == null || !HallowKing.Is(owner)) return;
            if (!Utils.GetPrefabName(__instance.gameObject).StartsWith("MP_HallowKing_Roots", StringComparison.Ordinal)) return;
            HallowKingPowers.Grow(__instance, owner);
        }

        /// <summary>
        /// A line told when he falls.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void TellHeFell(Character __instance)
        {
            // Players are skipped before the Hallow King check.
            if (__instance == null || __instance.IsPlayer() || !HallowKing.Is(__instance)) return;
            BossTales.Tell("hallow_king_fall");
        }
    }
}
