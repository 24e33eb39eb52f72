/*
 * Runs a server-side territory war over village places. Each dawn it fades influence and helper
 * credit, queues threatened villages for a seeded strength roll, and queues each active side to
 * plan one new push; ServerTick then works through those queues one item per five-second pass.
 * Players feed the contest through presence, fights, errands, trades, kills and paid tribute, and
 * each of these goes through Add into a place's per-side influence and a capped list of named
 * helpers. Outcomes flow through Resolve, Taken and Seats, which move ownership, re-pick a side's
 * seat, save and message players. The war's fields ride in each place's saved line through
 * WriteWar and ReadWar, and a per-place block is appended to list replies by WriteList and read
 * back on the client by ReadList, which feeds the banner and news text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The territory war between the factions: which side holds each village and where its seat is,
    /// the pushes each side plans and the strength roll that settles them, the influence the folk win
    /// for a side at a place, and the tribute paid at a banner.
    /// </summary>
    internal static class FactionWar
    {
        /// <summary>
        /// Name of the routed call a client sends to ask for tribute. RegisterRpcs binds it to
        /// OnTribute, and AskTribute invokes it on the server peer.
        /// </summary>
        internal const string TributeRpc = "CysaRa_VillageTribute";
        /// <summary>
        /// Name of the reply call. The server sends it through Answer, and OnTributeResult drops
        /// any reply for which ConfigSync.FromServer is false.
        /// </summary>
        internal const string TributeResultRpc = "CysaRa_VillageTributeResult";

        /// <summary>
        /// Threatened places waiting for the strength roll. Dawn fills it and ServerTick takes one
        /// per pass. A new dawn waits until both this queue and Planning are empty, so one day's
        /// work is never overwritten by the next.
        /// </summary>
        private static readonly Queue<VillageLife.Place> Resolving =
            new Queue<VillageLife.Place>();

        /// <summary>
        /// Side numbers from 1 to 5 waiting to plan a push. Dawn enqueues each active side, and
        /// ServerTick runs Plan for one side per pass once Resolving is empty.
        /// </summary>
        private static readonly Queue<int> Planning = new Queue<int>();

        /// <summary>
        /// Guard character ids per place key, filled by Factions.Garrison when a village turns.
        /// Only this class touches them and nothing here saves them, so Reset loses them.
        /// </summary>
        private static readonly Dictionary<string, List<ZDOID>> Guards =
            new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);

        /// <summary>
        /// Server time of each sender's last tribute request, used for the two-second wait in
        /// OnTribute. Entries stay until Reset.
        /// </summary>
        private static readonly Dictionary<long, float> TributeAsked = new Dictionary<long, float>();

        /// <summary>
        /// Trade credit given today for each "trader@placekey" pair. Traded clears it whenever the
        /// day number changes, so TradeCap applies per trader, per place, per day.
        /// </summary>
        private static readonly Dictionary<string, float> TradeToday =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Client-side map from a rounded "x,z" centre to the faction whose seat stands there.
        /// Every ReadList rebuilds it, and SeatName looks things up in it.
        /// </summary>
        private static readonly Dictionary<string, int> SeatsHeard =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Count of online players sworn to each side, indexed by side number. Presence rebuilds it
        /// once a minute, and OnlineFor and Report read it between rebuilds.
        /// </summary>
        private static readonly int[] Online = new int[6];

        /// <summary>
        /// Day number that TradeToday belongs to. The value -1 matches no day, so the first trade
        /// always starts a fresh table.
        /// </summary>
        private static int _tradeDay = -1;
        /// <summary>
        /// Client time of the last tribute request. Starting at -100 lets the first request pass
        /// the five-second throttle. It goes back to -100 when a reply arrives or when the request
        /// cannot be sent.
        /// </summary>
        private static float _tributeAt = -100f;
        /// <summary>
        /// Version tag written ahead of the war block in a list reply. ReadList gives up when the
        /// tag it reads differs, so writer and reader must change it together.
        /// </summary>
        private const int ListWire = 2;
        /// <summary>
        /// Coins asked per tribute. The client checks for them before asking, and removes them from
        /// the inventory when the server's paid reply names this amount.
        /// </summary>
        internal const int TributeCoins = 50;
        /// <summary>
        /// Seconds between Presence runs. Plan also uses this 60 as the weight of one point of
        /// defence against distance.
        /// </summary>
        private const float PresenceEvery = 60f;
        private const float WorkEvery = 5f;
        private const float TurnEvery = 10f;
        /// <summary>
        /// Range around a village centre used for three things: counting a player as present,
        /// holding a fresh push over for a live fight at dawn, and crediting kills.
        /// </summary>
        private const float NearReach = 150f;
        /// <summary>
        /// Largest distance from a side's nearest own village to a target it may push at.
        /// AttackBaseOf also uses it as the radius for counting supporting villages.
        /// </summary>
        private const float FrontReach = 1500f;
        /// <summary>
        /// A player must be this close before a wolf village turns at night. Coastal also probes
        /// the ground at one and at two times this distance.
        /// </summary>
        private const float GuardReach = 70f;
        private const float BannerReach = 20f;
        /// <summary>
        /// Limit on named helpers per place. ReadWar keeps it when reading the saved line, and Add
        /// keeps it by dropping the weakest helper.
        /// </summary>
        private const int MostHelpers = 8;
        /// <summary>
        /// Each dealing adds 0.1 toward this cap, so about ten dealings per trader, place and day
        /// reach it.
        /// </summary>
        private const float TradeCap = 1f;
        /// <summary>
        /// Next Time.time at which ServerTick may run Presence, the queued work and Turn,
        /// respectively. Zero lets each one run on the first tick.
        /// </summary>
        private static float _nextPresence;
        private static float _nextWork;
        private static float _nextTurn;
        /// <summary>
        /// Index of the village Turn visited last. It is advanced before use and wrapped with a
        /// modulo, so the walk over VillageLife.List goes round-robin and stays in range if the
        /// list shrinks.
        /// </summary>
        private static int _turnIndex;
        /// <summary>
        /// Switch for the war, read through Enabled.Value; null counts as off. On also needs the
        /// village and faction systems on.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Switch for the night turning of wolf-held villages. TurnOn does not need the war itself
        /// to be on.
        /// </summary>
        internal static Synced<bool> Turning;

        /// <summary>Is the war between the factions on.</summary>
        internal static bool On => Enabled != null && Enabled.Value && Village.On && Factions.On;

        /// <summary>Is the running part of it on: the war together with the sieges.</summary>
        internal static bool LiveOn => On && Sieges.On;

        /// <summary>Do wolf-held villages turn their folk into guards at night.</summary>
        internal static bool TurnOn => Turning != null && Turning.Value &&
                                       FactionBook.MoreOn && Village.On;

        /// <summary>Drops the world's rolls, banners, guards and trade caps.</summary>
        internal static void Reset()
        {
            // The places' own war fields are left alone here. The timers go back to zero, so every
            // periodic task runs on the next tick.
            Resolving.Clear();
            Planning.Clear();
            Guards.Clear();
            TributeAsked.Clear();
            TradeToday.Clear();
            SeatsHeard.Clear();
            Array.Clear(Online, 0, Online.Length);
            _nextPresence = 0f;
            _nextWork = 0f;
            _nextTurn = 0f;
            _turnIndex = 0;
            _tradeDay = -1;
            _tributeAt = -100f;
        }

        /// <summary>
        /// Binds both tribute calls on the router. On the host the same handlers are also called
        /// directly, without the router.
        /// </summary>
        internal static void RegisterRpcs(ZRoutedRpc router)
        {
            router.Register<ZPackage>(TributeRpc, OnTribute);
            router.Register<ZPackage>(TributeResultRpc, OnTributeResult);
        }

        // ------------------------------------------------------------------ the places

        private static string Number(float value)
        {
            // Invariant culture keeps '.' as the decimal mark, so saved numbers read back under
            // any locale. "0.###" rounds to three places: 1.23456 gives "1.235" and 3 gives "3".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Names and ids written to the log keep their characters out of its layout.</summary>
        private static string Clean(string text)
        {
            // A null or empty name becomes "", so WriteWar always writes something between its
            // separators.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            StringBuilder clean = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // These five characters are the separators of the saved line and its layout.
                // Dropping them keeps a name from splitting fields: "A|B;C" becomes "ABC".
                if (ch != '|' && ch != ';' && ch != '~' && ch != '\n' && ch != '\r')
                {
                    clean.Append(ch);
                }
            }
            return clean.ToString();
        }

        /// <summary>The war's part of a place's line in the folk file.</summary>
        internal static string WriteWar(VillageLife.Place place)
        {
            // Writes eight fields, each led by '|': threat side, threat day, per-side influence
            // joined by ';', tribute, tribute end day, helpers, coast flag and attack base.
            // ReadWar expects them at f[10] to f[17], so the part of the line before them must
            // hold ten fields.
            StringBuilder text = new StringBuilder();
            text.Append('|').Append(place.ThreatBy.ToString(CultureInfo.InvariantCulture));
            text.Append('|').Append(place.ThreatDay.ToString(CultureInfo.InvariantCulture));
            text.Append('|');
            for (int side = 0; side < place.Influence.Length; side++)
            {
                if (side > 0) text.Append(';');
                text.Append(Number(place.Influence[side]));
            }
            text.Append('|').Append(Number(place.Tribute));
            text.Append('|').Append(place.TributeUntil.ToString(CultureInfo.InvariantCulture));
            text.Append('|');
            // Each helper is written as key~name~side~points, and helpers are joined by ';'. Key
            // and name are cleaned so that neither separator can appear inside them.
            for (int i = 0; i < place.Helpers.Count; i++)
            {
                VillageLife.Helper helper = place.Helpers[i];
                if (i > 0) text.Append(';');
                text.Append(Clean(helper.Key)).Append('~');
                text.Append(Clean(helper.Name)).Append('~');
                text.Append(helper.Side.ToString(CultureInfo.InvariantCulture)).Append('~');
                text.Append(Number(helper.Points));
            }
            text.Append('|').Append(place.Coast.ToString(CultureInfo.InvariantCulture));
            text.Append('|').Append(Number(place.AttackBase));
            return text.ToString();
        }

        /// <summary>Reads what <see cref="WriteWar"/> wrote; a short line leaves the place as it is.</summary>
        internal static void ReadWar(VillageLife.Place place, string[] f)
        {
            // A line shorter than eighteen fields carries no war block, and the place keeps its
            // current values.
            if (f.Length < 18)
            {
                return;
            }
            // A failed TryParse writes 0 into the field, so a garbled number clears that value
            // instead of keeping the old one.
            int.TryParse(f[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.ThreatBy);
            int.TryParse(f[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.ThreatDay);
            string[] names = f[12].Split(';');
            // Influence entries past the side count are ignored, and missing entries keep their
            // values. Each entry is clamped to 0..12, the same ceiling Add keeps.
            for (int i = 0; i < names.Length && i < place.Influence.Length; i++)
            {
                float.TryParse(names[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out place.Influence[i]);
                place.Influence[i] = Mathf.Clamp(place.Influence[i], 0f, 12f);
            }
            float.TryParse(f[13], NumberStyles.Float, CultureInfo.InvariantCulture, out place.Tribute);
            int.TryParse(f[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.TributeUntil);
            // Helpers are rebuilt from the line. Entries with an empty key or an unreadable side
            // or points are skipped, and once MostHelpers entries are in, the rest are dropped in
            // saved order. An empty field splits to one empty part, which gives no helpers.
            place.Helpers.Clear();
            foreach (string part in f[15].Split(';'))
            {
                string[] field = part.Split('~');
                if (field.Length >= 4 && !string.IsNullOrEmpty(field[0]) &&
                    int.TryParse(field[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int side) &&
                    float.TryParse(field[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float points))
                {
                    if (place.Helpers.Count < MostHelpers)
                    {
                        place.Helpers.Add(new VillageLife.Helper
                        { Key = field[0], Name = field[1], Side = side, Points = points });
                    }
                }
            }
            // A failed parse leaves Coast at 0, which Coastal takes as already probed and inland.
            int.TryParse(f[16], NumberStyles.Integer, CultureInfo.InvariantCulture, out place.Coast);
            float.TryParse(f[17], NumberStyles.Float, CultureInfo.InvariantCulture, out place.AttackBase);
            // A saved threat from a side that FactionBook no longer finds valid is cleared to 0.
            if (!FactionBook.Valid(place.ThreatBy))
            {
                place.ThreatBy = 0;
            }
        }

        // -------------------------------------------------------------------- defenders

        /// <summary>Is this village the seat of the faction it belongs to.</summary>
        internal static bool IsCapital(VillageLife.Place place)
        {
            // A null place, or a war that is off, never counts as a seat.
            if (place == null || !On)
            {
                return false;
            }
            // The place is a seat only when the village found by key from its holder's Capitals
            // entry is this very object.
            int owner = VillageLife.ClanOf(place);
            return FactionBook.Valid(owner) &&
                   ReferenceEquals(VillageLife.ByKeyOf(VillageLife.Capitals[owner]), place);
        }

        /// <summary>
        /// Uses 0 when no world is loaded, so seat scores and roll seeds still get an input.
        /// </summary>
        private static int World()
        {
            return ZNet.World == null ? 0 : ZNet.World.m_seed;
        }

        /// <summary>Does the village lie within twice GuardReach of salt water, probed by the ground.</summary>
        internal static bool Coastal(VillageLife.Place place)
        {
            // Coast caches the probe: a negative value means unknown, 0 means inland and 1 means
            // coastal. Once a place is probed, its ground is never read again.
            if (place.Coast >= 0)
            {
                return place.Coast == 1;
            }
            WorldGenerator world = WorldGenerator.instance;
            // Returns false without caching while the world generator or the zone system is
            // missing.
            if (world == null || ZoneSystem.instance == null)
            {
                return false; // Not settled yet: asked again once the ground is there to read.
            }
            float sea = ZoneSystem.instance.m_waterLevel;
            // Coast is set to 0 before probing, so a probe that finds no water is still
            // remembered.
            place.Coast = 0;
            // Probes two rings of twelve points at 30° steps, the first at 70 and the second at
            // 140. The second ring is skipped once the first finds water. A point counts as sea
            // when the ground there lies more than one unit below the water level.
            for (int ring = 1; ring <= 2 && place.Coast == 0; ring++)
            {
                float reach = GuardReach * ring;
                for (int bearing = 0; bearing < 12; bearing++)
                {
                    float angle = bearing * 30f * Mathf.Deg2Rad;
                    if (world.GetHeight(place.Centre.x + Mathf.Sin(angle) * reach,
                        place.Centre.z + Mathf.Cos(angle) * reach) < sea - 1f)
                    {
                        place.Coast = 1;
                        break;
                    }
                }
            }
            return place.Coast == 1;
        }

        /// <summary>The starting holders of the new places, and the first seat of any side.</summary>
        internal static bool Claim()
        {
            // Runs when either the extra factions or the war is on. The starting-holder part needs
            // only FactionBook.MoreOn; the seat part needs On.
            if (!FactionBook.MoreOn && !On)
            {
                return false;
            }
            bool any = false;
            if (FactionBook.MoreOn)
            {
                foreach (VillageLife.Place place in VillageLife.List)
                {
                    // Only unheld places that are not the start village get a starting holder.
                    if (place.Clan == 0 && !place.Start)
                    {
                        // FirstHolder may probe the coast and write Coast. That is a change worth
                        // saving even when no holder is chosen, so Coast is compared before and
                        // after the call.
                        int coast = place.Coast;
                        int holder = FirstHolder(place);
                        if (coast != place.Coast)
                        {
                            any = true;
                        }
                        if (holder != 0)
                        {
                            place.Clan = holder;
                            place.LastDay = VillageLife.Today();
                            any = true;
                            Plugin.Log.LogInfo("The village at " +
                                Mathf.RoundToInt(place.Centre.x) + ", " +
                                Mathf.RoundToInt(place.Centre.z) + " is held by " +
                                FactionBook.Name(holder) + " from the start.");
                        }
                    }
                }
            }
            // Seats reports its own change, so the caller can save even when only a seat moved.
            if (On && Seats())
            {
                any = true;
            }
            return any;
        }

        /// <summary>What a village begins held by, from its own spot; rare, never the start.</summary>
        private static int FirstHolder(VillageLife.Place place)
        {
            // Places that VillageBiomes holds get their holder from there, before any roll.
            if (VillageBiomes.Holds(place))
            {
                return VillageBiomes.NewHolder(place);
            }
            int x = Mathf.RoundToInt(place.Centre.x);
            int z = Mathf.RoundToInt(place.Centre.z);
            // The roll runs 0..99, from VillageLore.Seed of the rounded centre mixed with 303.
            // Below 12 gives side 3; 12 to 21 gives side 5; 22 to 39 gives side 4, but only at a
            // coastal place; anything else leaves the place unheld. Example: a roll of 30 gives 4
            // at the coast and 0 inland.
            int roll = (int)(FactionWarMath.Mix(VillageLore.Seed(x, z), 303u) % 100u);
            if (roll < 12)
            {
                return 3;
            }
            if (roll < 22)
            {
                return 5;
            }
            // Coastal runs only when the roll is below 40, so most places are not probed here.
            if (roll < 40 && Coastal(place))
            {
                return 4;
            }
            return 0;
        }

        /// <summary>Names the best village a side's seat stands at, dropped or unnamed.</summary>
        private static bool Seats()
        {
            bool changed = false;
            int world = World();
            // Sides are numbered 1 to 5. For an inactive side, whatever Capitals holds is left as
            // it is.
            for (int faction = 1; faction < 6; faction++)
            {
                string seated = VillageLife.Capitals[faction];
                VillageLife.Place house = VillageLife.ByKeyOf(seated);
                if (!FactionBook.Active(faction))
                {
                    continue;
                }
                // A seat stands while its village is still held by the same side and not sunk.
                // Only otherwise is a new seat picked.
                if (house != null && VillageLife.ClanOf(house) == faction &&
                    !VillageSite.Sunk(house.Centre))
                {
                    continue;
                }
                // When the side has no live village left, best is null and the side's seat is
                // cleared to null.
                VillageLife.Place best = BestSeat(faction, world, null);
                string name = best == null ? null : VillageLife.KeyFor(best);
                // Keys are compared, so picking the same village again does not count as a change.
                if (name != seated)
                {
                    VillageLife.Capitals[faction] = name;
                    changed = true;
                    if (best != null)
                    {
                        Plugin.Log.LogInfo("The seat of the " + FactionBook.Name(faction) +
                            " is the village at " + Mathf.RoundToInt(best.Centre.x) + ", " +
                            Mathf.RoundToInt(best.Centre.z) + ", named " + FactionWarMath.Seats[faction] + ".");
                    }
                }
            }
            return changed;
        }

        /// <summary>The highest-standing live village <paramref name="faction"/> holds, place by place.</summary>
        private static VillageLife.Place BestSeat(int faction, int world, VillageLife.Place skip)
        {
            // The first eligible place is taken without comparing. After that,
            // FactionWarMath.BetterSeat decides from rank, level and score, so these starting
            // values are never compared.
            VillageLife.Place best = null;
            int bestService = -1;
            int bestLevel = -1;
            uint bestScore = uint.MaxValue;
            foreach (VillageLife.Place place in VillageLife.List)
            {
                // Passing skip leaves out one place; Taken uses it for the village just lost.
                // Start villages, villages of other holders and sunk villages never become seats.
                if (ReferenceEquals(place, skip) || place.Start ||
                    VillageLife.ClanOf(place) != faction || VillageSite.Sunk(place.Centre))
                {
                    continue;
                }
                int service = VillageTiers.SeatRank(place);
                int level = VillageLife.LevelOf(place);
                // The score depends only on the world seed, the side and the rounded centre.
                uint score = FactionWarMath.SeatScore(world, faction,
                    Mathf.RoundToInt(place.Centre.x), Mathf.RoundToInt(place.Centre.z));
                if (best == null || FactionWarMath.BetterSeat(service, level, score, bestService, bestLevel, bestScore))
                {
                    best = place;
                    bestService = service;
                    bestLevel = level;
                    bestScore = score;
                }
            }
            return best;
        }

        // -------------------------------------------------------------------- the roll

        /// <summary>The war's server work: night guards, presence, the dawn, and one roll or plan each pass.</summary>
        internal static void ServerTick()
        {
            // Only the server runs the war; clients return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Night turning runs every ten seconds under its own switch. It sits before the On
            // check, so it works even with the war off.
            if (TurnOn && Time.time >= _nextTurn)
            {
                _nextTurn = Time.time + TurnEvery;
                Turn();
            }
            if (!On)
            {
                return;
            }
            if (Time.time >= _nextPresence)
            {
                _nextPresence = Time.time + PresenceEvery;
                Presence();
            }
            // The queued work runs at most once every five seconds, and each pass does one thing
            // only: a dawn, one roll, or one plan.
            if (Time.time < _nextWork)
            {
                return;
            }
            _nextWork = Time.time + WorkEvery;
            int today = VillageLife.Today();
            bool turned = VillageLife.WarDay != today;
            // A new day starts only after yesterday's queues are empty. Example: three threatened
            // villages and five active sides take one dawn pass, three rolls and five plans, which
            // is nine passes, about 45 seconds.
            if (turned && Resolving.Count == 0 && Planning.Count == 0)
            {
                Dawn(today);
                return;
            }
            // Rolls run before plans, so no side picks a target while the day's rolls are still
            // pending.
            if (Resolving.Count > 0)
            {
                Resolve(Resolving.Dequeue(), today);
                return;
            }
            if (Planning.Count > 0)
            {
                Plan(Planning.Dequeue(), today);
            }
        }

        /// <summary>The dawn's upkeep, and the queues that spread the day's pushes out.</summary>
        private static void Dawn(int today)
        {
            // Counts the days since the last dawn: at least 1, at most 30, and 1 on the first dawn
            // ever. Example: last dawn on day 10 and today day 14 gives 4; a server left for 40
            // days fades by 30. WarDay is set at once, so the next pass does not count the day
            // again.
            int elapsed = VillageLife.WarDay < 0 ? 1 : Mathf.Clamp(today - VillageLife.WarDay, 1, 30);
            VillageLife.WarDay = today;
            // Fetched once for every presence check in the loop. If it is null, no push is held
            // back for a live fight.
            List<ZDO> all = ZNet.instance.GetAllCharacterZDOS();
            foreach (VillageLife.Place place in VillageLife.List)
            {
                // Influence and helper points fade by the days passed. A helper whose points reach
                // zero leaves the list, which is walked backwards so that removals skip nothing.
                for (int side = 0; side < place.Influence.Length; side++)
                {
                    place.Influence[side] = FactionWarMath.Fade(place.Influence[side], elapsed);
                }
                for (int i = place.Helpers.Count - 1; i >= 0; i--)
                {
                    place.Helpers[i].Points = FactionWarMath.Fade(place.Helpers[i].Points, elapsed);
                    if (place.Helpers[i].Points <= 0f)
                    {
                        place.Helpers.RemoveAt(i);
                    }
                }
                // TributeUntil is the last day the tribute counts; after it, the tribute drops to
                // zero.
                if (place.TributeUntil < today)
                {
                    place.Tribute = 0f;
                }
                if (!FactionBook.Valid(place.ThreatBy))
                {
                    continue;
                }
                int holder = VillageLife.ClanOf(place);
                // A push is dropped instead of rolled when its side is no longer active, is no
                // longer at war with the holder, or aims at the start village.
                if (!FactionBook.Active(place.ThreatBy) ||
                    !FactionBook.AtWar(place.ThreatBy, holder) || place.Start)
                {
                    place.ThreatBy = 0;
                    continue;
                }
                // A fresh push, posted today or yesterday, is left standing for a live fight when
                // sieges are on and a player is within 150. Example: a push posted on day 10 and
                // held over at the dawn of day 11 is rolled at day 12, whoever is near.
                if (all != null && VillageLife.AnyoneNear(all, place.Centre, NearReach) &&
                    LiveOn && today - place.ThreatDay < 2)
                {
                    continue; // The push is fought by the party that reaches it, while it is fresh.
                }
                Resolving.Enqueue(place);
            }
            // Every active side gets one planning turn each dawn, in side order.
            for (int side = 1; side < 6; side++)
            {
                if (FactionBook.Active(side))
                {
                    Planning.Enqueue(side);
                }
            }
            // Saves the faded values and cleared threats before the queues start.
            VillageLife.Save();
            Plugin.Log.LogInfo("Day " + today + " of the territory war: " +
                Resolving.Count + " threatened village(s) to settle by the strength roll and " +
                Planning.Count + " side(s) to plan their next push, one each pass.");
        }

        // ----------------------------------------------------------------- the reckoning

        private static float OnlineFor(int faction)
        {
            // Each online sworn player adds 0.5, capped at 2: three players give 1.5, five give 2.
            // A side that is not valid gets 0.
            return !FactionBook.Valid(faction) ? 0f
                : Mathf.Min(Online[faction] * 0.5f, 2f);
        }

        /// <summary>
        /// Defence is built from the holder's influence plus its online bonus, the defenders
        /// VillageTiers counts for 2 + level, walls wanted or built, tribute and seat status, all
        /// fed to FactionWarMath.Defence; VillageTiers' own defence is then added. A holder that is
        /// not a valid side brings no influence.
        /// </summary>
        internal static float DefenceOf(VillageLife.Place place)
        {
            int holder = VillageLife.ClanOf(place);
            int level = VillageLife.LevelOf(place);
            float sames = (FactionBook.Valid(holder) ? place.Influence[holder] : 0f) + OnlineFor(holder);
            int helpers = VillageTiers.Count(place, 2 + level);
            return FactionWarMath.Defence(holder, level,
                       VillageLooks.WallsWanted(place) || VillageTiers.Walled(place),
                       helpers, place.Tribute, sames, IsCapital(place)) +
                   VillageTiers.Defence(place);
        }

        /// <summary>
        /// Attack is the base fixed when the push was posted, plus the attacker's influence and
        /// online bonus, with that sum capped at 12. Example: base 4, influence 11 and online 2
        /// give 4 + 12 = 16. It is 0 when no valid side threatens.
        /// </summary>
        internal static float AttackOf(VillageLife.Place place)
        {
            int attacker = place.ThreatBy;
            return !FactionBook.Valid(attacker) ? 0f
                : place.AttackBase +
                  Mathf.Min(place.Influence[attacker] + OnlineFor(attacker), 12f);
        }

        /// <summary>
        /// The base of a push comes from how many of the attacker's other villages lie within
        /// FrontReach of the target and the highest level among them, both fed to
        /// FactionWarMath.Attack. Plan and the threat command compute it once and store it in
        /// AttackBase.
        /// </summary>
        private static float AttackBaseOf(VillageLife.Place target, int attacker)
        {
            int friends = 0;
            int best = 0;
            foreach (VillageLife.Place other in VillageLife.List)
            {
                if (ReferenceEquals(other, target) || VillageLife.ClanOf(other) != attacker ||
                    Utils.DistanceXZ(other.Centre, target.Centre) > FrontReach)
                {
                    continue;
                }
                friends++;
                best = Mathf.Max(best, VillageLife.LevelOf(other));
            }
            return FactionWarMath.Attack(attacker, best, friends, 0f, true);
        }

        /// <summary>
        /// Settles one push by the seeded roll. If the attacker is not valid, is no longer at war,
        /// or a siege is on, it returns with the threat still set, so a later dawn queues it again.
        /// </summary>
        private static void Resolve(VillageLife.Place place, int today)
        {
            int attacker = place.ThreatBy;
            int holder = VillageLife.ClanOf(place);
            if (!FactionBook.Valid(attacker) || !FactionBook.AtWar(attacker, holder) ||
                SettlementSiege.Busy(place))
            {
                return;
            }
            float attack = AttackOf(place);
            float defence = DefenceOf(place);
            bool capital = IsCapital(place);
            // The seed comes from the world seed, the day and the rounded centre, so the same
            // place on the same day with the same attack and defence gets the same outcome.
            uint seed = FactionWarMath.Seed(World(), today,
                Mathf.RoundToInt(place.Centre.x), Mathf.RoundToInt(place.Centre.z));
            bool won = FactionWarMath.AttackerWins(attack, defence, capital, seed);
            // The threat is cleared and the day noted before the outcome is applied, whichever way
            // it goes.
            place.ThreatBy = 0;
            place.ThreatDay = today;
            Plugin.Log.LogInfo("The " + FactionBook.Name(attacker) + " pressed the village at " +
                Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) +
                " with nobody there to see it: attack " + attack.ToString("0.0", CultureInfo.InvariantCulture) +
                " against defence " + defence.ToString("0.0", CultureInfo.InvariantCulture) +
                (capital ? " at a seat" : "") + ", odds " +
                FactionWarMath.Odds(attack, defence, capital).ToString("0.00", CultureInfo.InvariantCulture) +
                ". " + (won ? "The attackers won." : "The village held."));
            // On a hold the village gets 0.5 through AddPoints, and the message names up to four
            // of the holder's helpers.
            if (!won)
            {
                Held(place, attacker);
                VillageLife.AddPoints(place, 0.5f);
                string they = Credits(place, holder);
                Tell(place, holder, Credited("village_war_held", they),
                    Named(place), "%" + attacker, they);
                VillageLife.Save();
                return;
            }
            // A win first costs levels, if growth is on and the village has any. Only a level-0
            // village, or any village with growth off, changes hands.
            int level = VillageLife.LevelOf(place);
            if (VillageLife.GrowthOn && level > 0)
            {
                // Setback returns the number of levels lost, which goes into the message.
                int levels = VillageLife.Setback(place);
                Tell(place, holder, "village_war_pushed", Named(place), "%" + attacker,
                    levels.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Taken(place, holder, attacker, false);
            }
        }

        /// <summary>What the wire and the banner call the place: the seat where the place names one.</summary>
        private static string Named(VillageLife.Place place)
        {
            // IsCapital depends on the current holder, so any caller that changes the holder must
            // ask for the name first.
            return IsCapital(place)
                ? FactionWarMath.Seats[VillageLife.ClanOf(place)]
                : VillageLore.NameOf(place.Centre, place.Start);
        }

        /// <summary>Notes a push that did not take the place and clears its mark.</summary>
        internal static void Held(VillageLife.Place place, int attacker)
        {
            // A null place is ignored.
            if (place == null)
            {
                return;
            }
            place.ThreatBy = 0;
            place.ThreatDay = VillageLife.Today();
        }

        /// <summary>Gives a place to a faction, its folk, map, signposts, tribute and seat.</summary>
        internal static void Taken(VillageLife.Place place, int from, int to, bool live)
        {
            // Ignores a null place or a new holder that is not valid. A from that is not a valid
            // side means no seat can be lost.
            if (place == null || !FactionBook.Valid(to))
            {
                return;
            }
            // The seat check and the name are read before SetClan. Afterwards IsCapital and Named
            // look at the new holder, and the fallen seat's name would be lost.
            bool seat = On && FactionBook.Valid(from) &&
                        ReferenceEquals(VillageLife.ByKeyOf(VillageLife.Capitals[from]), place);
            string named = Named(place);
            string they = Credits(place, to);
            VillageLife.SetClan(place, to);
            place.ThreatBy = 0;
            place.ThreatDay = VillageLife.Today();
            // The new holder starts with no tribute, no threat, and zero influence for every side.
            place.Tribute = 0f;
            Array.Clear(place.Influence, 0, place.Influence.Length);
            // With the war off, ownership changes, but no seat moves and no message is sent.
            if (!On)
            {
                return;
            }
            if (seat)
            {
                // The old seat is blanked before BestSeat, and the lost village is passed as skip.
                // If no village is left, the seat stays null and the message uses the seat_gone
                // key.
                VillageLife.Capitals[from] = null;
                VillageLife.Place fresh = BestSeat(from, World(), place);
                VillageLife.Capitals[from] = fresh == null ? null : VillageLife.KeyFor(fresh);
                string seatName = fresh == null ? ""
                    : VillageLore.NameOf(fresh.Centre, fresh.Start);
                Plugin.Log.LogInfo("The seat of the " + FactionBook.Name(from) + " fell to the " +
                    FactionBook.Name(to) + (fresh == null ? ", and they have no village left to move it to."
                    : " and moves to the village at " + Mathf.RoundToInt(fresh.Centre.x) + ", " +
                      Mathf.RoundToInt(fresh.Centre.z) + "."));
                // Everyone gets the seat news: the place name, both sides, the new seat name (or
                // "") and the credits.
                Everyone(Credited(fresh == null ? "village_war_seat_gone" : "village_war_seat_fell", they),
                    named, "%" + from, "%" + to,
                    seatName, they);
            }
            else
            {
                // A plain capture is told only to players near it, to its helpers, or to those
                // sworn to the taker, who is now the holder.
                Tell(place, to, Credited("village_war_taken", they), named,
                    "%" + to, they);
            }
            // A side can have no seat at this point, for example after losing all its villages.
            // Seats then names one, possibly this very place.
            if (FactionBook.Valid(to) && string.IsNullOrEmpty(VillageLife.Capitals[to]))
            {
                Seats();
            }
            // The helpers are cleared only after Credits has read them for the message.
            place.Helpers.Clear(); // The folk at the banner are of the place, not of its taker.
            VillageLife.Save();
            Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                Mathf.RoundToInt(place.Centre.z) + " was taken by the " + FactionBook.Name(to) +
                (live ? " in a fight" : " in the strength roll") + ".");
        }

        /// <summary>The four in the most favour with a side's people at a place, most first.</summary>
        private static string Credits(VillageLife.Place place, int side)
        {
            // Only helpers of the given side with positive points and a non-empty name are ranked.
            // Example: A at 5, B at 3 and C at 9 give "C, A, B".
            List<VillageLife.Helper> ranked = new List<VillageLife.Helper>();
            foreach (VillageLife.Helper helper in place.Helpers)
            {
                if (helper.Side == side && helper.Points > 0f && !string.IsNullOrEmpty(helper.Name))
                {
                    ranked.Add(helper);
                }
            }
            // Sorted by points, highest first. List.Sort is not stable, so helpers with equal
            // points may come in any order.
            ranked.Sort((first, second) => second.Points.CompareTo(first.Points));
            StringBuilder credits = new StringBuilder();
            for (int i = 0; i < ranked.Count && i < 4; i++)
            {
                if (i > 0) credits.Append(", ");
                credits.Append(ranked[i].Name);
            }
            return credits.ToString();
        }

        /// <summary>
        /// Picks the message variant that names helpers: "village_war_held" becomes
        /// "village_war_held_credit" when credits is non-empty.
        /// </summary>
        private static string Credited(string key, string credits)
        {
            return string.IsNullOrEmpty(credits) ? key : key + "_credit";
        }

        /// <summary>Tells a message to the players who are there: at the place or fighting for the side.</summary>
        private static void Tell(VillageLife.Place place, int side, string key, params string[] args)
        {
            // A player is told if within 600 of the centre, listed as a helper there, or sworn to
            // the given side or to the holder. The set sends each uid at most one message.
            HashSet<long> told = new HashSet<long>();
            foreach (KeyValuePair<long, ZDOID> peer in OnlinePlayers())
            {
                bool nearby = VillageLife.PositionOf(peer.Key, out Vector3 them) &&
                              Utils.DistanceXZ(them, place.Centre) <= 600f;
                bool helped = false;
                string key2 = Fame.KeyOf(peer.Value);
                foreach (VillageLife.Helper helper in place.Helpers)
                {
                    if (helper.Key == key2)
                    {
                        helped = true;
                        break;
                    }
                }
                int oath = Oaths.RecordOf(peer.Value);
                bool sides = FactionBook.Valid(oath) && (oath == side || oath == VillageLife.ClanOf(place));
                if ((nearby || helped || sides) && told.Add(peer.Key))
                {
                    VillageLife.TellPeer(peer.Key, 0, key, 0, args);
                }
            }
        }

        /// <summary>
        /// Sends on channel 1 to every online character, the host included. Tell uses channel 0.
        /// </summary>
        private static void Everyone(string key, params string[] args)
        {
            foreach (KeyValuePair<long, ZDOID> peer in OnlinePlayers())
            {
                VillageLife.TellPeer(peer.Key, 1, key, 0, args);
            }
        }

        /// <summary>Each peer's character, host included.</summary>
        private static List<KeyValuePair<long, ZDOID>> OnlinePlayers()
        {
            List<KeyValuePair<long, ZDOID>> peers = new List<KeyValuePair<long, ZDOID>>();
            if (ZNet.instance == null)
            {
                return peers;
            }
            // The host's own character is added when the server is not dedicated and a character
            // exists. Peers count only once they are ready and have a character.
            if (!ZNet.instance.IsDedicated() && !ZNet.instance.LocalPlayerCharacterID.IsNone())
            {
                peers.Add(new KeyValuePair<long, ZDOID>(ZNet.GetUID(), ZNet.instance.LocalPlayerCharacterID));
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone())
                {
                    peers.Add(new KeyValuePair<long, ZDOID>(peer.m_uid, peer.m_characterID));
                }
            }
            return peers;
        }

        // ------------------------------------------------------------------ the campaign

        /// <summary>A side posts a push at the enemy village within its reach that is cheapest to take.</summary>
        private static void Plan(int faction, int today)
        {
            // An inactive side plans nothing, even if it was queued at dawn.
            if (!FactionBook.Active(faction))
            {
                return;
            }
            VillageLife.Place best = null;
            float bestCost = float.MaxValue;
            float bestAttack = 0f;
            // The side's own villages are gathered first. A side with none, or with only sunk
            // ones, posts nothing.
            List<VillageLife.Place> own = new List<VillageLife.Place>();
            foreach (VillageLife.Place place in VillageLife.List)
            {
                if (VillageLife.ClanOf(place) == faction && !VillageSite.Sunk(place.Centre))
                {
                    own.Add(place);
                }
            }
            if (own.Count == 0)
            {
                return;
            }
            foreach (VillageLife.Place place in VillageLife.List)
            {
                // Targets skip the start village, places already under a push, places under siege
                // and sunk places, so one village carries at most one push.
                if (place.Start || FactionBook.Valid(place.ThreatBy) || SettlementSiege.Busy(place) ||
                    VillageSite.Sunk(place.Centre))
                {
                    continue;
                }
                int holder = VillageLife.ClanOf(place);
                if (!FactionBook.AtWar(faction, holder))
                {
                    continue;
                }
                // Reach is the distance to the side's nearest own village; anything beyond
                // FrontReach (1500) is out of range.
                float reach = float.MaxValue;
                foreach (VillageLife.Place mine in own)
                {
                    reach = Mathf.Min(reach, Utils.DistanceXZ(mine.Centre, place.Centre));
                }
                if (reach > FrontReach)
                {
                    continue;
                }
                // Side 4 pushes only at coastal places, which may trigger a ground probe for
                // places not yet probed.
                if (faction == 4 && !Coastal(place))
                {
                    continue; // Drekar push along their own coast, not over the moor.
                }
                // Cost weighs one point of defence as 60 units of distance. Example: a village 400
                // away at defence 5 costs 700, and one 900 away at defence 2 costs 1020, so the
                // nearer, stronger village is chosen. On equal cost, the first in the list wins.
                float cost = reach + DefenceOf(place) * PresenceEvery;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = place;
                }
            }
            if (best == null)
            {
                return;
            }
            // The base is fixed now and stored. Later changes to nearby villages do not alter this
            // push; only influence and online players move its attack from here on.
            bestAttack = AttackBaseOf(best, faction);
            best.ThreatBy = faction;
            best.ThreatDay = today;
            best.AttackBase = bestAttack;
            VillageLife.Save();
            Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " push on the village at " +
                Mathf.RoundToInt(best.Centre.x) + ", " + Mathf.RoundToInt(best.Centre.z) +
                ", held by " + FactionBook.Name(VillageLife.ClanOf(best)) + ": threat " +
                FactionWarMath.Threat(AttackOf(best), DefenceOf(best)) + " of 3.");
        }

        // ------------------------------------------------------------------- the folk

        /// <summary>Once a minute, near every village: who is there, and where their own are.</summary>
        private static void Presence()
        {
            // Online is rebuilt from scratch, so a player who left stops counting within a minute.
            Array.Clear(Online, 0, Online.Length);
            bool any = false;
            foreach (KeyValuePair<long, ZDOID> peer in OnlinePlayers())
            {
                // Only players whose oath record is a valid, active side are counted.
                int side = Oaths.RecordOf(peer.Value);
                if (!FactionBook.Valid(side) || !FactionBook.Active(side))
                {
                    continue;
                }
                Online[side]++;
                if (!VillageLife.PositionOf(peer.Key, out Vector3 at))
                {
                    continue;
                }
                // Only the nearest place within NearReach counts, and the start village never
                // does.
                VillageLife.Place place = VillageLife.Near(at, NearReach);
                if (place == null || place.Start)
                {
                    continue;
                }
                int holder = VillageLife.ClanOf(place);
                // Presence helps only the holder or the attacker of a push at that place. Each
                // minute adds 0.25, so 48 minutes raise a side from 0 to the cap of 12, before
                // fading.
                if (side == holder || side == place.ThreatBy)
                {
                    Add(place, Fame.KeyOf(peer.Value), peer.Value, side, 0.25f);
                    any = true;
                }
            }
            if (any)
            {
                VillageLife.Save();
            }
        }

        /// <summary>Adds a side's influence at a place, and the helper's own share of it.</summary>
        private static void Add(VillageLife.Place place, string key, ZDOID character, int side, float points)
        {
            // A null place, a side that is not valid, or zero or negative points add nothing.
            if (place == null || !FactionBook.Valid(side) || points <= 0f)
            {
                return;
            }
            // Influence is capped at 12 per side.
            place.Influence[side] = Mathf.Min(12f, place.Influence[side] + points);
            // With no key, only the side's influence rises; no helper record is kept.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            Realms.Helped(place, key, side, points);
            VillageLife.Helper found = null;
            foreach (VillageLife.Helper helper in place.Helpers)
            {
                // A helper is matched by key and side together, so one player can hold entries for
                // two sides at the same place.
                if (helper.Key == key && helper.Side == side)
                {
                    found = helper;
                    break;
                }
            }
            if (found == null)
            {
                // When the list is full, the weakest entry makes room only if its points are no
                // more than the new points. Otherwise the newcomer is not recorded, though the
                // influence above was already added.
                if (place.Helpers.Count >= MostHelpers)
                {
                    int lowest = 0;
                    for (int i = 1; i < place.Helpers.Count; i++)
                    {
                        if (place.Helpers[i].Points < place.Helpers[lowest].Points)
                        {
                            lowest = i;
                        }
                    }
                    if (place.Helpers[lowest].Points > points)
                    {
                        return;
                    }
                    place.Helpers.RemoveAt(lowest);
                }
                // The helper's name comes from the character's saved player name, cleaned for the
                // saved line. It is "" when the character is unknown, and Credits skips nameless
                // helpers.
                ZDO player = ZDOMan.instance == null || character.IsNone()
                    ? null : ZDOMan.instance.GetZDO(character);
                found = new VillageLife.Helper { Key = key, Name = Clean(player == null
                    ? "" : player.GetString(ZDOVars.s_playerName, "")), Side = side };
                place.Helpers.Add(found);
            }
            // Points per helper are capped at 99.
            found.Points = Mathf.Min(99f, found.Points + points);
        }

        /// <summary>What a fight in the place's own name is worth: the defenders, or a party the attackers brought.</summary>
        internal static void Fought(VillageLife.Place place, int side, IEnumerable<ZDOID> fighters, float points)
        {
            if (!On || place == null || fighters == null || !FactionBook.Valid(side))
            {
                return;
            }
            // Each fighter gets the full points, and the save happens once, after all of them.
            foreach (ZDOID fighter in fighters)
            {
                Add(place, Fame.KeyOf(fighter), fighter, side, points);
            }
            VillageLife.Save();
        }

        /// <summary>A thrall's reported errand at a place, credited to the side that holds it.</summary>
        internal static void Errand(VillageLife.Place place, long sender, string key)
        {
            if (!On || place == null)
            {
                return;
            }
            // Finds the sender's character: the host's own when the sender is the host, otherwise
            // the peer's, and ZDOID.None when neither is found, which gives the helper an empty
            // name.
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(sender);
            ZDOID character = sender == ZNet.GetUID() && ZNet.instance != null
                ? ZNet.instance.LocalPlayerCharacterID : peer == null ? ZDOID.None : peer.m_characterID;
            // The credit always goes to the holder's side: 1.5 points.
            Add(place, key, character, VillageLife.ClanOf(place), 1.5f);
            VillageLife.Save();
        }

        /// <summary>A dealing at a banner, counted toward the place's trade up to a cap each day.</summary>
        internal static void Traded(long uid, Vector3 where)
        {
            if (!On)
            {
                return;
            }
            // Only dealings within 40 of a place count.
            VillageLife.Place place = VillageLife.Near(where, 40f);
            if (place == null)
            {
                return;
            }
            int today = VillageLife.Today();
            // The cap table is emptied when the day number changes, so yesterday's counts never
            // block today's trades.
            if (_tradeDay != today)
            {
                _tradeDay = today;
                TradeToday.Clear();
            }
            string trader = Fame.KeyOf(uid);
            string cap = trader + "@" + VillageLife.KeyFor(place);
            // A missing entry reads as 0.
            TradeToday.TryGetValue(cap, out float worth);
            if (worth >= TradeCap)
            {
                return;
            }
            // The worth counted here matches the 0.1 given to Add.
            TradeToday[cap] = worth + 0.1f;
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(uid);
            ZDOID character = uid == ZNet.GetUID() && ZNet.instance != null
                ? ZNet.instance.LocalPlayerCharacterID : peer == null ? ZDOID.None : peer.m_characterID;
            Add(place, trader, character, VillageLife.ClanOf(place), 0.1f);
        }

        /// <summary>A kill by a character of a faction at a place that side fights over: credited to the other side of that fight.</summary>
        internal static void Slain(ZDOID attacker, int side)
        {
            if (!On || attacker.IsNone() || ZDOMan.instance == null || !FactionBook.Valid(side))
            {
                return;
            }
            ZDO creature = ZDOMan.instance.GetZDO(attacker);
            if (creature == null)
            {
                return;
            }
            // The place is found from where the killer stands, within NearReach.
            VillageLife.Place place = VillageLife.Near(creature.GetPosition(), NearReach);
            if (place == null)
            {
                return;
            }
            int holder = VillageLife.ClanOf(place);
            // side is matched against the push at that place. If it is the attacking side, the
            // killer's credit goes to the holder. If it is the holder and a push is on, the credit
            // goes to the attacker. With no push, or with side in neither role, nothing is added;
            // otherwise the credit is 0.5.
            int besieging = 0;
            if (place.ThreatBy == side)
            {
                besieging = holder;
            }
            else if (holder == side && FactionBook.Valid(place.ThreatBy))
            {
                besieging = place.ThreatBy;
            }
            if (besieging != 0)
            {
                Add(place, Fame.KeyOf(attacker), attacker, besieging, 0.5f);
            }
        }

        // ------------------------------------------------------------------- the night

        private static List<ZDOID> GuardsOf(VillageLife.Place place)
        {
            // Creates an empty list on first use, so callers can clear and fill it directly.
            string key = VillageLife.KeyFor(place);
            if (!Guards.TryGetValue(key, out List<ZDOID> list))
            {
                list = new List<ZDOID>();
                Guards[key] = list;
            }
            return list;
        }

        /// <summary>Turns the folk of wolf-held villages into guards at nightfall, and back at daylight.</summary>
        private static void Turn()
        {
            List<VillageLife.Place> places = VillageLife.List;
            if (places.Count == 0 || EnvMan.instance == null)
            {
                return;
            }
            List<ZDO> all = ZNet.instance.GetAllCharacterZDOS();
            bool night = EnvMan.IsNight();
            // Visits each place at most once per call, starting after the one visited last, and
            // stops after the first place it turns or turns back. At most one village changes per
            // ten-second run.
            for (int step = 0; step < places.Count; step++)
            {
                _turnIndex = (_turnIndex + 1) % places.Count;
                VillageLife.Place place = places[_turnIndex];
                // Only places held by side 3, or places still turned from before, are looked at.
                bool theirs = VillageLife.ClanOf(place) == 3;
                if (!theirs && !place.Turned)
                {
                    continue;
                }
                // A turned place goes back at daylight, or at once when side 3 no longer holds it.
                // Its garrison ends at its spot and its guard list is cleared.
                if (place.Turned && (!night || !theirs))
                {
                    place.Turned = false;
                    Factions.EndGarrison(Spot(place), false);
                    GuardsOf(place).Clear();
                    Plugin.Log.LogInfo("Dawn at the wolf village at " +
                        Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) +
                        ": its fenring guards go back to being folk.");
                    return;
                }
                // Turning needs night, no siege, a site that is not sunk, and a player within
                // GuardReach (70).
                if (!night || place.Turned || SettlementSiege.Busy(place) ||
                    VillageSite.Sunk(place.Centre) || all == null ||
                    !VillageLife.AnyoneNear(all, place.Centre, GuardReach))
                {
                    continue;
                }
                // VillageTiers is asked for 2 + level/2 guards in integer division, so level 4 or
                // 5 asks for 4. The strength tier is bosses beaten plus level/2, clamped to 0..5.
                // The flag after it is true only from level 4 up.
                int level = VillageLife.LevelOf(place);
                int count = VillageTiers.Count(place, 2 + level / 2);
                place.Turned = true;
                place.TurnedAt = Time.time;
                List<ZDOID> guards = GuardsOf(place);
                guards.Clear();
                Factions.Garrison(Spot(place), 3, count,
                    VillageTiers.Strength(place, Mathf.Clamp(Sieges.BossesBeaten() + level / 2,
                        0, 5)), level >= 4, guards, "Fenring");
                Plugin.Log.LogInfo("Night at the wolf village at " +
                    Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) + ": " +
                    count + " of its folk turn and stand guard as fenrings.");
                return;
            }
        }

        private static Vector3 Spot(VillageLife.Place place)
        {
            // The guard spot is six units back along the village frame, turned with it. Without a
            // frame, it is six units back along z from the centre.
            Vector3 at = place.Centre + new Vector3(0f, 0f, -6f);
            return VillageLife.Frame(place, out Vector3 frame, out float angle)
                ? frame + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, -6f)
                : at;
        }

        // ---------------------------------------------------------------------- wires

        /// <summary>Appends the war's block to a reply whose flag is already on the wire.</summary>
        internal static void WriteList(ZPackage answer, int count, string key)
        {
            // The layout, in order: tag, war flag, then for each of the first count places the
            // attacker, attack, defence, the asker's own points, tribute days left and seat flag.
            // ReadList reads the same order, so any change must be made on both sides. count must
            // not exceed VillageLife.List.Count.
            answer.Write(ListWire);
            answer.Write(On);
            for (int i = 0; i < count; i++)
            {
                VillageLife.Place place = VillageLife.List[i];
                bool well = On;
                // Only an active attacker is reported. Otherwise the place shows 0 and no attack.
                int attacker = well && FactionBook.Active(place.ThreatBy) ? place.ThreatBy : 0;
                answer.Write(attacker);
                answer.Write(well && FactionBook.Valid(attacker) ? AttackOf(place) : 0f);
                answer.Write(well ? DefenceOf(place) : 0f);
                // The asker's share sums every helper entry that carries their key, across all
                // sides.
                float mine = 0f;
                if (well && !string.IsNullOrEmpty(key))
                {
                    foreach (VillageLife.Helper helper in place.Helpers)
                    {
                        if (helper.Key == key)
                        {
                            mine += helper.Points;
                        }
                    }
                }
                answer.Write(mine);
                // Gives the days of tribute left, counting today, or 0 once the tribute is gone.
                // Example: TributeUntil three days ahead gives 4; a past day gives 0.
                answer.Write(well
                    ? Mathf.Max(0, place.TributeUntil - VillageLife.Today() + 1)
                      * (place.Tribute > 0f ? 1 : 0) : 0);
                answer.Write(well && IsCapital(place));
            }
        }

        /// <summary>Reads the war's block into the list the reply holds, and notes the named seats.</summary>
        internal static bool ReadList(ZPackage package, List<VillageLife.Known> read)
        {
            // Seats heard in an earlier reply are dropped first, so a reply without a block leaves
            // none.
            SeatsHeard.Clear();
            // A missing block, or a different tag, returns false before anything else is read.
            if (package.GetPos() >= package.Size() || package.ReadInt() != ListWire)
            {
                return false;
            }
            bool on = package.ReadBool();
            bool named = false;
            // One entry is read per item already in read, so the list must hold exactly the places
            // the server wrote, in the same order.
            foreach (VillageLife.Known known in read)
            {
                known.War = on;
                known.ThreatBy = package.ReadInt();
                known.Attack = package.ReadSingle();
                known.Defence = package.ReadSingle();
                known.Mine = package.ReadSingle();
                known.TributeDays = package.ReadInt();
                known.Capital = package.ReadBool();
                if (!FactionBook.Valid(known.ThreatBy))
                {
                    known.ThreatBy = 0;
                }
                // A seat is remembered under its rounded centre when its holder is a valid side.
                // The return value tells whether any seat was heard.
                if (known.Capital && FactionBook.Valid(known.Clan))
                {
                    SeatsHeard[Key(known.Centre)] = known.Clan;
                    named = true;
                }
            }
            return named;
        }

        /// <summary>
        /// Rounds both coordinates: (102.6, -40.4) gives "103,-40". ReadList and SeatName both
        /// build keys this way, so they match.
        /// </summary>
        private static string Key(Vector3 at)
        {
            return Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture) + "," +
                   Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A banner's chosen name, where its place is named a seat in the asker's reply.</summary>
        internal static bool SeatName(Vector3 centre, out string name)
        {
            name = null;
            if (SeatsHeard.Count == 0 || !SeatsHeard.TryGetValue(Key(centre), out int faction))
            {
                return false;
            }
            name = FactionWarMath.Seats[faction];
            return true;
        }

        /// <summary>
        /// Gives 0 for a missing record or no valid attacker. Otherwise FactionWarMath.Threat turns
        /// attack and defence into the level that ThreatWord clamps to 0..3.
        /// </summary>
        internal static int ThreatOf(VillageLife.Known known)
        {
            return known == null || !FactionBook.Valid(known.ThreatBy)
                ? 0 : FactionWarMath.Threat(known.Attack, known.Defence);
        }

        /// <summary>
        /// Clamped so that any number maps to one of four keys: 5 gives "village_threat_3" and -1
        /// gives "village_threat_0".
        /// </summary>
        internal static string ThreatWord(int threat)
        {
            return Loc.T("village_threat_" + Mathf.Clamp(threat, 0, 3)
                .ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The war's lines at the head of a banner's text, for an oath taken or offered.</summary>
        internal static void AppendBanner(StringBuilder text, VillageLife.Known known, int oath)
        {
            // Adds nothing for a missing record, a reply without war data, or a war that is off on
            // this machine.
            if (known == null || !known.War || !On)
            {
                return;
            }
            // The clan index is clamped to 0..5 before it reaches the Seats array.
            if (known.Capital)
            {
                text.Append('\n').Append(Loc.T("village_banner_seat",
                    FactionWarMath.Seats[Mathf.Clamp(known.Clan, 0, 5)], FactionBook.Name(known.Clan)));
            }
            // A threat line names the attacker and the threat word. With no threat, villages other
            // than the start show a calm line.
            if (FactionBook.Valid(known.ThreatBy))
            {
                text.Append('\n').Append(Loc.T("village_banner_threat",
                    ThreatWord(ThreatOf(known)), FactionBook.Name(known.ThreatBy)));
            }
            else if (!known.Start)
            {
                text.Append('\n').Append(Loc.T("village_banner_calm"));
            }
            // Shares below 0.05 are hidden; the rest show with one decimal.
            if (known.Mine >= 0.05f)
            {
                text.Append('\n').Append(Loc.T("village_banner_mine",
                    known.Mine.ToString("0.#", CultureInfo.InvariantCulture)));
            }
            if (known.TributeDays > 0)
            {
                text.Append('\n').Append(Loc.T("village_banner_tribute_up", known.TributeDays));
            }
            // The tribute prompt appears only for players sworn to the holder, and never at the
            // start village.
            if (oath != 0 && oath == known.Clan && !known.Start)
            {
                text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ")
                    .Append(Loc.T("village_banner_tribute", TributeCoins));
            }
        }

        /// <summary>The war's line for the village's news section, or null where there is none.</summary>
        internal static string NewsLine(VillageLife.Known known)
        {
            if (known == null || !known.War || !On || known.Start)
            {
                return null;
            }
            StringBuilder line = new StringBuilder();
            if (FactionBook.Valid(known.ThreatBy))
            {
                line.Append(Loc.T("vfolk_news_war_threat", FactionBook.Name(known.ThreatBy),
                    ThreatWord(ThreatOf(known))));
            }
            else
            {
                line.Append(Loc.T("vfolk_news_war_calm", FactionBook.Name(known.Clan)));
            }
            if (known.Mine >= 0.05f)
            {
                line.Append(' ').Append(Loc.T("vfolk_news_war_mine",
                    known.Mine.ToString("0.#", CultureInfo.InvariantCulture)));
            }
            if (known.TributeDays > 0)
            {
                line.Append(' ').Append(Loc.T("vfolk_news_war_tribute", known.TributeDays));
            }
            return line.ToString();
        }

        /// <summary>
        /// Uses the same condition as the banner's tribute prompt, plus the war flag and On.
        /// </summary>
        internal static bool CanTribute(VillageLife.Known known, int oath)
        {
            return On && known != null && known.War && !known.Start &&
                   oath != 0 && oath == known.Clan;
        }

        /// <summary>Asks the server to take the player's tribute at the banner she stands at.</summary>
        internal static void AskTribute(Player player)
        {
            if (player == null || ZNet.instance == null)
            {
                return;
            }
            // The coin check here is local only. The coins are taken when the server's reply
            // arrives, not now.
            if (Coins(player) < TributeCoins)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("village_tribute_short", TributeCoins));
                return;
            }
            // Allows one request per five seconds. The reply clears the timer, so a new request
            // can follow as soon as the server has answered.
            if (Time.time - _tributeAt < 5f)
            {
                return;
            }
            _tributeAt = Time.time;
            ZPackage package = new ZPackage();
            package.Write(TributeCoins);
            // On the host the handler runs directly. The package is copied from its bytes, so the
            // handler reads from the start.
            if (ZNet.instance.IsServer())
            {
                OnTribute(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, TributeRpc, package);
                return;
            }
            // With no server to reach, the throttle is cleared so the player can try again at
            // once.
            _tributeAt = -100f;
        }

        /// <summary>
        /// Counts items by the shared name of the "Coins" prefab. Gives 0 when the prefab or its
        /// item data cannot be found.
        /// </summary>
        private static int Coins(Player player)
        {
            GameObject prefab = ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop drop = prefab == null
                ? null : prefab.GetComponent<ItemDrop>();
            return drop?.m_itemData?.m_shared == null ? 0 : player.GetInventory()
                .CountItems(drop.m_itemData.m_shared.m_name, -1, true);
        }

        /// <summary>
        /// The order of checks decides the reply. A repeat within two seconds gets "wait". A war
        /// that is off, or a sender with no key or position, gets "off". A sender not within 30 of
        /// a non-start village held by their own oath side gets "refused".
        /// </summary>
        private static void OnTribute(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            if (TributeAsked.TryGetValue(sender, out float last) && Time.time - last < 2f)
            {
                Answer(sender, "village_tribute_wait", 0);
                return;
            }
            // The time is noted before the later checks, so refused and off requests also start
            // the two-second wait.
            TributeAsked[sender] = Time.time;
            string key = Fame.KeyOf(sender);
            if (!On || string.IsNullOrEmpty(key) || !VillageLife.PositionOf(sender, out Vector3 at))
            {
                Answer(sender, "village_tribute_off", 0);
                return;
            }
            VillageLife.Place place = VillageLife.Near(at, 30f);
            // The oath is looked up by the player's key, not by their character.
            int oath = Oaths.RecordOf(key);
            if (place == null || place.Start || oath == 0 || oath != VillageLife.ClanOf(place))
            {
                Answer(sender, "village_tribute_refused", 0);
                return;
            }
            int today = VillageLife.Today();
            // Each payment raises the tribute through FactionWarMath.AddTribute and sets its end
            // three days from today. WriteList shows that as four days left.
            place.Tribute = FactionWarMath.AddTribute(place.Tribute);
            place.TributeUntil = today + 3;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDOID character = sender == ZNet.GetUID()
                ? ZNet.instance.LocalPlayerCharacterID : peer == null ? ZDOID.None : peer.m_characterID;
            // The payer also gains one point of influence and helper credit for their own side.
            Add(place, key, character, oath, 1f);
            VillageLife.Save();
            Plugin.Log.LogInfo("Peer " + sender + " paid tribute at the banner of the village at " +
                Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z) +
                "; its tribute guard is " + place.Tribute.ToString("0", CultureInfo.InvariantCulture) +
                " until day " + place.TributeUntil + ".");
            // The reply names TributeCoins, and the client removes that many coins when it
            // arrives.
            Answer(sender, "village_tribute_paid", TributeCoins,
                3.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Packs the key, the coins and one text argument; a null key or argument is sent as "".
        /// The host's own replies skip the router.
        /// </summary>
        private static void Answer(long uid, string key, int coins, string arg = "")
        {
            ZPackage package = new ZPackage();
            package.Write(key ?? "");
            package.Write(coins);
            package.Write(arg ?? "");
            if (uid == ZNet.GetUID())
            {
                OnTributeResult(uid, new ZPackage(package.GetArray()));
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(uid, TributeResultRpc, package);
        }

        private static void OnTributeResult(long sender, ZPackage package)
        {
            // Any reply clears the client throttle, even one rejected below.
            _tributeAt = -100f;
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            string key;
            int coins;
            string arg;
            // A short or broken package is dropped whole. Coins are clamped to 0..10000.
            try
            {
                key = package.ReadString() ?? "";
                coins = Mathf.Clamp(package.ReadInt(), 0, 10000);
                arg = package.ReadString() ?? "";
            }
            catch (Exception)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Only keys beginning with "village_tribute" are acted on.
            if (player == null || !key.StartsWith("village_tribute", StringComparison.Ordinal))
            {
                return;
            }
            // Coins are removed only when the reply carries a positive count. The server sends
            // that only with the paid key; every other reply carries 0.
            if (coins > 0)
            {
                GameObject prefab = ObjectDB.instance == null
                    ? null : ObjectDB.instance.GetItemPrefab("Coins");
                ItemDrop drop = prefab == null
                    ? null : prefab.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared != null)
                {
                    player.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, coins, -1, true);
                }
            }
            VillageLife.AskSoon();
            player.Message(MessageHud.MessageType.Center, Loc.T(key, arg, TributeCoins));
        }

        /// <summary>The war's commands: the report, the seats, and giving, threatening, settling or turning a place.</summary>
        internal static bool Command(long sender, string verb, string arg,
            VillageLife.Place place)
        {
            // The report and the seat list need no place and return false. True comes only from
            // verbs that changed a place.
            if (verb == "war")
            {
                Report(sender);
                return false;
            }
            // The seat list still prints when the war is off, after a notice saying so.
            if (verb == "capitals")
            {
                if (!On)
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_seat_off", 0);
                }
                if (VillageLife.ShelvedCount > 0)
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_seat_shelved", 0,
                        VillageLife.ShelvedCount.ToString(CultureInfo.InvariantCulture));
                }
                // Inactive sides are skipped. An active side with no seat is listed as having
                // none.
                for (int faction = 1; faction < 6; faction++)
                {
                    VillageLife.Place house = VillageLife.ByKeyOf(VillageLife.Capitals[faction]);
                    if (!FactionBook.Active(faction))
                    {
                        continue;
                    }
                    if (house == null)
                    {
                        VillageLife.TellPeer(sender, 3, "villages_cmd_seat_none", 0,
                            "%" + faction);
                        continue;
                    }
                    VillageLife.TellPeer(sender, 3, "villages_cmd_seat", 0,
                        "%" + faction,
                        FactionWarMath.Seats[faction],
                        Mathf.RoundToInt(house.Centre.x).ToString(CultureInfo.InvariantCulture),
                        Mathf.RoundToInt(house.Centre.z).ToString(CultureInfo.InvariantCulture),
                        VillageLife.LevelOf(house).ToString(CultureInfo.InvariantCulture));
                }
                return false;
            }
            if (place == null)
            {
                return false;
            }
            // The side parsed here is used by give and threat.
            int side = FactionBook.Parse(arg);
            if (verb == "give")
            {
                // give changes hands even when the war is off, and the change is logged as a
                // fight.
                if (!FactionBook.Valid(side) || !FactionBook.Active(side))
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_which", 0);
                    return false;
                }
                Taken(place, VillageLife.ClanOf(place), side, true);
                return true;
            }
            if (verb == "threat")
            {
                if (!On || !FactionBook.Valid(side) || !FactionBook.AtWar(side, VillageLife.ClanOf(place)) ||
                    place.Start)
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_which", 0);
                    return false;
                }
                // A forced push is set up like a planned one, with its base fixed now. It rolls at
                // a later dawn, or at once through resolve.
                place.ThreatBy = side;
                place.ThreatDay = VillageLife.Today();
                place.AttackBase = AttackBaseOf(place, side);
                VillageLife.Save();
                return true;
            }
            if (verb == "resolve")
            {
                if (!On || !FactionBook.Valid(place.ThreatBy))
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_no_threat", 0);
                    return false;
                }
                // Runs the same roll as the dawn queue, right now, with today's seed.
                Resolve(place, VillageLife.Today());
                return true;
            }
            if (verb == "turn")
            {
                // Only villages held by side 3 can turn.
                if (VillageLife.ClanOf(place) != 3)
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_not_wolves", 0);
                    return false;
                }
                // A manual toggle ignores night and nearby players. Turning this way takes
                // strength from bosses beaten alone, without the level term or the clamp, and
                // passes false for the final flag.
                if (place.Turned)
                {
                    place.Turned = false;
                    Factions.EndGarrison(Spot(place), false);
                }
                else
                {
                    place.Turned = true;
                    Factions.Garrison(Spot(place), 3,
                        VillageTiers.Count(place, 2 +
                            VillageLife.LevelOf(place) / 2),
                        VillageTiers.Strength(place, Sieges.BossesBeaten()),
                        false, GuardsOf(place), "Fenring");
                }
                return true;
            }
            VillageLife.TellPeer(sender, 3, "villages_cmd_usage", 0);
            return false;
        }

        private static void Report(long sender)
        {
            // Holdings are counted for side numbers 0 to 5; any other value is left out.
            int[] holding = new int[6];
            int threatened = 0;
            foreach (VillageLife.Place place in VillageLife.List)
            {
                int holder = VillageLife.ClanOf(place);
                if (holder >= 0 && holder < holding.Length)
                {
                    holding[holder]++;
                }
            }
            VillageLife.TellPeer(sender, 3, On ? "villages_cmd_war_on" : "villages_cmd_war_off", 0,
                VillageLife.WarDay.ToString(CultureInfo.InvariantCulture));
            // Online counts come from the last Presence run, so they can be up to a minute old.
            for (int faction = 1; faction < 6; faction++)
            {
                if (FactionBook.Active(faction))
                {
                    VillageLife.TellPeer(sender, 3, "villages_cmd_war_side", 0,
                        "%" + faction, holding[faction].ToString(CultureInfo.InvariantCulture),
                        Online[faction].ToString(CultureInfo.InvariantCulture));
                }
            }
            // At most twelve threatened places are listed, in list order. Odds are shown as a
            // whole percent, so 0.374 gives 37.
            foreach (VillageLife.Place place in VillageLife.List)
            {
                if (!FactionBook.Valid(place.ThreatBy) || threatened >= 12)
                {
                    continue;
                }
                threatened++;
                float attack = AttackOf(place);
                float defence = DefenceOf(place);
                VillageLife.TellPeer(sender, 3, "villages_cmd_war_threat", 0,
                    Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture),
                    "%" + VillageLife.ClanOf(place), "%" + place.ThreatBy,
                    attack.ToString("0.0", CultureInfo.InvariantCulture),
                    defence.ToString("0.0", CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(100f *
                        FactionWarMath.Odds(attack, defence, IsCapital(place)))
                        .ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
