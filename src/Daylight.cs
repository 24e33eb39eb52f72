using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How much of the day is night. The game makes night 30 percent of each day. Set it higher for longer nights and lower for shorter ones.
    /// With Seasons on, the night also stretches and shortens with the season, so winter brings more night.
    /// <para>This works by changing how the day's light is laid out, not by speeding the day up. The day still runs dawn, day, dusk and night in order.
    /// Night stays under a quarter of the light and every other part stays above it, so the game's own rules for what spawns, and when, keep working.
    /// The day still turns at the same pace, so a longer night comes out of the daytime rather than adding to the day.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class Daylight
    {
        // How much of the day is night. 30 is the game's own night and leaves the day alone.
        internal static Synced<int> NightPercent;
        // Whether summer nights are shorter and winter nights longer when Seasons is on.
        internal static Synced<bool> SeasonsChangeDaylight;
        // The game's night length, in percent of each day.
        private const int GameNight = 30;
        // How much the night stretches and shortens over the year when it follows the seasons.
        private const int SeasonSwing = 12;
        // Whether the night stretches and shortens smoothly over the year, instead of stepping with each season.
        internal static Synced<bool> FollowsYear;
        // The night length last logged, so each change in length is logged only once.
        private static int _told = -1;

        /// <summary>True when the night follows the smooth swing over the year, and false when it steps with each season.</summary>
        internal static bool Smooth { get { return FollowsYear != null && FollowsYear.Value; } }

        /// <summary>How much the night is stretched or shortened today, in percent, for the seasons. Zero when nothing changes with the season.</summary>
        internal static float Swing()
        {
            // Smooth is checked before the season switch, so the smooth yearly swing applies even
            // when SeasonsChangeDaylight is off.
            if (!Seasons.Active) return 0f;
            if (Smooth) return SeasonSwing * Seasons.WinterLean(Seasons.YearPosition());
            if (SeasonsChangeDaylight == null || !SeasonsChangeDaylight.Value) return 0f;
            switch (Seasons.Current)
            {
                // With the game's 30, a summer night takes 18 percent and a winter night 42.
                case Seasons.Season.Summer: return -SeasonSwing;
                case Seasons.Season.Winter: return SeasonSwing;
                default: return 0f;
            }
        }

        /// <summary>The night length the player chose, in percent of each day, including the season's stretching when that is on.</summary>
        internal static float Night()
        {
            // Returning exactly 30 here also makes Rescale and Morning leave the game's own day
            // alone.
            if (StepAside.IsAside("6 - World/Night length percent")) return GameNight;
            // The player's part is held to 10 to 60 and the season can push it to 70, so a 60
            // night in winter becomes 72, then 70. A 10 night in summer stays at 10.
            float chosen = NightPercent != null ? Mathf.Clamp(NightPercent.Value, 10, 60) : GameNight;
            chosen = Mathf.Clamp(chosen + Swing(), 10f, 70f);

            // Log the night length once each time it changes.
            int shown = Mathf.RoundToInt(chosen);
            // _told starts at -1, so the first call always records a length. The game's own 30 is
            // recorded but not logged.
            if (shown != _told)
            {
                _told = shown;
                if (chosen != GameNight) Plugin.Log.LogInfo("Night now takes " + shown + " percent of each day, where the game gives it 30.");
            }
            return chosen;
        }

        /// <summary>Where daytime starts, as a fraction of the day. Half of the night falls before it and half after dusk.</summary>
        internal static float Dawn() { return Night() / 200f; }

        /// <summary>The inverse of the rescale below. Maps a scaled-light value back to the day fraction it came from.</summary>
        internal static float Unscale(float light)
        {
            float dawn = Dawn();
            float stay = 1f - dawn;
            // Light from 0.25 to 0.75 is daytime and maps back between dawn and dusk. The two
            // branches below map the night ends back.
            if (light >= 0.25f && light <= 0.75f) return dawn + (light - 0.25f) / 0.5f * (stay - dawn);
            if (light < 0.25f) return light / 0.25f * dawn;
            return stay + (light - 0.75f) / 0.25f * dawn; // Between 0.75 and 1, the last stretch of night.
        }

        /// <summary>Lays the day's light out around the player's night length, keeping the parts in the game's order.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
        private static bool Rescale(float fraction, ref float __result)
        {
            float night = Night();
            // The game's own night keeps everything where the game put it, so the usual day does not change.
            if (night == GameNight) return true;

            // For a 40 percent night, dawn is 0.2 and dusk 0.8. Fraction 0.5 gives light 0.5, and
            // fraction 0.1 gives 0.125, which is still night.
            float dawn = night / 200f; // Each end of the day gets half of the night.
            float stay = 1f - dawn;

            // Dawn maps to exactly 0.25 and dusk to 0.75, so the light has no jump at either edge.
            if (fraction >= dawn && fraction <= stay) __result = 0.25f + (fraction - dawn) / (stay - dawn) * 0.5f; // Daytime, from dawn to dusk.
            else if (fraction < dawn) __result = fraction / dawn * 0.25f; // All of it stays under a quarter, so it is still night, now shorter or longer by the player's choice.
            else __result = 0.75f + (fraction - stay) / dawn * 0.25f; // The last stretch of night, when the game runs the light back up toward the next dawn.
            // Skips the game's own RescaleDayFraction so the value set here stands.
            return false;
        }

        /// <summary>Starts the morning when the player's night has ended. When the night is longer, this is a little later than the game's own morning.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
        private static void Morning(EnvMan __instance, int day, ref double __result)
        {
            // For an 1800 s day and a 40 percent night, morning on day 3 starts at 5400 + 360 =
            // 5760 s.
            float night = Night();
            // Without an EnvMan instance the game's own morning is kept.
            if (night == GameNight || __instance == null) return;
            // The point where the first half of the night ends.
            __result = (day * (double)__instance.m_dayLengthSec) + __instance.m_dayLengthSec * (night / 200.0);
        }
    }
}
