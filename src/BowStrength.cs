using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A bow and a crossbow weigh what they weigh.
    ///
    /// Each ranged weapon is given a weight from 1 to 6, either from a known table of
    /// prefabs or worked out from its damage. Against it the player's pull is measured:
    /// Strength (<see cref="Content.SkillsPack"/>) plus the weapon's own skill. Pull above
    /// the weight draws faster and cheaper, and reloads a crossbow faster; pull below it
    /// draws slower and costs more stamina.
    ///
    /// The <i>Bow and crossbow needs</i> row of the config gives ItemPrefabName:Level pairs,
    /// read here as one string. A bow used short of its listed Bows level draws as if too
    /// heavy and earns no bonus.
    /// </summary>
    [HarmonyPatch]
    internal static class BowStrength
    {
        internal static Synced<bool> Enabled;
        internal static Synced<int> BonusMost;
        internal static Synced<string> SkillLevels;

        // Strength experience for a shot, per point of bow weight, and for carrying a
        // heavy load; LoadXp is also the least a draw counts for.
        private const float ShotXpBase = 0.2f;
        private const float ShotXpPerWeight = 0.1f;
        private const float LoadXp = 0.25f;

        // Moving with at least this share of the carry weight counts as work, checked
        // once a second; pickaxe and woodcutting experience pass on this share.
        private const float LoadShare = 0.8f;
        private const float LoadEvery = 1f;
        private const float WorkShare = 0.3f;

        private static readonly Dictionary<string, int> Weights =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<GameObject, string> DropNames =
            new Dictionary<GameObject, string>();
        private static readonly Dictionary<string, string> PrefabBySharedName =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, int> _levels =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static string _levelsText;
        private static float _nextLoad;
        private static bool _told;

        internal static bool On => Enabled != null && Enabled.Value && !Archery.Stood;

        internal static bool Ranged(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

        private static bool IsCrossbow(ItemDrop.ItemData item) =>
            item.m_shared.m_skillType == Skills.SkillType.Crossbows ||
            (item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload);

        /// <summary>
        /// The prefab name an item comes from: its drop prefab when it has one, otherwise
        /// the ObjectDB item sharing its shared name. Both lookups are cached.
        /// </summary>
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            GameObject prefab = item.m_dropPrefab;
            if (prefab != null)
            {
                if (!DropNames.TryGetValue(prefab, out string cached))
                {
                    cached = Utils.GetPrefabName(prefab);
                    DropNames[prefab] = cached;
                }

                return cached;
            }

            string name = item.m_shared?.m_name;
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null)
            {
                return null;
            }

            if (PrefabBySharedName.TryGetValue(name, out string known))
            {
                return known;
            }

            foreach (GameObject candidate in ObjectDB.instance.m_items)
            {
                ItemDrop drop = candidate != null ? candidate.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == name)
                {
                    known = candidate.name;
                    break;
                }
            }

            // A miss is cached as null too, so an unknown shared name scans ObjectDB only once.
            PrefabBySharedName[name] = known;
            return known;
        }

        /// <summary>
        /// The base prefab a supporter legendary is built on, or null when the item is
        /// not one or names no base.
        /// </summary>
        private static string BaseOf(ItemDrop.ItemData item)
        {
            Legend legend = SupporterLegendaries.Of(item);
            return legend == null || string.IsNullOrEmpty(legend.Base) ? null : legend.Base;
        }

        /// <summary>All damage types of a weapon summed.</summary>
        private static float Damage(ItemDrop.ItemData.SharedData shared)
        {
            HitData.DamageTypes damages = shared.m_damages;
            return damages.m_damage + damages.m_blunt + damages.m_slash + damages.m_pierce +
                   damages.m_fire + damages.m_frost + damages.m_lightning +
                   damages.m_poison + damages.m_spirit;
        }

        internal static int WeightOf(ItemDrop.ItemData item)
        {
            if (!Ranged(item))
            {
                return 0;
            }

            // The cache key falls back to the shared name and then to the empty string, so items
            // with neither share one cached weight.
            string prefab = PrefabOf(item) ?? item.m_shared.m_name ?? "";
            if (Weights.TryGetValue(prefab, out int cached))
            {
                return cached;
            }

            int weight = BowStrengthMath.KnownWeight(prefab);
            string baseWeapon = BaseOf(item);
            // A legendary missing from the table takes its base's weight, first from the table and
            // then from the base's damage, before falling back to its own damage.
            if (weight == 0 && baseWeapon != null)
            {
                weight = BowStrengthMath.KnownWeight(baseWeapon);
                if (weight == 0 && ObjectDB.instance != null)
                {
                    GameObject basePrefab = ObjectDB.instance.GetItemPrefab(baseWeapon);
                    ItemDrop baseDrop = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
                    if (baseDrop?.m_itemData?.m_shared != null)
                    {
                        weight = BowStrengthMath.WeightFromDamage(Damage(baseDrop.m_itemData.m_shared),
                            IsCrossbow(item));
                    }
                }
            }

            if (weight == 0)
            {
                weight = BowStrengthMath.WeightFromDamage(Damage(item.m_shared), IsCrossbow(item));
            }

            // Cached for the session, so a change to a weapon's damage after its first read is not
            // reflected.
            Weights[prefab] = weight;
            return weight;
        }

        internal static int NeededOf(ItemDrop.ItemData item)
        {
            string now = SkillLevels?.Value ?? "";
            // The needs row is parsed again only when its text changes, so a synced config edit
            // takes effect on the next read.
            if (!string.Equals(now, _levelsText, StringComparison.Ordinal))
            {
                _levelsText = now;
                _levels = BowStrengthMath.ParseLevels(now);
            }

            if (_levels.Count == 0 || item == null)
            {
                return 0;
            }

            string prefab = PrefabOf(item);
            if (prefab != null && _levels.TryGetValue(prefab, out int level))
            {
                return level;
            }

            string baseWeapon = BaseOf(item);
            // A legendary with no entry of its own uses the level listed for its base.
            return baseWeapon != null && _levels.TryGetValue(baseWeapon, out int same) ? same : 0;
        }

        internal struct Reading
        {
            public int Weight;
            public float Pull;
            public float Bonus;
            public float Penalty;
            public int Needed;
            public bool Crossbow;
        }

        /// <summary>One weapon's handling for one player; the draw, the reload, the tooltip
        /// and the weight class all want the same answer, so they share it. Returns false
        /// when there is nothing to say about it.</summary>
        internal static bool Read(Player player, ItemDrop.ItemData item, out Reading reading)
        {
            reading = default(Reading);
            if (!On || player == null || !Ranged(item))
            {
                return false;
            }

            reading.Crossbow = IsCrossbow(item);
            reading.Weight = WeightOf(item);

            Skills.SkillType weaponSkill = reading.Crossbow
                ? Skills.SkillType.Crossbows
                : Skills.SkillType.Bows;
            // With the Strength skill switched off, pull rests on weapon skill alone, which tops
            // out at 1 point.
            float strengthLevel = SkillsPack.IsOn(SkillsPack.StrengthSkill)
                ? player.GetSkillLevel(SkillsPack.StrengthSkill)
                : 0f;
            float weaponLevel = player.GetSkillLevel(weaponSkill);
            // Example: Strength 50 with tuning 1 and weapon skill 100 gives 0.5 * 6 * 1 + 1 * 1 =
            // 4 pull.
            reading.Pull = BowStrengthMath.Pull(strengthLevel, weaponLevel, SkillTuning.Of(SkillTuning.Strength));

            // Crossbows carry no level requirement and no penalty.
            reading.Needed = reading.Crossbow ? 0 : NeededOf(item);
            // A crossbow's penalty is always 0, so its Scale is never above 1 and its draw and
            // reload are only ever eased.
            reading.Penalty = reading.Crossbow
                ? 0f
                : BowStrengthMath.Penalty(reading.Pull, reading.Weight, weaponLevel, reading.Needed);
            bool short_ = reading.Needed > 0 && weaponLevel < reading.Needed;
            // A bonus is only given when there is no penalty and the Bows level is met; a missing
            // config falls back to 25 percent.
            reading.Bonus = reading.Penalty <= 0f && !short_ ? BowStrengthMath.Bonus(reading.Pull, reading.Weight, BonusMost?.Value ?? 25) : 0f;
            return true;
        }

        private static bool LocalHolds(ItemDrop.ItemData item, out Player player)
        {
            player = Player.m_localPlayer;
            return player != null && item != null && player.GetCurrentWeapon() == item;
        }

        /// <summary>True while the player's current weapon carries a draw penalty.</summary>
        internal static bool Heavy(Player player)
        {
            return player != null && Read(player, player.GetCurrentWeapon(), out Reading reading) && reading.Penalty > 0f;
        }

        // Only the draw time this update added is scaled, and only for the local player.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        private static void DrawBefore(float ___m_attackDrawTime, out float __state)
        {
            // The draw time before the game's own update, handed to the postfix so it can tell how
            // much this update added.
            __state = ___m_attackDrawTime;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        private static void DrawAfter(Player __instance, ItemDrop.ItemData weapon,
            ref float ___m_attackDrawTime, float __state)
        {
            // A negative prior draw time or one that did not grow means no draw advanced this
            // update, so nothing is scaled; other players' draws are never touched.
            if (__instance != Player.m_localPlayer || __state < 0f || ___m_attackDrawTime <= __state)
            {
                return;
            }

            try
            {
                if (!Read(__instance, weapon, out Reading reading))
                {
                    return;
                }

                float share = BowStrengthMath.Scale(reading.Bonus, reading.Penalty);
                if (share > 0f && share != 1f)
                {
                    // Only the growth this update added is divided by share, so a bonus of 0.25
                    // (share 0.75) turns a 0.1 step into about 0.133 and a penalty of 0.15 (share
                    // 1.15) turns it into about 0.087. Time drawn before this update is kept as it
                    // was.
                    ___m_attackDrawTime = __state + (___m_attackDrawTime - __state) / share;
                }
            }
            catch (Exception ex)
            {
                Stumbled(ex);
            }
        }

        // The stamina the draw drains, scaled by the same number as the draw; crossbows
        // are left alone.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        private static void DrawCost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f || !On ||
                !LocalHolds(__instance, out Player player) || !Read(player, __instance, out Reading r) ||
                r.Crossbow)
            {
                return;
            }

            // Scale is 1 + penalty or 1 - bonus, so 0.15 penalty makes a 10 drain 11.5 and a 0.25
            // bonus makes it 7.5.
            __result *= BowStrengthMath.Scale(r.Bonus, r.Penalty);
        }

        // The reload of a weapon that needs one is only ever shortened, by the bonus.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
        private static void Reload(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f || !On || __instance?.m_shared?.m_attack == null ||
                !__instance.m_shared.m_attack.m_requiresReload || !LocalHolds(__instance, out Player player) || !Read(player, __instance, out Reading r)
            )
            {
                return;
            }

            // A penalty never lengthens the reload; Scale with no penalty is 1 - bonus, so a 0.25
            // bonus turns a 4 second reload into 3.
            if (r.Bonus > 0f)
            {
                __result *= BowStrengthMath.Scale(r.Bonus, 0f);
            }
        }

        /// <summary>
        /// A started bow shot trains Strength (<see cref="Content.SkillsPack"/>): more for a
        /// heavier bow and a fuller draw. Crossbows give nothing here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static void Shot(Humanoid character, ItemDrop.ItemData weapon,
                                 float attackDrawPercentage, bool __result)
        {
            if (!__result || !On || character == null || character != Player.m_localPlayer ||
                !Ranged(weapon) || IsCrossbow(weapon))
            {
                return;
            }

            int weight = WeightOf(weapon);
            // A shot counts for at least a quarter of a full draw, so weight 3 at any draw gives
            // between (0.2 + 0.3) * 0.25 = 0.125 and 0.5 experience.
            float pull = Mathf.Clamp(attackDrawPercentage, LoadXp, 1f);
            SkillsPack.Raise(SkillsPack.StrengthSkill, (ShotXpBase + (ShotXpPerWeight * weight)) * pull);
        }

        /// <summary>
        /// Pickaxe and woodcutting experience of the local player also trains Strength,
        /// at WorkShare of it, one point at most per raise.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static void Work(Player __instance, Skills.SkillType skill, float value)
        {
            if (value <= 0f || (skill != Skills.SkillType.Pickaxes && skill != Skills.SkillType.WoodCutting) ||
                __instance != Player.m_localPlayer || !On)
            {
                return;
            }

            // Each raise is capped at 1 before the share, so one raise gives at most 0.3 Strength.
            SkillsPack.Raise(SkillsPack.StrengthSkill, Mathf.Min(1f, value) * WorkShare);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Load(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _nextLoad || !On)
            {
                return;
            }

            // The next check is set before the movement test, so standing still still waits a full
            // second before the next look.
            _nextLoad = Time.time + LoadEvery;
            if (__instance.IsDead() || !__instance.IsOnGround() ||
                __instance.GetVelocity().magnitude <= 1f)
            {
                return;
            }

            var inventory = __instance.GetInventory();
            float carry = __instance.GetMaxCarryWeight();
            // Example: with 300 carry weight, 240 or more in the inventory earns LoadXp each
            // second.
            if (inventory != null && carry > 0f && inventory.GetTotalWeight() >= carry * LoadShare)
            {
                SkillsPack.Raise(SkillsPack.StrengthSkill, LoadXp);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (!On || !Ranged(item) || Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                if (!Read(Player.m_localPlayer, item, out Reading r))
                {
                    return;
                }

                string pull = r.Pull.ToString("0.#", CultureInfo.InvariantCulture);
                __result += "\n" + Loc.T("bowstrength_tip", r.Weight, pull);
                if (r.Penalty > 0f)
                {
                    __result += "\n<color=orange>" + Loc.T("bowstrength_heavy", Percent(r.Penalty)) + "</color>";
                }
                else if (r.Bonus > 0f)
                {
                    __result += "\n" + Loc.T(r.Crossbow ? "bowstrength_reload" : "bowstrength_easy",
                                          Percent(r.Bonus));
                }

                if (r.Needed > 0)
                {
                    float level = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Bows);
                    // The need is shown against Bows only, which matches Read, where crossbows
                    // never have a need.
                    string needs = Loc.T("bowstrength_needs", Localization.instance != null ? Localization.instance.Localize("$skill_bows") : "", r.Needed);
                    __result += "\n" + (level < r.Needed ? "<color=orange>" + needs + "</color>" : needs);
                }
            }
            catch (Exception ex)
            {
                Stumbled(ex);
            }
        }

        /// <summary>
        /// Never shows 0 percent for a nonzero share; 0.004 rounds to 0 and is shown as 1.
        /// </summary>
        private static int Percent(float share) =>
            Mathf.Max(1, Mathf.RoundToInt(share * 100f));

        private static void Stumbled(Exception ex)
        {
            // Only the first failure is logged, so a fault repeated every frame does not flood the
            // log.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning("Bow strength stumbled and left the bow to the game this time. " + ex);
            }
        }
    }

    /// <summary>The handling math itself: which bows are which, what a load is worth,
    /// and how the two numbers turn into a draw. Valheim calls for none of it, so none
    /// of it needs a game to test against.</summary>
    internal static class BowStrengthMath
    {
        internal const int Lightest = 1;
        internal const int Heaviest = 6;

        /// <summary>
        /// Pull is Strength times StrengthPull times the Strength tuning (capped at 9),
        /// plus weapon skill times SkillPull, both levels read on a 0 to 1 scale.
        /// </summary>
        internal const float StrengthPull = 6f;
        internal const float SkillPull = 1f;

        /// <summary>Pull this many points above the bow's weight earns the full bonus.</summary>
        internal const float FullBonusAbove = 1.5f;

        /// <summary>Pull this many points below the bow's weight is the full penalty,
        /// PenaltyMost.</summary>
        internal const float FullPenaltyBelow = 3f;
        internal const float PenaltyMost = 0.15f;
        internal const float SkillShortForFull = 20f;
        internal const float BonusCeiling = 50f;

        // Damage thresholds; each one a weapon's damage passes adds a weight step.
        private static readonly float[] BowSteps = { 27f, 37f, 45f, 55f, 68f };

        /// <summary>Weights by drop prefab name.</summary>
        private static readonly Dictionary<string, int> Known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
                { "Bow", Lightest },
                { "BowFineWood", 2 },
                { "BowHuntsman", 3 },
                { "BowDraugrFang", 4 },
                { "BowSpineSnap", 5 },
                { "BowAshlands", Heaviest },
                { "BowAshlandsBlood", Heaviest },
                { "BowAshlandsRoot", Heaviest },
                { "BowAshlandsStorm", Heaviest },
                { "CrossbowArbalest", 5 },
                { "CrossbowRipper", Heaviest },
                { "CrossbowRipperBlood", Heaviest },
                { "CrossbowRipperNature", Heaviest },
                { "CrossbowRipperLightning", Heaviest },
            };

        /// <summary>An Ashlands weapon is the most drawn the game offers, whatever one it is
        /// (the crossbow's file is CrossbowRipper while the bow's is BowAshlands).</summary>
        internal static int KnownWeight(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return 0;
            }

            if (Known.TryGetValue(prefab, out int weight))
            {
                return weight;
            }

            // Prefix matching lets unlisted Ashlands variants take the heaviest weight too.
            return prefab.StartsWith("BowAshlands", StringComparison.OrdinalIgnoreCase) ||
                   prefab.StartsWith("CrossbowRipper", StringComparison.OrdinalIgnoreCase)
                ? Heaviest
                : 0;
        }

        /// <summary>
        /// For weapons not in the table: one step per damage threshold passed. A crossbow's
        /// damage counts half, and it gets one extra step for being a crossbow.
        /// </summary>
        internal static int WeightFromDamage(float damage, bool crossbow)
        {
            // Example: a crossbow of 120 damage is measured as 60, passes 27, 37, 45 and 55 for
            // weight 5, then gains one for being a crossbow: 6.
            float measured = crossbow ? damage * 0.5f : damage;
            int weight = Lightest;
            foreach (float step in BowSteps)
            {
                if (measured > step)
                {
                    weight++;
                }
            }

            if (crossbow)
            {
                weight++;
            }

            // Keeps the crossbow step from pushing past Heaviest.
            return Clamp(weight, Lightest, Heaviest);
        }

        internal static float Pull(float strengthLevel, float weaponSkillLevel, float skillStrength)
        {
            // Levels are read as 0 to 1 and the tuning is held to 0 to 9, so pull runs from 0 to
            // 55.
            return (Clamp01(strengthLevel / 100f) * StrengthPull * Math.Max(0f, Math.Min(9f, skillStrength))) + (Clamp01(weaponSkillLevel / 100f) * SkillPull);
        }

        /// <summary>The share of the draw the load saves, 0 to its ceiling.</summary>
        internal static float Bonus(float pull, int weight, float mostPercent)
        {
            float over = pull - weight;
            return over <= 0f
                ? 0f
                : (Math.Max(0f, Math.Min(BonusCeiling, mostPercent)) / 100f) * Math.Min(1f, over / FullBonusAbove);
        }

        /// <summary>The share the load or missing skill adds, whichever is larger,
        /// capped at PenaltyMost.</summary>
        internal static float Penalty(float pull, int weight, float bowSkill, int needed)
        {
            float over = pull - weight;
            // Example: pull 2 on weight 5 is 3 under, the full 0.15; 1.5 under gives 0.075.
            float load = over < 0f
                ? PenaltyMost * Math.Min(1f, -over / FullPenaltyBelow)
                : 0f;
            // The load and skill shortfalls do not add; the larger one counts.
            return Math.Min(PenaltyMost, Math.Max(load, SkillPenalty(bowSkill, needed)));
        }

        /// <summary>
        /// The same answer about skill rather than the load: a weapon still being learned.
        /// Full PenaltyMost once SkillShortForFull points of <c>needed</c> are missing.
        /// </summary>
        internal static float SkillPenalty(float bowSkill, int needed)
        {
            if (needed <= 0 || bowSkill >= needed)
            {
                return 0f;
            }

            // Example: Bows 30 against a need of 40 is 10 short, half of SkillShortForFull, so
            // 0.075.
            return PenaltyMost * Math.Min(1f, (needed - bowSkill) / SkillShortForFull);
        }

        /// <summary>
        /// The factor the draw progress is divided by and the stamina drain and reload
        /// time are multiplied by: above 1 for a penalty, below 1 for a bonus.
        /// </summary>
        internal static float Scale(float bonus, float penalty)
        {
            return penalty > 0f
                ? 1f + Math.Min(PenaltyMost, penalty)
                : 1f - Math.Max(0f, Math.Min(0.5f, bonus));
        }

        /// <summary>
        /// The needs row: weapon prefab names given as Prefab:Level or Prefab=Level, comma
        /// or semicolon separated, blanks and anything it does not understand skipped.
        /// Levels run 0 through 100.
        /// </summary>
        internal static Dictionary<string, int> ParseLevels(string text)
        {
            var levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text))
            {
                return levels;
            }

            foreach (string pair in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The first ':' or '=' splits name from level; a pair starting with one, or having
                // none, is skipped.
                int at = pair.IndexOfAny(new[] { ':', '=' });
                if (at <= 0)
                {
                    continue;
                }

                string prefab = pair.Substring(0, at).Trim();
                if (prefab.Length == 0 || !float.TryParse(pair.Substring(at + 1).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
                {
                    continue;
                }

                // A level is rounded and held to 0 to 100; a name listed twice keeps its last
                // level.
                levels[prefab] = Clamp((int)Math.Round(level), 0, 100);
            }

            return levels;
        }

        private static int Clamp(int value, int low, int high) =>
            value < low ? low : (value > high ? high : value);

        private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
    }
}
