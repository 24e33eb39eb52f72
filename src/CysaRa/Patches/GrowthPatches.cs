using HarmonyLib;
using System;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Shortens or lengthens plant growth, pickable respawn, taming and animal development from configuration,
    /// with a global multiplier and per-type settings.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthPatches
    {
        /// <summary>Scales a plant's grow time by the global multiplier and its crop's own setting.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        private static void ScaleGrowTime(Plant __instance, ref float __result)
        {
            float global = PlantGlobal();
            Shift shift = CropShift(__instance);
            // Nothing is changed when both the global multiplier is 1 and the crop has no setting
            // of its own.
            if (!Mathf.Approximately(global, 1f) || !shift.Plain)
            {
                __result = shift.Seconds(__result, global);
            }
        }

        /// <summary>
        /// Bushes, berry plants and any pickable using the respawn timer share this prefix. It stores the current instance
        /// timing in <c>__state</c>, changes it only for the synchronous <c>ShouldRespawn</c> call, and restores it in the
        /// postfix. Zero or negative timing is left alone.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        private static void ScaleRegrow(Pickable __instance, out float __state)
        {
            // -1 tells the postfix nothing was changed; any stored duration is zero or more,
            // because only positive timings are scaled.
            __state = -1f;
            if (__instance == null || __instance.m_respawnTimeMinutes <= 0f)
            {
                return;
            }

            float multiplier = RegrowMultiplier(__instance);
            if (!Mathf.Approximately(multiplier, 1f))
            {
                __state = __instance.m_respawnTimeMinutes;
                // Floor of one second (1/60 minute) so a tiny multiplier never makes the respawn
                // time zero. For example, 300 minutes times 0.5 gives 150.
                __instance.m_respawnTimeMinutes = Mathf.Max(1f / 60f, __state * multiplier);
            }
        }

        /// <summary>Restores <c>m_respawnTimeMinutes</c> after the synchronous <c>Pickable.ShouldRespawn</c> call.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        private static void RestoreRegrow(Pickable __instance, float __state)
        {
            // Only restores when the prefix stored a value, so an unchanged timer is not
            // overwritten.
            if (!(__state < 0f) && __instance != null)
            {
                __instance.m_respawnTimeMinutes = __state;
            }
        }

        /// <summary>
        /// Dividing the decrement makes tame progress advance faster or slower.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static void ScaleTamingTime(Tameable __instance, ref float time)
        {
            float multiplier = TamingFactor(__instance);
            if (!Mathf.Approximately(multiplier, 1f))
            {
                // Dividing by the factor: a factor of 2 halves each decrement, so taming takes
                // twice as long; 0.5 doubles it.
                time = time / multiplier;
            }
        }

        /// <summary>
        /// Scales <c>m_growTime</c> for the <c>GrowUpdate</c> call only, keeping the original in <c>__state</c>
        /// so the postfix can restore it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static void ScaleGrowUp(Growup __instance, out float __state)
        {
            __state = -1f;
            if (__instance == null)
            {
                return;
            }

            // The base grow time goes in so a setting given in seconds can be turned into a
            // multiplier.
            float multiplier = AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", __instance.gameObject, __instance.m_grownPrefab, __instance.m_growTime);
            if (!Mathf.Approximately(multiplier, 1f))
            {
                __state = __instance.m_growTime;
                // The field is changed only for this call; the postfix restores it so the prefab
                // value is never scaled twice.
                __instance.m_growTime = __state * multiplier;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static void RestoreGrowUp(Growup __instance, float __state)
        {
            if (!(__state < 0f) && __instance != null)
            {
                __instance.m_growTime = __state;
            }
        }

        /// <summary>
        /// Scales <c>m_pregnancyDuration</c> for the <c>IsDue</c> call only; the postfix restores it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Procreation), "IsDue")]
        private static void ScalePregnancy(Procreation __instance, out float __state)
        {
            __state = -1f;
            if (__instance == null)
            {
                return;
            }

            float multiplier = BreedingMultiplier(__instance);
            if (!Mathf.Approximately(multiplier, 1f))
            {
                __state = __instance.m_pregnancyDuration;
                // The scaled duration lasts only for this IsDue call; RestorePregnancy puts the
                // stored value back.
                __instance.m_pregnancyDuration = __state * multiplier;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Procreation), "IsDue")]
        private static void RestorePregnancy(Procreation __instance, float __state)
        {
            if (!(__state < 0f) && __instance != null)
            {
                __instance.m_pregnancyDuration = __state;
            }
        }

        /// <summary>
        /// The names a crop setting row may use: the sapling prefab, its stripped forms, the first grown prefab,
        /// the plant's own name, and what the grown pickable yields.
        /// </summary>
        private static readonly Func<GameObject, Plant, string, string[]> CropNames = (gameObject, plant, prefab) =>
        {
            // A plant with no grown prefabs still yields names; the missing ones are empty
            // strings.
            GameObject first = plant.m_grownPrefabs != null && plant.m_grownPrefabs.Length != 0
                ? plant.m_grownPrefabs[0] : null;
            string middle = first != null ? first.name : "";
            Pickable pickable = first != null ? first.GetComponent<Pickable>() : null;
            string pickableName = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
            ItemDrop item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            string itemName = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? PerType.Localized(item.m_itemData.m_shared.m_name) : "";
            string stripped = PerType.Without(prefab, "sapling");
            return new[]
            {
                prefab,
                stripped,
                middle,
                PerType.Without(middle, "pickable"),
                PerType.Localized(plant.m_name),
                stripped.StartsWith("mp") ? stripped.Substring(2) : stripped,
                PerType.Without(middle, "bush"),
                pickableName,
                itemName
            };
        };

        /// <summary>
        /// The names a bush setting row may use: the prefab, the prefab without "pickable" and "bush", what the
        /// pickable yields, and the pickable's own display name.
        /// </summary>
        private static readonly Func<GameObject, Pickable, string, string[]> BushNames = (gameObject, pickable, prefab) =>
        {
            string itemPrefab = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
            string itemName = "";
            ItemDrop item = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                itemName = PerType.Localized(item.m_itemData.m_shared.m_name);
            }

            return new[]
            {
                prefab,
                PerType.Without(PerType.Without(prefab, "pickable"), "bush"),
                itemPrefab,
                itemName,
                PerType.Localized(pickable.m_overrideName)
            };
        };

        /// <summary>
        /// An animal's prefab name, the name of the grown form it becomes, and the localized name of its Character.
        /// </summary>
        private static readonly Func<GameObject, GameObject, string, string[]> AnimalNames = (animal, grown, prefab) =>
        {
            Character character = animal.GetComponent<Character>();
            return new[]
            {
                prefab,
                grown != null ? grown.name : "",
                character != null ? PerType.Localized(character.m_name) : ""
            };
        };

        /// <summary>
        /// A breeder's own names followed by the names of its offspring.
        /// </summary>
        private static readonly Func<GameObject, GameObject, string, string[]> BreederNames = (animal, grown, prefab) =>
        {
            string[] species = AnimalNames(animal, grown, prefab);
            string[] born = Young(animal);
            // Breeder names come first, then offspring names, so a row may name either the parent
            // or its young.
            string[] names = new string[species.Length + born.Length];
            species.CopyTo(names, 0);
            born.CopyTo(names, species.Length);
            return names;
        };

        /// <summary>
        /// The prefab name and localized name of what a breeder's Procreation produces: the egg's grown prefab when
        /// the offspring is an egg, else the offspring itself. Empty when there is no offspring.
        /// </summary>
        internal static string[] Young(GameObject animal)
        {
            Procreation procreation = animal != null ? animal.GetComponent<Procreation>() : null;
            GameObject offspring = procreation != null ? procreation.m_offspring : null;
            if (offspring == null)
            {
                return new string[0];
            }

            EggGrow egg = offspring.GetComponent<EggGrow>();
            // An egg's young is the egg's grown prefab, so a row may name the hatchling rather
            // than the egg.
            GameObject born = egg != null && egg.m_grownPrefab != null ? egg.m_grownPrefab : offspring;
            Character character = born.GetComponent<Character>();
            return new[] { born.name, character != null ? PerType.Localized(character.m_name) : "" };
        }

        internal static float PlantGlobal()
        {
            float global = Plugin.PlantGrowTimeMultiplier?.Value ?? 1f;
            // Zero, negative or missing settings fall back to 1, leaving grow times as the game
            // has them.
            return global > 0f ? global : 1f;
        }

        internal static Shift BreedingShift(GameObject animal)
        {
            return animal == null
                ? Shift.None
                : PerType.Cached(Plugin.BreedingTimes, "Breeding times", animal, null, BreederNames);
        }

        internal static float BreedingMultiplier(Procreation procreation)
        {
            return procreation == null
                ? 1f
                : BreedingShift(procreation.gameObject).Factor(procreation.m_pregnancyDuration, 1f);
        }

        internal static Shift CropShift(Plant plant)
        {
            return plant == null
                ? Shift.None
                : PerType.Cached(Plugin.CropGrowTimes, "Crop grow times", plant.gameObject, plant, CropNames);
        }

        internal static Shift BushShift(Pickable pickable)
        {
            return pickable == null
                ? Shift.None
                : PerType.Cached(Plugin.BushRegrowTimes, "Bush regrow times", pickable.gameObject, pickable, BushNames);
        }

        internal static float RegrowMultiplier(Pickable pickable)
        {
            return pickable == null
                ? 1f
                : BushShift(pickable).Factor(pickable.m_respawnTimeMinutes * 60f, PlantGlobal());
        }

        internal static Shift AnimalShift(Synced<string> setting, string settingName, GameObject animal, GameObject grown)
        {
            return animal == null
                ? Shift.None
                : PerType.Cached(setting, settingName, animal, grown, AnimalNames);
        }

        /// <summary>
        /// The multiplier a per-type animal setting gives for the given base duration.
        /// </summary>
        internal static float AnimalMultiplier(Synced<string> setting, string settingName, GameObject animal, GameObject grown, float baseSeconds = 0f)
        {
            return AnimalShift(setting, settingName, animal, grown).Factor(baseSeconds, 1f);
        }

        internal static float TamingFactor(Tameable tameable)
        {
            float global = Plugin.TamingTimeMultiplier?.Value ?? 1f;
            if (global <= 0f)
            {
                // A non-positive global taming multiplier counts as 1.
                global = 1f;
            }

            return tameable == null
                ? global
                : Mathf.Max(
                    0.01f,
                    AnimalShift(Plugin.TamingTimes, "Taming times", tameable.gameObject, null)
                        .Factor(tameable.m_tamingTime, global));
        }
    }
}
