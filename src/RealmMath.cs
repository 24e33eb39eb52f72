using System;

namespace CysaRa.Content
{
    // Everything about realms that can be worked out without the game, so it can be checked
    // without it.
    internal static class RealmMath
    {
        internal const int Most = 8;

        // The four states a pair of realms can be in.
        internal const int Peace = 0;
        internal const int War = 1;
        internal const int Truce = 2;
        internal const int Feud = 3;

        // A war lasts at least WarLeast days and at most WarMost; a truce lasts TruceDays.
        internal const int WarLeast = 4;
        internal const int WarMost = 8;
        internal const int TruceDays = 3;

        // The fewest days of peace before a new war can start.
        internal const int PeaceLeast = 3;

        // The most wars either realm may be in for a new one to start.
        internal const int MostWars = 2;

        // The chance in percent that a war starts, raised by BorderWarChance per border and
        // capped at MostWarChance; EndWarChance is the chance a war past WarLeast ends.
        internal const int BaseWarChance = 6;

        internal const int BorderWarChance = 3;
        internal const int MostWarChance = 25;
        internal const int EndWarChance = 20;

        // The losses after which a war ends.
        internal const int LossesForPeace = 2;

        internal const float BorderReach = 1500f;

        internal const float FrontReach = 1500f;

        // The standing thresholds of the bands Tier returns.
        internal const int Outlaw = -50;
        internal const int Wary = -15;
        internal const int Friend = 25;
        internal const int Champion = 60;

        // The bounds of the favour a realm holds; Fade moves it back toward nothing each day.
        internal const float MostFavour = 60f;
        internal const float LeastFavour = -100f;

        internal const int HearthguardMost = 4;
        internal const int OthersMost = 2;

        // Villages per realm when a clan's villages are split into realms.
        internal const int VillagesPerRealm = 6;

        // The price shifts of the standing bands; see BuyShift and SellShift.
        internal const float FriendBuy = 0.05f;
        internal const float ChampionBuy = 0.1f;
        internal const float WaryBuy = 0.1f;

        // Deterministic from a world-generation seed rather than drawing from the live
        // UnityEngine.Random, so the name given to one place is the same one it gets on every
        // machine that generates that world.
        internal static uint Mix(uint seed, uint salt)
        {
            return FactionWarMath.Mix(seed, salt);
        }

        internal static int Pick(uint seed, uint salt, int count)
        {
            return count <= 0 ? 0 : (int)(Mix(seed, salt) % (uint)count);
        }

        // A name is tried up to 64 times until one is not taken.
        internal static readonly string[] Starts = { "Hrafn", "Ulf", "Jarn", "Sker", "Myrk",
            "Vind", "Frost", "Bjarn", "Grim", "Sol", "Eld", "Stein", "Ask", "Ylf", "Drott", "Kald" };
        internal static readonly string[] Ends = { "mark", "heim", "land", "rike", "fjord",
            "dal", "vik", "mork" };

        internal static string NameOf(int world, int index, Func<string, bool> taken)
        {
            // The world seed is spread by a large odd multiplier, so neighbouring worlds draw
            // unrelated names.
            uint seed = unchecked((uint)world * 2246822519u + 97u);
            for (int attempt = 0; attempt < 64; attempt++)
            {
                // Each attempt shifts the salt, and the end part uses salt+7, so start and end are
                // drawn separately.
                uint salt = unchecked((uint)index * 131u + (uint)attempt * 17u + 1u);
                string name = Starts[Pick(seed, salt, Starts.Length)]
                              + Ends[Pick(seed, salt + 7u, Ends.Length)];
                if (taken == null || !taken(name))
                    return name;
            }

            // Every try was taken: a name built from the index.
            return Starts[index % Starts.Length] + Ends[(index / Starts.Length) % Ends.Length];
        }

        internal static readonly string[] Jarls = { "Harald", "Sigrid", "Thorvald", "Astrid",
            "Eirik", "Gudrun", "Bjorn", "Ragnhild", "Halfdan", "Ingrid", "Orm", "Solveig", "Hakon",
            "Thyra", "Ivar", "Freydis" };
        internal static readonly string[] Fathers = { "Ulf", "Ketil", "Thor", "Arn", "Gunnar",
            "Sven", "Hrolf", "Brand" };

        internal static string JarlOf(int world, int index)
        {
            uint seed = unchecked((uint)world * 3266489917u + 31u);
            int male = Pick(seed, unchecked((uint)index * 53u + 3u), Jarls.Length);
            string father = Fathers[Pick(seed, unchecked((uint)index * 59u + 11u), Fathers.Length)];

            // Female names take -dottir, the others -son.
            return Jarls[male] + " " + father + (male % 2 == 1 ? "sdottir" : "sson");
        }

