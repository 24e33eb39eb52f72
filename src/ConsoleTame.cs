using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Sends the game's area tame command through Tame any creature while that
// option is on, so the console command and the panel tame the same way.
[HarmonyPatch]
internal static class ConsoleTame
{
    /// <summary>
    /// Set after the first successful redirect so the info line is logged once per session, not on
    /// every console call.
    /// </summary>
    private static bool _told;

    // false skips the game's own command once the mod has done the job itself.
    // Any failure leaves the game's own tame running.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TameAllInArea))]
    private static bool TameLikeThePanel(Vector3 point, float radius)
    {
        Player player = Player.m_localPlayer;
        if (!TameAny.On || player == null) return true;
        try
        {
            // Runs before the game's tame, so on success the game's own area tame never runs and
            // creatures are tamed only once.
            AdminPanel.TameNearby(point, radius);
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("The console tame command went through Tame any creature, the same as F9 tame, so creatures it makes tameable count too and each one is tamed through whoever owns it, within " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m of the spot it was asked for.");
            }
            return false;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("The console tame command could not use Tame any creature and fell back to the game's own tame: " + exception.Message);
            // Returning true lets the game's own tame run, so the console command still works when
            // the panel path throws.
            return true;
        }
    }
}
