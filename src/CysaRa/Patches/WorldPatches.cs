using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Two world options that have no presentation of their own, so they patch the game
    // directly: how long a day lasts, and how often the world is written down.
    //
    // The game's own save interval is read at Game.Awake, so the default setting keeps
    // the vanilla value untouched.
    [HarmonyPatch]
    internal static class WorldPatches
    {
        private static long _vanillaDayLength;
        private static long _applied;

        /// <summary>
        /// -1 marks "not read yet"; until Game.Awake records the vanilla value, save interval
        /// changes are ignored.
        /// </summary>
        private static float _vanillaSaveInterval = -1f;
        private static float _appliedSaveInterval = -1f;

        internal static void Init()
        {
            ConfigSync.Changed += (System.Action)Apply;
        }

        // 0 means the game's own day length, with 1800 seconds as the fallback.
        [HarmonyPatch(typeof(EnvMan), "Awake")]
        [HarmonyPostfix]
        private static void SetDayLength(EnvMan __instance)
        {
            _vanillaDayLength = __instance.m_dayLengthSec;
            // Resetting _applied forces the new EnvMan to be written and logged even when the
            // length is unchanged.
            _applied = 0;

            Apply();
        }

        [HarmonyPatch(typeof(Game), "Awake")]
        [HarmonyPostfix]
        private static void SetSaveInterval()
        {
            // Only the first Game.Awake is recorded, so a value this class already changed is
            // never taken as vanilla.
            if (_vanillaSaveInterval < 0f)
            {
                _vanillaSaveInterval = Game.m_saveInterval;
            }

            // Forces a fresh write, since the game may have reset the interval.
            _appliedSaveInterval = -1f;
            ApplySaveInterval();
        }

        internal static void Apply()
        {
            ApplySaveInterval();

            var instance = EnvMan.instance;
            if (instance == null || Plugin.DayLengthSeconds == null)
            {
                return;
            }

            var chosen = Plugin.DayLengthSeconds.Value;
            var length = chosen > 0 ? chosen
                : _vanillaDayLength > 0 ? _vanillaDayLength : 1800L;
            // Skips the write and log when nothing changed, so repeated config syncs stay quiet.
            if (instance.m_dayLengthSec == length && _applied == length)
            {
                return;
            }

            instance.m_dayLengthSec = length;
            _applied = length;
            Plugin.Log.LogInfo("Day length set to " + length + "s" + (chosen > 0 ? "." : " (the game's own)."));
        }

        private static void ApplySaveInterval()
        {
            if (_vanillaSaveInterval < 0f || Plugin.WorldSaveIntervalMinutes == null)
            {
                return;
            }

            var chosen = Plugin.WorldSaveIntervalMinutes.Value;
            // 30 means the game's own interval; any other value is minutes, e.g. 10 gives 600
            // seconds.
            var interval = chosen == 30
                ? _vanillaSaveInterval
                : chosen * 60f;

            if (Game.m_saveInterval == interval && _appliedSaveInterval == interval)
            {
                return;
            }

            Game.m_saveInterval = interval;
            _appliedSaveInterval = interval;
            Plugin.Log.LogInfo("World save interval set to " + interval + "s"
                + (chosen == 30 ? " (the game's own)." : "."));
        }
    }
}
