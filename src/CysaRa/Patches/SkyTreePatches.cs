/*
 * A postfix on each EnvMan update deactivates the child named YggdrasilBranch while the
 * HideSkyTree option is on, and reactivates it once the option is off. It caches the EnvMan and
 * the branch, and uses _hidden to remember whether this code did the hiding, so it reactivates
 * only what it turned off itself. Every run is timed through Timing.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Hides the sky tree while the option asks for it, and shows it again
    // once the option is turned off.
    [HarmonyPatch]
    internal static class SkyTreePatches
    {
        private static EnvMan _envFor;
        private static GameObject _skyTree;
        private static bool _hidden;

        /// <summary>
        /// The timing slot is registered once, when the class is initialised.
        /// </summary>
        private static readonly int ShowOrHideSkyTreeTiming = Timing.Part("The sky tree after EnvMan.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "Update")]
        private static void ShowOrHideSkyTree(EnvMan __instance)
        {
            // The finally block records the time for every call, including early returns.
            long started = Timing.Begin();
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // The branch is looked up again whenever the environment changes.
                if (_envFor != __instance)
                {
                    _envFor = __instance;
                    // A freshly found branch was not hidden by this code, so the flag starts
                    // false.
                    _hidden = false;
                    Transform branch = __instance.transform.Find("YggdrasilBranch");
                    _skyTree = branch != null ? branch.gameObject : null;
                }

                if (_skyTree == null)
                {
                    return;
                }

                bool hide = Plugin.HideSkyTree != null && Plugin.HideSkyTree.Value;
                // Checking activeSelf avoids calling SetActive on every frame once the branch is
                // hidden.
                if (hide && _skyTree.activeSelf)
                {
                    _skyTree.SetActive(false);
                    _hidden = true;
                    return;
                }

                // The branch is reactivated only if this code hid it, so a branch the game
                // deactivated stays off.
                if (!hide && _hidden)
                {
                    _skyTree.SetActive(true);
                    _hidden = false;
                }
            }
            finally
            {
                Timing.Add(ShowOrHideSkyTreeTiming, started);
            }
        }
    }
}
