/*
 * Lets a player mount a tamed, saddled creature by using its body rather than its saddle, and
 * rewrites its hover text to match. Ready holds every check; Ride and both patches go through it,
 * so the hover text only offers riding when a use would actually mount. The prefix on
 * Tameable.Interact turns a plain use into a saddle Interact. The postfix on GetHoverText swaps
 * the pet line for a ride line and moves pet or follow onto the crouch key. Localized strings are
 * cached in static fields and rebuilt only when the language or gamepad state changes.
 */
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Lets a player mount a saddled, tamed rideable by using the creature's body,
    /// and rewrites its hover text to show the ride key.</summary>

    [HarmonyPatch]
    internal static class MountReach
    {
        /// <summary>
        /// These static fields form the hover-text cache; _pet being null means it has never been
        /// built.
        /// </summary>
        private static string _language;

        private static bool _pad;
        private static string _pet;
        private static string _ride;
        private static string _follow;
        private static string _petCrouch;

        internal static bool Ready(Tameable tame, Humanoid user)
        {
            Player player = user as Player;

            // Player.m_localPlayer passed from RideLine may be null, which fails the cast check
            // here and hides the ride line.
            if (player == null || tame == null || !Mounts.Enabled
                || player.IsRiding() || !tame.IsTamed()) return false;

            Sadle saddle = tame.m_saddle;
            // The saddle must be the one named MP_Saddle and counted as saddled by Mounts; any
            // other saddle keeps the game's normal behaviour.
            if (saddle == null || saddle.m_attachPoint == null
                || saddle.gameObject.name != "MP_Saddle"
                || !Mounts.Saddled(tame)) return false;
            if (Mounts.Find(tame) is not { Kind: { Grafted: true } })
                return false;

            if (WildDragonRide.Young(tame)) return false;
            if (saddle.HaveValidUser() || Mounts.Blocked(saddle, null, false)) return false;

            // The distance is measured to the saddle's attach point, not the creature's root, and
            // must be strictly less than the saddle's own use range.
            return Vector3.Distance(player.transform.position, saddle.m_attachPoint.position)
                   < saddle.m_maxUseRange;
        }

        internal static bool Ride(Tameable tame, Humanoid user)
        {
            if (!Ready(tame, user)) return false;

            tame.m_saddle.Interact(user, false, false);
            return true;
        }

        /// <summary>A plain use on the creature mounts it when it is ready to be ridden.</summary>

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static bool MountFromBody(Tameable __instance, Humanoid user, bool hold, bool alt,
            ref bool __result, bool __runOriginal)
        {
            // Returning __runOriginal unchanged respects an earlier prefix that already cancelled
            // the original; holding, alt use, a null user and crouching all fall through
            // untouched.
            if (!__runOriginal || hold || alt || user == null
                || user.IsCrouching()) return __runOriginal;   // crouch stays trick/order

            // When the creature is not ready, the original Interact runs, so a plain use still
            // pets or commands it.
            if (!Ride(__instance, user)) return true;

            // Setting the result to true and returning false reports the use as handled and skips
            // the original Interact.
            __result = true;
            return false;
        }


        /// <summary>Replaces the pet line of the hover text with the ride line and moves the
        /// follow or pet action onto the crouch key.</summary>

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void RideLine(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || Localization.instance == null)
                return;
            // Running Ready on every hover keeps the text in step with the body-use prefix, so the
            // ride line appears exactly when a plain use would mount.
            if (!Ready(__instance, Player.m_localPlayer)) return;

            string language = Localization.instance.GetSelectedLanguage();
            bool pad = ZInput.IsGamepadActive();

            // Rebuilt on a language switch or a change between keyboard and gamepad, since the
            // localized use key differs between them.
            if (_pet == null || _language != language || _pad != pad)
            {
                _language = language;
                _pad = pad;
                string key = Localization.instance.Localize("$KEY_Use");
                string crouch = "\n[<color=yellow><b>" + Loc.T("rest_tame_crouch_key", key) + "</b></color>] ";
                _pet = Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
                _ride = "\n[<color=yellow><b>" + key + "</b></color>] "
                        + Loc.T("mounts_hover_ride");
                _follow = crouch + Loc.T("rest_tame_follow_stay");
                _petCrouch = crouch + Localization.instance.Localize("$hud_pet");
            }

            // The search is ordinal and the method returns unchanged when the pet line is absent.
            // For example, the text "Name\n[Use] Pet" becomes "Name" + the ride line + the crouch
            // line, with any text after the pet line kept.
            int pet = __result.IndexOf(_pet, System.StringComparison.Ordinal);
            if (pet < 0) return;

            // Commandable creatures, or ones TamePatches applies to, get the follow/stay line on
            // crouch; others get pet on crouch.
            bool fixedPet = __instance.m_commandable
                            || TamePatches.Applies(__instance);
            __result = __result.Substring(0, pet) + _ride
                       + (fixedPet ? _follow : _petCrouch)
                       + __result.Substring(pet + _pet.Length);
        }
    }
}
