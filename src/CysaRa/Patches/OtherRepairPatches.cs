using System.Linq;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // Another repair. Brivovel Absolute Overhaul has its own "Repair All" on the station, which
    // repairs every item in the bag for free at a station.
    [HarmonyPatch]
    internal static class OtherRepairPatches
    {
        /// <summary>
        /// Once a hook attempt has failed, no later attempt is made.
        /// </summary>
        private static bool _failed;

        // Hooks it once its plugin has built it, and only once.
        internal static void Hook()
        {
            var target = BrivovelRepairAll.Target();
            // Called on every InventoryGui Awake; this check makes repeat calls do nothing.
            if (target == null || _failed || BrivovelRepairAll.Hooked(target))
            {
                return;
            }
            // PatchLate reporting failure sets _failed, which stops further tries.
            _failed = !Plugin.PatchLate(typeof(BrivovelRepairAll));
        }

        // The other mod's Awake can run before ours does, or after, so the hook is tried when the
        // inventory screen wakes, by which time both plugins have loaded.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static void MeetOtherRepairs()
        {
            try
            {
                Hook();
            }
            catch (System.Exception caught)
            {
                _failed = true;
                Plugin.Log.LogWarning("Repair could not check Brivovel Absolute Overhaul's repair: " + caught.Message);
            }
        }

        // Brivovel's own repair now stands back for one of ours.
        [HarmonyPatch]
        private static class BrivovelRepairAll
        {
            private static bool _told;

            // The type is looked for across every loaded plugin, and Harmony is asked whether this
            // method is already hooked, so it is never hooked twice.
            internal static System.Reflection.MethodBase Target()
            {
                // Null plugin entries or unloaded instances are skipped; the first assembly that
                // defines the type wins.
                var type = System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(BepInEx.Bootstrap.Chainloader.PluginInfos.Values,
                                                     p => p?.Instance != null),
                        p => p.Instance.GetType().Assembly.GetType("Brivovel.Crafting.RepairService"))
                    .FirstOrDefault(t => t != null);
                return type == null ? null : AccessTools.Method(type, "RepairAll");
            }

            internal static bool Hooked(System.Reflection.MethodBase target)
            {
                var info = Harmony.GetPatchInfo(target);
                return info != null
                       && System.Linq.Enumerable.Any(info.Prefixes, p => p.PatchMethod.DeclaringType == typeof(BrivovelRepairAll));
            }

            private static bool Prepare()
            {
                var target = Target();
                // Prepare returning false makes Harmony skip the class, so the prefix never
                // stacks.
                return target != null && !Hooked(target);
            }

            private static System.Reflection.MethodBase TargetMethod()
            {
                return Target();
            }

            [HarmonyPrefix]
            private static bool LetOursRepair(ref bool __result)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogInfo(
                        "Repair: Brivovel Absolute Overhaul is installed and repairs every item in the bag for free at a station. "
                        + "When you click one item in the CysaRa Repair tab, or Repair cost is on, CysaRa does that repair "
                        + "and Brivovel's repair all stands back for that press. With both off, the station's Repair button does "
                        + "Brivovel's repair all.");
                }
                try
                {
                    // Only when neither an item pick nor the repair cost is active does Brivovel's
                    // own repair run.
                    if (!StationTabs.Picking && !GearBreaking.CostsApply(InventoryGui.instance))
                    {
                        return true;
                    }
                }
                catch (System.Exception)
                {
                    // If our state cannot be read, Brivovel's repair runs as if we were not there.
                    return true;
                }
                // Reported as done, so the caller behaves as though the repair happened while ours
                // handles it.
                __result = true;
                return false;
            }
        }
    }
}
