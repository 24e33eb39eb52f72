/*
 * Harmony patches that apply the Midgard skill effects for the local player only: a carry-weight
 * bonus, a sail-force multiplier on the ship that player controls, Mining experience raised
 * alongside Pickaxes, an ore multiplier, and a Foraging chance of a second yield. The ore
 * multiplier is passed through a thread-static field: a prefix on the rock's hit or area-damage
 * method stores it, MiningMultiplier exposes it while that method runs, and a finalizer resets it
 * even when the method throws. Before a rock takes damage, prefixes claim its network ownership.
 * Foraging pairs a prefix and a postfix through Harmony's __state, so the postfix acts only on
 * picks the prefix approved.
 */
using HarmonyLib;
using System;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// The effects of the Midgard skills: Packhorses, Seamanship, Mining and Foraging.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillPatches
    {
        /// <summary>The ore multiplier for the hit being processed at this moment.</summary>
        /// <remarks>
        /// Set when a rock hit starts and cleared by its finalizer.
        /// </remarks>
        [ThreadStatic]
        private static float _miningMultiplier;

        /// <summary>
        /// Reads 1 whenever no boosted hit is in progress, because the field is 0 before any hit,
        /// after a finalizer, or when MultiplierFor returned 0. Callers can therefore always
        /// multiply by it. For example, a multiplier of 1.5 stored by RockHitBy reads 1.5 until
        /// RockDone runs.
        /// </summary>
        internal static float MiningMultiplier => _miningMultiplier > 0f ? _miningMultiplier : 1f;

        #region Packhorses: carry weight

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static void PackhorseCarries(Player __instance, ref float __result)
        {
            // The postfix runs for every Player instance, so only the local player's capacity gets
            // the bonus.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (MidgardSkills.Active)
            {
                __result += MidgardSkills.CarryBonus();
            }
        }
        #endregion

        #region Seamanship: sail force

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void SailingFillsTheSail(Ship __instance, ref Vector3 __result)
        {
            // GetSailForce runs for every ship. If MastDownNoSail has already zeroed the result,
            // multiplying still leaves zero, whichever postfix runs first.
            if (!MidgardSkills.Active || Player.m_localPlayer == null)
            {
                return;
            }

            // Only the ship the local player is steering is boosted.
            if (Player.m_localPlayer.GetControlledShip() != __instance)
            {
                return;
            }

            __result *= MidgardSkills.SailMultiplier();
        }
        #endregion

        #region Mining: ore

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static void MiningFollowsThePickaxe(Player __instance, Skills.SkillType skill, float value)
        {
            // Each Pickaxes gain is mirrored into Mining with the same value. All other skills
            // pass through untouched.
            if (skill != Skills.SkillType.Pickaxes)
            {
                return;
            }

            // Skipped when Mining is not in use, for other players, or while StepAside reports
            // that Mining is handled elsewhere.
            if (!MidgardSkills.Uses(MidgardSkills.Mining)
                || __instance != Player.m_localPlayer
                || StepAside.SkillAside(MidgardSkills.Mining))
            {
                return;
            }

            // This re-enters RaiseSkill with Mining, which is not Pickaxes. The nested postfix
            // therefore returns at its first check, and no loop follows.
            __instance.RaiseSkill(MidgardSkills.Mining, value);
        }

        /// <summary>
        /// If SafeAccess yields null for these fields, ClaimRock and ClaimDeposit skip the
        /// ownership claim.
        /// </summary>
        private static readonly AccessTools.FieldRef<MineRock, ZNetView> RockView =
            SafeAccess.FieldRef<MineRock, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> DepositView =
            SafeAccess.FieldRef<MineRock5, ZNetView>("m_nview");
        #endregion

        #region Skill icons and list

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void SkillIcons()
        {
            MidgardSkills.SetIcons();
            MidgardSkills.ShowInSkillList();
            MidgardSkills.ShowEverySkill();
        }
        #endregion

        #region Foraging: a chance to pick the same plant twice

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void BeforePick(Pickable __instance, Humanoid character, out bool __state)
        {
            // A pick counts only for the local player, on a pickable that is still unpicked and
            // pickable, has an item prefab, and can give something. Farming pickables must also
            // respawn, so a crop with no respawn time is left out.
            __state = MidgardSkills.Uses(MidgardSkills.Foraging)
                && __instance != null
                && !WorldTweakPatches.NeverGives(__instance)
                && character != null
                && character == Player.m_localPlayer
                && __instance.m_itemPrefab != null
                && (__instance.m_pickRaiseSkill != Skills.SkillType.Farming || __instance.m_respawnTimeMinutes > 0f)
                && !__instance.GetPicked()
                && __instance.CanBePicked();

            // ClaimToRegrow runs before the game's own pick, and Regrow in the postfix completes
            // it.
            if (__state && !StepAside.SkillAside(MidgardSkills.Foraging))
            {
                MidgardSkills.ClaimToRegrow(__instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void Forage(Pickable __instance, Humanoid character, bool __state, bool __result)
        {
            // Acts only on picks the prefix approved and the game reported as done.
            if (!__state || !__result || __instance == null
                || WorldTweakPatches.NeverGives(__instance))
            {
                return;
            }

            try
            {
                var player = character as Player;
                if (player == null)
                {
                    return;
                }

                // Left alone while another mod handles this skill.
                if (StepAside.SkillAside(MidgardSkills.Foraging))
                {
                    return;
                }

                // The chance is taken before RaiseSkill adds this pick's experience.
                float chance = MidgardSkills.ForageChance();
                player.RaiseSkill(MidgardSkills.Foraging, 1.0f);
                MidgardSkills.Regrow(__instance);

                // Random.value lies in [0, 1]. With a chance of 0.25, a roll of 0.3 returns here
                // and a roll of 0.2 spawns the extra yield. A chance of 0 never spawns.
                if (UnityEngine.Random.value >= chance)
                {
                    return;
                }

                Vector3 pos = __instance.transform.position + Vector3.up * 0.5f;
                GameObject spawned = UnityEngine.Object.Instantiate(__instance.m_itemPrefab, pos, Quaternion.identity);
                var itemDrop = spawned.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // An m_amount of 0 or less still drops a stack of 1. An m_amount of 3 drops 3
                    // and shows "+3".
                    int amount = Mathf.Max(1, __instance.m_amount);
                    itemDrop.m_itemData.m_stack = amount;
                    ItemDrop.OnCreateNew(itemDrop);
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus, pos, "+" + amount);
                }
            }
            catch (Exception e)
            {
                // The normal pick has already happened, so a failure here only loses the bonus.
                Plugin.Log.LogDebug("Foraging bonus skipped: " + e.Message);
            }
        }
        #endregion

        #region Mining: more ore when the blow comes from the local player

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        private static void ClaimRock(MineRock __instance, HitData hit)
        {
            // MultiplierFor returns 0 for hits from anyone other than the local player, or while
            // skills are inactive, so those hits claim nothing.
            if (__instance == null || RockView == null || MultiplierFor(hit) <= 0f)
            {
                return;
            }

            Claim(RockView(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static void ClaimDeposit(MineRock5 __instance, HitData hit)
        {
            if (__instance == null || DepositView == null || MultiplierFor(hit) <= 0f)
            {
                return;
            }

            Claim(DepositView(__instance));
        }

        private static void Claim(ZNetView nview)
        {
            // Claims only a valid view that this client does not already own.
            if (nview != null && nview.IsValid() && !nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static void RockHitBy(HitData hit)
        {
            // Stored before RPC_Hit runs. ThreadStatic keeps the value separate on each thread.
            _miningMultiplier = MultiplierFor(hit);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static Exception RockDone(Exception __exception)
        {
            // A finalizer runs even when RPC_Hit throws. Returning __exception unchanged lets the
            // exception propagate, while the reset makes MiningMultiplier read 1 again.
            _miningMultiplier = 0f;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static void DepositHitBy(HitData hit)
        {
            // The same pairing as for MineRock, wrapped around MineRock5's area damage.
            _miningMultiplier = MultiplierFor(hit);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static Exception DepositDone(Exception __exception)
        {
            _miningMultiplier = 0f;
            return __exception;
        }

        /// <summary>
        /// The hit's multiplier when it came from the local player, so that other
        /// crew members' hits are never affected.
        /// </summary>
        private static float MultiplierFor(HitData hit)
        {
            // 0 means no bonus, and it is returned whenever there is no hit or local player, or
            // while the skills are inactive.
            if (!MidgardSkills.Active || hit == null || Player.m_localPlayer == null)
            {
                return 0f;
            }

            Character attacker = hit.GetAttacker();
            // Only hits whose attacker is the local player get the multiplier.
            if (attacker == null || attacker != Player.m_localPlayer)
            {
                return 0f;
            }

            return MidgardSkills.MiningMultiplier();
        }
        #endregion
    }

    /// <summary>
    /// Makes sure Midgard's skills are listed before the skill dialog is set up.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillsDialogPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
        private static void EverySkillBeforeTheList(Player player)
        {
            // Only the local player's dialog triggers the listing, and it happens before Setup
            // builds the list.
            if (player != null && player == Player.m_localPlayer)
            {
                MidgardSkills.ShowEverySkill();
            }
        }
    }
}
