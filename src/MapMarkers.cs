/*
 * Puts markers for ships, carts and portals on the minimap and shares them with other players.
 * Tick asks for markers when the map opens, every few seconds while it stays open, and much less
 * often for the compass while it is closed. On the host, Ask either shows the cached list or
 * starts a sweep. StepSweep advances that sweep one step per Tick. When the sweep finishes, Build
 * turns the matched ZDOs and every portal into Markers, which are cached with a timestamp, shown
 * on the host if it asked, and sent to each waiting player by Reply. Clients send RequestRpc; the
 * server's OnRequest rate-limits and answers, and the client's OnResult decodes the package and
 * hands it to Show. Show and Clear share the Pins list, so only pins made here are ever replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// All state is static, so a single sweep answers the host and every remote player who asked
    /// while it ran.
    /// </summary>
    internal static class MapMarkers
    {
        /// <summary>
        /// When this is null, CartsOn reads false, so FindShips adds no Vagon prefabs and Show
        /// skips cart markers.
        /// </summary>
        internal static Synced<bool> Carts;

        // The game's own boats, and the names their markers go by.
        private static readonly string[] Vanilla = new[]
        {
            "Raft",
            "Karve",
            "VikingShip",
            "VikingShip_Ashlands",
        };

        /// <summary>
        /// Parallel to Vanilla by index, since ShipName uses a label's index here to fetch the
        /// matching prefab; both arrays must keep the same order and length.
        /// </summary>
        private static readonly string[] VanillaLabels = new[]
        {
            "Raft",
            "Karve",
            "Longship",
            "Drakkar",
        };

        /// <summary>
        /// Ask sends RequestRpc to the server and Reply answers with ResultRpc, so both ends must
        /// use the same two names.
        /// </summary>
        internal const string RequestRpc = "CysaRa_MapMarkers";
        internal const string ResultRpc = "CysaRa_MapMarkersResult";

        /// <summary>
        /// Seconds between requests while the map is open; Fresh accepts a cached sweep for Refresh
        /// - 1, that is 4 seconds.
        /// </summary>
        private const float Refresh = 5f;
        /// <summary>
        /// Caps both the list Build makes and the number of entries OnResult reads, which bounds
        /// the package size and the pin count.
        /// </summary>
        private const int MaxMarkers = 500;

        /// <summary>
        /// Every pin Show added, so Clear removes just these and leaves any other pins on the map
        /// alone.
        /// </summary>
        private readonly static List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// Markers from the last finished sweep; it is null until one finishes, and is reset to
        /// null when the world changes mid-sweep.
        /// </summary>
        private static List<Marker> _cached;
        /// <summary>
        /// The Minimap the pins were added to; when Tick sees a different instance, it empties Pins
        /// without calling RemovePin on the new map.
        /// </summary>
        private static Minimap _map;
        private static float _next;
        private static bool _wasOpen;
        /// <summary>
        /// The compass asks only once Time.time reaches _next plus 25 seconds, so about 30 seconds
        /// after the last request.
        /// </summary>
        private const float CompassRefresh = 25f;

        // When each player last asked, so one asking again too soon doesn't
        // start another sweep.
        private readonly static System.Collections.Generic.Dictionary<long, float> LastRequest = new System.Collections.Generic.Dictionary<long, float>();
        /// <summary>
        /// Scratch list for the keys OnRequest drops, because a Dictionary can't be changed while
        /// it is being enumerated.
        /// </summary>
        private readonly static System.Collections.Generic.List<long> OldRequests = new System.Collections.Generic.List<long>();
        /// <summary>
        /// Starts far in the past so that nothing counts as fresh before the first sweep ends.
        /// </summary>
        private static float _cachedAt = -100f;

        private static ZNetScene _shipScene;
        /// <summary>
        /// ShipPrefabs, ShipLabels, ShipIsCart and ShipHashes are parallel by index and are
        /// replaced together in FindShips; until it runs, they hold just the vanilla boats.
        /// </summary>
        private static string[] ShipPrefabs = Vanilla;
        private static string[] ShipLabels = VanillaLabels;
        private static bool[] ShipIsCart = new bool[Vanilla.Length];
        private static int[] ShipHashes = Hashes(Vanilla);
        private static bool _shipCarts;
        /// <summary>
        /// Together with _shipScene and _shipCarts, this records what the arrays were built from;
        /// -1 never equals a real prefab count, so the first FindShips always builds.
        /// </summary>
        private static int _shipCount = -1;

        /// <summary>
        /// ZDOs the running sweep has matched so far; StepAny fills it across many ticks, and it is
        /// emptied when a sweep starts, ends or is abandoned.
        /// </summary>
        private static readonly List<ZDO> SweepFound = new List<ZDO>();

        // Players who asked while a sweep was running. They're answered
        // when it finishes.
        private static readonly List<long> Waiting = new List<long>();
        private static bool _sweeping;
        /// <summary>
        /// The ZDOMan the sweep started on; _sweepIndex is the position carried between steps.
        /// </summary>
        private static ZDOMan _sweepWorld;
        private static int _sweepIndex;

        // Set when the host itself asked, so the markers go on its own map
        // once the sweep ends.
        private static bool _showWhenDone;

        private static bool CartsOn
        {
            get { return Carts != null && Carts.Value; }
        }

        /// <summary>
        /// Checked on both ends: the server ignores requests when this is off, a client ignores
        /// results, and Tick removes the shown pins.
        /// </summary>
        internal static bool Allowed
        {
            get { return Plugin.MapShipsAndPortals != null && Plugin.MapShipsAndPortals.Value; }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see each change Show and Clear
        /// make.
        /// </summary>
        internal static List<Minimap.PinData> Shown
        {
            get { return Pins; }
        }

        internal static void Tick()
        {
            // The sweep step runs before any checks, so a sweep keeps advancing even when there is
            // no map or local player.
            StepSweep();
            Minimap map = Minimap.instance;
            // A new Minimap leaves the old pins on the previous map; the list is emptied and
            // _wasOpen is reset, so the next opening asks at once.
            if (map != _map)
            {
                Pins.Clear();
                _map = map;
                _wasOpen = false;
            }
            if (map == null || Player.m_localPlayer == null)
            {
                return;
            }

            if (!Allowed)
            {
                // Clear returns immediately when no pins remain, so running it on every tick while
                // the feature is off costs little.
                Clear();
                _wasOpen = false;
                return;
            }

            // The open map asks when it opens and every few seconds after;
            // with the map closed, the compass asks far less often.
            bool open = Minimap.IsOpen();
            // Example: a request at t=100 sets _next to 105, so the compass may ask again from
            // t=130.
            bool compass = !open && Compass.WantsMapMarkers && Time.time >= _next + CompassRefresh;
            if ((open && (!_wasOpen || Time.time >= _next)) || compass)
            {
                // _next is moved before asking, so a request that gets no answer is still not
                // repeated until the next interval.
                _next = Time.time + Refresh;
                Ask();
            }
            _wasOpen = open;
        }

        // Asks the server for the markers. The host answers itself, from the
        // last sweep if it's recent enough, or by starting one.
        private static void Ask()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                if (Fresh)
                {
                    Show(_cached);
                }
                else if (ZDOMan.instance != null)
                {
                    // The flag is set before Begin; if a sweep is already running, Begin returns
                    // early and that sweep's result is shown here when it ends.
                    _showWhenDone = true;
                    Begin();
                }
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                // The request carries no data; the server replies to the sender's id.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, new ZPackage());
            }
        }

        // The last sweep is reused for four seconds.
        private static bool Fresh
        {
            get { return _cached != null && Time.time - _cachedAt < Refresh - 1f; }
        }

        private static void Begin()
        {
            // A sweep already running on the current world is joined rather than restarted; one
            // tied to a different ZDOMan is started over.
            if (_sweeping && _sweepWorld == ZDOMan.instance)
            {
                return;
            }
            // FindShips runs before the sweep starts, so the prefab and hash arrays stay fixed for
            // the whole sweep.
            FindShips();
            _sweeping = true;
            _sweepWorld = ZDOMan.instance;
            _sweepIndex = 0;
            SweepFound.Clear();
        }

        // Runs one step of the sweep a tick. When it's done, the markers are
        // built, kept, and handed to whoever is waiting for them.
        private static void StepSweep()
        {
            if (!_sweeping)
            {
                return;
            }
            ZDOMan world = ZDOMan.instance;
            // If the world changed mid-sweep, the partial result and the cache are dropped and
            // waiting players get no reply; their own Tick asks again later.
            if (world == null || world != _sweepWorld)
            {
                _sweeping = false;
                _showWhenDone = false;
                _cached = null;
                SweepFound.Clear();
                Waiting.Clear();
                return;
            }
            // The code treats a false result as more left to scan, so it waits for the next tick.
            if (!ZdoSweep.StepAny(world, ShipPrefabs, ShipHashes, SweepFound, ref _sweepIndex))
            {
                return;
            }
            _sweeping = false;
            List<Marker> markers = Build(world);
            SweepFound.Clear();
            _cached = markers;
            _cachedAt = Time.time;
            // The setting may have been turned off during the sweep; the result is still cached,
            // but nobody is shown or sent it.
            if (!Allowed)
            {
                _showWhenDone = false;
                Waiting.Clear();
                return;
            }
            if (_showWhenDone)
            {
                _showWhenDone = false;
                Show(markers);
            }
            foreach (long waiting in Waiting)
            {
                Reply(waiting, markers);
            }
            Waiting.Clear();
        }

        // Hashes the prefab names the same way they get stored, so the scans
        // below can match a ZDO against a prefab without a string comparison.
        private static int[] Hashes(string[] names)
        {
            int[] result = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                result[i] = names[i].GetStableHashCode();
            }
            return result;
        }

        // Collects the prefabs to mark: the vanilla boats, any other prefab
        // with a Ship, and with carts on, any with a Vagon. It's only rebuilt
        // when the scene, the prefab count or the cart setting changes.
        private static void FindShips()
        {
            ZNetScene scene = ZNetScene.instance;
            bool carts = CartsOn;
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }
            if (scene == _shipScene && scene.m_prefabs.Count == _shipCount && carts == _shipCarts)
            {
                return;
            }
            _shipScene = scene;
            _shipCount = scene.m_prefabs.Count;
            _shipCarts = carts;

            List<string> names = new List<string>(Vanilla);
            List<string> labels = new List<string>(VanillaLabels);
            List<bool> cartFlags = new List<bool>(new bool[Vanilla.Length]);
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || names.Contains(prefab.name))
                {
                    continue;
                }
                bool isShip = prefab.GetComponent<Ship>() != null;
                bool isCart = !isShip && carts && prefab.GetComponent<Vagon>() != null;
                if (!isShip && !isCart)
                {
                    continue;
                }
                Piece piece = prefab.GetComponent<Piece>();
                names.Add(prefab.name);
                labels.Add(piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : prefab.name);
                cartFlags.Add(isCart);
            }
            ShipPrefabs = names.ToArray();
            ShipLabels = labels.ToArray();
            ShipIsCart = cartFlags.ToArray();
            ShipHashes = Hashes(ShipPrefabs);
        }

        // The name a marker's label stands for, in the player's language.
        internal static string ShipName(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return label;
            }
            if (label == "Longship" || label == "VikingShip")
            {
                return Loc.T("shipkit_map_longship");
            }
            string result = label;
            int index = Array.IndexOf(VanillaLabels, label);
            if (index >= 0 && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Vanilla[index]);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                {
                    result = piece.m_name;
                }
            }
            if (result.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null)
            {
                result = Localization.instance.Localize(result);
            }
            return result;
        }

        // Turns what the sweep found into markers, ships and carts first,
        // then every portal in the world. Capped at MaxMarkers.
        private static List<Marker> Build(ZDOMan world)
        {
            List<Marker> result = new List<Marker>();
            // Prefabs are the outer loop, so markers come out grouped in ShipPrefabs order; once
            // MaxMarkers is reached, the loops keep running but add nothing.
            for (int i = 0; i < ShipPrefabs.Length; i++)
            {
                string name = ShipLabels[i];
                int hash = ShipHashes[i];
                bool cart = i < ShipIsCart.Length && ShipIsCart[i];
                foreach (ZDO zdo in SweepFound)
                {
                    if (zdo == null || zdo.GetPrefab() != hash || result.Count >= MaxMarkers)
                    {
                        continue;
                    }
                    // A ship's name comes from ShipKit.MapCode, falling back to the label when
                    // that returns null; a cart always keeps its label.
                    result.Add(new Marker
                    {
                        Portal = false,
                        Name = cart ? name : (ShipKit.MapCode(zdo, name) ?? name),
                        Position = zdo.GetPosition(),
                        Cart = cart,
                    });
                }
            }
            // Portals come from the world's portal list rather than the sweep, so they count
            // against the cap only after every ship and cart.
            foreach (ZDO zdo in world.GetPortalList())
            {
                if (zdo == null || result.Count >= MaxMarkers)
                {
                    continue;
                }
                // An untagged portal is named just "Portal"; one tagged home becomes "Portal:
                // home".
                string tag = zdo.GetString(ZDOVars.s_tag, "");
                result.Add(new Marker
                {
                    Portal = true,
                    Name = string.IsNullOrEmpty(tag) ? "Portal" : "Portal: " + tag,
                    Position = zdo.GetPosition(),
                });
            }
            return result;
        }

        /// <summary>
        /// Runs on the server for each RequestRpc. A fresh cache is sent straight back; otherwise
        /// the sender joins Waiting and is answered when the sweep ends.
        /// </summary>
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !Allowed)
            {
                return;
            }
            // A player asking again within four seconds gets nothing; who
            // asked more than a minute ago is forgotten.
            const float window = 4f;
            // Example: with entries at t=10 and t=50, a request at t=75 drops the first (65
            // seconds old) and keeps the second (25 seconds old).
            const float forget = 60f;
            OldRequests.Clear();
            foreach (KeyValuePair<long, float> asked in LastRequest)
            {
                if (Time.time - asked.Value > forget)
                {
                    OldRequests.Add(asked.Key);
                }
            }
            foreach (long gone in OldRequests)
            {
                LastRequest.Remove(gone);
            }
            float previous;
            // Example: a player who asked at t=100 gets nothing at t=103, since 3 is under 4, but
            // is served at t=104.
            if (LastRequest.TryGetValue(sender, out previous) && Time.time - previous < window)
            {
                return;
            }
            // The time is stored before answering, so a request that only queues still counts
            // toward the window.
            LastRequest[sender] = Time.time;
            if (Fresh)
            {
                Reply(sender, _cached);
                return;
            }
            if (ZDOMan.instance == null)
            {
                return;
            }
            // The check stops one player from being answered twice by the same sweep.
            if (!Waiting.Contains(sender))
            {
                Waiting.Add(sender);
            }
            Begin();
        }

        /// <summary>
        /// Writes the count and each marker's portal flag, name and position, then the count again
        /// followed by each cart flag. OnResult reads that second block only if bytes remain and
        /// its count matches; a package without it still loads, with every marker treated as not a
        /// cart.
        /// </summary>
        private static void Reply(long sender, List<Marker> list)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(list.Count);
            foreach (Marker marker in list)
            {
                pkg.Write(marker.Portal);
                // A null name is sent as an empty string.
                pkg.Write(marker.Name ?? "");
                pkg.Write(marker.Position);
            }
            pkg.Write(list.Count);
            foreach (Marker marker in list)
            {
                pkg.Write(marker.Cart);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, pkg);
        }

        internal static void OnResult(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Only a package from the server's own peer id is accepted.
            if (server == null || server.m_uid != sender || pkg == null || !Allowed)
            {
                return;
            }
            List<Marker> markers = new List<Marker>();
            int count = pkg.ReadInt();
            // Reads Mathf.Min(count, MaxMarkers) entries, counting i down to zero.
            for (int i = Mathf.Min(count, MaxMarkers); i-- > 0;)
            {
                markers.Add(new Marker { Portal = pkg.ReadBool(), Name = pkg.ReadString(), Position = pkg.ReadVector3() });
            }
            if (pkg.GetPos() < pkg.Size() && pkg.ReadInt() == markers.Count)
            {
                for (int i = 0; i < markers.Count; i++)
                {
                    Marker marker = markers[i];
                    marker.Cart = pkg.ReadBool();
                    // Marker is a struct, so the changed copy must be written back into the list
                    // for the flag to stick.
                    markers[i] = marker;
                }
            }
            Show(markers);
        }

        private static void Show(List<Marker> list)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }
            // Every pin from the last call is removed first, so the map shows exactly this list.
            Clear();
            Sprite portal = PortalIcon();
            Sprite ship = ShipIcon();
            Sprite cart = CartIcon();
            for (int i = 0; i < list.Count; i++)
            {
                Marker marker = list[i];
                if (marker.Cart)
                {
                    // Carts are left off when this client has carts turned off, even if the server
                    // sent them.
                    if (CartsOn)
                    {
                        // A cart's label may still be a $key; it's translated here.
                        string label = marker.Name != null && marker.Name.StartsWith("$", StringComparison.Ordinal)
                            && Localization.instance != null ? Localization.instance.Localize(marker.Name) : marker.Name;
                        Minimap.PinData pin = map.AddPin(marker.Position, Minimap.PinType.Icon3, label, false, false);
                        if (pin != null)
                        {
                            if (cart != null)
                            {
                                pin.m_icon = cart;
                            }
                            Pins.Add(pin);
                        }
                    }
                    continue;
                }
                // The pin type only gives the fallback icon; the piece's own
                // sprite is put on afterwards where one was found.
                Minimap.PinType icon = marker.Portal ? (portal != null ? Minimap.PinType.Icon3 : Minimap.PinType.Icon2) : Minimap.PinType.Icon3;
                Minimap.PinData pin2 = map.AddPin(marker.Position, icon, marker.Portal ? marker.Name : ShipKit.MapLabel(marker.Name), false, false);
                if (pin2 != null)
                {
                    if (marker.Portal && portal != null)
                    {
                        pin2.m_icon = portal;
                    }
                    if (!marker.Portal)
                    {
                        if (ship != null)
                        {
                            pin2.m_icon = ship;
                        }
                        pin2.m_doubleSize = true;
                    }
                    Pins.Add(pin2);
                }
            }
        }

        /// <summary>
        /// Looked up from the portal_wood prefab's Piece and kept; while it comes out null, the
        /// lookup is repeated on each call.
        /// </summary>
        internal static Sprite PortalIcon()
        {
            if (_portalIcon != null || ZNetScene.instance == null)
            {
                return _portalIcon;
            }
            GameObject portal = ZNetScene.instance.GetPrefab("portal_wood");
            Piece piece = portal != null ? portal.GetComponent<Piece>() : null;
            _portalIcon = piece != null ? piece.m_icon : null;
            return _portalIcon;
        }

        internal static Sprite CartIcon()
        {
            if (_cartIcon != null || ZNetScene.instance == null)
            {
                return _cartIcon;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Cart");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            _cartIcon = piece != null ? piece.m_icon : null;
            return _cartIcon;
        }

        internal static Sprite ShipIcon()
        {
            if (_shipIcon != null || ZNetScene.instance == null)
            {
                return _shipIcon;
            }
            // Takes the icon of the first of these prefabs that has a Piece with one, in the order
            // listed.
            foreach (string name in new[] { "VikingShip", "Karve", "Raft" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null && piece.m_icon != null)
                {
                    _shipIcon = piece.m_icon;
                    break;
                }
            }
            return _shipIcon;
        }

        // Everything Show put on the map stays until the map is asked again,
        // and Minimap has nothing else of the kind to go by.
        private static void Clear()
        {
            if (Pins.Count == 0)
            {
                return;
            }
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in Pins)
                {
                    if (pin != null)
                    {
                        map.RemovePin(pin);
                    }
                }
            }
            // The list is emptied even when there is no map to remove the pins from.
            Pins.Clear();
        }

        private static Sprite _portalIcon;
        private static Sprite _cartIcon;
        private static Sprite _shipIcon;

        /// <summary>
        /// Build never sets both Portal and Cart on the same marker.
        /// </summary>
        private struct Marker
        {
            public bool Portal;
            public string Name;
            public Vector3 Position;
            public bool Cart;
        }
    }
}
