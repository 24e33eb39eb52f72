/*
 * A patch on the Incinerate coroutine's MoveNext stores the incinerator taking a step in the
 * shared _burning field and clears it after each step, even when that step throws. While it is
 * set, item counts of that incinerator's own inventory are multiplied. Conversion results are
 * multiplied separately by adding extra results to the list the game fills.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Multiplies what the obliterator gives: the results of its conversions,
    // and the coal counted while that machine is burning.
    [HarmonyPatch]
    internal static class IncineratorPatches
    {
        private static Incinerator _burning;

        private static int Multiplier()
        {
            // Clamped to 1..10, so a setting of 0 acts as 1 and 25 acts as 10.
            return Plugin.ObliteratorYieldMultiplier == null
                ? 1 : UnityEngine.Mathf.Clamp(Plugin.ObliteratorYieldMultiplier.Value, 1, 10);
        }

        [HarmonyPatch]
        private static class IncinerateStep
        {
            private static FieldInfo _owner;

            private static MethodBase TargetMethod()
            {
                // Patches the MoveNext of the Incinerate iterator and finds the field that holds
                // its Incinerator, which Prefix reads on every step.
                var method = AccessTools.EnumeratorMoveNext(AccessTools.Method(
                    typeof(Incinerator), "Incinerate"));
                _owner = method == null ? null : AccessTools.Field(method.DeclaringType, "<>4__this");
                return method;
            }

            private static void Prefix(object __instance)
            {
                _burning = _owner == null ? null : _owner.GetValue(__instance) as Incinerator;
            }

            private static Exception Finalizer(Exception __exception)
            {
                // Clears the incinerator whether or not the step threw, and passes any exception
                // on unchanged.
                _burning = null;
                return __exception;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Incinerator.IncineratorConversion), nameof(Incinerator.IncineratorConversion.AttemptCraft))]
        private static void MoreFromConversions(
            Incinerator.IncineratorConversion __instance,
            List<ItemDrop> toAdd,
            ref int __result)
        {
            int multiplier = Multiplier();
            // The original still charges once and prepares the first result.
            if (multiplier <= 1 || __result <= 0 || toAdd == null || __instance.m_result == null) return;
            // Adds the same result prefab once for each extra copy. For example, a result of 2 at
            // multiplier 3 adds 4 more entries and reports 6.
            for (int extra = __result * (multiplier - 1), i = 0; i < extra; i++) toAdd.Add(__instance.m_result);
            __result *= multiplier;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.NrOfItemsIncludingStacks))]
        private static void MoreCoal(Inventory __instance, ref int __result)
        {
            // Only counts taken during a step, for that incinerator's own inventory and only when
            // it has a default result, are multiplied.
            if (_burning == null || _burning.m_container == null || _burning.m_defaultResult == null) return;
            if (__instance != _burning.m_container.GetInventory()) return;
            int multiplier = Multiplier();
            if (multiplier > 1) __result *= multiplier;
        }
    }
}
