// The territory war in numbers: how the sides stand to each other, their seats, and the strength roll, kept free of the game.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// Plain arithmetic for the war between the sides, numbered as <see cref="FactionBook" />
    /// numbers them: 1 Hearthguard, 2 the Ashen Host, 3 Ulfhednar, 4 Saekonungar, 5 Jotnar.
    /// </summary>
    internal static class FactionWarMath
    {
        private const int Count = 6;
        private const int Hostile = 0;
        private const int Neutral = 1;
        private const int Allied = 2;

        /// <summary>The words the sides answer to in commands and keys.</summary>
        internal static readonly string[] Keys = { "", "hearthguard", "ashen", "ulfhednar", "saekonungar", "jotnar" };

        /// <summary>What each side calls the village its seat stands at.</summary>
        internal static readonly string[] Seats = { "", "Hleidra", "Nastrond", "Jarnvid", "Hafrsfjord", "Utgard" };

        /// <summary>How each side stands to each other: hostile, neutral, allied. The Ashen Host is every side's foe.</summary>
        private static readonly int[,] Relations =
        {
            { Neutral, Neutral, Neutral, Neutral, Neutral, Neutral },
            { Neutral, Allied, Hostile, Hostile, Neutral, Hostile },
            { Neutral, Hostile, Allied, Hostile, Hostile, Hostile },
            { Neutral, Hostile, Hostile, Allied, Neutral, Hostile },
            { Neutral, Neutral, Hostile, Neutral, Allied, Hostile },
            { Neutral, Hostile, Hostile, Hostile, Hostile, Allied },
        };

        /// <summary>How mighty each side is, which is how much it takes to make it envious.</summary>
        private static readonly int[] Might = { 0, 2, 3, 2, 2, 4 };

        /// <summary>What holding a place adds to its defence, by side.</summary>
        private static readonly float[] Hold = { 0f, 1f, 1.5f, 1f, 0.5f, 2f };

        /// <summary>What a push adds to its attack, by side.</summary>
        private static readonly float[] Push = { 0f, 0.5f, 1.5f, 1f, 1f, 2f };

        internal static bool Valid(int id) => id > 0 && id < Count;

        internal static int Relation(int a, int b)
        {
            return a >= 0 && a < Count && b >= 0 && b < Count ? Relations[a, b] : Neutral;
        }

        internal static bool AtWar(int a, int b) => Valid(a) && Valid(b) && a != b && Relation(a, b) == Hostile;

        /// <summary>Is a side a friend to one sworn to another: its own, or allied.</summary>
        internal static bool Friends(int oath, int faction) => Valid(oath) && Valid(faction) && (oath == faction || Relation(oath, faction) == Allied);

        internal static int MightOf(int faction) => Valid(faction) ? Might[faction] : 0;

        /// <summary>Influence and favour wane by a fifth each day they are not renewed, and are gone below a twentieth.</summary>
        internal static float Fade(float value, int days)
        {
            float faded = value * (float)Math.Pow(0.8, Math.Max(0, days));
            return faded < 0.05f ? 0f : faded;
        }

        /// <summary>Tribute adds two to a place's guard, six at most.</summary>
        internal static float AddTribute(float tribute) => Math.Min(6f, Math.Max(0f, tribute) + 2f);

        /// <summary>
        /// What a place holds out with: its holder's hold, its level, a wall, the folk who stand
        /// guard, tribute, the influence of its own side and three more at a seat.
        /// </summary>
        internal static float Defence(int holder, int level, bool walled, int helpers, float tribute, float sames, bool capital)
        {
            float defence = 2f + (Valid(holder) ? Hold[holder] : 0f) + Math.Max(0, level);
            if (walled)
            {
                defence += 2f;
            }
            defence += Math.Max(0, helpers) * 0.5f + Math.Max(0f, tribute) + Math.Max(0f, sames);
            return capital ? defence + 3f : defence;
        }

        /// <summary>What a side pushes with: its push, its best village near, a little for each of its villages at the front, and one more for a planned push.</summary>
        internal static float Attack(int attacker, int best, int friends, float extra, bool planned)
        {
            if (!Valid(attacker))
            {
                return 0f;
            }
            return 2f + Push[attacker] + Math.Max(0, best) + Math.Min(4, Math.Max(0, friends)) * 0.75f + extra + (planned ? 1f : 0f);
        }

        /// <summary>The attackers' chance: their share of the two strengths, a quarter less at a seat, never sure either way.</summary>
        internal static float Odds(float attack, float defence, bool capital)
        {
            float total = Math.Max(0.001f, Math.Max(0f, attack) + Math.Max(0f, defence));
            float odds = Math.Max(0f, attack) / total;
            if (capital)
            {
                odds *= 0.75f;
            }
            return Math.Max(0.05f, Math.Min(0.95f, odds));
        }

        internal static bool AttackerWins(float attack, float defence, bool capital, uint seed)
        {
            return (seed % 10000u) / 10000f < Odds(attack, defence, capital);
        }

        /// <summary>How hard a push presses, 0 to 3, by the attackers' odds.</summary>
        internal static int Threat(float attack, float defence)
        {
            float odds = Odds(attack, defence, false);
            return odds >= 0.65f ? 3 : odds >= 0.45f ? 2 : odds >= 0.25f ? 1 : 0;
        }

        /// <summary>Two numbers stirred into one, the same every time.</summary>
        internal static uint Mix(uint a, uint b)
        {
            uint h = a ^ (b + 0x9e3779b9u + (a << 6) + (a >> 2));
            h ^= h >> 16;
            h *= 0x85ebca6bu;
            h ^= h >> 13;
            h *= 0xc2b2ae35u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>The roll of one day's push at a place in a world.</summary>
        internal static uint Seed(int world, int day, int x, int z) => Mix(Mix(Mix((uint)world, (uint)day), (uint)x), (uint)z);

        /// <summary>A side's standing lot for a place as its seat, lowest first; fixed by the world.</summary>
        internal static uint SeatScore(int world, int faction, int x, int z) => Mix(Mix(Mix((uint)world, (uint)faction + 7919u), (uint)x), (uint)z);

        /// <summary>The better seat: the higher rank of place, then the higher level, then the lower lot.</summary>
        internal static bool BetterSeat(int service, int level, uint score, int bestService, int bestLevel, uint bestScore)
        {
            if (service != bestService)
            {
                return service > bestService;
            }
            if (level != bestLevel)
            {
                return level > bestLevel;
            }
            return score < bestScore;
        }
    }
}
