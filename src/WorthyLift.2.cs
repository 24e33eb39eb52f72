/*
 * Makes a legendary weapon answer to marks of worth, earned from bosses beaten, skill level and
 * fame points, and weakens it until enough are held. Marks adds three capped counts, and Worth
 * divides that sum by Asks into a fraction from 0 to 1. Harmony postfixes use the fraction to
 * scale damage toward Floor and weight toward Heavy, and to add movement slowdown and attack
 * stamina cost for every equipped item carrying the rule. Prefixes block the secondary attack and
 * LegendCasts.Fire while a gated rule is unlifted, with a throttled refusal message.
 * WorthyLiftClass builds and checks the rule from legend parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using CysaRa;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class WorthyLift
    {
        internal const string Name = "worthy_lift";

        /// <summary>
        /// Seconds between refusal messages; _told holds the Time.time before which Refuse stays
        /// silent.
        /// </summary>
        private const float TellEvery = 4f;
        private static float _told;
        /// <summary>
        /// When set, Worth returns 1 for every rule, so every penalty vanishes and every gated rule
        /// counts as lifted.
        /// </summary>
        internal static bool TestWorthy;

        /// <summary>
        /// Resolves the item's legend through its shared data and reads that legend's worthy_lift
        /// state, giving null for a null item or a legend without the power.
        /// </summary>
        internal static WorthRule RuleOf(ItemDrop.ItemData item)
        {
            return item != null ? RuleOf(SupporterLegendaries.Of(item.m_shared)) : null;
        }

        internal static WorthRule RuleOf(Legend legend)
        {
            return LegendLibrary.StateOf<WorthRule>(legend, Name);
        }

        /// <summary>
        /// A named skill is parsed case-insensitively. Without one, the weapon's own skill type is
        /// used, and Clubs when the item or its shared data is missing.
        /// </summary>
        private static Skills.SkillType Learning(WorthRule rule, ItemDrop.ItemData item)
        {
            if (rule.Skill.Length > 0 &&
                Enum.TryParse(rule.Skill, true, out Skills.SkillType named))
            {
                return named;
            }

            return item != null && item.m_shared != null ? item.m_shared.m_skillType : Skills.SkillType.Clubs;
        }

        /// <summary>
        /// Example: Bosses 3 with 5 beaten gives 3; skill factor 0.47 is 47 percent, which with
        /// SkillEach 10 gives 4 under SkillCap 5; 250 fame with FameEach 100 gives 2 under FameCap
        /// 3; total 9. All outs stay 0 with no rule or no local player.
        /// </summary>
        internal static int Marks(
            WorthRule rule, ItemDrop.ItemData item, out int felled, out int learned, out int known)
        {
            felled = 0;
            learned = 0;
            known = 0;
            Player player = Player.m_localPlayer;
            if (rule == null || !player)
            {
                return 0;
            }

            // Max(0, …) keeps each upper bound at or above the lower bound of zero.
            felled = Mathf.Clamp(BossGates.YoursBeaten(), 0, Mathf.Max(0, rule.Bosses));

            float percent = Mathf.Clamp01(player.GetSkillFactor(Learning(rule, item))) * 100f;
            learned = Mathf.Clamp(
                Mathf.FloorToInt(percent / Mathf.Max(1f, rule.SkillEach)),
                0,
                Mathf.Max(0, rule.SkillCap));

            known = Mathf.Clamp(
                Mathf.FloorToInt(FactionMarkers.FamePoints / Mathf.Max(1f, rule.FameEach)),
                0,
                Mathf.Max(0, rule.FameCap));

            return felled + learned + known;
        }

        /// <summary>
        /// At least 1, so Worth never divides by zero; a null rule asks for 1.
        /// </summary>
        internal static int Asked(WorthRule rule)
        {
            return rule == null ? 1 : Mathf.Max(1, rule.Asks);
        }

        /// <summary>
        /// Example: 9 marks of 12 asked gives 0.75, and more marks than asked clamp to 1. Without a
        /// local player the item counts as fully worthy.
        /// </summary>
        internal static float Worth(WorthRule rule, ItemDrop.ItemData item)
        {
            if (rule == null || !Player.m_localPlayer || TestWorthy)
            {
                return 1f;
            }

            return Mathf.Clamp01((float)Marks(rule, item, out _, out _, out _) / Asked(rule));
        }

        /// <summary>
        /// A rule without Gate counts as lifted whatever its worth, so only a gated rule below full
        /// worth blocks anything.
        /// </summary>
        internal static bool Lifted(WorthRule rule, ItemDrop.ItemData item)
        {
            return rule == null || !rule.Gate || Worth(rule, item) >= 1f;
        }

        /// <summary>
        /// Runs linearly from Floor at no worth to 1 at full worth: Floor 0.3 at worth 0.5 gives
        /// 0.3 + 0.7 × 0.5 = 0.65. A null rule already gets 1 from Worth, so Floor is read only for
        /// a real rule.
        /// </summary>
        internal static float Bite(WorthRule rule, ItemDrop.ItemData item)
        {
            float worth = Worth(rule, item);
            if (worth >= 1f)
            {
                return 1f;
            }

            return Mathf.Clamp01(rule.Floor + ((1f - rule.Floor) * worth));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        private static void ClumsyBite(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            WorthRule rule = RuleOf(__instance);
            if (rule == null)
            {
                return;
            }

            float bite = Bite(rule, __instance);
            // Modify runs only below full worth and scales every damage type by the same factor.
            if (bite < 1f)
            {
                __result.Modify(bite);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        private static void DeadWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            WorthRule rule = RuleOf(__instance);
            if (rule == null)
            {
                return;
            }

            // Here worth is the share still missing: Heavy 4 with a quarter missing multiplies the
            // weight by 1 + 3 × 0.25 = 1.75.
            float worth = 1f - Worth(rule, __instance);
            if (worth > 0f)
            {
                __result *= 1f + ((rule.Heavy - 1f) * worth);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
        private static void HeavyFeet(Player __instance, ref float __result)
        {
            __result += Drag(__instance, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentAttackStaminaModifier))]
        private static void CostlySwings(Player __instance, ref float __result)
        {
            __result += Drag(__instance, false);
        }

        /// <summary>
        /// Movement adds −Slow × missing, so Slow 0.2 at half worth adds −0.1. Stamina adds (Drain
        /// − 1) × missing, so Drain 2 at half worth adds 0.5. Several equipped items with the rule
        /// add up.
        /// </summary>
        private static float Drag(Player player, bool wantsMovement)
        {
            Inventory inventory = player ? player.GetInventory() : null;
            if (inventory == null)
            {
                return 0f;
            }

            float total = 0f;

            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item == null || !item.m_equipped)
                {
                    continue;
                }

                WorthRule rule = RuleOf(item);
                if (rule == null)
                {
                    continue;
                }

                float worth = 1f - Worth(rule, item);
                if (worth <= 0f)
                {
                    continue;
                }

                total += wantsMovement ? -rule.Slow * worth : (rule.Drain - 1f) * worth;
            }

            return total;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool WillNotLeaveTheHand(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Only the local player's secondary attacks are checked; anything else runs the
            // original method.
            if (!secondaryAttack || __instance is not Player player ||
                player != Player.m_localPlayer)
            {
                return true;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            WorthRule rule = RuleOf(weapon);
            if (rule == null || Lifted(rule, weapon))
            {
                return true;
            }

            Refuse(player, rule, weapon);
            // Skipping the original with a false result reports that no attack started.
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LegendCasts), nameof(LegendCasts.Fire))]
        private static bool StormStaysAsleep(ItemDrop.ItemData item)
        {
            // Returning false skips LegendCasts.Fire for a gated item that is not yet lifted.
            WorthRule rule = RuleOf(item);
            return rule == null || Lifted(rule, item);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), typeof(ItemDrop.ItemData), typeof(bool))]
        private static void TakenUp(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance is not Player player || player != Player.m_localPlayer)
            {
                return;
            }

            WorthRule rule = RuleOf(item);
            if (rule == null)
            {
                return;
            }

            Legend legend = SupporterLegendaries.Of(item);
            int asked = Asked(rule);
            int have = Marks(rule, item, out int _, out int _, out int _);

            // Compares marks with the asked count directly, so a rule without Gate still shows the
            // lifted or heavy message.
            if (have >= asked)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(
                    LegendCharge.Key(legend, "_worth_lifted", "legend_worth_lifted")));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(
                    LegendCharge.Key(legend, "_worth_heavy", "legend_worth_heavy"),
                    have.ToString(CultureInfo.InvariantCulture), asked.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private static void Refuse(Player player, WorthRule rule, ItemDrop.ItemData item)
        {
            // At most one refusal message per TellEvery seconds; _told starts at 0, so the first
            // refusal is shown.
            if (Time.time < _told)
            {
                return;
            }

            _told = Time.time + TellEvery;
            int asked = Asked(rule);
            int have = Marks(rule, item, out int _, out int _, out int _);

            player.Message(MessageHud.MessageType.Center, Loc.T(
                LegendCharge.Key(SupporterLegendaries.Of(item), "_worth_refused", "legend_worth_refused"),
                have.ToString(CultureInfo.InvariantCulture), asked.ToString(CultureInfo.InvariantCulture)));
            Plugin.Detail($"Supporter legendaries: the throw was refused, {have} of {asked} marks of worth.");
        }

        /// <summary>
        /// When short, the text carries marks held and asked, the three parts, the damage percent
        /// from Bite and the weight multiplier, with the multiplier formatted "0.#" so 2.5 shows as
        /// 2.5 and 3 as 3.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item, WorthRule rule)
        {
            Legend legend = SupporterLegendaries.Of(item);
            int asked = Asked(rule);
            int have = Marks(rule, item, out int felled, out int learned, out int known);

            if (have >= asked)
            {
                return Loc.T(LegendCharge.Key(legend, "_power_worthy_true", "legend_power_worthy_true"),
                    have.ToString(CultureInfo.InvariantCulture), asked.ToString(CultureInfo.InvariantCulture));
            }

            return Loc.T(LegendCharge.Key(legend, "_power_worthy_lift", "legend_power_worthy_lift"),
                have.ToString(CultureInfo.InvariantCulture), asked.ToString(CultureInfo.InvariantCulture),
                felled.ToString(CultureInfo.InvariantCulture), learned.ToString(CultureInfo.InvariantCulture),
                known.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Bite(rule, item) * 100f).ToString(CultureInfo.InvariantCulture),
                (1f + ((rule.Heavy - 1f) * (1f - Worth(rule, item)))).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    internal sealed class WorthyLiftClass : LegendPowerClass
    {
        internal override string Name => WorthyLift.Name;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Missing parameters take a fresh WorthRule's values and are clamped, so asks of 50
            // becomes 40 and a floor of 0 becomes 0.05.
            WorthRule rule = new WorthRule
            {
                Bosses = Mathf.Clamp(LegendDefinitions.Int(p, "bosses", new WorthRule().Bosses), 0, 7),
                Skill = LegendDefinitions.Str(p, "skill", new WorthRule().Skill),
                SkillEach = Mathf.Clamp(LegendDefinitions.Num(p, "skill_each", new WorthRule().SkillEach), 1f, 100f),
                SkillCap = Mathf.Clamp(LegendDefinitions.Int(p, "skill_cap", new WorthRule().SkillCap), 0, 20),
                FameEach = Mathf.Clamp(LegendDefinitions.Num(p, "fame_each", new WorthRule().FameEach), 1f, 1000f),
                FameCap = Mathf.Clamp(LegendDefinitions.Int(p, "fame_cap", new WorthRule().FameCap), 0, 20),
                Asks = Mathf.Clamp(LegendDefinitions.Int(p, "asks", new WorthRule().Asks), 1, 40),
                Floor = Mathf.Clamp(LegendDefinitions.Num(p, "floor", new WorthRule().Floor), 0.05f, 1f),
                Heavy = Mathf.Clamp(LegendDefinitions.Num(p, "heavy", new WorthRule().Heavy), 1f, 8f),
                Drain = Mathf.Clamp(LegendDefinitions.Num(p, "drain", new WorthRule().Drain), 1f, 3f),
                Slow = Mathf.Clamp(LegendDefinitions.Num(p, "slow", new WorthRule().Slow), 0f, 0.5f),
                Gate = LegendDefinitions.Bool(p, "gate", new WorthRule().Gate)
            };

            // Bosses 2, SkillCap 3 and FameCap 0 allow at most 5 marks, so Asks 6 is rejected with
            // a null state.
            if (rule.Asks > rule.Bosses + rule.SkillCap + rule.FameCap)
            {
                problems.Add($"legend {legend.Id} worthy_lift asks for {rule.Asks} marks of worth but only " +
                    $"{rule.Bosses + rule.SkillCap + rule.FameCap} can ever be earned, so it could never be lifted");
                return null;
            }

            // An unknown skill does not reject the rule: a problem is noted and the skill is
            // cleared, so Learning falls back to the weapon's own skill.
            if (rule.Skill.Length > 0 && !Enum.TryParse(rule.Skill, true, out Skills.SkillType _))
            {
                problems.Add($"legend {legend.Id} worthy_lift does not know the skill {rule.Skill}, " +
                    "so it weighs the weapon's own skill instead");
                rule.Skill = "";
            }

            return rule;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is WorthRule rule ? WorthyLift.Describe(item, rule) : "";
        }

        internal override bool Gates(Legend legend, object state)
        {
            return state is WorthRule rule && rule.Gate;
        }

        /// <summary>
        /// Forge changes nothing on the prefab and only adds the asked count to the description.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            return state is WorthRule rule ? $", lifted only by {rule.Asks} mark(s) of worth" : "";
        }
    }
}
