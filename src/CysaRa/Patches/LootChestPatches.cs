using System;
using HarmonyLib;
using CysaRa.Content;
using BepInEx.Logging;

namespace CysaRa.Patches
{
    // Loot chests on the game's own Container. These hang on the game's own methods
    // rather than reimplementing any of them, so the chest a player opens behaves as
    // one, with one difference: what they open is their own copy, and it is what gets
    // saved.
    [HarmonyPatch]
    internal static class LootChestPatches
    {
        // Once a swap has failed, loot chests stop swapping so chests keep working.
        // One line to the log, once.
        private static bool _swapBroken;

        /// <summary>
        /// Runs before the game changes the in-use flag, so IsInUse still shows the state from
        /// before this open.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "SetInUse")]
        private static void SwapCopies(Container __instance, bool inUse)
        {
            if (__instance == null || _swapBroken)
            {
                return;
            }

            try
            {
                if (inUse)
                {
                    // The copy is swapped in only on a fresh open, and only by the owner of the
                    // chest.
                    if (!__instance.IsInUse() && __instance.IsOwner())
                    {
                        LootChests.Begin(__instance);
                    }
                }
                else if (LootChests.Session == __instance)
                {
                    LootChests.End(__instance);
                }
            }
            catch (Exception ex)
            {
                // After this no chest swaps again until the game restarts, so a broken swap cannot
                // keep chests from opening.
                _swapBroken = true;
                Plugin.Log?.LogError("Loot chests turned themselves off so chests keep working: " + ex);
            }
        }

        // Skips the game's Save when the opener's copy was saved instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "Save")]
        private static bool SaveToTheOpenersCopy(Container __instance)
        {
            // True from SaveInstead means the opener's copy was saved already, so the game's Save
            // is skipped.
            return !LootChests.SaveInstead(__instance);
        }

        // Runs with the game's periodic change check, so a copy left open without
        // SetInUse false is still noticed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "CheckForChanges")]
        private static void CloseForgottenCopy(Container __instance)
        {
            LootChests.Watch(__instance);
        }

        /// <summary>
        /// Runs after the game has built its hover text, so that text can be changed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static void HoverForYou(Container __instance, ref string __result)
        {
            LootChests.Hover(__instance, ref __result);
        }

        // The local stack-all into a loot chest; a false stops the original.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "StackAll")]
        [HarmonyPriority(800)]
        private static bool NoStackingIntoLoot(Container __instance)
        {
            // A priority of 800 runs this before prefixes at the default priority, so a blocked
            // stack is stopped early.
            return !LootChests.BlockLocalStack(__instance);
        }

        // The owner's side of a stack request from another peer.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        [HarmonyPriority(800)]
        private static bool OwnerRefusesStacking(Container __instance, long uid)
        {
            // The owner refuses the request here, so a peer cannot stack into the chest even when
            // its own local block was passed.
            return !LootChests.RefuseStack(__instance, uid);
        }
    }
}
