/*
 * Two Harmony prefixes hand PlayerProfile's data save and disk save to ServerCharacters, and
 * InPlace can confirm both are installed. KeepLocalPlayerData runs first among prefixes and skips
 * the game's save whenever CaptureOnSave reports true. On an exception it skips the save only if
 * ServerCharacters owns the profile. PutLocalDataBack runs last and returns nothing, so the disk
 * save always goes ahead after the guard.
 */
using System;
using System.Reflection;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // Two prefixes guard the ways the game writes the character files
    // while a character is held by the server.
    //   - SavePlayerData: every save of the character while playing.
    //   - Save(PlayerProfile): the disk save of the profile.
    [HarmonyPatch]
    internal static class ServerCharacterGuards
    {
        /// <summary>
        /// 0 means not yet checked, 1 means both patches were found, and -1 means one is missing.
        /// The first answer is kept for good, so a patch applied later does not change it.
        /// </summary>
        private static int _checked;

        // Checks once that both prefixes are actually installed on the
        // save methods.
        internal static bool InPlace()
        {
            if (_checked != 0) return _checked > 0;
            // The && stops early, so the second lookup is skipped when the first patch is missing.
            bool ok = Has(AccessTools.Method(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData)), nameof(KeepLocalPlayerData))
                && Has(AccessTools.Method(typeof(PlayerProfile), nameof(PlayerProfile.Save), null, null), nameof(PutLocalDataBack));
            _checked = ok ? 1 : -1;
            return ok;
        }

        private static bool Has(MethodBase method, string name)
        {
            if (method == null) return false;
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            // A patch matches only if it is a prefix declared in this class under the given method
            // name.
            foreach (Patch patch in info.Prefixes)
            {
                if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(ServerCharacterGuards) && patch.PatchMethod.Name == name) return true;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
        private static bool KeepLocalPlayerData(PlayerProfile __instance, Player player)
        {
            // A true capture means the data was handled here, so the game's own save is skipped.
            try { return !ServerCharacters.CaptureOnSave(__instance, player); }
            catch (Exception e)
            {
                bool owns = ServerCharacters.OwnsProfile(__instance);
                Plugin.Log.LogError("Server characters: the save guard hit a problem" + (owns ? ", so the local character data was left as it was: " : ": ") + e.Message);
                // On failure, the local data is left unwritten only when ServerCharacters owns the
                // profile.
                return !owns;
            }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save), null)]
        private static void PutLocalDataBack(PlayerProfile __instance)
        {
            // Errors are logged and swallowed. Since this prefix returns void, the game's disk
            // save always runs.
            try { ServerCharacters.GuardDiskSave(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Server characters: the disk save guard hit a problem: " + e.Message); }
        }
    }
}
