/*
 * Harmony hooks on game start, character death, ragdoll creation, legendary forging and damage
 * that tie Auðúlfr's toll, powers, prize and wolves into the game. Each death and ragdoll hook
 * first checks that the character is Auðúlfr through Audulfr.Is, and skips players and nulls. On a
 * death, the prefixes end his powers and share out his prize before the game handles the death.
 * The postfix announces his fall only after that handling is done.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class AudulfrPatches
    {
        // The toll's summon and refund messages are registered once a game starts.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterCalls()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without a routed RPC instance neither message can be registered, so
            // AudulfrPrize.Listen is skipped as well.
            if (rpc == null)
            {
                return;
            }
            // A failed registration is logged rather than thrown, so the Game.Start postfix
            // returns normally and the rest of the plugin stays set up.
            try
            {
                rpc.Register<ZPackage>("CysaRa_AudulfrSummon", AudulfrToll.OnSummon);
                rpc.Register<ZPackage>("CysaRa_AudulfrRefund", AudulfrToll.OnRefund);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the CysaRa_AudulfrSummon message, so Auðúlfr will not answer a toll this session. " + "The rest of CysaRa is set up. " + e.Message);
            }
            // This call sits outside the try, so the prize listener is still set up when the toll
            // messages could not be registered.
            AudulfrPrize.Listen();
        }

        // The powers that answer his fight end with it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void TheWolvesGoWithHim(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || !Audulfr.Is(__instance))
            {
                return;
            }
            AudulfrPowers powers = __instance.GetComponent<AudulfrPowers>();
            // A body without an AudulfrPowers component has no wolves or powers left to end, so it
            // is passed over.
            if (powers != null)
            {
                powers.Fell();
            }
        }

        // He pays back when he falls.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void HePaysBack(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || !Audulfr.Is(__instance))
            {
                return;
            }
            // The catch keeps a failure in sharing out the prize from stopping the rest of the
            // death handling.
            try
            {
                AudulfrPrize.Fallen(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Auðúlfr fell but his toll and his sceptre could not be shared out: " + e.Message);
            }
        }

        // The announcement waits until the body is down.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void HisFallIsTold(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || !Audulfr.Is(__instance))
            {
                return;
            }
            BossTales.Tell("audulfr_fall");
        }

        // The ragdoll drops nothing of its own; the owner clears its stored drops.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        private static void HisLootFallsWithHim(Humanoid __instance, Ragdoll ragdoll)
        {
            // Bodies already set not to drop items are left alone, so this only turns off drops
            // that were going to happen.
            if (__instance == null || ragdoll == null || !ragdoll.m_dropItems || !Audulfr.Is(__instance))
            {
                return;
            }
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // Only the owner of the ragdoll's network object writes its ZDO, so other clients
            // leave the stored drops as they are.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ragdoll.m_dropItems = false;
            // Setting the drop count in the ZDO to zero stops the stored drops from spawning, in
            // addition to the local flag above.
            view.GetZDO().Set(ZDOVars.s_drops, 0);
        }

        // The body keeps his size in death and the gear is fitted to it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
        private static void HeFallsAtHisOwnSize(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null || !Audulfr.Is(__instance))
            {
                return;
            }
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // This returns only for a valid view owned by someone else, so a ragdoll with no view,
            // or an invalid one, is still scaled.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                return;
            }
            ragdoll.transform.localScale = Vector3.one * Audulfr.BodyScale;
            try
            {
                VikingBody.DressRagdoll(__instance, ragdoll);
            }
            catch (Exception e)
            {
                // Nothing about the kill depends on the beard staying.
                Plugin.Detail("Auðúlfr's body could not keep his beard in death: " + e.Message);
            }
        }

        // His sword's block power is capped at the legend limit.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SupporterLegendaries), nameof(SupporterLegendaries.Forge))]
        private static void HisBladeBlocksLikeTheMountain(GameObject prefab, Legend legend)
        {
            if (legend == null || prefab == null || legend.Prefab != "MP_Legend_Ulfbrandr")
            {
                return;
            }
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            var shared = item != null && item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared != null)
            {
                // Min only lowers the block power. A forged value of 60 becomes 40, and a value of
                // 30 stays at 30.
                shared.m_blockPower = Mathf.Min(shared.m_blockPower, AudulfrMath.LegendBlock);
            }
        }

        // Damage dealt by a spirit wolf is softened.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void SpiritWolvesBiteSoft(HitData hit)
        {
            // The wolf count is checked first so that, when no wolves are out, no hit pays for an
            // attacker lookup.
            if (AudulfrWolf.Count <= 0 || hit == null || hit.m_attacker.IsNone())
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            if (attacker != null && AudulfrPowers.IsWolf(attacker))
            {
                // Every damage type in the hit is scaled to 60 percent, so a 50 slash bite lands
                // as 30.
                hit.m_damage.Modify(0.6f);
            }
        }
    }
}
