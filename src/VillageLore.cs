using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // The stories behind a village: a name, two founders, a founding, a feud
    // with a rival settlement and its cause, a legend and a tale. They are
    // derived from the settlement's position, so the same spot always tells
    // the same history and nothing has to be stored.
    internal static class VillageLore
    {
        /// <summary>
        /// The order matters: a role's index here is the number the Elder to Traveller constants
        /// name, and the stored role key is that index plus one.
        /// </summary>
        internal static readonly string[] RoleKeys = { "elder", "smith", "farmer", "guard", "child", "traveller" };

        internal const int Elder = 0, Smith = 1, Farmer = 2, Guard = 3, Child = 4, Traveller = 5;

        // How many text variants each part of a chronicle has.
        internal const int Foundings = 4, Feuds = 4, Causes = 6, Legends = 8, Tales = 7;

        // Village names are composed from a start and an end.
        internal static readonly string[] NameStarts =
        {
            "Hrafn", "Ulf", "Bjorn", "Eik", "Ask", "Grim", "Stein", "Sol", "Myr", "Hval",
            "Frost", "Hlid", "Vind", "Djup", "Lyng", "Elg", "Orm", "Hagl", "Birk", "Gull",
            "Svan", "Thor", "Kald", "Rauf"
        };

        internal static readonly string[] NameEnds =
        {
            "vik", "heim", "stad", "by", "dal", "nes", "fjord", "holt", "vollr", "hof",
            "tun", "berg"
        };

        // The founders and legendary folk a chronicle may name.
        internal static readonly string[] Founders =
        {
            "Brynjar", "Hallveig", "Ottar", "Thora", "Steinar", "Gunnhild",
            "Ketil", "Ragna", "Ulfar", "Asdis", "Sigurd", "Halla", "Arnbjorn",
            "Vigdis", "Thorvald", "Geirny", "Eyvind", "Solveig", "Hrolf",
            "Jorunn", "Bersi", "Alfhild", "Kolbein", "Dagny"
        };

        /// <summary>
        /// Every field is drawn from the position seed, so two calls at the same rounded spot yield
        /// equal chronicles.
        /// </summary>
        internal sealed class Chronicle
        {
            public string Name;
            public string FounderA;
            public string FounderB;
            /// <summary>
            /// Always from 12 to 151, since the pick adds 0 to 139.
            /// </summary>
            public int Winters;

            public int Founding;
            public int Feud;
            public string Rival;
            public int Cause;
            public int Legend;
            public string LegendWho;
            public int Tale;
        }

        // Forgotten when a different world loads.
        private static readonly Dictionary<long, Chronicle> Chronicles = new Dictionary<long, Chronicle>();

        // The role of each villager, kept by the ZDO id of the object that
        // holds them rather than by position.
        private static readonly Dictionary<ZDOID, int> RolesSeen = new Dictionary<ZDOID, int>();

        internal static void Reset()
        {
            Chronicles.Clear();
            RolesSeen.Clear();
        }

        // Turns a position into a number that is always the same at that spot.
        internal static uint Seed(int x, int z)
        {
            // The multiplications wrap on overflow by default, and the cast keeps the bits of a
            // negative result, so every integer position gives a seed.
            return (uint)(x * 73856093 ^ z * 19349663 ^ unchecked((int)0x9E3779B9));
        }

        // An independent draw from the same seed, one per salt.
        internal static uint Mix(uint seed, uint salt)
        {
            // Each salt shifts the input before the mixing rounds, so salts 1 and 2 give unrelated
            // draws from one seed.
            uint x = seed + salt * 0x85EBCA6Bu;
            x = (x ^ (x >> 16)) * 0x7FEB352Du;
            x = (x ^ (x >> 15)) * 0x846CA68Bu;
            return x ^ (x >> 16);
        }

        /// <summary>
        /// A count of zero or less gives 0 and never divides by zero; with a positive count the
        /// result is from 0 to count minus one.
        /// </summary>
        internal static int Pick(uint seed, uint salt, int count) => count <= 0 ? 0 : (int)(Mix(seed, salt) % (uint)count);

        internal static string MakeName(uint seed, uint salt)
        {
            // The end uses salt plus one, so a name drawn with salt 1 uses salts 1 and 2, and salt
            // 11 uses 11 and 12.
            return NameStarts[Pick(seed, salt, NameStarts.Length)] + NameEnds[Pick(seed, salt + 1, NameEnds.Length)];
        }

        /// <summary>
        /// x fills the high 32 bits and z, cast to uint so a negative value does not sign-extend,
        /// fills the low 32.
        /// </summary>
        private static long KeyOf(int x, int z) => ((long)x << 32) ^ (uint)z;

        internal static Chronicle Of(Vector3 centre)
        {
            // Rounding to whole metres means centres that differ by a fraction of a metre share
            // one chronicle.
            int x = Mathf.RoundToInt(centre.x);
            int z = Mathf.RoundToInt(centre.z);
            long key = KeyOf(x, z);
            if (Chronicles.TryGetValue(key, out Chronicle made))
            {
                return made;
            }

            uint seed = Seed(x, z);

            // Salts 1, 2, 11, 12, 21 and 22 name villages; the others here must stay distinct from
            // those and from each other so parts are not linked.
            int founderA = Pick(seed, 3, Founders.Length);

            // The second founder is never the first.
            int founderB = (founderA + 1 + Pick(seed, 4, Founders.Length - 1)) % Founders.Length;

            // A village is not its own rival, so a clash is drawn again.
            string name = MakeName(seed, 1);
            // Salt 11 uses salts 11 and 12, and the tale pick below also takes salt 12, so the
            // rival's end and the tale come from the same draw.
            string rival = MakeName(seed, 11);
            if (rival == name)
            {
                // A second clash is not retried, so in rare cases the rival can still share the
                // name.
                rival = MakeName(seed, 21);
            }

            var chronicle = new Chronicle
            {
                Name = name,
                FounderA = Founders[founderA],
                FounderB = Founders[founderB],
                Winters = 12 + Pick(seed, 5, 140),
                Founding = Pick(seed, 6, Foundings),
                Feud = Pick(seed, 7, Feuds),
                Rival = rival,
                Cause = Pick(seed, 8, Causes),
                Legend = Pick(seed, 9, Legends),
                LegendWho = Founders[Pick(seed, 10, Founders.Length)],
                Tale = Pick(seed, 12, Tales)
            };
            // The cache is dropped whole once past 512 entries; that is harmless because any entry
            // is rebuilt identically from its position.
            if (Chronicles.Count > 512) 
            {
                Chronicles.Clear();
            }

            Chronicles[key] = chronicle;
            return chronicle;
        }

        // The village near the start keeps its fixed name; a faction seat
        // keeps the seat's name.
        internal static string NameOf(Vector3 centre, bool start)
        {
            // A faction seat name outranks the generated one, but never for the start village.
            if (!start && FactionWar.SeatName(centre, out string seat))
            {
                return seat;
            }

            return start ? Loc.T("village_name") : Of(centre).Name;
        }

        internal static string Shown(Vector3 centre, bool start) => NorseNames.Village(NameOf(centre, start));

        internal static string History(Vector3 centre, bool start)
        {
            Chronicle c = Of(centre);
            string name = Shown(centre, start);
            var sb = new System.Text.StringBuilder();
            // Each text key ends in the index drawn for that part, so the Foundings, Feuds, Causes
            // and Legends counts must match the number of keys that exist.
            sb.Append(Loc.T("vlore_founding_" + c.Founding.ToString(CultureInfo.InvariantCulture), name, c.FounderA, c.FounderB, c.Winters));
            sb.Append("\n\n");
            sb.Append(Loc.T("vlore_feud_" + c.Feud.ToString(CultureInfo.InvariantCulture), name, c.Rival, Loc.T("vlore_cause_" + c.Cause.ToString(CultureInfo.InvariantCulture))));
            sb.Append("\n\n");
            sb.Append(Loc.T("vlore_legend_" + c.Legend.ToString(CultureInfo.InvariantCulture), name, c.LegendWho));
            return sb.ToString();
        }

        // -------------------------------------------------------------------
        // The roster.

        // A role stored on the villager's object wins; otherwise it is drawn
        // from the object id.
        internal static int RoleOf(ZDOID id)
        {
            if (RolesSeen.TryGetValue(id, out int seen))
            {
                return seen;
            }

            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            int asked = zdo != null ? zdo.GetInt(VillageReturn.RoleKey) : 0;
            // A stored role of 1 to RoleKeys.Length maps to index 0 to 5; zero, meaning no value,
            // or anything out of range falls back to the draw from the id.
            int role = asked > 0 && asked <= RoleKeys.Length ? asked - 1 : RoleFor(id.ID);
            // The cache is cleared whole once past 1024 entries, and the next lookup rereads the
            // object.
            if (RolesSeen.Count > 1024)
            {
                RolesSeen.Clear();
            }

            RolesSeen[id] = role;
            return role;
        }

        // Drawn from the folk's own object id, so the same villager always
        // draws the same role.
        internal static int RoleFor(uint id) => (int)(Mix(id, 81) % (uint)RoleKeys.Length);

        internal static string RoleTitle(int role) => Loc.T("vfolk_role_" + RoleKeys[Mathf.Clamp(role, 0, RoleKeys.Length - 1)]);

        // One of eight compass directions from one point to another.
        internal static string Direction(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            // Atan2 of x over z gives 0 for north (+z) and 90 for east (+x), turning clockwise.
            float ourly = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            if (ourly < 0)
            {
                ourly += 360;
            }

            // Rounding splits the circle into eight 45° sectors centred on each direction; 350°
            // rounds to 8, and the modulo folds that back to 0.
            int eighth = Mathf.RoundToInt(ourly / 45f) % 8;
            return Loc.T("vfolk_dir_" + eighth.ToString(CultureInfo.InvariantCulture));
        }

        internal static string Distance(Vector3 from, Vector3 to)
        {
            float d = Utils.DistanceXZ(from, to);
            // Under 300 gives 0, under 1000 gives 1, under 2500 gives 2, and anything farther
            // gives 3.
            int far = d < 300 ? 0 : d < 1000 ? 1 : d < 2500 ? 2 : 3;
            return Loc.T("vfolk_far_" + far.ToString(CultureInfo.InvariantCulture));
        }
    }
}
