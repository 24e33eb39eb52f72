/*
 * Harmony patches that tie the Cooking skill to food and brewing, each gated by a synced switch.
 * Foods made at a cooking-skill crafting station or by a CookingStation conversion count as
 * cooked. For the local player, cooked food gives extra health, stamina and eitr, faster health
 * regen and a longer duration, and the tooltip shows these. A separate switch lets eaten food's
 * stamina raise stamina regen. With brewing on, the owner of a fermenter stores the adding
 * player's cooking level in the fermenter's ZDO; that level speeds up the fermentation time and
 * raises the tap yield, and is cleared after tapping.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CookingSkill
    {
        internal static Synced<bool> Enabled;
        internal static Synced<bool> Fermenter;
        internal static Synced<bool> FoodRegen;

        /// <summary>
        /// Brewing needs the main switch as well, while RegenOn works on its own; with the skill
        /// off, Factor is 0 and cooked foods get no extra bonus.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool Brewing => On && Fermenter != null && Fermenter.Value;
        internal static bool RegenOn => FoodRegen != null && FoodRegen.Value;

        /// <summary>
        /// ZDO key holding the brewer's cooking level as an integer from 0 to 100.
        /// </summary>
        internal const string BrewKey = "MP_BrewLevel";

        /// <summary>
        /// Bonus fractions at skill 100 before the tuning multiplier; for example, 0.25 means +25%
        /// food stats.
        /// </summary>
        private const float StatsAt100 = 0.25f;
        private const float RegenAt100 = 0.5f;
        private const float LengthAt100 = 0.2f;
        private const float BrewSpeedAt100 = 1f;
        private const float BrewYieldAt100 = 0.5f;

        /// <summary>
        /// Prefab names of cooked foods, with a per-prefab cache of lookups in front of it; Learn
        /// clears both together.
        /// </summary>
        private static readonly HashSet<string> Cooked =
            new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly Dictionary<GameObject, bool> CookedPrefabs =
            new Dictionary<GameObject, bool>();
        /// <summary>
        /// What the current Cooked set was built from, used by Learn to tell whether it must
        /// rebuild.
        /// </summary>
        private static ObjectDB _learnedFrom;
        private static int _learnedCount;
        private static ZNetScene _learnedScene;

        /// <summary>
        /// Returns 0 when the skill is off or there is no local player; otherwise returns the
        /// cooking skill factor clamped to 0..1.
        /// </summary>
        internal static float Factor()
        {
            var player = Player.m_localPlayer;

            if (!On || player == null) return 0f;

            return Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Cooking));
        }

        /// <summary>
        /// Example: factor 0.6 and tuning 1 give 0.25 × 0.6 = 0.15, so +15%. The cap keeps a large
        /// tuning value from going past +100%.
        /// </summary>
        internal static float StatBonus(float factor)
        {
            return Mathf.Min(1f, StatsAt100 * SkillTuning.Of(SkillTuning.Cooking, SkillTuning.CookingStats)
                                  * Mathf.Clamp01(factor));
        }

        /// <summary>
        /// Same shape as StatBonus, but capped at +200%.
        /// </summary>
        internal static float RegenBonus(float factor)
        {
            return Mathf.Min(2f, RegenAt100 * SkillTuning.Of(SkillTuning.Cooking, SkillTuning.CookingRegen)
                                 * Mathf.Clamp01(factor));
        }

        internal static float LengthBonus(float factor)
        {
            return Mathf.Min(1f, LengthAt100 * SkillTuning.Of(SkillTuning.Cooking, SkillTuning.CookingLength)
                                  * Mathf.Clamp01(factor));
        }

        /// <summary>
        /// Rebuilds when the ObjectDB instance or its recipe count changes, or when the set came
        /// out empty and ZNetScene has changed since. That last case picks up prefabs from a scene
        /// that was not ready on the first build.
        /// </summary>
        private static void Learn()
        {
            var objectDb = ObjectDB.instance;

            if (objectDb == null || objectDb.m_recipes == null) return;

            if (ReferenceEquals(objectDb, _learnedFrom) && objectDb.m_recipes.Count == _learnedCount
                && (Cooked.Count > 0 || ReferenceEquals(_learnedScene, ZNetScene.instance))) return;

            _learnedFrom = objectDb;
            _learnedCount = objectDb.m_recipes.Count;
            _learnedScene = ZNetScene.instance;
            Cooked.Clear();
            CookedPrefabs.Clear();

            foreach (var recipe in objectDb.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_craftingStation == null) continue;

                // A recipe counts as cooked when its crafting station trains the Cooking skill.
                if (recipe.m_craftingStation.m_craftingSkill == Skills.SkillType.Cooking)
                    Cooked.Add(recipe.m_item.gameObject.name);
            }

            // Outputs of CookingStation conversions also count, when scene prefabs are available.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;

                    if (station == null || station.m_conversion == null) continue;

                    foreach (var conversion in station.m_conversion)
                    {
                        if (conversion != null && conversion.m_to != null)
                            Cooked.Add(conversion.m_to.gameObject.name);
                    }
                }

            Plugin.Log.LogInfo("Cooking skill: " + Cooked.Count
                               + " foods count as cooked, the ones made at a cauldron, an oven or over a fire.");
        }

        /// <summary>
        /// Accessor for SEMan's private character field; it may be null, so the regen patches check
        /// it before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        /// <summary>
        /// Matches by the drop prefab's name and caches the answer per prefab object. Learn runs on
        /// every call but returns early unless a rebuild is due.
        /// </summary>
        internal static bool IsCooked(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;

            Learn();

            var prefab = item.m_dropPrefab;

            if (!CookedPrefabs.TryGetValue(prefab, out var cooked))
            {
                cooked = Cooked.Contains(prefab.name);
                CookedPrefabs[prefab] = cooked;
            }

            return cooked;
        }

        /// <summary>
        /// Example: a cooked food with 50 health and a 0.15 bonus adds 7.5 to the health total.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static void MoreFromCookedFood(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!On || __instance == null || __instance != Player.m_localPlayer) return;

            var factor = StatBonus(Factor());

            if (factor <= 0f) return;

            foreach (var food in __instance.GetFoods())
            {
                if (food == null || !IsCooked(food.m_item)) continue;

                hp += food.m_health * factor;
                stamina += food.m_stamina * factor;
                eitr += food.m_eitr * factor;
            }
        }

        /// <summary>
        /// The extra regen is weighted by the share of food regen that comes from cooked food.
        /// Example: bonus 0.3 with regen 2 from cooked and 2 from other food gives a share of 0.5
        /// and ×1.15.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static void CookedFoodMends(SEMan __instance, ref float regenMultiplier)
        {
            if (!On || SemanOwner == null || __instance == null) return;

            var character = SemanOwner(__instance);

            if (!(character is Player player) || player != Player.m_localPlayer) return;

            var factor = RegenBonus(Factor());

            if (factor <= 0f) return;

            var total = 0f;
            var cooked = 0f;

            foreach (var food in player.GetFoods())
            {
                if (food == null || food.m_item?.m_shared == null) continue;

                total += food.m_item.m_shared.m_foodRegen;

                if (IsCooked(food.m_item)) cooked += food.m_item.m_shared.m_foodRegen;
            }

            if (total > 0f && cooked > 0f) regenMultiplier *= 1f + factor * (cooked / total);
        }

        /// <summary>
        /// Only entries of the eaten item within half a second of full burn time are touched, which
        /// picks the just-eaten or just-refreshed food. Example: 1200 s burn time and bonus 0.2
        /// give 1440 s.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        private static void CookedFoodLasts(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || !On || __instance == null || __instance != Player.m_localPlayer
                || !IsCooked(item)) return;

            var factor = LengthBonus(Factor());

            if (factor <= 0f) return;

            foreach (var food in __instance.GetFoods())
            {
                if (food?.m_item?.m_shared == null || food.m_item.m_shared != item.m_shared) continue;
                if (food.m_time < food.m_item.m_shared.m_foodBurnTime - 0.5f) continue;

                food.m_time = food.m_item.m_shared.m_foodBurnTime * (1f + factor);
            }
        }

        /// <summary>
        /// Sums stamina from every food, with cooked food boosted by StatBonus. Example: 60 + 40 =
        /// 100 points × 0.002 gives ×1.2; the cap of +150% is reached at 750 points.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static void FoodFeedsStamina(SEMan __instance, ref float staminaMultiplier)
        {
            if (!RegenOn || SemanOwner == null || __instance == null) return;

            var character = SemanOwner(__instance);

            if (!(character is Player player) || player != Player.m_localPlayer) return;

            var bonus = StatBonus(Factor());
            var value = 0f;

            foreach (var food in player.GetFoods())
            {
                if (food?.m_item == null) continue;

                value += food.m_stamina * (IsCooked(food.m_item) ? 1f + bonus : 1f);
            }

            if (value > 0f) staminaMultiplier *= 1f + Mathf.Min(1.5f, value * StaminaRegenPerPoint);
        }

        /// <summary>
        /// Per-item version of the same rate for tooltips, without the cap that applies to the
        /// eaten total.
        /// </summary>
        internal static float StaminaRegenOf(ItemDrop.ItemData item)
        {
            if (!RegenOn || item?.m_shared == null || item.m_shared.m_foodStamina <= 0f) return 0f;

            var bonus = IsCooked(item) ? StatBonus(Factor()) : 0f;

            return item.m_shared.m_foodStamina * (1f + bonus) * StaminaRegenPerPoint;
        }

        /// <summary>
        /// Applies only to consumables with some food value. An exception is logged at debug level,
        /// and any lines already appended stay in the tooltip.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                                     new[] {typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
                                            typeof(int), typeof(bool)})]
        private static void TellTheCook(ItemDrop.ItemData item, ref string __result)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f
                && item.m_shared.m_foodEitr <= 0f)
                return;

            try
            {
                if (On && IsCooked(item))
                {
                    // When the stat bonus rounds to 0%, the cooking line is left out.
                    var percent = Mathf.RoundToInt(StatBonus(Factor()) * 100f);

                    if (percent > 0)
                        __result += "\n"
                                    + Loc.T("pack_cooking_tip", percent, Mathf.RoundToInt(LengthBonus(Factor()) * 100f));
                }

                var regen = StaminaRegenOf(item);

                if (regen > 0f)
                    __result += "\n" + Loc.T("pack_food_regen_tip", Mathf.RoundToInt(regen * 100f));
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Cooking tooltip skipped: " + e.Message); }
        }

        /// <summary>
        /// Taking ownership before the add matters: RememberTheBrewer writes only on the owner, and
        /// the owner writes level 0 for an add sent by any other session.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.Interact))]
        private static void ClaimTheBarrel(Fermenter __instance, Humanoid user, bool hold)
        {
            if (hold || !Brewing || __instance == null || user == null || user != Player.m_localPlayer
                || FermenterView == null) return;

            var nview = FermenterView(__instance);

            if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
        }

        /// <summary>
        /// Example: a skill factor of 0.437 stores 43. A later add by another player overwrites it
        /// with 0. The adder also gains 0.5 cooking skill.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.RPC_AddItem))]
        private static void RememberTheBrewer(Fermenter __instance, long sender)
        {
            if (!Brewing || __instance == null || FermenterView == null) return;

            var nview = FermenterView(__instance);

            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            var player = Player.m_localPlayer;
            var mine = player != null && sender == ZDOMan.GetSessionID();
            var level = mine ? Mathf.FloorToInt(Factor() * 100f) : 0;

            nview.GetZDO().Set(BrewKey, level);

            if (mine) player.RaiseSkill(Skills.SkillType.Cooking, 0.5f);
        }

        /// <summary>
        /// Reads the stored level back as 0..1; a missing key or brewing being off gives 0.
        /// </summary>
        private static float BrewLevel(Fermenter fermenter)
        {
            if (!Brewing || fermenter == null || FermenterView == null) return 0f;

            var nview = FermenterView(fermenter);

            if (nview == null || !nview.IsValid()) return 0f;

            return Mathf.Clamp01(nview.GetZDO().GetInt(BrewKey, 0) / 100f);
        }

        /// <summary>
        /// Non-positive results are left as they are. Example: level 0.43 with tuning 1 multiplies
        /// the time by 1.43.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.GetFermentationTime))]
        private static void BrewsFaster(Fermenter __instance, ref double __result)
        {
            if (__result <= 0d) return;

            var level = BrewLevel(__instance);

            if (level > 0f)
                __result *= 1d + BrewSpeedAt100 * SkillTuning.Of(SkillTuning.Cooking, SkillTuning.CookingBrewSpeed)
                               * level;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.DelayedTap))]
        private static void MoreFromTheTap(Fermenter __instance,
                                           out KeyValuePair<Fermenter.ItemConversion, int> __state)
        {
            // The default has a null Key, which tells TapDone there is nothing to restore.
            __state = default(KeyValuePair<Fermenter.ItemConversion, int>);

            var level = BrewLevel(__instance);

            // TapItem holds the stable hash of the prefab name being tapped, matched against each
            // conversion's source item.
            if (level <= 0f || TapItem == null || __instance.m_conversion == null) return;

            var item = TapItem(__instance);

            foreach (var conversion in __instance.m_conversion)
            {
                if ((conversion?.m_from) == null
                    || conversion.m_from.gameObject.name.GetStableHashCode() != item) continue;

                // The original count is saved before the conversion entry itself is raised, so the
                // finalizer can put it back.
                __state = new KeyValuePair<Fermenter.ItemConversion, int>(conversion, conversion.m_producedItems);
                conversion.m_producedItems =
                    SkillsPack.Extra(conversion.m_producedItems, BrewYieldAt100
                                     * SkillTuning.Of(SkillTuning.Cooking, SkillTuning.CookingBrewYield) * level);

                return;
            }
        }

        /// <summary>
        /// As a finalizer this runs even when DelayedTap throws. It restores the count, clears the
        /// brew level so the next batch starts at 0, and returns the exception unchanged.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.DelayedTap))]
        private static System.Exception TapDone(Fermenter __instance,
                                                KeyValuePair<Fermenter.ItemConversion, int> __state,
                                                System.Exception __exception)
        {
            if (__state.Key != null) __state.Key.m_producedItems = __state.Value;

            if (__instance != null && FermenterView != null)
            {
                var nview = FermenterView(__instance);

                if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(BrewKey, 0);
            }

            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(global::Fermenter.RPC_Tap))]
        private static void TapperLearns(long sender)
        {
            // Only the client whose session sent the tap gains 1 cooking skill.
            if (!Brewing || Player.m_localPlayer == null || sender != ZDOMan.GetSessionID()) return;

            Player.m_localPlayer.RaiseSkill(Skills.SkillType.Cooking, 1f);
        }

        /// <summary>
        /// Example: 100 stamina points give +20% stamina regen.
        /// </summary>
        private const float StaminaRegenPerPoint = 0.002f;

        /// <summary>
        /// Private field accessors that may be null; every user checks for null before calling
        /// them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView =
            SafeAccess.FieldRef<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, int> TapItem =
            SafeAccess.FieldRef<Fermenter, int>("m_delayedTapItem");
    }
}
