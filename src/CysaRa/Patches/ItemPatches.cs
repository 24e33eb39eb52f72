using System;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // Retunes the item database once it has its item data, and again when
    // it copies another database.
    //
    // Each step is wrapped on its own, so one failing does not stop the rest.
    [HarmonyPatch]
    internal static class ItemPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AfterObjectDbAwake() { Apply("ObjectDB.Awake"); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void AfterObjectDbCopy() { Apply("ObjectDB.CopyOtherDB"); }

        /// <summary>
        /// Runs again after CopyOtherDB because the copy brings in fresh item data that the earlier
        /// tuning never touched.
        /// </summary>
        private static void Apply(string when)
        {
            try
            {
                ItemTuning.ApplyToLoadedItems();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Item tuning failed after " + when +
                    ", so items keep their game values for now. Other mods' items still load. " + e);
            }

            try
            {
                // Only a report, so a failure here is logged at debug level.
                TieredPortals.ReportBlocked();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not list what portals will not take: " + e.Message);
            }

            try
            {
                RecipeTuning.ApplyToLoadedRecipes();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Recipe tuning failed after " + when +
                    ", so recipes keep their game values for now. Other mods' recipes still load. " + e);
            }
        }
    }
}
