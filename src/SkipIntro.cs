// ---------------------------------------------------------------------------
// Skips the startup logos and stops the opening film. The logos are turned off
// through four switches on the startup screen, found by reflection; the film is
// a cinematic, which is a manager rather than a scene object, so its own stop is
// what folds it away.

using System;
using System.Reflection;
using HarmonyLib;

namespace CysaRa.Content
{
    // SafeAccess-style field probes: a version without the expected switches stands
    // this off cleanly and the logos play as the game shipped them.
    internal static class SkipIntro
    {
        /// <summary>
        /// The index of each name is the index SkipLogos writes to, so the order of this array
        /// matters.
        /// </summary>
        private static readonly string[] LogoFieldNames =
        {
            "_showLogos", "_logosSkippable", "_skipAllAtOnce", "_skipped"
        };

        /// <summary>
        /// Searched for once. A failed search is cached as null, so it is never retried this
        /// session.
        /// </summary>
        private static FieldInfo[] _logoFields;
        private static bool _lookedForFields;
        private static bool _off;
        private static bool _reported;

        internal static bool Wanted
        {
            get { return Plugin.SkipIntroEnabled != null && Plugin.SkipIntroEnabled.Value; }
        }

        // The opening film is a cinematic, which is a manager rather than a scene object:
        // found by name, so a version that left the type behind simply has nothing to stop.
        internal static void StopCinematic()
        {
            try
            {
                MethodInfo stop = AccessTools.Method(AccessTools.TypeByName("CinematicsManager"), "Stop");
                if (stop != null) stop.Invoke(null, null);
            }
            catch (Exception e) { Plugin.Log.LogDebug("The opening film would not stop: " + e.Message); }
        }

        // Turns the logos off on every startup screen already loaded.
        internal static void Run()
        {
            if (!Wanted) return;
            StopCinematic();
            // Covers startup screens loaded before SkipLogos was hooked.
            var loaders = UnityEngine.Object.FindObjectsOfType<SceneLoader>();
            for (int i = 0; i < loaders.Length; i++) SkipLogos(loaders[i]);
        }

        internal static void SkipLogos(SceneLoader loader)
        {
            // Once stood down, this stays off for the rest of the session.
            if (_off || !Wanted || loader == null) return;
            FieldInfo[] flags = LogoFields();
            if (flags == null) return;
            try
            {
                // Indices follow LogoFieldNames. Showing is turned off, and skipping is set as
                // allowed, all at once and already done.
                flags[0].SetValue(loader, false); // _showLogos
                flags[1].SetValue(loader, true);  // _logosSkippable
                flags[2].SetValue(loader, true);  // _skipAllAtOnce
                flags[3].SetValue(loader, true);  // _skipped
            }
            catch (Exception e)
            {
                StandDown("Skip intro could not turn the startup logos off on this version of Valheim, "
                    + "so they play as the game shipped them and nothing else in CysaRa is affected: " + e.Message);
            }
        }

        private static FieldInfo[] LogoFields()
        {
            if (_lookedForFields) return _logoFields;
            _lookedForFields = true;
            var found = new FieldInfo[LogoFieldNames.Length];
            for (int i = 0; i < found.Length; i++)
            {
                FieldInfo field = AccessTools.Field(typeof(SceneLoader), LogoFieldNames[i]);
                // A field that exists but is not a bool is treated the same as a missing one,
                // because SetValue with a bool would fail on it.
                if (field == null || field.FieldType != typeof(bool))
                {
                    StandDown("Skip intro expects Valheim's startup screen to carry a " + LogoFieldNames[i]
                        + " switch and this version of the game does not have it, so the logos play as the game "
                        + "shipped them. A Valheim update most likely changed the startup screen. Nothing else in "
                        + "CysaRa is affected.");
                    return null;
                }
                found[i] = field;
            }
            _logoFields = found;
            return _logoFields;
        }

        private static void StandDown(string message)
        {
            _off = true;
            // Clearing the fields and setting _off means no later call touches the startup screen.
            // The warning is logged only once.
            _logoFields = null;
            if (!_reported) { _reported = true; Plugin.Log?.LogWarning(message); }
        }
    }
}
