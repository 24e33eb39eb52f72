using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Fits every ship with its kit when it wakes up, and handles the cart's
    // hold and the ship kit's effects.
    [HarmonyPatch]
    internal static class ShipsAndCartsPatches
    {
        /// <summary>
        /// Set after the first failure so a broken fit logs once, not once per ship that wakes.
        /// </summary>
        private static bool _rigBroke;

        // A ship the kit could not be fitted to sails as the game made it;
        // the error is logged once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void FitShipKit(Ship __instance)
        {
            try
            {
                var nview = __instance.GetComponent<ZNetView>();
                // Without a ZDO the ship has no network state to keep the kit in. An existing
                // ShipKitRig means a second Awake must not add a duplicate.
                if (nview == null || nview.GetZDO() == null
                    || __instance.GetComponent<ShipKitRig>() != null)
                {
                    return;
                }

                __instance.gameObject.AddComponent<ShipKitRig>().Setup(__instance);
            }
            catch (Exception e)
            {
                if (!_rigBroke)
                {
                    _rigBroke = true;
                    Plugin.Log.LogError(
                        "Longship upgrades and Surtling boost could not fit themselves "
                        + "to a ship, so that ship sails as the game made it. " + e);
                }
            }
        }

        // A ship whose mast is taken down gets no sail force.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void MastDownNoSail(Ship __instance, ref Vector3 __result)
        {
            // Also a GetSailForce postfix. With the mast down the result stays zero whatever other
            // postfixes multiply it by.
            if (ShipKit.MastDown(__instance))
            {
                __result = Vector3.zero;
            }
        }

        // The ship kit's shield scales the incoming damage, and its own factor
        // scales the pierce damage.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void ShieldsTakeTheBlow(WearNTear __instance, HitData hit)
        {
            // Damage from the Ashlands ocean is never reduced by the shield.
            if (hit == null || hit.m_hitType == HitData.HitType.AshlandsOcean)
            {
                return;
            }

            float fire;
            float shield = ShipKit.ShieldFactor(__instance, hit, out fire);
            // A factor of 1 or more leaves the hit unchanged, so the shield only ever lowers
            // damage.
            if (shield >= 1f)
            {
                return;
            }

            // Pierce takes the fire factor before Modify scales every type by the shield. Pierce
            // ends up multiplied by both, e.g. 0.5 × 0.8 = 0.4 of its value.
            hit.m_damage.m_pierce *= fire;
            hit.m_damage.Modify(shield);
        }

        #region A cart's hold, instead of a workbench under the cart

        // On a cart's station the alternate use opens the hold; a plain use
        // while the cart is packed only shows a message.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        private static bool CartStationUse(CraftingStation __instance,
            Humanoid user, bool repeat, bool alt, ref bool __result)
        {
            var rig = __instance.GetComponentInParent<CartRig>();
            // Returning true runs the game's own Interact. Repeats and other players' use always
            // get normal station behaviour.
            if (rig == null || repeat || user != Player.m_localPlayer)
            {
                return true;
            }

            // The alternate use never reaches the original, so it never opens the crafting menu.
            // __result stays false even when the hold opens.
            if (alt)
            {
                __result = false;
                var hold = rig.Hold;
                if (hold != null)
                {
                    hold.Interact(user, false, false);
                }
                return false;
            }

            // A packed cart's station stays closed: the message replaces the game's crafting menu.
            if (rig.Packed)
            {
                string name = Localization.instance != null
                    ? Localization.instance.Localize(__instance.m_name)
                    : __instance.m_name;
                user.Message(MessageHud.MessageType.Center,
                    Loc.T("cartkit_packed", name));
                __result = false;
                return false;
            }

            return true;
        }

        // The hover label names both actions so the cart says what the keys do.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        private static void CartStationHover(CraftingStation __instance, ref string __result)
        {
            var rig = __instance.GetComponentInParent<CartRig>();
            if (rig == null)
            {
                return;
            }

            // $KEY_ tokens are left in the text so Localize swaps in the player's actual key
            // bindings.
            string what = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                          + Loc.T("cartkit_open_hold");
            if (rig.Packed)
            {
                string name = Localization.instance != null
                    ? Localization.instance.Localize(__instance.m_name)
                    : __instance.m_name;
                what = "\n" + Loc.T("cartkit_packed", name) + what;
            }

            // The whole addition is localized at once so both the key tokens and the text resolve.
            // Without Localization it shows raw.
            __result += Localization.instance != null
                ? Localization.instance.Localize(what)
                : what;
        }
        #endregion
    }
}
