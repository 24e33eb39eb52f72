// World recovery: places a player has been to come back fresh, the way the game first built them, once nobody has been near them for World recovery days.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The server notes every place the game builds and, while players are about, which of them
    /// somebody has been to. A visited place that nobody has come near for its days is taken down
    /// to what a player left there and built again by the game's own placing, so its dead walk and
    /// its chests are full again. It never touches a place while a player is close, never a place
    /// kept from it (the start, the traders, the boss altars), and never anything a player built,
    /// a grave or a tame.
    /// </summary>
    internal static class WorldRecovery
    {
        /// <summary>
        /// Asked by a client's Command and answered by OnAsk on the server, which replies to the
        /// asker alone with AnswerRpc. WokeRpc goes from the server to the one player who came near
        /// a place that has come back. RegisterRpcs registers all three.
        /// </summary>
        internal const string AskRpc = "CysaRa_RecoveryAsk";
        internal const string AnswerRpc = "CysaRa_RecoveryAnswer";
        internal const string WokeRpc = "CysaRa_RecoveryWoke";

        /// <summary>
        /// Command falls back to status when no verb is given. Both Command and OnAsk turn away any
        /// verb outside this list. Answer has no case of its own for status, which reaches its
        /// default branch.
        /// </summary>
        internal static readonly string[] Verbs = { "status", "due", "here", "run" };

        /// <summary>
        /// Coded joins a message key to its arguments with this and Decode splits them again, so a
        /// line crosses the network as one string and is put into words on the side that shows it.
        /// </summary>
        private const char Separator = '\u001f';
        /// <summary>
        /// Every key passed to Coded starts with this. It is how Decode tells a coded line from
        /// plain text such as AdminLock.Locked, which passes through unchanged.
        /// </summary>
        private const string Prefix = "recovery_";

        // The asker id of the server's own console.
        private const long Local = -1L;
        /// <summary>
        /// The most lines one answer carries. OnAsk sends no more than this, and OnAnswer reads no
        /// more than this whatever count the package claims.
        /// </summary>
        private const int MostLines = 60;

        // Places are visited this often, in seconds; a place whose days are up is looked at every
        // few visits, and at most one comes back per pass.
        private const float VisitEvery = 10f;
        /// <summary>
        /// Pass runs on every third Tick that gets past the visit timer. With visits ten seconds
        /// apart, due places are looked at about every thirty seconds, and since Pass stops at its
        /// first success, at most one comes back per pass.
        /// </summary>
        private const int PassEvery = 3;

        // A player this near a place's centre, plus its radius, has been to it.
        private const float VisitMargin = 16f;

        // Nobody may stand within a zone and a half of a place while it comes back.
        private const float WatchReach = 96f;

        // The reach of the here verb's look around the asker.
        private const float HereReach = 300f;

        // Below this height an object is in a dungeon interior, kept over the place it belongs to.
        private const float InteriorFloor = 4000f;

        /// <summary>
        /// Days is the default wait in game days and PlaceDays a comma list of name=days overrides
        /// read by DaysFor. TellPlayers decides whether a returning player is sent the woke
        /// message.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> Days;
        internal static Synced<string> PlaceDays;
        internal static Synced<bool> TellPlayers;

        // What the last RunAny found, could do and did.
        internal static int AnyFound;
        internal static int AnyReady;
        internal static int AnyDone;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// One record per zone. Seen is the game time a player last came near, or when it was
        /// built. Fresh is the game time it was last built. Visited says whether a player has been
        /// near since then, Told whether the woke message has gone out for the current build, and
        /// Times how often it came back.
        /// </summary>
        private sealed class Place
        {
            public Vector2s Zone;
            public string Name = "";
            public Vector3 Position;
            public double Seen;
            /// <summary>
            /// Stays 0 for a place first met in Visit rather than in MarkNewPlace. Together with
            /// Times it keeps the woke message for places that have really come back.
            /// </summary>
            public double Fresh;
            /// <summary>
            /// Only a visited place can be due, so a place nobody has come near never comes back
            /// however old it is.
            /// </summary>
            public bool Visited;
            public bool Told;
            public int Times;
        }

        /// <summary>
        /// Keyed by zone like the game's own m_locationInstances, so a zone holds at most one place
        /// and both tables are looked up with the same key.
        /// </summary>
        private static readonly Dictionary<Vector2s, Place> Places = new Dictionary<Vector2s, Place>();
        /// <summary>
        /// A scratch list for Clear's sweep, emptied before and after each use so it holds nothing
        /// between calls.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// The per-place days parsed from PlaceDays, matched without regard to case and rebuilt
        /// only when the setting's text changes.
        /// </summary>
        private static readonly Dictionary<string, int> DaysByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prefab hashes compared with a ZDO's prefab in Clear and PlayerThing. Players, zone
        /// controllers and terrain compilers are never removed, so the zone's control and terrain
        /// objects survive a recovery, and graves count as a player's.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();
        private static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();
        private static readonly int TerrainHash = "_TerrainCompiler".GetStableHashCode();
        private static readonly int ZoneCtrlHash = "_ZoneCtrl".GetStableHashCode();

        // Places a world is never given back: the start, the traders and the altars that call
        // the bosses. Their state is the world's story.
        private static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "StartTemple", "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp", "Eikthyrnir", "GDKing", "Bonemass",
            "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation", "Meteorite"
        };

        /// <summary>
        /// The record file of the world held in _loadedFor. EnsureLoaded sets both and Forget
        /// clears both, so the next world reads its own record.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        /// <summary>
        /// Set whenever a place changes and cleared by Flush. A failed write sets it again, so the
        /// next Tick tries once more.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// A Time.time mark for the next Visit. _visits counts the visits that decide when Pass
        /// runs.
        /// </summary>
        private static float _nextVisit;
        private static int _visits;
        /// <summary>
        /// The PlaceDays text that DaysByName was last built from. It starts null, so the first
        /// call to DaysFor always parses.
        /// </summary>
        private static string _daysRead;

        /// <summary>
        /// Does nothing until a routed RPC system exists. A failure to register is logged rather
        /// than thrown, and the session carries on without the messages.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }
            try
            {
                routed.Register<ZPackage>(AskRpc, OnAsk);
                routed.Register<ZPackage>(AnswerRpc, OnAnswer);
                routed.Register<ZPackage>(WokeRpc, OnWoke);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the world recovery messages, so cysara recovery will not reach the server this session. " + e.Message);
            }
        }

        /// <summary>
        /// Flushes first, so changes not yet written reach the old world's file. With _path and
        /// _loadedFor null, the next EnsureLoaded reads the record afresh.
        /// </summary>
        internal static void Forget()
        {
            Flush();
            Places.Clear();
            Found.Clear();
            _path = null;
            _loadedFor = null;
            _dirty = false;
            _nextVisit = 0f;
            _visits = 0;
            _daysRead = null;
            AnyFound = AnyReady = AnyDone = 0;
        }

        // ----------------------------------------------------------------- the clock

        internal static double Now()
        {
            // Game time in seconds, the clock that Seen and Fresh are measured on; 0 before the
            // network exists.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        }

        internal static double DayLength()
        {
            // A day in game seconds, 1800 when the environment is missing or reports no positive
            // length. Due divides elapsed time by it.
            return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800.0;
        }

        // The days a place waits: its own from World recovery days per place, else World recovery days.
        internal static int DaysFor(string name)
        {
            // Example: with the text "A=3,B=x,=5,C,A=4", A gets 4 because a later entry wins. B
            // does not parse, "=5" has no name and C has no '=', so those three are skipped.
            string list = PlaceDays != null ? PlaceDays.Value ?? "" : "";
            // Parsing again only when the text differs from the text last parsed keeps the
            // repeated Due checks from splitting the list each time.
            if (list != _daysRead)
            {
                _daysRead = list;
                DaysByName.Clear();
                foreach (string entry in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = entry.IndexOf('=');
                    // An entry without '=' gives -1 and one that starts with it gives 0. Both
                    // carry no name and are skipped.
                    if (equals <= 0)
                    {
                        continue;
                    }
                    // Negative or unreadable day counts are skipped, but 0 is kept, so a place can
                    // be given no wait at all.
                    if (int.TryParse(entry.Substring(equals + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int days) && days >= 0)
                    {
                        DaysByName[entry.Substring(0, equals).Trim()] = days;
                    }
                }
            }
            // An empty name never matches an override.
            if (!string.IsNullOrEmpty(name) && DaysByName.TryGetValue(name, out int own))
            {
                return own;
            }
            // The global setting is held to at least one day, and with no setting at all the wait
            // is seven days. Per-place values skip that floor.
            return Days != null ? Mathf.Max(1, Days.Value) : 7;
        }

        /// <summary>
        /// Distance on the ground plane only. Height is left out because dungeon interiors sit far
        /// above the place they belong to.
        /// </summary>
        internal static float FlatDistance(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        // Every player's spot, with how far around them the world is awake.
        internal static IEnumerable<KeyValuePair<Vector3, float>> Players()
        {
            List<KeyValuePair<Vector3, float>> players = new List<KeyValuePair<Vector3, float>>();
            // With an active area of 1 zone this gives (1 + 0.5) × 64 = 96 metres, the same as the
            // fallback used when the zone system is missing.
            float reach = ZoneSystem.instance != null ? (ZoneSystem.instance.m_activeArea + 0.5f) * 64f : 96f;
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Peers whose character is not yet known are passed over. m_refPos stands for
                    // where each other player is.
                    if (peer != null && peer.m_characterID != ZDOID.None)
                    {
                        players.Add(new KeyValuePair<Vector3, float>(peer.m_refPos, reach));
                    }
                }
            }
            // The host's own player is not among the peers, so it is added from the local player.
            // A dedicated server adds nobody here.
            if (Player.m_localPlayer != null)
            {
                players.Add(new KeyValuePair<Vector3, float>(Player.m_localPlayer.transform.position, reach));
            }
            return players;
        }

        // ----------------------------------------------------------------- what is a player's

        internal static bool IsTombstone(int prefab)
        {
            return prefab == TombstoneHash;
        }

        // A piece a player placed carries its builder's id.
        internal static bool PlayerBuilt(ZDO zdo)
        {
            // Anything with a non-zero creator id counts as built by a player and is left alone by
            // Clear.
            return zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
        }

        // What a player left that is not a piece: a tame, an item they dropped or made, or null.
        internal static string PlayerThing(ZDO zdo)
        {
            // The checks run in the order tame, item, grave, and the first match names the thing.
            // Any non-null answer keeps the object out of Clear.
            if (zdo == null)
            {
                return null;
            }
            if (zdo.GetBool(ZDOVars.s_tamed, false))
            {
                return "tame";
            }
            // An item counts as a player's once it was picked up or has a crafter.
            if (zdo.GetBool(ZDOVars.s_pickedUp, false) || zdo.GetLong(ZDOVars.s_crafterID, 0L) != 0L)
            {
                return "item";
            }
            if (IsTombstone(zdo.GetPrefab()))
            {
                return "grave";
            }
            return null;
        }

        internal static bool Protected(ZoneSystem.ZoneLocation location)
        {
            // A missing location counts as protected. So does any place whose days are set to
            // 100000 or more, which gives a per-place way to keep a place besides the fixed Kept
            // list.
            return location == null || Kept.Contains(location.m_prefabName ?? "") || DaysFor(location.m_prefabName) >= 100000;
        }

        // A piece placed by a player whose id was not set yet would count as the world's own;
        // the player's id is mended from the profile first.
        internal static void MendPlayerId(Player player)
        {
            // Acts only for the local player whose id is still 0. It copies the id and name from
            // the loaded profile when the profile has a non-zero id.
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != 0L || Game.instance == null)
            {
                return;
            }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile != null && profile.GetPlayerID() != 0L)
            {
                player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            }
        }

        // The game has just built the places of a zone: each is noted fresh.
        internal static void MarkNewPlace(ZoneSystem zones, Vector2s zoneID)
        {
            // Server only, and only for a zone whose location the game has marked placed.
            if (!On || zones == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (!zones.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance instance) || !instance.m_placed || instance.m_location == null)
            {
                return;
            }
            // The record is read before the entry is added, since a first load clears Places and
            // would otherwise drop the new entry.
            EnsureLoaded();
            if (!Places.TryGetValue(zoneID, out Place place))
            {
                place = new Place { Zone = zoneID };
                Places[zoneID] = place;
            }
            place.Name = instance.m_location.m_prefabName ?? "";
            place.Position = instance.m_position;
            // A place just built starts unvisited and untold. It cannot be due until someone comes
            // near, and its woke message waits for a visit after a recovery.
            place.Fresh = Now();
            place.Seen = place.Fresh;
            place.Visited = false;
            place.Told = false;
            _dirty = true;
        }

        // ----------------------------------------------------------------- the tick

        internal static void Tick()
        {
            // Runs only on the server with the feature on. This return comes before the timer and
            // the counter, so nothing is counted while the feature is off.
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !On || ZoneSystem.instance == null)
            {
                return;
            }
            if (Time.time < _nextVisit)
            {
                return;
            }
            // The timer moves before the work, so a throw in Visit or Pass still waits the full
            // ten seconds before the next try.
            _nextVisit = Time.time + VisitEvery;
            EnsureLoaded();
            Visit();
            // Every visit is counted here, and every third one also runs a Pass.
            if (++_visits % PassEvery == 0)
            {
                Pass();
            }
            // Called on every tick, but Flush writes nothing unless a place changed.
            Flush();
        }

        // Marks every place a player stands at as visited, and tells a player of one that has
        // woken again.
        private static void Visit()
        {
            // Each player's zone and the eight around it are checked, because a place's radius can
            // reach across a zone border.
            double now = Now();
            ZoneSystem zones = ZoneSystem.instance;
            foreach (KeyValuePair<Vector3, long> peer in PeersAndHost())
            {
                Vector2s zone = ZoneSystem.GetZone(peer.Key);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        Vector2s at = new Vector2s(zone.x + dx, zone.y + dz);
                        if (!zones.m_locationInstances.TryGetValue(at, out ZoneSystem.LocationInstance instance) || !instance.m_placed || instance.m_location == null)
                        {
                            continue;
                        }
                        // The reach is the larger of the place's two radii plus 16 metres. For an
                        // exterior radius of 20 and no interior, a player 40 metres away on the
                        // ground has not been there (40 > 36). One inside a dungeon above 4000
                        // metres, 90 metres away, has, since the interior test allows 36 + 64 =
                        // 100.
                        float reach = Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius) + VisitMargin;
                        Vector3 where = peer.Key;
                        // Inside a dungeon a player stands far above the place; the interior counts.
                        if (FlatDistance(where, instance.m_position) > reach && !(where.y > InteriorFloor && FlatDistance(where, instance.m_position) < reach + 64f))
                        {
                            continue;
                        }
                        // A place the game built without it being noted, such as while the feature
                        // was off, is taken in on its first visit with Fresh left at 0.
                        if (!Places.TryGetValue(at, out Place place))
                        {
                            place = new Place { Zone = at, Name = instance.m_location.m_prefabName ?? "", Position = instance.m_position };
                            Places[at] = place;
                        }
                        // The woke message goes out at most once per recovery, and only for a
                        // place built fresh that has come back at least once. Told is set even
                        // when TellPlayers is off, so turning it on later sends no old news.
                        if (place.Fresh > 0.0 && !place.Told && place.Times > 0)
                        {
                            place.Told = true;
                            if (TellPlayers != null && TellPlayers.Value)
                            {
                                Woke(peer.Value, place);
                            }
                        }
                        // Every visit pushes Seen forward, so a place that players keep coming
                        // back to never falls due.
                        place.Seen = now;
                        place.Visited = true;
                        _dirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Like Players, but pairs each position with the uid a woke message is sent to. The host's
        /// own uid stands for the local player.
        /// </summary>
        private static List<KeyValuePair<Vector3, long>> PeersAndHost()
        {
            List<KeyValuePair<Vector3, long>> list = new List<KeyValuePair<Vector3, long>>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_characterID != ZDOID.None)
                {
                    list.Add(new KeyValuePair<Vector3, long>(peer.m_refPos, peer.m_uid));
                }
            }
            if (Player.m_localPlayer != null)
            {
                list.Add(new KeyValuePair<Vector3, long>(Player.m_localPlayer.transform.position, ZNet.GetUID()));
            }
            return list;
        }

        /// <summary>
        /// Example: a place seen at game time 1000, with 1800-second days and a wait of 3 days, is
        /// due from 1000 + 3 × 1800 = 6400. Only visited places qualify.
        /// </summary>
        private static bool Due(Place place, double now)
        {
            return place.Visited && (now - place.Seen) / DayLength() >= DaysFor(place.Name);
        }

        /// <summary>
        /// Each player guards at least 96 metres around them, or the reach of the world awake
        /// around them if that is larger.
        /// </summary>
        private static bool Watched(Vector3 spot)
        {
            foreach (KeyValuePair<Vector3, float> player in Players())
            {
                if (FlatDistance(player.Key, spot) < Mathf.Max(WatchReach, player.Value))
                {
                    return true;
                }
            }
            return false;
        }

        // One place whose days are up comes back.
        private static void Pass()
        {
            // Due places are tried oldest Seen first, and the pass ends at the first that comes
            // back. One that is kept or watched keeps its Seen and stays due for the next pass.
            // One the game failed to build had its Seen moved to now by Recover.
            double now = Now();
            List<Place> due = new List<Place>();
            foreach (Place place in Places.Values)
            {
                if (Due(place, now))
                {
                    due.Add(place);
                }
            }
            due.Sort((a, b) => a.Seen.CompareTo(b.Seen));
            foreach (Place place in due)
            {
                string why = Recover(place);
                if (why == null)
                {
                    return;
                }
            }
        }

        // Takes a place down to what players left there and has the game build it again; returns
        // why it could not, or null when it came back.
        private static string Recover(Place place)
        {
            // All these checks run before anything is removed: the place must still be in the
            // world's list, not protected and not near any player.
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones.m_locationInstances.TryGetValue(place.Zone, out ZoneSystem.LocationInstance instance) || instance.m_location == null)
            {
                return "not in the world's list";
            }
            if (Protected(instance.m_location))
            {
                return "kept";
            }
            if (Watched(instance.m_position))
            {
                return "watched";
            }
            // Clearing reaches at least 8 metres, even for a place whose radii are smaller.
            float radius = Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius, 8f);
            // The old objects go first, then the instance is marked unplaced and stored back.
            // Build counts success only when the game has marked it placed again.
            int taken = Clear(instance.m_position, radius);
            instance.m_placed = false;
            zones.m_locationInstances[place.Zone] = instance;
            string failure = Build(place.Zone);
            if (failure != null)
            {
                Plugin.Log.LogWarning("World recovery could not build " + place.Name + " at " + Where(instance.m_position) + " again: " + failure + ".");
                // After a failed build the instance is marked placed again, so the world's list
                // does not show it waiting to be built. Seen moves to now, so the place waits a
                // full span before it is tried again.
                if (zones.m_locationInstances.TryGetValue(place.Zone, out ZoneSystem.LocationInstance left) && !left.m_placed)
                {
                    left.m_placed = true;
                    zones.m_locationInstances[place.Zone] = left;
                }
                place.Seen = Now();
                _dirty = true;
                return failure;
            }
            // After a success the place starts over as a fresh build, and Times counts the return.
            // With Visited and Told cleared, it is not due again until somebody visits, and that
            // visitor is the one told it woke.
            place.Times++;
            place.Fresh = Now();
            place.Seen = place.Fresh;
            place.Visited = false;
            place.Told = false;
            _dirty = true;
            Remember(place.Name + " at " + Where(instance.m_position) + ": came back, " + taken + " old objects taken away");
            return null;
        }

        // Removes what the place left standing, keeping what players built or left and graves.
        private static int Clear(Vector3 spot, float radius)
        {
            // Objects are gathered from the zones around the place's zone, wide enough to cover
            // its radius plus 64 metres. Players, the zone's control and terrain objects, pieces
            // players built, and tames, items and graves are passed over.
            Found.Clear();
            ZdoSweep.Near(ZDOMan.instance, ZoneSystem.GetZone(spot), PlaceSpotMath.Span(radius + 64f), Found);
            List<ZDO> doomed = new List<ZDO>();
            foreach (ZDO zdo in Found)
            {
                int prefab = zdo.GetPrefab();
                if (prefab == PlayerHash || prefab == ZoneCtrlHash || prefab == TerrainHash || PlayerBuilt(zdo) || PlayerThing(zdo) != null)
                {
                    continue;
                }
                Vector3 at = zdo.GetPosition();
                // Ground objects must lie within the radius, and objects above the interior floor
                // within radius + 64. For a radius of 20, a tree 25 metres out stays, while a
                // dungeon object 70 metres out is taken (70 < 84).
                if (at.y > InteriorFloor ? FlatDistance(at, spot) < radius + 64f : FlatDistance(at, spot) < radius)
                {
                    doomed.Add(zdo);
                }
            }
            // The sweep's list is emptied so it holds no ZDOs between calls; doomed keeps what is
            // to go.
            Found.Clear();
            // The server's session takes ownership of each ZDO before it goes. An object with a
            // live instance is destroyed through the scene, otherwise its ZDO is destroyed
            // directly, and a ZDO no longer valid is passed over. The count returned is how many
            // were chosen.
            long session = ZDOMan.GetSessionID();
            foreach (ZDO zdo in doomed)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                zdo.SetOwnerInternal(session);
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            return doomed.Count;
        }

        // Builds one place the way the game builds it when its zone is generated.
        private static string Build(Vector2s zone)
        {
            // The zone is built the way generation builds it. A zone prefab set at the zone's
            // centre gives a heightmap, and the game's PlaceLocations sets the location down,
            // listing what it spawned.
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 center = ZoneSystem.GetZonePos(zone);
            GameObject probe = null;
            List<GameObject> spawned = new List<GameObject>();
            try
            {
                probe = UnityEngine.Object.Instantiate(zones.m_zonePrefab, center, Quaternion.identity);
                Heightmap map = probe.GetComponentInChildren<Heightmap>();
                zones.m_tempClearAreas.Clear();
                zones.PlaceLocations(zone, center, probe.transform, map, zones.m_tempClearAreas, ZoneSystem.SpawnMode.Ghost, spawned);
            }
            catch (Exception e)
            {
                // A failure raised through reflection arrives wrapped, so the inner exception's
                // type and message are reported when there is one.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return inner.GetType().Name + ": " + inner.Message;
            }
            finally
            {
                // Whatever happened, the spawned GameObjects and the probe are destroyed and the
                // shared clear-area list is emptied.
                foreach (GameObject go in spawned)
                {
                    if (go != null)
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                zones.m_tempClearAreas.Clear();
                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }
            // Success is judged by the game's own flag: the zone's instance must be placed again
            // afterwards.
            return zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance after) && after.m_placed
                ? null
                : "the game did not set it down";
        }

        // Every place within reach of a spot whose name holds the filter: found, ready (nobody
        // near, not kept) and, when doIt, brought back at once whatever its days.
        internal static List<string> RunAny(bool doIt, float radius, string filter, Vector3 from)
        {
            // Counters and lines start empty, and without a zone system nothing is found.
            List<string> lines = new List<string>();
            AnyFound = AnyReady = AnyDone = 0;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return lines;
            }
            EnsureLoaded();
            List<Vector2s> near = new List<Vector2s>();
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> pair in zones.m_locationInstances)
            {
                ZoneSystem.LocationInstance instance = pair.Value;
                // Only placed locations within the radius on the ground plane are looked at. When
                // a filter is given, the name must contain it, ignoring case; an empty filter
                // takes every name.
                if (!instance.m_placed || instance.m_location == null || FlatDistance(instance.m_position, from) > radius)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(filter) && (instance.m_location.m_prefabName ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                near.Add(pair.Key);
            }
            // Nearest first, so the lines read outward from the spot.
            near.Sort((a, b) => FlatDistance(zones.m_locationInstances[a].m_position, from).CompareTo(FlatDistance(zones.m_locationInstances[b].m_position, from)));
            foreach (Vector2s zone in near)
            {
                ZoneSystem.LocationInstance instance = zones.m_locationInstances[zone];
                AnyFound++;
                string name = instance.m_location.m_prefabName ?? "";
                string x = Whole(instance.m_position.x);
                string z = Whole(instance.m_position.z);
                // Kept places are reported and never counted ready.
                if (Protected(instance.m_location))
                {
                    lines.Add(Coded("recovery_any_kept", name, x, z));
                    continue;
                }
                // Players nearby only stop an actual run. A dry look still counts the place ready.
                if (Watched(instance.m_position) && doIt)
                {
                    lines.Add(Coded("recovery_any_watched", name, x, z));
                    continue;
                }
                AnyReady++;
                if (!doIt)
                {
                    lines.Add(Coded("recovery_any_ready", name, x, z));
                    continue;
                }
                // A place not yet in the record is added so Recover has one to work on. Days are
                // not checked here, so doIt brings back anything ready whether or not it is due.
                if (!Places.TryGetValue(zone, out Place place))
                {
                    place = new Place { Zone = zone, Name = name, Position = instance.m_position };
                    Places[zone] = place;
                }
                string failure = Recover(place);
                if (failure == null)
                {
                    AnyDone++;
                    lines.Add(Coded("recovery_any_done", name, x, z));
                }
                else
                {
                    lines.Add(Coded("recovery_any_failed", name, x, z, failure));
                }
            }
            // The changes from every Recover in this call are written together.
            Flush();
            return lines;
        }

        // ----------------------------------------------------------------- the record

        // A line in the world's recovery log, so an admin can see what came back and what was taken.
        internal static void Remember(string line)
        {
            // Written to the plug-in log and appended to a per-world file in the config folder,
            // with the UTC time and the game day. A failed write is logged and the line is not
            // kept in the file.
            Plugin.Log.LogInfo("World recovery: " + line);
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }
            try
            {
                string log = Path.Combine(Paths.ConfigPath, "cysara-recovery-" + world.m_name + ".log");
                File.AppendAllText(log, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " day "
                    + (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) + ": " + line + "\n", new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("World recovery could not write its log: " + e.Message);
            }
        }

        private static void EnsureLoaded()
        {
            // Reads the record only when the world differs from the one last loaded or no path is
            // set. The record sits in the config folder under the world's name.
            World world = ZNet.World;
            if (world == null || (world == _loadedFor && _path != null))
            {
                return;
            }
            _loadedFor = world;
            _path = Path.Combine(Paths.ConfigPath, "cysara-recovery-" + world.m_name + ".txt");
            // Places is emptied before reading, so a world with no record starts with none.
            Places.Clear();
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    // A line needs all eleven tab-separated fields, in Flush's order, and readable
                    // zone coordinates, or it is skipped. Unreadable numbers in the other fields
                    // become 0 through Float and Double.
                    if (parts.Length < 11 || !short.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out short zx)
                        || !short.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out short zz))
                    {
                        continue;
                    }
                    Place place = new Place
                    {
                        Zone = new Vector2s(zx, zz),
                        Name = parts[2],
                        Position = new Vector3(Float(parts[3]), Float(parts[4]), Float(parts[5])),
                        Seen = Double(parts[6]),
                        Fresh = Double(parts[7]),
                        Visited = parts[8] == "1",
                        Told = parts[9] == "1",
                        Times = (int)Double(parts[10])
                    };
                    // A later line for the same zone replaces an earlier one.
                    Places[place.Zone] = place;
                }
                Plugin.Log.LogInfo("World recovery read " + Places.Count + " place(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("World recovery could not read its record: " + e.Message);
            }
        }

        /// <summary>
        /// Parsed in invariant culture to match how Flush wrote the number; 0 for text that does
        /// not parse.
        /// </summary>
        private static float Float(string text)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }

        private static double Double(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0.0;
        }

        private static void Flush()
        {
            // Nothing is written until a place changes, nor before a record path is known.
            if (!_dirty || string.IsNullOrEmpty(_path))
            {
                return;
            }
            // Cleared before writing and set again on failure, so a failed write is tried again on
            // the next Tick.
            _dirty = false;
            try
            {
                List<string> lines = new List<string>();
                foreach (Place place in Places.Values)
                {
                    // One tab-separated line per place, in the order EnsureLoaded reads. Floats
                    // and doubles use the round-trip "R" format and invariant culture so they read
                    // back exactly.
                    lines.Add(string.Join("\t",
                        place.Zone.x.ToString(CultureInfo.InvariantCulture), place.Zone.y.ToString(CultureInfo.InvariantCulture), place.Name,
                        place.Position.x.ToString("R", CultureInfo.InvariantCulture), place.Position.y.ToString("R", CultureInfo.InvariantCulture),
                        place.Position.z.ToString("R", CultureInfo.InvariantCulture), place.Seen.ToString("R", CultureInfo.InvariantCulture),
                        place.Fresh.ToString("R", CultureInfo.InvariantCulture), place.Visited ? "1" : "0", place.Told ? "1" : "0",
                        place.Times.ToString(CultureInfo.InvariantCulture)));
                }
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                _dirty = true;
                Plugin.Log.LogWarning("World recovery could not write its record: " + e.Message);
            }
        }

        // ----------------------------------------------------------------- the command

        internal static List<string> Command(string[] args)
        {
            List<string> lines = new List<string>();
            // The verb is the second argument in lower case, or status when none is given.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            if (Array.IndexOf(Verbs, verb) < 0)
            {
                lines.Add(Loc.T("recovery_usage", string.Join(", ", Verbs)));
                return lines;
            }
            ZNet net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null)
            {
                lines.Add(Loc.T("recovery_no_world"));
                return lines;
            }
            if (!AdminPanel.LocalAdmin())
            {
                lines.Add(Loc.T("recovery_not_admin"));
                return lines;
            }
            // The asker's spot is the local player's position, or the network's reference position
            // when there is no player.
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : net.GetReferencePosition();
            // On the server the answer is built here and put into words at once. A client sends
            // the verb and its spot and shows a line saying it asked; the answer arrives later
            // through OnAnswer.
            if (net.IsServer())
            {
                foreach (string text in Answer(verb, from))
                {
                    lines.Add(Decode(text, false));
                }
                return lines;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null)
            {
                lines.Add(Loc.T("recovery_no_world"));
                return lines;
            }
            ZPackage package = new ZPackage();
            package.Write(verb);
            package.Write(from);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, package);
            lines.Add(Loc.T("recovery_asked"));
            return lines;
        }

        /// <summary>
        /// Builds coded lines for one verb. Status is handled in the default branch.
        /// </summary>
        private static List<string> Answer(string verb, Vector3 from)
        {
            List<string> lines = new List<string>();
            EnsureLoaded();
            double now = Now();
            switch (verb)
            {
                // Lists every due place by name and rounded x and z, or one line saying none is
                // due.
                case "due":
                    foreach (Place place in Places.Values)
                    {
                        if (Due(place, now))
                        {
                            lines.Add(Coded("recovery_due_line", place.Name, Whole(place.Position.x), Whole(place.Position.z)));
                        }
                    }
                    if (lines.Count == 0)
                    {
                        lines.Add(Coded("recovery_due_none"));
                    }
                    break;
                // A dry RunAny over 300 metres around the asker.
                case "here":
                    // What could come back around the asker; nothing is touched.
                    lines.AddRange(RunAny(false, HereReach, "", from));
                    if (AnyFound == 0)
                    {
                        lines.Add(Coded("recovery_here_none"));
                    }
                    break;
                // Brings back every due place at once, in the record's order, without Pass's
                // one-at-a-time limit or its oldest-first sort. The line reports how many came
                // back out of how many were due.
                case "run":
                    int done = 0;
                    List<Place> due = new List<Place>();
                    foreach (Place place in Places.Values)
                    {
                        if (Due(place, now))
                        {
                            due.Add(place);
                        }
                    }
                    foreach (Place place in due)
                    {
                        if (Recover(place) == null)
                        {
                            done++;
                        }
                    }
                    Flush();
                    lines.Add(Coded("recovery_run_done", done, due.Count));
                    break;
                // The status line carries whether the feature is on, the global days, how many
                // places are noted, how many were visited and how many are due.
                default:
                    int visited = 0;
                    int ready = 0;
                    foreach (Place place in Places.Values)
                    {
                        if (place.Visited)
                        {
                            visited++;
                        }
                        if (Due(place, now))
                        {
                            ready++;
                        }
                    }
                    lines.Add(Coded("recovery_status", On ? 1 : 0, Days != null ? Days.Value : 0, Places.Count, visited, ready));
                    break;
            }
            return lines;
        }

        /// <summary>
        /// Example: Coded("recovery_any_kept", "X", "12", "-40") gives the key and the three values
        /// joined by the separator. Numbers are written in invariant culture.
        /// </summary>
        private static string Coded(string key, params object[] args)
        {
            StringBuilder text = new StringBuilder(key);
            foreach (object part in args)
            {
                text.Append(Separator).Append(Convert.ToString(part, CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        // A coded line as words, in English for the log or in the player's own language.
        internal static string Decode(string message, bool english)
        {
            // Plain text passes through unchanged and null becomes empty. In a coded line the
            // first part is the key and the rest are its arguments, passed on as strings.
            if (message == null || !message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return message ?? "";
            }
            string[] parts = message.Split(Separator);
            object[] args = new object[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            return english ? Loc.En(parts[0], args) : Loc.T(parts[0], args);
        }

        private static string Whole(float value)
        {
            // Rounded to a whole metre for display.
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private static string Where(Vector3 spot)
        {
            return Whole(spot.x) + ", " + Whole(spot.z);
        }

        /// <summary>
        /// The server side of the command. The asker must be a known peer with a socket.
        /// </summary>
        private static void OnAsk(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || package == null)
            {
                return;
            }
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null || peer.m_socket == null)
            {
                return;
            }
            List<string> lines;
            // A non-admin is answered with the refusal and logged. An admin whose host AdminLock
            // does not allow gets its locked line instead.
            if (!AdminPanel.IsAdmin(sender))
            {
                lines = new List<string> { Coded("recovery_not_admin") };
                Plugin.Log.LogWarning("Peer " + sender + " (" + peer.m_playerName + ") asked for cysara recovery without being an admin.");
            }
            else if (!AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                lines = new List<string> { AdminLock.Locked };
            }
            else
            {
                string verb;
                try
                {
                    // A package that cannot be read, or an unknown verb, gets no reply at all.
                    verb = package.ReadString();
                    package.ReadVector3();
                }
                catch (Exception)
                {
                    return;
                }
                if (Array.IndexOf(Verbs, verb) < 0)
                {
                    return;
                }
                Plugin.Log.LogInfo(peer.m_playerName + " asked for cysara recovery " + verb + ".");
                // Where the asker stands is read from the peer, not from what was sent.
                lines = Answer(verb, peer.m_refPos);
            }
            ZPackage answer = new ZPackage();
            // The reply carries the count first, then at most 60 lines.
            int most = Math.Min(lines.Count, MostLines);
            answer.Write(most);
            for (int i = 0; i < most; i++)
            {
                answer.Write(lines[i] ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        private static void OnAnswer(long sender, ZPackage package)
        {
            // Taken only on a client, and only from the server as ConfigSync.FromServer judges it.
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer() || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                // A package that runs short stops the reading quietly, and the lines already shown
                // stay.
                int count = package.ReadInt();
                for (int i = 0; i < count && i < MostLines; i++)
                {
                    Say(Decode(package.ReadString(), false));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Printed to the in-game console when there is one and always to the log. A console
        /// failure is swallowed.
        /// </summary>
        private static void Say(string text)
        {
            try
            {
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch (Exception)
            {
            }
            Plugin.Log.LogInfo(text);
        }

        // ----------------------------------------------------------------- telling players

        private static void Woke(long uid, Place place)
        {
            // The package holds version 1 and the place's name. OnWoke ignores any other version.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(place.Name);
            // The host's own player is reached without a routed call, through a new package built
            // from the written bytes.
            if (uid == ZNet.GetUID())
            {
                OnWoke(uid, new ZPackage(package.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, WokeRpc, package);
            }
        }

        /// <summary>
        /// The key in the player's custom data that marks the Hugin tip as given, once per
        /// character. HuginTopic is the tutorial entry's name.
        /// </summary>
        private const string HuginHeard = "CysaRa_RecoveryHugin";
        private const string HuginTopic = "cysara_recovery";

        // The player comes back to a place made fresh: told so, and the first time ever Hugin
        // lands and explains.
        private static void OnWoke(long sender, ZPackage package)
        {
            // Taken from the server, or from this machine when the host tells its own player.
            Player player = Player.m_localPlayer;
            if (player == null || package == null || !ConfigSync.FromServer(sender) && sender != ZNet.GetUID())
            {
                return;
            }
            if (package.ReadInt() != 1)
            {
                return;
            }
            package.ReadString();
            // The message shows on every return, and what follows happens once per character.
            player.Message(MessageHud.MessageType.Center, Loc.T("recovery_woke"), 0, null);
            if (player.m_customData.ContainsKey(HuginHeard))
            {
                return;
            }
            // Marked before the tip is shown, so a tip that fails is not tried again.
            player.m_customData[HuginHeard] = "1";
            try
            {
                Hugin(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hugin could not be given the world recovery tip, so nothing is said. " + e.Message);
            }
        }

        // The tip is put on the game's tutorial list, whose entry type is nested and reached by
        // reflection, and shown.
        private static void Hugin(Player player)
        {
            // Tutorial and its nested TutorialText are found by name. Without either of them, the
            // instance or its text list, nothing is shown.
            Type entryType = AccessTools.TypeByName("Tutorial+TutorialText");
            Type tutorial = AccessTools.TypeByName("Tutorial");
            object instance = tutorial != null ? AccessTools.Field(tutorial, "instance")?.GetValue(null) : null;
            if (entryType == null || instance == null)
            {
                return;
            }
            if (!(AccessTools.Field(tutorial, "m_texts")?.GetValue(instance) is System.Collections.IList list))
            {
                return;
            }
            FieldInfo name = AccessTools.Field(entryType, "m_name");
            FieldInfo text = AccessTools.Field(entryType, "m_text");
            if (name == null || text == null)
            {
                return;
            }
            // The entry is added only when no entry of that name is in the list yet.
            bool present = false;
            foreach (object entry in list)
            {
                if (entry != null && name.GetValue(entry) as string == HuginTopic)
                {
                    present = true;
                    break;
                }
            }
            if (!present)
            {
                object entry = Activator.CreateInstance(entryType);
                name.SetValue(entry, HuginTopic);
                text.SetValue(entry, Loc.T("recovery_hugin_text"));
                // Label and topic are set only when those fields exist.
                AccessTools.Field(entryType, "m_label")?.SetValue(entry, Loc.T("recovery_hugin_label"));
                AccessTools.Field(entryType, "m_topic")?.SetValue(entry, Loc.T("recovery_hugin_topic"));
                list.Add(entry);
            }
            MethodInfo show = AccessTools.Method(typeof(Player), "ShowTutorial");
            if (show == null)
            {
                return;
            }
            // ShowTutorial is called with the topic and false when it takes two or more
            // parameters, otherwise with the topic alone.
            object[] args = show.GetParameters().Length >= 2 ? new object[] { HuginTopic, false } : new object[] { HuginTopic };
            show.Invoke(player, args);
        }
    }
}
