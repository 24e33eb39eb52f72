using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// How far a part carries the weight on it, and how much the material will take
    /// before it cracks.
    /// </summary>
    [HarmonyPatch]
    internal static class SupportPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        private static void CarryFurther(WearNTear __instance,
            ref float maxSupport, ref float horizontalLoss, ref float verticalLoss)
        {
            // No config means 1; otherwise the setting is held between 1 and 5.
            float setting = Plugin.StructuralSupportMultiplier == null
                ? 1f : Mathf.Clamp(Plugin.StructuralSupportMultiplier.Value, 1f, 5f);

            // Without a part only the overall setting applies.
            float reach = 1f, strength = 1f;
            if (__instance != null)
            {
                reach = Content.MaterialSupport.ReachOf(__instance.m_materialType);
                strength = Content.MaterialSupport.StrengthOf(__instance.m_materialType);
            }

            float reachNow = setting * reach;
            // Dividing the loss by reach spreads support further: at 2, a loss of 10 per step
            // becomes 5. Zero or negative reach would divide badly, so it is skipped.
            if (reachNow != 1f && reachNow > 0f)
            {
                horizontalLoss = horizontalLoss / reachNow;
                verticalLoss = verticalLoss / reachNow;
            }
            if (strength != 1f)
                maxSupport = maxSupport * strength;
        }
    }
}