        // How many realms a clan's villages are split into: about one per VillagesPerRealm
        // villages, at most four for clan 1 and two for any other.
        internal static int RealmsFor(int clan, int villages)
        {
            if (villages <= 0)
                return 0;

            int most = clan == 1 ? 4 : 2;
            // Rounds to nearest: 8 villages give (8+3)/6 = 1, 9 give 2; at least one realm
            // whenever there is a village.
            int by = (villages + VillagesPerRealm / 2) / VillagesPerRealm;
            return Math.Max(1, Math.Min(most, by));
        }

        // Realms of the same clan begin at peace; realms of feuding clans begin in a feud.
        internal static int BaseState(int clanA, int clanB)
        {
            if (clanA == clanB)
                return Peace;

            // Clans whose relation is 0 begin in a feud.
            return FactionWarMath.Relation(clanA, clanB) == 0
                ? Feud : Peace;
        }

        internal static bool Cycles(int clanA, int clanB)
        {
            // Feuding pairs stay in feud and never go through the war, truce and peace cycle.
            return BaseState(clanA, clanB) != Feud;
        }

        internal static bool Fighting(int state)
        {
            return state == War || state == Feud;
        }

        // How likely one day is to become the start of a war, given how many borders there are.
        // Zero while either side is already at its limit, or with no border at all.
        internal static int WarChance(int borders, int warsA, int warsB)
        {
            if (borders <= 0 || warsA >= MostWars || warsB >= MostWars)
                return 0;

            // Borders past six add nothing: 6+3*6 = 24, just under the 25 cap.
            return Math.Min(MostWarChance, BaseWarChance + BorderWarChance * Math.Min(borders, MostWars * 3));
        }

        // What tomorrow holds for two realms, given today's state, how long it has been there and
        // today's roll. `daysIn` is how many days the realm has already been in `state`, counted
        // from when it changed rather than from when the pair was created.
        internal static int Next(int state, int daysIn, int roll, int warChance, int losses, out int until)
        {
            until = -1;
            switch (state)
            {
                case War:
                    // Two losses end a war on any day; past four days a roll under 20 ends it; at
                    // eight days it always ends.
                    if (daysIn >= WarMost || losses >= LossesForPeace ||
                        daysIn >= WarLeast && roll < EndWarChance)
                    {
                        until = TruceDays;
                        return Truce;
                    }

                    return War;
                case Truce:
                    // A fixed number of days rather than a roll a day.
                    return daysIn < TruceDays ? Truce : Peace;
                case Peace:
                    // A roll under warChance starts war only after three peaceful days; with
                    // warChance 0 it never does.
                    if (daysIn < PeaceLeast || roll >= warChance)
                        return Peace;

                    return War;
                default:
                    // Feud and unknown states never change here.
                    return state;
            }
        }

        // The band a standing lands in, from 0 (outlaw) to 4 (champion).
        internal static int Tier(int standing)
        {
            if (standing <= Outlaw)
                return 0;

            if (standing <= Wary)
                return 1;

            // The bands: up to -50 outlaw, up to -15 wary, below 25 neutral, 25 to 59 friend, 60
            // and over champion.
            if (standing < Friend)
                return 2;

            if (standing >= Champion)
                return 4;

            return 3;
        }

        // The price shift a standing band applies: a wary realm's merchants charge more, a
        // friend's or champion's less; the other bands are unchanged.
        internal static float BuyShift(int standing)
        {
            switch (Tier(standing))
            {
                case 1: return WaryBuy;
                case 3: return -FriendBuy;
                case 4: return -ChampionBuy;
                default: return 0f;
            }
        }

        internal static float SellShift(int standing)
        {
            switch (Tier(standing))
            {
                // Selling mirrors buying: a wary realm pays 10% less, friends and champions pay 5%
                // and 10% more.
                case 1: return -WaryBuy;
                case 3: return FriendBuy;
                case 4: return ChampionBuy;
                default: return 0f;
            }
        }

        // Fame plus favour, kept within -100 to 100.
        internal static int Standing(int fame, float favour)
        {
            // For example fame 30 and favour 12.6 give 43; the total is then held within
            // -100..100.
            int value = fame + (int)Math.Round(favour);
            return Math.Max(-100, Math.Min(100, value));
        }

        // Favour after adding points, kept within its bounds.
        internal static float AddFavour(float had, float points)
        {
            float now = had + points;
            return now < LeastFavour ? LeastFavour : now > MostFavour ? MostFavour : now;
        }

        // A day's move toward nothing: good favour fades by half a point, bad by a whole one.
        internal static float Fade(float favour)
        {
            // Never crosses zero: 0.3 fades to 0, -0.4 to 0.
            return favour > 0f ? Math.Max(0f, favour - 0.5f) : Math.Min(0f, favour + 1f);
        }

        // The number of battles a war is worth, by the level and tier of the realm raising it.
        internal static int BattleSize(int level, int tier)
        {
            // For example level 5, tier 3 gives 2+2+3 = 7; the result is always 2..7.
            return Math.Max(2, Math.Min(7, 2 + level / 2 + tier));
        }

        // One banner per realm index.
        internal static readonly int[] Banners = { 0, 5, 3, 7, 1, 9, 4, 10 };
    }
}
