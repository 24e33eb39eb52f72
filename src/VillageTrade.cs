/*
 * Runs a per-world village shop in which the host alone keeps the ledger: catalogue stock,
 * per-village specials, goods bought back from players, and a coin purse. A client opens a trader
 * with Ask, and the host's OnStockRequest answers with standing, price factors and offers priced
 * for that player. OnStockResult stores them, and ShowOffers puts them on the trader's shelf. Buy
 * and Sell send requests tagged with a rising request number, and the host checks distance, rate,
 * standing, clan terms and stock, updates and saves the ledger, then replies. The client acts on a
 * reply only when its number matches the pending one, and ServerTick loads the world's ledger file
 * and refills stock and purse once per configured period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The village trader -- a modest shelf and a modest purse, which <see cref="ServerTick"/> keeps replenishing. A village keeps
    /// trading within its means and can be bought out until it refills. The buy price is the base price scaled by standing: +35 %
    /// at rock bottom and -20 % at friends. The trader also keeps a purse, spending it on what players sell and growing as players
    /// buy; when it runs short it refuses. Stock, purse and the village specials are one small file in the config folder, one per
    /// world; the offers are told to a player when their trader is opened, priced for that player's own standing, and the host
    /// turns down anyone far.
    /// </summary>
    internal static class VillageTrade
    {
        // ---- the wire kinds ----------------------------------------------------------------------------------------------------

        internal const int KindStock = 0;    // the catalogue
        internal const int KindSpecial = 1;  // what that village's own land serves
        internal const int KindResale = 2;   // what it has bought off players, sold on

        /// <summary>
        /// Names of the six routed messages, three requests each with its own result; host and
        /// client must register the same strings in RegisterRpcs for a request to reach its
        /// handler.
        /// </summary>
        internal const string StockRpc = "CysaRa_VillageStock";
        internal const string StockResultRpc = "CysaRa_VillageStockResult";
        internal const string BuyRpc = "CysaRa_VillageBuy";
        internal const string BuyResultRpc = "CysaRa_VillageBuyResult";
        internal const string SellRpc = "CysaRa_VillageSell";
        internal const string SellResultRpc = "CysaRa_VillageSellResult";

        /// <summary>
        /// Prefab used to pay coins out after a sale and refused as a sale item, so coins cannot be
        /// sold back for coins.
        /// </summary>
        internal const string CoinPrefab = "Coins";

        /// <summary>
        /// Wire version written first in every result package; a client whose first read int
        /// differs ignores the whole answer, in both OnStockResult and Read.
        /// </summary>
        private const int Wire = 2;

        /// <summary>
        /// Reply codes carried in buy and sell results; ReasonFor turns each one into a player
        /// message, and any code it does not list shows the off message.
        /// </summary>
        private const int OkCode = 0, OffCode = 1, FarCode = 2, EmptyCode = 3, BarredCode = 4, LockedCode = 5, FastCode = 6;
        private const int NoCoinCode = 7, WorthlessCode = 8, UnknownCode = 9, NoBuyCode = 10;

        /// <summary>
        /// Reach in world units within which a trader counts as near; used both to accept a trade
        /// and to choose which trader the player stands at.
        /// </summary>
        private const float TradeRange = 9f;
        /// <summary>
        /// Together with TradesPerWindow this is the per-peer rate limit: at most 120 counted
        /// requests in a 300-second bucket, stock requests included (see Allow).
        /// </summary>
        private const float Window = 300f;      // seconds
        private const int TradesPerWindow = 120;
        /// <summary>
        /// Most units of one prefab the resale shelf holds; a sale past this still pays the seller,
        /// but the shelf count stops at the cap.
        /// </summary>
        private const int ResaleCap = 60;
        /// <summary>
        /// Upper bound for the purse when buys add coin and when the ledger file or a stock answer
        /// is read.
        /// </summary>
        private const int PurseCap = 200000;

        /// <summary>
        /// Each village level takes 2% off buy prices, so a level 5 village gives 0.90 before kin,
        /// diplomacy and realm terms (see TermsFor).
        /// </summary>
        private const float LevelDiscount = 0.02f; // 2% a level
        private const float OathDiscount = 0.10f;  // 10% for those sworn to the village's clan

        private const float EscrowWait = 15f;      // seconds a sale waits for the host before the goods go back

        /// <summary>
        /// _path and _loadedFor name the world whose ledger is in memory; EnsureLoaded reloads only
        /// when the world object and its file path both change.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        /// <summary>
        /// Host purse: raised by what players pay for goods, lowered by what it pays for their
        /// sales and by TakeFromPurse, and reset by Restock.
        /// </summary>
        private static int _purse;
        /// <summary>
        /// _nextRestock is a Time.time deadline, so zero makes the next ServerTick restock at once;
        /// _started false makes that restock fill every row to its maximum.
        /// </summary>
        private static float _nextRestock;
        private static bool _started;
        /// <summary>
        /// Client copy of its own standing from the last stock answer, read through LocalStanding.
        /// </summary>
        private static int _standing;
        /// <summary>
        /// _request counts every buy and sell this client sends; _waiting holds the id of the one
        /// buy whose answer is accepted, zero when none, so stale or repeated answers are ignored.
        /// </summary>
        private static int _request;
        private static int _waiting;
        /// <summary>
        /// The trader window this client has open; every result handler asks again through it to
        /// refresh the shelf.
        /// </summary>
        private static Trader _open;
        private static bool _announce;
        /// <summary>
        /// Goods taken out of the bag for the sale in flight, with their request id and the time
        /// they left; only one sale can be in flight at once.
        /// </summary>
        private static ItemDrop.ItemData _escrow;
        private static int _escrowId;
        private static float _escrowAt;

        /// <summary>
        /// Figures from the last stock answer, for code that draws the shop outside this class.
        /// </summary>
        internal static VillageTrade.Seen Shelf { get { return _seen; } }
        internal static int LocalStanding { get { return _standing; } }

        // -----------------------------------------------------------------------------------------------------------
        // Server ledger
        // -----------------------------------------------------------------------------------------------------------

        private sealed class Offer
        {
            /// <summary>
            /// One catalogue row: Stack is how many items one purchase gives and Price the base
            /// coin for that purchase, before standing and village terms.
            /// </summary>
            public string Prefab;
            public int Stack;
            public int Price;
            public int Max;        // stocked at
            public int Refill;     // returned each period
            /// <summary>
            /// A null or empty key is open from the start; otherwise Unlocked needs the world's
            /// global key to be set.
            /// </summary>
            public string Key;     // required global key, empty for the opening kit
            /// <summary>
            /// MinStanding is compared with the peer's raw standing and MinLevel with the village
            /// level from TermsFor; both default to 0.
            /// </summary>
            public int MinStanding;
            public int MinLevel;
        }

        /// <summary>
        /// A village special: offered only where SpecialsFor matches the village's biome and level,
        /// stocked per village up to Max, and gated by Key like a catalogue row.
        /// </summary>
        private sealed class Special
        {
            public Heightmap.Biome Biome; public int MinLevel;
            public string Prefab; public int Stack; public int Price; public int Max; public string Key;
            public Special(Heightmap.Biome biome, int minLevel, string prefab, int stack, int price, int max, string key)
            { Biome = biome; MinLevel = minLevel; Prefab = prefab; Stack = stack; Price = price; Max = max; Key = key; }
        }

        /// <summary>
        /// Price factors by standing tier 0..4, with tier 2 neutral at 1.0; for example tier 4 buys
        /// at 0.8 of base and is paid 1.25 of value when selling.
        /// </summary>
        private static readonly float[] BuyScale = new float[] { 1.35f, 1.15f, 1.0f, 0.9f, 0.8f };
        private static readonly float[] SellScale = new float[] { 0.5f, 0.75f, 1.0f, 1.1f, 1.25f };
        /// <summary>
        /// The fixed catalogue, sent in this order; the first restock sets each row to Max and
        /// later restocks add Refill up to Max.
        /// </summary>
        private static readonly Offer[] Catalogue = new Offer[]
        {
            new Offer { Prefab = "Wood", Stack = 50, Price = 45, Max = 4, Refill = 2 },
            new Offer { Prefab = "Stone", Stack = 50, Price = 45, Max = 4, Refill = 2 },
            new Offer { Prefab = "Flint", Stack = 20, Price = 60, Max = 3, Refill = 1 },
            new Offer { Prefab = "LeatherScraps", Stack = 20, Price = 60, Max = 3, Refill = 1 },
            new Offer { Prefab = "Resin", Stack = 20, Price = 50, Max = 3, Refill = 1 },
            new Offer { Prefab = "Feathers", Stack = 20, Price = 60, Max = 3, Refill = 1 },
            new Offer { Prefab = "ArrowFlint", Stack = 30, Price = 80, Max = 3, Refill = 1 },
            new Offer { Prefab = "MeadHealthMinor", Stack = 3, Price = 90, Max = 2, Refill = 1 },
            new Offer { Prefab = "Coal", Stack = 30, Price = 80, Max = 3, Refill = 1, Key = "defeated_eikthyr" },
            new Offer { Prefab = "DeerHide", Stack = 10, Price = 90, Max = 3, Refill = 1, Key = "defeated_eikthyr" },
            new Offer { Prefab = "Honey", Stack = 10, Price = 100, Max = 2, Refill = 1, Key = "defeated_eikthyr" },
            new Offer { Prefab = "FishingBait", Stack = 50, Price = 120, Max = 2, Refill = 1, Key = "defeated_eikthyr" },
            new Offer { Prefab = "FishingRod", Stack = 1, Price = 380, Max = 1, Refill = 1, Key = "defeated_eikthyr", MinStanding = 25 },
            new Offer { Prefab = "Thistle", Stack = 10, Price = 150, Max = 2, Refill = 1, Key = "defeated_gdking" },
            new Offer { Prefab = "Bronze", Stack = 5, Price = 240, Max = 2, Refill = 1, Key = "defeated_gdking" },
            new Offer { Prefab = "ArrowBronze", Stack = 30, Price = 200, Max = 2, Refill = 1, Key = "defeated_gdking" },
            new Offer { Prefab = "Chain", Stack = 2, Price = 420, Max = 1, Refill = 1, Key = "defeated_gdking", MinStanding = 40 },
            new Offer { Prefab = "Iron", Stack = 5, Price = 440, Max = 2, Refill = 1, Key = "defeated_bonemass" },
            new Offer { Prefab = "ArrowIron", Stack = 40, Price = 280, Max = 2, Refill = 1, Key = "defeated_bonemass" },
            new Offer { Prefab = "Obsidian", Stack = 10, Price = 320, Max = 2, Refill = 1, Key = "defeated_bonemass" },
            new Offer { Prefab = "Silver", Stack = 5, Price = 760, Max = 2, Refill = 1, Key = "defeated_dragon" },
            new Offer { Prefab = "WolfPelt", Stack = 5, Price = 540, Max = 2, Refill = 1, Key = "defeated_dragon", MinStanding = 25 },
            new Offer { Prefab = "BlackMetal", Stack = 5, Price = 980, Max = 2, Refill = 1, Key = "defeated_goblinking" },
            new Offer { Prefab = "Needle", Stack = 20, Price = 640, Max = 2, Refill = 1, Key = "defeated_goblinking", MinStanding = 40 },
            new Offer { Prefab = "MeadStaminaMinor", Stack = 3, Price = 110, Max = 2, Refill = 1, MinLevel = 1 },
            new Offer { Prefab = "QueensJam", Stack = 5, Price = 120, Max = 2, Refill = 1, MinLevel = 2 },
            new Offer { Prefab = "MeadPoisonResist", Stack = 3, Price = 180, Max = 2, Refill = 1, Key = "defeated_gdking", MinLevel = 3 },
            new Offer { Prefab = "MeadFrostResist", Stack = 3, Price = 200, Max = 2, Refill = 1, Key = "defeated_bonemass", MinLevel = 4 },
            new Offer { Prefab = "MeadHealthMedium", Stack = 3, Price = 260, Max = 2, Refill = 1, Key = "defeated_gdking", MinLevel = 5 },
        };

        // What a village serves of its own land, once it has grown to the level; each row restocks by one every period.
        private static readonly Special[] Specials = new Special[]
        {
            // Meadows
            new Special(Heightmap.Biome.Meadows,    1, "DeerStew",            3, 160, 2, "defeated_eikthyr"),
            new Special(Heightmap.Biome.Meadows,    4, "MeadTasty",           3, 180, 2, "defeated_eikthyr"),
            // Black Forest
            new Special(Heightmap.Biome.BlackForest, 1, "CarrotSoup",         3, 170, 2, "defeated_gdking"),
            new Special(Heightmap.Biome.BlackForest, 4, "ArrowFire",          30, 220, 2, "defeated_gdking"),
            // Plains
            new Special(Heightmap.Biome.Plains,     1, "Bread",               3, 300, 2, "defeated_bonemass"),
            new Special(Heightmap.Biome.Plains,     4, "BarleyWine",          3, 320, 2, "defeated_dragon"),
            // Swamp
            new Special(Heightmap.Biome.Swamp,      1, "BlackSoup",           3, 220, 2, "defeated_gdking"),
            new Special(Heightmap.Biome.Swamp,      2, "ArrowPoison",         20, 260, 2, "defeated_bonemass"),
            new Special(Heightmap.Biome.Swamp,      4, "ShocklateSmoothie",   3, 240, 2, "defeated_gdking"),
            // Mountain
            new Special(Heightmap.Biome.Mountain,   1, "OnionSoup",           3, 300, 2, "defeated_bonemass"),
            new Special(Heightmap.Biome.Mountain,   2, "ArrowObsidian",       20, 300, 2, "defeated_bonemass"),
            new Special(Heightmap.Biome.Mountain,   4, "Eyescream",           3, 320, 2, "defeated_bonemass"),
            // Mistlands
            new Special(Heightmap.Biome.Mistlands,  1, "Salad",               3, 380, 2, "defeated_goblinking"),
            new Special(Heightmap.Biome.Mistlands,  2, "ArrowCarapace",       20, 460, 2, "defeated_goblinking"),
            new Special(Heightmap.Biome.Mistlands,  4, "YggdrasilPorridge",   3, 420, 2, "defeated_goblinking"),
            // Ashlands
            new Special(Heightmap.Biome.AshLands,   1, "MashedMeat",          3, 460, 2, "defeated_queen"),
            new Special(Heightmap.Biome.AshLands,   2, "ArrowCharred",        20, 560, 2, "defeated_queen"),
            new Special(Heightmap.Biome.AshLands,   4, "SizzlingBerryBroth",  3, 480, 2, "defeated_queen"),
            // DeepNorth
            new Special(Heightmap.Biome.DeepNorth,  1, "FishingBaitDeepNorth", 20, 300, 2, "defeated_fader"),
            new Special(Heightmap.Biome.DeepNorth,  2, "ArrowFrost",          20, 320, 2, "defeated_fader"),
            new Special(Heightmap.Biome.DeepNorth,  4, "FeastDeepNorth",      1, 900, 1, "defeated_fader"),
            // Wherever no row above is served
            new Special(Heightmap.Biome.None,       1, "Sausages",            3, 260, 2, "defeated_bonemass"),
            new Special(Heightmap.Biome.None,       4, "TurnipStew",          3, 240, 2, "defeated_bonemass"),
        };

        // what each village has left of its specials, keyed by village and prefab
        private static readonly Dictionary<string, int> SpecialStock = new Dictionary<string, int>(StringComparer.Ordinal);
        // the land each village stands in, looked up once
        private static readonly Dictionary<string, Heightmap.Biome> Lands = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
        // held while it is open: the offers and the shelf as the host priced them for THIS player (its standing)
        private static VillageTrade.Seen _seen = new VillageTrade.Seen();
        /// <summary>
        /// Catalogue units left, keyed by prefab; a missing key reads as zero through TryGetValue.
        /// </summary>
        private static readonly Dictionary<string, int> Stock = new Dictionary<string, int>(StringComparer.Ordinal);
        // what a village has bought back off players, per prefab
        private static readonly Dictionary<string, int> Resale = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Per-peer rate buckets for Allow, kept in memory only and emptied by Reset.
        /// </summary>
        private static readonly Dictionary<long, VillageTrade.Bucket> Buckets = new Dictionary<long, VillageTrade.Bucket>();
        /// <summary>
        /// Loaded trader components recorded by Remember; destroyed entries are pruned before each
        /// use, so positions are read only from live objects.
        /// </summary>
        private static readonly HashSet<Trader> Traders = new HashSet<Trader>();
        /// <summary>
        /// Client side: the offers from the last stock answer, listed by ShowOffers and checked by
        /// CanPay.
        /// </summary>
        private static readonly List<VillageTrade.Shown> Offers = new List<VillageTrade.Shown>();
        /// <summary>
        /// Apart, Spots and Found are scratch lists reused by the distance searches and cleared
        /// after each, so no search sees another's results.
        /// </summary>
        private static readonly List<float> Apart = new List<float>();
        private static readonly List<Vector3> Spots = new List<Vector3>();
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// Stable hash of the trader prefab name, compared with ZDO prefab hashes to find traders
        /// through world records when no loaded component is near.
        /// </summary>
        private static readonly int TraderHash = "MP_VillageTrader".GetStableHashCode();

        /// <summary>
        /// Client copy of one stock answer: standing, purse, tier, village level, flags, clan, and
        /// buy and sell factors that already combine tier and village terms.
        /// </summary>
        internal sealed class Seen
        {
            public int Standing, Purse, Tier, Level;
            public bool Kin, Hostile, Scaled, Buys;
            public int Clan;
            public float Buy = 1f, Sell = 1f;
        }

        /// <summary>
        /// Host result of TermsFor for one peer at one village: level, clan, oath, refusal code,
        /// and the multipliers that kin, diplomacy and realm put on prices.
        /// </summary>
        private sealed class Terms
        {
            public VillageLife.Place Place;
            public bool Kin;
            public int Level;
            public bool Hostile;
            /// <summary>
            /// Clan comes from VillageLife.ClanOf for the village and is 1 by default; Oath is the
            /// peer's record from Oaths.RecordOf.
            /// </summary>
            public int Clan, Oath;
            public int Why;               // the refusal code, 0 when the trade is open
            public string Realm = "";
            /// <summary>
            /// Both multiply tier-scaled prices; TermsFor floors Buy at 0.5 but leaves Sell as
            /// diplomacy and realm set it.
            /// </summary>
            public float Buy = 1f, Sell = 1f;
        }

        /// <summary>
        /// One offer as sent on the wire: Quantity is how many purchases remain and Kind is one of
        /// the three wire kinds.
        /// </summary>
        private sealed class Shown
        {
            public string Prefab;
            public int Stack;
            public int Price;
            public int Quantity;
            public int Kind;
        }

        /// <summary>
        /// Start of the current window, requests counted in it, and coins paid to this peer in it.
        /// </summary>
        private sealed class Bucket { public float Start; public int Count; public int Paid; }

        /// <summary>
        /// True only for traders Remember has recorded, so callers can tell this trader apart from
        /// any other Trader component.
        /// </summary>
        internal static bool Ours(Trader trader)
        {
            return trader != null && Traders.Contains(trader);
        }

        /// <summary>
        /// Unity names spawned instances with a suffix after the prefab name, so the check is a
        /// prefix match on the object name.
        /// </summary>
        internal static void Remember(Trader trader)
        {
            if (trader != null && trader.gameObject != null && trader.gameObject.name.StartsWith("MP_VillageTrader", StringComparison.Ordinal)) Traders.Add(trader);
        }

        /// <summary>
        /// Empties every ledger, cache and client field, and any goods held in escrow go back to
        /// the local player's bag.
        /// </summary>
        internal static void Reset()
        {
            Stock.Clear(); SpecialStock.Clear(); Lands.Clear(); _seen = new Seen();
            Resale.Clear(); Buckets.Clear(); Traders.Clear(); Offers.Clear();
            _path = null; _purse = 0; _nextRestock = 0f; _started = false; _standing = 0; _request = 0; _waiting = 0;
            _open = null; _announce = false;
            // Escrow and its id are cleared before GiveBack, so a sale answer arriving later
            // matches no id and cannot hand the goods back a second time.
            ItemDrop.ItemData held = _escrow; _escrow = null; _escrowId = 0;
            GiveBack(held);
        }

        /// <summary>
        /// Registers all six handlers on host and client alike; each handler checks its own role,
        /// so a request handler on a client returns at once.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null) return;
            Add(router, StockRpc, OnStockRequest);
            Add(router, StockResultRpc, OnStockResult);
            Add(router, BuyRpc, OnBuyRequest);
            Add(router, BuyResultRpc, OnBuyResult);
            Add(router, SellRpc, OnSellRequest);
            Add(router, SellResultRpc, OnSellResult);
        }

        /// <summary>
        /// A failed registration is logged for that message only, and the rest still register.
        /// </summary>
        private static void Add(ZRoutedRpc router, string name, System.Action<long, ZPackage> handler)
        {
            try { router.Register<ZPackage>(name, handler); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so the village trader will not answer this session. The rest of CysaRa is set up. " + ex.Message);
            }
        }

        // -----------------------------------------------------------------------------------------------------------
        // Server: the catalogue, the specials, and the one refill
        // -----------------------------------------------------------------------------------------------------------
        internal static void ServerTick()
        {
            // Only the host keeps the ledger; clients and a disabled village feature do nothing
            // here.
            if (!Village.On || ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Runs every tick, but EnsureLoaded returns at once while the world stays the same.
            EnsureLoaded();

            if (Time.time < _nextRestock) return;
            // Period from config, 60 minutes when unset, clamped to 5..720; for example 30 sets
            // the next restock 1800 seconds ahead.
            int period = Mathf.Clamp(Village.RestockMinutes != null ? Village.RestockMinutes.Value : 60, 5, 720);
            // The first restock after a reset or an empty ledger fills everything; a ledger file
            // with a purse line has already set _started, so a loaded world gets a normal refill.
            bool first = !_started;
            _started = true;
            _nextRestock = Time.time + period * 60f;
            Restock(first);
        }

        /// <summary>
        /// Refills catalogue rows, existing special entries and the purse in one pass, then saves
        /// the whole ledger.
        /// </summary>
        private static void Restock(bool first)
        {
            foreach (Offer offer in Catalogue)
            {
                int have;
                Stock.TryGetValue(offer.Prefab, out have);
                // Example: Wood with Max 4 and Refill 2 goes from 1 to 3, and from 3 stops at 4;
                // on the first restock every row jumps straight to Max.
                int next = first ? offer.Max : Mathf.Min(offer.Max, have + offer.Refill);
                if (next != have) Stock[offer.Prefab] = next;
            }

            // The keys are copied first because the loop writes into the same dictionary. Only
            // specials some peer has already been offered have entries; others start full in
            // SpecialHave.
            foreach (string key in new List<string>(SpecialStock.Keys))
            {
                Special special = SpecialOf(key);
                // An entry whose prefab matches no special row is left at its count.
                if (special != null) SpecialStock[key] = Mathf.Min(special.Max, SpecialStock[key] + 1);
            }

            // Cap from config, clamped to 0..100000. The first restock sets the purse to the cap,
            // later ones add half the cap (at least 1) up to it; cap 1000 with 300 held gives 800,
            // and a purse above the cap drops to it.
            int cap = Mathf.Clamp(Village.Purse != null ? Village.Purse.Value : 0, 0, 100000);
            _purse = Mathf.Min(cap, first ? cap : _purse + Mathf.Max(1, cap / 2));
            Save();
            Plugin.Log.LogInfo("The village trader restocked; the purse holds " + _purse + " coin.");
        }

        /// <summary>
        /// Catalogue price for one purchase: base times the tier factor when standing prices are
        /// on, times the buy term, rounded, at least 1. Example: Iron at 440, tier 4 (0.8) and buy
        /// term 0.9 gives 316.8, so 317.
        /// </summary>
        private static int PriceOf(Offer offer, int tier, Terms terms)
        {
            float scale = Village.StandingPrices != null && Village.StandingPrices.Value ? BuyScale[Mathf.Clamp(tier, 0, 4)] : 1f;
            return Mathf.Max(1, Mathf.RoundToInt(offer.Price * scale * terms.Buy));
        }

        // what a traded-in piece sells on for: twice its worth, scaled like the catalogue
        private static int ResalePrice(string prefab, int tier, Terms terms)
        {
            int maxStack;
            // A prefab with no item data or no value gives 0, which callers treat as not for sale;
            // value 10 at tier 2 with buy term 1 resells at 20.
            int worth = ValueOf(prefab, out maxStack);
            if (worth <= 0) return 0;
            float scale = Village.StandingPrices != null && Village.StandingPrices.Value ? BuyScale[Mathf.Clamp(tier, 0, 4)] : 1f;
            return Mathf.Max(1, Mathf.RoundToInt(worth * 2f * scale * terms.Buy));
        }

        /// <summary>
        /// Starts from Clan 1 and neutral factors; a peer whose position is unknown, or whose
        /// trader spot has no place within 40, keeps these defaults and no refusal.
        /// </summary>
        private static Terms TermsFor(long uid)
        {
            Terms terms = new Terms { Clan = 1 };
            Vector3 at;
            if (!VillageLife.Wanted || !VillageLife.PositionOf(uid, out at)) return terms;

            // The village is found from the trader's spot rather than the player's, so a player
            // standing off to one side still trades as that trader's village.
            VillageLife.Place place = VillageLife.Near(TraderSpot(at), 40f);
            if (place == null) return terms;

            terms.Place = place;
            terms.Level = VillageLife.LevelOf(place);
            terms.Clan = VillageLife.ClanOf(place);
            int oath = Oaths.RecordOf(uid);
            terms.Oath = oath;
            // Kin only while oaths are on and the peer's recorded oath equals the village clan.
            bool kin = Oaths.On && oath == terms.Clan;
            terms.Kin = kin;
            bool enemy = false;
            // Enemy only while oaths are on, the faction book refuses this clan to the peer's
            // oath, and diplomacy does not welcome the peer.
            if (Oaths.On) enemy = FactionBook.Refuses(terms.Clan, oath) && !Diplomacy.Welcomes(uid, terms.Clan);

            // Example: a level 3 village for kin gives 1 - 0.06 - 0.10 = 0.84 on buys and 1.10 on
            // sells, before diplomacy and realm adjust both by reference.
            terms.Buy = 1f - LevelDiscount * terms.Level - (kin ? OathDiscount : 0f);
            terms.Sell = 1f + (kin ? OathDiscount : 0f);
            Diplomacy.TradeTerms(uid, terms.Clan, ref terms.Buy, ref terms.Sell);
            bool realmBars = false;
            Realms.TradeTerms(uid, place, ref terms.Buy, ref terms.Sell, ref realmBars, out terms.Realm);
            // Refusal gets enemy status, whether the clan is 2, whether the oath is valid, and the
            // realm bar; any non-zero code marks the peer hostile here and in every handler.
            terms.Why = VillageCareMath.Refusal(enemy, terms.Clan == 2, FactionBook.Valid(oath), realmBars);
            terms.Hostile = terms.Why != 0;
            // Applied after every adjustment, so a buy costs at least half of its tier-scaled
            // base.
            terms.Buy = Mathf.Max(0.5f, terms.Buy);
            return terms;
        }

        // where the trader the player stands at is, so the village is judged by the trader rather than the player
        private static Vector3 TraderSpot(Vector3 where)
        {
            // Looks first among loaded traders; destroyed components compare equal to null under
            // Unity's equality and are removed before their positions are read.
            Spots.Clear();
            Traders.RemoveWhere(t => t == null);
            foreach (Trader trader in Traders) Spots.Add(trader.transform.position);

            Vector3 spot;
            // With no loaded trader in range, trader ZDOs from the world records around the player
            // are tried, and if none is in range the player's own spot is used.
            if (!NearestSpot(where, out spot))
            {
                Spots.Clear();
                try
                {
                    ServerFar.Around(where, TradeRange, Found);
                    foreach (ZDO zdo in Found)
                    {
                        if (zdo.GetPrefab() == TraderHash) Spots.Add(zdo.GetPosition());
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Village trade could not look for the village trader near the player in the world's records, so it goes by where the player stands: " + ex.Message);
                }
                Found.Clear();
                if (!NearestSpot(where, out spot)) spot = where;
            }

            Spots.Clear();
            return spot;
        }

        /// <summary>
        /// Picks the spot nearest to where on the XZ plane within TradeRange through
        /// VillageCareMath.Nearest; a negative index means none, and found then falls back to
        /// where.
        /// </summary>
        private static bool NearestSpot(Vector3 where, out Vector3 found)
        {
            Apart.Clear();
            foreach (Vector3 spot in Spots) Apart.Add(Utils.DistanceXZ(spot, where));
            int index = VillageCareMath.Nearest(Apart, TradeRange);
            Apart.Clear();
            found = index >= 0 ? Spots[index] : where;
            return index >= 0;
        }

        /// <summary>
        /// Sends the peer the refusal message with village name, clan, oath and realm filled in; a
        /// refusal code without a key falls back to one of two keys by clan.
        /// </summary>
        private static void TellHostile(long uid, Terms terms)
        {
            if (!terms.Hostile) return;

            string key = VillageCareMath.RefusalKey(terms.Why);
            if (key.Length == 0) key = terms.Clan == 2 ? "village_trade_held_ashen" : "village_trade_enemy";
            // A start place or no place at all sends a fixed token instead of a lore name.
            string name = terms.Place != null && !terms.Place.Start ? VillageLore.NameOf(terms.Place.Centre, false) : "@v";
            VillageLife.TellPeer(uid, 1, key, 0, new string[]
            {
                name,
                "%" + terms.Clan.ToString(CultureInfo.InvariantCulture),
                "%" + terms.Oath.ToString(CultureInfo.InvariantCulture),
                terms.Realm ?? ""
            });
            Plugin.Detail("Village trade: peer " + uid + " was turned away at the village at "
                + (terms.Place != null ? Mathf.RoundToInt(terms.Place.Centre.x) + ", " + Mathf.RoundToInt(terms.Place.Centre.z) : "no village")
                + " because of " + key + " (held by " + Oaths.Name(terms.Clan) + ", sworn to " + Oaths.Name(terms.Oath) + ").");
        }

        /// <summary>
        /// Reports a finished trade at the peer's position to village life and the faction war;
        /// nothing is reported when the position is unknown.
        /// </summary>
        private static void Helped(long uid)
        {
            Vector3 at;
            if (VillageLife.PositionOf(uid, out at))
            {
                VillageLife.Traded(at);
                FactionWar.Traded(uid, at);
            }
        }

        /// <summary>
        /// Reads base value and stack size from the item's prefab; a missing prefab or item data
        /// gives value 0 and stack 1, and a negative value becomes 0.
        /// </summary>
        private static int ValueOf(string prefab, out int maxStack)
        {
            maxStack = 1;
            GameObject goods = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop drop = goods != null ? goods.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return 0;
            maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            return Mathf.Max(0, drop.m_itemData.m_shared.m_value);
        }

        /// <summary>
        /// Both overloads keep one rule: an empty key is open, otherwise the world's global key
        /// must be set, and with no zone system a keyed row stays locked.
        /// </summary>
        private static bool Unlocked(Offer offer)
        {
            if (String.IsNullOrEmpty(offer.Key)) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(offer.Key);
        }

        private static bool Unlocked(string key)
        {
            return String.IsNullOrEmpty(key) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
        }

        /// <summary>
        /// Biome of the village centre, cached by village key; without a world generator it falls
        /// back to Meadows and caches that as well.
        /// </summary>
        private static Heightmap.Biome LandOf(VillageLife.Place place)
        {
            string key = VillageErrands.KeyOf(place.Centre);
            Heightmap.Biome land;
            if (Lands.TryGetValue(key, out land)) return land;
            land = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(place.Centre) : Heightmap.Biome.Meadows;
            Lands[key] = land;
            return land;
        }

        /// <summary>
        /// Lists the specials a village serves at its level: the rows for its own biome, or the
        /// None rows when its biome is not one the table serves here.
        /// </summary>
        private static List<Special> SpecialsFor(VillageLife.Place place, int level)
        {
            List<Special> found = new List<Special>();
            // No village, growth turned off, or level 0 or below means no specials.
            if (place == null || !VillageLife.GrowthOn || level <= 0) return found;

            Heightmap.Biome land = LandOf(place);
            // The wild biomes count only while VillageBiomes is on; Meadows, Black Forest and
            // Plains count regardless. A Swamp village with VillageBiomes off is unclaimed, so it
            // gets Sausages from level 1 and TurnipStew from level 4.
            bool wild = VillageBiomes.On && (land == Heightmap.Biome.Swamp || land == Heightmap.Biome.Mountain
                || land == Heightmap.Biome.Mistlands || land == Heightmap.Biome.AshLands || land == Heightmap.Biome.DeepNorth);
            bool settled = land == Heightmap.Biome.Meadows || land == Heightmap.Biome.BlackForest || land == Heightmap.Biome.Plains;
            bool claimed = settled || wild;

            foreach (Special special in Specials)
            {
                bool mine = special.Biome == land && (wild || special.Biome == Heightmap.Biome.Meadows
                    || special.Biome == Heightmap.Biome.BlackForest || special.Biome == Heightmap.Biome.Plains);
                if (!mine && (claimed || special.Biome != Heightmap.Biome.None)) continue;
                if (special.MinLevel > level || !Unlocked(special.Key)) continue;
                // Rows whose prefab the scene does not know are skipped, so no offer names an item
                // the game cannot spawn.
                if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(special.Prefab) == null) continue;
                found.Add(special);
            }

            return found;
        }

        /// <summary>
        /// Special stock key: the village key, a slash and the prefab, which SpecialOf splits at
        /// the last slash.
        /// </summary>
        private static string SpecialKey(VillageLife.Place place, Special special)
        {
            return VillageErrands.KeyOf(place.Centre) + "/" + special.Prefab;
        }

        /// <summary>
        /// Returns the row with that prefab whatever its biome; every prefab appears once in the
        /// table, so this is the row that made the key.
        /// </summary>
        private static Special SpecialOf(string key)
        {
            int cut = key.LastIndexOf('/');
            if (cut < 0) return null;
            string prefab = key.Substring(cut + 1);
            foreach (Special special in Specials)
            {
                if (special.Prefab == prefab) return special;
            }
            return null;
        }

        /// <summary>
        /// The first look at a village's special creates its entry at Max, so a new village starts
        /// full and Restock tops up only entries that exist.
        /// </summary>
        private static int SpecialHave(string key, Special special)
        {
            int have;
            if (!SpecialStock.TryGetValue(key, out have))
            {
                have = special.Max;
                SpecialStock[key] = have;
            }
            return have;
        }

        /// <summary>
        /// Host only: takes up to want coins from the purse and saves; purse 300 and want 500
        /// returns 300 and leaves 0, and a non-positive want or a client gets 0.
        /// </summary>
        internal static int TakeFromPurse(int want)
        {
            if (want <= 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return 0;
            EnsureLoaded();
            int taken = Mathf.Clamp(want, 0, _purse);
            if (taken > 0)
            {
                _purse -= taken;
                Save();
            }
            return taken;
        }

        /// <summary>
        /// Counts one request against the peer's window and, for payouts, adds spend to the coins
        /// paid in it. It refuses past 120 requests or when payouts would pass the configured purse
        /// cap, and a refused request still counts.
        /// </summary>
        private static bool Allow(long uid, int spend)
        {
            Bucket bucket;
            // A new window starts on the peer's first request or once more than Window seconds
            // have passed since the window began, resetting both counts.
            if (!Buckets.TryGetValue(uid, out bucket) || Time.time - bucket.Start > Window)
            {
                bucket = new Bucket { Start = Time.time };
                Buckets[uid] = bucket;
            }

            bucket.Count++;
            if (bucket.Count > TradesPerWindow) return false;

            int cap = Mathf.Clamp(Village.Purse != null ? Village.Purse.Value : 0, 0, 100000);
            // Example: cap 1000 with 800 already paid this window refuses a 300 payout; a spend of
            // 0 is judged on the count alone.
            if (spend > 0 && bucket.Paid + spend > cap) return false;
            bucket.Paid += Mathf.Max(0, spend);
            return true;
        }

        /// <summary>
        /// True when a loaded trader is within TradeRange by full 3D distance, unlike the XZ
        /// distance TraderSpot uses, or failing that a trader ZDO is; an unknown position counts as
        /// far.
        /// </summary>
        private static bool NearTrader(long uid)
        {
            Vector3 at;
            if (!VillageLife.PositionOf(uid, out at)) return false;

            Traders.RemoveWhere(t => t == null);
            foreach (Trader trader in Traders)
            {
                if (Vector3.Distance(trader.transform.position, at) <= TradeRange) return true;
            }

            return TraderNear(at);
        }

        /// <summary>
        /// Searches world records around the point; a lookup that throws is logged and counts as
        /// not near.
        /// </summary>
        private static bool TraderNear(Vector3 where)
        {
            bool near = false;
            try
            {
                ServerFar.Around(where, TradeRange, Found);
                foreach (ZDO zdo in Found)
                {
                    if (zdo.GetPrefab() == TraderHash && Vector3.Distance(zdo.GetPosition(), where) <= TradeRange)
                    {
                        near = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village trade could not look for a village trader near the player in the world's records: " + ex.Message);
            }
            Found.Clear();
            return near;
        }

        private static int TierOf(long uid)
        {
            return Village.StandingTier(Village.Standing(Fame.KeyOf(uid)));
        }

        // -----------------------------------------------------------------------------------------------------------
        // Client side: ask, show, buy, sell
        // -----------------------------------------------------------------------------------------------------------
        internal static void Ask(Trader trader)
        {
            // Opens without the standing line.
            Ask(trader, false);
        }

        /// <summary>
        /// Clears the shown offers and asks the host for new ones; announce makes the standing line
        /// show once when the answer arrives.
        /// </summary>
        internal static void Ask(Trader trader, bool announce)
        {
            _open = trader;
            _announce = announce;
            Offers.Clear();
            // Ask(null) leaves no trader open and sends nothing, which is how a refresh ends once
            // the window is gone.
            if (trader == null || ZNet.instance == null) return;

            // On the host, the request handler runs directly with an empty package, and its answer
            // comes back through Deliver to OnStockResult.
            if (ZNet.instance.IsServer())
            {
                OnStockRequest(ZNet.GetUID(), new ZPackage());
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, StockRpc, new ZPackage());
        }

        internal static Trader Opened { get { return _open; } }

        /// <summary>
        /// Clearing _waiting makes a buy answer still in flight be ignored; an escrowed sale is
        /// kept, and its answer or ClientTick settles it.
        /// </summary>
        internal static void Closed()
        {
            _open = null;
            _waiting = 0;
            Offers.Clear();
        }

        /// <summary>
        /// Host answer to a stock request, written in the order OnStockResult reads: version,
        /// standing, purse, tier, level, kin, hostile, scaled, buy and sell factors, the
        /// trader-buys flag, clan, then a count and five fields per offer.
        /// </summary>
        private static void OnStockRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Stock requests share the trade rate bucket but pay nothing.
            if (!Allow(sender, 0)) { Warn(sender, "asked the village trader for its stock too often"); return; }

            ZPackage back = new ZPackage();
            back.Write(Wire);

            if (!Village.On)
            {
                // With the feature off the same layout goes out with neutral values and zero
                // offers, so the client reader needs no special case.
                back.Write(0); back.Write(0); back.Write(0); back.Write(0);
                back.Write(false); back.Write(false); back.Write(false);
                back.Write(1f); back.Write(1f); back.Write(false); back.Write(1);
                back.Write(0);
                Deliver(sender, StockResultRpc, back);
                return;
            }

            EnsureLoaded();

            int standing = Village.Standing(Fame.KeyOf(sender));
            int tier = Village.StandingTier(standing);

            Terms terms = TermsFor(sender);

            // A refused peer is reported at tier 0 with standing at most -50, which empties every
            // list below, and is told the reason.
            if (terms.Hostile)
            {
                tier = 0; // no buying and no selling
                standing = Mathf.Min(standing, -50);
                TellHostile(sender, terms);
            }

            bool scaled = Village.StandingPrices != null && Village.StandingPrices.Value;
            float buyK = scaled ? BuyScale[Mathf.Clamp(tier, 0, 4)] : 1f;
            float sellK = scaled ? SellScale[Mathf.Clamp(tier, 0, 4)] : 1f;

            back.Write(standing);
            back.Write(_purse);
            back.Write(tier);
            back.Write(terms.Level);
            back.Write(terms.Kin);
            back.Write(terms.Hostile);
            back.Write(scaled);
            // The factors sent combine tier and village terms for the client's figures; the host
            // recomputes every price itself on each trade.
            back.Write(buyK * terms.Buy);
            back.Write(sellK * terms.Sell);
            back.Write(Village.TraderBuys != null && Village.TraderBuys.Value);
            back.Write(terms.Clan);

            List<VillageTrade.Shown> offered = new List<VillageTrade.Shown>();

            // Specials come first, then the catalogue, then resale, and the client reads offers in
            // this order.
            if (tier > 0 && !terms.Hostile)
            {
                // SpecialsFor with no place returns none, so a peer away from any village sees
                // only the catalogue and resale.
                foreach (VillageTrade.Special special in SpecialsFor(terms.Place, terms.Level))
                {
                    int have = SpecialHave(SpecialKey(terms.Place, special), special);
                    if (have > 0)
                    {
                        offered.Add(new VillageTrade.Shown { Prefab = special.Prefab, Stack = special.Stack,
                            Price = Mathf.Max(1, Mathf.RoundToInt(special.Price * buyK * terms.Buy)), Quantity = have, Kind = KindSpecial });
                    }
                }
            }

            foreach (VillageTrade.Offer offer in Catalogue)
            {
                int have;
                Stock.TryGetValue(offer.Prefab, out have);
                int worth;
                // A catalogue row needs stock, its unlock key, the standing and village level it
                // asks for, and a tier above zero.
                if (have > 0 && Unlocked(offer) && standing >= offer.MinStanding && tier != 0
                    && offer.MinLevel <= terms.Level && ValueOf(offer.Prefab, out worth) >= 0)
                {
                    offered.Add(new VillageTrade.Shown { Prefab = offer.Prefab, Stack = offer.Stack, Price = PriceOf(offer, tier, terms), Quantity = have });
                }
            }

            if (tier > 0)
            {
                // Resale entries whose prefab has no known value price at 0 and are left out.
                foreach (KeyValuePair<string, int> unit in Resale)
                {
                    int price = ResalePrice(unit.Key, tier, terms);
                    if (unit.Value > 0 && price > 0)
                    {
                        offered.Add(new VillageTrade.Shown { Prefab = unit.Key, Stack = 1, Price = price, Quantity = unit.Value, Kind = KindResale });
                    }
                }
            }

            back.Write(offered.Count);
            foreach (VillageTrade.Shown shown in offered)
            {
                back.Write(shown.Prefab);
                back.Write(shown.Stack);
                back.Write(shown.Price);
                back.Write(shown.Quantity);
                back.Write(shown.Kind);
            }

            Deliver(sender, StockResultRpc, back);
        }

        /// <summary>
        /// Accepts only packages ConfigSync.FromServer allows with the current wire version, clamps
        /// each number to a range, and drops every offer on a read error.
        /// </summary>
        private static void OnStockResult(long sender, ZPackage pkg)
        {
            if (pkg == null || !ConfigSync.FromServer(sender)) return;

            Offers.Clear();
            try
            {
                // A version mismatch returns with Offers already empty and without redrawing the
                // shelf.
                if (pkg.ReadInt() != Wire) return;

                // Standing is clamped to -100..100, purse to PurseCap, tier to 0..4, level to
                // 0..5, and both factors to 0.1..5.
                _standing = Mathf.Clamp(pkg.ReadInt(), -100, 100);
                _seen = new Seen
                {
                    Standing = _standing,
                    Purse = Mathf.Clamp(pkg.ReadInt(), 0, PurseCap),
                    Tier = Mathf.Clamp(pkg.ReadInt(), 0, 4),
                    Level = Mathf.Clamp(pkg.ReadInt(), 0, 5),
                    Kin = pkg.ReadBool(),
                    Hostile = pkg.ReadBool(),
                    Scaled = pkg.ReadBool(),
                    Buy = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 5f),
                    Sell = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 5f),
                    Buys = pkg.ReadBool(),
                    Clan = pkg.ReadInt()
                };

                // At most 64 offers are read, and any further ones are left unread in the package.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 64);
                for (int i = 0; i < count; i++)
                {
                    Offers.Add(new VillageTrade.Shown
                    {
                        Prefab = pkg.ReadString(),
                        Stack = Mathf.Clamp(pkg.ReadInt(), 1, 1000),
                        Price = Mathf.Clamp(pkg.ReadInt(), 1, 1000000),
                        Quantity = Mathf.Clamp(pkg.ReadInt(), 0, 1000),
                        Kind = Mathf.Clamp(pkg.ReadInt(), 0, 2)
                    });
                }
            }
            catch (Exception)
            {
                Offers.Clear();
                return;
            }

            ShowOffers();

            Player player = Player.m_localPlayer;
            // The standing line shows once per announcing Ask, and only if a trader is still open
            // when the answer arrives.
            if (_announce && player != null && _open != null)
            {
                _announce = false;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("village_standing_line", Village.StandingWord(Village.StandingTier(_standing))), 0, null);
            }
        }

        /// <summary>
        /// Builds the trader's item list from Offers, putting each into a store tab; every offer is
        /// tallied for the tab counts, but only those on the current tab are listed.
        /// </summary>
        internal static void ShowOffers()
        {
            if (_open == null) return;

            List<Trader.TradeItem> items = new List<Trader.TradeItem>();
            VillageStore.ClearTally();
            foreach (VillageTrade.Shown shown in Offers)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(shown.Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Offers naming a prefab this client cannot find are dropped before the tally.
                if (drop == null) continue;

                int index = VillageStore.TabOf(drop, shown.Kind);
                VillageStore.Tally(index);
                if (!VillageStore.Shows(index)) continue;
                items.Add(Item(drop, shown.Stack, shown.Price));
            }

            List<Trader.TradeItem> sold = new List<Trader.TradeItem>();
            VillageStore.SellList(sold, _seen);
            // Tab 6 replaces the bought goods with what the player can sell, built from the last
            // Seen figures.
            if (VillageStore.Tab == 6) items = sold;
            _open.m_items = items;
            VillageStore.Refill();
        }

        /// <summary>
        /// Wraps a drop, stack and price as a game trade item with empty keys, no effects, and no
        /// custom name, icon or tooltip.
        /// </summary>
        internal static Trader.TradeItem Item(ItemDrop drop, int stack, int price)
        {
            return new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = stack,
                m_price = price,
                m_requiredGlobalKey = "",
                m_levelUpEffect = false,
                m_buyPlayerEffects = new EffectList(),
                m_icon = null,
                m_name = "",
                m_tooltip = "",
                m_buyKey = "",
                m_incrementKey = "",
                m_incrementAmount = 0
            };
        }

        /// <summary>
        /// Sends a buy for a listed prefab; the new id replaces _waiting, so only the answer to the
        /// latest buy is accepted, and the saga counter counts the request when it is sent.
        /// </summary>
        internal static void Buy(string prefab)
        {
            if (String.IsNullOrEmpty(prefab) || ZNet.instance == null) return;
            if (!CanPay(prefab)) return;

            // _request and _waiting both take the next id.
            _waiting = _request = _request + 1;
            ZPackage pkg = new ZPackage();
            pkg.Write(_waiting);
            pkg.Write(prefab);
            Send(BuyRpc, pkg, OnBuyRequest);
            if (SagaBook.On) SagaRecord.Add("trades", 1L);
        }

        // The host takes its stock when it answers, so a buy the bag cannot pay for or hold is not sent at all.
        private static bool CanPay(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // Uses the first offer with this prefab: enough coin for its price and room for one
            // capped stack; a prefab not in Offers passes, and the host decides.
            foreach (VillageTrade.Shown shown in Offers)
            {
                if (shown.Prefab != prefab) continue;
                Inventory inventory = player.GetInventory();
                if (inventory.CountItems(CoinName(), -1, true) < shown.Price)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("village_no_coin"), 0, null);
                    return false;
                }
                GameObject goods = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                ItemDrop drop = goods != null ? goods.GetComponent<ItemDrop>() : null;
                // Room is tested for the smaller of the offer's stack and the item's max stack,
                // the same amount OnBuyResult adds.
                if (drop != null && !inventory.CanAddItem(drop.m_itemData, Mathf.Min(shown.Stack, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize))))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("village_no_room"), 0, null);
                    return false;
                }
                return true;
            }
            return true;
        }

        // The goods go into escrow: taken out of the inventory here, so they cannot be sold twice, and given back
        // if the host turns the sale down or does not answer in time (ClientTick).
        internal static void Sell(string prefab, int stack)
        {
            Player player = Player.m_localPlayer;
            // A second sale while one is in escrow is ignored until the first is answered or times
            // out.
            if (String.IsNullOrEmpty(prefab) || ZNet.instance == null || player == null || _escrow != null) return;

            // The whole item VillageStore.Sellable returns leaves the bag, and its full stack is
            // offered.
            ItemDrop.ItemData item = VillageStore.Sellable(prefab, stack);
            if (item == null || item.m_stack <= 0) return;

            player.GetInventory().RemoveItem(item);
            _escrow = item;
            _escrowAt = Time.time;
            // The sale takes the next shared id but is tracked in _escrowId, apart from _waiting,
            // so a buy answer cannot settle a sale.
            _escrowId = _request = _request + 1;

            ZPackage pkg = new ZPackage();
            pkg.Write(_escrowId);
            pkg.Write(prefab);
            pkg.Write(item.m_stack);
            Send(SellRpc, pkg, OnSellRequest);
        }

        /// <summary>
        /// After EscrowWait seconds without an answer the goods go back and _escrowId is cleared,
        /// so Read then rejects a late answer.
        /// </summary>
        internal static void ClientTick()
        {
            if (_escrow == null || Time.time - _escrowAt < EscrowWait) return;

            ItemDrop.ItemData held = _escrow;
            _escrow = null;
            _escrowId = 0;
            GiveBack(held);
            Plugin.Log.LogInfo("A village sale got no answer from the server in " + Mathf.RoundToInt(EscrowWait) + " seconds, so the goods went back into the bag.");
        }

        /// <summary>
        /// Puts goods back in the bag, or drops them just in front of and above the player when the
        /// bag cannot take them; with no local player it returns at once.
        /// </summary>
        private static void GiveBack(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (item == null || item.m_stack <= 0 || player == null) return;

            try
            {
                if (!player.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Goods from a village sale could not be given back: " + ex.Message);
            }
        }

        /// <summary>
        /// On the host, the handler runs at once on a fresh package built from the same bytes, so
        /// reading starts at the beginning; a client routes it to the server peer.
        /// </summary>
        private static void Send(string rpc, ZPackage pkg, System.Action<long, ZPackage> here)
        {
            if (ZNet.instance.IsServer()) { here(ZNet.GetUID(), new ZPackage(pkg.GetArray())); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, pkg);
        }

        /// <summary>
        /// An answer for the host's own player goes by name to the local result handler on a fresh
        /// copy; other peers get a routed call.
        /// </summary>
        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            if (uid == ZNet.GetUID())
            {
                ZPackage local = new ZPackage(pkg.GetArray());
                if (rpc == StockResultRpc) OnStockResult(uid, local);
                else if (rpc == BuyResultRpc) OnBuyResult(uid, local);
                else if (rpc == SellResultRpc) OnSellResult(uid, local);
            }
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, pkg);
        }

        // -----------------------------------------------------------------------------------------------------------
        // Server: buying and selling, each distance-gated and rate-limited
        // -----------------------------------------------------------------------------------------------------------
        private static void OnBuyRequest(long sender, ZPackage pkg)
        {
            // Host side of a buy, checked in order: feature on, rate, distance, tier and terms,
            // then specials, catalogue and resale. The first match decides, and a sale takes one
            // unit, adds the price to the purse, saves and reports.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;

            int wanted;
            string prefab;
            // An unreadable package gets no answer, so the client's _waiting stays set until
            // Closed or a newer buy replaces it.
            try { wanted = pkg.ReadInt(); prefab = pkg.ReadString() ?? ""; } catch (Exception) { Warn(sender, "sent a village trade that could not be read"); return; }
            // Prefab names are cut to 64 characters before lookups and before being echoed back.
            if (prefab.Length > 64) prefab = prefab.Substring(0, 64);

            if (!Village.On) { SendBuy(sender, wanted, OffCode, prefab, 0, 0); return; }
            EnsureLoaded();

            // A rate refusal is itself counted in the bucket, and the client is told to slow down.
            if (!Allow(sender, 0)) { Warn(sender, "asked the village trader for too much at once"); SendBuy(sender, wanted, FastCode, prefab, 0, 0); return; }
            if (!NearTrader(sender)) { Warn(sender, "tried to trade without standing at a village trader"); SendBuy(sender, wanted, FarCode, prefab, 0, 0); return; }

            int standing = Village.Standing(Fame.KeyOf(sender));
            int tier = Village.StandingTier(standing);
            Terms terms = TermsFor(sender);

            // Tier 0 or any refusal bars the buy before any stock is touched.
            if (tier == 0 || terms.Hostile)
            {
                SendBuy(sender, wanted, BarredCode, prefab, 0, 0);
                return;
            }

            // Specials are tried first, and only the ones this peer's village serves at its level.
            foreach (VillageTrade.Special special in SpecialsFor(terms.Place, terms.Level))
            {
                if (special.Prefab != prefab) continue;
                string key = SpecialKey(terms.Place, special);
                int have = SpecialHave(key, special);
                if (have <= 0) { SendBuy(sender, wanted, EmptyCode, prefab, 0, 0); return; }

                float scaleSpecial = Village.StandingPrices != null && Village.StandingPrices.Value ? BuyScale[Mathf.Clamp(tier, 0, 4)] : 1f;
                // Same formula as the special price shown in OnStockRequest, so a buy costs what
                // the shelf showed unless standing or terms changed in between.
                int price = Mathf.Max(1, Mathf.RoundToInt(special.Price * scaleSpecial * terms.Buy));
                SpecialStock[key] = have - 1;
                // The coins paid go into the purse, capped at PurseCap.
                _purse = Mathf.Min(PurseCap, _purse + price);
                Save();
                Plugin.Log.LogInfo("Village trader sold the village's own " + special.Stack + "x" + special.Prefab + " to peer " + sender + " for " + price + " coin; " + (have - 1) + " left at " + key + ".");
                Helped(sender);
                SendBuy(sender, wanted, OkCode, special.Prefab, special.Stack, price);
                return;
            }

            VillageTrade.Offer item = Find(prefab);
            if (item != null)
            {
                // Locked rows answer LockedCode, low standing BarredCode, and empty stock
                // EmptyCode, checked in that order.
                if (!Unlocked(item) || item.MinLevel > terms.Level) { SendBuy(sender, wanted, LockedCode, prefab, 0, 0); return; }
                if (standing < item.MinStanding) { SendBuy(sender, wanted, BarredCode, prefab, 0, 0); return; }
                int stock;
                Stock.TryGetValue(item.Prefab, out stock);
                if (stock <= 0) { SendBuy(sender, wanted, EmptyCode, prefab, 0, 0); return; }
                int price = PriceOf(item, tier, terms);
                Stock[item.Prefab] = stock - 1;
                _purse = Mathf.Min(PurseCap, _purse + price);
                Save();
                Plugin.Log.LogInfo("Village trader sold " + item.Stack + "x" + item.Prefab + " to peer " + sender + " for " + price + " coin; " + (stock - 1) + " left in stock.");
                Helped(sender);
                SendBuy(sender, wanted, OkCode, item.Prefab, item.Stack, price);
                return;
            }

            // A traded-in piece, resold one at a time
            int count;
            // Anything not found above is looked up on the resale shelf; an unknown prefab ends
            // here with EmptyCode.
            Resale.TryGetValue(prefab, out count);
            int spent = ResalePrice(prefab, tier, terms);
            if (count <= 0 || spent <= 0) { SendBuy(sender, wanted, EmptyCode, prefab, 0, 0); return; }
            // Removing the last unit drops the key, so the stock answer lists only prefabs on
            // hand.
            if (count <= 1) Resale.Remove(prefab); else Resale[prefab] = count - 1;
            _purse = Mathf.Min(PurseCap, _purse + spent);
            Save();
            Plugin.Log.LogInfo("Village trader sold a traded-in " + prefab + " to peer " + sender + " for " + spent + " coin.");
            Helped(sender);
            SendBuy(sender, wanted, OkCode, prefab, 1, spent);
        }

        /// <summary>
        /// Exact ordinal match against catalogue prefabs; null when none matches.
        /// </summary>
        private static VillageTrade.Offer Find(string prefab)
        {
            foreach (VillageTrade.Offer offer in Catalogue)
            {
                if (String.Equals(offer.Prefab, prefab, StringComparison.Ordinal)) return offer;
            }

            return null;
        }

        /// <summary>
        /// Result layout: version, echoed request id, code, prefab, stack and price, which Read
        /// parses on the client.
        /// </summary>
        private static void SendBuy(long uid, int id, int code, string prefab, int stack, int price)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Wire);
            pkg.Write(id);
            pkg.Write(code);
            pkg.Write(prefab ?? "");
            pkg.Write(stack);
            pkg.Write(price);
            Deliver(uid, BuyResultRpc, pkg);
        }

        /// <summary>
        /// Host side of a sale, checked in order: feature, the trader-buys setting, distance, tier
        /// and terms, item value, purse, and rate. Only then are coins paid and the goods added to
        /// the resale shelf.
        /// </summary>
        private static void OnSellRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;

            int id;
            string prefab;
            int stacks;
            // An unreadable package gets no answer, so the client's escrow times out in ClientTick
            // and returns the goods.
            try { id = pkg.ReadInt(); prefab = pkg.ReadString() ?? ""; stacks = pkg.ReadInt(); } catch (Exception) { Warn(sender, "sent a village sale that could not be read"); return; }
            if (prefab.Length > 64) prefab = prefab.Substring(0, 64);

            if (!Village.On) { SendSell(sender, id, OffCode, prefab, 0, 0); return; }
            if (Village.TraderBuys == null || !Village.TraderBuys.Value) { SendSell(sender, id, NoBuyCode, prefab, 0, 0); return; }
            EnsureLoaded();
            if (!NearTrader(sender)) { Warn(sender, "tried to sell without standing at a village trader"); SendSell(sender, id, FarCode, prefab, 0, 0); return; }

            int tier = Village.StandingTier(Village.Standing(Fame.KeyOf(sender)));

            Terms terms = TermsFor(sender);

            if (tier == 0 || terms.Hostile) { SendSell(sender, id, BarredCode, prefab, 0, 0); return; }

            int value, maxStack;
            value = ValueOf(prefab, out maxStack);
            // Items with no value, and coins themselves, are refused as worthless.
            if (value <= 0 || String.Equals(prefab, CoinPrefab, StringComparison.Ordinal)) { SendSell(sender, id, WorthlessCode, prefab, 0, 0); return; }

            // The count is clamped to 1..max stack and echoed back, so the client returns whatever
            // the host did not take.
            stacks = Mathf.Clamp(stacks, 1, maxStack);
            float scale = Village.StandingPrices != null && Village.StandingPrices.Value ? SellScale[Mathf.Clamp(tier, 0, 4)] : 1f;
            // Example: value 20, five pieces, tier 3 (1.1) and sell term 1.1 pays 100 x 1.1 x 1.1
            // = 121 coins.
            int paid = Mathf.Max(1, Mathf.RoundToInt(value * stacks * scale * terms.Sell));
            // The purse is checked before Allow, so a sale refused for lack of coin neither counts
            // as a request nor uses the window's payout allowance.
            if (paid > _purse) { SendSell(sender, id, NoCoinCode, prefab, 0, 0); return; }
            if (!Allow(sender, paid)) { Warn(sender, "asked the village trader to pay out more than the purse allows in one window"); SendSell(sender, id, FastCode, prefab, 0, 0); return; }

            _purse -= paid;
            int held;
            Resale.TryGetValue(prefab, out held);
            // The shelf count stops at ResaleCap while the seller is still paid for every piece.
            Resale[prefab] = Mathf.Min(ResaleCap, held + stacks);
            Save();
            Plugin.Log.LogInfo("Village trader bought " + stacks + "x" + prefab + " from peer " + sender + " for " + paid + " coin; the purse holds " + _purse + ".");
            Helped(sender);
            SendSell(sender, id, OkCode, prefab, stacks, paid);
        }

        private static void SendSell(long uid, int id, int code, string prefab, int stack, int coins)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Wire);
            pkg.Write(id);
            pkg.Write(code);
            pkg.Write(prefab ?? "");
            pkg.Write(stack);
            pkg.Write(coins);
            Deliver(uid, SellResultRpc, pkg);
        }

        // -----------------------------------------------------------------------------------------------------------
        // Client: what the host answered
        // -----------------------------------------------------------------------------------------------------------
        private static void OnBuyResult(long sender, ZPackage pkg)
        {
            // The host has already taken its stock; the client checks coin and room again, adds
            // the goods, and only then removes the coins.
            int code;
            string prefab;
            int stack;
            int price;
            if (!Read(sender, pkg, false, out code, out prefab, out stack, out price)) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (code != OkCode)
            {
                player.Message(MessageHud.MessageType.Center, ReasonFor(code), 0, null);
                // After any answer the offers are asked for again, so quantities and the purse
                // follow the host's ledger.
                Ask(_open);
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory.CountItems(CoinName(), -1, true) < price)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("village_no_coin"), 0, null);
                Ask(_open);
                return;
            }

            GameObject goods = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop drop = goods != null ? goods.GetComponent<ItemDrop>() : null;
            // An unknown prefab ends here without taking coins or refreshing.
            if (drop == null) return;

            // The cheated result for the coins is passed on as the new item's cheated flag.
            bool cheated = inventory.ItemCheated(CoinName(), -1, true);
            // At most one max stack is added, so an offer whose Stack exceeds the item's max stack
            // gives the max.
            int take = Mathf.Min(stack, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
            if (inventory.AddItem(goods.name, take, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0L, "", cheated, false) == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("village_no_room"), 0, null);
                Ask(_open);
                return;
            }

            // Coins are removed only after the goods were added, so a full bag costs nothing.
            inventory.RemoveItem(CoinName(), price, -1, true);
            player.ShowPickupMessage(drop.m_itemData, take);
            // Tells the open trader that a purchase happened.
            if (_open != null) _open.OnBought(null);
            Ask(_open);
        }

        /// <summary>
        /// Takes the escrowed goods; a refusal returns them, while a success keeps the count the
        /// host accepted, returns the rest and adds the coins.
        /// </summary>
        private static void OnSellResult(long sender, ZPackage pkg)
        {
            int code;
            string prefab;
            int stack;
            int coins;
            if (!Read(sender, pkg, true, out code, out prefab, out stack, out coins)) return;

            ItemDrop.ItemData held = _escrow;
            _escrow = null;
            Player player = Player.m_localPlayer;

            if (player == null) return;

            if (code != OkCode)
            {
                GiveBack(held);
                player.Message(MessageHud.MessageType.Center, ReasonFor(code), 0, null);
                Ask(_open);
                return;
            }

            if (held == null) { Ask(_open); return; }

            // Example: 50 held and 30 accepted clones 20 back into the bag and keeps 30 as sold.
            int keep = Mathf.Clamp(stack, 0, held.m_stack);
            if (keep < held.m_stack)
            {
                ItemDrop.ItemData extra = held.Clone();
                extra.m_stack = held.m_stack - keep;
                held.m_stack = keep;
                GiveBack(extra);
            }

            Inventory inventory = player.GetInventory();
            // The coins are marked cheated when the sold item was, or when the bag reports the
            // item's name as cheated.
            bool cheated = held.m_cheated || inventory.ItemCheated(held.m_shared.m_name, -1, true);
            string worth = held.m_stack <= 1 ? held.m_shared.m_name : held.m_stack + "x" + held.m_shared.m_name;

            GameObject coin = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CoinPrefab) : null;
            ItemDrop drop = coin != null ? coin.GetComponent<ItemDrop>() : null;
            if (drop != null) inventory.AddItem(coin.name, coins, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0L, "", cheated, false);

            player.Message(MessageHud.MessageType.TopLeft, Loc.T("village_sold", worth, coins), 0, null);
            if (_open != null) _open.OnSold();
            Ask(_open);
        }

        /// <summary>
        /// Accepts a result only from the server with the current version and the pending id of its
        /// kind, then reads code, prefab, stack clamped to 0..1000, and amount to 0..1000000.
        /// </summary>
        private static bool Read(long sender, ZPackage pkg, bool sale, out int code, out string prefab, out int stack, out int amount)
        {
            // Defaults the outputs for the rejecting paths.
            code = OffCode; prefab = ""; stack = amount = 0;
            if (pkg == null || !ConfigSync.FromServer(sender)) return false;

            try
            {
                if (pkg.ReadInt() != Wire) return false;
                int id = pkg.ReadInt();
                if (sale)
                {
                    // Sales match _escrowId and buys match _waiting, so each kind settles only its
                    // own pending request.
                    if (id != _escrowId || _escrowId == 0) return false;
                    _escrowId = 0; // answered once; a duplicate is not an answer
                }
                else
                {
                    if (id != _waiting || _waiting == 0) return false;
                    _waiting = 0;
                }

                code = pkg.ReadInt();
                prefab = pkg.ReadString() ?? "";
                stack = Mathf.Clamp(pkg.ReadInt(), 0, 1000);
                amount = Mathf.Clamp(pkg.ReadInt(), 0, 1000000);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Name token of the coin item from its prefab, used to count and remove coins; a fixed
        /// token is used when the prefab or its data is missing.
        /// </summary>
        private static string CoinName()
        {
            GameObject coin = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CoinPrefab) : null;
            ItemDrop drop = coin != null ? coin.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return "$item_coins";
            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// UnknownCode shares the out-of-stock message, and OkCode, OffCode and any unlisted code
        /// show the off message.
        /// </summary>
        private static string ReasonFor(int code)
        {
            switch (code)
            {
                case FarCode: return Loc.T("village_too_far");
                case EmptyCode: return Loc.T("village_out_of_stock");
                case BarredCode: return Loc.T("village_barred");
                case LockedCode: return Loc.T("village_locked");
                case FastCode: return Loc.T("village_slow_down");
                case NoCoinCode: return Loc.T("village_trader_broke");
                case WorthlessCode: return Loc.T("village_worthless");
                case NoBuyCode: return Loc.T("village_no_buying");
                case UnknownCode: return Loc.T("village_out_of_stock");
                default: return Loc.T("village_off");
            }
        }

        private static void Warn(long uid, string what)
        {
            Plugin.Log.LogWarning("Village trade: peer " + uid + " " + what + ".");
        }

        // -----------------------------------------------------------------------------------------------------------
        // World files. One line each: kind, key, count
        // -----------------------------------------------------------------------------------------------------------
        private static void EnsureLoaded()
        {
            // Loads the ledger when a new world is seen; changing to another world's file first
            // clears stock, specials, resale and purse and resets restock timing, so the next
            // ServerTick restocks at once.
            World world = ZNet.World;
            if (world == null) return;

            if (world == _loadedFor && _path != null) return;

            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cysara-village-" + world.m_name + ".txt");
            _loadedFor = world;
            // A new World object with the same file path keeps the ledger already in memory.
            if (path == _path) return;

            _path = path;
            Stock.Clear();
            SpecialStock.Clear();
            Resale.Clear();
            _purse = 0;
            _started = false;
            _nextRestock = 0f;

            try
            {
                // No file leaves an empty ledger with _started false, so the first restock fills
                // everything to its maximum.
                if (!File.Exists(path)) return;

                foreach (string entry in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Lines are split on the bar: a purse line has two fields, and other kinds
                    // have kind, key and count; short lines, unparsed counts and unknown kinds are
                    // skipped.
                    string[] parts = entry.Split('|');
                    if (parts.Length < 2) continue;
                    int value;
                    if (parts[0] == "purse" && Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        _purse = Mathf.Clamp(value, 0, PurseCap);
                        // A purse line marks the ledger as started, so the next restock adds a
                        // refill rather than filling to the maximum.
                        _started = true;
                        continue;
                    }

                    int count;
                    if (parts.Length <= 2 || !Int32.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) continue;
                    // Stock and special counts are clamped to 0..100 and resale counts to
                    // ResaleCap.
                    if (parts[0] == "stock") Stock[parts[1]] = Mathf.Clamp(count, 0, 100);
                    else if (parts[0] == "resale") Resale[parts[1]] = Mathf.Clamp(count, 0, ResaleCap);
                    else if (parts[0] == "special") SpecialStock[parts[1]] = Mathf.Clamp(count, 0, 100);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The village trader could not read its ledger: " + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole ledger after each change, purse first, then stock, resale and special
        /// lines, as UTF-8 without a byte order mark; a failed write is logged and the in-memory
        /// ledger carries on.
        /// </summary>
        private static void Save()
        {
            // Nothing is written until EnsureLoaded has chosen a path for the current world.
            if (String.IsNullOrEmpty(_path)) return;

            try
            {
                List<string> lines = new List<string> { "purse|" + _purse.ToString(CultureInfo.InvariantCulture) };
                foreach (KeyValuePair<string, int> unit in Stock)
                {
                    lines.Add("stock|" + unit.Key + "|" + unit.Value.ToString(CultureInfo.InvariantCulture));
                }
                foreach (KeyValuePair<string, int> unit in Resale)
                {
                    lines.Add("resale|" + unit.Key + "|" + unit.Value.ToString(CultureInfo.InvariantCulture));
                }
                foreach (KeyValuePair<string, int> unit in SpecialStock)
                {
                    lines.Add("special|" + unit.Key + "|" + unit.Value.ToString(CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The village trader could not save its ledger: " + ex.Message);
            }
        }
    }
}
