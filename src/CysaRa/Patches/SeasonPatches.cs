/*
 * Seasonal rules for crops, wild pickables, weather and the player's cold, all applied through
 * Harmony hooks that read the current season and its switches from Seasons. Crops grow faster or
 * slower by season. In winter, a crop out in the cold is marked too cold and its plant time is
 * pushed forward. The Frosts table is shared state: UpdateHealth fills it and Grow reads it, so
 * growth is held only after a health update has found the plant resting. Wet weather entries are
 * swapped for cached wrappers with new weights or snow. The freezing and cold postfixes only
 * adjust the game's own results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class SeasonPatches
    {
        /// <summary>
        /// Per-plant rest state. Ticks is the network time last seen while resting, with 0 meaning
        /// no starting point yet. Frozen records whether the last health update found the plant
        /// resting.
        /// </summary>
        private sealed class Frost
        {
            public long Ticks;
            public bool Frozen;
        }

        /// <summary>
        /// Taken as DateTime ticks of 100 ns, this is 30 seconds. It is the most plant time one
        /// update can add, so a long gap between updates cannot push a plant far at once.
        /// </summary>
        private const long MaxRestTicks = 300000000L;
        /// <summary>
        /// The extra winter snow entry weighs this share of the counted weights. A total of 8 gives
        /// an extra snow weight of 2.
        /// </summary>
        private const float SnowShare = 0.25f;

        /// <summary>
        /// Cache for SnowOf, valid only for the EnvMan stored beside it.
        /// </summary>
        private static EnvMan _snowOwner;
        private static EnvSetup _snow;

        /// <summary>
        /// The code treats a null field ref as the private field being unavailable and skips the
        /// work that needs it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantView =
            SafeAccess.FieldRef<Plant, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Plant, Plant.Status> PlantStatus =
            SafeAccess.FieldRef<Plant, Plant.Status>("m_status");

        /// <summary>
        /// Entries are keyed weakly by plant, so destroyed plants need no cleanup here.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, Frost> Frosts =
            new ConditionalWeakTable<Plant, Frost>();
        /// <summary>
        /// Caches the seasonal verdict per prefab name, so each name is tested only once.
        /// </summary>
        private static readonly Dictionary<string, bool> Seasonal =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each original weather entry to its single reusable wrapper. It grows by one per
        /// distinct entry ever wrapped.
        /// </summary>
        private static readonly Dictionary<EnvEntry, EnvEntry> Wrapped =
            new Dictionary<EnvEntry, EnvEntry>();
        /// <summary>
        /// A single instance that is refilled and appended on every winter call.
        /// </summary>
        private static readonly EnvEntry ExtraSnow = new EnvEntry();
        private static readonly AccessTools.FieldRef<EnvMan, BiomeSector> CurrentBiome =
            SafeAccess.FieldRef<EnvMan, BiomeSector>("m_currentBiome");
        private static readonly int HudTickTiming = Timing.Part("Seasons after Hud.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void HudTick()
        {
            // The finally records the time even when the tick throws, but the exception still
            // propagates.
            long start = Timing.Begin();
            try { Seasons.ClientTick(); } finally { Timing.Add(HudTickTiming, start); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        private static void SeasonGrowTime(ref float __result)
        {
            if (!Seasons.On(Seasons.Crops)) return;
            // With a multiplier of 1.5, a grow time of 4000 becomes 6000. The floor of 1 keeps the
            // time positive, and a multiplier of about 1 leaves the game's value alone.
            float multiplier = Seasons.CropTimeMultiplier(Seasons.Current);
            if (!Mathf.Approximately(multiplier, 1f)) __result = Mathf.Max(1f, __result * multiplier);
        }

        // While a healthy crop stands outside warmth in winter it is
        // marked too cold, and the time it spends frozen is held back
        // from its growth.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        private static void WinterRest(Plant __instance)
        {
            if (__instance == null) return;

            bool frostRest = __instance.GetStatus() == Plant.Status.Healthy
                && Seasons.Is(Seasons.Crops, Seasons.Season.Winter)
                && !Warm(__instance.transform.position);

            if (!frostRest)
            {
                // Leaving rest clears the state without removing it. HoldGrowth then lets the
                // plant grow, and the next rest starts from a fresh baseline.
                if (Frosts.TryGetValue(__instance, out Frost stale))
                {
                    stale.Frozen = false;
                    stale.Ticks = 0;
                }
                return;
            }
            // Without the status field nothing is done, and Frozen is not set either.
            if (PlantStatus == null) return;
            PlantStatus(__instance) = Plant.Status.TooCold;

            Frost state = Frosts.GetOrCreateValue(__instance);
            // Frozen is set before the ownership check, so Grow is held on any machine that ran
            // this health update.
            state.Frozen = true;
            var view = PlantView == null ? null : PlantView(__instance);
            // Only the ZDO owner writes the plant time. Clearing Ticks makes the count restart if
            // ownership comes back later.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
            {
                state.Ticks = 0;
                return;
            }

            long now = ZNet.instance.GetTime().Ticks;
            // A first sighting, or a clock that went backwards, only sets the baseline and adds no
            // time.
            if (state.Ticks == 0 || now < state.Ticks)
            {
                state.Ticks = now;
                return;
            }

            // A baseline 10 s old adds 100,000,000 ticks. A 2-minute gap is cut down to 30 s.
            long elapsed = Math.Min(now - state.Ticks, MaxRestTicks);
            state.Ticks = now;

            // Pushing the plant time forward by the frozen time holds the
            // growth back; clamped to "now".
            var zdo = view.GetZDO();
            long plantTime = zdo.GetLong(ZDOVars.s_plantTime);
            // A plant time of 0 counts as unset and is left alone. The Min keeps the plant time
            // from going past now.
            if (plantTime != 0 && elapsed > 0)
                zdo.Set(ZDOVars.s_plantTime, Math.Min(plantTime + elapsed, now));
        }

        // A frozen plant does not grow while winter lasts.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Plant), "Grow")]
        private static bool HoldGrowth(Plant __instance, ref GameObject __result)
        {
            // Frozen alone is not enough: once the season leaves winter, a plant with stale Frozen
            // state grows again.
            if (__instance != null && Frosts.TryGetValue(__instance, out Frost state)
                && state.Frozen && Seasons.Is(Seasons.Crops, Seasons.Season.Winter))
            {
                // The null result and the false return skip the game's Grow.
                __result = null;
                return false;
            }
            return true;
        }

        private static bool Warm(Vector3 position)
        {
            // Any one of three sources counts as warm: the Ashlands biome, a shield, or a heat
            // effect area at the position.
            if (Heightmap.FindBiome(position) == Heightmap.Biome.AshLands) return true;
            if (ShieldGenerator.IsInsideShield(position)) return true;
            return EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 1f) != null;
        }

        // In winter, seasonal bushes and mushrooms outside the Ashlands
        // do not regrow.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        private static void WinterNoRegrow(Pickable __instance, ref bool __result)
        {
            // This only ever turns a true result into false.
            if (!__result || __instance == null) return;
            if (!Seasons.Is(Seasons.Pickables, Seasons.Season.Winter) || !IsSeasonal(__instance)) return;
            if (Heightmap.FindBiome(__instance.transform.position) != Heightmap.Biome.AshLands) __result = false;
        }

        private static bool IsSeasonal(Pickable pickable)
        {
            string name = Utils.GetPrefabName(pickable.gameObject);
            // The match is a case-insensitive substring test. Any prefab name containing "bush" or
            // "mushroom" counts as seasonal, and the answer is stored on the first lookup.
            return Seasonal.TryGetValue(name, out bool seasonal)
                ? seasonal
                : Seasonal[name] = name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Temperate(Heightmap.Biome biome)
        {
            return biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest;
        }

        private static bool Temperate(EnvMan env)
        {
            // The biome comes from EnvMan's current sector. A missing field ref or sector counts
            // as not temperate.
            BiomeSector biome = CurrentBiome == null ? null : CurrentBiome(env);
            return biome != null && Temperate(biome.Biome);
        }

        private static bool Snowing(EnvSetup env)
        {
            // Ordinal prefix test, so every environment whose name starts with "Snow" counts as
            // snowing.
            return env != null && env.m_name != null && env.m_name.StartsWith("Snow", StringComparison.Ordinal);
        }

        // Temperate biomes, swamp and plains get their wet weather
        // weighted per season; in winter the temperate biomes trade
        // their rain for snow and gain an extra snow entry.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
        private static void SeasonWeather(EnvMan __instance, BiomeSector biome, System.Collections.Generic.List<EnvEntry> __result)
        {
            if (__result == null || __result.Count == 0 || biome == null || !Seasons.On(Seasons.Weather)) return;
            Heightmap.Biome id = biome.Biome;
            bool temperate = Temperate(id);
            if (!temperate && id != Heightmap.Biome.Swamp && id != Heightmap.Biome.Plains) return;

            Seasons.Season season = Seasons.Current;
            // The multipliers scale wet entries: spring 1.25, summer 0.5, autumn 2, winter 1. A
            // rain weight of 2 becomes 4 in autumn.
            float multiplier = season == Seasons.Season.Spring ? 1.25f
                : season == Seasons.Season.Summer ? 0.5f
                : season == Seasons.Season.Autumn ? 2f
                : 1f;
            // Swamp and plains get no snow. In winter their multiplier is 1, so the next line
            // returns unchanged.
            EnvSetup snow = season == Seasons.Season.Winter && temperate ? SnowOf(__instance) : null;
            if (snow == null && Mathf.Approximately(multiplier, 1f)) return;

            // The total takes the weights of all counted entries, wet and dry, before any change.
            float original = 0f;
            for (int i = 0; i < __result.Count; i++)
            {
                EnvEntry entry = __result[i];
                // Override entries are neither counted nor replaced.
                if (entry == null || entry.m_ashlandsOverride || entry.m_deepnorthOverride) continue;
                original += entry.m_weight;
                if (entry.m_env == null || !entry.m_env.m_isWet) continue;
                // With snow, a wet entry keeps its weight but takes the snow environment.
                // Otherwise it keeps its environment with a scaled weight.
                __result[i] = snow != null
                    ? Wrap(entry, snow, entry.m_weight)
                    : Wrap(entry, entry.m_env, entry.m_weight * multiplier);
            }
            // Clear 4, Rain 2 and Mist 2 give an original of 8. Rain becomes Snow with weight 2,
            // and ExtraSnow adds 2 more.
            if (snow != null && original > 0f)
            {
                ExtraSnow.m_environment = snow.m_name;
                ExtraSnow.m_env = snow;
                ExtraSnow.m_weight = original * SnowShare;
                __result.Add(ExtraSnow);
            }
        }

        // One wrapper per original entry, reused every time.
        private static EnvEntry Wrap(EnvEntry original, EnvSetup env, float weight)
        {
            // The original entry is never changed. Because the wrapper's fields are overwritten on
            // each call, any wrapper returned earlier shows the new values too.
            if (!Wrapped.TryGetValue(original, out EnvEntry entry))
            {
                entry = new EnvEntry();
                Wrapped[original] = entry;
            }
            entry.m_environment = env.m_name;
            entry.m_env = env;
            entry.m_weight = weight;
            return entry;
        }

        private static EnvSetup SnowOf(EnvMan env)
        {
            if (env == null) return null;
            // A new EnvMan triggers a rescan. When no "Snow" setup exists, _snow stays null and
            // every call scans again.
            if (_snowOwner == env && _snow != null) return _snow;
            _snowOwner = env;
            _snow = null;
            if (env.m_environments != null)
            {
                foreach (EnvSetup setup in env.m_environments)
                {
                    // Exact ordinal match on "Snow", unlike the prefix test in Snowing.
                    if (setup != null && setup.m_name == "Snow") { _snow = setup; break; }
                }
            }
            return _snow;
        }

        // Out in the open while the season freezes, it is freezing unless
        // a light is carried; temperate winter snow itself never freezes.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "CalculateFreezing")]
        private static void MildSnow(EnvMan __instance, ref bool __result)
        {
            if (__instance == null) return;
            // When exposed in a freezing season, a true result stays true. A false result stays
            // false if a light is carried, and is forced to true otherwise. A carried light never
            // clears the game's own freezing.
            if (Seasons.Freezing(EnvMan.IsDay()) && Exposed(__instance))
            {
                if (!__result && Seasons.CarriesLight(Player.m_localPlayer)) return;
                __result = true;
                return;
            }
            // The second rule only clears freezing, and only while a "Snow"-prefixed environment
            // is current in a temperate winter.
            if (!__result || !Seasons.Is(Seasons.Weather, Seasons.Season.Winter) || !Temperate(__instance)) return;
            if (Snowing(__instance.GetCurrentEnvironment())) __result = false;
        }

        // Out in the open: not indoors and not in the Ashlands.
        private static bool Exposed(EnvMan env)
        {
            // Only the local player is judged, whatever EnvMan is passed in.
            Player player = Player.m_localPlayer;
            if (player == null || player.InInterior()) return false;
            BiomeSector biome = CurrentBiome == null ? null : CurrentBiome(env);
            if (biome != null && biome.Biome == Heightmap.Biome.AshLands) return false;
            Vector3 pos = player.transform.position;
            // Both the sector's biome and the world-generator check at the player's position must
            // rule out the Ashlands.
            return !WorldGenerator.IsAshlands(pos.x, pos.z);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), "CalculateCold")]
        private static void WinterCold(EnvMan __instance, ref bool __result)
        {
            // This only ever raises a false result to true.
            if (__result || __instance == null) return;
            // A carried light turns freezing into cold out in the open.
            if (Seasons.CarriesLight(Player.m_localPlayer) && Seasons.Freezing(EnvMan.IsDay()) && Exposed(__instance))
            {
                __result = true;
                return;
            }
            if (!Seasons.Is(Seasons.Cold, Seasons.Season.Winter) || !Temperate(__instance)) return;
            // Temperate winter is cold at night and while it snows.
            if (!EnvMan.IsDay() || Snowing(__instance.GetCurrentEnvironment())) __result = true;
        }
    }
}
