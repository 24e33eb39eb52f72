/*
 * Keeps the ore, fuel and fuel-per-product limits of smelter-type stations in line with synced
 * settings. When the scene wakes, TunePrefabs reads each known prefab's own numbers once into
 * Prefabs and then overwrites them. Placed stations are tuned on Awake and again before every
 * UpdateSmelter through Apply, which caches each instance's station and game numbers in a weak
 * table. Init must run for a settings change to re-tune both the prefabs and every registered
 * smelter.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// How much each crafting station can be asked to work on at once.
    /// </summary>
    internal static class StationCapacity
    {
        /// <summary>
        /// An entry left null falls back to the station's default through Value, as does any slot
        /// for which InputOf, FuelOf or PerOf return null.
        /// </summary>
        internal static Synced<int> SmelterOre, SmelterCoal, SmelterCoalPerBar;
        internal static Synced<int> FurnaceOre, FurnaceCoal, FurnaceCoalPerBar;
        internal static Synced<int> KilnWood;
        internal static Synced<int> RefineryTissue, RefinerySap, RefinerySapPerEitr;
        internal static Synced<int> WheelFlax;
        internal static Synced<int> WindmillBarley;
        internal static Synced<int> HotTubWood;

        /// <summary>
        /// Follow runs only after Init has subscribed it, so before that a changed setting reaches
        /// stations only through the next UpdateSmelter patch.
        /// </summary>
        internal static void Init() => ConfigSync.Changed += Follow;

        /// <summary>The game's own numbers for a station, read before they are changed.</summary>
        private sealed class Game
        {
            public int Input, Fuel, Per;
        }

        private static readonly Dictionary<string, Game> Prefabs = new Dictionary<string, Game>();

        private static void Follow()
        {
            // No scene exists yet in the main menu; the prefabs are then tuned later by the
            // ZNetScene.Awake patch.
            if (ZNetScene.instance != null)
                TunePrefabs(ZNetScene.instance);
            foreach (var smelter in StationRegistry.Smelters())
                Apply(smelter);
        }

        /// <summary>
        /// Fixes up the prefab the game copies for every station made from now on,
        /// so what you place, what switching floor brings back, and anything read
        /// off the prefab, all carry your number rather than the game's own.
        /// </summary>
        internal static void TunePrefabs(ZNetScene scene)
        {
            foreach (var station in CapacityMath.All)
            {
                var prefab = scene.GetPrefab(station.Prefab);
                // Passing true also searches inactive children, since a prefab can hold its
                // Smelter on a disabled child.
                var smelter = prefab != null ? prefab.GetComponentInChildren<Smelter>(true) : null;
                if (smelter == null)
                    continue;

                Game game;
                // The game's numbers are read only the first time, because after Put they hold the
                // tuned values and a second read would lose the originals.
                if (!Prefabs.TryGetValue(station.Prefab, out game))
                {
                    game = Read(smelter);
                    Prefabs[station.Prefab] = game;
                }
                Put(smelter, station, game);
                Tell(station, smelter, game);
            }
        }

        internal static void Apply(Smelter smelter)
        {
            if (smelter == null)
                return;
            // GetValue runs Look at most once per instance, so a smelter matching no station keeps
            // an empty Seen and is skipped on every later call.
            var seen = Stations.GetValue(smelter, Look);
            if (seen.Station != null)
                Put(smelter, seen.Station, seen.Game);
        }

        private sealed class Seen
        {
            public CapacityMath.Station Station;
            public Game Game;
        }

        private static readonly ConditionalWeakTable<Smelter, Seen> Stations =
            new ConditionalWeakTable<Smelter, Seen>();

        private static Seen Look(Smelter smelter)
        {
            // The name is taken from the ZNetView's object so that a Smelter on a child still
            // resolves to the placed prefab's name.
            var view = smelter.GetComponent<ZNetView>() ?? smelter.GetComponentInParent<ZNetView>();
            var prefab = Utils.GetPrefabName(view != null ? view.gameObject : smelter.gameObject);
            var station = CapacityMath.Find(prefab);
            if (station == null)
                return new Seen();

            Game game;
            if (!Prefabs.TryGetValue(prefab, out game))
                game = Read(smelter);
            return new Seen { Station = station, Game = game };
        }

        private static Game Read(Smelter smelter) =>
            new Game { Input = smelter.m_maxOre, Fuel = smelter.m_maxFuel, Per = smelter.m_fuelPerProduct };

        private static void Put(Smelter smelter, CapacityMath.Station station, Game game)
        {
            // Pick receives the setting (or the station default), the station default, the game's
            // read number and an upper number: 500 for the stores, 20 for fuel per product.
            smelter.m_maxOre = CapacityMath.Pick(Value(InputOf(station), station.Input), station.Input, game.Input, 500);
            smelter.m_maxFuel = CapacityMath.Pick(Value(FuelOf(station), station.Fuel), station.Fuel, game.Fuel, 500);
            smelter.m_fuelPerProduct = CapacityMath.Pick(Value(PerOf(station), station.Per), station.Per, game.Per, 20);
        }

        private static void Tell(CapacityMath.Station station, Smelter smelter, Game game)
        {
            // The three numbers are joined as "ore/fuel/per", for example "10/20/1", so that one
            // string comparison can detect any change.
            var now = smelter.m_maxOre + "/" + smelter.m_maxFuel + "/" + smelter.m_fuelPerProduct;
            var was = game.Input + "/" + game.Fuel + "/" + game.Per;
            // This skips the log when the numbers match those last told for this prefab, so
            // repeated Follow calls stay quiet.
            if (Told.TryGetValue(station.Prefab, out var kept) && kept == now)
                return;
            Told[station.Prefab] = now;
            if (now != was)
                Plugin.Detail(station.Prefab + " now holds " + smelter.m_maxOre + " to work and " +
                    smelter.m_maxFuel + " fuel, and burns " + smelter.m_fuelPerProduct +
                    " fuel for each thing it makes. The game's own is " + game.Input + ", " +
                    game.Fuel + " and " + game.Per + ".");
        }

        /// <summary>
        /// Keyed by prefab name and holding the last joined numbers logged for it.
        /// </summary>
        private static readonly Dictionary<string, string> Told =
            new Dictionary<string, string>();

        private static int Value(Synced<int> entry, int gameDefault) =>
            entry != null ? entry.Value : gameDefault;

        private static Synced<int> InputOf(CapacityMath.Station station) =>
            station == CapacityMath.Smelter ? SmelterOre :
            station == CapacityMath.BlastFurnace ? FurnaceOre :
            station == CapacityMath.Kiln ? KilnWood :
            station == CapacityMath.Refinery ? RefineryTissue :
            station == CapacityMath.Wheel ? WheelFlax :
            station == CapacityMath.Windmill ? WindmillBarley : null;

        private static Synced<int> FuelOf(CapacityMath.Station station) =>
            station == CapacityMath.Smelter ? SmelterCoal :
            station == CapacityMath.BlastFurnace ? FurnaceCoal :
            station == CapacityMath.Refinery ? RefinerySap :
            station == CapacityMath.HotTub ? HotTubWood : null;

        private static Synced<int> PerOf(CapacityMath.Station station) =>
            station == CapacityMath.Smelter ? SmelterCoalPerBar :
            station == CapacityMath.BlastFurnace ? FurnaceCoalPerBar :
            station == CapacityMath.Refinery ? RefinerySapPerEitr : null;
    }

    /// <summary>
    /// Harmony finds these patches through the attributes; the bodies only hand over to
    /// StationCapacity.
    /// </summary>
    [HarmonyPatch]
    internal static class StationCapacityPatches
    {
        /// <summary>
        /// Tuned once the scene wakes, so every copy is made from the number.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void TunePrefabs(ZNetScene __instance) =>
            StationCapacity.TunePrefabs(__instance);

        /// <summary>
        /// Each new instance is tuned as soon as it wakes, before its first update runs.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "Awake"), HarmonyPostfix]
        private static void TuneNew(Smelter __instance) => StationCapacity.Apply(__instance);

        /// <summary>
        /// Applied again before each update, so a changed setting reaches stations
        /// that are already built.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter"), HarmonyPrefix]
        private static void KeepTuned(Smelter __instance) => StationCapacity.Apply(__instance);
    }
}
