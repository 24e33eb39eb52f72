using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix crossplay join code keeps trying instead of giving up.
    ///
    /// The code people type to join a crossplay server is checked with PlayFab. When PlayFab's
    /// answer comes back without a lobby list, or the game's check breaks on the answer, the check
    /// is scheduled again instead of stopping. After enough failures in a row the join code itself
    /// is asked for again.
    /// </summary>
    [HarmonyPatch]
    internal static class StabilityJoinCode
    {
        // How long the game waits before it checks again.
        internal const float AskAgainSeconds = 3f;

        // After this many failed checks in a row, the check asks PlayFab for a new join code.
        internal const int AsksBeforeNewCode = 10;

        /// <summary>
        /// Null when the field cannot be found, which turns the whole fix off through Applies.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZPlayFabMatchmaking, float> RetryIn =
            SafeAccess.FieldRef<ZPlayFabMatchmaking, float>("m_retryIn");

        // The game's own handler for session changes, used to ask for a new join code.
        private static readonly MethodInfo SessionUpdated =
            AccessTools.Method(typeof(ZPlayFabMatchmaking), "OnSessionUpdated");

        /// <summary>
        /// Counts failed checks in a row. Any good answer resets it to zero, and asking for a new
        /// code resets it too.
        /// </summary>
        private static int _asks;

        internal static bool Applies
        {
            // Both the switch and the retry field are needed, because Again writes that field.
            get { return StabilityFixes.On(StabilityFixes.JoinCode) && RetryIn != null; }
        }

        // An answer that is missing or carries no lobby list counts as no answer.
        internal static bool HalfAnswer(object result)
        {
            if (result == null) return true;
            // A lobby list is counted only when it can be enumerated. A field or property of any
            // other type, or none at all, counts as a half answer.
            return !(Member(result, "Lobbies") is IEnumerable);
        }

        // Enough failed checks in a row and the code itself is asked for again.
        internal static bool NewCodeNext(int asks)
        {
            // With the limit at 10, the tenth failure in a row asks for a new code instead of
            // retrying.
            return asks >= AsksBeforeNewCode;
        }

        /// <summary>
        /// Fields are tried before properties. A null result means the member is missing or holds
        /// null.
        /// </summary>
        private static object Member(object target, string name)
        {
            Type type = target.GetType();
            FieldInfo field = AccessTools.Field(type, name);
            if (field != null) return field.GetValue(target);
            PropertyInfo property = AccessTools.Property(type, name);
            return property == null ? null : property.GetValue(target, null);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
        [HarmonyPriority(Priority.Low)]
        private static bool AskAgainOnHalfAnswer(ZPlayFabMatchmaking __instance, object result, bool __runOriginal)
        {
            // When another prefix has already skipped the original, this one changes nothing.
            if (!__runOriginal || __instance == null || !Applies) return __runOriginal;
            try
            {
                if (!HalfAnswer(result))
                {
                    // Returning true lets the game handle a good answer its own way. The count
                    // restarts only after the game's check finishes without throwing.
                    return true;
                }
                Again(__instance, "PlayFab sent back an answer with no lobby list");
                // The game's handler is skipped, so it never reads the half answer.
                return false;
            }
            catch (Exception error)
            {
                StabilityFixes.WarnOnce("join_code_read", "Fix crossplay join code could not read " +
                    "PlayFab's answer, so the game checks it on its own: " + error.Message);
                // If the answer cannot be read, the fix stays out of the way and the game's own
                // check runs.
                return true;
            }
        }

        // Runs only when the game's check returned without throwing.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
        private static void GoodAnswerHandled(bool __runOriginal)
        {
            if (__runOriginal) _asks = 0;
        }

        // When the game's check throws on the answer, the exception is swallowed and the check
        // is scheduled again.
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
        private static Exception KeepTheServerListed(ZPlayFabMatchmaking __instance, Exception __exception)
        {
            // Only thrown exceptions are handled. A normal return passes through untouched.
            if (__exception == null || __instance == null || !Applies) return __exception;
            try
            {
                Caught++;
                Again(__instance, "the game's check broke on PlayFab's answer (" +
                    __exception.GetType().Name + ")");
                // Returning null swallows the exception. If scheduling the retry throws, the
                // original exception is rethrown instead.
                return null;
            }
            catch (Exception) { return __exception; }
        }

        internal static int AskedAgain;
        internal static int NewCodes;
        internal static int Caught;

        // A check that fails ten times in a row puts the code itself in doubt, and asks
        // PlayFab for a new one; otherwise the check runs again after a short wait.
        private static void Again(ZPlayFabMatchmaking matchmaking, string why)
        {
            _asks++;
            // When OnSessionUpdated cannot be found, failures keep retrying and the code is never
            // renewed.
            if (NewCodeNext(_asks) && SessionUpdated != null)
            {
                _asks = 0;
                NewCodes++;
                // The enum type is read from the handler's first parameter, so
                // "RegenerateJoinCode" must be one of its names or Enum.Parse throws.
                object request = Enum.Parse(SessionUpdated.GetParameters()[0].ParameterType,
                    "RegenerateJoinCode");
                Plugin.Log.LogWarning("The crossplay join code check failed " +
                    AsksBeforeNewCode + " times in a row, so Fix crossplay join code asks PlayFab " +
                    "for a new join code. Last time " + why + ".");
                SessionUpdated.Invoke(matchmaking, new object[] { request });
                // No retry time is set here, because a new code replaces the old check.
                return;
            }
            AskedAgain++;
            // The game reads this field to decide when to check again.
            RetryIn(matchmaking) = AskAgainSeconds;
            Plugin.Log.LogWarning("The crossplay join code check failed because " + why +
                ". Without a fix the server would stay offline until a restart. Fix crossplay join code " +
                "asks again in " + AskAgainSeconds + " seconds (" + _asks + " of " +
                AsksBeforeNewCode + ").");
        }
    }
}
