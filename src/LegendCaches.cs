using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The legendary caches. A legendary with a home in the world can lie in a cache: a chest on the ground
    /// near that home, with a few of that land's own creatures stood by it. The server lays each cache, moves
    /// it after <see cref="MoveDays"/> days and keeps the record; clients raise the chest and its guards when
    /// a player comes near. Opening the chest gives each player the legendary once. It is opt-in
    /// (<see cref="Enabled"/>) and lays nothing for a world where it is off.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendCaches
    {
        internal static Synced<bool> Enabled;
        internal static Synced<int> MoveDays;
        internal static Synced<int> CircleSize;

        internal const string PlacesCall = "MP_LegendPlaces";
        internal const string PlacesAskCall = "MP_LegendPlacesAsk";
        internal const string RaiseCall = "MP_LegendCacheRaise";
        internal const string GoCall = "MP_LegendCacheGo";
        internal const string MadeCall = "MP_LegendCacheMade";
        internal const string AskCall = "MP_LegendCacheAsk";
        internal const string ToldCall = "MP_LegendCacheTold";

        /// <summary>Stamped on a cache's chest with the cache's id.</summary>
        internal const string ChestKey = "MP_LegendCache";
        /// <summary>Stamped on a cache's own creatures with its id, so they watch their own chest.</summary>
        internal const string GuardKey = "MP_LegendGuard";
        /// <summary>Stamped on both with the cache's stamp, so what an old cache left is never mistaken for a new one's.</summary>
        internal const string StampKey = "MP_LegendCacheStamp";
        /// <summary>Written on the chest: the keys of the players who have claimed it.</summary>
        internal const string ClaimKey = "MP_LegendClaimed";
        /// <summary>Kept on the player: the ids of the caches already claimed, comma separated.</summary>
        internal const string MarkKey = "MP_legend_cache_claimed";

        /// <summary>Kept on the player: one <c>id@column@row</c> (on an 8 m grid) for each rumour stone read, which shrinks the search circle.</summary>
        internal const string StonesKey = "MP_rumour_stones";

        /// <summary>A cache's beam shows within this far.</summary>
        internal const float BeamReach = 150f;
        /// <summary>After guards have risen at a cache, no fresh ones for this long.</summary>
        private const float GuardRest = 300f;
        /// <summary>While a player who has not taken the cache is this close to it the cache is not moved, so the route to it is not moved under someone mid way along it.</summary>
        private const float BusyReach = 100f;
        /// <summary>What a player has to stand within to find a cache's guards and chest at.</summary>
        private const float Near = 70f;
        /// <summary>Within this, a chest that should be there but is not loaded is asked for again.</summary>
        private const float Close = 40f;
        /// <summary>A cache is laid at least this far from its home.</summary>
        private const float From = 30f;
        /// <summary>...and at most this far.</summary>
        private const float To = 220f;
        /// <summary>No cache is laid this close to a shunned location or a village.</summary>
        private const float ClearOfPlaces = 90f;
        /// <summary>No cache is laid with a player's build, or a ward, inside this of where it lies.</summary>
        internal const float ClearOfBuilds = 100f;
        /// <summary>How far a cache's own creatures wander.</summary>
        internal const float Leash = 8f;
        /// <summary>How far they chase at most.</summary>
        internal const float Chase = 40f;
        /// <summary>A cache's guards within this of an opened chest are alerted.</summary>
        private const float AlertReach = 40f;
        /// <summary>How many candidate spots are tried before the round is given up.</summary>
        private const int Tries = 400;
        private const float ServerEvery = 5f;
        private const float ClientEvery = 2f;
        private const int DigsPerTick = 4;

        private static float _nextServer;
        private static float _nextClient;
        private static float _nextAsk;
        private static float _nextRaise;
        private static float _nextGuards;
        /// <summary>Whether this host knows the homes and caches of this world yet.</summary>
        private static bool _known;

        private static readonly Dictionary<Heightmap.Biome, Guard> Guards = new Dictionary<Heightmap.Biome, Guard>
        {
            { Heightmap.Biome.Meadows, new Guard(new[] { "Greydwarf", "Skeleton" }, new[] { "Greydwarf_Elite" }) },
            { Heightmap.Biome.BlackForest, new Guard(new[] { "Greydwarf", "Skeleton" }, new[] { "Greydwarf_Elite" }) },
            { Heightmap.Biome.Swamp, new Guard(new[] { "Draugr", "Draugr_Ranged" }, new[] { "Draugr_Elite" }) },
            { Heightmap.Biome.Mountain, new Guard(new[] { "Ulv", "Fenring" }, new[] { "Fenring_Cultist" }) },
            { Heightmap.Biome.Plains, new Guard(new[] { "Goblin", "GoblinArcher" }, new[] { "GoblinBrute", "GoblinShaman" }) },
            { Heightmap.Biome.Mistlands, new Guard(new[] { "Seeker" }, new[] { "SeekerBrute" }) },
            { Heightmap.Biome.AshLands, new Guard(new[] { "Charred_Melee", "Charred_Archer" }, new[] { "Charred_Mage" }) },
            { Heightmap.Biome.DeepNorth, new Guard(new[] { "GoblinDeepNorth", "Ulv", "Draugr_Elite" }, new[] { "DvergerDeepNorth", "Fenring_Cultist" }) },
        };

        /// <summary>Locations a cache keeps clear of.</summary>
        private static readonly string[] Shunned = { "Village", "GoblinCamp", "MP_", "MPL_" };

        private static readonly Dictionary<string, Cache> Caches = new Dictionary<string, Cache>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Pity = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, HashSet<string>> Claims = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private static readonly HashSet<string> Lit = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        private static readonly Dictionary<string, float> Retry = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly List<Character> Kin = new List<Character>();
        private static readonly SortedDictionary<string, int> Waiting = new SortedDictionary<string, int>(StringComparer.Ordinal);

        internal static bool On
        {
            // Caches are only on while the legendaries' own loot switch is also on.
            get { return Enabled != null && Enabled.Value && SupporterLegendaries.Loot; }
        }

        /// <summary>How many days a cache stands before it is taken up and put elsewhere.</summary>
        internal static int Days
        {
            // With no setting the default is 5 days, and any value is held between 1 and 100.
            get { return Mathf.Clamp(MoveDays != null ? MoveDays.Value : 5, 1, 100); }
        }

        internal static bool Known
        {
            get { return _known; }
        }

        private static bool Server
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Registers the calls afresh on every <see cref="Game.Start"/>, so each session has them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterRpc()
        {
            // Cleared first so the calls are registered again for the new session's ZRoutedRpc.
            _registered = false;
            Register();
        }

        private static bool _registered;
        private static bool _warned;

        private static void Register()
        {
            if (_registered || ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(PlacesCall, Places);
                ZRoutedRpc.instance.Register<ZPackage>(PlacesAskCall, PlacesAsked);
                ZRoutedRpc.instance.Register<ZPackage>(RaiseCall, Raising);
                ZRoutedRpc.instance.Register<ZPackage>(GoCall, Go);
                ZRoutedRpc.instance.Register<ZPackage>(MadeCall, Made);
                ZRoutedRpc.instance.Register<ZPackage>(AskCall, Asked);
                ZRoutedRpc.instance.Register<ZPackage>(ToldCall, Told);
                _registered = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Legendary caches: the " + "cache calls could not be set up, so no " + "cache is laid this session: " + ex.Message);
                // Set even on failure, so the failing registration is not tried again every tick
                // this session.
                _registered = true;
            }
        }

        /// <summary>Back to nothing between worlds, saving what is still pending first.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Reset()
        {
            // Saved before the dictionaries and path are cleared below, because Save needs _path
            // and the records.
            if (_saveDue || _dirty)
            {
                Save();
            }
            Caches.Clear();
            Pity.Clear();
            Claims.Clear();
            Lit.Clear();
            LegendBeams.Clear();
            Opened.Clear();
            Retry.Clear();
            // After this a client has to ask for the places again and the server has to load again
            // for the next world.
            _known = false;
            _dirty = false;
            _saveDue = false;
            _path = null;
            _loadedFor = null;
            _waitingTold = "";
            Waiting.Clear();
            _nextServer = 0f;
            _nextClient = 0f;
            _nextAsk = 0f;
            _nextRaise = 0f;
            _nextGuards = 0f;
        }

        /// <summary>
        /// The beams are cleared whenever the network or the legendary loot is gone, so none stay
        /// lit in the menu.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || !SupporterLegendaries.Loot)
            {
                LegendBeams.Clear();
                return;
            }
            try
            {
                // A listen server runs both ticks, the server one and the client one for its own
                // player.
                if (Server)
                {
                    ServerTick();
                }
                else if (!_known && Time.time >= _nextAsk)
                {
                    // A client that has not heard from the server asks again every 10 s until
                    // Places has arrived.
                    _nextAsk = Time.time + 10f;
                    ZNetPeer server = ZNet.instance.GetServerPeer();
                    if (server != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PlacesAskCall, new ZPackage());
                    }
                }
                if (Player.m_localPlayer != null)
                {
                    ClientTick(Player.m_localPlayer);
                }
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// Homes worked out all at once as the world loaded: the record is written again with them, and the
        /// next server tick comes at once rather than after its wait.
        /// </summary>
        internal static void HomesDecided()
        {
            _dirty = true;
            _nextServer = 0f;
        }

        private static void ServerTick()
        {
            if (Time.time < _nextServer)
            {
                return;
            }
            _nextServer = Time.time + ServerEvery;
            // The server holds the record itself, so it counts as knowing it without asking.
            _known = true;

            // Load does nothing after the first call for the same world, so calling it each tick
            // costs nothing.
            Load();

            // The homes first, a few undecided ones per tick, the rest on later ticks.
            int homed = 0;
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend == null || string.IsNullOrEmpty(legend.Id) || LegendRumours.Decided(legend))
                {
                    continue;
                }
                // The break comes after the decided check, so decided homes never use up the
                // allowance.
                if (homed >= DigsPerTick)
                {
                    break;
                }
                homed++;
                LegendRumours.Home(legend);
                if (LegendRumours.Decided(legend))
                {
                    _dirty = true;
                }
            }

            if (On && EnvMan.instance != null && WorldGenerator.instance != null)
            {
                int today = EnvMan.instance.GetDay();
                int known = 0;
                int laid = 0;
                bool asking = false;
                Waiting.Clear();

                foreach (Legend legend in SupporterLegendaries.All)
                {
                    if (legend == null || legend.Held || string.IsNullOrEmpty(legend.Id))
                    {
                        continue;
                    }
                    // The waiting log below is only written once every legendary has a decided
                    // home, so a half-known count is not logged.
                    asking = asking || !LegendRumours.Decided(legend);
                    // Not open yet: counted under the gate it waits for, and nothing is laid for it.
                    if (!LegendRumours.Open(legend))
                    {
                        // Only legendaries with a decided home are counted under a gate. Ones
                        // whose home is still being found are counted nowhere.
                        if (LegendRumours.Decided(legend) && LegendRumours.Home(legend) != null)
                        {
                            string gate = LegendRumours.GateKeyOf(legend);
                            int held;
                            // Waiting is a SortedDictionary with ordinal order, so the gates are
                            // listed in a stable order and the logged text only changes when the
                            // counts change.
                            Waiting[gate] = Waiting.TryGetValue(gate, out held) ? held : 0;
                            Waiting[gate] = held + 1;
                        }
                        continue;
                    }
                    LegendHome home = LegendRumours.Home(legend);
                    if (home == null)
                    {
                        continue;
                    }
                    known++;

                    Cache cache;
                    Caches.TryGetValue(legend.Id, out cache);

                    // None yet, or its days are up: what is left of the old one is carried off and a new one
                    // is laid away from where it lay.
                    float retryAt;
                    // The cache is laid again when none exists, when Days have passed since its
                    // day, or when today is before its day, so a world day that goes back does not
                    // leave a cache standing for ever.
                    if (cache == null || today >= cache.Day + Days || today < cache.Day)
                    {
                        // A legendary whose spot search failed waits out its Retry time (600 s)
                        // before another search, so 400 tries are not spent on it every 5 s.
                        if (Retry.TryGetValue(legend.Id, out retryAt) && Time.time < retryAt)
                        {
                            continue;
                        }
                        // An untaken cache is not moved while an unclaimed player is within
                        // BusyReach. It stays overdue and is checked again on the next tick.
                        if (cache != null && !cache.Taken && Busy(cache))
                        {
                            continue;
                        }
                        // At most DigsPerTick caches are laid per server tick. The rest are
                        // skipped here and picked up on later ticks, since each Lay can cost up to
                        // Tries height samples.
                        if (laid >= DigsPerTick)
                        {
                            continue;
                        }
                        laid++;
                        // The new spot must keep away from the old one. A first cache keeps away
                        // from the home itself.
                        Vector3 avoid = cache != null ? cache.Spot : home.At;
                        // A taken cache has nothing of its own left to clear. An untaken one has
                        // its chest and guards destroyed before the new cache gets a new stamp.
                        if (cache != null && !cache.Taken)
                        {
                            Clear(cache);
                        }
                        Lay(legend, home, avoid, today);
                    }
                }
                // asking stays true while any home is undecided, and no waiting line is logged
                // until all are decided.
                if (!asking)
                {
                    TellWaiting(known);
                }
            }

            // A change to the caches or homes is saved and also broadcast to every client (target
            // 0). A pity change alone, marked by _saveDue, is only saved.
            if (_dirty)
            {
                _dirty = false;
                _saveDue = false;
                Save();
                Send(0L);
            }
            else if (_saveDue)
            {
                _saveDue = false;
                Save();
            }
        }

        /// <summary>What was last logged by <see cref="TellWaiting"/>, so the same is not logged on every tick.</summary>
        private static string _waitingTold = "";

        /// <summary>
        /// Logs how many legendaries may be laid in a cache now and how many wait on each gate, only when that changes.
        /// </summary>
        private static void TellWaiting(int open)
        {
            StringBuilder waiting = new StringBuilder();
            foreach (KeyValuePair<string, int> gate in Waiting)
            {
                waiting.Append(waiting.Length > 0 ? ", " : "")
                    .Append(gate.Value.ToString(CultureInfo.InvariantCulture))
                    .Append(" until ").Append(gate.Key).Append(" is set");
            }
            string told = open.ToString(CultureInfo.InvariantCulture) + "|" + waiting;
            if (told == _waitingTold)
            {
                return;
            }
            _waitingTold = told;
            if (waiting.Length == 0)
            {
                Plugin.Log.LogInfo("Legendary caches: all " + open.ToString(CultureInfo.InvariantCulture) + " legendaries with a home in this world may be laid in a cache now.");
                return;
            }
            Plugin.Log.LogInfo("Legendary caches: " + open.ToString(CultureInfo.InvariantCulture)
                + " legendaries with a home in this world may be laid in a cache now. The rest wait for Eikthyr to fall: "
                + waiting + " in this world.");
        }

        /// <summary>
        /// keep is how far from avoid the new spot must be: 60 m by default, 80 m when laid near a
        /// given spot.
        /// </summary>
        private static void Lay(Legend legend, LegendHome home, Vector3 avoid, int today, float keep = 60f)
        {
            Vector3 spot;
            if (!Spot(home, avoid, keep, out spot))
            {
                if (Caches.Remove(legend.Id))
                {
                    _dirty = true;
                }
                // A failed search removes the stale cache and blocks a new search for this
                // legendary for 600 s.
                Retry[legend.Id] = Time.time + 600f;
                // Finding no ground is ordinary, so it goes to the detail log only.
                Plugin.Detail("Legendary caches: no ground fit for the cache of " + legend.Prefab + " was found near " + home.At.ToString("F0") + " this time.");
                return;
            }

            // The stamp is the UTC tick count at laying, so two caches for the same legendary get
            // different stamps. That is what Ours tells old leftovers apart by.
            Cache cache = new Cache { Id = legend.Id, Spot = spot, Stamp = DateTime.UtcNow.Ticks, Day = today };
            Caches[legend.Id] = cache;
            _dirty = true;
            Plugin.Log.LogInfo("Legendary caches: the cache of " + legend.Prefab + " lies at " + spot.ToString("F0")
                + " from day " + today.ToString(CultureInfo.InvariantCulture) + " for "
                + Days.ToString(CultureInfo.InvariantCulture) + " days.");
        }

        /// <summary>
        /// The spot: between <see cref="From"/> and <see cref="To"/> from the home, on the home's land, above
        /// water, not steep, not on lava in the Ashlands, clear of shunned locations, villages, builds and wards,
        /// and at least <c>keep</c> from <c>avoid</c>.
        /// </summary>
        private static bool Spot(LegendHome home, Vector3 avoid, float keep, out Vector3 spot)
        {
            spot = Vector3.zero;
            WorldGenerator world = WorldGenerator.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (world == null || zones == null)
            {
                return false;
            }

            List<Vector3> occupied = new List<Vector3>();
            if (zones.m_locationInstances != null)
            {
                foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
                {
                    // A spot is at most To (220 m) from the home and must stay ClearOfPlaces (90
                    // m) from a place, so places more than 310 m out can never matter. The 360 m
                    // cut covers them.
                    if (Utils.DistanceXZ(instance.m_position, home.At) > 360f)
                    {
                        continue;
                    }
                    string name = AdminTools.LocationNameOf(instance) ?? "";
                    foreach (string place in Shunned)
                    {
                        // "Village" matches anywhere in the name, ignoring case. The other shunned
                        // names only match as an ordinal prefix.
                        if (name.StartsWith(place, StringComparison.Ordinal) || (place == "Village" && name.IndexOf(place, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            occupied.Add(instance.m_position);
                            break;
                        }
                    }
                }
            }
            float water = zones.m_waterLevel;

            for (int i = 0; i < Tries; i++)
            {
                // Random.insideUnitCircle can return a zero vector, whose normalized form is zero.
                // The spot is then the home itself, and it is still held to the checks below.
                Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                float distance = UnityEngine.Random.Range(From, To);
                Vector3 at = new Vector3(home.At.x + dir.x * distance, 0f, home.At.z + dir.y * distance);
                // The spot is measured from the world origin against WorldShape.Edge, so nothing
                // is laid past the edge.
                if (Utils.DistanceXZ(at, avoid) < keep || at.magnitude > WorldShape.Edge)
                {
                    continue;
                }
                if ((world.GetBiome(at) & home.Land) == 0)
                {
                    continue;
                }
                float height = world.GetHeight(at.x, at.z);
                // The ground must be at least 2 m above the water level.
                if (height < water + 2f || Steep(world, at, height))
                {
                    continue;
                }
                // The lava test is only made when the home's land is the Ashlands.
                if (home.Land == Heightmap.Biome.AshLands && ZoneSystem.IsLavaPreHeightmap(at, 0.6f))
                {
                    continue; // not on the Ashlands' lava
                }
                bool clear = false;
                foreach (Vector3 place in occupied)
                {
                    if (Utils.DistanceXZ(place, at) < ClearOfPlaces)
                    {
                        clear = true;
                        break;
                    }
                }
                // clear here means a shunned place was found close. Any of these tests sends the
                // loop on to another try.
                if (clear || ServerFar.InLocation(at) || VillageLife.Near(at, ClearOfPlaces) != null || Based(at))
                {
                    continue;
                }
                // The y is the generator's height, not the built terrain. Go finds the solid
                // height again when the cache rises.
                spot = new Vector3(at.x, height, at.z);
                return true;
            }
            return false;
        }

        /// <summary>True where a player's build or a ward stands within <see cref="ClearOfBuilds"/>.</summary>
        internal static bool Based(Vector3 at)
        {
            return ServerFar.BuiltNear(at, ClearOfBuilds) || ServerFar.WardNear(at, ClearOfBuilds);
        }

        /// <summary>
        /// Lays, or moves, this world's cache for one legendary near a given spot. Returns the new cache's stamp,
        /// or 0 when there is no cache to lay or no ground was found.
        /// </summary>
        internal static long LayNear(Legend legend, Vector3 near)
        {
            if (!Server || legend == null || string.IsNullOrEmpty(legend.Id) || EnvMan.instance == null || WorldGenerator.instance == null)
            {
                return 0L;
            }
            Load();
            // A legendary with no home of its own gets no cache here, even though the cache is
            // laid around near.
            LegendHome home = LegendRumours.Home(legend);
            if (home == null)
            {
                return 0L;
            }
            // The cache is laid around the given spot, on the land found there, and the old one is carried off.
            LegendHome stone = new LegendHome
            {
                Id = legend.Id,
                Prefab = legend.Prefab,
                At = near,
                Reach = To,
                Source = home.Source,
                Land = WorldGenerator.instance.GetBiome(near),
            };
            Cache laid;
            if (Caches.TryGetValue(legend.Id, out laid) && !laid.Taken)
            {
                Clear(laid);
            }
            // The retry block is dropped so a call from here lays at once.
            Retry.Remove(legend.Id);
            // With avoid set to near and keep at 80, the cache lands between 80 and 220 m from
            // near.
            Lay(legend, stone, near, EnvMan.instance.GetDay(), 80f);
            Cache now;
            return Caches.TryGetValue(legend.Id, out now) ? now.Stamp : 0L;
        }
        /// <summary>
        /// The spot is steep when any of the four points 4 m away on the axes differs from it by
        /// more than 3 m in height.
        /// </summary>
        private static bool Steep(WorldGenerator world, Vector3 at, float height)
        {
            float[] dx = { 4f, -4f, 0f, 0f };
            float[] dz = { 0f, 0f, 4f, -4f };
            for (int i = 0; i < 4; i++)
            {
                if (Mathf.Abs(world.GetHeight(at.x + dx[i], at.z + dz[i]) - height) > 3f)
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ server tick

        /// <summary>
        /// Destroys a cache's own chest and guards.
        /// </summary>
        private static void Clear(Cache cache)
        {
            if (cache == null || ZDOMan.instance == null)
            {
                return;
            }
            int gone = 0;
            // Things are gathered within 96 m, wider than Near, so guards that wandered or chased
            // are taken too.
            ServerFar.Around(cache.Spot, 96f, Nearby);
            // The matches are gathered first and destroyed after, so the shared Nearby list is not
            // changed while it is walked.
            List<ZDO> ours = new List<ZDO>();
            foreach (ZDO zdo in Nearby)
            {
                // Only what carries this cache's stamp is touched, so a newer cache's chest or
                // guards at the same place stay.
                if (zdo == null || !zdo.IsValid() || !Ours(zdo, cache))
                {
                    continue;
                }
                // A ZDO must also be stamped with this id as a chest or a guard.
                if (zdo.GetString(ChestKey, "") != cache.Id && zdo.GetString(GuardKey, "") != cache.Id)
                {
                    continue;
                }
                ours.Add(zdo);
            }
            Nearby.Clear();
            foreach (ZDO zdo in ours)
            {
                ServerFar.Destroy(zdo);
                gone++;
            }
            if (gone > 0)
            {
                Plugin.Log.LogInfo("Legendary caches: the cache of " + cache.Id + " was not taken in time, so it and its guards were carried off.");
            }
        }

        /// <summary>True for this cache's own chest or one of its own creatures, and not for one left there before.</summary>
        private static bool Ours(ZDO zdo, Cache cache)
        {
            // A ZDO with no stamp reads 0. Every laid cache has a non-zero tick stamp, so
            // unstamped ZDOs never count as ours.
            return zdo.GetLong(StampKey, 0L) == cache.Stamp;
        }

        /// <summary>The chest, found once and remembered, so nothing is searched for again about the same cache.</summary>
        private static ZDOID ChestOf(Cache cache)
        {
            if (cache == null || ZDOMan.instance == null)
            {
                return ZDOID.None;
            }
            // A remembered chest id is trusted while its ZDO still exists, which spares the area
            // search.
            if (!cache.Chest.IsNone())
            {
                ZDO known = ZDOMan.instance.GetZDO(cache.Chest);
                if (known != null && known.IsValid())
                {
                    return cache.Chest;
                }
            }
            ZDOID found = ZDOID.None;
            // The chest is searched for within 16 m, because it is raised on the spot itself.
            ServerFar.Around(cache.Spot, 16f, Nearby);
            foreach (ZDO zdo in Nearby)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetString(ChestKey, "") == cache.Id && Ours(zdo, cache))
                {
                    found = zdo.m_uid;
                    break;
                }
            }
            Nearby.Clear();
            // A chest that has gone resets the remembered id to None, and that change is saved.
            if (found != cache.Chest)
            {
                cache.Chest = found;
                _dirty = true;
            }
            // A chest seen for the first time marks the cache raised and clears its pending wait,
            // as if Made had reported it.
            if (!found.IsNone() && !cache.Raised)
            {
                cache.Raised = true;
                cache.RaisedAt = Time.time;
                cache.Pending = 0f;
                _dirty = true;
            }
            return found;
        }

        // ------------------------------------------------------------------ client tick

        private static void ClientTick(Player player)
        {
            if (Time.time < _nextClient)
            {
                return;
            }
            _nextClient = Time.time + ClientEvery;

            // Lit is refilled each tick, and Keep in the finally block puts out every beam not lit
            // again, even when Look throws.
            Lit.Clear();
            try
            {
                if (On && _known && ZoneSystem.instance != null)
                {
                    Look(player);
                }
            }
            finally
            {
                // Beams not lit on this tick go out.
                LegendBeams.Keep(Lit);
            }
        }

        private static void Look(Player player)
        {
            Vector3 at = player.transform.position;
            // Only one raise request is sent per client tick, for the first cache near enough.
            bool aloud = false;
            foreach (Cache cache in Caches.Values)
            {
                if (cache.Taken)
                {
                    continue;
                }
                float away = Utils.DistanceXZ(at, cache.Spot);
                if (away > BeamReach)
                {
                    continue;
                }
                // Claimed already: no beam.
                bool sawIt = Mine(player, cache);
                Legend owner = Find(cache.Id);
                if (!sawIt && owner != null && LegendBeams.Place(cache.Id, BeamAt(cache), LegendBeams.ColourOf(owner)))
                {
                    Lit.Add(cache.Id);
                }
                // Guards are only herded where a chest is known and the zone is loaded, so the
                // characters are there.
                if (away <= Near && !cache.Chest.IsNone() && ZoneSystem.instance.IsZoneLoaded(cache.Spot))
                {
                    Herd(cache, BeamAt(cache));
                }
                if (!aloud && away <= Near && ZoneSystem.instance.IsZoneLoaded(cache.Spot))
                {
                    // Two cases ask for a raise: no chest is known, or the player is within Close
                    // and the known chest's ZDO is not here. They share a 10 s timer. Otherwise
                    // the request is for fresh guards, on a 20 s timer, and never for a player who
                    // has claimed.
                    if (cache.Chest.IsNone() || (away < Close && ZDOMan.instance != null && ZDOMan.instance.GetZDO(cache.Chest) == null))
                    {
                        // No chest yet, or one that should be here is missing: ask for it to be raised.
                        if (Time.time < _nextRaise)
                        {
                            // continue moves on to the next cache, which may still send a request
                            // this tick.
                            continue;
                        }
                        _nextRaise = Time.time + 10f;
                    }
                    else if (sawIt || Time.time < _nextGuards)
                    {
                        continue;
                    }
                    else
                    {
                        _nextGuards = Time.time + 20f;
                    }

                    aloud = true;
                    ZPackage package = new ZPackage();
                    package.Write(cache.Id);
                    package.Write(cache.Stamp);
                    // The stamp goes with the request so the server can drop it if the cache has
                    // been laid again since.
                    Route(ServerUid(), RaiseCall, package, Raising);
                }
            }
        }

        /// <summary>Where a cache's beam points: its chest once it is raised, the ground at its spot until then.</summary>
        private static Vector3 BeamAt(Cache cache)
        {
            ZDO chest = !cache.Chest.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(cache.Chest) : null;
            if (chest != null && chest.IsValid())
            {
                return chest.GetPosition();
            }
            // Until the zone is loaded the spot's stored y is used, which is the generator height
            // from Spot.
            Vector3 spot = cache.Spot;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(spot) &&
                ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000))
            {
                spot.y = ground;
            }
            return spot;
        }

        /// <summary>True for a player who has claimed this cache already, by their own mark, the claim record or the chest's list.</summary>
        private static bool Mine(Player player, Cache cache)
        {
            // The player's own mark is checked first. It works even before the server's claim list
            // has arrived.
            if (Marked(player, cache.Id))
            {
                return true;
            }
            string key = LocalKey(player);
            // With no key the claim records cannot be checked, so only the mark above counts.
            if (key.Length == 0)
            {
                return false;
            }
            HashSet<string> claimed;
            if (Claims.TryGetValue(cache.Id, out claimed) && claimed.Contains(key))
            {
                return true;
            }
            ZDO chest = !cache.Chest.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(cache.Chest) : null;
            return chest != null && chest.IsValid() && Listed(chest.GetString(ClaimKey, ""), key);
        }

        /// <summary>True for a comma separated list that holds this key whole.</summary>
        private static bool Listed(string list, string key)
        {
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            // Whole entries are compared, so "ab" is not found inside "abc".
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i], key, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True for a cache this player's own mark says is claimed.</summary>
        internal static bool Marked(Player player, string id)
        {
            string list;
            return player != null && !string.IsNullOrEmpty(id) && player.m_customData.TryGetValue(MarkKey, out list) && Listed(list, id);
        }

        private static void Mark(Player player, string id)
        {
            // An id holding a comma would split the list, so it is never written.
            if (player == null || string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0 || Marked(player, id))
            {
                return;
            }
            string list;
            if (!player.m_customData.TryGetValue(MarkKey, out list))
            {
                list = "";
            }
            // The mark is kept on the player's custom data, so it goes with the character to other
            // worlds. Marked is checked by cache id only.
            player.m_customData[MarkKey] = list.Length > 0 ? list + "," + id : id;
        }

        /// <summary>
        /// This player's own claim key: the bare platform id, or <c>p</c> and the player id when there is none.
        /// </summary>
        private static string LocalKey(Player player)
        {
            // The platform id comes first. The "p"-prefixed player id is used only when there is
            // none, and an empty key means no claim can be recorded.
            string key = Clean(PlayerIds.Bare(AdminLock.LocalFullId()));
            if (key.Length > 0)
            {
                return key;
            }
            long id = player != null ? player.GetPlayerID() : 0L;
            return id != 0L ? "p" + id.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// The claim key of a sender: taken from the server's own peer record, never from the package. The local
        /// player when the sender is this host.
        /// </summary>
        private static string ClaimOf(long sender)
        {
            if (ZNet.instance == null)
            {
                return "";
            }
            // On a listen server the host's own requests come with its own uid and have no peer
            // entry, so the local key is used.
            if (sender == ZNet.GetUID())
            {
                return LocalKey(Player.m_localPlayer);
            }
            return KeyOf(ZNet.instance.GetPeer(sender));
        }

        private static string KeyOf(ZNetPeer peer)
        {
            if (peer == null)
            {
                return "";
            }
            // The key comes from the peer's socket host name, so a client cannot claim under
            // another player's key.
            string key = Clean(PlayerIds.Bare(AdminLock.FullId(peer.m_socket != null ? peer.m_socket.GetHostName() : null)));
            if (key.Length > 0)
            {
                return key;
            }
            // The fallback player id is read from the peer's character ZDO. It is 0, and the key
            // is empty, until that character exists.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            return id != 0L ? "p" + id.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// A key without the separators the records use (<c>,</c>, <c>|</c> and <c>;</c>) and without whitespace,
        /// so a key cannot split or corrupt a list or a saved line.
        /// </summary>
        private static string Clean(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            StringBuilder clean = new StringBuilder(key.Length);
            for (int i = 0; i < key.Length; i++)
            {
                char letter = key[i];
                // Removing these characters keeps a key from splitting a comma list or the
                // "|"-separated lines of the save file.
                if (letter == ',' || letter == '|' || letter == ';' || char.IsWhiteSpace(letter))
                {
                    continue;
                }
                clean.Append(letter);
            }
            return clean.ToString();
        }

        private static bool HasClaimed(string id, string key)
        {
            HashSet<string> claimed;
            return !string.IsNullOrEmpty(key) && Claims.TryGetValue(id, out claimed) && claimed.Contains(key);
        }

        /// <summary>
        /// Puts a player's key onto a cache's claim list, and onto the chest's own list. Called on the server.
        /// </summary>
        private static void Claim(Cache cache, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            HashSet<string> claimed;
            if (!Claims.TryGetValue(cache.Id, out claimed))
            {
                claimed = new HashSet<string>(StringComparer.Ordinal);
                Claims[cache.Id] = claimed;
            }
            // Adding a key twice changes nothing and does not mark the record dirty.
            if (!claimed.Add(key))
            {
                return;
            }
            _dirty = true;

            ZDO chest = !cache.Chest.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(cache.Chest) : null;
            if (chest != null && chest.IsValid())
            {
                // The chest's list is written sorted, so every holder sees the same text for the
                // same claims.
                List<string> sorted = new List<string>(claimed);
                sorted.Sort(StringComparer.Ordinal);
                chest.Set(ClaimKey, string.Join(",", sorted.ToArray()));
            }
        }

        /// <summary>True while a player who has not claimed the cache is within <see cref="BusyReach"/> of it.</summary>
        private static bool Busy(Cache cache)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready, are far, or have already claimed are not counted.
                if (peer == null || !peer.IsReady() || Utils.DistanceXZ(peer.m_refPos, cache.Spot) > BusyReach || HasClaimed(cache.Id, KeyOf(peer)))
                {
                    continue;
                }
                return true;
            }
            // A dedicated server has no local player to count.
            if (ZNet.instance.IsDedicated())
            {
                return false; // a headless server has no player of its own
            }
            Player player = Player.m_localPlayer;
            if (player != null && Utils.DistanceXZ(player.transform.position, cache.Spot) <= BusyReach && !Marked(player, cache.Id))
            {
                return !HasClaimed(cache.Id, LocalKey(player));
            }
            return false;
        }

        /// <summary>True when any of a cache's own guards is still alive, so the place is not empty.</summary>
        private static bool GuardsUp(Cache cache)
        {
            bool up = false;
            ServerFar.Around(cache.Spot, 96f, Nearby);
            foreach (ZDO zdo in Nearby)
            {
                // A guard without a health value counts as alive.
                if (zdo != null && zdo.IsValid() && zdo.GetString(GuardKey, "") == cache.Id && Ours(zdo, cache) &&
                    zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    up = true;
                    break;
                }
            }
            Nearby.Clear();
            return up;
        }

        /// <summary>
        /// The search area: a circle around the cache whose centre is set off from the real spot by a fixed
        /// hash of the cache, so the circle does not give the exact spot away.
        /// </summary>
        /// <param name="id">The legendary.</param>
        /// <param name="middle">What to draw instead while there is no cache.</param>
        /// <param name="reach">The radius to draw instead while there is no cache.</param>
        /// <param name="centre">The circle to draw.</param>
        /// <param name="radius">Its size.</param>
        /// <returns>False for no cache, so the table draws what it always drew.</returns>
        internal static bool Search(string id, Vector3 middle, float reach, out Vector3 centre, out float radius)
        {
            centre = middle;
            radius = reach;
            Cache cache;
            // Returning false leaves centre and radius as passed in, so the caller draws its own
            // circle.
            if (!On || string.IsNullOrEmpty(id) || !Caches.TryGetValue(id, out cache) || cache.Taken)
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            // A missing setting falls back to 120, and any value is held between 30 and 700.
            float knob = Mathf.Clamp(CircleSize != null ? CircleSize.Value : 120f, 30f, 700f);
            // The further from it, the wider the circle; each stone read after the first makes it 15% smaller,
            // down to half.
            float far = player != null ? Mathf.InverseLerp(BeamReach, 1500f, Utils.DistanceXZ(player.transform.position, cache.Spot)) : 1f;
            // Hints counts from 1, so subtracting one leaves the stones read. With Hints capped at
            // 6 the power is at most 0.85^5 ≈ 0.44, and the floor of 0.5 applies from there on.
            float spent = Mathf.Max(0.5f, Mathf.Pow(0.85f, Mathf.Max(0, Hints(player, id) - 1)));
            // Worked example with the size at 120, a player within 150 m and no stone read: far is
            // 0, so 120 × 0.4 = 48, which rounds to the nearest 5 for a radius of 50. The same
            // player after two stones: 120 × 0.4 × 0.7225 = 34.68, rounded to 35. The floor of 20
            // m holds whatever the size and stones.
            radius = Mathf.Max(20f, Mathf.Round(knob * Mathf.Lerp(0.4f, 1f, far) * spent / 5f) * 5f);
            // The offset comes from a hash of the cache's stamp, its id and the quantised radius, so the same
            // circle stays still and is the same for every player.
            int step = Mathf.RoundToInt(radius / 5f);
            // The offset basis 2166136261 and prime 16777619 are those of 32-bit FNV-1a. The
            // stamp's high and low halves are folded into the seed first, so a cache laid again
            // gets a new offset even with the same id.
            uint hash = 2166136261u ^ (uint)(cache.Stamp ^ (cache.Stamp >> 32));
            foreach (char letter in id)
            {
                hash = (hash ^ letter) * 16777619u;
            }
            // The radius step is hashed in too, so the circle's centre jumps when the radius
            // crosses a 5 m step, not on every small move of the player.
            hash = (hash ^ (uint)step) * 16777619u;
            // The low part of the hash picks the angle in 3600 steps, a tenth of a degree each.
            float angle = (hash % 3600u) / 3600f * Mathf.PI * 2f;
            // A different part of the hash puts the centre 0.30 to 0.65 of the radius from the
            // spot. With a radius of 50 the real spot lies 15 to 32.5 m from the drawn centre,
            // always inside the circle.
            float distance = 0.3f + (hash / 3600u % 100u) / 100f * 0.35f;
            centre = new Vector3(cache.Spot.x + Mathf.Cos(angle) * radius * distance,
                0f, cache.Spot.z + Mathf.Sin(angle) * radius * distance);
            return true;
        }

        /// <summary>
        /// 1 plus the number of this legendary's stones the player has read (<see cref="Hint"/>), at most 6.
        /// </summary>
        internal static int Hints(Player player, string id)
        {
            if (player == null || string.IsNullOrEmpty(id))
            {
                return 1;
            }
            int extra = 1;
            string list;
            if (player.m_customData.TryGetValue(StonesKey, out list) && !string.IsNullOrEmpty(list))
            {
                // Entries are "id@column@row", so matching on "id@" counts each stone of this
                // legendary once and no other legendary's.
                string among = id + "@";
                foreach (string mark in list.Split(','))
                {
                    if (mark.StartsWith(among, StringComparison.Ordinal))
                    {
                        extra += 1;
                    }
                }
            }
            // One more than the stones read, at most 6, so more than five stones add nothing.
            return Mathf.Min(extra, 6);
        }

        /// <summary>
        /// Records that the player has read a stone for this legendary, as <c>id@column@row</c> under
        /// <see cref="StonesKey"/>. One stone counts once.
        /// </summary>
        internal static void Hint(Player player, string id, Vector3 stone)
        {
            // Ids holding ',' or '@' would break the entry's format, so nothing is recorded for
            // them.
            if (!On || player == null || string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0 || id.IndexOf('@') >= 0)
            {
                return;
            }
            // Stones are snapped to an 8 m grid, so the same stone read twice, at a slightly
            // different point, still counts once. x = 103 gives 103 / 8 = 12.875, column 13.
            int column = Mathf.RoundToInt(stone.x / 8f);
            int row = Mathf.RoundToInt(stone.z / 8f);
            string mark = id + "@" + column.ToString(CultureInfo.InvariantCulture) + "@" + row.ToString(CultureInfo.InvariantCulture);
            string list;
            if (!player.m_customData.TryGetValue(StonesKey, out list))
            {
                list = "";
            }
            if (Listed(list, mark))
            {
                return;
            }
            player.m_customData[StonesKey] = list.Length > 0 ? list + "," + mark : mark;
        }

        // ------------------------------------------------------------------ client rpcs

        /// <summary>A client asks for a cache's chest or guards to rise; the server checks the cache and tells that client to raise them.</summary>
        private static void Raising(long sender, ZPackage package)
        {
            if (!Server || !On)
            {
                return;
            }
            try
            {
                string id = package.ReadString();
                long stamp = package.ReadLong();
                Cache cache;
                // The request is dropped if its stamp no longer matches, the cache is taken, or a
                // raise is still pending. Pending holds for From, used here as 30 s.
                if (!Caches.TryGetValue(id, out cache) || cache.Stamp != stamp || cache.Taken || Time.time < cache.Pending)
                {
                    return;
                }
                if (!ChestOf(cache).IsNone())
                {
                    // The chest stands: fresh guards only, for a player who has not claimed it, once the last
                    // ones are gone and have rested.
                    string keyed = ClaimOf(sender);
                    // No fresh guards within GuardRest (300 s) of the last ones, nor while any of
                    // them lives. A sender with no key gets none either.
                    if (keyed.Length == 0 || HasClaimed(id, keyed) || (cache.GuardsAt > 0f && Time.time < cache.GuardsAt + GuardRest) || GuardsUp(cache))
                    {
                        return;
                    }
                    // From (30) is reused as a 30 s wait here, covering the trip to the client and
                    // back through Made.
                    cache.Pending = Time.time + From;
                    ZPackage settle = new ZPackage();
                    settle.Write(id);
                    settle.Write(stamp);
                    settle.Write(cache.Spot);
                    // false tells Go to raise guards only.
                    settle.Write(false);
                    Route(sender, GoCall, settle, Go);
                    return;
                }
                if (cache.Raised)
                {
                    // Raised once but the chest is gone: after a short wait the cache is moved, or given up when
                    // it cannot be laid again.
                    if (Time.time < cache.RaisedAt + From)
                    {
                        return;
                    }
                    Legend legend = Find(id);
                    LegendHome home = legend != null ? LegendRumours.Home(legend) : null;
                    Clear(cache);
                    if (legend != null && home != null && EnvMan.instance != null)
                    {
                        Plugin.Log.LogInfo("Legendary caches: the chest of the cache of " + legend.Prefab + " was broken, so the cache was moved.");
                        Lay(legend, home, cache.Spot, EnvMan.instance.GetDay());
                    }
                    else
                    {
                        // With no legendary or home to lay it for, the cache is marked taken, so
                        // no one asks for it again.
                        cache.Taken = true;
                        cache.Day = EnvMan.instance != null ? EnvMan.instance.GetDay() : cache.Day;
                        _dirty = true;
                    }
                    return;
                }
                // A player's base has come up near the spot: the cache is moved rather than raised there.
                if (Based(cache.Spot))
                {
                    Legend owned = Find(id);
                    LegendHome home = owned != null ? LegendRumours.Home(owned) : null;
                    if (owned != null && home != null && EnvMan.instance != null)
                    {
                        Plugin.Log.LogInfo("Legendary caches: a player base stands near the cache of "
                            + owned.Prefab + ", so it was moved.");
                        Lay(owned, home, cache.Spot, EnvMan.instance.GetDay());
                    }
                    return;
                }
                cache.Pending = Time.time + From;
                ZPackage package2 = new ZPackage();
                package2.Write(id);
                package2.Write(stamp);
                package2.Write(cache.Spot);
                // true tells Go to raise the chest along with the guards.
                package2.Write(true);
                Route(sender, GoCall, package2, Go);
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>
        /// The server says to raise a cache here: the chest and guards, or the guards alone. Nothing rises on
        /// water or lava. What rose is reported back to the server.
        /// </summary>
        private static void Go(long sender, ZPackage package)
        {
            // Only the server may tell a client to raise things, so packages from other peers are
            // ignored.
            if (sender != ServerUid() || Player.m_localPlayer == null || ZoneSystem.instance == null)
            {
                return;
            }
            try
            {
                string id = package.ReadString();
                long stamp = package.ReadLong();
                Vector3 spot = package.ReadVector3();
                bool claiming = package.ReadBool();
                Legend legend = Find(id);
                LegendHome home = legend != null ? LegendRumours.Home(legend) : null;
                // Nothing rises in an unloaded zone, where the solid height cannot be read. No
                // Made is sent, so the server's Pending runs out and a later request tries again.
                if (home == null || !ZoneSystem.instance.IsZoneLoaded(spot))
                {
                    return;
                }
                Vector3 at = spot;
                float ground;
                if (ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
                {
                    // The chest sits 5 cm above the solid height.
                    at.y = ground + 0.05f;
                }
                // Ground within 0.5 m above the water level counts as water.
                bool water = at.y < ZoneSystem.instance.m_waterLevel + 0.5f;
                bool lava = home.Land == Heightmap.Biome.AshLands && ZoneSystem.instance.IsLava(at, false);
                List<ZDOID> guards = new List<ZDOID>();
                ZDOID chest = ZDOID.None;
                // The tier is the higher of the legendary's own and its land's.
                int tier = Mathf.Max(LegendRumours.TierOf(legend), LegendRumours.LandTier(home.Land));
                if (!claiming)
                {
                    if (!water && !lava)
                    {
                        Raise(home.Land, tier, at, guards);
                        Tag(guards, id, stamp, at);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("rumour_cache_guards", SupporterLegendaries.NameOf(legend)));
                    }
                }
                else if (!water && !lava)
                {
                    // With tier 5 the chest gets 4 as its first value and 4 + 5 / 2 = 6 as its
                    // second, by integer division. If the chest cannot be made, nothing is
                    // reported and the server wait runs out.
                    if (!SiegeLoot.Chest(at, Mathf.Clamp(tier - 1, 0, 6), 4 + tier / 2, out chest))
                    {
                        return;
                    }
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(chest) : null;
                    if (zdo != null)
                    {
                        zdo.Set(ChestKey, id);
                        zdo.Set(StampKey, stamp);
                        // Persistent, so the chest is kept in the world save when its zone
                        // unloads.
                        zdo.Persistent = true;
                    }
                    Raise(home.Land, tier, at, guards);
                    Tag(guards, id, stamp, at);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("rumour_cache_found", SupporterLegendaries.NameOf(legend)));
                }
                // Made is sent even when water or lava stopped everything. Claiming with no chest
                // is how the server learns to move the cache.
                ZPackage made = new ZPackage();
                made.Write(id);
                made.Write(stamp);
                made.Write(claiming);
                made.Write(chest);
                made.Write(guards.Count);
                foreach (ZDOID guard in guards)
                {
                    made.Write(guard);
                }
                Route(ServerUid(), MadeCall, made, Made);
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        /// <summary>Marks freshly raised guards as this cache's and sets them to patrol its spot.</summary>
        private static void Tag(List<ZDOID> guards, string id, long stamp, Vector3 at)
        {
            foreach (ZDOID guard in guards)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(guard) : null;
                if (zdo != null)
                {
                    zdo.Set(GuardKey, id);
                    zdo.Set(StampKey, stamp);
                    zdo.Set(ZDOVars.s_patrolPoint, at);
                    zdo.Set(ZDOVars.s_patrol, true);
                }
            }
        }

        /// <summary>True for a living creature (not a player) marked as one of this cache's guards.</summary>
        private static bool GuardOf(Character one, string id, out ZNetView view)
        {
            view = one != null && !one.IsPlayer() && !one.IsDead() ? one.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            return zdo != null && zdo.GetString(GuardKey, "") == id;
        }

        /// <summary>
        /// Keeps a cache's guards near its chest: a short wander, a capped chase, and, for the guards this client
        /// owns, a patrol point at the chest.
        /// </summary>
        private static void Herd(Cache cache, Vector3 chest)
        {
            Kin.Clear();
            Character.GetCharactersInRange(chest, Near, Kin);
            foreach (Character one in Kin)
            {
                ZNetView view;
                if (!GuardOf(one, cache.Id, out view))
                {
                    continue;
                }
                MonsterAI alert = one.GetComponent<MonsterAI>();
                if (alert != null)
                {
                    // Only lowered: a guard whose own wander range is already under Leash keeps
                    // it.
                    alert.m_randomMoveRange = Mathf.Min(alert.m_randomMoveRange, Leash);
                    // A chase distance of 0 or less is replaced with Chase.
                    if (alert.m_maxChaseDistance <= 0f || alert.m_maxChaseDistance > Chase)
                    {
                        alert.m_maxChaseDistance = Chase;
                    }
                }
                // Only the owner writes the patrol point, and only when none is set. Tag already
                // sets one on guards just raised.
                if (view.IsOwner() && !view.GetZDO().GetBool(ZDOVars.s_patrol, false))
                {
                    view.GetZDO().Set(ZDOVars.s_patrolPoint, chest);
                    view.GetZDO().Set(ZDOVars.s_patrol, true);
                }
            }
            Kin.Clear();
        }

        /// <summary>
        /// Alerts a cache's own guards within <see cref="AlertReach"/> of a spot.
        /// </summary>
        /// <returns>The number of guards alerted.</returns>
        internal static int Alert(string id, Vector3 at)
        {
            int woken = 0;
            Kin.Clear();
            Character.GetCharactersInRange(at, AlertReach, Kin);
            foreach (Character one in Kin)
            {
                ZNetView view;
                if (!GuardOf(one, id, out view))
                {
                    continue;
                }
                BaseAI ai = one.GetBaseAI();
                if (ai != null)
                {
                    ai.Alert();
                    woken++;
                }
            }
            Kin.Clear();
            return woken;
        }

        /// <summary>
        /// Stands up a cache's guards by what lives in that land (the Swamp's when the land has none listed):
        /// more bodies and higher levels for a higher tier over the land's own, and one chief.
        /// </summary>
        private static void Raise(Heightmap.Biome land, int tier, Vector3 at, List<ZDOID> into)
        {
            Guard set;
            if (!Guards.TryGetValue(land, out set))
            {
                // Lands without a guard set of their own take the Swamp's.
                set = Guards[Heightmap.Biome.Swamp];
            }
            // Worked example, tier 5 on a land of tier 3: need is 2, target 2 + 5 / 2 = 4 bodies,
            // lead level 3. The chief gets min(3, 3 + 0) = 3.
            int need = Mathf.Clamp(tier - LegendRumours.LandTier(land), 0, 2);
            int target = Mathf.Clamp(2 + tier / 2, 2, 5);
            int lead = 1 + need;

            string name;
            for (int i = 0; i < target; i++)
            {
                // Starting at i and wrapping through the names spreads the bodies over the kinds,
                // skipping any prefab that is not loaded.
                name = Existing(set.Bodies, i);
                if (name == null)
                {
                    continue;
                }
                SagaBounties.Raise(name, 1, at, lead, null, into);
            }

            // One chief is picked at random. If none of the chief prefabs is loaded, there is no
            // chief.
            string chief = Existing(set.Chiefs, UnityEngine.Random.Range(0, set.Chiefs.Length));
            if (chief != null)
            {
                // The chief's level never goes above 3, and tier 6 or more adds one.
                SagaBounties.Raise(chief, 1, at, Mathf.Min(3, lead + (tier >= 6 ? 1 : 0)), null, into);
            }
        }

        /// <summary>
        /// Returns the first loaded prefab name, starting at start and going round the array.
        /// Returns null when none is loaded or the scene is not ready.
        /// </summary>
        private static string Existing(string[] names, int start)
        {
            if (names == null || names.Length == 0 || ZNetScene.instance == null)
            {
                return null;
            }
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[(start + i) % names.Length];
                if (ZNetScene.instance.GetPrefab(name) != null)
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes in what a client has raised for a cache: the guards alone, or the chest and its guards. A chest
        /// that could not rise moves the cache.
        /// </summary>
        private static void Made(long sender, ZPackage package)
        {
            if (!Server)
            {
                return;
            }
            try
            {
                string id = package.ReadString();
                long stamp = package.ReadLong();
                bool claiming = package.ReadBool();
                ZDOID chest = package.ReadZDOID();
                // The guard count is read from a client package, so it is held to 0..16. The guard
                // ids are only read to get past them, and the server does not keep them.
                int count = Mathf.Clamp(package.ReadInt(), 0, 16);
                for (int i = 0; i < count; i++)
                {
                    package.ReadZDOID();
                }
                Cache cache;
                if (!Caches.TryGetValue(id, out cache) || cache.Stamp != stamp || cache.Taken)
                {
                    return;
                }
                // The pending wait is cleared as soon as any answer comes for the current stamp.
                cache.Pending = 0f;
                if (!claiming)
                {
                    // Guards only: all there is to record is when they rose.
                    if (count > 0)
                    {
                        cache.GuardsAt = Time.time;
                        Plugin.Log.LogInfo("Legendary caches: " + count.ToString(CultureInfo.InvariantCulture)
                            + " new guards rose at the cache of " + id + " for a player who has not taken it yet.");
                    }
                    return;
                }
                // Go sends no Made when the chest fails to form, so a claiming report without a
                // chest means water or lava was found.
                if (chest.IsNone())
                {
                    // The client found water or lava under the spot.
                    Legend drowned = Find(id);
                    LegendHome home = drowned != null ? LegendRumours.Home(drowned) : null;
                    if (drowned != null && home != null && EnvMan.instance != null)
                    {
                        Plugin.Log.LogInfo("Legendary caches: the ground under the cache of " + drowned.Prefab
                            + " was water or lava, so it was moved.");
                        Lay(drowned, home, cache.Spot, EnvMan.instance.GetDay());
                    }
                    return;
                }
                cache.Chest = chest;
                // RaisedAt is kept from the first raise, so the 30 s wait in Raising counts from
                // when the chest first stood.
                if (!cache.Raised)
                {
                    cache.RaisedAt = Time.time;
                }
                cache.Raised = true;
                cache.GuardsAt = Time.time;
                _dirty = true;
                HashSet<string> claimed;
                // Claims made on an earlier chest are copied onto the new one, so players who
                // claimed still see it as claimed.
                if (Claims.TryGetValue(id, out claimed) && claimed.Count > 0 && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(chest);
                    if (zdo != null)
                    {
                        List<string> sorted = new List<string>(claimed);
                        sorted.Sort(StringComparer.Ordinal);
                        zdo.Set(ClaimKey, string.Join(",", sorted.ToArray()));
                    }
                }
                Plugin.Log.LogInfo("Legendary caches: the cache of " + id + " was raised with " + count.ToString(CultureInfo.InvariantCulture) + " guards.");
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        // ------------------------------------------------------------------ the chest takes no damage

        /// <summary>True for a piece that is a cache's chest.</summary>
        private static bool IsCacheChest(WearNTear piece)
        {
            ZNetView net = piece != null ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = net != null && net.IsValid() ? net.GetZDO() : null;
            // Any chest carrying a cache id counts, whatever its stamp.
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(ChestKey, ""));
        }

        /// <summary>A cache's chest takes no damage, locally or over the wire.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static bool CacheChestHit(WearNTear __instance)
        {
            try
            {
                // Returning false skips WearNTear.Damage, so the chest takes no damage.
                return !IsCacheChest(__instance);
            }
            catch
            {
                // If the check itself throws, the hit goes through as normal.
                return true;
            }
        }

        /// <summary>
        /// The routed damage call is blocked as well, so a hit that reaches the chest's owner over
        /// the network does nothing either.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static bool CacheChestRemoteHit(WearNTear __instance)
        {
            try
            {
                return !IsCacheChest(__instance);
            }
            catch
            {
                return true;
            }
        }

        // ------------------------------------------------------------------ opening

        /// <summary>
        /// When each cache chest may be asked about again after being opened, so opening it over and over does
        /// not send a claim each time.
        /// </summary>
        private static readonly Dictionary<string, float> Opened = new Dictionary<string, float>(StringComparer.Ordinal);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static void Opening(Container container)
        {
            if (!On || container == null || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                ZNetView net = container.GetComponent<ZNetView>();
                ZDO chest = net != null && net.IsValid() ? net.GetZDO() : null;
                string id = chest != null ? chest.GetString(ChestKey, "") : "";
                // Keyed by the chest too, so each chest is its own.
                string key = chest != null ? id + "|" + chest.m_uid : "";
                float at;
                if (string.IsNullOrEmpty(id) || (Opened.TryGetValue(key, out at) && Time.time < at))
                {
                    return;
                }
                // Opening again within 5 s sends nothing more.
                Opened[key] = Time.time + 5f;
                // The guards near the chest are woken on every accepted opening, even by a player
                // who has already claimed.
                Alert(id, container.transform.position);
                Legend owner = Find(id);
                // A player whose own mark says claimed only gets the message. No request goes to
                // the server.
                if (Marked(Player.m_localPlayer, id))
                {
                    if (owner != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("rumour_cache_yours", SupporterLegendaries.NameOf(owner)));
                    }
                    return;
                }
                ZPackage package = new ZPackage();
                package.Write(id);
                package.Write(chest.m_uid);
                package.Write(container.transform.position);
                package.Write(LegendFinds.Had(Player.m_localPlayer));
                Route(ServerUid(), AskCall, package, Asked);
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        private static void Asked(long sender, ZPackage package)
        {
            if (!Server || !On)
            {
                return;
            }
            try
            {
                string id = package.ReadString();
                ZDOID chest = package.ReadZDOID();
                Vector3 at = package.ReadVector3();
                string claimGiven = package.ReadString();
                Legend legend = Find(id);
                Cache cache;
                // The chest id must be the cache's current chest, so an older chest or any other
                // container cannot be claimed through.
                if (legend == null || !Caches.TryGetValue(id, out cache) || cache.Taken || chest.IsNone() || ChestOf(cache) != chest)
                {
                    return;
                }
                string keyed = ClaimOf(sender);
                // A sender without a key cannot be recorded, so nothing is given.
                if (keyed.Length == 0)
                {
                    return;
                }
                if (HasClaimed(id, keyed))
                {
                    Tell(sender, "rumour_cache_yours", id);
                    return;
                }
                // Recorded before anything is given, so each player claims the cache once.
                Claim(cache, keyed);
                // Random.value is at least 0.25 three times in four, so a player who already owns
                // it gets another copy one time in four.
                if (LegendFinds.Owned(claimGiven, id) && UnityEngine.Random.value >= 0.25f)
                {
                    // Already owned: usually nothing more, but a 25% chance of another copy.
                    Tell(sender, "rumour_cache_had", id);
                    return;
                }
                LegendFinds.Grant(sender, legend, true, at, chest);
                // The client marks the cache as claimed on every reply. It shows only the "had"
                // and "yours" messages itself.
                Tell(sender, "claimed", id);
                Plugin.Log.LogInfo("Legendary caches: the cache of " + legend.Prefab + " was opened and its legendary given to one more player, "
                    + Claims[id].Count.ToString(CultureInfo.InvariantCulture) + " so far.");
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        private static void Tell(long target, string key, string id)
        {
            ZPackage package = new ZPackage();
            package.Write(key);
            package.Write(id);
            Route(target, ToldCall, package, Told);
        }

        private static void Told(long sender, ZPackage package)
        {
            if (sender != ServerUid() || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                string key = package.ReadString();
                string id = package.ReadString();
                Legend legend = Find(id);
                if (legend == null)
                {
                    return;
                }
                // Any reply from the server marks the cache on the player, even one that says it
                // was theirs already.
                Mark(Player.m_localPlayer, id);
                if (key == "rumour_cache_had" || key == "rumour_cache_yours")
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T(key, SupporterLegendaries.NameOf(legend)));
                }
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        // ------------------------------------------------------------------ the places, sent late

        private static void PlacesAsked(long sender, ZPackage package)
        {
            if (Server)
            {
                // Each asking client gets the record for itself alone.
                Send(sender);
            }
        }

        /// <summary>Every decided home, every cache and every claim, for <paramref name="target"/>, or everyone (target 0).</summary>
        private static void Send(long target)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            List<Legend> known = new List<Legend>();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (LegendRumours.Decided(legend))
                {
                    known.Add(legend);
                }
            }
            package.Write(known.Count);
            foreach (Legend legend in known)
            {
                LegendHome home = LegendRumours.Home(legend);
                package.Write(legend.Id);
                package.Write(home != null);
                if (home != null)
                {
                    package.Write(home.At);
                    package.Write(home.Reach);
                    package.Write(home.Source ?? "");
                    package.Write(home.Chest);
                    package.Write((int)home.Land);
                    package.Write(home.Quarter);
                    package.Write(home.Band);
                    package.Write(home.Stars);
                }
            }
            package.Write(Caches.Count);
            foreach (Cache cache in Caches.Values)
            {
                package.Write(cache.Id);
                package.Write(cache.Spot);
                package.Write(cache.Stamp);
                package.Write(cache.Day);
                package.Write(cache.Chest);
                package.Write(cache.Taken);
            }
            package.Write(Claims.Count);
            foreach (KeyValuePair<string, HashSet<string>> claim in Claims)
            {
                package.Write(claim.Key);
                package.Write(claim.Value.Count);
                foreach (string key in claim.Value)
                {
                    package.Write(key);
                }
            }
            // Target 0 goes to every peer, and only when there are any.
            if (target == 0L)
            {
                if (ZNet.instance.GetPeers().Count > 0)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, PlacesCall, package);
                }
            }
            else if (target != ZNet.GetUID())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(target, PlacesCall, package);
            }
        }

        /// <summary>Takes in the homes, caches and claims the server sends.</summary>
        private static void Places(long sender, ZPackage package)
        {
            // Only a client takes this in, and only from the server. A host keeps its own record.
            if (Server || sender != ServerUid())
            {
                return;
            }
            try
            {
                // The counts come from the network, so each is held to a limit before looping.
                int homed = Mathf.Clamp(package.ReadInt(), 0, 4096);
                // The homes known before are dropped, so ones the server no longer has go away.
                LegendRumours.Forget();
                for (int i = 0; i < homed; i++)
                {
                    string id = package.ReadString();
                    if (!package.ReadBool())
                    {
                        // A legendary sent with no home is still recorded as decided.
                        LegendRumours.Take(id, null);
                        continue;
                    }
                    Legend legend = Find(id);
                    LegendHome home = new LegendHome
                    {
                        Id = id,
                        Prefab = legend != null ? legend.Prefab : "",
                        At = package.ReadVector3(),
                        Reach = package.ReadSingle(),
                        Source = package.ReadString(),
                        Chest = package.ReadBool(),
                        Land = (Heightmap.Biome)package.ReadInt(),
                        Quarter = Mathf.Clamp(package.ReadInt(), 0, 7),
                        Band = Mathf.Clamp(package.ReadInt(), 0, 2),
                        Stars = package.ReadInt(),
                    };
                    LegendRumours.Take(id, home);
                }

                int caches = Mathf.Clamp(package.ReadInt(), 0, 4096);
                // Each package replaces the whole cache list.
                Caches.Clear();
                for (int i = 0; i < caches; i++)
                {
                    Cache cache = new Cache
                    {
                        Id = package.ReadString(),
                        Spot = package.ReadVector3(),
                        Stamp = package.ReadLong(),
                        Day = package.ReadInt(),
                        Chest = package.ReadZDOID(),
                        Taken = package.ReadBool()
                    };
                    Caches[cache.Id] = cache;
                }

                // An older server sends no claims.
                Claims.Clear();
                // The claims come last, so a package that ends before them leaves the client with
                // none.
                if (package.GetPos() < package.Size())
                {
                    int claims = Mathf.Clamp(package.ReadInt(), 0, 4096);
                    for (int i = 0; i < claims; i++)
                    {
                        string id = package.ReadString();
                        int count = Mathf.Clamp(package.ReadInt(), 0, 100000);
                        HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                        for (int k = 0; k < count; k++)
                        {
                            keys.Add(package.ReadString());
                        }
                        Claims[id] = keys;
                    }
                }
                // Set only after the whole package has been read. A package that fails part way
                // leaves the client asking again.
                _known = true;
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        // ------------------------------------------------------------------ /where

        /// <summary>The caches part of the where reply for a legendary. Empty in a world where caches are off.</summary>
        internal static string Describe(Legend legend)
        {
            if (!On || legend == null || string.IsNullOrEmpty(legend.Id))
            {
                return "";
            }
            Cache cache;
            if (!Caches.TryGetValue(legend.Id, out cache))
            {
                if (!LegendRumours.Open(legend))
                {
                    return ""; // not open yet, so not worth a line
                }
                return Loc.T("legend_where_cache_none");
            }
            // The day the cache moves on: its day plus Days. On day 12 with 5 days this is 17.
            string back = (cache.Day + Days).ToString(CultureInfo.InvariantCulture);
            if (cache.Taken)
            {
                return Loc.T("legend_where_cache_taken", back);
            }
            int taken;
            HashSet<string> cleared;
            taken = Claims.TryGetValue(legend.Id, out cleared) ? cleared.Count : 0;
            return Loc.T("legend_where_cache", Mathf.RoundToInt(cache.Spot.x).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(cache.Spot.z).ToString(CultureInfo.InvariantCulture), back) + "\n" + Loc.T("legend_where_cache_claims", taken.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------ helpers

        internal static long PlayerOf(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return 0L;
            }
            if (sender == ZNet.GetUID())
            {
                // The host's own requests come with its uid, and the local player's id is used.
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }
            ZNetPeer peer = net.GetPeer(sender);
            ZDO zdo = peer != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // 0 when the peer or its character is not known yet. Missed and Found ignore 0.
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        internal static int PityOf(long player, string id)
        {
            Load();
            int owed;
            return Pity.TryGetValue(PityKey(player, id), out owed) ? owed : 0;
        }

        internal static void Missed(long player, string id)
        {
            if (player == 0L || string.IsNullOrEmpty(id))
            {
                return;
            }
            Load();
            string key = PityKey(player, id);
            int owed;
            // Each miss adds one to this player's count for this legendary. Found removes the
            // entry.
            Pity[key] = (Pity.TryGetValue(key, out owed) ? owed : 0) + 1;
            // Only marked for saving, not for sending. Clients are not told of pity.
            _saveDue = true;
        }

        internal static void Found(long player, string id)
        {
            if (player == 0L || string.IsNullOrEmpty(id))
            {
                return;
            }
            Load();
            if (Pity.Remove(PityKey(player, id)))
            {
                _saveDue = true;
            }
        }

        private static string PityKey(long player, string id)
        {
            // "player|id", for example "42|Sword". Load rebuilds the same key from the second and
            // third fields of a "p" line.
            return player.ToString(CultureInfo.InvariantCulture) + "|" + id;
        }

        private static Legend Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend != null && string.Equals(legend.Id, id, StringComparison.Ordinal))
                {
                    return legend;
                }
            }
            return null;
        }

        private static long ServerUid()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }
            if (ZNet.instance.IsServer())
            {
                return ZNet.GetUID();
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null ? peer.m_uid : 0L;
        }

        /// <summary>
        /// Sent locally when the target is this host, since a routed call to oneself does not come
        /// back through here.
        /// </summary>
        private static void Route(long target, string call, ZPackage package, Action<long, ZPackage> here)
        {
            if (target == 0L || ZRoutedRpc.instance == null)
            {
                return;
            }
            if (target == ZNet.GetUID())
            {
                package.SetPos(0); // the routed path reads it from the front, and so must the local one
                here(target, package);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, call, package);
        }

        private static bool _dirty;
        private static bool _saveDue;
        private static string _path;
        private static World _loadedFor;

        private static void Load()
        {
            World world = ZNet.World;
            // Only the server loads, and only once per world object.
            if (world == null || !Server || world == _loadedFor)
            {
                return;
            }
            _loadedFor = world;
            // One file per world name, in the BepInEx config folder.
            _path = Path.Combine(Paths.ConfigPath, "cysara-legendcaches-" + world.m_name + ".txt");

            // Cleared even when no file exists, so a new world starts with no caches, claims or
            // pity.
            Caches.Clear();
            Pity.Clear();
            Claims.Clear();
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(_path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string[] parts = line.Split('|');
                    // Cache line: c|id|x|y|z|stamp|day|raised|taken. The chest id, pending wait
                    // and guard times are not saved, so ChestOf finds the chest again by its
                    // stamp.
                    if (parts.Length >= 9 && parts[0] == "c")
                    {
                        Cache cache = new Cache
                        {
                            Id = parts[1],
                            Spot = new Vector3(Float(parts[2]), Float(parts[3]), Float(parts[4])),
                            Stamp = Long(parts[5]),
                            Day = (int)Long(parts[6]),
                            Raised = parts[7] == "1",
                            Taken = parts[8] == "1"
                        };
                        // A line with an empty id is dropped.
                        if (cache.Id.Length > 0)
                        {
                            Caches[cache.Id] = cache;
                        }
                    }
                    else if (parts.Length >= 3 && parts[0] == "k" && parts[1].Length > 0 && parts[2].Length > 0)
                    {
                        HashSet<string> claimed;
                        if (!Claims.TryGetValue(parts[1], out claimed))
                        {
                            claimed = new HashSet<string>(StringComparer.Ordinal);
                            Claims[parts[1]] = claimed;
                        }
                        claimed.Add(parts[2]);
                    }
                    else if (parts.Length >= 4 && parts[0] == "p")
                    {
                        // Pity line: p|player|id|count. The count is held to 0..100000.
                        Pity[parts[1] + "|" + parts[2]] = (int)Mathf.Clamp(Long(parts[3]), 0, 100000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever was read before the error is kept. Caches that are missing are laid
                // again on later ticks.
                Plugin.Log.LogWarning("Legendary caches: the cache record could not be read, so the caches are laid again: " + ex.Message);
            }
        }

        private static void Save()
        {
            if (string.IsNullOrEmpty(_path) || !Server)
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>();
                foreach (Cache cache in Caches.Values)
                {
                    lines.Add("c|" + cache.Id + "|" + Num(cache.Spot.x) + "|" + Num(cache.Spot.y) + "|" + Num(cache.Spot.z)
                        + "|" + cache.Stamp.ToString(CultureInfo.InvariantCulture) + "|" + cache.Day.ToString(CultureInfo.InvariantCulture)
                        + "|" + (cache.Raised ? "1" : "0") + "|" + (cache.Taken ? "1" : "0"));
                }
                // One line per claim: a cache and the key of a player who has claimed it.
                foreach (KeyValuePair<string, HashSet<string>> claim in Claims)
                {
                    foreach (string key in claim.Value)
                    {
                        lines.Add("k|" + claim.Key + "|" + key);
                    }
                }
                foreach (KeyValuePair<string, int> owed in Pity)
                {
                    lines.Add("p|" + owed.Key + "|" + owed.Value.ToString(CultureInfo.InvariantCulture));
                }
                // WriteAllLines overwrites the whole file, with UTF-8 and no byte order mark.
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Legendary caches: the cache record could not be saved: " + ex.Message);
            }
        }

        private static string Num(float value)
        {
            // Coordinates are kept to two decimals at most, in the invariant culture, so a comma
            // decimal separator never ends up in the file.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static float Float(string text)
        {
            float value;
            // A value that cannot be read becomes 0 and does not stop the load.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        private static long Long(string text)
        {
            long value;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0L;
        }

        private static void Warn(Exception ex)
        {
            // Only the first error of the process is logged. _warned is not reset between worlds.
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Legendary caches: something went wrong with a cache, so it is skipped this time. Everything else carries on. " + ex.Message);
            }
        }

        /// <summary>
        /// One cache per legendary id. Stamp tells its chest and guards apart from an earlier
        /// cache's. Pending, RaisedAt and GuardsAt are Time.time values and last only this session.
        /// </summary>
        private sealed class Cache
        {
            internal Vector3 Spot;
            internal long Stamp;
            internal int Day;
            internal bool Raised;
            internal bool Taken;
            internal float Pending;
            internal float RaisedAt;
            internal float GuardsAt;
            internal string Id = "";
            internal ZDOID Chest = ZDOID.None;
        }

        /// <summary>
        /// The creatures of one land: bodies to fill the guard count and chiefs, one of which
        /// leads.
        /// </summary>
        private sealed class Guard
        {
            internal readonly string[] Bodies;
            internal readonly string[] Chiefs;

            internal Guard(string[] bodies, string[] chiefs)
            {
                Bodies = bodies;
                Chiefs = chiefs;
            }
        }
    }
}
