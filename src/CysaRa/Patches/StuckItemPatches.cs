using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Removes a creature-only weapon that has fallen under the ground, where nothing
    /// would ever bring it back.
    ///
    /// Only items counted as creature-only are touched, and only by the owner of the
    /// object, once they are more than a metre below the ground.
    /// </summary>
    [HarmonyPatch]
    internal static class StuckItemPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Floating), "TerrainCheck")]
        private static bool RemoveStuckCreatureWeapon(Floating __instance)
        {
            if (__instance == null || ZoneSystem.instance == null ||
                ZNetScene.instance == null)
                return true;

            var nview = __instance.GetComponent<ZNetView>();
            // Only the owner may destroy it, so a non-owner never removes an item someone else
            // controls.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return true;

            // "Name(Clone)" -> "Name": everything from "(Clone)" on is cut off and the
            // rest trimmed.
            string prefab = __instance.gameObject.name;
            int clone = prefab.IndexOf("(Clone)");
            if (clone >= 0)
                prefab = prefab.Substring(0, clone);
            prefab = prefab.Trim();

            if (!Content.CompanionCombat.IsCreatureOnly(prefab))
                return true;

            // A metre of margin, so a weapon lying in a hollow is never taken for one
            // that fell into the ground.
            Vector3 at = __instance.transform.position;
            // Keeps items lying no more than a metre below the ground height.
            if (at.y - ZoneSystem.instance.GetGroundHeight(at) >= -1f)
                return true;

            Plugin.Log.LogInfo($"Removed a {prefab} that was stuck falling under the " +
                $"ground at {at.ToString("F0")}.");
            ZNetScene.instance.Destroy(__instance.gameObject);
            // Skips the game's terrain check for the destroyed object.
            return false;
        }
    }
}
