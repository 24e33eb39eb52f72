using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The length of the night as a share of the day, editable.
///
/// The game's night is 30 percent of the day. The clock's rescale and the
/// morning the game wakes sleepers at are both patched from the same number,
/// so the world turns at the point the clock says it does.
/// </summary>
[HarmonyPatch]
internal static class Daylight
{
    internal static Synced<int> NightPercent;

    // Whether winter and summer change how long the night is, the way they
    // already change how cold and how hot it gets.
    internal static Synced<bool> SeasonsChangeDaylight;

    private const int GameNight = 30;

    // How far a season moves the night either way, in percent of the day.
    private const int SeasonSwing = 12;

    /// <summary>
    /// The percent of the day that is night right now.
    ///
    /// The log line is written only when the number changes.
    /// </summary>
    internal static int Night()
    {
        if (StepAside.IsAside("6 - World/Night length percent"))
        {
            return GameNight;
        }

        // The setting is held to 10–60 before the season moves it, so a season can take it to 0 or
        // 72 before the clamp below pulls it back to 10–70.
        int night = NightPercent != null ? Mathf.Clamp(NightPercent.Value, 10, 60) : GameNight;

        // Summer shortens the night and winter lengthens it, only while the
        // seasons are on.
        if (SeasonsChangeDaylight != null && SeasonsChangeDaylight.Value && Seasons.Active)
        {
            switch (Seasons.Current)
            {
                case Seasons.Season.Summer: night -= SeasonSwing; break;
                case Seasons.Season.Winter: night += SeasonSwing; break;
            }
        }

        night = Mathf.Clamp(night, 10, 70);

        // Remembers the last value so a number read every frame is logged only once per change;
        // the game's own length is not logged.
        if (night != _told)
        {
            _told = night;
            if (night != GameNight)
            {
                Plugin.Log.LogInfo($"Night now takes {night} percent of each day, where the game gives it {GameNight}.");
            }
        }

        return night;
    }

    /// <summary>
    /// Where the morning starts, as a fraction of the day: half the night.
    /// </summary>
    internal static float Dawn()
    {
        return Night() / 200f;
    }

    /// <summary>
    /// The inverse of the rescale: turns a rescaled day fraction back into
    /// the raw clock.
    /// </summary>
    internal static float Unscale(float light)
    {
        float dawn = Dawn();
        float half = 1f - dawn;

        // Inverts Rescale's three pieces; with a 30 percent night, dawn is 0.15, so a light of 0.5
        // maps back to 0.15 + 0.5 × 0.7 = 0.5.
        if (light >= 0.25f && light <= 0.75f)
        {
            return dawn + (light - 0.25f) / 0.5f * (half - dawn);
        }

        return light < 0.25f ? light / 0.25f * dawn : half + (light - 0.75f) / 0.25f * dawn;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
    private static bool Rescale(float fraction, ref float __result)
    {
        int night = Night();
        // At the game's own length the original rescale runs untouched.
        if (night == GameNight)
        {
            return true;
        }

        // Dawn is half the night: 30 percent gives 0.15, the night split evenly either side of
        // midnight.
        float dawn = night / 200f;
        float half = 1f - dawn;

        // Day maps dawn..1-dawn onto 0.25..0.75, and each night half maps onto a quarter, so 0.25
        // and 0.75 always mark sunrise and sunset.
        if (fraction >= dawn && fraction <= half)
        {
            __result = 0.25f + (fraction - dawn) / (half - dawn) * 0.5f;
        }
        else if (fraction < dawn)
        {
            __result = fraction / dawn * 0.25f;
        }
        else
        {
            __result = 0.75f + (fraction - half) / dawn * 0.25f;
        }

        return false;
    }

    /// <summary>
    /// The morning of the given day, moved with the night so that sleeping
    /// ends when the clock's dawn comes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
    private static void Morning(EnvMan __instance, int day, ref double __result)
    {
        int night = Night();
        if (night == GameNight || __instance == null)
        {
            return;
        }

        // Same dawn as Rescale, in seconds: day 3 of a 1200 s day at 40 percent night is 3600 +
        // 240 = 3840.
        __result = day * __instance.m_dayLengthSec + __instance.m_dayLengthSec * (night / 200.0);
    }

    /// <summary>
    /// -1 is never a valid night, so the first call always records.
    /// </summary>
    private static int _told = -1;
}
