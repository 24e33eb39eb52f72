using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Gives the player who opens a chest their own copy of it, saves that copy
    /// in place of the chest, and keeps stacking out of such chests.
    /// </summary>
    [HarmonyPatch]
    internal static class LootChestPatches
    {
        /// <summary>
        /// Adds the loot chest's own line to the chest's hover text.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void HoverForYou(Container __instance, ref string __result)
        {
            LootChests.Hover(__instance, ref __result);
        }

        /// <summary>
        /// Once set, it stays set for the rest of the session and every later open or close passes
        /// through untouched.
        /// </summary>
        private static bool _swapBroken;

        /// <summary>
        /// Begins a copy when the owner opens a chest nobody is using, and ends it
        /// when that chest is closed. A throw turns the feature off so chests keep
        /// working as usual.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static void SwapCopies(Container __instance, bool inUse)
        {
            if (__instance == null || _swapBroken)
                return;
            try
            {
                if (inUse)
                {
                    // Runs before the game marks the chest in use, so IsInUse still shows whether
                    // anyone else has it open. Only the chest's owner starts a copy.
                    if (!__instance.IsInUse() && __instance.IsOwner())
                        LootChests.Begin(__instance);
                }
                else if (LootChests.Session == __instance)
                {
                    LootChests.End(__instance);
                }
            }
            catch (System.Exception ex)
            {
                _swapBroken = true;
                Plugin.Log?.LogError("Loot chests turned themselves off so chests keep working: " + ex);
            }
        }

        /// <summary>
        /// Any save on a copy goes to its own chest instead.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.Save))]
        private static bool SaveToTheOpenersCopy(Container __instance)
        {
            // Returns false, skipping the game's save, only when the save was sent to the copy's
            // chest.
            return !LootChests.SaveInstead(__instance);
        }

        /// <summary>
        /// Sends a copy home when its owner walks off and leaves it open.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
        private static void CloseForgottenCopy(Container __instance)
        {
            LootChests.Watch(__instance);
        }

        /// <summary>
        /// Stacking into a loot chest is refused locally, and refused by the owner
        /// besides, so a request sent by hand cannot do it either.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
        [HarmonyPriority(Priority.First)]
        private static bool NoStackingIntoLoot(Container __instance)
        {
            return !LootChests.BlockLocalStack(__instance);
        }

        /// <summary>
        /// The owner refuses a stack request by uid even when it did not start on this client.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestStack))]
        [HarmonyPriority(Priority.First)]
        private static bool OwnerRefusesStacking(Container __instance, long uid)
        {
            return !LootChests.RefuseStack(__instance, uid);
        }

    }
}
