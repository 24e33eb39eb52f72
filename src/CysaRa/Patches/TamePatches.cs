using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Lets a tamed creature that the game only lets you pet be told to follow or stay.
    ///
    /// Tameable.Interact reads m_commandable, so the flag is switched on only for the
    /// length of that call and switched back off in a finalizer, so nothing else sees it.
    /// </summary>
    [HarmonyPatch]
    internal static class TamePatches
    {
        /// <summary>
        /// Prefab names already logged, so each kind is reported once per session.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Either of the two settings is enough to open it for every tame.
        /// </summary>
        private static bool FollowUnlocked
        {
            get
            {
                bool everyone = Plugin.AllTamesCanFollow != null && Plugin.AllTamesCanFollow.Value;
                bool portals = Plugin.TamesFollowThroughPortals != null &&
                    Plugin.TamesFollowThroughPortals.Value;
                return everyone || portals;
            }
        }

        private static string _wordsLanguage;
        private static float _wordsUntil;
        private static bool _wordsPad;
        private static string _pet, _follow, _words;

        /// <summary>
        /// Whether a creature is one this is for: tamed, not already commandable, driven
        /// by MonsterAI, and either saddled or unlocked by a setting.
        /// </summary>
        internal static bool Applies(Tameable tameable)
        {
            // Creatures the game already commands are left to the game.
            if (tameable == null || tameable.m_commandable ||
                (!FollowUnlocked && !Mounts.Saddled(tameable)))
                return false;
            if (tameable.GetComponent<MonsterAI>() == null)
                return false;
            var character = tameable.GetComponent<Character>();
            return character != null && character.IsTamed() && !(character is Player);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static void LetAnyTameFollow(Tameable __instance, Humanoid user, bool hold,
            bool alt, out bool __state)
        {
            __state = false;
            // Holding, the alternate action or crouching out of mount reach keep the normal
            // behaviour and leave the flag off.
            if (hold || alt || user == null || user.IsCrouching() &&
                !MountReach.Ready(__instance, user) || !Applies(__instance))
                return;

            __instance.m_commandable = true;
            // Marks that this call switched the flag on, so the finalizer turns it off only then.
            __state = true;

            string prefab = __instance.gameObject.name;
            if (Logged.Add(prefab))
                Plugin.Log.LogInfo($"Follow or stay command unlocked on {prefab}, which the " +
                    $"game only lets you pet. Saddled mount: " +
                    $"{Mounts.Saddled(__instance)}, All tames can follow: " +
                    $"{Plugin.AllTamesCanFollow != null && Plugin.AllTamesCanFollow.Value}, " +
                    $"Tames follow through portals: " +
                    $"{Plugin.TamesFollowThroughPortals != null && Plugin.TamesFollowThroughPortals.Value}.");
        }

        /// <summary>
        /// A finalizer runs even if Interact throws, so the flag never stays on.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static Exception RestoreCommandable(Tameable __instance, bool __state,
            Exception __exception)
        {
            if (__state && __instance != null)
                __instance.m_commandable = false;
            // Passed on unchanged; the error is not swallowed.
            return __exception;
        }

        /// <summary>
        /// Replaces the pet prompt with the follow or stay prompt, and adds the crouched
        /// key for petting as a second line.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void DescribeFollow(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !Applies(__instance))
                return;

            // Read once a second rather than every frame the cursor rests on a creature.
            string language = Localization.instance.GetSelectedLanguage();
            // Also rebuilt on language change or switching between gamepad and keyboard, since
            // both change the key text.
            if (_words == null || !string.Equals(language, _wordsLanguage, StringComparison.Ordinal) ||
                Time.time >= _wordsUntil || ZInput.IsGamepadActive() != _wordsPad)
            {
                _wordsLanguage = language;
                _wordsUntil = Time.time + 1f;
                _wordsPad = ZInput.IsGamepadActive();
                _pet = Localization.instance.Localize("$KEY_Use</b></color>] $hud_pet");
                _follow = Localization.instance.Localize("$KEY_Use</b></color>] ") +
                    Loc.T("rest_tame_follow_stay");
                _words = "\n[<color=yellow><b>" + Loc.T("rest_tame_crouch_key",
                    Localization.instance.Localize("$KEY_Use")) + "</b></color>] " +
                    Localization.instance.Localize("$hud_pet");
            }

            string token = _pet;
            int where = __result.IndexOf(token, StringComparison.Ordinal);
            // If the pet prompt is not there the hover text is left unchanged.
            if (where < 0)
                return;

            string replacement = _follow;
            string extra = _words;
            int end = __result.IndexOf('\n', where);
            if (end < 0)
                end = __result.Length;

            // The pet prompt becomes the follow prompt; the rest of its line follows, then the pet
            // line, then the remaining lines.
            __result = __result.Substring(0, where) + replacement + extra +
                __result.Substring(where + token.Length, end - where - token.Length) +
                __result.Substring(end);
        }
    }
}
