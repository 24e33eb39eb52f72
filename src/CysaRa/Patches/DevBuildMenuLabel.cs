using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Marks a development build in the start menu, so it cannot be mistaken for the one
    // that other players have.
    //
    // The line is added to the version label once, after whatever text is already there.
    [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
    internal static class DevBuildMenuLabel
    {
        /// <summary>
        /// The patch is applied only when a dev build text is set.
        /// </summary>
        private static bool Prepare() => Plugin.DevBuild.Length > 0;

        private static void Postfix(FejdStartup __instance)
        {
            if (__instance == null || __instance.m_versionLabel == null) return;

            string line = Loc.T("devbuild_menu", Plugin.DevBuild);
            string text = __instance.m_versionLabel.text ?? "";
            // The contains check keeps the line from being added again each time the menu is set
            // up.
            if (!text.Contains(line)) __instance.m_versionLabel.text = text.Length > 0 ? text + "   " + line : line;
        }
    }
}
