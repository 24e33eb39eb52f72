using System;
using HarmonyLib;
using CysaRa.Content;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa.Patches
{
    // Living Water's sails and arms and kraken. They hang on the game's own
    // methods so the outcomes land in vanilla messages and the HUD looks as before.
    //
    //  * A Raider sails harder by wind (SeaRaiderShip.Drive), after the game has done
    //    its sail step.
    //  * Every ship that is not a Raider is given its arms when the game readies it.
    //  * A tarred sail's force is scaled by the ship's sail factor.
    //  * A tarred hull is tougher to batter.
    //  * The kraken bait can be used at open, deep water to raise a Kraken.
    [HarmonyPatch]
    internal static class LivingWaterPatches
    {
        // Set the first time arms cannot be put on a ship, so the error is logged
        // once and the sailing goes on as it always did.
        private static bool _armsBroke;

        // No boost while Living Water is off, and none for a ship the arms are steering.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void DriveRaider(Ship __instance, float fixedDeltaTime)
        {
            if (!LivingWater.On || __instance == null || SeaArms.Steered(__instance))
            {
                return;
            }

            // Only a ship carrying SeaRaiderShip is driven; every other ship is left to the game's
            // sail step alone.
            var raider = __instance.GetComponent<SeaRaiderShip>();
            if (raider != null)
            {
                raider.Drive(fixedDeltaTime);
            }
        }

        /// <summary>
        /// Runs after the game's own Awake, so the ship is already set up when the arms and voyage
        /// are added.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void FitArms(Ship __instance)
        {
            try
            {
                // A Raider never gets SeaArms or SeaVoyage, and a ship that already has them is
                // not given a second copy.
                if (__instance.GetComponent<SeaArms>() == null && __instance.GetComponent<SeaRaiderShip>() == null)
                {
                    __instance.gameObject.AddComponent<SeaArms>();
                }

                if (__instance.GetComponent<SeaVoyage>() == null && __instance.GetComponent<SeaRaiderShip>() == null)
                {
                    __instance.gameObject.AddComponent<SeaVoyage>();
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, however many ships fail after it.
                if (!_armsBroke)
                {
                    _armsBroke = true;
                    Plugin.Log.LogError("Living Water could not fit its ship weapons to a ship, so that ship sails as it was. " + ex);
                }
            }
        }

        // Scales the force the game computed for the sail. A ship with no Living Water
        // tar comes back untouched.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void TarredSail(Ship __instance, ref Vector3 __result)
        {
            float factor = SeaArms.SailFactor(__instance);
            // A factor of exactly 1 leaves the force untouched.
            if (factor != 1f)
            {
                __result *= factor;
            }
        }

        // Only a ship with applied tar is softened, and the blow is scaled before the
        // game applies it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void Plating(WearNTear __instance, HitData hit)
        {
            if (hit == null || !LivingWater.On)
            {
                return;
            }

            float armoured = SeaArms.DamageFactor(__instance, hit);
            // Only a factor below 1 is applied, so this prefix can soften a blow but never harden
            // one.
            if (armoured < 1f)
            {
                // Through the engine's own way of scaling a blow, which scales every
                // damage type alike.
                hit.m_damage.Modify(armoured);
            }
        }

        // Using the bait summons a Kraken ahead of the ship the player is on. The bait
        // is only spent when the Kraken was actually summoned.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static bool Bait(
            Player __instance,
            Inventory inventory,
            ItemDrop.ItemData item,
            ref bool __result
        )
        {
            // Any item other than the bait goes on to the game's own ConsumeItem.
            if ((item == null ? null : item.m_dropPrefab) == null || item.m_dropPrefab.name != "MP_KrakenBait")
            {
                return true;
            }

            // From here on the original is skipped, so the result starts as not consumed and each
            // refusal below keeps it that way.
            __result = false;

            if (!LivingWater.On)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_off"));
                return false;
            }

            // The bait needs a ship, because the Kraken is placed along the ship's forward
            // direction.
            Ship raft = LivingWater.ShipOf(__instance);
            Vector3 at = __instance.transform.position;

            if (raft == null)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_where"));
                return false;
            }

            // Depth is checked at the player's position with 12 as the required depth.
            if (!LivingWater.Deep(at, 12f))
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_deep_only"));
                return false;
            }

            // One at a time.
            if (SeaKraken.Alive(at, 1500f) != null)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_already"));
                return false;
            }

            // The Kraken is placed 70 units ahead of the ship, and the player's position is passed
            // as well; a failed summon gets the same deep-water message.
            if (!SeaKraken.Summon(at + raft.transform.forward * 70f, at))
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_deep_only"));
                return false;
            }

            // The bait is removed only after a successful summon, so every refusal above keeps it
            // in the inventory.
            inventory.RemoveOneItem(item);
            __instance.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_used"));
            __result = true;
            return false;
        }

        // Lets the bait be used at all, so ConsumeItem reaches the prefix above.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CanConsumeItem")]
        private static bool BaitAllowed(ItemDrop.ItemData item, ref bool __result)
        {
            // Same bait check as in Bait, so both patches act on the same item only.
            if ((item == null ? null : item.m_dropPrefab) == null || item.m_dropPrefab.name != "MP_KrakenBait")
            {
                return true;
            }

            __result = true;
            return false;
        }
    }
}
