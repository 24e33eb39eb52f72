/*
 * Keeps a fixed table of seven stations, each with its prefab name and the game's input, fuel and
 * per numbers. Find looks a station up by that name, and Pick turns a configured value into the
 * one to use.
 */
namespace CysaRa.Content
{
    // The stations whose capacities can be set, each with the game's own numbers.
    internal static class CapacityMath
    {
        internal const int MostInput = 500;
        internal const int MostFuel = 500;
        internal const int MostPer = 20;

        internal sealed class Station
        {
            public readonly string Prefab;
            /// <summary>
            /// A zero here, as in the kiln's fuel, means the station takes none, and Pick then
            /// returns zero whatever the setting.
            /// </summary>
            public readonly int Input;
            public readonly int Fuel;
            public readonly int Per;

            public Station(string prefab, int input, int fuel, int per)
            {
                Prefab = prefab;
                Input = input;
                Fuel = fuel;
                Per = per;
            }
        }

        internal static readonly Station Smelter = new Station("smelter", 10, 20, 2);
        internal static readonly Station BlastFurnace = new Station("blastfurnace", 10, 20, 2);
        internal static readonly Station Kiln = new Station("charcoal_kiln", 25, 0, 0);
        internal static readonly Station Refinery = new Station("eitrrefinery", 20, 20, 1);
        internal static readonly Station Wheel = new Station("piece_spinningwheel", 40, 0, 0);
        internal static readonly Station Windmill = new Station("windmill", 50, 0, 0);
        internal static readonly Station HotTub = new Station("piece_bathtub", 0, 10, 1);

        internal static readonly Station[] All = { Smelter, BlastFurnace, Kiln, Refinery, Wheel, Windmill, HotTub };

        internal static Station Find(string prefab)
        {
            foreach (var station in All)
            {
                // The comparison is ordinal, so case counts: "Smelter" matches nothing and the
                // caller gets null.
                if (string.Equals(station.Prefab, prefab, System.StringComparison.Ordinal)) return station;
            }
            return null;
        }

        // The setting, kept between 1 and the most allowed; the original where the station
        // takes none or the setting is the game's own default.
        internal static int Pick(int setting, int gameDefault, int original, int most)
        {
            if (original <= 0 || setting == gameDefault) return original;
            // With most 500: a setting of 0 gives 1, 800 gives 500, and 40 stays 40.
            return System.Math.Max(1, System.Math.Min(most, setting));
        }
    }
}
