/*
 * Holds the tuning numbers and pure arithmetic for relations between factions: action codes with
 * their coin costs and term lengths, a per-faction Bond record of day-stamped treaty terms, and a
 * scorer that turns a Situation into a willingness from -100 to 100 for a proposed action. Every
 * term check goes through Active, and Peace, Allied and Trading all fail while a war term runs, so
 * war overrides any pact, alliance or trade term on the same day. Write and Read turn a Bond into
 * one pipe-separated text line and back, and Worth tells whether a Bond still holds anything that
 * bears on today or later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    internal static class DiplomacyMath
    {
        /// <summary>
        /// Action codes. They index Bond.Ready and are the values that Cost, Days, Proposal and
        /// Willingness switch on.
        /// </summary>
        internal const int Trade = 0;
        internal const int Pact = 1;
        internal const int Alliance = 2;
        internal const int Gift = 3;
        internal const int Demand = 4;
        internal const int Help = 5;
        internal const int War = 6;
        internal const int Break = 7;
        /// <summary>
        /// Count of action codes, used to size Bond.Ready.
        /// </summary>
        internal const int Actions = 8;

        /// <summary>
        /// Coin costs returned by Cost. Demand, War and Break have no entry here, so Cost gives 0
        /// for them.
        /// </summary>
        internal const int TradeCoins = 150;
        internal const int PactCoins = 300;
        internal const int AllianceCoins = 600;
        internal const int GiftCoins = 100;
        internal const int HelpCoins = 100;

        /// <summary>
        /// TradeDays, PactDays, AllianceDays and WarDays are the term lengths that Days returns.
        /// PactDays and AllianceDays also serve as plain numbers inside Willingness and
        /// DemandCoins.
        /// </summary>
        internal const int TradeDays = 10;
        internal const int PactDays = 20;
        internal const int AllianceDays = 30;
        internal const int WarDays = 5;
        internal const int BetrayWarDays = 3;
        internal const int CalmDays = 3;
        internal const int RefuseDays = 1;
        internal const int DemandDays = 5;
        internal const int HelpDays = 2;
        internal const int RenewTradeDays = 2;
        internal const int RenewPactDays = 3;

        internal const int TradeStanding = 2;
        internal const int PactStanding = 3;
        internal const int AllianceStanding = 5;
        internal const int GiftStanding = 5;
        internal const int GiftsPerDay = 2;
        internal const int GiftTop = 10;
        internal const int DemandPaidStanding = -10;
        internal const int DemandRefusedStanding = -15;
        internal const int WarStanding = -20;
        internal const int WarFoesStanding = 3;
        internal const int BreakStanding = -10;
        internal const int BetrayStanding = -25;
        internal const int TradeFloor = -40;
        internal const int PactFloor = -70;
        internal const int AllianceFloor = 40;
        internal const int DemandFame = 60;
        internal const int DemandCeiling = 10;
        internal const float DemandShare = 0.6f;
        internal const int HelpFighters = 4;
        internal const int DefendFighters = 3;

        /// <summary>
        /// BuyScale and SellScale add these fractions together. A bond that is both trading and
        /// allied gives 0.20 on buying and 0.15 on selling.
        /// </summary>
        internal const float TradeBuy = 0.15f;
        internal const float TradeSell = 0.10f;
        internal const float AllyBuy = 0.05f;
        internal const float AllySell = 0.05f;

        /// <summary>
        /// Tags written into the codes list, each next to its term's value in the values list, by
        /// Willingness.
        /// </summary>
        internal const int WhyBase = 1;
        internal const int WhyStanding = 2;
        internal const int WhyFame = 3;
        internal const int WhyPressed = 4;
        internal const int WhyWeak = 5;
        internal const int WhySworn = 6;
        internal const int WhySwornFoe = 7;
        internal const int WhyFoeTreaties = 8;
        internal const int WhyBroken = 9;
        internal const int WhyEnvy = 10;
        internal const int WhyBusy = 11;
        internal const int WhyRaids = 12;

        /// <summary>
        /// Ledger slot indexes. Reasons is the count that sizes Bond.Ledger.
        /// </summary>
        internal const int ReasonOther = 0;
        internal const int ReasonQuests = 1;
        internal const int ReasonKills = 2;
        internal const int ReasonFoes = 3;
        internal const int ReasonBattles = 4;
        internal const int ReasonTribute = 5;
        internal const int ReasonTreaties = 6;
        internal const int ReasonEnvy = 7;
        internal const int Reasons = 8;

        /// <summary>
        /// Inputs to Willingness for one faction. Fame below 0 counts as 0, and Envy, Raids and
        /// Share are clamped to 0..1 when scored. The default Share of 1 gives no weakness bonus.
        /// </summary>
        internal sealed class Situation
        {
            public int Standing = 0;
            public int Fame = 0;
            public int Pressed = 0;
            public bool Sworn = false;
            public bool SwornFoe = false;
            public int FoePacts = 0;
            public int FoeAlliances = 0;
            public int Broken = 0;
            public float Envy = 0f;
            public float Raids = 0f;
            public float Share = 1f;
        }

        /// <summary>
        /// Relation with one faction. Each Until field is the last day a term runs, inclusive, with
        /// -1 meaning none. Ledger has one slot per Reason code, and Ready holds one day per action
        /// code, -1 when unset.
        /// </summary>
        internal sealed class Bond
        {
            public int TradeUntil = -1;
            public int PactUntil = -1;
            public int AllyUntil = -1;
            public int WarUntil = -1;
            public int Broken = 0;
            public readonly int[] Ledger = new int[Reasons];
            public readonly int[] Ready = new int[Actions];

            /// <summary>
            /// Ready starts at -1 in every slot, so a new bond has no day set for any action.
            /// Ledger starts at zero.
            /// </summary>
            public Bond()
            {
                for (int i = 0; i < Ready.Length; i++)
                {
                    Ready[i] = -1;
                }
            }
        }

        /// <summary>
        /// True for the five actions that Willingness scores. For any other action, Willingness
        /// returns 100 without scoring.
        /// </summary>
        internal static bool Proposal(int action)
        {
            return action == Trade || action == Pact || action == Alliance || action == Demand || action == Help;
        }

        internal static int Cost(int action)
        {
            switch (action)
            {
                case Trade: return TradeCoins;
                case Pact: return PactCoins;
                case Alliance: return AllianceCoins;
                case Gift: return GiftCoins;
                case Help: return HelpCoins;
                default: return 0;
            }
        }

        internal static int Days(int action)
        {
            switch (action)
            {
                case Trade: return TradeDays;
                case Pact: return PactDays;
                case Alliance: return AllianceDays;
                case War: return WarDays;
                default: return 0;
            }
        }

        /// <summary>
        /// Fame is divided by 20 (the PactDays value) with integer division and capped at 5 steps.
        /// Fame 45 gives 2 steps and 100 coins, fame 100 or more gives 175, and negative fame gives
        /// 0 steps and 50.
        /// </summary>
        internal static int DemandCoins(int fame)
        {
            return 50 + 25 * Clamp(fame / PactDays, 0, 5);
        }

        /// <summary>
        /// -1 marks no term. A term is still on during its last day, so until 10 is active on day
        /// 10 and not on day 11.
        /// </summary>
        internal static bool Active(int until, int today)
        {
            return until >= 0 && until >= today;
        }

        /// <summary>
        /// Counts today as well: until 12 on day 10 leaves 3 days. An ended or missing term gives
        /// 0.
        /// </summary>
        internal static int DaysLeft(int until, int today)
        {
            if (!Active(until, today)) return 0;
            return until - today + 1;
        }

        /// <summary>
        /// A running war cancels peace even while a pact or alliance term is on. A null bond is
        /// never at peace.
        /// </summary>
        internal static bool Peace(Bond bond, int today)
        {
            return bond != null && !Active(bond.WarUntil, today) &&
                (Active(bond.PactUntil, today) || Active(bond.AllyUntil, today));
        }

        internal static bool Allied(Bond bond, int today)
        {
            return bond != null && !Active(bond.WarUntil, today) && Active(bond.AllyUntil, today);
        }

        internal static bool AtWar(Bond bond, int today)
        {
            return bond != null && Active(bond.WarUntil, today);
        }

        internal static bool Trading(Bond bond, int today)
        {
            return bond != null && !Active(bond.WarUntil, today) && Active(bond.TradeUntil, today);
        }

        /// <summary>
        /// On a war day this gives 0, since Trading and Allied both fail during war.
        /// </summary>
        internal static float BuyScale(Bond bond, int today)
        {
            float scale = 0f;
            if (Trading(bond, today)) scale += TradeBuy;
            if (Allied(bond, today)) scale += AllyBuy;
            return scale;
        }

        internal static float SellScale(Bond bond, int today)
        {
            float scale = 0f;
            if (Trading(bond, today)) scale += TradeSell;
            if (Allied(bond, today)) scale += AllySell;
            return scale;
        }

        /// <summary>
        /// Sums per-reason terms for the action and clamps the total to -100..100. When codes and
        /// values are given, both are cleared first and then filled in parallel with each nonzero
        /// term, plus the base term. Either list may be null. A null situation scores -100.
        /// </summary>
        internal static int Willingness(int action, Situation s, List<int> codes, List<int> values)
        {
            if (codes != null) codes.Clear();
            if (values != null) values.Clear();
            if (s == null) return -100;

            int value = 0;
            int fame = Math.Max(0, s.Fame);
            // need is how far this faction falls short of the strongest: Share 0.5 gives 0.5.
            float need = 1f - Clamp01(s.Share);
            int foePeace = s.FoePacts + s.FoeAlliances;

            switch (action)
            {
                // Example: Standing 20, Fame 35, Pressed 1 and nothing else gives 10 + 10 + 3 + 5
                // = 28, which Accepts takes.
                case Trade:
                    value += Add(codes, values, WhyBase, 10);
                    // Round goes away from zero, so Standing 5 adds 3 and Standing -5 subtracts 3.
                    value += Add(codes, values, WhyStanding, Round(s.Standing * 0.5f));
                    value += Add(codes, values, WhyFame, Math.Min(fame / 10, 10));
                    value += Add(codes, values, WhyPressed, Math.Min(s.Pressed * 5, 15));
                    value += Add(codes, values, WhySworn, s.Sworn ? 25 : 0);
                    value += Add(codes, values, WhySwornFoe, s.SwornFoe ? TradeFloor : 0);
                    // Each foe pact costs 10 and each foe alliance 20, capped at 40 in total.
                    value += Add(codes, values, WhyFoeTreaties, -Math.Min(10 * s.FoePacts + 20 * s.FoeAlliances, AllianceFloor));
                    value += Add(codes, values, WhyBroken, -Math.Min(15 * s.Broken, 45));
                    value += Add(codes, values, WhyEnvy, -Round(Clamp01(s.Envy) * 25f));
                    value += Add(codes, values, WhyRaids, -Round(Clamp01(s.Raids) * 10f));
                    break;
                case Pact:
                    value += Add(codes, values, WhyBase, -5);
                    value += Add(codes, values, WhyStanding, Round(s.Standing * 0.5f));
                    value += Add(codes, values, WhyFame, Math.Min(fame / 6, 20));
                    value += Add(codes, values, WhyPressed, Math.Min(s.Pressed * 8, 24));
                    value += Add(codes, values, WhyWeak, Round(need * 15f));
                    // The sworn bonus here is 30 (the AllianceDays value). The broken-treaty
                    // penalty below is capped at 60 (the DemandFame value).
                    value += Add(codes, values, WhySworn, s.Sworn ? AllianceDays : 0);
                    value += Add(codes, values, WhySwornFoe, s.SwornFoe ? -50 : 0);
                    value += Add(codes, values, WhyFoeTreaties, -Math.Min(15 * s.FoePacts + 25 * s.FoeAlliances, 50));
                    value += Add(codes, values, WhyBroken, -Math.Min(20 * s.Broken, DemandFame));
                    value += Add(codes, values, WhyEnvy, -Round(Clamp01(s.Envy) * 30f));
                    value += Add(codes, values, WhyRaids, -Round(Clamp01(s.Raids) * 20f));
                    break;
                case Alliance:
                    // Base is -Round(40 × 0.875) = -35. Standing counts at 0.6, and being sworn
                    // adds 40.
                    value += Add(codes, values, WhyBase, -Round(AllianceFloor * 0.875f));
                    value += Add(codes, values, WhyStanding, Round(s.Standing * DemandShare));
                    value += Add(codes, values, WhyFame, Math.Min(fame / 8, 15));
                    value += Add(codes, values, WhyPressed, Math.Min(s.Pressed * 10, AllianceDays));
                    value += Add(codes, values, WhyWeak, Round(need * 10f));
                    value += Add(codes, values, WhySworn, s.Sworn ? AllianceFloor : 0);
                    value += Add(codes, values, WhySwornFoe, s.SwornFoe ? -80 : 0);
                    value += Add(codes, values, WhyFoeTreaties, -Math.Min(20 * s.FoePacts + 35 * s.FoeAlliances, 70));
                    value += Add(codes, values, WhyBroken, -Math.Min(25 * s.Broken, 75));
                    value += Add(codes, values, WhyEnvy, -Round(Clamp01(s.Envy) * 40f));
                    value += Add(codes, values, WhyRaids, -Round(Clamp01(s.Raids) * 25f));
                    break;
                // Demand ignores standing and oaths. It starts at -40 and rises with fame,
                // weakness, pressure and foe treaties: fame 90 with Share 0.5 gives -40 + 30 + 23
                // = 13.
                case Demand:
                    value += Add(codes, values, WhyBase, TradeFloor);
                    value += Add(codes, values, WhyFame, Math.Min(fame / 3, 45));
                    value += Add(codes, values, WhyWeak, Round(need * 45f));
                    value += Add(codes, values, WhyPressed, Math.Min(s.Pressed * 10, PactDays));
                    // Here foe pacts and alliances raise willingness, by 5 each up to 15.
                    value += Add(codes, values, WhyFoeTreaties, Math.Min(5 * foePeace, 15));
                    break;
                // Help falls as Pressed grows, by 12 per point up to 48, tagged WhyBusy rather
                // than WhyPressed.
                case Help:
                    value += Add(codes, values, WhyBase, PactDays);
                    value += Add(codes, values, WhyStanding, Round(s.Standing * 0.3f));
                    value += Add(codes, values, WhyFame, Math.Min(fame / 10, 10));
                    value += Add(codes, values, WhyBusy, -Math.Min(s.Pressed * 12, 48));
                    value += Add(codes, values, WhyBroken, -Math.Min(15 * s.Broken, 45));
                    break;
                // Gift, War, Break and unknown codes are not scored, and the lists stay empty.
                default:
                    return 100;
            }

            return Clamp(value, -100, 100);
        }

        /// <summary>
        /// Zero counts as acceptance.
        /// </summary>
        internal static bool Accepts(int willingness)
        {
            return willingness >= 0;
        }

        internal static float EnvyPart(float hoard, float line)
        {
            if (line <= 0f || hoard <= line) return 0f;
            return Clamp01((hoard - line) / line);
        }

        /// <summary>
        /// A strongest of 0 or less gives 1, so Willingness sees no weakness.
        /// </summary>
        internal static float Share(float power, float strongest)
        {
            if (strongest <= 0f) return 1f;
            return Clamp01(power / strongest);
        }

        /// <summary>
        /// Example: 3 villages, 4 levels and a capital give 6 + 4 + 3 = 13. Negative counts add
        /// nothing.
        /// </summary>
        internal static float Power(int villages, int levels, bool capital)
        {
            return Math.Max(0, villages) * 2f + Math.Max(0, levels) + (capital ? 3f : 0f);
        }

        /// <summary>
        /// Line format is b|key|faction|trade|pact|ally|war|broken|ledger|ready, with ledger and
        /// ready as semicolon lists in slot order. Numbers use the invariant culture, so Read
        /// parses them the same way on any locale.
        /// </summary>
        internal static string Write(string key, int faction, Bond bond)
        {
            var text = new StringBuilder();
            text.Append("b|").Append(key).Append('|').Append(N(faction));
            text.Append('|').Append(N(bond.TradeUntil)).Append('|').Append(N(bond.PactUntil)).Append('|').Append(N(bond.AllyUntil)).Append('|').Append(N(bond.WarUntil));
            text.Append('|').Append(N(bond.Broken));
            text.Append('|').Append(Join(bond.Ledger)).Append('|').Append(Join(bond.Ready));
            return text.ToString();
        }

        /// <summary>
        /// Reverses Write. Returns false on an empty line, fewer than ten fields, a wrong tag, an
        /// empty key or an unparsable faction. The outputs are reset first, so a failed read leaves
        /// key and bond null. Other bad numbers fall back: terms to -1, broken to 0, ledger slots
        /// to 0 and ready slots to -1. Broken is then clamped to 0..99.
        /// </summary>
        internal static bool Read(string line, out string key, out int faction, out Bond bond)
        {
            key = null;
            faction = 0;
            bond = null;
            if (string.IsNullOrEmpty(line)) return false;

            var parts = line.Split('|');
            // Fields past the tenth are ignored.
            if (parts.Length < 10 || parts[0] != "b" || string.IsNullOrEmpty(parts[1])) return false;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out faction)) return false;

            key = parts[1];
            bond = new Bond();
            bond.TradeUntil = Int(parts[3], -1);
            bond.PactUntil = Int(parts[4], -1);
            bond.AllyUntil = Int(parts[5], -1);
            bond.WarUntil = Int(parts[6], -1);
            bond.Broken = Clamp(Int(parts[7], 0), 0, 99);
            Split(parts[8], bond.Ledger, 0);
            Split(parts[9], bond.Ready, -1);
            return true;
        }

        /// <summary>
        /// False when nothing in the bond bears on today or later: no broken count, no running
        /// term, an all-zero ledger and no Ready day at or after today.
        /// </summary>
        internal static bool Worth(Bond bond, int today)
        {
            if (bond == null) return false;
            if (bond.Broken > 0 || Active(bond.TradeUntil, today) || Active(bond.PactUntil, today) || Active(bond.AllyUntil, today) || Active(bond.WarUntil, today)) return true;
            foreach (var value in bond.Ledger) if (value != 0) return true;
            foreach (var value in bond.Ready) if (value >= today) return true;
            return false;
        }

        /// <summary>
        /// Always returns the value so callers can sum it; only the record is skipped, for zero
        /// terms other than the base. Both lists get the same entries, so they stay the same
        /// length.
        /// </summary>
        private static int Add(List<int> codes, List<int> values, int code, int value)
        {
            if (value != 0 || code == WhyBase)
            {
                if (codes != null) codes.Add(code);
                if (values != null) values.Add(value);
            }
            return value;
        }

        private static string N(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Slots are joined with ';' in index order, so {0, -1, 5} becomes 0;-1;5.
        /// </summary>
        private static string Join(int[] values)
        {
            var text = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) text.Append(';');
                text.Append(N(values[i]));
            }
            return text.ToString();
        }

        /// <summary>
        /// Fills every slot of into. Missing or unparsable entries take fallback, and extra entries
        /// are ignored. A null field splits to one empty entry, which falls back.
        /// </summary>
        private static void Split(string field, int[] into, int fallback)
        {
            var parts = (field ?? "").Split(';');
            for (int i = 0; i < into.Length; i++)
            {
                into[i] = i < parts.Length ? Int(parts[i], fallback) : fallback;
            }
        }

        private static int Int(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// AwayFromZero makes 2.5 round to 3 and -2.5 to -3, where Math.Round's default would give
        /// 2 and -2.
        /// </summary>
        private static int Round(float value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        private static int Clamp(int value, int low, int high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
