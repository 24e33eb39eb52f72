/*
 * Harmony patches that let the local player's worn marks change that player's own body. The
 * effects covered are regen, carry weight, skill gain, fall, noise, stealth, stagger and stamina
 * costs through SEMan postfixes, food totals and food drain, rest length and comfort, swim, jump
 * and pickup reach, cold and wet immunity with a glow light, skill loss on death, and the eitr
 * cost of attacks. Most patches first call LootMarksBodyHooks.Mine, which yields the local player
 * only when LootMarks.On is set and the patched object is that player, so every other character
 * passes through untouched. Bonuses come from LootMarks.Total for a short code, clamped by Part to
 * a ceiling set per effect. Several classes keep static state from a prefix to its postfix or
 * finalizer, which relies on the pair running around the same single call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holds the shared gate and clamp that every body class uses, plus the SEMan postfixes that
    /// either add to a multiplier or trim a cost by a share of its base.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMarksBodyHooks
    {
        /// <summary>
        /// Reads the private m_character of an SEMan. Mine(SEMan) checks this delegate for null, so
        /// when no accessor is available every SEMan-based patch does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        /// <summary>
        /// Ceiling for the generic cost cuts, so even a huge mark total leaves a fifth of the base
        /// cost. For example, a total of 3 clamps to 0.8, and a base of 10 then loses only 8.
        /// </summary>
        internal const float MostCut = 0.8f;

        // The local player if this SEMan is theirs and the body marks are on.
        internal static Player Mine(SEMan seman)
        {
            // The checks run in this order so the accessor is never called with a null SEMan or a
            // missing delegate.
            if (!LootMarks.On || seman == null || SemanOwner == null) return null;

            Player me = Player.m_localPlayer;
            if (me == null || SemanOwner(seman) != me) return null;
            return me;
        }

        /// <summary>
        /// The same gate for patches that already hold a Character, so no field access is needed.
        /// </summary>
        internal static Player Mine(Character character)
        {
            if (!LootMarks.On || character == null) return null;

            Player me = Player.m_localPlayer;
            if (me == null || character != me) return null;
            return me;
        }

        /// <summary>
        /// Clamps the mark total for code to the range 0 to most, and gives 0 for a null player or
        /// a negative total, so callers can test the result with &gt; 0 before using it. For
        /// example, a total of 1.4 with most 1 gives 1.
        /// </summary>
        internal static float Part(Player player, string code, float most)
        {
            if (player == null) return 0f;
            return Mathf.Clamp(LootMarks.Total(player, code), 0f, most);
        }

        // A cost cut by the mark's share of its base, floored at nothing when
        // the game asks for it.
        private static void Cut(SEMan seman, string code, float baseUse,
            ref float use, bool minZero)
        {
            Player player = Mine(seman);
            if (player == null) return;

            float cut = Part(player, code, MostCut);
            if (cut <= 0f) return;

            // Subtracts a share of the base from the current value, so the cut comes on top of
            // whatever the game already applied. With base 20, use 18 and cut 0.5, the result is
            // 8.
            use -= baseUse * cut;
            // The floor applies only when the caller passes minZero, so without it the result may
            // drop below zero.
            if (minZero && use < 0f) use = 0f;
        }

        /// <summary>
        /// Adds the clamped total straight onto the multiplier. A total of 0.5 turns a multiplier
        /// of 1 into 1.5, and the ceiling of 2 caps the bonus at +2.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static void MendFaster(SEMan __instance, ref float regenMultiplier)
        {
            Player player = Mine(__instance);
            if (player != null) regenMultiplier += Part(player, "hrg", 2f);
        }

        /// <summary>
        /// Same shape as MendFaster, here for stamina and in the next patch for eitr, each with its
        /// own code.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static void BreatheFaster(SEMan __instance, ref float staminaMultiplier)
        {
            Player player = Mine(__instance);
            if (player != null) staminaMultiplier += Part(player, "srg", 2f);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static void GatherFaster(SEMan __instance, ref float eitrMultiplier)
        {
            Player player = Mine(__instance);
            if (player != null) eitrMultiplier += Part(player, "erg", 2f);
        }

        /// <summary>
        /// Adds a flat amount to the limit, not a share of it. A total of 150 adds 150, capped at
        /// 1000.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyMaxCarryWeight))]
        private static void CarryMore(SEMan __instance, ref float limit)
        {
            Player player = Mine(__instance);
            if (player != null) limit += Part(player, "cw", 1000f);
        }

        /// <summary>
        /// Skill gain multiplier grows by at most 1, so it can at most go from 1 to 2.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRaiseSkill))]
        private static void LearnFaster(SEMan __instance, ref float multiplier)
        {
            Player player = Mine(__instance);
            if (player != null) multiplier += Part(player, "skl", 1f);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        private static void LandSofter(SEMan __instance, float baseDamage, ref float damage)
        {
            Player player = Mine(__instance);
            if (player == null) return;

            // Any negating mark takes the fall away outright; otherwise the fall
            // mark still trims it proportionally.
            if (LootMarks.Total(player, "fea") > 0f) { damage = 0f; return; }
            // Removes a share of the base fall damage, not of the current damage, then floors the
            // result at zero. With base 40, current 40 and cut 0.25, the damage becomes 30.
            float cut = Part(player, "fal", 0.9f);
            if (cut > 0f) damage = Mathf.Max(0f, damage - baseDamage * cut);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyNoise))]
        private static void TreadSoftly(SEMan __instance, float baseNoise, ref float noise)
        {
            Player player = Mine(__instance);
            if (player == null) return;

            // Same floored trim by a base share as the fall mark, capped at MostCut.
            float cut = Part(player, "qui", MostCut);
            if (cut > 0f) noise = Mathf.Max(0f, noise - baseNoise * cut);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStealth))]
        private static void HideBetter(SEMan __instance, float baseStealth, ref float stealth)
        {
            Player player = Mine(__instance);
            if (player == null) return;

            float cut = Part(player, "stl", 0.6f);
            // Lowers stealth by up to 0.6 of baseStealth, with no lower bound applied.
            if (cut > 0f) stealth -= baseStealth * cut;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStagger))]
        private static void StandFirm(SEMan __instance, float baseValue, ref float use)
        {
            Player player = Mine(__instance);
            if (player == null) return;

            float cut = Part(player, "stb", 0.6f);
            // Same floored trim by a base share, at most 0.6 of baseValue.
            if (cut > 0f) use = Mathf.Max(0f, use - baseValue * cut);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
        private static void RunLighter(SEMan __instance, float baseDrain, ref float drain, bool minZero)
        {
            // Each stamina-cost postfix defers to Cut with its own code and passes on the game's
            // minZero, which decides whether the result may fall below zero.
            Cut(__instance, "run", baseDrain, ref drain, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage))]
        private static void JumpLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            // Jumping reads the same "run" total as running, so one mark lowers both costs.
            Cut(__instance, "run", baseStaminaUse, ref staminaUse, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
        private static void SwimLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            Cut(__instance, "sws", baseStaminaUse, ref staminaUse, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySneakStaminaUsage))]
        private static void SneakLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            Cut(__instance, "snk", baseStaminaUse, ref staminaUse, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyDodgeStaminaUsage))]
        private static void DodgeLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            Cut(__instance, "dge", baseStaminaUse, ref staminaUse, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
        private static void BlockLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            Cut(__instance, "bst", baseStaminaUse, ref staminaUse, minZero);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHomeItemStaminaUsage))]
        private static void BuildLighter(SEMan __instance, float baseStaminaUse,
            ref float staminaUse, bool minZero)
        {
            Cut(__instance, "bld", baseStaminaUse, ref staminaUse, minZero);
        }
    }

    // The kitchen gear is paid out by the meal itself: the wells, and the span
    // the food is told to cover.
    [HarmonyPatch]
    internal static class LootMarksBodyFood
    {
        /// <summary>
        /// Parallel snapshots filled by NoteMeals, where Seen[i] is a meal and Times[i] is its
        /// m_time before the update. Both are cleared after use, and the capacity of 4 only
        /// presizes them.
        /// </summary>
        private static readonly List<Player.Food> Seen = new List<Player.Food>(4);
        private static readonly List<float> Times = new List<float>(4);
        /// <summary>
        /// Share of the drain to give back. It is nonzero only from a NoteMeals that took a
        /// snapshot until the SlowerMeals that consumes it.
        /// </summary>
        private static float _slower;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static void DeeperWells(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Adds flat amounts to the food totals, each capped at 1000. An "hp" total of 25
            // raises hp by 25.
            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null) return;

            hp += LootMarksBodyHooks.Part(player, "hp", 1000f);
            stamina += LootMarksBodyHooks.Part(player, "sta", 1000f);
            eitr += LootMarksBodyHooks.Part(player, "eit", 1000f);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        private static void NoteMeals(Player __instance, float dt, bool forceUpdate)
        {
            // Cleared first so a skipped tick can never leave a stale share for the postfix to act
            // on.
            _slower = 0f;
            // When FoodTick.Will returns false, no snapshot is taken and SlowerMeals does nothing.
            if (!FoodTick.Will(__instance, dt, forceUpdate)) return;

            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null) return;

            // The cap of 0.75 means meals still drain at no less than a quarter of their normal
            // rate.
            float slow = LootMarksBodyHooks.Part(player, "fod", 0.75f);
            if (slow <= 0f) return;

            List<Player.Food> meals = player.GetFoods();
            if (meals == null || meals.Count == 0) return;

            Seen.Clear();
            Times.Clear();
            // Null entries are skipped in both lists, so Seen and Times stay aligned index by
            // index.
            foreach (Player.Food meal in meals)
            {
                if (meal == null) continue;
                Seen.Add(meal);
                Times.Add(meal.m_time);
            }
            // Set last, so the postfix sees a nonzero share only once both lists are filled.
            _slower = slow;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        private static void SlowerMeals(Player __instance)
        {
            if (_slower <= 0f) return;

            float slow = _slower;
            // Consumed at once, so a later UpdateFood without a fresh snapshot cannot reuse it.
            _slower = 0f;

            List<Player.Food> meals = __instance.GetFoods();
            if (meals == null) return;

            for (int i = 0; i < Seen.Count; i++)
            {
                Player.Food meal = Seen[i];
                // spent is how much time this update took from the meal. For example, 600 before
                // and 599 after with slow 0.75 gives back 0.75, leaving 599.75, so only a quarter
                // of the drain remains.
                float spent = Times[i] - meal.m_time;
                if (spent <= 0f) continue;
                if (meal.m_time <= 0f) continue;              // spent; leave well alone
                if (!meals.Contains(meal)) continue;          // dropped this tick; leave it
                meal.m_time += spent * slow;
            }
            Seen.Clear();
            Times.Clear();
        }
    }

    // The rest length and the comfort level raised by the marks.
    [HarmonyPatch]
    internal static class LootMarksBodyRest
    {
        /// <summary>
        /// Most comfort levels the mark can add, however large its total.
        /// </summary>
        private const int MostComfort = 3;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        private static void RestLonger(SE_Rested __instance)
        {
            if (!LootMarks.On || __instance == null) return;

            Player player = LootMarksBodyHooks.Mine(__instance.m_character);
            if (player == null) return;

            // Rest length grows by at most double. For example, stored 0.5 with a RestFor result
            // of 600 gives fresh 900.
            float stored = LootMarksBodyHooks.Part(player, "rst", 1f);
            if (stored <= 0f) return;

            // RestFor is given the effect's own base and per-comfort spans, the player's current
            // comfort and VitalsPatches.RestMultiplier, and its result is then scaled by the mark.
            float fresh = CysaRa.Patches.VitalsPatches.RestFor(
                __instance.m_baseTTL, __instance.m_TTLPerComfortLevel, player.GetComfortLevel(),
                CysaRa.Patches.VitalsPatches.RestMultiplier) * (1f + stored);

            // Wound up only: a rest still running longer is never cut short.
            if (fresh > __instance.GetRemaningTime()) __instance.m_ttl = __instance.GetDuration() + fresh;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(Player))]
        private static void Cosier(Player player, ref int __result)
        {
            Player me = LootMarksBodyHooks.Mine(player);
            if (me == null) return;

            // Only whole levels count. A total of 2.7 adds 2, a total of 5 adds 3, and anything
            // below 1 adds nothing.
            int bonus = Mathf.Min(MostComfort, Mathf.FloorToInt(LootMarks.Total(me, "cmf")));
            if (bonus > 0) __result += bonus;
        }
    }

    // Each speed field is raised for the one call that reads it and put back
    // once the call is out, whatever happens inside it.
    [HarmonyPatch]
    internal static class LootMarksBodyMoves
    {
        /// <summary>
        /// Saved field values, where -1 means nothing is saved. A finalizer whose prefix bailed out
        /// therefore leaves the field alone.
        /// </summary>
        private static float _swimWas = -1f;
        private static float _jumpWas = -1f;
        private static float _reachWas = -1f;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        private static void SwimFaster(Character __instance)
        {
            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null) return;

            float bonus = LootMarksBodyHooks.Part(player, "swm", 1f);
            if (bonus <= 0f) return;

            // The current speed is saved before scaling so the finalizer can put it back exactly.
            // A bonus of 0.3 runs that one call at 1.3 times the swim speed.
            _swimWas = player.m_swimSpeed;
            player.m_swimSpeed = _swimWas * (1f + bonus);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        private static void SwimDone(Character __instance)
        {
            // A Harmony finalizer runs even if UpdateSwimming throws, so the raised speed never
            // outlives the call.
            if (_swimWas < 0f) return;
            if (__instance != null) __instance.m_swimSpeed = _swimWas;
            _swimWas = -1f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        private static void JumpHigher(Character __instance)
        {
            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null) return;

            float bonus = LootMarksBodyHooks.Part(player, "jmp", 0.5f);
            if (bonus <= 0f) return;

            _jumpWas = player.m_jumpForce;
            // The height goes with the square of the force, so the force takes
            // the root of the wanted rise.
            player.m_jumpForce = _jumpWas * Mathf.Sqrt(1f + bonus);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        private static void JumpDone(Character __instance)
        {
            if (_jumpWas < 0f) return;
            if (__instance != null) __instance.m_jumpForce = _jumpWas;
            _jumpWas = -1f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        private static void ReachFurther(Player __instance)
        {
            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null) return;

            // Range grows to at most three times normal, since a bonus of 2 gives a factor of 1 +
            // 2.
            float bonus = LootMarksBodyHooks.Part(player, "pck", 2f);
            if (bonus <= 0f) return;

            _reachWas = player.m_autoPickupRange;
            player.m_autoPickupRange = _reachWas * (1f + bonus);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        private static void ReachDone(Player __instance)
        {
            if (_reachWas < 0f) return;
            if (__instance != null) __instance.m_autoPickupRange = _reachWas;
            _reachWas = -1f;
        }
    }

    // Cold and wet are kept off while their marks are worn, and a light follows
    // the player while the glow mark is.
    [HarmonyPatch]
    internal static class LootMarksBodyWeather
    {
        /// <summary>
        /// Seconds between sweeps in Tend.
        /// </summary>
        private const float Every = 0.5f;
        /// <summary>
        /// Time.time at which the next sweep may run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The single glow object, kept across frames and destroyed when the mark is gone, the
        /// player dies or LootMarks.On is cleared.
        /// </summary>
        private static GameObject _glow;

        private static bool Blocked(Player player, int hash)
        {
            // Freezing is kept off by the same "cld" total as cold, and any positive total blocks
            // it.
            if (hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing)
                return LootMarks.Total(player, "cld") > 0f;
            return hash == SEMan.s_statusEffectWet && LootMarks.Total(player, "wet") > 0f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        private static bool KeepOut(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            if (!LootMarks.On || statusEffect == null) return true;

            int hash = statusEffect.NameHash();
            // All other effects pass straight through before any player lookup is made.
            if (hash != SEMan.s_statusEffectCold && hash != SEMan.s_statusEffectFreezing
                && hash != SEMan.s_statusEffectWet) return true;

            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player == null || !Blocked(player, hash)) return true;

            // Returning false skips AddStatusEffect, and the caller receives null as if nothing
            // had been added.
            __result = null;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Tend(Player __instance)
        {
            if (!LootMarks.On)
            {
                if (_glow != null) { UnityEngine.Object.Destroy(_glow); _glow = null; }
                return;
            }

            // Runs only for the local player, and at most once every Every seconds.
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + Every;

            SEMan seman = __instance.GetSEMan();
            if (seman != null)
            {
                // Removes effects that are already present, for example from before the mark was
                // worn, since KeepOut only stops new ones. One cold check clears both cold and
                // freezing.
                if (Blocked(__instance, SEMan.s_statusEffectCold))
                {
                    seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                    seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
                }
                if (Blocked(__instance, SEMan.s_statusEffectWet))
                    seman.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }

            // The glow is turned off while the player is dead.
            bool want = !__instance.IsDead() && LootMarks.Total(__instance, "glw") > 0f;
            Shine(__instance, want);
        }

        private static void Shine(Player player, bool want)
        {
            if (!want)
            {
                if (_glow != null) { UnityEngine.Object.Destroy(_glow); _glow = null; }
                return;
            }

            // An existing light on this player is reused. One left on another transform is
            // destroyed and rebuilt, so _glow exists on at most one object.
            if (_glow != null && _glow.transform.parent == player.transform) return;
            if (_glow != null) UnityEngine.Object.Destroy(_glow);

            _glow = new GameObject("CysaRaGlow");
            // worldPositionStays is false, so the local offset is measured from the player.
            _glow.transform.SetParent(player.transform, false);
            _glow.transform.localPosition = new Vector3(0f, 1.6f, 0f);

            Light light = _glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 7f;
            light.intensity = 0.9f;
            light.color = new Color(1f, 0.86f, 0.62f);
            light.shadows = LightShadows.None;
        }
    }

    // A share of the skill loss is held back while the player dies, and
    // forgotten once the death is through.
    [HarmonyPatch]
    internal static class LootMarksBodyDeath
    {
        /// <summary>
        /// Caps the held-back share, so at least a quarter of the normal loss still happens.
        /// </summary>
        private const float MostKept = 0.75f;
        private static float _kept;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static void Remember(Player __instance)
        {
            // Reset before the lookup so a value from an earlier death cannot carry over.
            _kept = 0f;
            Player player = LootMarksBodyHooks.Mine(__instance);
            if (player != null) _kept = LootMarksBodyHooks.Part(player, "dth", MostKept);
        }

        /// <summary>
        /// Runs after OnDeath even if it throws, so only LowerAllSkills calls made during OnDeath
        /// are softened.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static void Forget() { _kept = 0f; }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
        private static void LoseLess(ref float factor)
        {
            // For example, a factor of 0.05 with _kept 0.4 becomes 0.03.
            if (_kept > 0f && LootMarks.On) factor *= 1f - _kept;
        }
    }

    // The eitr an attack costs is cut by the casting mark.
    [HarmonyPatch]
    internal static class LootMarksBodyStaff
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
        private static void CheaperSpells(Character character, ref float __result)
        {
            // Attacks that cost no eitr are left alone.
            if (__result <= 0f) return;

            Player player = LootMarksBodyHooks.Mine(character);
            if (player == null) return;

            float cut = LootMarksBodyHooks.Part(player, "ecs", 0.6f);
            // For example, a cost of 20 with cut 0.25 becomes 15. The 0.6 cap keeps at least 40
            // percent of the cost.
            if (cut > 0f) __result *= 1f - cut;
        }
    }

    internal static class LootMarksCraft
    {
        internal static void Add(List<LootMarks.Affix> into)
        {
        }
    }
}
