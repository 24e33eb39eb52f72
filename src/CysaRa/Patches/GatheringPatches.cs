using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Everything that hands out skill XP, resources from gathering, picked
    /// items and the drops from creatures. Each one is behind its own
    /// multiplier and none of them is a flat number: the drops scale per
    /// stack with the extra fraction as a chance at the next one, so 2.3
    /// gives 2 and a 30% chance of a third.
    /// </summary>
    [HarmonyPatch]
    internal static class GatheringPatches
    {
        /// <summary>
        /// Above zero while the game is inside one of the gathering methods
        /// bracketed below, so a drop table knows it is handing out resources.
        /// </summary>
        [ThreadStatic] private static int _gathering;

        /// <summary>
        /// The share of a drop table's weight an item needs to count as what
        /// the table chiefly gives.
        /// </summary>
        internal const float RareShare = 0.1f;

        /// <summary>
        /// Example: an amount of 3 at multiplier 0.5 gives 1.5, so 1 plus a 50% chance of 2. A
        /// negative multiplier counts as 0. An amount of 0 or less, or a multiplier of 1, comes
        /// back unchanged with no roll.
        /// </summary>
        internal static int Scale(int amount, float multiplier)
        {
            if (amount <= 0 || Mathf.Approximately(multiplier, 1f)) return amount;
            float scaled = amount * Mathf.Max(0f, multiplier);
            int whole = Mathf.FloorToInt(scaled);
            if (UnityEngine.Random.value < scaled - whole) whole++;
            return whole;
        }

        /// <summary>
        /// Every skill gain goes through the skill XP multiplier.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static void ScaleSkillGain(ref float factor)
        {
            // A negative multiplier is clamped to 0 so a gain can never become a loss.
            factor *= Mathf.Max(0f, Plugin.SkillXpMultiplier.Value);
        }

        // ---- the player as the gatherer --------------------------------

        /// <summary>
        /// A bracket around each game method that chops, mines or breaks
        /// something, so the drop tables opened inside them are scaled as
        /// resources.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static void TreeIn()
        {
            // A counter rather than a flag, so nested or repeated brackets add up. It is
            // thread-static, so each thread has its own count.
            _gathering++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static Exception TreeOut(Exception __exception)
        {
            // A finalizer runs even when the method throws, so the count always returns to where
            // it was. The exception is handed back unchanged.
            _gathering--;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), "Destroy", new[] { typeof(HitData), typeof(bool) })]
        private static void LogIn()
        {
            _gathering++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TreeLog), "Destroy", new[] { typeof(HitData), typeof(bool) })]
        private static Exception LogOut(Exception __exception)
        {
            _gathering--;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static void RockIn()
        {
            _gathering++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static Exception RockOut(Exception __exception)
        {
            _gathering--;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static void DepositIn()
        {
            _gathering++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static Exception DepositOut(Exception __exception)
        {
            _gathering--;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static void BrokenIn()
        {
            _gathering++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static Exception BrokenOut(Exception __exception)
        {
            _gathering--;
            return __exception;
        }

        /// <summary>
        /// A drop table opened while gathering is scaled by the resource yield,
        /// the mining skill lift and the lumberjack lift, and each item by its
        /// own ore factor. Outside the bracket the list is left as it is.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
        private static void ScaleResourceDrops(DropTable __instance, ref List<GameObject> __result)
        {
            float skillLift = SkillPatches.MiningMultiplier;
            float resourceLift = Plugin.ResourceYieldMultiplier.Value * skillLift * CysaRa.Content.LumberjackSkill.YieldMultiplier;
            if (_gathering <= 0 || __result == null || __result.Count == 0) return;
            bool metallic = false;
            foreach (GameObject item in __result)
            {
                // An item with its own ore factor means the list is rebuilt even when the overall
                // lift is exactly 1.
                if (!Mathf.Approximately(CysaRa.Content.LootMultipliers.OreFactor(item), 1f)) { metallic = true; break; }
            }
            if (!metallic && Mathf.Approximately(resourceLift, 1f)) return;
            // Sized for the likely count after scaling. A lift below 1 still reserves the original
            // count.
            List<GameObject> result = new List<GameObject>(Mathf.CeilToInt(__result.Count * Mathf.Max(1f, resourceLift)));
            foreach (GameObject item in __result)
            {
                // The skill lift only reaches what the table chiefly gives;
                // the rarer items keep the other multipliers alone.
                float lift = Mathf.Approximately(skillLift, 1f) || Common(__instance, item)
                    ? resourceLift : resourceLift / skillLift;
                // Each listed copy is scaled on its own: a lift of 2.3 turns one entry into 2,
                // with a 30% chance of a third. With a resource lift of 3 and a skill lift of 2, a
                // rare item gets 1.5.
                for (int count = Scale(1, lift * CysaRa.Content.LootMultipliers.OreFactor(item)), i = 0; i < count; i++)
                    result.Add(item);
            }
            __result = result;
        }

        /// <summary>
        /// Whether an item is one the table chiefly gives, judged by how much
        /// of the table's weight is that item. A table with fewer than two
        /// entries, or no weight at all, counts every item.
        /// </summary>
        internal static bool Common(DropTable table, GameObject item)
        {
            // With fewer than two entries, every item counts as common.
            if (table == null || table.m_drops == null || table.m_drops.Count < 2) return true;
            float total = 0f;
            float shared = 0f;
            foreach (DropTable.DropData entry in table.m_drops)
            {
                // A negative weight counts as 0.
                float weight = Mathf.Max(0f, entry.m_weight);
                total += weight;
                if (entry.m_item == item) shared += weight;
            }
            // Example: weights 90 and 10 give a total of 100. The item weighing 10 meets 10 × 0.1
            // and is common; one weighing 5 would be rare.
            return total <= 0f || shared >= total * RareShare;
        }

        /// <summary>
        /// Pickable.RPC_Pick gives the amount its own m_amount holds, so that
        /// is scaled for the pick and put back afterwards, on the owner only.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        private static void ScalePickIn(Pickable __instance, out int __state)
        {
            // -1 marks m_amount as untouched, so the finalizer only restores when the prefix
            // changed it.
            __state = -1;
            float multiplier = Plugin.PickupYieldMultiplier.Value;
            // A pickable already picked, or one that never gives anything, is left alone.
            if (__instance == null || Mathf.Approximately(multiplier, 1f) || __instance.GetPicked()
                || WorldTweakPatches.NeverGives(__instance)) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the owner's copy is changed, so the amount is scaled once per pick.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            __state = __instance.m_amount;
            __instance.m_amount = Scale(__instance.m_amount, multiplier);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        private static Exception ScalePickOut(Pickable __instance, int __state, Exception __exception)
        {
            // Restored even when the pick throws. Otherwise the scaled value would be scaled again
            // on the next try.
            if (__state >= 0 && __instance != null) __instance.m_amount = __state;
            if (__exception != null && !_toldPickThrew)
            {
                _toldPickThrew = true;
                Plugin.Log.LogWarning("The game threw while picking " +
                    (__instance != null ? Utils.GetPrefabName(__instance.gameObject) : "something") + ": " +
                    __exception.GetType().Name + ". The amount it gives was put back to " + __state +
                    ", so a failed pick can no longer double it on every try.");
            }
            return __exception;
        }

        /// <summary>
        /// The game's own pick reads the local player and throws before anything
        /// drops when there is none, so with no local player the pick is done
        /// here: the effect, the drops, the extra drops, the aggravation and the
        /// picked state sent to everybody. With a local player the game's own
        /// code runs as before.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        private static bool PickWhereNobodyIsLocal(Pickable __instance, int bonus)
        {
            // At Priority.Last this prefix runs after ScalePickIn, so m_amount here is already
            // scaled. With a local player, or any accessor not found, the game's own pick runs.
            if (Player.m_localPlayer != null || __instance == null || PickView == null || PickedAlready == null || PickOffset == null || PickDrop == null) return true;
            ZNetView nview = PickView(__instance);
            // Not the owner, or already picked: the game's pick is skipped too, so nothing drops.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || PickedAlready(__instance)) return false;
            if (!_toldServerPick)
            {
                _toldServerPick = true;
                Plugin.Log.LogInfo("Something was picked while this game had no local player: " +
                    Utils.GetPrefabName(__instance.gameObject) + ". The game's own pick reads the local player and " +
                    "throws before anything drops when there is none, so CysaRa does the pick itself. That is " +
                    "every pick on a dedicated server that owns world objects, which another mod can arrange, and " +
                    "on a player's machine it is a companion or a chest picking before you have spawned.");
            }
            Vector3 position = __instance.m_pickEffectAtSpawnPoint
                ? __instance.transform.position + PickOffset(__instance) : __instance.transform.position;
            if (__instance.m_pickEffector != null)
                __instance.m_pickEffector.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            int amount = __instance.m_amount;
            if (!__instance.m_dontScale && Game.instance != null)
                amount = Mathf.Max(__instance.m_minAmountScaled, Game.instance.ScaleDrops(__instance.m_itemPrefab, __instance.m_amount));
            amount += bonus;
            int i = 0;
            // The drop index i carries on into the extra drops, so each drop gets its own index.
            if (__instance.m_itemPrefab != null) for (int n = 0; n < amount; n++) PickDrop(__instance, __instance.m_itemPrefab, i++, 1);
            if (__instance.m_extraDrops != null && !__instance.m_extraDrops.IsEmpty())
                foreach (ItemDrop.ItemData extra in __instance.m_extraDrops.GetDropListItems())
                    if (extra != null && extra.m_dropPrefab != null) PickDrop(__instance, extra.m_dropPrefab, i++, extra.m_stack);
            if (__instance.m_aggravateRange > 0f) BaseAI.AggravateAllInArea(__instance.transform.position, __instance.m_aggravateRange, BaseAI.AggravatedReason.Theif);
            // Sent to everybody, so every copy of the pickable shows it as picked.
            nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", new object[] { true });
            return false;
        }

        /// <summary>
        /// Each accessor is null when its member is not found. The pick prefix then falls back to
        /// the game's own code.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> PickView = SafeAccess.FieldRef<Pickable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedAlready = SafeAccess.FieldRef<Pickable, bool>("m_picked");
        private static readonly Func<Pickable, Vector3> PickOffset = SafeAccess.Call<Func<Pickable, Vector3>>(typeof(Pickable), "GetSpawnOffset");
        private static readonly Action<Pickable, GameObject, int, int> PickDrop = SafeAccess.Call<Action<Pickable, GameObject, int, int>>(typeof(Pickable), "Drop");
        private static bool _toldPickThrew;
        private static bool _toldServerPick;

        /// <summary>
        /// Creatures only: each drop is scaled by the creature loot multiplier,
        /// capped at 1000 per stack, and a stack scaled to nothing is left out.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void ScaleCreatureLoot(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Affixes and the creature's own loot factor are multiplied in, so
            // a character with neither is left at the plain multiplier.
            float lift = Plugin.CreatureLootMultiplier.Value;
            // With no Character on the object, only the plain creature loot multiplier applies.
            Character creature = __instance != null ? __instance.GetComponent<Character>() : null;
            if (creature != null)
            {
                lift *= CysaRa.Content.Affixes.LootFactor(creature);
                lift *= CysaRa.Content.LootMultipliers.CreatureFactor(creature);
            }
            // At a lift of exactly 1 the game's list is kept as is.
            if (__result == null || __result.Count == 0 || Mathf.Approximately(lift, 1f)) return;
            List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>(__result.Count);
            foreach (KeyValuePair<GameObject, int> drop in __result)
            {
                // Example: a stack of 3 at lift 0.2 becomes 0.6, so 0, or 1 with a 60% chance. A
                // stack that comes out at 0 is dropped from the list.
                int amount = Mathf.Min(1000, Scale(drop.Value, lift));
                if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.Key, amount));
            }
            __result = result;
        }

        // ---- star bonus on higher-level spawns -------------------------

        /// <summary>
        /// The chance a spawn rolls in at a higher level, scaled by the star
        /// chance multiplier and clamped to 0 to 100.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new Type[] { typeof(Vector3), typeof(float) })]
        private static void ScaleStarChance(ref float __result)
        {
            __result = StarChance(__result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
        private static void ScaleSpawnAreaStarChance(ref float __result)
        {
            __result = StarChance(__result);
        }

        private static float StarChance(float chance)
        {
            float multiplier = Plugin.CreatureStarChanceMultiplier.Value;
            // At a multiplier of 1 the game's chance is returned as it is, without the clamp.
            if (Mathf.Approximately(multiplier, 1f)) return chance;
            // Example: 10 at multiplier 3 gives 30. 50 at multiplier 3 gives 150, which is clamped
            // to 100.
            return Mathf.Clamp(chance * Mathf.Max(0f, multiplier), 0f, 100f);
        }
    }
}
