/*
 * Adds extra output after each smelted item the smelter produces. The postfix computes stack ×
 * (outputs − 1) extra items and spawns them in pieces no larger than the product's stack size.
 * Each piece goes through the same Spawn method, and _spawningExtra stops that call from adding
 * more. Each piece is first passed to StationPatches.IntoChests, which can change its count; the
 * rest is spawned only if that returns true and leaves a positive count.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // More per ore. Each smelted stack is followed by the configured number of extra copies
    // (up to five in all), spawned in pieces no larger than the product's stack size.
    [HarmonyPatch]
    internal static class SmelterPatches
    {
        /// <summary>
        /// True while extra pieces are being spawned, so the recursive Spawn calls do not multiply
        /// again.
        /// </summary>
        private static bool _spawningExtra;

        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "Spawn")]
        private static void MoreFromEachOre(Smelter __instance, string ore, int stack)
        {
            if (_spawningExtra || (UnityEngine.Object)__instance == (UnityEngine.Object)null
                || ConversionFor == null || SpawnOutput == null || stack <= 0
                || Plugin.SmelterOutput == null) return;
            // The setting is clamped to 1–5 total outputs; 1 adds nothing.
            int outputs = UnityEngine.Mathf.Clamp(Plugin.SmelterOutput.Value, 1, 5);
            if (outputs <= 1) return;
            Smelter.ItemConversion batch = ConversionFor(__instance, ore);
            if (batch == null || (UnityEngine.Object)batch.m_to == (UnityEngine.Object)null) return;
            int cap = UnityEngine.Mathf.Max(1, batch.m_to.m_itemData.m_shared.m_maxStackSize);
            // Stack 30 with 5 outputs and a cap of 50 gives 120 extra, spawned as 50, 50 and 20.
            int remaining = stack * (outputs - 1);
            _spawningExtra = true;
            // The flag is cleared in finally, so a failing spawn cannot block later extra output.
            try
            {
                while (remaining > 0)
                {
                    int piece = UnityEngine.Mathf.Min(remaining, cap);
                    remaining -= piece;
                    int built = piece;
                    if (StationPatches.IntoChests(__instance, ore, ref built) && built > 0)
                        SpawnOutput(__instance, ore, built);
                }
            }
            finally { _spawningExtra = false; }
        }

        /// <summary>
        /// Either delegate can be null when the lookup fails; the guard at the top then skips all
        /// work.
        /// </summary>
        private static readonly Action<Smelter, string, int> SpawnOutput = SafeAccess.Call<Action<Smelter, string, int>>(typeof(Smelter), "Spawn");
        private static readonly Func<Smelter, string, Smelter.ItemConversion>
            ConversionFor = SafeAccess.Call<Func<Smelter, string, Smelter.ItemConversion>>(typeof(Smelter), "GetItemConversion");
    }
}
