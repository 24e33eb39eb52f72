// The villages' life: the places the world has raised, who holds them, how they grow, and what the folk hear of them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The life of the villages, kept by the server.
    ///
    /// Every village location the world has placed is a place: the clan that holds it, the growth
    /// it has earned, the levels built for it, its raids and the war's marks on it, all written to
    /// the folk file beside the world's other records. A place grows a level for every few days it
    /// is left in peace, sooner for errands and trade; each level it reaches is built onto it, a
    /// few pieces and one more of the folk. Players ask what is known of the villages and hear
    /// their news, and the server pays them through the same message.
    /// </summary>
    internal static class VillageLife
    {
        /// <summary>The Hearthguard, the first clan and the one a village is held by at the start.</summary>
        internal const int GOOD = 1;

        /// <summary>The ashen raiders.</summary>
        internal const int RAIDERS = 2;

        /// <summary>The days of growth one level takes.</summary>
        internal const int Days = 4;

        /// <summary>
        /// The highest level a place can grow to. LevelParts and FolkSpots each hold five rows, one
        /// per level, read at level minus one, and growth points are capped at TopLevel times Days,
        /// so twenty.
        /// </summary>
        private const int TopLevel = 5;
        /// <summary>
        /// The four message names this class registers: a player's ask, the server's list in
        /// answer, a told message, and a console verb sent up to the server.
        /// </summary>
        private const string AskRpc = "CysaRa_VillageLifeAsk";
        private const string ListRpc = "CysaRa_VillageLifeList";
        private const string TellRpc = "CysaRa_VillageLifeTell";
        private const string CommandRpc = "CysaRa_VillageLifeCommand";
        /// <summary>
        /// Seconds of Time.time between rounds of scanning the world's locations, growing places
        /// and letting the war claim.
        /// </summary>
        private const float ScanEvery = 10f;
        /// <summary>
        /// One place is looked at every two seconds, in turn, so with thirty places each is looked
        /// at about once a minute.
        /// </summary>
        private const float LookEvery = 2f;
        /// <summary>
        /// A player asks for news this often, unless AskSoon pulls the next ask closer.
        /// </summary>
        private const float AskEvery = 30f;
        /// <summary>
        /// The tick writes a changed record at most this often; Setback, Reset and a changing
        /// command still save at once.
        /// </summary>
        private const float SaveEvery = 60f;
        /// <summary>
        /// At most this many queued pieces are raised in one server tick, so a level's pieces
        /// spread over several frames.
        /// </summary>
        private const int PlacedEachTick = 8;
        /// <summary>
        /// The most places one answer carries; OnList clamps the count it reads to the same bound.
        /// </summary>
        private const int MostSent = 256;
        /// <summary>
        /// Within this flat distance a location or proxy is taken for the same place; Scan also
        /// skips any location this close to a known place.
        /// </summary>
        private const float SamePlace = 40f;
        /// <summary>
        /// How far from a trade the nearest place may stand and still take the trade's growth.
        /// </summary>
        private const float Reach = 40f;
        /// <summary>
        /// Growth a single trade earns: forty trades make the four points of one level.
        /// </summary>
        private const float TradeGrowth = 0.1f;

        /// <summary>
        /// Stable hashes of the ZDO prefab and keys that mark what the villages raised: AddHash
        /// holds the level that built a piece, and DressHash and WallHash are non-zero on dress and
        /// wall pieces. Look and BuiltNear sort ZDOs by these marks.
        /// </summary>
        private static readonly int ProxyHash = "LocationProxy".GetStableHashCode();
        private static readonly int AddHash = "MP_VillageAdd".GetStableHashCode();
        private static readonly int DressHash = "MP_VillageDress".GetStableHashCode();
        private static readonly int WallHash = "MP_VillageWall".GetStableHashCode();
        /// <summary>
        /// Prefabs counted as the village's own folk in BuiltNear, whether or not they carry a
        /// mark.
        /// </summary>
        private static readonly HashSet<int> FolkHashes = new HashSet<int>
        {
            "MP_Villager".GetStableHashCode(),
            "MP_VillageTrader".GetStableHashCode(),
            "MP_VillageBanner".GetStableHashCode(),
        };

        /// <summary>A place of the world's villages, as the server keeps it.</summary>
        internal sealed class Place
        {
            /// <summary>
            /// The location's position; KeyFor rounds its x and z into the place's key.
            /// </summary>
            public Vector3 Centre;
            /// <summary>
            /// True for the first village, the start location.
            /// </summary>
            public bool Start;
            public int Tier;
            /// <summary>
            /// The biome kind, -1 for a place that is not one of the six biome villages.
            /// </summary>
            public int Kind = -1;
            public int Culture;
            /// <summary>
            /// Nought means no clan has been given, and ClanOf then asks VillageBiomes for the one
            /// it starts under.
            /// </summary>
            public int Clan;
            /// <summary>
            /// Days of growth earned. The level is Points divided by Days, rounded down and capped
            /// at five: 9.5 points is level 2.
            /// </summary>
            public float Points;
            /// <summary>
            /// The last day Grow counted for the place, -1 before the first count.
            /// </summary>
            public int LastDay = -1;
            /// <summary>
            /// The highest level built so far; the tick looks again whenever it differs from
            /// LevelOf.
            /// </summary>
            public int Built;
            /// <summary>
            /// Written with RestUntil into the raid field of the folk file.
            /// </summary>
            public int RaidDay = -1;
            public double RestUntil;
            /// <summary>
            /// Faced is set once a layout facing has been recorded; Yaw is that facing, which Frame
            /// falls back to when neither location nor proxy can be found.
            /// </summary>
            public bool Faced;
            public float Yaw;
            /// <summary>
            /// Written together into the dress field of the folk file.
            /// </summary>
            public int DressSig;
            public int WallDay = -1;
            /// <summary>
            /// Save and Read here write and read none of the fields from here down; any record of
            /// them lies in what FactionWar.WriteWar appends and FactionWar.ReadWar takes.
            /// </summary>
            public int ThreatBy;
            public int ThreatDay = -1;
            /// <summary>
            /// Six entries, as many as Capitals has seats.
            /// </summary>
            public float[] Influence = new float[6];
            public float Tribute;
            public int TributeUntil = -1;
            public List<Helper> Helpers = new List<Helper>();
            public int Coast = -1;
            public float AttackBase;
            public bool Turned;
            public float TurnedAt;
        }

        /// <summary>What a player has heard of a village from the server.</summary>
        internal sealed class Known
        {
            /// <summary>
            /// What the list answer carries for a place; OnList fills the fields down to Left, and
            /// the rest are left to FactionWar.ReadList.
            /// </summary>
            public Vector3 Centre;
            public bool Start;
            public int Clan;
            public int Level;
            /// <summary>
            /// Days still needed for the next level; -1 when the place is at the top or growth is
            /// off.
            /// </summary>
            public float Left = -1f;
            public bool War;
            public int ThreatBy;
            public float Attack;
            public float Defence;
            public float Mine;
            public int TributeDays;
            public bool Capital;
        }

        /// <summary>One who has won favour for a side at a place.</summary>
        internal sealed class Helper
        {
            /// <summary>
            /// The helper's key, shown name, the side they helped and the favour they won.
            /// </summary>
            public string Key;
            public string Name;
            public int Side;
            public float Points;
        }

        /// <summary>A piece a level adds, with the pieces to try for it, first found wins.</summary>
        private sealed class Part
        {
            /// <summary>
            /// Tried in order by First; the first prefab the game knows is the one put up.
            /// </summary>
            public string[] Prefabs;
            public float X;
            public float Z;
            public float Yaw;

            /// <summary>
            /// X and Z are metres along the village's own axes and Yaw is added to the village's
            /// facing, so a part keeps its spot when the layout is turned.
            /// </summary>
            public Part(float x, float z, float yaw, params string[] prefabs)
            {
                X = x;
                Z = z;
                Yaw = yaw;
                Prefabs = prefabs;
            }
        }

        /// <summary>
        /// A piece queued by Place3 and put up by Raise; Setup runs on the new piece's ZDO to mark
        /// it.
        /// </summary>
        private sealed class Waiting
        {
            public string Prefab;
            public Vector3 At;
            public Quaternion Rotation;
            public Action<ZDO> Setup;
        }

        // What each level adds, in the village's own axis, set out round the square beyond the huts.
        private static readonly Part[][] LevelParts =
        {
            new[] { new Part(16f, 4f, 90f, "piece_chest_wood"), new Part(16f, -2f, 0f, "piece_groundtorch_wood") },
            new[] { new Part(-16f, 2f, 270f, "piece_bench01"), new Part(-16f, 5f, 270f, "piece_table") },
            new[] { new Part(4f, 17f, 180f, "piece_workbench"), new Part(8f, 17f, 180f, "piece_chest_barrel", "piece_chest_wood") },
            new[] { new Part(-6f, -17f, 0f, "piece_brazierfloor01", "piece_groundtorch_wood"), new Part(6f, -17f, 0f, "piece_brazierfloor01", "piece_groundtorch_wood") },
            new[] { new Part(0f, 20f, 180f, "piece_maypole", "piece_groundtorch_wood"), new Part(-4f, 20f, 180f, "piece_banner01"), new Part(4f, 20f, 180f, "piece_banner01") },
        };

        // Where the one of the folk each level brings stands.
        private static readonly Vector3[] FolkSpots =
        {
            new Vector3(12f, 0f, 10f), new Vector3(-12f, 0f, 10f), new Vector3(10f, 0f, -12f),
            new Vector3(-10f, 0f, -12f), new Vector3(0f, 0f, 14f),
        };

        /// <summary>
        /// Places is the server's list, filled by EnsureLoaded from the file and by Scan from the
        /// world; Heard and _heardNow are what this player has been told.
        /// </summary>
        private static readonly List<Place> Places = new List<Place>();
        private static readonly List<Known> Heard = new List<Known>();
        /// <summary>
        /// Replaced by a new list on each answer rather than cleared, so a list handed out earlier
        /// keeps its contents.
        /// </summary>
        private static List<Known> _heardNow = new List<Known>();
        /// <summary>
        /// Pieces waiting to go up; the server tick drains a few at a time and PlaceAll drains it
        /// whole.
        /// </summary>
        private static readonly Queue<Waiting> Queue = new Queue<Waiting>();
        /// <summary>
        /// The last ask time of each sender; an ask less than a second after the one before is
        /// dropped.
        /// </summary>
        private static readonly Dictionary<long, float> AskedAt = new Dictionary<long, float>();
        /// <summary>
        /// Pins and PinSlots are keyed by the rounded "x,z" of a heard village. PinSlots keeps the
        /// slot a pin was made for, so a pin is only remade when its slot changes.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> PinSlots = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The seat of each side, by the key of its place; null where a side has none.</summary>
        internal static readonly string[] Capitals = new string[6];

        /// <summary>The last day the war's dawn was reckoned, -1 before the first.</summary>
        internal static int WarDay = -1;

        /// <summary>
        /// The synced growth setting; while it is null growth counts as off.
        /// </summary>
        internal static Synced<bool> Growth;

        /// <summary>
        /// The folk file and the world it was read for. EnsureLoaded reads again when the world
        /// changes, and Save writes only while the running world is the one read.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        /// <summary>
        /// Set whenever a place changes; the tick saves while it is set, at most once a minute.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// These are Time.time marks; at nought the first tick scans, looks and saves at once.
        /// </summary>
        private static float _nextScan;
        private static float _nextLook;
        private static float _nextSave;
        private static float _nextAsk;
        /// <summary>
        /// Advanced before it is used, so the first place looked at is the second in the list, or
        /// the only one.
        /// </summary>
        private static int _lookIndex;
        /// <summary>
        /// Keeps the console command from being added twice.
        /// </summary>
        private static bool _commandAdded;

        /// <summary>Do the villages grow.</summary>
        internal static bool GrowthOn => Growth != null && Growth.Value && Village.On;

        /// <summary>Is anything that reads a place's holder, growth or raids on.</summary>
        internal static bool Wanted => Village.On && (GrowthOn || Oaths.On || SettlementSiege.RaidsOn ||
                                                      SettlementSiege.AssaultsOn || FactionBook.MoreOn || FactionWar.On);

        /// <summary>Village locations the world has seeded but not raised yet, kept out of the reckoning.</summary>
        internal static int ShelvedCount { get; private set; }

        /// <summary>Is the first village already on the map among the villages heard of.</summary>
        internal static bool StartPinned { get; private set; }

        /// <summary>Every place, in the order they were found.</summary>
        internal static List<Place> List
        {
            // Reading the list first makes sure the folk file of the running world has been read.
            get
            {
                EnsureLoaded();
                return Places;
            }
        }

        /// <summary>
        /// The same list as List, loaded the same way.
        /// </summary>
        internal static IEnumerable<Place> All => List;

        /// <summary>The villages the server's last answer told of.</summary>
        internal static List<Known> HeardNow => _heardNow;

        /// <summary>Every village heard of this session, each as last heard.</summary>
        internal static List<Known> HeardAll => Heard;

        /// <summary>
        /// Clears everything this class holds between worlds. Saving comes first, while the path
        /// and world still name the old record; after the clear it would write a record with no
        /// places. Pins are taken off the map before their dictionary is emptied.
        /// </summary>
        internal static void Reset()
        {
            Save();
            Places.Clear();
            Heard.Clear();
            _heardNow = new List<Known>();
            Queue.Clear();
            AskedAt.Clear();
            foreach (Minimap.PinData pin in Pins.Values)
            {
                if (pin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            Pins.Clear();
            PinSlots.Clear();
            Array.Clear(Capitals, 0, Capitals.Length);
            WarDay = -1;
            ShelvedCount = 0;
            StartPinned = false;
            _path = null;
            _loadedFor = null;
            _dirty = false;
            _nextScan = 0f;
            _nextLook = 0f;
            _nextSave = 0f;
            _nextAsk = 0f;
            _lookIndex = 0;
        }

        /// <summary>
        /// Registers this class's messages together with those of Oaths, SettlementSiege and
        /// FactionWar. Nothing is registered without a routed RPC instance.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // An exception part way leaves the later messages unregistered; it is logged and the
            // session goes on.
            try
            {
                rpc.Register<ZPackage>(AskRpc, OnAsk);
                rpc.Register<ZPackage>(ListRpc, OnList);
                rpc.Register<ZPackage>(TellRpc, OnTell);
                rpc.Register<ZPackage>(CommandRpc, OnCommand);
                rpc.Register<ZPackage>(Oaths.AskRpc, Oaths.OnAsk);
                rpc.Register<ZPackage>(Oaths.ResultRpc, Oaths.OnResult);
                rpc.Register<ZPackage>(Oaths.CalmRpc, Oaths.OnCalm);
                rpc.Register<ZPackage>(SettlementSiege.CallRpc, SettlementSiege.OnCall);
                FactionWar.RegisterRpcs(rpc);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Village life could not set up its messages this session, so only the host hears of the villages: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ the days

        /// <summary>The world's day, the clock growth, raids and the war are counted in.</summary>
        internal static int Today()
        {
            // Nought while there is no environment or network, before a world runs.
            if (EnvMan.instance == null || ZNet.instance == null)
            {
                return 0;
            }
            // The day is reckoned from the network's time in seconds, so every peer counts the
            // same days.
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        // ------------------------------------------------------------------ the places

        /// <summary>Is a location one of the villages: the plain, styled, tier, biome or first village.</summary>
        internal static bool IsVillageLocation(string name)
        {
            // Null and empty names are never villages.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // The start village, any styled family, or any biome village location counts.
            return name == Village.StartLocationName
                   || VillageStyleMath.FamilyOf(name) != VillageStyleMath.FamilyNone
                   || VillageBiomes.IsBiomeLocation(name);
        }

        /// <summary>The nearest place within reach of a point, or null.</summary>
        internal static Place Near(Vector3 at, float range)
        {
            // The bound starts at the range, so nothing farther is taken; an equal distance
            // replaces the best so far, so on a tie the later place wins.
            Place best = null;
            float nearest = range;
            foreach (Place place in List)
            {
                // Flat distance: height is ignored.
                float distance = Utils.DistanceXZ(place.Centre, at);
                if (distance <= nearest)
                {
                    nearest = distance;
                    best = place;
                }
            }
            return best;
        }

        /// <summary>The name a place goes by in the folk file and the seats: its centre in whole metres.</summary>
        internal static string KeyFor(Place place)
        {
            // Rounded x and z joined by a comma: a centre at (1234.6, 30, -87.4) becomes
            // "1235,-87". Two places less than a metre apart would share a key.
            return Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture) + "," +
                   Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A linear search through every place, first match wins; null or empty keys find nothing.
        /// </summary>
        internal static Place ByKeyOf(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (Place place in List)
            {
                if (KeyFor(place) == key)
                {
                    return place;
                }
            }
            return null;
        }

        /// <summary>The clan that holds a place: the one it was given, or the one it starts under.</summary>
        internal static int ClanOf(Place place)
        {
            // A missing place counts as held by the Hearthguard.
            if (place == null)
            {
                return GOOD;
            }
            // A clan of nought means none has been given, so the starting clan is asked for
            // instead.
            return place.Clan != 0 ? place.Clan : VillageBiomes.FirstClan(place);
        }

        /// <summary>
        /// Marks the record changed but does not write it; the tick saves it later.
        /// </summary>
        internal static void SetClan(Place place, int clan)
        {
            if (place == null)
            {
                return;
            }
            place.Clan = clan;
            _dirty = true;
        }

        /// <summary>The level a place has grown to, 0 to 5; nought while the villages do not grow.</summary>
        internal static int LevelOf(Place place)
        {
            // While growth is off every place reads level nought, though its points are kept and
            // count again when growth comes back on.
            if (place == null || !GrowthOn)
            {
                return 0;
            }
            // Points 13 give 13 / 4 = 3.25, level 3; points 25 would give 6, clamped to 5.
            return Mathf.Clamp(Mathf.FloorToInt(place.Points / Days), 0, TopLevel);
        }

        /// <summary>Growth earned at a place: errands, a held raid, a trade.</summary>
        internal static void AddPoints(Place place, float points)
        {
            // Nothing is added to a missing place, while growth is off, or for nought or less.
            if (place == null || !GrowthOn || points <= 0f)
            {
                return;
            }
            // The level before and after is taken only to log a level gained.
            int before = LevelOf(place);
            // Growth past the top level is not banked: a place at 19 given 3 holds 20.
            place.Points = Mathf.Min(place.Points + points, TopLevel * Days);
            _dirty = true;
            int after = LevelOf(place);
            if (after > before)
            {
                Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                    Mathf.RoundToInt(place.Centre.z) + " grew to level " + after + ".");
            }
        }

        /// <summary>A place loses a level to a lost fight; returns how many it lost.</summary>
        internal static int Setback(Place place)
        {
            // With growth off or at level nought nothing is lost; a null place also ends here,
            // since LevelOf gives nought for it.
            int level = LevelOf(place);
            if (level <= 0)
            {
                return 0;
            }
            // Points drop to the start of the level below, so progress within the level is lost
            // too: level 3 with 14.5 points falls to 8, level 2 exactly.
            place.Points = (level - 1) * Days;
            // Days before the setback are not credited afterwards, since Grow counts from LastDay.
            place.LastDay = Today();
            Save();
            return 1;
        }

        /// <summary>A dealing with a village's trader, which helps it grow a little.</summary>
        internal static void Traded(Vector3 at)
        {
            // Near may find no place within reach; AddPoints ignores null.
            AddPoints(Near(at, Reach), TradeGrowth);
        }

        /// <summary>Where a peer is: the host's own player, or a peer's character or its reference point.</summary>
        internal static bool PositionOf(long uid, out Vector3 at)
        {
            // The out position is zero wherever false is returned.
            at = Vector3.zero;
            if (ZNet.instance == null)
            {
                return false;
            }
            // The host's own id is answered from its own player, which has no peer entry.
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                at = Player.m_localPlayer.transform.position;
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null)
            {
                return false;
            }
            // A peer's character ZDO is used when it has one; otherwise its reference point stands
            // in.
            ZDO character = ZDOMan.instance == null || peer.m_characterID.IsNone()
                ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            at = character != null ? character.GetPosition() : peer.m_refPos;
            return true;
        }

        /// <summary>Is any of the characters within reach of a point.</summary>
        internal static bool AnyoneNear(List<ZDO> characters, Vector3 at, float range)
        {
            // Null entries are skipped; the range is flat and inclusive.
            foreach (ZDO character in characters)
            {
                if (character != null && Utils.DistanceXZ(character.GetPosition(), at) <= range)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Does anything the villages raised stand within reach of a point.</summary>
        internal static bool BuiltNear(Vector3 at, float range)
        {
            // The search covers what Around finds near the point's zone, filtered by flat
            // distance.
            foreach (ZDO zdo in Around(at, range))
            {
                // Folk by prefab, or any piece carrying a level, dress or wall mark.
                if (FolkHashes.Contains(zdo.GetPrefab()) || zdo.GetInt(AddHash, 0) > 0 ||
                    zdo.GetInt(DressHash, 0) != 0 || zdo.GetInt(WallHash, 0) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A point set down on the ground beneath it.</summary>
        internal static Vector3 OnGround(Vector3 at)
        {
            // The point is left at its own height when no ground height is found.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height))
            {
                at.y = height;
            }
            return at;
        }

        /// <summary>How far a piece is raised so that its lowest snap point sits on the floor it is set on.</summary>
        internal static float Lift(GameObject prefab)
        {
            // A piece whose lowest snap point sits below its pivot is raised by that much: a
            // lowest snap at -0.5 gives a lift of 0.5. A piece with no snap points, or none below
            // the pivot, is not raised.
            List<Vector3> snaps = Village.Snaps(prefab);
            if (snaps.Count == 0)
            {
                return 0f;
            }
            float lowest = snaps[0].y;
            foreach (Vector3 snap in snaps)
            {
                lowest = Mathf.Min(lowest, snap.y);
            }
            return lowest < 0f ? -lowest : 0f;
        }

        /// <summary>
        /// Gathers the ZDOs FindSectorObjects returns for the point's zone at area one, then keeps
        /// the valid ones within the flat range.
        /// </summary>
        private static List<ZDO> Around(Vector3 at, float range)
        {
            List<ZDO> near = new List<ZDO>();
            if (ZDOMan.instance == null)
            {
                return near;
            }
            List<ZDO> found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), found, null);
            foreach (ZDO zdo in found)
            {
                if (zdo != null && zdo.IsValid() && Utils.DistanceXZ(zdo.GetPosition(), at) <= range)
                {
                    near.Add(zdo);
                }
            }
            return near;
        }

        // ------------------------------------------------------------------ building

        /// <summary>
        /// The axis a place was laid out on: its location standing loaded, else the location's
        /// proxy, else the facing it was last built at.
        /// </summary>
        internal static bool Frame(Place place, out Vector3 origin, out float yaw)
        {
            // The outs default to the place's own centre and no turn, which callers see only with
            // false.
            origin = place != null ? place.Centre : Vector3.zero;
            yaw = 0f;
            if (place == null)
            {
                return false;
            }
            // A loaded location counts only within SamePlace of the centre, so a neighbouring
            // location is not taken for this one.
            Location location = Location.GetLocation(place.Centre, false);
            if (location != null && Utils.DistanceXZ(location.transform.position, place.Centre) <= SamePlace)
            {
                origin = location.transform.position;
                yaw = location.transform.eulerAngles.y;
                return true;
            }
            // Otherwise the nearest location proxy within SamePlace gives the origin and facing.
            ZDO proxy = null;
            float nearest = SamePlace;
            foreach (ZDO zdo in Around(place.Centre, SamePlace))
            {
                float distance = Utils.DistanceXZ(zdo.GetPosition(), place.Centre);
                if (zdo.GetPrefab() == ProxyHash && distance <= nearest)
                {
                    nearest = distance;
                    proxy = zdo;
                }
            }
            if (proxy != null)
            {
                origin = proxy.GetPosition();
                yaw = proxy.GetRotation().eulerAngles.y;
                return true;
            }
            // Last, the facing remembered from the last build, set on the ground at the centre.
            if (place.Faced)
            {
                origin = OnGround(place.Centre);
                yaw = place.Yaw;
                return true;
            }
            // With none of the three Look builds nothing for the place.
            return false;
        }

        /// <summary>
        /// Brings a place up to a level: what was built turned against its layout comes down and
        /// goes up square, its folk kept; levels it lost come down; the levels it lacks are built,
        /// and its dress and wall are looked at when they are stale.
        /// </summary>
        private static void Look(Place place, int level, bool force)
        {
            // Nothing is built without the ZDO manager and the scene.
            if (place == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            // Unless forced, a place is only looked at while its zone is loaded.
            if (!force && (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(place.Centre)))
            {
                return;
            }
            // Pieces still waiting are put up first, so they stand as ZDOs and are found by the
            // search below.
            PlaceAll();
            if (!Frame(place, out Vector3 origin, out float yaw))
            {
                return;
            }
            List<ZDO> added = new List<ZDO>();
            List<ZDO> dressed = new List<ZDO>();
            List<ZDO> walled = new List<ZDO>();
            // The search reaches 20 m past the place's reach; each ZDO joins the first list whose
            // mark it carries.
            foreach (ZDO zdo in Around(origin, VillageTiers.Reach(place) + 20f))
            {
                if (zdo.GetInt(AddHash, 0) > 0)
                {
                    added.Add(zdo);
                }
                else if (zdo.GetInt(DressHash, 0) != 0)
                {
                    dressed.Add(zdo);
                }
                else if (zdo.GetInt(WallHash, 0) != 0)
                {
                    walled.Add(zdo);
                }
            }
            // When the facing found differs from the one last built at by more than a degree,
            // every grown piece above level nought comes down and the count of built levels
            // returns to nought so all are built square again. DeltaAngle wraps, so 359 against 1
            // is two degrees. The folk stay standing.
            if (place.Faced && Mathf.Abs(Mathf.DeltaAngle(place.Yaw, yaw)) > 1f)
            {
                int taken = TakeDown(added, 0);
                place.Built = 0;
                Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                    Mathf.RoundToInt(place.Centre.z) + " was grown turned to " + place.Yaw.ToString("0", CultureInfo.InvariantCulture) +
                    " against its layout at " + yaw.ToString("0", CultureInfo.InvariantCulture) + ": " + taken +
                    " piece(s) come down to go up square.");
            }
            // The facing is recorded on every look, so a later look compares against this one.
            place.Faced = true;
            place.Yaw = yaw;
            // Levels the place has lost come down: pieces marked above the level go, folk kept.
            if (level < place.Built)
            {
                TakeDown(added, level);
                place.Built = level;
            }
            // Each missing level is built in turn; Built 1 at level 3 builds levels 2 and 3. A
            // level's folk are put up only where none of that level still stand, which keeps folk
            // spared by a take-down from being doubled.
            for (int grown = place.Built + 1; grown <= level; grown++)
            {
                Build(grown, origin, yaw, place, !HasFolk(added, grown));
            }
            // Dress and wall are refreshed when forced or stale.
            if (force || VillageLooks.Stale(place))
            {
                VillageLooks.Apply(place, origin, yaw, dressed, walled);
            }
            // Faced, Yaw and Built may all have changed, so the record is marked for saving.
            _dirty = true;
        }

        /// <summary>Takes down the grown pieces above a level, leaving the folk standing; returns how many.</summary>
        private static int TakeDown(List<ZDO> added, int above)
        {
            // Walks backwards so that removing from the list does not skip the next entry. Pieces
            // at or below the level are kept, and so is anything whose prefab is a Character, so
            // the folk are never taken down here.
            int taken = 0;
            for (int i = added.Count - 1; i >= 0; i--)
            {
                ZDO zdo = added[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (zdo.GetInt(AddHash, 0) <= above || (prefab != null && prefab.GetComponent<Character>() != null))
                {
                    continue;
                }
                // The server takes ownership before destroying the ZDO.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                added.RemoveAt(i);
                taken++;
            }
            return taken;
        }

        /// <summary>
        /// True when a Character marked with exactly this level stands among the grown pieces.
        /// </summary>
        private static bool HasFolk(List<ZDO> added, int level)
        {
            foreach (ZDO zdo in added)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (zdo.GetInt(AddHash, 0) == level && prefab != null && prefab.GetComponent<Character>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Builds what one level adds to a place, turned with it, and with it one more of the folk.</summary>
        private static void Build(int level, Vector3 origin, float yaw, Place place, bool folk)
        {
            // Levels outside one to five have no parts and build nothing.
            if (place == null || level < 1 || level > TopLevel)
            {
                return;
            }
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // Copied into a local for the setup callbacks, which run later when the queue is
            // drained.
            int mark = level;
            // Counts banners within this level, so each one gets its own index for
            // VillageLooks.Swap.
            int banner = 0;
            foreach (Part part in LevelParts[level - 1])
            {
                // A part whose prefabs the game knows none of is skipped.
                string prefab = First(part.Prefabs);
                if (prefab == null)
                {
                    continue;
                }
                if (prefab.StartsWith("piece_banner", StringComparison.Ordinal))
                {
                    prefab = VillageLooks.Swap(place, prefab, banner++);
                }
                // The offset is turned with the village: at a yaw of 90 a part at x 16, z 4 lands
                // 4 east and 16 south of the origin. Each piece is marked with its level when it
                // goes up.
                Place3(prefab, OnGround(origin + turn * new Vector3(part.X, 0f, part.Z)),
                    Quaternion.Euler(0f, yaw + part.Yaw, 0f), zdo => zdo.Set(AddHash, mark));
            }
            // The level's villager faces back toward the square, is kept persistent, and carries
            // the place's centre as its home.
            if (folk)
            {
                Vector3 home = place.Centre;
                Place3("MP_Villager", OnGround(origin + turn * FolkSpots[level - 1]), Quaternion.Euler(0f, yaw + 180f, 0f), zdo =>
                {
                    zdo.Persistent = true;
                    zdo.Set("MP_VillageHome", home);
                    zdo.Set(AddHash, mark);
                });
            }
            // Built rises even when some parts were skipped, so a missing prefab does not make the
            // level build again.
            place.Built = Mathf.Max(place.Built, level);
        }

        /// <summary>
        /// Returns the first prefab the scene knows, or null when none or no scene.
        /// </summary>
        private static string First(string[] prefabs)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            foreach (string prefab in prefabs)
            {
                if (ZNetScene.instance.GetPrefab(prefab) != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts a networked piece up at a spot, set up by the caller once it stands. Pieces go up a
        /// few at a time from the server's tick; false when the game has no such piece.
        /// </summary>
        internal static bool Place3(string prefab, Vector3 at, Quaternion rotation, Action<ZDO> setup)
        {
            // True means only that the piece was queued; it stands later, on a tick or in
            // PlaceAll.
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefab) == null)
            {
                return false;
            }
            Queue.Enqueue(new Waiting { Prefab = prefab, At = at, Rotation = rotation, Setup = setup });
            return true;
        }

        /// <summary>Puts up every piece still waiting, now.</summary>
        internal static void PlaceAll()
        {
            // Drains the whole queue in one call.
            while (Queue.Count > 0)
            {
                Raise(Queue.Dequeue());
            }
        }

        /// <summary>
        /// A prefab gone from the scene since it was queued is dropped silently.
        /// </summary>
        private static void Raise(Waiting waiting)
        {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(waiting.Prefab);
            if (prefab == null)
            {
                return;
            }
            // The instantiated object's ZDO is the one Setup marks.
            GameObject made = Object.Instantiate(prefab, waiting.At, waiting.Rotation);
            ZNetView view = made.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // A piece without a network view, or with nothing to mark, still stands unmarked.
            if (zdo == null || waiting.Setup == null)
            {
                return;
            }
            // A failing setup is logged and the piece is left standing without its mark.
            try
            {
                waiting.Setup(zdo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A village piece " + waiting.Prefab + " went up but could not be marked: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ the server

        internal static void ServerTick()
        {
            // Only a server with the villages on keeps their life.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Village.On)
            {
                return;
            }
            // The folk file is read before anything below touches the places.
            EnsureLoaded();
            // A bounded share of the queue each tick, so a level's pieces do not all go up in one
            // frame.
            for (int i = 0; i < PlacedEachTick && Queue.Count > 0; i++)
            {
                Raise(Queue.Dequeue());
            }
            // Every ten seconds the world is scanned, places grow and the war claims; with the
            // non-short-circuit or each of the three always runs.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + ScanEvery;
                bool changed = Scan();
                changed |= Grow();
                changed |= FactionWar.Claim();
                if (changed)
                {
                    Save();
                }
            }
            // The count check also keeps the modulo below from dividing by nought.
            if (Time.time >= _nextLook && Places.Count > 0)
            {
                _nextLook = Time.time + LookEvery;
                _lookIndex = (_lookIndex + 1) % Places.Count;
                Place place = Places[_lookIndex];
                int level = LevelOf(place);
                // A place is only looked at when its built level lags its grown level, it has no
                // facing yet, or its dress is stale.
                if (level != place.Built || !place.Faced || VillageLooks.Stale(place))
                {
                    Look(place, level, false);
                }
            }
            // A changed record is written at most once a minute.
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveEvery;
                Save();
            }
            // The war's own tick runs on every server tick.
            FactionWar.ServerTick();
        }

        /// <summary>Takes in the village locations the world has raised; the ones only seeded are shelved.</summary>
        private static bool Scan()
        {
            // Nothing is known of placed locations without the zone system.
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            bool changed = false;
            // The shelved count is taken afresh on every scan.
            int shelved = 0;
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                // A location instance without a location has a null name, which is not a village.
                string name = instance.m_location != null ? instance.m_location.m_prefabName : null;
                if (!IsVillageLocation(name))
                {
                    continue;
                }
                // Seeded but not yet placed locations are counted and skipped until the world
                // places them.
                if (!instance.m_placed)
                {
                    shelved++;
                    continue;
                }
                // A location within SamePlace of a known place is the same one, so places read
                // from the file are not added again.
                if (Near(instance.m_position, SamePlace) != null)
                {
                    continue;
                }
                // A new place starts counting growth from the day it is found.
                Place place = new Place
                {
                    Centre = instance.m_position,
                    Start = name == Village.StartLocationName,
                    Tier = VillageTiers.TierOfLocation(name),
                    Kind = VillageBiomeMath.KindOf(name),
                    Culture = VillageStyleMath.CultureOf(name),
                    LastDay = Today(),
                };
                Places.Add(place);
                changed = true;
                Plugin.Log.LogInfo("A village stands at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                    Mathf.RoundToInt(place.Centre.z) + " (" + name + ").");
            }
            // The scan's shelved count replaces the last one.
            ShelvedCount = shelved;
            return changed;
        }

        /// <summary>Each day a place is left in peace is a day of growth; the ashen do not build.</summary>
        private static bool Grow()
        {
            // Walks every place once a new day has come for it.
            int today = Today();
            bool changed = false;
            foreach (Place place in Places)
            {
                if (place.LastDay >= today)
                {
                    continue;
                }
                // A place never counted gets nought days; a long gap gives at most 30, and the
                // points cap at 20 anyway.
                int days = place.LastDay < 0 ? 0 : Mathf.Min(today - place.LastDay, 30);
                // LastDay moves on for every place, raiders' too, so the days a raider holds a
                // place are spent, not banked.
                place.LastDay = today;
                changed = true;
                if (days > 0 && ClanOf(place) != RAIDERS)
                {
                    AddPoints(place, days);
                }
            }
            return changed;
        }

        // ------------------------------------------------------------------ the folk file

        private static void EnsureLoaded()
        {
            // Only the server keeps the record.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            World world = ZNet.World;
            // Already read for this world means nothing more to do.
            if (world == null || (world == _loadedFor && _path != null))
            {
                return;
            }
            _loadedFor = world;
            // One file per world, named by the world, in the BepInEx config folder.
            _path = Path.Combine(Paths.ConfigPath, "cysara-villages-" + world.m_name + ".txt");
            // Places and seats are cleared before reading, so a missing or unreadable file leaves
            // the world with none.
            Places.Clear();
            Array.Clear(Capitals, 0, Capitals.Length);
            WarDay = -1;
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }
                // A throw part way through keeps the places read so far.
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    Read(line);
                }
                Plugin.Log.LogInfo("Village life read " + Places.Count + " village(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Village life could not read its record: " + e.Message);
            }
        }

        /// <summary>
        /// Each line is fields split on '|' with parts split on ';'. A place line has at least ten
        /// fields: centre x;y;z, start, tier;kind;culture, clan, points, last day, built, raid
        /// day;rest until, faced;yaw, dress;wall day, then whatever the war adds.
        /// </summary>
        private static void Read(string line)
        {
            string[] f = line.Split('|');
            // The war line is "war|day|seat;seat;...", with an empty seat for a side without one.
            if (f[0] == "war")
            {
                if (f.Length >= 3)
                {
                    // A day that will not parse reads as nought, since TryParse sets its out to
                    // nought on failure.
                    int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out WarDay);
                    string[] seats = f[2].Split(';');
                    // Seats beyond the six are ignored; empty ones read as none.
                    for (int i = 0; i < seats.Length && i < Capitals.Length; i++)
                    {
                        Capitals[i] = string.IsNullOrEmpty(seats[i]) ? null : seats[i];
                    }
                }
                return;
            }
            // A line of fewer than ten fields is skipped without a word.
            if (f.Length < 10)
            {
                return;
            }
            string[] centre = f[0].Split(';');
            string[] kind = f[2].Split(';');
            string[] raid = f[7].Split(';');
            string[] facing = f[8].Split(';');
            string[] dress = f[9].Split(';');
            // A line whose grouped fields lack parts is skipped too.
            if (centre.Length < 3 || kind.Length < 3 || raid.Length < 2 || facing.Length < 2 || dress.Length < 2)
            {
                return;
            }
            // Numbers that will not parse read as nought through Int and Float.
            Place place = new Place
            {
                Centre = new Vector3(Float(centre[0]), Float(centre[1]), Float(centre[2])),
                Start = f[1] == "1",
                Tier = Int(kind[0]),
                Kind = Int(kind[1]),
                Culture = Int(kind[2]),
                Clan = Int(f[3]),
                Points = Float(f[4]),
                LastDay = Int(f[5]),
                Built = Int(f[6]),
                RaidDay = Int(raid[0]),
                RestUntil = double.TryParse(raid[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double rest) ? rest : 0.0,
                Faced = facing[0] == "1",
                Yaw = Float(facing[1]),
                DressSig = Int(dress[0]),
                WallDay = Int(dress[1]),
            };
            // The whole field list goes to the war, which reads its own fields from it.
            FactionWar.ReadWar(place, f);
            Places.Add(place);
        }

        /// <summary>
        /// Invariant culture on both sides, so a record written under one locale reads under
        /// another.
        /// </summary>
        private static int Int(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static float Float(string text)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }

        /// <summary>
        /// Up to three decimals with no trailing zeros: 1234.56789 is written "1234.568" and 2.0
        /// "2".
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the folk file now, where the server has one open.</summary>
        internal static void Save()
        {
            // Nothing is written before a world is read, or while another world runs than the one
            // read.
            if (string.IsNullOrEmpty(_path) || _loadedFor == null || ZNet.World != _loadedFor)
            {
                return;
            }
            // Cleared before writing, so changes made after this point mark the record again.
            _dirty = false;
            try
            {
                List<string> lines = new List<string>();
                StringBuilder seats = new StringBuilder();
                for (int i = 0; i < Capitals.Length; i++)
                {
                    if (i > 0) seats.Append(';');
                    seats.Append(Capitals[i] ?? "");
                }
                // The war line goes first, then one line per place in list order.
                lines.Add("war|" + WarDay.ToString(CultureInfo.InvariantCulture) + "|" + seats);
                foreach (Place place in Places)
                {
                    StringBuilder text = new StringBuilder();
                    text.Append(Number(place.Centre.x)).Append(';').Append(Number(place.Centre.y)).Append(';').Append(Number(place.Centre.z));
                    text.Append('|').Append(place.Start ? '1' : '0');
                    text.Append('|').Append(place.Tier.ToString(CultureInfo.InvariantCulture))
                        .Append(';').Append(place.Kind.ToString(CultureInfo.InvariantCulture))
                        .Append(';').Append(place.Culture.ToString(CultureInfo.InvariantCulture));
                    text.Append('|').Append(place.Clan.ToString(CultureInfo.InvariantCulture));
                    text.Append('|').Append(Number(place.Points));
                    text.Append('|').Append(place.LastDay.ToString(CultureInfo.InvariantCulture));
                    text.Append('|').Append(place.Built.ToString(CultureInfo.InvariantCulture));
                    text.Append('|').Append(place.RaidDay.ToString(CultureInfo.InvariantCulture))
                        .Append(';').Append(place.RestUntil.ToString("0.###", CultureInfo.InvariantCulture));
                    text.Append('|').Append(place.Faced ? '1' : '0').Append(';').Append(Number(place.Yaw));
                    text.Append('|').Append(place.DressSig.ToString(CultureInfo.InvariantCulture))
                        .Append(';').Append(place.WallDay.ToString(CultureInfo.InvariantCulture));
                    // The war's own fields follow the dress field on the same line.
                    text.Append(FactionWar.WriteWar(place));
                    lines.Add(text.ToString());
                }
                // UTF-8 without a byte-order mark, read back as UTF-8.
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Village life could not save its record: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ what the players hear

        internal static void ClientTick()
        {
            // A running game with a local player asks at most once every AskEvery seconds.
            if (ZNet.instance == null || Player.m_localPlayer == null || !Village.On || Time.time < _nextAsk)
            {
                return;
            }
            _nextAsk = Time.time + AskEvery;
            ZPackage package = new ZPackage();
            package.Write(Today());
            // On the host the ask is answered in place, from a fresh package so it reads from the
            // start.
            if (ZNet.instance.IsServer())
            {
                OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer != null && ZRoutedRpc.instance != null)
            {
                // A client sends the ask to the server peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskRpc, package);
            }
        }

        /// <summary>Asks the server again at the next tick, for news that has just changed.</summary>
        internal static void AskSoon()
        {
            // Only brings the next ask nearer, never pushes a sooner one later.
            _nextAsk = Mathf.Min(_nextAsk, Time.time + 1f);
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            // Only the server answers asks.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Asks less than a second apart from the same sender are dropped.
            if (AskedAt.TryGetValue(sender, out float last) && Time.time - last < 1f)
            {
                return;
            }
            AskedAt[sender] = Time.time;
            List<Place> places = List;
            // The first 256 places in the order found are sent.
            int count = Mathf.Min(places.Count, MostSent);
            ZPackage answer = new ZPackage();
            answer.Write(count);
            for (int i = 0; i < count; i++)
            {
                Place place = places[i];
                int level = LevelOf(place);
                answer.Write(place.Centre);
                answer.Write(place.Start);
                answer.Write(ClanOf(place));
                answer.Write(level);
                // Days still needed for the next level: at level 2 with 9.5 points that is 3 * 4 -
                // 9.5 = 2.5; -1 at the top or with growth off.
                answer.Write(GrowthOn && level < TopLevel ? Mathf.Max(0f, (level + 1) * Days - place.Points) : -1f);
            }
            // The growth flag follows the places, then the war writes its part for the same count
            // and for the asker's key.
            answer.Write(GrowthOn);
            FactionWar.WriteList(answer, count, Fame.KeyOf(sender));
            if (sender == ZNet.GetUID())
            {
                // The host reads its own answer in place, from a fresh copy.
                OnList(sender, new ZPackage(answer.GetArray()));
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ListRpc, answer);
        }

        private static void OnList(long sender, ZPackage package)
        {
            // Only news from the server is taken.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            List<Known> read = new List<Known>();
            try
            {
                // The count read is clamped to nought through MostSent.
                int count = Mathf.Clamp(package.ReadInt(), 0, MostSent);
                for (int i = 0; i < count; i++)
                {
                    read.Add(new Known
                    {
                        Centre = package.ReadVector3(),
                        Start = package.ReadBool(),
                        Clan = package.ReadInt(),
                        Level = package.ReadInt(),
                        Left = package.ReadSingle(),
                    });
                }
                package.ReadBool();
                // The war reads its part into the same list.
                FactionWar.ReadList(package, read);
            }
            catch (Exception e)
            {
                // A malformed answer leaves what was heard before unchanged.
                Plugin.Log.LogWarning("Village life could not read the server's news of the villages: " + e.Message);
                return;
            }
            // The latest answer replaces the list of now as a whole.
            _heardNow = read;
            foreach (Known known in read)
            {
                // A village heard within five metres of one already heard is the same and replaces
                // it; others are added, so Heard keeps villages the latest answer left out.
                int same = Heard.FindIndex(k => Utils.DistanceXZ(k.Centre, known.Centre) < 5f);
                if (same >= 0)
                {
                    Heard[same] = known;
                }
                else
                {
                    Heard.Add(known);
                }
            }
            // Pins follow each answer.
            PinHeard();
        }

        /// <summary>The village heard of nearest a point within reach, or null.</summary>
        internal static Known KnownNear(Vector3 at, float range)
        {
            // Searches what was heard, not the server's places; inclusive, and a tie goes to the
            // later one.
            Known best = null;
            float nearest = range;
            foreach (Known known in Heard)
            {
                float distance = Utils.DistanceXZ(known.Centre, at);
                if (distance <= nearest)
                {
                    nearest = distance;
                    best = known;
                }
            }
            return best;
        }

        /// <summary>The days a village heard of still needs for its next level, as last heard.</summary>
        internal static float DaysToGrow(Known known)
        {
            // Unknown villages, or ones without a next level, read as a full four days.
            return known != null && known.Left >= 0f ? known.Left : Days;
        }

        /// <summary>Every village heard of that the player has seen on the map gets its pin.</summary>
        private static void PinHeard()
        {
            // Nothing is pinned without a minimap.
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }
            bool start = false;
            foreach (Known known in Heard)
            {
                // Villages in ground the player has not explored get no pin.
                if (!map.IsExplored(known.Centre))
                {
                    continue;
                }
                string name = VillageLore.Shown(known.Centre, known.Start);
                // The same rounded key as KeyFor gives a server place.
                string key = Mathf.RoundToInt(known.Centre.x).ToString(CultureInfo.InvariantCulture) + "," +
                             Mathf.RoundToInt(known.Centre.z).ToString(CultureInfo.InvariantCulture);
                // The slot sums up name, clan, threat and level; a pin is only remade when it
                // changes.
                string slot = VillageCareMath.PinSlot(name, known.Clan, FactionWar.ThreatOf(known), known.Level);
                // Taken before the unchanged check, so an unchanged first-village pin still
                // counts.
                start |= known.Start;
                if (PinSlots.TryGetValue(key, out string had) && had == slot)
                {
                    continue;
                }
                // The old pin comes off before the new one goes on, so a village never shows two.
                if (Pins.TryGetValue(key, out Minimap.PinData old) && old != null)
                {
                    map.RemovePin(old);
                }
                // The pin's label names the village and its holder; the village icon replaces the
                // default one when the sprite is found.
                Minimap.PinData pin = map.AddPin(known.Centre, Minimap.PinType.Icon3,
                    Loc.T("village_realm_pin", name, Oaths.Name(known.Clan)), false, false);
                Sprite icon = Art.Sprite("MP_Village");
                if (pin != null && icon != null)
                {
                    pin.m_icon = icon;
                }
                Pins[key] = pin;
                PinSlots[key] = slot;
            }
            // Set from the pins walked just now.
            StartPinned = start;
        }

        // ------------------------------------------------------------------ the command

        /// <summary>Adds the villages console command, once.</summary>
        internal static void RegisterCommand()
        {
            // The flag is set before the attempt, so a failure is not tried again.
            if (_commandAdded)
            {
                return;
            }
            _commandAdded = true;
            try
            {
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new VillagesCommand());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not add the villages console command: " + e.Message);
            }
        }

        /// <summary>
        /// The "villages" console command; its run sends the words on.
        /// </summary>
        private sealed class VillagesCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "villages";
            public override string Help => Loc.T("villages_cmd_help");

            public override void Run(string[] args) => Command(args);
        }

        /// <summary>Sends the verb and the words after it to the server, which answers in the chat.</summary>
        private static void Command(string[] args)
        {
            // The verb is lowercased and defaults to "list"; the words after it are joined with
            // single spaces.
            ZPackage package = new ZPackage();
            package.Write(args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "list");
            package.Write(args != null && args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "");
            // On the server the command is handled in place, from a fresh package.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                OnCommand(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // With no server to send to the player is told so in the console.
            if (peer == null || ZRoutedRpc.instance == null)
            {
                if (Console.instance != null)
                {
                    Console.instance.Print(Loc.T("villages_cmd_no_world"));
                }
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CommandRpc, package);
        }

        /// <summary>The server hands a player's verb to its handler, at the place where the player stands.</summary>
        private static void OnCommand(long sender, ZPackage package)
        {
            // Only the server handles commands, and a package that cannot be read is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            string verb;
            string arg;
            try
            {
                verb = package.ReadString() ?? "";
                arg = package.ReadString() ?? "";
            }
            catch (Exception)
            {
                return;
            }
            // Every verb acts where the sender stands, so without a position there is nothing to
            // do.
            if (!PositionOf(sender, out Vector3 where))
            {
                TellPeer(sender, 3, "villages_cmd_no_world", 0);
                return;
            }
            // Listing, biomes and styles are open to everyone.
            switch (verb)
            {
                case "list":
                    ListTo(sender, where);
                    return;
                case "biomes":
                    VillageBiomes.Command(sender, where);
                    return;
                case "styles":
                    VillageStyles.Command(sender, where);
                    return;
            }
            // These verbs need an admin.
            if ((verb == "clear" || verb == "give" || verb == "threat" || verb == "resolve" || verb == "turn")
                && !AdminPanel.IsAdmin(sender))
            {
                TellPeer(sender, 3, "panel_only_admin", 0);
                return;
            }
            if (verb == "clear")
            {
                // Clearing works from the sender's position and needs no nearby place.
                VillageClear.Run(sender, arg, where);
                return;
            }
            // The nearest place within 200 m; "war" and "capitals" work without one, any other
            // verb needs one.
            Place place = Near(where, 200f);
            if (place == null && verb != "war" && verb != "capitals")
            {
                TellPeer(sender, 3, "villages_cmd_usage", 0);
                return;
            }
            // Any verb left goes to the war. When it reports a change the record is saved at once
            // and the war's view is shown to the sender.
            if (FactionWar.Command(sender, verb, arg, place))
            {
                Save();
                FactionWar.Command(sender, "war", arg, place);
            }
        }

        /// <summary>Tells a player every village, nearest first: where it is, how far, its kind and who holds it.</summary>
        private static void ListTo(long sender, Vector3 where)
        {
            // A copy is sorted, so the order of Places, which the look turn and the answer limit
            // follow, is left alone.
            List<Place> places = new List<Place>(List);
            if (places.Count == 0)
            {
                TellPeer(sender, 3, "villages_cmd_none", 0);
                return;
            }
            places.Sort((a, b) => Utils.DistanceXZ(a.Centre, where).CompareTo(Utils.DistanceXZ(b.Centre, where)));
            foreach (Place place in places)
            {
                // A biome kind is sent as "#vbiome_kind_2", which Word localises on the player's
                // side; the holder as "%" and its number, which Word turns into the side's name.
                string kind = VillageBiomeMath.Valid(place.Kind)
                    ? "#vbiome_kind_" + place.Kind.ToString(CultureInfo.InvariantCulture)
                    : VillageTiers.Describe(VillageTiers.TierOf(place));
                TellPeer(sender, 3, "villages_cmd_line", 0,
                    Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(Utils.DistanceXZ(place.Centre, where)).ToString(CultureInfo.InvariantCulture),
                    kind, "%" + ClanOf(place).ToString(CultureInfo.InvariantCulture));
            }
        }

        // ------------------------------------------------------------------ telling

        /// <summary>
        /// Tells one peer a message: how loud (0 to the corner, 1 and 2 to the middle of the screen,
        /// 3 to the chat), its key and the coins it pays. "@v" in the words is the village the peer
        /// stands at, "%n" the name of side n and "#key" a message of its own.
        /// </summary>
        internal static void TellPeer(long uid, int type, string key, int coins, params string[] args)
        {
            // Nothing is told without a network or a key.
            if (ZNet.instance == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            // The village for "@v" is the nearest one within 200 m of the peer, or none.
            string here = null;
            if (PositionOf(uid, out Vector3 at))
            {
                Place place = Near(at, 200f);
                here = place == null ? null : VillageLore.Shown(place.Centre, place.Start);
            }
            Send(uid, type, key, coins, here, args);
        }

        /// <summary>Tells every peer within reach of a point; "@v" there is the village at that point.</summary>
        internal static void Tell(Vector3 at, float range, int type, string key, TellAbout about, params string[] args)
        {
            // Here "@v" names the village within range of the point, not of each listener.
            if (ZNet.instance == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            Place place = Near(at, range);
            string here = place == null ? null : VillageLore.Shown(place.Centre, place.Start);
            if (about == TellAbout.This)
            {
                // Telling about this village puts "@v" first among the words: words {"5"} become
                // {"@v", "5"}.
                string[] named = new string[(args?.Length ?? 0) + 1];
                named[0] = "@v";
                args?.CopyTo(named, 1);
                args = named;
            }
            // The host counts as a listener unless the server is dedicated; other peers only once
            // ready.
            List<long> peers = new List<long>();
            if (!ZNet.instance.IsDedicated())
            {
                peers.Add(ZNet.GetUID());
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    peers.Add(peer.m_uid);
                }
            }
            foreach (long uid in peers)
            {
                // Only listeners whose position is known and within range of the point hear; no
                // coins are paid this way.
                if (PositionOf(uid, out Vector3 them) && Utils.DistanceXZ(them, at) <= range)
                {
                    Send(uid, type, key, 0, here, args);
                }
            }
        }

        private static void Send(long uid, int type, string key, int coins, string here, string[] args)
        {
            // The package holds type, key, coins, then the word count and the words.
            ZPackage package = new ZPackage();
            package.Write(type);
            package.Write(key);
            package.Write(coins);
            int count = args?.Length ?? 0;
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                // "@v" becomes the village's shown name where one is known, else it is sent as it
                // is and Word gives a plain village name.
                string arg = args[i] ?? "";
                package.Write(arg == "@v" && here != null ? here : arg);
            }
            // A message to oneself is read in place.
            if (uid == ZNet.GetUID())
            {
                OnTell(uid, new ZPackage(package.GetArray()));
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(uid, TellRpc, package);
        }

        private static void OnTell(long sender, ZPackage package)
        {
            // Only messages from the server are taken.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            int type;
            string key;
            int coins;
            object[] words;
            try
            {
                type = package.ReadInt();
                key = package.ReadString() ?? "";
                // Coins are clamped to nought through 100000 and words to sixteen; words beyond
                // sixteen are not read.
                coins = Mathf.Clamp(package.ReadInt(), 0, 100000);
                int count = Mathf.Clamp(package.ReadInt(), 0, 16);
                words = new object[count];
                for (int i = 0; i < count; i++)
                {
                    words[i] = Word(package.ReadString() ?? "");
                }
            }
            catch (Exception)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Without a local player or with an empty key nothing is shown or paid.
            if (player == null || key.Length == 0)
            {
                return;
            }
            if (coins > 0)
            {
                // Coins are paid before the message shows.
                GiveCoins(player, coins);
            }
            string text = Loc.T(key, words);
            switch (type)
            {
                // Type 0 shows top left, 3 goes to chat and console, and any other type shows in
                // the middle of the screen.
                case 0:
                    player.Message(MessageHud.MessageType.TopLeft, text);
                    break;
                case 3:
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString(text);
                    }
                    if (Console.instance != null)
                    {
                        Console.instance.Print(text);
                    }
                    break;
                default:
                    player.Message(MessageHud.MessageType.Center, text);
                    break;
            }
        }

        private static string Word(string arg)
        {
            if (arg == "@v")
            {
                return Loc.T("village_name");
            }
            // A "%" followed by anything but a whole number stays as written.
            if (arg.Length > 1 && arg[0] == '%' &&
                int.TryParse(arg.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int side))
            {
                return Oaths.Name(side);
            }
            if (arg.Length > 1 && arg[0] == '#')
            {
                return Loc.T(arg.Substring(1));
            }
            return arg;
        }

        // Gives coin to a player, dropping it at their feet when it will not fit in their inventory.
        private static void GiveCoins(Player player, int coins)
        {
            // Without the coin prefab and its shared data nothing is paid.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                return;
            }
            // A non-null return means the coins went into the inventory.
            if (player.GetInventory().AddItem(prefab.name, coins, 1, 0, 0L, "", false, false) != null)
            {
                return;
            }
            // Otherwise a copy of the coin item with the whole stack drops a metre above the
            // player's feet.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = coins;
            ItemDrop.DropItem(item, coins, player.transform.position + Vector3.up, Quaternion.identity);
        }
    }
}
