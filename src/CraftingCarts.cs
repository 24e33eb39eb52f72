using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Workbenches, forges and cauldrons as a cart you build once and then drag around and work from. One cloned from the game's cart (so it is properly
    // networked and has a hook to grab it by) with the station resting on it and its look bolted to the deck, so wherever you drop it the station is
    // in it. The game's own stations are never moved and never changed. There is one of these per station, named for what it is.
    internal static class CraftingCarts
    {
        // Whether the server lets a player build these at all.
        internal static Synced<bool> Enabled;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        private static readonly List<Piece> Pieces = new List<Piece>();

        // How high to stand each station on its deck, and the room the station's look is fitted into.
        private static readonly Vector3 Bed = new Vector3(0f, 0.5f, -0.05f);
        private static readonly Vector3 Room = new Vector3(1.35f, 1.4f, 1.85f);

        // One of these per station you can build a cart from. Name is the cart's internal name and Station the game prefab it stands on. Key is the
        // cart's own name in Content/Strings.cs (and the build hammer menu), Needs what building it costs, Bench the station that puts it on that menu.
        // The game's own stations are left exactly as they are.
        private sealed class Kind
        {
            internal string Name;
            internal string Station;
            internal string Key;
            internal string Bench;
            internal RequirementConfig[] Needs;
        }

        private static Kind[] Kinds()
        {
            return new[]
            {
                new Kind { Name = "MP_Cart_Workbench",    Station = "piece_workbench",       Key = "cartkit_workbench",    Bench = CraftingStations.Workbench,
                    Needs = Needs(("Wood", 30), ("BronzeNails", 10)) },
                new Kind { Name = "MP_Cart_Forge",        Station = "forge",                 Key = "cartkit_forge",        Bench = CraftingStations.Forge,
                    Needs = Needs(("Wood", 20), ("BronzeNails", 10), ("Stone", 10), ("Coal", 4), ("Copper", 6)) },
                new Kind { Name = "MP_Cart_Cauldron",     Station = "piece_cauldron",        Key = "cartkit_cauldron",     Bench = CraftingStations.Workbench,
                    Needs = Needs(("Wood", 20), ("BronzeNails", 10), ("Tin", 10)) },
                new Kind { Name = "MP_Cart_Stonecutter",  Station = "piece_stonecutter",     Key = "cartkit_stonecutter",  Bench = CraftingStations.Workbench,
                    Needs = Needs(("Wood", 20), ("BronzeNails", 10), ("Iron", 2), ("Stone", 4)) },
                new Kind { Name = "MP_Cart_Artisan",      Station = "piece_artisanstation",  Key = "cartkit_artisan",      Bench = CraftingStations.Workbench,
                    Needs = Needs(("Wood", 20), ("BronzeNails", 10), ("FineWood", 10), ("DragonTear", 2)) },
                new Kind { Name = "MP_Cart_BlackForge",   Station = "blackforge",            Key = "cartkit_blackforge",   Bench = CraftingStations.Forge,
                    Needs = Needs(("Wood", 20), ("BronzeNails", 10), ("BlackMarble", 10), ("BlackCore", 3)) }
            };
        }

        private static RequirementConfig[] Needs(params (string Item, int Amount)[] list)
        {
            RequirementConfig[] needs = new RequirementConfig[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                needs[i] = new RequirementConfig { Item = list[i].Item, Amount = list[i].Amount, Recover = true };
            }
            return needs;
        }

        internal static void Register()
        {
            foreach (Kind kind in Kinds())
            {
                Build(kind);
            }
            // If no cart got registered, the handlers are never hooked up, so Apply never runs
            // with nothing to do.
            if (Pieces.Count == 0)
            {
                return;
            }
            // Apply runs again on a settings change from the server and after Jotunn registers
            // pieces, since either can come after this point and would otherwise leave the stale
            // enabled flag in place.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        // Greys the build button out for the whole group when the server turns the carts off. Building ones you already have keep working.
        internal static void Apply()
        {
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    // Setting m_enabled only hides or shows the piece in the build menu; carts
                    // already placed in the world are not touched.
                    piece.m_enabled = On;
                }
            }
        }

        private static void Build(Kind kind)
        {
            // The same crafting station, read from the game's own prefab, so it still crafts its recipes and no new station takes their place.
            GameObject stationPrefab = PrefabManager.Instance.GetPrefab(kind.Station);
            CraftingStation template = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (template == null)
            {
                Say(kind.Station, "CysaRa wanted a " + kind.Name + " built round the game's " + kind.Station
                    + " and could not find that station, so that cart stays out of the build menu. Nothing else is affected.");
                return;
            }

            // The game's own cart, cloned, because that one is already networked and has somewhere to catch the hook.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(kind.Name, "Cart");
            Vagon vagon = clone != null ? clone.GetComponent<Vagon>() : null;
            if (vagon == null || clone.GetComponent<Piece>() == null)
            {
                Say("Cart", "CysaRa wanted to build the crafting carts from the game's Cart and it is not a cart you build with a hammer "
                    + "any more, so they stay out of the build menu. Nothing else is affected.");
                return;
            }

            vagon.m_name = Loc.Token(kind.Key + "_name");

            // It is open topped, so the game's load cover comes off, and the load visuals go with it.
            Transform seat = clone.transform.Find("load");
            if (seat != null)
            {
                seat.gameObject.SetActive(false);
            }
            vagon.m_loadVis.Clear();

            // The cart's own storage stays, renamed as the station's hold.
            Container adopted = vagon.m_container ?? clone.GetComponentInChildren<Container>(true);
            if (adopted != null)
            {
                adopted.m_name = Loc.Token("cartkit_hold");
            }

            // The deck it all stands on.
            GameObject deck = new GameObject("MP_CartStation");
            deck.layer = LayerMask.NameToLayer("piece_nonsolid");
            deck.transform.SetParent(clone.transform, false);
            deck.transform.localPosition = Bed;

            // The station's own looks, bolted to the deck, so it really is sitting in the cart.
            GameObject look = new GameObject("look");
            look.layer = deck.layer;
            look.transform.SetParent(deck.transform, false);
            int parts = VehicleLooks.CopyLooks(stationPrefab, look.transform, 1.6f);
            if (template.m_haveFireObject != null)
            {
                // Forges and cauldrons keep their fire as a separate object, so a copy of it is put on the same bolted look, switched on. It is a copy,
                // not the game's own, so nothing else's lighting changes.
                GameObject lit = UnityEngine.Object.Instantiate(template.m_haveFireObject, look.transform, false);
                // Converts the fire's world position into the station prefab's local space, so the
                // copy sits on the look where the fire sat on the station. This assumes the look
                // is copied at the station's own origin.
                lit.transform.localPosition = stationPrefab.transform.InverseTransformPoint(template.m_haveFireObject.transform.position);
                lit.SetActive(true);
            }

            // Scale the looks to fit the deck before measuring it, and measure from the deck so the collider is taken round what is actually there.
            VehicleLooks.Fit(look.transform, Room);
            Bounds area = VehicleLooks.Measure(deck.transform);

            // A collider the size of the station's look, with a floor on each side so a flat one is still something to aim at.
            BoxCollider inRange = deck.AddComponent<BoxCollider>();
            inRange.center = area.center;
            // Each side is at least 0.4, so a look measured as flat or empty still gives a box
            // with size 0.4 by 0.4 by 0.4.
            inRange.size = new Vector3(Mathf.Max(0.4f, area.size.x), Mathf.Max(0.4f, area.size.y), Mathf.Max(0.4f, area.size.z));

            CraftingStation station = deck.AddComponent<CraftingStation>();
            Copy(template, station, deck.transform);

            // Off in the prefab; the cart's rig switches it on once the placed cart has a ZDO.
            station.enabled = false;

            // A light of the cart's own, switched on while the cart is set down and off while it is being carried.
            GameObject torch = new GameObject("MP_CartLamp");
            torch.transform.SetParent(clone.transform, false);
            torch.transform.localPosition = new Vector3(0f, 1.9f, 0.9f);
            Light glow = torch.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.74f, 0.42f);
            glow.range = 8f;
            glow.intensity = 1.1f;
            glow.shadows = LightShadows.None;
            // Starts off; CartRig sets it from the packed state on its first check.
            glow.enabled = false;

            clone.AddComponent<CartRig>();

            CustomPiece custom = new CustomPiece(clone, false, new PieceConfig
            {
                Name = Loc.Token(kind.Key + "_name"),
                Description = Loc.Token(kind.Key + "_desc"),
                PieceTable = PieceTables.Hammer,

                // A cart is a vehicle, so it goes where they go rather than in the list of things you set down in a place.
                Category = PieceCategories.Misc,
                CraftingStation = kind.Bench,
                Requirements = kind.Needs
            });

            if (PieceManager.Instance.AddPiece(custom) && custom.Piece != null)
            {
                // Only pieces Jotunn accepted are tracked, so Apply never toggles a piece that is
                // not on the menu.
                Pieces.Add(custom.Piece);
                Plugin.Log.LogInfo("Registered " + kind.Name + " with " + parts + " parts of the " + kind.Station + " on its bed.");
            }
        }

        // The game's own settings, so it works the same as the bench does. A roof and a fire are not required, because a cart is worked from in the
        // open, and the distance you can use it from is at least 3.
        private static void Copy(CraftingStation from, CraftingStation to, Transform at)
        {
            to.m_name = from.m_name;
            to.m_icon = from.m_icon;
            to.m_discoverRange = from.m_discoverRange;
            to.m_rangeBuild = from.m_rangeBuild;
            to.m_extraRangePerLevel = from.m_extraRangePerLevel;
            to.m_craftRequireRoof = false;
            to.m_craftRequireFire = false;
            to.m_roofCheckPoint = at;
            to.m_connectionPoint = at;
            to.m_showBasicRecipies = from.m_showBasicRecipies;
            // Never less than 3, so a station whose own use distance is shorter can still be
            // reached across the cart's deck. A use distance of 2 becomes 3.
            to.m_useDistance = Mathf.Max(from.m_useDistance, 3f);
            to.m_useAnimation = from.m_useAnimation;
            to.m_craftingSkill = from.m_craftingSkill;
            to.m_hoverOffset = from.m_hoverOffset;
            to.m_hasCraftTab = from.m_hasCraftTab;
            to.m_canRepair = from.m_canRepair;
            to.m_upgrader = from.m_upgrader;
            to.m_craftItemEffects = from.m_craftItemEffects;
            to.m_craftItemDoneEffects = from.m_craftItemDoneEffects;
            to.m_repairItemDoneEffects = from.m_repairItemDoneEffects;
            to.m_craftItemDoneFailEffects = from.m_craftItemDoneFailEffects;
            // Fields that point at objects inside the game's own station prefab are cleared, so
            // this station never reaches into the shared prefab.
            to.m_effectAreaCollider = null;
            to.m_inUseObject = null;
            to.m_haveFireObject = null;
            to.m_areaMarker = null;
            // The marker is copied only when it carries a CircleProjector, and is left switched
            // off until ShowAreaMarker is called.
            if (from.m_areaMarker != null && from.m_areaMarker.GetComponent<CircleProjector>() != null)
            {
                GameObject marker = UnityEngine.Object.Instantiate(from.m_areaMarker, at, false);
                marker.transform.localPosition = Vector3.zero;
                marker.SetActive(false);
                to.m_areaMarker = marker;
            }
        }

        // Logs a clone that would be wrong the first time it is found wrong. A game update that renamed the station would otherwise leave a carry
        // option with nothing behind it and nothing to explain why.
        private static readonly HashSet<string> Missing = new HashSet<string>();

        private static void Say(string what, string line)
        {
            // Each name is warned about once; later failures for the same station or cart are
            // silent.
            if (Missing.Add(what))
            {
                Plugin.Log.LogWarning(line);
            }
        }

        // The hold of the cart whose station the player is working at, or of the nearest one set down, so its contents count toward crafting.
        internal static Container HoldFor(Player player)
        {
            // With no placed carts there is nothing to search, and the hold is left out when the
            // nearby chests option is stepped aside.
            if (player == null || CartRig.All.Count == 0 || StepAside.IsAside("8 - Containers/Craft from nearby chests"))
            {
                return null;
            }
            CraftingStation open = player.GetCurrentCraftingStation();
            // The station sits on the deck, a child of the cart, so the rig is found by searching
            // up from it.
            CartRig cart = open != null ? open.GetComponentInParent<CartRig>() : null;

            // When the open station is not a cart's, take the nearest cart within reach instead.
            if (cart == null)
            {
                cart = CartRig.Nearest(player.transform.position, 6f);
            }
            // A cart being carried offers no hold even when it is the one whose station is open.
            if (cart == null || cart.Packed)
            {
                return null;
            }
            Container hold = cart.Hold;

            // A chest already opened by someone else stays off the list.
            return hold != null && hold.GetInventory() != null && (!hold.IsInUse() || hold.IsOwner()) ? hold : null;
        }
    }

    // On the cart itself: switches its station on once placed, and off as a station while the cart is hooked up and being carried.
    internal sealed class CartRig : MonoBehaviour
    {
        internal static readonly List<CartRig> All = new List<CartRig>();

        // The station's own `m_nview`, which it does not get by itself because it sits on a child of the cart's ZNetView.
        private static readonly AccessTools.FieldRef<CraftingStation, ZNetView> StationView = SafeAccess.FieldRef<CraftingStation, ZNetView>("m_nview");

        // The station's extension update timer, set when the state changes.
        private static readonly AccessTools.FieldRef<CraftingStation, float> StationTimer = SafeAccess.FieldRef<CraftingStation, float>("m_updateExtensionTimer");

        private ZNetView _view;
        private bool _linked;
        internal Vagon Cart;
        internal CraftingStation Station;
        private Light _lamp;
        private float _range;
        private float _discover;
        private bool _packed;

        // Whether `_packed` has been known once, so the very first check always applies the state, packed or not, without a toggle to find.
        private bool _known;
        private float _next;

        internal bool Packed { get { return _packed; } }

        internal Container Hold { get { return Cart != null ? Cart.m_container : null; } }

        private void Awake()
        {
            Cart = GetComponent<Vagon>();
            Station = GetComponentInChildren<CraftingStation>(true);
            _lamp = GetComponentInChildren<Light>(true);
            _view = GetComponent<ZNetView>();

            // The station starts switched off in its prefab. Only a placed cart, one with a ZDO, switches it on and is counted.
            if (_view != null && _view.GetZDO() != null)
            {
                if (Station != null)
                {
                    _range = Station.m_rangeBuild;
                    _discover = Station.m_discoverRange;
                    Station.enabled = true;
                }
                // All is shared by HoldFor and Nearest, and OnDestroy removes the entry again;
                // Remove on a cart that was never added does nothing.
                All.Add(this);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // The closest cart within range of a position, or none.
        internal static CartRig Nearest(Vector3 position, float range)
        {
            CartRig best = null;
            // Comparing squared distances avoids a square root; the limit shrinks to each closer
            // cart found, so the last one kept is the nearest. With range 6 the first limit is 36.
            float sq = range * range;
            foreach (CartRig rig in All)
            {
                // Entries can be destroyed Unity objects that compare equal to null before
                // OnDestroy has run, so they are skipped rather than read.
                if (rig == null)
                {
                    continue;
                }
                float distance = (rig.transform.position - position).sqrMagnitude;
                if (distance < sq)
                {
                    sq = distance;
                    best = rig;
                }
            }
            return best;
        }

        // Twice a second is plenty to notice being packed up or put down.
        private void Update()
        {
            // Checks at most every half second; a cart whose Vagon is gone is never checked.
            if (Time.time < _next || Cart == null)
            {
                return;
            }
            // The next check time is set before any work, so the early returns below still wait
            // the full half second.
            _next = Time.time + 0.5f;

            // Once the cart's view is valid, the station is given it as its own.
            if (!_linked && Station != null && _view != null && _view.IsValid() && StationView != null)
            {
                _linked = true;
                // The station's own view field is only filled by its own Awake from a ZNetView on
                // the same object, so it is pointed at the cart's view here, once, after that view
                // is valid; without it the station has no network identity to work with.
                StationView(Station) = _view;
            }

            // Being attached to a puller is what counts as packed; a cart that is only standing
            // still but hooked up is still packed.
            bool packed = Cart.IsAttached();
            // After the first pass, nothing is done unless the attached state flipped, so ranges,
            // lamp and message are only touched on a change.
            if (_known && packed == _packed)
            {
                return;
            }
            // Remembers whether a state was already known, so the very first pass sets everything
            // up silently and only later passes message the player.
            bool was = _known;
            _known = true;
            _packed = packed;
            if (Station != null)
            {
                // A packed cart has no build or discover range, so standing next to one while it is being carried does not let you build.
                Station.m_rangeBuild = packed ? 0f : _range;
                Station.m_discoverRange = packed ? 0f : _discover;

                if (StationTimer != null)
                {
                    // Setting the timer makes the station rerun its extension check soon rather
                    // than waiting out its own countdown, so extensions notice the new range
                    // quickly.
                    StationTimer(Station) = 2f;
                }
            }
            if (_lamp != null)
            {
                _lamp.enabled = !packed;
            }
            Player you = Player.m_localPlayer;

            // Only a change, not the first state found, is told to a player standing nearby.
            if (was && you != null && Station != null && Vector3.Distance(you.transform.position, transform.position) < 8f)
            {
                string name = Localization.instance != null ? Localization.instance.Localize(Station.m_name) : Station.m_name;
                you.Message(MessageHud.MessageType.TopLeft, Loc.T(packed ? "cartkit_packed_up" : "cartkit_set_up", name));

                // Show the area it reaches once it has been put down.
                if (!packed)
                {
                    Station.ShowAreaMarker();
                }
            }
        }
    }
}
