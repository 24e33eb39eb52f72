/*
 * Harmony patches that tune bows for the local player only, and only while Archery.Stood is false:
 * draw speed, draw stamina cost, reload time, recoil and skill experience are each scaled by a
 * clamped setting. When HuntingSteadies is on, a hunter factor from the hunting skill adds to draw
 * speed, reload speed, stamina savings and critical chance. Crit is called per arrow from outside
 * this class and rolls against CritOdds. The crouch patches report crouching while a bow is drawn
 * with crouch toggled, and zero the sneaking tick for that time.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Bow tuning: draw speed, draw stamina, reload time, recoil, archery
    /// experience, critical arrows and a crouched draw for the local player.
    /// </summary>
    [HarmonyPatch]
    internal static class BowCraft
    {
        internal const float HuntKeep = 25f;
        // Extra critical chance against prey for each point of the hunter factor.
        private const float HuntCrit = 15f;
        /// <summary>
        /// Each setting may still be null when read; every reader falls back to a neutral value (1
        /// for multipliers, 0 crit chance, 2 crit damage, off for the switches).
        /// </summary>
        internal static Synced<float> DrawSpeed;
        internal static Synced<float> DrawStamina;
        internal static Synced<float> ReloadSpeed;
        internal static Synced<float> Recoil;
        internal static Synced<float> ArcheryXp;
        internal static Synced<int> CritChance;
        internal static Synced<float> CritDamage;
        internal static Synced<bool> HuntingSteadies;
        internal static Synced<bool> CrouchedDraw;
        /// <summary>
        /// Set after the first failed critical arrow, so the warning is logged once per session.
        /// </summary>
        private static bool _toldCrit;
        /// <summary>
        /// The hunter factor: the hunting skill scaled by its bow tuning and
        /// clamped to 0..3, or zero when the option is off.
        /// </summary>
        internal static float Hunter(Player player)
        {
            if (player == null || HuntingSteadies == null || !HuntingSteadies.Value) return 0f;
            // Skill level times its bow tuning, clamped, so one point of factor is the unit every
            // Hunt constant below is scaled by.
            return Mathf.Clamp(HuntingSkill.Level(player) * SkillTuning.Of(SkillTuning.Hunting, SkillTuning.HuntingBow), 0f, 3f);
        }
        internal static float DrawFactor(Player player)
        {
            // The setting is clamped to 0.25..4 first; e.g. DrawSpeed 1.5 with a hunter factor of
            // 2 gives 1.5 × (1 + 0.5) = 2.25.
            return Mathf.Clamp(DrawSpeed?.Value ?? 1f, 0.25f, 4f) * (1f + HuntDraw * Hunter(player));
        }
        private const float HuntDraw = 0.25f;
        private const float HuntStamina = 0.3f;
        private const float HuntReload = 0.25f;
        internal static bool Ranged(ItemDrop.ItemData weapon)
        {
            return weapon?.m_shared != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }
        private static bool LocalHolds(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            return player != null && item != null && player.GetCurrentWeapon() == item;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
        private static void Draw(Humanoid __instance, ref float __result)
        {
            // Only a draw in progress is scaled; an idle bow (0) or a full draw (1) is left as the
            // game reports it.
            if (__result <= 0f || __result >= 1f || Archery.Stood) return;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            float factor = DrawFactor(player);
            // With factor 2.25, a raw 0.4 reads as 0.9, and 0.5 would be 1.125 clamped to a full
            // draw.
            if (factor != 1f) __result = Mathf.Clamp01(__result * factor);
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        private static void DrawCost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f || Archery.Stood) return;
            if (!Ranged(__instance) || !LocalHolds(__instance)) return;
            float stamina = Mathf.Clamp(DrawStamina?.Value ?? 1f, 0f, 3f);
            // 0.3 saved per hunter point: factor 2 saves 0.6, factor 3 saves 0.9, which is also
            // the cap applied next.
            float hunter = Mathf.Clamp01(HuntStamina * Hunter(Player.m_localPlayer));
            // With DrawStamina 1 and hunter factor 3 the drain becomes 1 × (1 − 0.9) = 0.1 of the
            // original.
            float factor = stamina * (1f - Mathf.Min(0.9f, hunter));
            if (factor != 1f) __result = __result * factor;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
        private static void Reload(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f || Archery.Stood) return;
            if (__instance?.m_shared?.m_attack?.m_requiresReload != true || !LocalHolds(__instance)) return;
            float factor = Mathf.Clamp(ReloadSpeed?.Value ?? 1f, 0.25f, 4f)
                           * (1f + HuntReload * Hunter(Player.m_localPlayer));
            // Loading time is divided, so a factor of 2 turns a 2 s reload into 1 s.
            if (factor != 1f) __result = __result / factor;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static void Kick(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
        {
            if (!__result || __instance == null || Archery.Stood) return;
            if (!(character is Player) || character != Player.m_localPlayer) return;
            // Only reload weapons of the Bow item type are touched; other ranged or melee starts
            // keep their pushback.
            if (!Ranged(weapon) || !__instance.m_requiresReload) return;
            float recoil = Mathf.Clamp(Recoil?.Value ?? 1f, 0f, 2f);
            // Scales pushback on this Attack instance after it started; a recoil of 0 removes it.
            if (recoil != 1f) __instance.m_recoilPushback *= recoil;
        }
        // Bows, crossbows and the hunting skill share the one experience knob;
        // a hunting skill that was never registered (None) does not count.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static void Learn(Skills.SkillType skillType, ref float factor)
        {
            if (Archery.Stood || ArcheryXp == null) return;
            if (skillType != Skills.SkillType.Bows && skillType != Skills.SkillType.Crossbows
                && (skillType == Skills.SkillType.None || skillType != HuntingSkill.Hunting)) return;
            // A multiplier of 0 stops bow, crossbow and hunting experience entirely; 10 is the
            // ceiling.
            float multiplier = Mathf.Clamp(ArcheryXp.Value, 0f, 10f);
            if (multiplier != 1f) factor = factor * multiplier;
        }
        internal static bool Faked(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return false;
            if (CrouchedDraw == null || !CrouchedDraw.Value || CrouchToggled == null) return false;
            // Needs the local player, the option on, the toggle field found, crouch toggled and a
            // Bow item held.
            if (!CrouchToggled(player) || Archery.Stood || !Ranged(player.GetCurrentWeapon())) return false;
            return player.IsDrawingBow() || player.InAttack();
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.IsCrouching))]
        private static void Crouch(Player __instance, ref bool __result)
        {
            // Only ever turns a false into true, so real crouching is never reported as standing.
            if (!__result && Faked(__instance)) __result = true;
        }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnSneaking")]
        private static void Quiet(Player __instance, ref float dt)
        {
            // While the draw is faked as crouching, the sneaking update runs with no elapsed time.
            if (dt > 0f && Faked(__instance)) dt = 0f;
        }
        // Base chance clamped to 0..100, plus the hunter's share against prey,
        // result clamped again. No target means base only.
        internal static float CritOdds(Player player, Character target)
        {
            float chance = Mathf.Clamp(CritChance?.Value ?? 0, 0, 100);
            // E.g. base 10 with hunter factor 2 against prey gives 10 + 15 × 2 = 40.
            if (target != null && HuntingSkill.IsPrey(target)) chance += HuntCrit * Hunter(player);
            return Mathf.Clamp(chance, 0f, 100f);
        }
        /// <summary>
        /// One arrow leaving the string: when the roll lands inside the critical
        /// chance, the arrow's damage is multiplied and the shooter is told, in
        /// their own language. A chance of zero never rolls.
        /// </summary>
        internal static void Crit(Projectile arrow, Player player, Character target)
        {
            if (arrow == null || player == null || target == null) return;
            try
            {
                float chance = CritOdds(player, target);
                // A roll below the chance hits: with 40, rolls 0..39.99 crit.
                if (chance <= 0f || UnityEngine.Random.Range(0f, 100f) >= chance) return;
                // The damage multiplier is clamped to 1..10 and shown with invariant formatting,
                // e.g. "2.5".
                float multiplier = Mathf.Clamp(CritDamage?.Value ?? 2f, 1f, 10f);
                arrow.m_damage.Modify(multiplier);
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("archery_crit",
                    multiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
            }
            catch (Exception error)
            {
                if (!_toldCrit)
                {
                    _toldCrit = true;
                    Plugin.Log.LogWarning("A critical arrow stumbled and flew as a plain one. " + error);
                }
            }
        }
        /// <summary>
        /// Null when the field cannot be found; Faked then always answers false.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled =
            SafeAccess.FieldRef<Player, bool>("m_crouchToggled");
    }
}
