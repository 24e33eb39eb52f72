using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Lets trolls be tamed by feeding them, with the taming settings and effects copied from the boar.
    // While the setting is off, the added Tameable is removed and the troll gets its own food list back.
    [HarmonyPatch]
    internal static class TameTroll
    {
        internal static Synced<bool> Enabled;

        internal static bool On => Enabled != null && Enabled.Value;

        private const string Template = "Boar";

        private const string Kind = "Troll";

        // An hour to tame.
        private const float TamingTime = 3600f;

        // How long one meal keeps it fed.
        private const float FedDuration = 600f;

        private static readonly string[] Food =
        {
            "RawMeat",
            "DeerMeat",
            "Raspberry",
            "Blueberries",
            "Mushroom",
            "Honey",
        };

        private static readonly Dictionary<string, Added> Done = new Dictionary<string, Added>(System.StringComparer.Ordinal);

        private static bool _hooked;

        /// <summary>
        /// A high priority, so the troll is set up before other postfixes on scene start look at
        /// its prefab.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(800), HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static void SceneReady()
        {
            // Subscribed once only; Awake runs again with each scene, and a second subscription
            // would call Sync twice per change.
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Sync;
            }

            Sync();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void GameStarted()
        {
            Sync();
        }

        internal static void Sync()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            try
            {
                if (On)
                {
                    // Adding is skipped for a prefab already done, so calling this repeatedly is
                    // harmless.
                    AddAll(scene);
                }
                else if (Done.Count > 0)
                {
                    RemoveAll();
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Troll shoulder ride could not finish setting up the trolls: " + ex.Message);
            }

            // Mounts is applied even when setting up fails, so its state still follows the current
            // settings.
            Mounts.Apply();
        }

        private static void AddAll(ZNetScene scene)
        {
            // The boar this is copied from, so that the effects and the taming settings come from
            // Valheim's own numbers instead of being guessed again here.
            GameObject boarPrefab = scene.GetPrefab(Template);
            Tameable boar = boarPrefab != null ? boarPrefab.GetComponent<Tameable>() : null;
            GameObject trollPrefab = scene.GetPrefab(Kind);
            List<ItemDrop> food = Menu(scene);

            // Without the boar there is nothing to copy the taming from, and without food it could
            // never be tamed, so nothing is changed.
            if (boar == null || trollPrefab == null || food.Count == 0)
            {
                Plugin.Log.LogWarning("Troll shoulder ride could not find the troll, the boar or the food to copy from, so trolls stay wild.");
                return;
            }

            if (Done.TryGetValue(trollPrefab.name, out Added already))
            {
                if (already.Prefab == trollPrefab)
                {
                    return;
                }

                // A different prefab answers to this name now, so the old record no longer applies.
                Done.Remove(trollPrefab.name);
            }

            // The troll keeps its own AI; only its food list changes.
            MonsterAI ai = trollPrefab.GetComponent<MonsterAI>();
            // A Tameable already on the prefab means the game or another mod made it tameable; it
            // is left untouched and not recorded, so turning the setting off never removes it.
            if (ai == null || trollPrefab.GetComponent<Character>() == null
                || trollPrefab.GetComponent<ZNetView>() == null || trollPrefab.GetComponent<Tameable>() != null)
            {
                // Nothing to build on, or it is already tameable.
                return;
            }

            // The old food list is kept so that turning off can put it back exactly.
            Added added = new Added
            {
                Prefab = trollPrefab,
                Ai = ai,
                OldFood = ai.m_consumeItems,
            };

            // A new list, so the shared food items of other prefabs are not changed through it.
            ai.m_consumeItems = new List<ItemDrop>(food);

            Tameable tame = trollPrefab.AddComponent<Tameable>();
            tame.m_tamingTime = TamingTime;
            tame.m_fedDuration = FedDuration;
            tame.m_commandable = true;
            tame.m_startsTamed = false;

            // Effects are copied rather than shared with the boar.
            tame.m_tamedEffect = Effects(boar.m_tamedEffect);
            tame.m_sootheEffect = Effects(boar.m_sootheEffect);
            tame.m_petEffect = Effects(boar.m_petEffect);

            tame.m_levelUpOwnerSkill = boar.m_levelUpOwnerSkill;
            tame.m_levelUpFactor = boar.m_levelUpFactor;
            tame.m_tamingSpeedMultiplierRange = boar.m_tamingSpeedMultiplierRange;
            tame.m_tamingBoostMultiplier = boar.m_tamingBoostMultiplier;

            tame.m_dropSaddleOffset = new Vector3(0f, 3f, -1f);
            added.Tame = tame;

            // Recorded only after everything is set, so an exception midway leaves no record to
            // undo.
            Done[trollPrefab.name] = added;

            Plugin.Log.LogInfo("Troll shoulder ride is on: trolls can be tamed with raw meat, deer meat, berries, mushrooms and honey, and carry a troll shoulder seat while Mounts is on. Trolls already nearby pick it up the next time their area loads.");
        }

        private static void RemoveAll()
        {
            foreach (Added added in Done.Values)
            {
                try
                {
                    // The added Tameable goes, and the troll gets back the food list it had.
                    if (added.Tame != null)
                    {
                        // DestroyImmediate with allowDestroyingAssets, since this is a prefab, not
                        // a live object, and a delayed Destroy would not apply to it.
                        Object.DestroyImmediate(added.Tame, true);
                    }

                    if (added.Ai != null)
                    {
                        added.Ai.m_consumeItems = added.OldFood;
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogDebug("Troll shoulder ride left a troll as it was: " + ex.Message);
                }
            }

            // Cleared even if one entry failed, so the next turn on starts from nothing.
            Done.Clear();

            Plugin.Log.LogInfo("Troll shoulder ride is off, so trolls are wild again from the next time their area loads. Trolls you already tamed keep their name.");
        }

        private static List<ItemDrop> Menu(ZNetScene scene)
        {
            List<ItemDrop> items = new List<ItemDrop>();

            foreach (string name in Food)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null && ObjectDB.instance != null)
                {
                    // Not in the scene, so ObjectDB is asked instead.
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                }

                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Items without shared data cannot be eaten, and duplicates are dropped when the
                // scene and ObjectDB give back the same item.
                if (item?.m_itemData?.m_shared != null && !items.Contains(item))
                {
                    items.Add(item);
                }
            }

            return items;
        }

        private static EffectList Effects(EffectList source)
        {
            EffectList copy = new EffectList();
            if (source?.m_effectPrefabs != null)
            {
                // Clone copies the array, not the effect entries inside it.
                copy.m_effectPrefabs = (EffectList.EffectData[])source.m_effectPrefabs.Clone();
            }

            return copy;
        }

        private sealed class Added
        {
            internal GameObject Prefab;
            internal MonsterAI Ai;
            internal Tameable Tame;
            internal List<ItemDrop> OldFood;
        }
    }
}
