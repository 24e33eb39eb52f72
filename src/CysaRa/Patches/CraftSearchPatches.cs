using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // The crafting tab can be narrowed by typing in a search field. The recipe list is a fixed
    // pool of slots and the game fills them from its own list; the filter runs after the game
    // has filled it.
    //
    // While a search box takes typing, Chat.HasFocus() answers yes, which is the switch the
    // game's own keys are behind, so typing does not set them off.
    [HarmonyPatch]
    internal static class CraftSearchPatches
    {
        /// <summary>
        /// Runs before the game fills the list, so the search field and categories exist by the
        /// time it does.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void AddSearchField(InventoryGui __instance)
        {
            // A smaller list than the last one the game drew (a new crafting station, or a
            // change elsewhere) needs the cells built from scratch — a cell is reused as it is,
            // and a leftover one would carry its title and icon straight onto the next recipe
            // that lands on it. The same goes for the categories.
            if (CraftSearch.WillRebuild(__instance)) CraftCategories.Remove();

            // Each Ensure may be called every time; it only builds what is not there yet.
            CraftSearch.Ensure(__instance);
            CraftCategories.Ensure(__instance);
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void FilterRecipes(InventoryGui __instance)
        {
            // Categories filter first, then the search narrows what is left.
            CraftCategories.Filter(__instance);
            CraftSearch.Filter(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static void ClearSearch() => CraftSearch.Closed();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Chat), "HasFocus")]
        private static void TypingInSearch(ref bool __result)
        {
            // Only turns false into true, so the chat's own focus is never hidden.
            if (!__result && (CraftSearch.Typing || MapPinSearch.Typing)) __result = true;
        }
    }
}
