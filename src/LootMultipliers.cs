using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The drop-multiplier settings: animals, bosses, found chests, and ore.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMultipliers
    {
        internal static Synced<float> AnimalLoot;
        internal static Synced<float> BossLoot;
        internal static Synced<float> ChestLoot;
        internal static Synced<float> OreYield;

        // >0 while the game creates a container's starting contents through
        // Container.AddDefaultItems, which is why the chest multiplier is keyed on this rather
        // than on any prefab. A count, not a flag, in case it ever nests.
        [ThreadStatic]
        internal static int InChest;

        private static bool Aside(string key)
        {
            return StepAside.IsAside(key);
        }

        private static float Of(Synced<float> setting, string key)
        {
            // A missing setting, or a key that is stepped aside, gives 1, meaning unchanged.
            // Negative values are clamped to 0, which means no drops.
            if (setting == null || Aside(key))
            {
                return 1f;
            }

            return Mathf.Max(0f, setting.Value);
        }

        /// <summary>What a creature's drops are multiplied by.</summary>
        internal static float CreatureFactor(Character fallen)
        {
            if (fallen == null)
            {
                return 1f;
            }

            // Bosses are checked first, so a boss that is also in the animal faction gets the boss
            // multiplier.
            if (fallen.IsBoss())
            {
                return Of(BossLoot, "4 - Combat/Boss loot multiplier");
            }

            if (fallen.GetFaction() == Character.Faction.AnimalsVeg)
            {
                return Of(AnimalLoot, "4 - Combat/Animal loot multiplier");
            }

            return 1f;
        }

        internal static bool IsOre(GameObject item)
        {
            if (item == null)
            {
                return false;
            }

            string name = item.name;
            // This is an ordinal, case-sensitive substring test, so any prefab whose name contains
            // "Ore" or "Scrap" counts as ore.
            return name.IndexOf("Ore", StringComparison.Ordinal) >= 0
                || name.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }

        internal static float OreFactor(GameObject item)
        {
            if (!IsOre(item))
            {
                return 1f;
            }

            return Of(OreYield, "5 - Production/Ore yield multiplier");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static void ChestIn()
        {
            // On ThreadStatic fields, only the first thread sees an initializer; without one, the
            // count starts at 0 on every thread.
            InChest++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static Exception ChestOut(Exception __exception)
        {
            InChest--;
            return __exception;
        }

        /// <summary>Everything a container was given when it was made.</summary>
        /// <remarks>
        /// Only stackable items are scaled, and each result is kept between one and its own
        /// max stack.
        /// </remarks>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
        private static void MoreInChests(List<ItemDrop.ItemData> __result)
        {
            if (InChest <= 0 || __result == null || __result.Count == 0)
            {
                return;
            }

            float chest = Of(ChestLoot, "6 - World/Found chest loot multiplier");
            // A multiplier of about 1 would change nothing, so the list is not walked.
            if (Mathf.Approximately(chest, 1f))
            {
                return;
            }

            foreach (var item in __result)
            {
                // Unstackable items are never multiplied, so a chest never grows extra copies of
                // gear.
                if (item?.m_shared == null || item.m_shared.m_maxStackSize <= 1)
                {
                    continue;
                }

                int scaled = GatheringPatches.Scale(item.m_stack, chest);
                // The lower bound of 1 stops a multiplier such as 0.2 from scaling a stack away to
                // nothing.
                item.m_stack = Mathf.Clamp(scaled, 1, item.m_shared.m_maxStackSize);
            }
        }
    }
}
