using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class PlayerPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Awake")]
        private static void OnPlayerAwake(Player __instance)
        {
            Tuning.ApplyToPlayer(__instance);
            // The warning is shown only once, and only for the local player, never for remote
            // player objects.
            if (!_warnedAboutDependencies
                && Plugin.DependencyWarning != null
                && __instance == Player.m_localPlayer)
            {
                _warnedAboutDependencies = true;
                __instance.Message(MessageHud.MessageType.Center, Loc.T("rest_jotunn_old", Plugin.DependencyFound));
            }
        }

        // Adds the carry weight bonus, then scales the result down when the scale is below 1.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        [HarmonyPriority(Priority.Last)]
        private static void ExtraCarryWeight(Player __instance, ref float __result)
        {
            // The bonus is added first, so when the scale applies to everything it shrinks the
            // bonus too.
            __result += Plugin.CarryWeightBonus.Value;
            float scale = Plugin.CarryWeightScale != null ? Plugin.CarryWeightScale.Value : 1f;
            if (scale < 1f)
            {
                // Scales below 0.25 are raised to 0.25, and a scale of 1 or above does nothing at
                // all.
                scale = Mathf.Clamp(scale, 0.25f, 1f);
                // Only the player's base carry weight scales; what is added on top of it does not.
                if (Plugin.CarryWeightScaleBaseOnly != null && Plugin.CarryWeightScaleBaseOnly.Value
                    && __instance != null)
                {
                    // Only the base carry weight loses its share. With base 300, a bonus of 150
                    // and a scale of 0.5, the result is 450 - 150 = 300.
                    float building = Mathf.Max(0f, __instance.m_maxCarryWeight);
                    __result = Mathf.Max(0f, __result - building * (1f - scale));
                }
                else
                {
                    __result *= scale;
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static bool ScaleStaminaCost(ref float v)
        {
            // A multiplier of 0 or less skips UseStamina entirely, so every action is free.
            float k = Plugin.StaminaCostMultiplier.Value;
            if (k <= 0f)
            {
                return false;
            }
            v *= k;
            return true;
        }

        // Changes how quickly you run.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static void FasterRunning(ref float __result)
        {
            __result *= Plugin.RunSpeedMultiplier.Value;
        }

        // The equipment movement modifier when ArmourNeverSlowsYou is on and it slows the
        // player; 0 otherwise.
        private static float ArmourPenalty(Player player)
        {
            if (player == null || Plugin.ArmourNeverSlowsYou == null || !Plugin.ArmourNeverSlowsYou.Value)
            {
                return 0f;
            }
            // A negative modifier means the gear slows the player; a bonus is left as it is.
            float penalty = player.GetEquipmentMovementModifier();
            return penalty < 0f ? penalty : 0f;
        }

        // Divides the penalty's factor back out of the speed.
        private static void TakeBackPenalty(float factor, ref float result)
        {
            // The guard keeps near-zero factors out of the division. For example, p = -0.2 while
            // running gives a factor of 0.7, so a speed of 0.7 becomes 1.
            if (factor > 0.01f)
            {
                result /= factor;
            }
        }

        // 1 + p, the factor the penalty puts on jogging.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static void ArmourDoesNotSlowJogging(Player __instance, ref float __result)
        {
            float penalty = ArmourPenalty(__instance);
            if (penalty < 0f)
            {
                TakeBackPenalty(1f + penalty, ref __result);
            }
        }
        // Running takes 1.5 times the penalty: 1 + 1.5p.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static void ArmourDoesNotSlowRunning(Player __instance, ref float __result)
        {
            float penalty = ArmourPenalty(__instance);
            if (penalty < 0f)
            {
                TakeBackPenalty(1f + penalty * 1.5f, ref __result);
            }
        }

        // PortalsCarryEverything: every inventory.IsTeleportable caller funnels through here.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
        private static void PortalsCarryEverything(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            // The switch overrides everything except the never-carried check below.
            if (Plugin.PortalsCarryEverything.Value)
            {
                __result = true;
            }
            // Tiered portals may let the inventory through. It does not reach past allowAllItems.
            else if (!__result && !allowAllItems
                && CysaRa.Content.TieredPortals.LetsThrough(__instance))
            {
                __result = true;
            }
            // Items that are never carried still stop the portal, whichever value got here.
            if (__result && !allowAllItems && Content.PortalTravel.HoldsNeverCarried(__instance))
            {
                __result = false;
            }
        }

        // Same switch as above for the hover text: the "no teleport" line is stripped from the
        // tooltip while portals take everything, except for items that are never carried.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void TooltipKnowsPortalsCarryEverything(ItemDrop.ItemData item, ref string __result)
        {
            if (Plugin.PortalsCarryEverything.Value && __result != null && !CysaRa.Content.PortalTravel.NeverCarried(item))
            {
                // The tooltip line is only stripped when it matches this exact text.
                __result = __result.Replace("\n<color=orange>$item_noteleport</color>", "");
            }
        }

        // While portals take everything, the no-teleport marker on a grid slot only shows for
        // items that are never carried. Which slots hold one is read from the grid's own items.
static private readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
            SafeAccess.FieldRef<InventoryGrid, List<InventoryElement>>("m_elements");
        // Each slot's answer: 0 empty, 1 carried, 2 never carried.
        private static byte[] Kept = new byte[64];
        /// <summary>
        /// Kept is reused across calls and only grows, so a larger grid allocates just once.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void HideNoTeleportIcons(InventoryGrid __instance)
        {
            if (!Plugin.PortalsCarryEverything.Value) return;
            List<InventoryElement> elements = GridElements != null ? GridElements(__instance) : null;
            if (elements == null) return;
            Inventory inventory = __instance.GetInventory();
            int width = inventory != null ? inventory.GetWidth() : 0;
            int height = inventory != null ? inventory.GetHeight() : 0;
            int total = width * height;
            // A total of 0, which happens when there is no inventory, leaves every marker hidden.
            if (Kept.Length < total) Kept = new byte[total];
            Array.Clear(Kept, 0, Kept.Length);
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData data in inventory.GetAllItems())
                {
                    if (data == null) continue;
                    Vector2i spot = data.m_gridPos;
                    if (spot.x < 0 || spot.x >= width || spot.y < 0 || spot.y >= height) continue;
                    int i = spot.y * width + spot.x;
                    // The first item placed on a slot decides that slot's value.
                    if (Kept[i] != 0) continue;
                    Kept[i] = (byte)(CysaRa.Content.PortalTravel.NeverCarried(data) ? 2 : 1);
                }
            }
            foreach (InventoryElement element in elements)
            {
                if (element == null || element.m_noteleport == null) continue;
                Vector2i spot = element.Position;
                // Slots outside the grid or without an item always hide the marker.
                element.m_noteleport.enabled = spot.x >= 0 && spot.x < width && spot.y >= 0 && spot.y < height
                    && Kept[spot.y * width + spot.x] == 2;
            }
        }

        private static bool _deathFactorCaptured;
        private static float _baseDeathLowerFactor;

        // Off is 0, which keeps the skills. Otherwise the game's own death factor is scaled.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), "OnDeath")]
        private static bool ScaleSkillLoss(Skills __instance)
        {
            float k = Plugin.SkillLossOnDeathMultiplier.Value;
            if (k <= 0f)
            {
                return false;
            }
            // The vanilla factor is saved once, so repeated deaths never compound the scaling.
            if (!_deathFactorCaptured)
            {
                _baseDeathLowerFactor = __instance.m_DeathLowerFactor;
                _deathFactorCaptured = true;
            }
            // Example: a vanilla factor of 0.25 and k = 2 give 0.5.
            __instance.m_DeathLowerFactor = _baseDeathLowerFactor * k;
            return true;
        }

        private static bool _warnedAboutDependencies;

        // The stamina check before an action uses the same multiplier as the cost itself.
        [HarmonyPatch]
        private static class StaminaCheckPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                MethodBase method = AccessTools.Method(typeof(Player), "HaveStamina", new[] { typeof(float) })
                    ?? AccessTools.Method(typeof(Character), "HaveStamina", new[] { typeof(float) });
                if (method == null)
                {
                    Plugin.Log.LogWarning("Could not find HaveStamina, so a low Stamina cost multiplier will still be refused by the game. The rest of CysaRa is set up.");
                    yield break;
                }
                yield return method;
            }

            private static void Prefix(Character __instance, ref float __0)
            {
                if (!(__instance is Player))
                {
                    return;
                }
                if (__0 <= 0f && FreeStaminaPatches.FreeToolUse(__instance))
                {
                    // -1 makes any stamina check pass, which matches the free UseStamina above.
                    __0 = -1f;
                    return;
                }
                if (Plugin.StaminaCostMultiplier == null)
                {
                    return;
                }
                float k = Plugin.StaminaCostMultiplier.Value;
                if (k <= 0f)
                {
                    __0 = -1f;
                    return;
                }
                // Zero or negative requests are left unscaled.
                if (__0 > 0f)
                {
                    __0 *= k;
                }
            }
        }
    }
}
