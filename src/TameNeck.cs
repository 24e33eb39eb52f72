/*
 * Makes neck prefabs tameable and breedable by adding Tameable and Procreation components whose
 * settings are copied from the boar prefab, and removes them again when the synced setting is off.
 * Postfixes on ZNetScene.Awake and Game.Start call Sync, and the first Awake also subscribes Sync
 * to ConfigSync.Changed so a setting change takes effect at once. Each change is recorded in Done,
 * with the added components and the replaced food list, so RemoveAll can undo exactly what AddAll
 * did. Only prefabs are changed, so creatures already in the world pick up the change when their
 * area next loads.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary> A neck you can tame, so it comes when you call it and stays where you put it, like a boar. Turning it off puts the wild neck back. </summary>
    [HarmonyPatch]
    internal static class TameNeck
    {
        /// <summary>
        /// Null until assigned elsewhere, and On treats null as off.
        /// </summary>
        internal static Synced<bool> Enabled;
        private static readonly string[] Kinds = { "Neck" };
        private static readonly string[] Food = { "Fish1", "FishRaw", "Raspberry", "Blueberries", "Mushroom", "Carrot" };
        private const string Template = "Boar";
        private const float TamingTime = 1200f;
        private const float FedDuration = 500f;

        /// <summary> One neck we changed: the tame we added, the breeding we added and what it ate before. </summary>
        private sealed class Added
        {
            internal GameObject Prefab;
            internal MonsterAI Ai;
            internal Tameable Tame;
            internal Procreation Breed;
            internal List<ItemDrop> OldFood;
        }

        /// <summary>
        /// Keyed by prefab name with ordinal comparison; an entry whose recorded object differs
        /// from the scene's current prefab is dropped and redone in AddAll.
        /// </summary>
        private static readonly Dictionary<string, Added> Done = new Dictionary<string, Added>(StringComparer.Ordinal);
        /// <summary>
        /// Awake runs on every scene load, so this keeps the Changed handler from being added more
        /// than once.
        /// </summary>
        private static bool _hooked;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static bool IsKind(string prefab)
        {
            // For example, "Neck" and "Neck_Big" match, but "Necklace" does not, because only an
            // exact name or the kind followed by an underscore counts.
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string kind in Kinds)
                if (prefab.Equals(kind, StringComparison.Ordinal) || prefab.StartsWith(kind + "_", StringComparison.Ordinal)) return true;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(Priority.First)]
        private static void SceneReady()
        {
            if (!_hooked) { _hooked = true; ConfigSync.Changed += Sync; }
            Sync();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void GameStarted() => Sync();

        internal static void Sync()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            try
            {
                // AddAll skips prefabs already recorded, so repeated calls from Awake, Start and
                // config changes do not stack components.
                if (On) AddAll(scene);
                else if (Done.Count > 0) RemoveAll();
            }
            catch (Exception ex)
            {
                // A failure is only logged, so Done may hold the prefabs handled before the
                // exception.
                Plugin.Log.LogWarning("Tameable necks could not finish setting up the necks: " + ex.Message);
            }
        }

        private static void AddAll(ZNetScene scene)
        {
            GameObject template = scene.GetPrefab(Template);
            Tameable tameTemplate = template != null ? template.GetComponent<Tameable>() : null;
            Procreation breedTemplate = template != null ? template.GetComponent<Procreation>() : null;
            List<ItemDrop> menu = Menu(scene);
            // Without the boar's Tameable or at least one food item, no prefab is touched.
            if (tameTemplate == null || menu.Count == 0)
            {
                Plugin.Log.LogWarning("Tameable necks could not find the boar or the food to copy from, so necks stay wild.");
                return;
            }

            List<string> tamed = new List<string>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || !IsKind(prefab.name)) continue;
                // Skips any neck object active in the hierarchy, so only inactive prefab objects
                // are changed.
                if (prefab.activeInHierarchy) continue;
                if (Done.TryGetValue(prefab.name, out Added seen))
                {
                    // The same object was already handled; a different object under the same name
                    // gets a fresh record, and the old record is not restored.
                    if (seen.Prefab == prefab) continue;
                    Done.Remove(prefab.name);
                }

                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                Character body = prefab.GetComponent<Character>();
                if (ai == null || body == null) continue;
                if (prefab.GetComponent<ZNetView>() == null) continue;
                if (prefab.GetComponent<Tameable>() != null) continue; // some other mod already tames it
                // Keeps the previous food list reference so RemoveAll can put it back.
                Added added = new Added { Prefab = prefab, Ai = ai, OldFood = ai.m_consumeItems };

                // The feed at the chest reads the same list, so the food, the taming boost and the taming itself stay one thing.
                ai.m_consumeItems = new List<ItemDrop>(menu);
                Tameable tame = prefab.AddComponent<Tameable>();
                tame.m_tamingTime = TamingTime;
                tame.m_fedDuration = FedDuration;
                // Commandable lets a tamed neck be told to follow or stay.
                tame.m_commandable = true;
                tame.m_startsTamed = false;
                // Copies are made so the neck's effect lists are separate EffectList objects from
                // the boar's.
                tame.m_tamedEffect = Effects(tameTemplate.m_tamedEffect);
                tame.m_sootheEffect = Effects(tameTemplate.m_sootheEffect);
                tame.m_petEffect = Effects(tameTemplate.m_petEffect);
                tame.m_levelUpOwnerSkill = tameTemplate.m_levelUpOwnerSkill;
                tame.m_levelUpFactor = tameTemplate.m_levelUpFactor;
                tame.m_tamingSpeedMultiplierRange = tameTemplate.m_tamingSpeedMultiplierRange;
                tame.m_tamingBoostMultiplier = tameTemplate.m_tamingBoostMultiplier;
                tame.m_dropSaddleOffset = new Vector3(0f, 0.8f, 0f);
                added.Tame = tame;

                // An existing Procreation is left as it is and not recorded, so RemoveAll never
                // destroys it.
                if (prefab.GetComponent<Procreation>() == null)
                {
                    Procreation breed = prefab.AddComponent<Procreation>();
                    // Offspring are the same prefab, so necks breed necks.
                    breed.m_offspring = prefab;
                    breed.m_updateInterval = breedTemplate != null ? breedTemplate.m_updateInterval : 10f;
                    breed.m_totalCheckRange = breedTemplate != null ? breedTemplate.m_totalCheckRange : 10f;
                    // The cap is twice the boar's; with no boar Procreation it is 5 * 2 = 10.
                    breed.m_maxCreatures = (breedTemplate != null ? breedTemplate.m_maxCreatures : 5) * 2;
                    breed.m_partnerCheckRange = breedTemplate != null ? breedTemplate.m_partnerCheckRange : 3f;
                    breed.m_pregnancyChance = breedTemplate != null ? breedTemplate.m_pregnancyChance : 0.33f;
                    breed.m_pregnancyDuration = breedTemplate != null ? breedTemplate.m_pregnancyDuration : 60f;
                    breed.m_requiredLovePoints = breedTemplate != null ? breedTemplate.m_requiredLovePoints : 4;
                    breed.m_spawnOffset = 1.5f;
                    if (breedTemplate != null) { breed.m_birthEffects = Effects(breedTemplate.m_birthEffects); breed.m_loveEffects = Effects(breedTemplate.m_loveEffects); }
                    added.Breed = breed;
                }

                Done[prefab.name] = added;
                tamed.Add(prefab.name);
            }

            if (tamed.Count > 0)
                Plugin.Log.LogInfo("Tameable necks is on: " + string.Join(", ", tamed) + " can be tamed with fish, berries, mushrooms and carrots. Necks already nearby pick it up the next time their area loads.");
        }

        private static void RemoveAll()
        {
            int back = 0;
            foreach (Added added in Done.Values)
            {
                try
                {
                    // allowDestroyingAssets is true because these components sit on prefabs rather
                    // than scene instances.
                    if (added.Breed != null) UnityEngine.Object.DestroyImmediate(added.Breed, true);
                    if (added.Tame != null) UnityEngine.Object.DestroyImmediate(added.Tame, true);
                    // Restores the food list exactly as it was, including null if it was null.
                    if (added.Ai != null) added.Ai.m_consumeItems = added.OldFood;
                    back++;
                }
                catch (Exception ex)
                {
                    // A neck that fails to revert is logged and not counted, yet is still cleared
                    // from Done below.
                    Plugin.Log.LogDebug("Tameable necks left " + (added.Prefab != null ? added.Prefab.name : "a neck") + " as it was: " + ex.Message);
                }
            }
            Done.Clear();
            if (back > 0) Plugin.Log.LogInfo("Tameable necks is off, so necks are wild again from the next time their area loads. Necks you already tamed keep their name.");
        }

        private static List<ItemDrop> Menu(ZNetScene scene)
        {
            List<ItemDrop> result = new List<ItemDrop>();
            foreach (string name in Food)
            {
                GameObject prefab = scene.GetPrefab(name);
                // Falls back to ObjectDB when the scene has no prefab by that name.
                if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Only items with shared data are kept, and duplicates are skipped, so each
                // ItemDrop appears at most once.
                if (drop?.m_itemData?.m_shared != null && !result.Contains(drop)) result.Add(drop);
            }
            return result;
        }

        private static EffectList Effects(EffectList source)
        {
            EffectList copy = new EffectList();
            // Array Clone is shallow: the copy gets its own array, but its elements are the same
            // EffectData objects as the source's.
            if (source?.m_effectPrefabs != null) copy.m_effectPrefabs = (EffectList.EffectData[])source.m_effectPrefabs.Clone();
            return copy;
        }
    }
}
