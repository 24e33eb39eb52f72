/*
 * Adds sea combat to the game through Harmony hooks on Ship, WearNTear and Player. Ordinary ships
 * get SeaArms and SeaVoyage components when they wake. Ships carrying a SeaRaiderShip are driven
 * by it on each fixed update. SeaArms supplies factors that scale sail force and cut damage to
 * structures. Consuming the kraken bait is taken over completely: a chain of checks runs, and the
 * bait is removed only after a summon succeeds.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Living Water: ship weapons, a damage factor on planking, a factor on the
    /// sail force, and the bait that summons the kraken.
    /// </summary>
    [HarmonyPatch]
    internal static class LivingWaterPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        private static void DriveRaider(Ship __instance, float fixedDeltaTime)
        {
            // Drive is skipped when the feature is off or when SeaArms reports the ship as
            // steered.
            if (!LivingWater.On || __instance == null || SeaArms.Steered(__instance))
                return;
            SeaRaiderShip raider = __instance.GetComponent<SeaRaiderShip>();
            if (raider != null)
                raider.Drive(fixedDeltaTime);
        }

        private static bool _armsBroke;

        [HarmonyPostfix, HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
        private static void FitArms(Ship __instance)
        {
            try
            {
                // Raider ships get neither component, and the null checks stop a ship that already
                // has one from getting a second.
                if (__instance.GetComponent<SeaArms>() == null && __instance.GetComponent<SeaRaiderShip>() == null)
                    __instance.gameObject.AddComponent<SeaArms>();
                if (__instance.GetComponent<SeaVoyage>() == null && __instance.GetComponent<SeaRaiderShip>() == null)
                    __instance.gameObject.AddComponent<SeaVoyage>();
            }
            catch (System.Exception ex)
            {
                // Every new ship comes through here. A throw would stop the ship
                // from finishing its setup, so it sails as it was instead.
                if (!_armsBroke)
                {
                    // The flag is static and shared by every ship, so only the first failure is
                    // logged and later ones are swallowed without a word.
                    _armsBroke = true;
                    Plugin.Log.LogError("Living Water could not fit its ship weapons to a ship, so that ship sails as it was. " + ex);
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
        private static void TarredSail(Ship __instance, ref Vector3 __result)
        {
            float f = SeaArms.SailFactor(__instance);
            // A factor of exactly 1 leaves the force untouched; for example, 0.8 turns a force of
            // (0,0,10) into (0,0,8).
            if (f != 1f)
                __result = __result * f;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static void Plating(WearNTear __instance, HitData hit)
        {
            // This runs as a prefix, so RPC_Damage goes on to apply the already scaled hit.
            if (hit == null || !LivingWater.On)
                return;
            float f = SeaArms.DamageFactor(__instance, hit);
            // Only factors below 1 are applied, so this hook can lower damage but never raise it;
            // a factor of 0.5 halves the hit.
            if (f < 1f)
                hit.m_damage.Modify(f);
        }

        /// <summary>
        /// The kraken bait is used from the inventory while aboard a ship in deep
        /// water, and summons the kraken ahead of the ship.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static bool Bait(Player __instance, Inventory inventory, ItemDrop.ItemData item,
                                 ref bool __result)
        {
            // Any other item, or one with no drop prefab, falls through to the game's own
            // ConsumeItem.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "MP_KrakenBait")
                return true;

            // From here the original is always skipped. The result stays false and the bait stays
            // in the inventory on every failed check.
            __result = false;
            if (!LivingWater.On)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_off"));
                return false;
            }

            Ship ship = LivingWater.ShipOf(__instance);
            Vector3 at = __instance.transform.position;
            if (ship == null)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_where"));
                return false;
            }
            // The depth and nearby-kraken checks both use the player's position rather than the
            // ship's.
            if (!LivingWater.Deep(at, 12f))
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_deep_only"));
                return false;
            }
            // While a kraken is found within 1500 of the player, the bait is refused and kept.
            if (SeaKraken.Alive(at, 1500f) != null)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_already"));
                return false;
            }
            // The kraken is placed 70 ahead along the ship's forward direction. A failed summon
            // shows the same message as the depth check.
            if (!SeaKraken.Summon(at + ship.transform.forward * 70f, at))
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_deep_only"));
                return false;
            }
            inventory.RemoveOneItem(item);
            __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_used"));
            __result = true;
            return false;
        }

        /// <summary>
        /// Reports the bait as always consumable, so the game goes on to ConsumeItem, where Bait
        /// makes the real checks.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
        private static bool BaitAllowed(ItemDrop.ItemData item, ref bool __result)
        {
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "MP_KrakenBait")
                return true;
            __result = true;
            return false;
        }
    }
}
