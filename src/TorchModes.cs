// Content/TorchModes.cs
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets a player choose, with Alt and Use, when a timed fire they built
    /// burns: always, at night, or in the dark.
    /// </summary>
    [HarmonyPatch]
    internal static class TorchModes
    {
        internal static Synced<bool> Enabled;

        internal const string ModeKey = "MP_TorchMode";
        /// <summary>
        /// A stored value of 1 to 3 picks from this list; 0, or anything out of range, falls back
        /// to the server's mode.
        /// </summary>
        private static readonly string[] Modes =
            { "Off", "At night", "In the dark" };
        /// <summary>
        /// Words follows the same order as Modes, so Index can pick from either.
        /// </summary>
        private static readonly string[] Words =
            { "torchmode_always", "torchmode_night", "torchmode_dark" };

        private static readonly AccessTools.FieldRef<Fireplace, ZNetView>
            FireView = SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");

        internal static bool On
            => Enabled != null && Enabled.Value;

        /// <summary>Off, or nothing stored, is the server's mode.</summary>
        internal static string ModeFor(ZDO zdo, string serverMode)
        {
            if (!On || zdo == null)
            {
                return serverMode;
            }
            int asked = zdo.GetInt(ModeKey, 0);
            return asked >= 1 && asked <= Modes.Length
                ? Modes[asked - 1] : serverMode;
        }

        /// <summary>
        /// Anything other than the two named modes counts as index 0, Off, which is the
        /// always-burning choice.
        /// </summary>
        private static int Index(string mode)
            => mode == "At night" ? 1 : mode == "In the dark" ? 2 : 0;

        private static ZNetView ViewOf(Fireplace fire)
        {
            ZNetView view = FireView != null && fire != null
                ? FireView.Invoke(fire) : null;
            return view != null && view.IsValid() ? view : null;
        }

        /// <summary>A timed fire a player has built.</summary>
        private static bool Counts(Fireplace fire, out ZNetView view)
        {
            view = null;
            if (!On || fire == null || !FireKeeping.Timed(fire))
            {
                return false;
            }
            // The Piece may sit on a parent object instead of on the fire itself.
            Piece piece = fire.GetComponent<Piece>()
                ?? fire.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            view = ViewOf(fire);
            return view != null;
        }

        [HarmonyPrefix, HarmonyPriority(900),
            HarmonyPatch(typeof(Fireplace), "Interact")]
        private static bool Cycle(Fireplace __instance, Humanoid user,
            bool hold, bool alt, ref bool __result)
        {
            if (hold || !alt)
            {
                return true;
            }
            // On the local player only, or the host would advance for everyone.
            if (!(user is Player by) || by != Player.m_localPlayer
                || !Counts(__instance, out ZNetView view))
            {
                return true;
            }
            // From here on the press is used up, even when the change is refused.
            __result = true;
            // Changing the mode is refused under someone else's ward.
            if (!PrivateArea.CheckAccess(__instance.transform.position,
                0f, true, false))
            {
                by.Message(MessageHud.MessageType.Center,
                    "$msg_privatezone");
                return false;
            }
            if (!view.IsOwner()) // the write has to be where the ZDO lives
            {
                view.ClaimOwnership();
            }
            // Claiming may not take effect at once; without ownership nothing is written and the
            // press does nothing.
            if (!view.IsOwner())
            {
                return false;
            }
            // The modes cycle Off, At night, In the dark, then back to Off. The step starts from
            // the mode in effect, which may be the server's.
            int next = (Index(ModeFor(view.GetZDO(), FireKeeping.ServerMode))
                + 1) % Modes.Length;
            // Off stores off rather than nothing, so the choice holds whatever
            // the server's mode is.
            view.GetZDO().Set(ModeKey, next + 1);
            by.Message(MessageHud.MessageType.Center,
                Loc.T("torchmode_set", Loc.T(Words[next])));
            // So the fire follows the new mode straight away.
            __instance.Invoke("UpdateFireplace", 0f);
            return false;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Low),
            HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void Hint(Fireplace __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)
                || !Counts(__instance, out ZNetView view))
            {
                return;
            }
            // A gamepad in the non-classic layout uses a different alt key, so the hint names the
            // matching binding.
            string key = ZInput.IsNonClassicFunctionality()
                    && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            string shown = Localization.instance != null
                ? Localization.instance.Localize(key) : "Shift + E";
            string mode = Loc.T(Words[Index(
                ModeFor(view.GetZDO(), FireKeeping.ServerMode))]);
            __result += "\n[<color=yellow><b>" + shown + "</b></color>] "
                + Loc.T("torchmode_hover", mode);
        }
    }
}
