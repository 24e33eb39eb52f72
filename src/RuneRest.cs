/*
 * Harmony postfixes add key handling and hover lines for contraption parts of kinds 20, 21 and 22.
 * On each local player update the shoot and burst keys are checked, and when the player is on a
 * contraption that has a ContraptionRest, it is asked to shoot along the player's look yaw or to
 * burst. The hover postfix adds a line for each of those kinds present, showing the bound key, a
 * no-key hint or an off notice.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Cannon, burst and construct head parts on a contraption: their keys and hover lines.</summary>
    [HarmonyPatch]
    internal static class RuneRest
    {
        internal static Synced<bool> Heads;

        internal static bool HeadsOn
        {
            get { return Contraptions.On && Heads != null && Heads.Value; }
        }

        /// <summary>
        /// Kind 20 needs the device battery, 21 the cannon setting, and 22 the synced heads
        /// setting; every other kind gives false.
        /// </summary>
        internal static bool PartOn(int kind)
        {
            if (kind == 20) return Contraptions.On && DeviceBattery.On;
            if (kind == 21) return Contraptions.On && RuneArms.CannonOn;
            return kind == 22 && HeadsOn;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // Runs only for the local player, with contraptions on, when the player is free and
            // not steering a ship.
            if (__instance != Player.m_localPlayer || !Contraptions.On || !RuneDevices.Free(__instance) || __instance.GetControlledShip() != null) return;
            bool shoot = RuneArms.CannonOn && RuneDevices.KeySet(RuneArms.ShootKey) && Shortcuts.Down(RuneArms.ShootKey.Value);
            bool burst = DeviceBattery.On && RuneDevices.KeySet(RuneDevices.BurstKey) && Shortcuts.Down(RuneDevices.BurstKey.Value);
            if (!shoot && !burst) return;
            Contraption contraption = Contraption.For(__instance);
            ContraptionRest rest = contraption != null ? contraption.GetComponent<ContraptionRest>() : null;
            if (rest == null) return;
            if (shoot && contraption.Of(21) > 0)
                rest.AskShoot(__instance, RuneArms.Yaw(RuneArms.Look(__instance)));
            // A burst is asked for only when RuneDeck finds no cart for the player with that
            // argument.
            if (burst && contraption.Of(20) > 0 && RuneDeck.CartFor(__instance, 1) == null)
                rest.AskBurst(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Contraption), "GetHoverText")]
        private static void Hover(Contraption __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || !Contraptions.On) return;
            if (__instance.Of(20) > 0 && DeviceBattery.On)
                __result += "\n" + (RuneDevices.KeySet(RuneDevices.BurstKey)
                    ? Loc.T("ct_burst_key", RuneDevices.BurstKey.Value.ToString())
                    : Loc.T("ct_burst_nokey"));
            if (__instance.Of(21) > 0)
                __result += "\n" + (!RuneArms.CannonOn
                    ? Loc.T("rune_arm_off")
                    : RuneDevices.KeySet(RuneArms.ShootKey)
                        ? Loc.T("ct_cannon_key", RuneArms.ShootKey.Value.ToString())
                        : Loc.T("rune_cannon_nokey"));
            if (__instance.Of(22) > 0)
            {
                __result += "\n" + Loc.T(HeadsOn ? "ct_head_follow" : "ct_head_off");
                if (HeadsOn) __result += "\n" + ConstructHead.Line(__instance);
            }
        }
    }
}
