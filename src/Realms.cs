// The realms: each clan's villages split into realms under a jarl, at war, truce, peace or feud with one another, with marching war bands and a standing for every player.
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
    // The server keeps the realms, the state between every pair of them, the bands on the march
    // and each character's favour with each realm, in a file beside the others. A player learns
    // of them only by asking at a hearth: what was heard there is what the page and the pins show.
    internal static class Realms
    {
        /// <summary>
        /// The names of the three routed messages, registered on every peer by RegisterRpcs.
        /// OnState and OnHit check the Wire version before reading anything else, while an ask
        /// carries an empty package because the server only needs to know who sent it.
        /// </summary>
        internal const string AskRpc = "CysaRa_RealmAsk";
        internal const string StateRpc = "CysaRa_RealmState";
        internal const string HitRpc = "CysaRa_RealmHit";

        // A character a band raised carries its realm, one more than its id, under this ZDO key.
        internal const string RealmKey = "MP_Realm";
        /// <summary>
        /// Hashed once here so RealmOf can read the ZDO int without hashing the key text on every
        /// check.
        /// </summary>
        private static readonly int RealmHash = RealmKey.GetStableHashCode();

        // The version of every message sent here.
        private const int Wire = 1;

        // How near a village's centre a player has to be to hear the news, and to count as in it.
        private const float HearthReach = 60f;

        // A player that strikes a realm's folk loses this much favour with it; its foes at war
        // gain half of it.
        private const float HitFavour = 2f;

        /// <summary>
        /// Seconds between writes of the record, between the server's looks at villages and bands,
        /// and between a player's asks for news. All three are measured against Time.time.
        /// </summary>
        private const float SaveEvery = 30f;
        private const float LookEvery = 5f;
        private const float AskEvery = 30f;

        /// <summary>
        /// Null until set up. On, OffText, ClientTick and the command all treat a null switch as
        /// off.
        /// </summary>
        internal static Synced<bool> Enabled;

        // The realms as the server keeps them.
        internal sealed class Realm
        {
            /// <summary>
            /// Also the realm's index in All: Found and Read both give a new realm All.Count as its
            /// id, and ById, the state arrays and the favour lines in the record all rely on that
            /// match.
            /// </summary>
            public int Id;
            public string Name = "";
            public string Jarl = "";
            public int Clan;
            /// <summary>
            /// Key of the seat village, which should stay among Villages; CheckFallen moves the
            /// seat or fells the realm once it is gone.
            /// </summary>
            public string Seat = "";
            public bool Fallen;
            /// <summary>
            /// Keys of the villages this realm holds, its seat among them. OwnerOf takes the first
            /// realm that is not fallen and lists a key.
            /// </summary>
            public List<string> Villages = new List<string>();
            /// <summary>
            /// Favour by character key as Fame.KeyOf gives it; Dawn fades each entry daily and
            /// drops it once it reaches zero.
            /// </summary>
            public Dictionary<string, float> Favour = new Dictionary<string, float>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A war band on the march from one realm's seat toward a village of another realm.
        /// </summary>
        internal sealed class Band
        {
            /// <summary>
            /// Id of the realm that sent it; Against holds the id of the realm it marches on.
            /// </summary>
            public int Realm;
            public int Against;
            /// <summary>
            /// Village keys of the sending seat and of the target. Busy matches on To, so at most
            /// one band marches on a village at a time.
            /// </summary>
            public string From = "";
            public string To = "";
            /// <summary>
            /// The day it set out. Dawn fights it at the first dawn after that day.
            /// </summary>
            public int Day;
            /// <summary>
            /// Set by LookAtBands while a player is near the target. It is saved, sent to players
            /// and read by Fighting.
            /// </summary>
            public bool Live;
        }

        // A realm as the player last heard of it.
        internal sealed class Seen
        {
            /// <summary>
            /// The realm's position in the list the server sent, which is its id on the server.
            /// </summary>
            public int Id;
            public string Name = "";
            public string Jarl = "";
            public int Clan;
            /// <summary>
            /// The seat's name as VillageLore shows it; Seat below holds its centre, zero when the
            /// server could not find the seat village.
            /// </summary>
            public string SeatName = "";
            public Vector3 Seat;
            /// <summary>
            /// Count of the village keys heard, set from Keys once they are read.
            /// </summary>
            public int Villages;
            public bool Fallen;
            /// <summary>
            /// The standing the server reckoned for this player with this realm; StandingBetween
            /// uses it off the server.
            /// </summary>
            public int Standing;
            /// <summary>
            /// Village keys as heard. SeenNear parses them into centres and SeenOwner searches
            /// them.
            /// </summary>
            public HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
        }

        // A band as the player last heard of it.
        internal sealed class SeenBand
        {
            /// <summary>
            /// Realm ids as heard. The two ends are sent as village centres, zero where the server
            /// no longer knew the village.
            /// </summary>
            public int Realm;
            public int Against;
            public Vector3 From;
            public Vector3 To;
            /// <summary>
            /// Shown name of the target village, empty when the server did not know it.
            /// </summary>
            public string Target = "";
            public bool Live;
        }

        /// <summary>
        /// The server's realms and bands. The realm at index i has id i.
        /// </summary>
        private static readonly List<Realm> All = new List<Realm>();
        private static readonly List<Band> Bands = new List<Band>();
        /// <summary>
        /// Indexed [a, b] by realm id: the state of a pair, the day it began and the losses in its
        /// fighting. SetState, Read and Resolve write both halves of a pair together.
        /// </summary>
        private static readonly int[,] States = new int[RealmMath.Most, RealmMath.Most];
        private static readonly int[,] Since = new int[RealmMath.Most, RealmMath.Most];
        private static readonly int[,] Losses = new int[RealmMath.Most, RealmMath.Most];

        /// <summary>
        /// The client's copy of what was last heard at a hearth. OnState fills it; the page, the
        /// pins and the friend-and-foe checks off the server read it.
        /// </summary>
        private static readonly List<Seen> Heard = new List<Seen>();
        private static readonly List<SeenBand> HeardBands = new List<SeenBand>();
        private static readonly int[,] HeardStates = new int[RealmMath.Most, RealmMath.Most];
        private static readonly int[,] HeardSince = new int[RealmMath.Most, RealmMath.Most];

        /// <summary>
        /// Time of each sender's last ask, so another peer is answered at most once a second.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        /// <summary>
        /// Time of the last hit report per realm, keyed by the realm id as text.
        /// </summary>
        private static readonly Dictionary<string, float> Struck = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// The record's path and the world it was read for; EnsureLoaded reads again only when the
        /// world object changes.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        /// <summary>
        /// Set whenever server state changes. Flush writes only while it is set and clears it
        /// before writing.
        /// </summary>
        private static bool _dirty;
        private static float _nextSave;
        private static float _nextLook;
        private static float _nextAsk;
        /// <summary>
        /// -1 until the first server tick notes the day, so starting up or loading a world does not
        /// count as a dawn.
        /// </summary>
        private static int _lastDay = -1;

        // Whether realms run: their own switch and the villages under them.
        internal static bool On
        {
            // Both must hold: with villages not wanted the realms stand still even when their own
            // switch is on.
            get { return Enabled != null && Enabled.Value && VillageLife.Wanted; }
        }

        // Whether the server has told this player that realms are on, and there is news to show.
        internal static bool HeardOn { get; private set; }

        // The day the news was heard.
        internal static int HeardDay { get; private set; }

        // Bumped when what was heard changes, so an open page redraws.
        internal static int Version { get; private set; }

        // Whether a band is fighting at a village, here or as last heard; the tick runs on until
        // the fight is over even with realms switched off.
        internal static bool Fighting
        {
            // True while any band is live, in the server's own list or in the last heard one.
            // ClientTick waits for this to turn false before it drops heard news.
            get
            {
                foreach (Band band in Bands)
                {
                    if (band.Live)
                    {
                        return true;
                    }
                }
                foreach (SeenBand band in HeardBands)
                {
                    if (band.Live)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The heard lists themselves are handed out; a caller that changes them changes what the
        /// page and the pins show.
        /// </summary>
        internal static List<Seen> Sides
        {
            get { return Heard; }
        }

        internal static List<SeenBand> Marching
        {
            get { return HeardBands; }
        }

        /// <summary>
        /// Chooses the reason shown when realms are off: the player's own switch in a local game,
        /// the server's switch when the value is held by the server or unknown, an unheard switch
        /// otherwise, and the villages when the switch itself is on.
        /// </summary>
        internal static string OffText()
        {
            if (Enabled == null || !Enabled.Value)
            {
                if (!ConfigSync.RemoteSession)
                {
                    return Loc.T("village_realm_off_own");
                }
                return Enabled == null || Enabled.IsServerControlled ? Loc.T("village_realm_off_server") : Loc.T("village_realm_off_unheard");
            }
            return Loc.T("village_realm_off_villages");
        }

        /// <summary>
        /// True only where this game instance runs the world as server. Clients hold only what they
        /// heard.
        /// </summary>
        private static bool Server
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Flushes first so unsaved changes reach the record, then wipes the server state and the
        /// heard news alike. Version goes up so an open page redraws empty, and the pins are
        /// cleared.
        /// </summary>
        internal static void Reset()
        {
            Flush();
            All.Clear();
            Bands.Clear();
            Array.Clear(States, 0, States.Length);
            Array.Clear(Since, 0, Since.Length);
            Array.Clear(Losses, 0, Losses.Length);
            Heard.Clear();
            HeardBands.Clear();
            Array.Clear(HeardStates, 0, HeardStates.Length);
            Array.Clear(HeardSince, 0, HeardSince.Length);
            Asked.Clear();
            Struck.Clear();
            _path = null;
            _loadedFor = null;
            _dirty = false;
            _nextSave = 0f;
            _nextLook = 0f;
            _nextAsk = 0f;
            _lastDay = -1;
            HeardOn = false;
            HeardDay = 0;
            Version++;
            RealmPins.Clear();
        }

        /// <summary>
        /// Returns quietly when there is no routed RPC yet. A failure to register is logged and
        /// leaves the realm page empty for the session.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            try
            {
                rpc.Register<ZPackage>(AskRpc, OnAsk);
                rpc.Register<ZPackage>(StateRpc, OnState);
                rpc.Register<ZPackage>(HitRpc, OnHit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Realms could not set up their messages this session, so the realm page stays empty: " + e.Message);
            }
        }

        /// <summary>
        /// Added as a command open to every player; Command itself refuses all but the server and
        /// checks the admin verbs.
        /// </summary>
        internal static void RegisterCommand()
        {
            try
            {
                _ = new Terminal.ConsoleCommand("realms", "CysaRa: the realms, their states and the bands on the march (admin: realms found, realms war <a> <b>, realms peace <a> <b>)", Command, isCheat: false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The realms command could not be added: " + e.Message);
            }
        }

        /// <summary>
        /// Verbs: "found" to raise the realms afresh, "war a b" and "peace a b" to set a pair's
        /// state. Anything else lists the realms, every pair's state and the bands.
        /// </summary>
        private static void Command(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args.Context;
            if (context == null)
            {
                return;
            }
            if (!Server)
            {
                context.AddString("The realms are kept by the server; ask at a hearth to hear of them.");
                return;
            }
            // Reads the record first, so the verbs act on the saved realms rather than an empty
            // list.
            EnsureLoaded();
            string verb = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            if (verb == "found")
            {
                // Wipes realms, bands and pair state, then founds anew from the villages there are
                // now. The favour held by the old realms goes with them.
                All.Clear();
                Bands.Clear();
                Array.Clear(States, 0, States.Length);
                Array.Clear(Since, 0, Since.Length);
                Array.Clear(Losses, 0, Losses.Length);
                Found();
                context.AddString("Realms founded again: " + All.Count + ".");
                return;
            }
            int a, b;
            // Needs two different realm ids that exist, as in "realms war 0 2". SetState stamps
            // today as the start and zeroes the pair's losses.
            if ((verb == "war" || verb == "peace") && args.Args.Length > 3
                && int.TryParse(args.Args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out a)
                && int.TryParse(args.Args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out b)
                && ById(a) != null && ById(b) != null && a != b)
            {
                SetState(a, b, verb == "war" ? RealmMath.War : RealmMath.Peace, VillageLife.Today());
                if (verb == "war")
                {
                    // A war set here sends a band from the first realm at once instead of waiting
                    // for the next dawn.
                    Send(a, b, VillageLife.Today());
                }
                _dirty = true;
                context.AddString(ById(a).Name + " and " + ById(b).Name + " are now at " + verb + ".");
                return;
            }
            if (All.Count == 0)
            {
                context.AddString(On ? "No realm has risen yet." : "Realms are off.");
                return;
            }
            foreach (Realm realm in All)
            {
                context.AddString(realm.Id + ": " + realm.Name + " of jarl " + realm.Jarl + ", clan " + realm.Clan
                                  + (realm.Fallen ? ", fallen" : ", seat " + realm.Seat + ", " + realm.Villages.Count + " villages"));
            }
            // Only pairs with i below j are printed, since the other half holds the same state.
            for (int i = 0; i < All.Count; i++)
            {
                for (int j = i + 1; j < All.Count; j++)
                {
                    context.AddString(All[i].Name + " - " + All[j].Name + ": state " + States[i, j] + " since day " + Since[i, j]);
                }
            }
            foreach (Band band in Bands)
            {
                // With ?. a band whose realm id is out of range prints with an empty name instead
                // of throwing.
                context.AddString("A band of " + ById(band.Realm)?.Name + " marches from " + band.From + " on " + band.To + (band.Live ? " (fighting)" : ""));
            }
        }

        // ----------------------------------------------------------------- the realms

        private static Realm ById(int id)
        {
            // Ids are list indices, so a bounds check is the whole lookup; an id out of range
            // gives null.
            return id >= 0 && id < All.Count ? All[id] : null;
        }

        /// <summary>
        /// The first realm that is not fallen and lists the key. Null for an empty key or a village
        /// no realm holds.
        /// </summary>
        private static Realm OwnerOf(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (Realm realm in All)
            {
                if (!realm.Fallen && realm.Villages.Contains(key))
                {
                    return realm;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the server with realms on answers; elsewhere it gives null, so Helped, Refuses,
        /// TradeTerms, Mark and BannerOf do nothing there.
        /// </summary>
        private static Realm OwnerOf(VillageLife.Place place)
        {
            if (place == null || !On || !Server)
            {
                return null;
            }
            EnsureLoaded();
            return OwnerOf(VillageLife.KeyFor(place));
        }

        /// <summary>
        /// 0 when no world is loaded. Realm names, jarls and every roll of the dice depend on it.
        /// </summary>
        private static int WorldSeed
        {
            get { return ZNet.World != null ? ZNet.World.m_seed : 0; }
        }

        // Splits each clan's villages into realms: the largest villages become the seats, the
        // others join the nearest seat of their clan.
        private static void Found()
        {
            // Groups the villages by clan, leaving out raiders and any clan FactionBook does not
            // accept.
            List<VillageLife.Place> places = VillageLife.List;
            Dictionary<int, List<VillageLife.Place>> byClan = new Dictionary<int, List<VillageLife.Place>>();
            foreach (VillageLife.Place place in places)
            {
                int clan = VillageLife.ClanOf(place);
                if (clan == VillageLife.RAIDERS || !FactionBook.Valid(clan))
                {
                    continue;
                }
                if (!byClan.TryGetValue(clan, out List<VillageLife.Place> list))
                {
                    list = new List<VillageLife.Place>();
                    byClan[clan] = list;
                }
                list.Add(place);
            }

            // Clans are taken in ascending order, so realm ids follow the clan order.
            List<int> clans = new List<int>(byClan.Keys);
            clans.Sort();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (int clan in clans)
            {
                List<VillageLife.Place> list = byClan[clan];
                // The number of realms this clan gets. Its villages are then sorted by level,
                // highest first, so the largest become seats.
                int count = RealmMath.RealmsFor(clan, list.Count);
                list.Sort((x, y) => VillageLife.LevelOf(y).CompareTo(VillageLife.LevelOf(x)));
                List<Realm> made = new List<Realm>();
                foreach (VillageLife.Place seat in list)
                {
                    // Stops once the clan has its count or the world holds RealmMath.Most realms,
                    // the size of the state arrays.
                    if (made.Count >= count || All.Count >= RealmMath.Most)
                    {
                        break;
                    }
                    // Two seats of a clan stand apart, so a realm is not two halls side by side.
                    bool near = false;
                    foreach (Realm other in made)
                    {
                        VillageLife.Place at = VillageLife.ByKeyOf(other.Seat);
                        if (at != null && Utils.DistanceXZ(at.Centre, seat.Centre) < RealmMath.BorderReach)
                        {
                            near = true;
                            break;
                        }
                    }
                    // A seat too near one already made is passed over whenever the clan has more
                    // villages than realms to make; otherwise it becomes a seat even so.
                    if (near && list.Count - made.Count > count - made.Count)
                    {
                        continue;
                    }
                    // The new realm's id is its index in All. The set of names taken is handed to
                    // NameOf so it can avoid giving a name twice.
                    int index = All.Count;
                    Realm realm = new Realm
                    {
                        Id = index,
                        Clan = clan,
                        Seat = VillageLife.KeyFor(seat),
                        Name = RealmMath.NameOf(WorldSeed, index, names.Contains),
                        Jarl = RealmMath.JarlOf(WorldSeed, index)
                    };
                    names.Add(realm.Name);
                    All.Add(realm);
                    made.Add(realm);
                }
                // Every village of the clan, seats included, joins the realm whose seat is
                // nearest; a seat joins its own at distance zero. When no seat place is found the
                // first realm made is taken, and with no realm made the village joins none.
                foreach (VillageLife.Place place in list)
                {
                    Realm best = null;
                    float nearest = float.MaxValue;
                    foreach (Realm realm in made)
                    {
                        VillageLife.Place seat = VillageLife.ByKeyOf(realm.Seat);
                        float distance = seat != null ? Utils.DistanceXZ(seat.Centre, place.Centre) : float.MaxValue;
                        if (best == null || distance < nearest)
                        {
                            best = realm;
                            nearest = distance;
                        }
                    }
                    best?.Villages.Add(VillageLife.KeyFor(place));
                }
            }

            // Each pair starts at its clans' base state and each realm is at peace with itself;
            // every pair dates from today with no losses.
            int today = VillageLife.Today();
            for (int i = 0; i < All.Count; i++)
            {
                for (int j = 0; j < All.Count; j++)
                {
                    States[i, j] = i == j ? RealmMath.Peace : RealmMath.BaseState(All[i].Clan, All[j].Clan);
                    Since[i, j] = today;
                    Losses[i, j] = 0;
                }
            }
            _dirty = true;
            if (All.Count > 0)
            {
                Plugin.Log.LogInfo("Realms rose: " + All.Count + " realm(s) over " + places.Count + " village(s).");
            }
        }

        // New villages join the realm of their clan nearest to them.
        private static void Adopt()
        {
            // Runs on each look once realms exist. A village stays where it is while its owner
            // shares its clan.
            foreach (VillageLife.Place place in VillageLife.List)
            {
                string key = VillageLife.KeyFor(place);
                int clan = VillageLife.ClanOf(place);
                Realm owner = OwnerOf(key);
                if (owner != null && owner.Clan == clan)
                {
                    continue;
                }
                // Looks for the nearest realm of the village's clan that is not fallen and whose
                // seat can still be found.
                Realm best = null;
                float nearest = float.MaxValue;
                foreach (Realm realm in All)
                {
                    VillageLife.Place seat = VillageLife.ByKeyOf(realm.Seat);
                    if (realm.Fallen || realm.Clan != clan || seat == null)
                    {
                        continue;
                    }
                    float distance = Utils.DistanceXZ(seat.Centre, place.Centre);
                    if (distance < nearest)
                    {
                        best = realm;
                        nearest = distance;
                    }
                }
                // A village leaves its owner whenever best differs, and that includes best being
                // null when no realm of its new clan stands.
                if (owner != null && best != owner)
                {
                    // A village that went over to another clan leaves its realm.
                    owner.Villages.Remove(key);
                    CheckFallen(owner);
                    _dirty = true;
                }
                // A village of a clan with no standing realm stays outside every realm until one
                // exists.
                if (best != null && best != owner)
                {
                    best.Villages.Add(key);
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// Called after a realm loses a village. If the seat is gone the first remaining village
        /// becomes the seat; with none left the realm falls and every band it sent or that marched
        /// on it is dropped. A fallen realm keeps its id and its place in All.
        /// </summary>
        private static void CheckFallen(Realm realm)
        {
            if (realm.Fallen)
            {
                return;
            }
            if (!realm.Villages.Contains(realm.Seat))
            {
                if (realm.Villages.Count == 0)
                {
                    realm.Fallen = true;
                    Bands.RemoveAll(band => band.Realm == realm.Id || band.Against == realm.Id);
                    Plugin.Log.LogInfo("The realm of " + realm.Name + " has fallen.");
                }
                else
                {
                    realm.Seat = realm.Villages[0];
                }
            }
            _dirty = true;
        }

        /// <summary>
        /// Writes both halves of the pair and zeroes its losses, so each new state starts with a
        /// clean count.
        /// </summary>
        private static void SetState(int a, int b, int state, int day)
        {
            States[a, b] = States[b, a] = state;
            Since[a, b] = Since[b, a] = day;
            Losses[a, b] = Losses[b, a] = 0;
        }

        /// <summary>
        /// Counts pairs of villages within RealmMath.BorderReach, one per pair. Example: if A's
        /// villages p and q both lie near B's village r, the count is 2. Keys with no known village
        /// are skipped.
        /// </summary>
        private static int Borders(Realm a, Realm b)
        {
            int borders = 0;
            foreach (string x in a.Villages)
            {
                VillageLife.Place px = VillageLife.ByKeyOf(x);
                if (px == null)
                {
                    continue;
                }
                foreach (string y in b.Villages)
                {
                    VillageLife.Place py = VillageLife.ByKeyOf(y);
                    if (py != null && Utils.DistanceXZ(px.Centre, py.Centre) <= RealmMath.BorderReach)
                    {
                        borders++;
                    }
                }
            }
            return borders;
        }

        /// <summary>
        /// Counts the wars this realm wages with realms still standing; Dawn weighs it with Borders
        /// in the chance of war.
        /// </summary>
        private static int Wars(int id)
        {
            int wars = 0;
            for (int j = 0; j < All.Count; j++)
            {
                if (j != id && !All[j].Fallen && States[id, j] == RealmMath.War)
                {
                    wars++;
                }
            }
            return wars;
        }

        // A band sets out from the seat of one realm on the village of the other nearest to it.
        private static void Send(int from, int against, int day)
        {
            // Nothing is sent when the sender's seat cannot be found or the target realm is
            // missing or fallen.
            Realm a = ById(from);
            Realm b = ById(against);
            VillageLife.Place seat = a != null ? VillageLife.ByKeyOf(a.Seat) : null;
            if (seat == null || b == null || b.Fallen)
            {
                return;
            }
            string target = null;
            float nearest = float.MaxValue;
            // The target is the foe's village nearest the sender's seat that is not a start
            // village and that no band already marches on. With none such, no band is sent.
            foreach (string key in b.Villages)
            {
                VillageLife.Place place = VillageLife.ByKeyOf(key);
                if (place == null || place.Start || Busy(key))
                {
                    continue;
                }
                float distance = Utils.DistanceXZ(seat.Centre, place.Centre);
                if (distance < nearest)
                {
                    nearest = distance;
                    target = key;
                }
            }
            if (target == null)
            {
                return;
            }
            // The band carries the day it was sent, and Dawn fights it at the first later dawn.
            Bands.Add(new Band { Realm = from, Against = against, From = a.Seat, To = target, Day = day });
            _dirty = true;
        }

        /// <summary>
        /// A band of any realm makes the village busy, whichever realm sent it.
        /// </summary>
        private static bool Busy(string key)
        {
            foreach (Band band in Bands)
            {
                if (band.To == key)
                {
                    return true;
                }
            }
            return false;
        }

        // Whether a realm's band is marching on or fighting at this village.
        internal static bool Busy(VillageLife.Place place)
        {
            // False on clients, which keep no bands of their own.
            return place != null && Server && Busy(VillageLife.KeyFor(place));
        }

        // A band that marched a day fights it out: the stronger side is likelier to win; a won
        // village goes over to the realm that took it.
        private static void Resolve(Band band, int today)
        {
            // The caller has already taken the band out of the list, so a band whose realms fell
            // or whose target changed hands meanwhile simply vanishes here.
            Realm a = ById(band.Realm);
            Realm b = ById(band.Against);
            VillageLife.Place place = VillageLife.ByKeyOf(band.To);
            if (a == null || b == null || place == null || a.Fallen || b.Fallen || !b.Villages.Contains(band.To))
            {
                return;
            }
            // The attacker counts its seat's level and the defender the target village's level;
            // each side adds half its village count, at most 3. Example: 4 or 5 villages give 2, 6
            // or more give 3.
            int attack = RealmMath.BattleSize(Level(a), a.Villages.Count >= 6 ? 3 : a.Villages.Count / 2);
            int defence = RealmMath.BattleSize(VillageLife.LevelOf(place), b.Villages.Count >= 6 ? 3 : b.Villages.Count / 2);
            // The roll is fixed by the world seed, the day and the two realm ids, so the same
            // world and day give the same outcome. The attack wins when the roll falls below its
            // size.
            int roll = RealmMath.Pick(unchecked((uint)WorldSeed), unchecked((uint)today * 977u + (uint)band.Realm * 31u + (uint)band.Against), attack + defence);
            if (roll < attack)
            {
                // The winner takes the village and its clan is changed to match, so Adopt finds
                // owner and clan agreeing and leaves it there.
                b.Villages.Remove(band.To);
                a.Villages.Add(band.To);
                VillageLife.SetClan(place, a.Clan);
                // Losses of a pair are kept equal both ways; Dawn passes the larger half to
                // RealmMath.Next.
                Losses[band.Against, band.Realm]++;
                Losses[band.Realm, band.Against] = Losses[band.Against, band.Realm];
                // The loser may lose its seat or fall here, which also drops its bands.
                CheckFallen(b);
                Plugin.Log.LogInfo("A band of " + a.Name + " took the village at " + band.To + " from " + b.Name + ".");
            }
            else
            {
                Losses[band.Realm, band.Against]++;
                Losses[band.Against, band.Realm] = Losses[band.Realm, band.Against];
                Plugin.Log.LogInfo("A band of " + a.Name + " was beaten back from the village at " + band.To + ".");
            }
            _dirty = true;
        }

        /// <summary>
        /// 0 when the seat village cannot be found.
        /// </summary>
        private static int Level(Realm realm)
        {
            VillageLife.Place seat = VillageLife.ByKeyOf(realm.Seat);
            return seat != null ? VillageLife.LevelOf(seat) : 0;
        }

        /// <summary>
        /// Runs once each time the server sees the day move on.
        /// </summary>
        private static void Dawn(int today)
        {
            // Bands that marched a day fight it out at dawn.
            List<Band> due = Bands.FindAll(band => band.Day < today);
            // Bands are taken out before they fight. Example: a band sent on day 5 fights at the
            // dawn of day 6.
            foreach (Band band in due)
            {
                Bands.Remove(band);
                Resolve(band, today);
            }

            // Each pair with i below j, both standing and of clans RealmMath.Cycles accepts, may
            // change state; other pairs keep theirs.
            for (int i = 0; i < All.Count; i++)
            {
                for (int j = i + 1; j < All.Count; j++)
                {
                    if (All[i].Fallen || All[j].Fallen || !RealmMath.Cycles(All[i].Clan, All[j].Clan))
                    {
                        continue;
                    }
                    // daysIn is how long the pair has held its state. Example: in state since day
                    // 10, on day 14 it is 4.
                    int state = States[i, j];
                    int daysIn = today - Since[i, j];
                    // One draw per pair and day, bounded by 100, serves both for the change of
                    // state and for which side sends a band.
                    int roll = RealmMath.Pick(unchecked((uint)WorldSeed), unchecked((uint)today * 131u + (uint)i * 8u + (uint)j), 100);
                    int chance = RealmMath.WarChance(Borders(All[i], All[j]), Wars(i), Wars(j));
                    // until is used only in the log line below.
                    int next = RealmMath.Next(state, daysIn, roll, chance, Math.Max(Losses[i, j], Losses[j, i]), out int until);
                    if (next != state)
                    {
                        // SetState restarts the day count and zeroes the losses for the new state.
                        SetState(i, j, next, today);
                        _dirty = true;
                        Plugin.Log.LogInfo(All[i].Name + " and " + All[j].Name + " are now in state " + next
                                           + (until > 0 ? " for " + until + " days" : "") + ".");
                    }
                    if (next == RealmMath.War)
                    {
                        // Each day of war the side that rolls the band sends one.
                        bool first = roll % 2 == 0;
                        // An even roll sends from i against j, an odd one from j against i. Send
                        // skips it when the target has no free village.
                        Send(first ? i : j, first ? j : i, today);
                    }
                    else
                    {
                        // Outside war, the pair's bands are called home, whether marching or
                        // fighting.
                        Bands.RemoveAll(band => band.Realm == i && band.Against == j || band.Realm == j && band.Against == i);
                    }
                }
            }

            // Favour fades a little each day.
            foreach (Realm realm in All)
            {
                // The keys are copied first because entries are changed or removed while they are
                // walked.
                List<string> keys = new List<string>(realm.Favour.Keys);
                foreach (string key in keys)
                {
                    float faded = RealmMath.Fade(realm.Favour[key]);
                    // Favour faded to zero is removed, so the record does not fill with empty
                    // entries.
                    if (faded == 0f)
                    {
                        realm.Favour.Remove(key);
                    }
                    else
                    {
                        realm.Favour[key] = faded;
                    }
                }
            }
            // Every dawn marks the record for the next save.
            _dirty = true;
        }

        // A band is live while a player stands within reach of the village it marches on.
        private static void LookAtBands()
        {
            // One list of character ZDOs serves all bands. A band is live while realms are on and
            // someone is within a tenth of RealmMath.FrontReach of its target's centre.
            List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
            foreach (Band band in Bands)
            {
                VillageLife.Place place = VillageLife.ByKeyOf(band.To);
                bool live = place != null && On && VillageLife.AnyoneNear(players, place.Centre, RealmMath.FrontReach / 10f);
                if (live != band.Live)
                {
                    band.Live = live;
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// Order: load the record, then every LookEvery found or adopt and check the bands, then
        /// run a dawn if the day moved on, then save every SaveEvery seconds.
        /// </summary>
        internal static void ServerTick()
        {
            if (!Server)
            {
                return;
            }
            EnsureLoaded();
            // With realms off the bands are cleared and any change saved; the realms themselves
            // are kept for when they come back on.
            if (!On)
            {
                // With realms off no band fights on.
                if (Bands.Count > 0)
                {
                    Bands.Clear();
                    _dirty = true;
                }
                Flush();
                return;
            }

            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + LookEvery;
                // Realms are founded only once villages exist; after that, new and converted
                // villages are adopted.
                if (All.Count == 0)
                {
                    if (VillageLife.List.Count > 0)
                    {
                        Found();
                    }
                }
                else
                {
                    Adopt();
                }
                LookAtBands();
            }

            int today = VillageLife.Today();
            // The first tick only notes the day. Later ticks run one dawn whenever the day has
            // moved on, however far. Example: day 3 to day 5 in one step runs a single dawn for
            // day 5.
            if (_lastDay < 0)
            {
                _lastDay = today;
            }
            else if (today > _lastDay)
            {
                _lastDay = today;
                Dawn(today);
            }

            // A periodic save; the record is also written on Reset and whenever a tick finds
            // realms off.
            if (Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveEvery;
                Flush();
            }
        }

        /// <summary>
        /// Client work that the host runs too: dropping stale news, asking for new news and keeping
        /// the pins.
        /// </summary>
        internal static void ClientTick()
        {
            // What was heard is dropped only once the switch is known off and no band is fighting,
            // so a fight already on the map stays shown.
            if (!On && HeardOn && !Fighting && Enabled != null && !Enabled.Value)
            {
                // Switched off: what was heard no longer holds.
                HeardOn = false;
                Heard.Clear();
                HeardBands.Clear();
                Version++;
                RealmPins.Dirty();
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The news is heard at a hearth, so the player asks now and then while realms are on.
            if (Enabled != null && Enabled.Value && Time.time >= _nextAsk)
            {
                // Asks every AskEvery seconds while the switch is on; the server sends full news
                // only when the player stands at a hearth.
                _nextAsk = Time.time + AskEvery;
                Ask();
            }
            RealmPins.Tick();
        }

        // ----------------------------------------------------------------- standing

        private static int StandingOf(string key, Realm realm)
        {
            // 0 when there is no realm or no key.
            if (realm == null || string.IsNullOrEmpty(key))
            {
                return 0;
            }
            // Fame counts only when the character's oath record is the realm's clan; the favour
            // held with this realm is added to it in RealmMath.Standing.
            int fame = Oaths.RecordOf(key) == realm.Clan ? Fame.Points(key) : 0;
            realm.Favour.TryGetValue(key, out float favour);
            return RealmMath.Standing(fame, favour);
        }

        private static void AddFavour(Realm realm, string key, float points)
        {
            // Zero points change nothing and leave the record unmarked.
            if (realm == null || string.IsNullOrEmpty(key) || points == 0f)
            {
                return;
            }
            realm.Favour.TryGetValue(key, out float had);
            realm.Favour[key] = RealmMath.AddFavour(had, points);
            _dirty = true;
        }

        // Someone lent a side their help at a village: the realm holding it is glad of it when
        // the side is its own clan, and holds it against them when it is not.
        internal static void Helped(VillageLife.Place place, string key, int side, float points)
        {
            // Help for the realm's own clan adds the points and help for any other side takes them
            // away. Example: 3 points of help to another clan cost 3 favour.
            Realm realm = OwnerOf(place);
            if (realm == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            AddFavour(realm, key, side == realm.Clan ? points : -points);
        }

        // Whether the realm holding this village turns the player away: an outlaw to it.
        internal static bool Refuses(string key, VillageLife.Place place)
        {
            // An outlaw is a player whose standing falls in tier 0. False wherever OwnerOf gives
            // null, which includes every client.
            Realm realm = OwnerOf(place);
            return realm != null && RealmMath.Tier(StandingOf(key, realm)) == 0;
        }

        // The realm's standing shifts a trader's prices; an outlaw is not traded with at all.
        internal static void TradeTerms(long uid, VillageLife.Place place, ref float buy, ref float sell, ref bool bars, out string realm)
        {
            // The realm name stays empty with no owner. The shifts are added to the caller's buy
            // and sell, and bars is only ever set true here, never cleared.
            realm = "";
            Realm owner = OwnerOf(place);
            if (owner == null)
            {
                return;
            }
            realm = owner.Name;
            int standing = StandingOf(Fame.KeyOf(uid), owner);
            buy += RealmMath.BuyShift(standing);
            sell += RealmMath.SellShift(standing);
            if (RealmMath.Tier(standing) == 0)
            {
                bars = true;
            }
        }

        // The part of a village's look its realm sets, so a village that changes realm is
        // dressed again.
        internal static int Mark(VillageLife.Place place)
        {
            // Example: realm 0 gives 1000000 and realm 2 gives 3000000. The id is raised by one so
            // realm 0 differs from no realm, which gives 0.
            Realm realm = OwnerOf(place);
            return realm != null ? (realm.Id + 1) * 1000000 : 0;
        }

        // A realm's village hangs the realm's own banner at its first spot.
        internal static bool BannerOf(VillageLife.Place place, int which, out string banner)
        {
            // Only the first spot, which 0, takes the banner. The realm id picks an entry of
            // RealmMath.Banners, and that entry taken modulo the village banner list picks the
            // banner, so both tables wrap.
            banner = null;
            Realm realm = OwnerOf(place);
            if (realm == null || which != 0 || VillageLooks.Banners.Length == 0)
            {
                return false;
            }
            banner = VillageLooks.Banners[RealmMath.Banners[realm.Id % RealmMath.Banners.Length] % VillageLooks.Banners.Length];
            return true;
        }

        // ----------------------------------------------------------------- friend and foe

        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        // The realm a character fights for: the one its band raised it under, or the one holding
        // the village it stands in. -1 for none.
        private static int RealmOf(Character character)
        {
            // Players are never counted as a realm's folk.
            if (character == null || character is Player)
            {
                return -1;
            }
            // When the field cannot be reached ViewOf is null, and the character's position alone
            // decides.
            ZNetView view = ViewOf != null ? ViewOf(character) : null;
            if (view != null && view.IsValid())
            {
                // Stored as the id plus one so the default 0 means none. Example: a stored 3 means
                // realm 2.
                int marked = view.GetZDO().GetInt(RealmHash, 0);
                if (marked > 0)
                {
                    return marked - 1;
                }
                // A character with no faction side that is not a villager is not counted as folk,
                // so creatures near a village stay out of it.
                if (view.GetZDO().GetInt("MP_FactionSide", 0) <= 0 && view.GetZDO().GetPrefab() != Village.VillagerHash)
                {
                    return -1;
                }
            }
            // Otherwise the realm holding the village within HearthReach of the character: from
            // the server's own list, or on a client from what was heard.
            Vector3 at = character.transform.position;
            if (Server && On)
            {
                EnsureLoaded();
                Realm owner = OwnerOf(VillageLife.Near(at, HearthReach));
                return owner != null ? owner.Id : -1;
            }
            Seen seen = SeenNear(at);
            return seen != null ? seen.Id : -1;
        }

        /// <summary>
        /// The first heard realm, not fallen, with a village centre within HearthReach of the
        /// point.
        /// </summary>
        private static Seen SeenNear(Vector3 at)
        {
            foreach (Seen side in Heard)
            {
                if (side.Fallen)
                {
                    continue;
                }
                foreach (string key in side.Keys)
                {
                    if (TryCentre(key, out Vector3 centre) && Utils.DistanceXZ(centre, at) <= HearthReach)
                    {
                        return side;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a key as two integers split at the first comma. Example: "120,-340" gives (120, 0,
        /// -340). A key with no comma, a leading comma or halves that are not integers fails.
        /// Height is left at zero, which DistanceXZ ignores.
        /// </summary>
        private static bool TryCentre(string key, out Vector3 centre)
        {
            centre = Vector3.zero;
            int comma = key.IndexOf(',');
            if (comma <= 0)
            {
                return false;
            }
            if (!int.TryParse(key.Substring(0, comma), NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                || !int.TryParse(key.Substring(comma + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int z))
            {
                return false;
            }
            centre = new Vector3(x, 0f, z);
            return true;
        }

        // The state between two realms: the server's own, or as last heard.
        private static int StateBetween(int a, int b)
        {
            // Out-of-range or equal ids count as peace.
            if (Server && On)
            {
                return a >= 0 && b >= 0 && a < All.Count && b < All.Count && a != b ? States[a, b] : RealmMath.Peace;
            }
            return SeenState(a, b);
        }

        // A player's standing with a realm: the server's own reckoning, or as last heard for the
        // local player.
        private static int StandingBetween(Player player, int realm)
        {
            // The server reckons anyone's standing afresh; a client knows only its own player's,
            // and any other player counts as 0.
            if (Server && On)
            {
                return StandingOf(Fame.KeyOf(player), ById(realm));
            }
            Seen seen = player == Player.m_localPlayer ? SeenOf(realm) : null;
            return seen != null ? seen.Standing : 0;
        }

        // Folk of two realms at war or in a feud are foes; folk of one realm are never foes; a
        // realm's folk turn on a player it holds an outlaw.
        internal static void Judge(Character a, Character b, ref bool enemy)
        {
            // Nothing is done when realms are neither heard nor running here. enemy keeps the
            // caller's value except where a rule below applies.
            if (a == null || b == null || (!HeardOn && !(Server && On)))
            {
                return;
            }
            // A fight between two players is left as it is.
            if (a is Player || b is Player)
            {
                Player player = (a as Player) ?? (b as Player);
                Character folk = a is Player ? b : a;
                if (folk is Player)
                {
                    return;
                }
                int realm = RealmOf(folk);
                // Only ever turns folk against a player; a good standing does not make them
                // friends.
                if (realm >= 0 && RealmMath.Tier(StandingBetween(player, realm)) == 0)
                {
                    enemy = true;
                }
                return;
            }
            int ra = RealmOf(a);
            int rb = RealmOf(b);
            if (ra < 0 || rb < 0)
            {
                return;
            }
            // Folk of one realm are made friends, overriding what the caller decided.
            if (ra == rb)
            {
                enemy = false;
                return;
            }
            // Which states set folk against each other is left to RealmMath.Fighting.
            if (RealmMath.Fighting(StateBetween(ra, rb)))
            {
                enemy = true;
            }
        }

        // The local player struck one of a realm's folk: the server is told.
        internal static void ReportHit(Character struck)
        {
            // A character of no realm leaves nothing to report.
            int realm = RealmOf(struck);
            if (realm < 0 || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // One report a second per realm is plenty.
            string stamp = realm.ToString(CultureInfo.InvariantCulture);
            // Example: two hits on realm 1 half a second apart send one report.
            if (Struck.TryGetValue(stamp, out float last) && Time.time - last < 1f)
            {
                return;
            }
            Struck[stamp] = Time.time;
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(realm);
            if (ZNet.instance.IsServer())
            {
                // The host handles its own hit at once; the fresh package built from the bytes
                // reads from the start, as OnHit expects.
                OnHit(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, HitRpc, package);
            }
        }

        private static void OnHit(long sender, ZPackage package)
        {
            // The version is read first; an old message, a client or realms off end it there.
            if (!Server || !On || package.ReadInt() != Wire)
            {
                return;
            }
            EnsureLoaded();
            Realm realm = ById(package.ReadInt());
            // The key is that of the sender, so the favour shifts for the player who struck.
            string key = Fame.KeyOf(sender);
            if (realm == null || realm.Fallen || string.IsNullOrEmpty(key))
            {
                return;
            }
            // Example: the struck realm loses 2 favour with the player, and each standing realm
            // that RealmMath.Fighting counts as its foe gains 1.
            AddFavour(realm, key, -HitFavour);
            foreach (Realm other in All)
            {
                if (other != realm && !other.Fallen && RealmMath.Fighting(States[realm.Id, other.Id]))
                {
                    AddFavour(other, key, HitFavour / 2f);
                }
            }
        }

        // ----------------------------------------------------------------- messages

        internal static void Ask()
        {
            // The host asks itself by calling OnAsk directly with its own uid.
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                OnAsk(ZNet.GetUID(), new ZPackage());
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                // The ask is empty; the server needs only the sender to find the player's place
                // and standing.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new ZPackage());
            }
        }

        private static void OnAsk(long sender, ZPackage asked)
        {
            if (!Server)
            {
                return;
            }
            // The host's own asks are never throttled.
            if (sender != ZNet.GetUID() && Asked.TryGetValue(sender, out float last) && Time.time - last < 1f)
            {
                return;
            }
            Asked[sender] = Time.time;
            EnsureLoaded();

            // The reply holds the version, the switch and whether the asker is at a hearth, and
            // the state only after that. It goes to the asker alone.
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(On);
            // The news is told only at a hearth: a player out in the wild hears nothing new.
            bool hearth = On && VillageLife.PositionOf(sender, out Vector3 at) && VillageLife.Near(at, HearthReach) != null;
            package.Write(hearth);
            // Without a hearth the reply ends after the two flags.
            if (hearth)
            {
                WriteState(package, Fame.KeyOf(sender));
            }
            // The host answers itself through OnState with a copy that reads from the start.
            if (sender == ZNet.GetUID())
            {
                OnState(sender, new ZPackage(package.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, package);
            }
        }

        /// <summary>
        /// The order written here must match OnState's reads exactly: the day, the count, per realm
        /// its fields and village keys, the whole state and since table row by row, then the bands.
        /// </summary>
        private static void WriteState(ZPackage package, string key)
        {
            package.Write(VillageLife.Today());
            package.Write(All.Count);
            foreach (Realm realm in All)
            {
                // Seat name and centre go out as empty and zero when the seat village is unknown;
                // the standing is the asker's own.
                VillageLife.Place seat = VillageLife.ByKeyOf(realm.Seat);
                package.Write(realm.Name);
                package.Write(realm.Jarl);
                package.Write(realm.Clan);
                package.Write(seat != null ? VillageLore.Shown(seat.Centre, seat.Start) : "");
                package.Write(seat != null ? seat.Centre : Vector3.zero);
                package.Write(realm.Fallen);
                package.Write(StandingOf(key, realm));
                package.Write(realm.Villages.Count);
                foreach (string village in realm.Villages)
                {
                    package.Write(village);
                }
            }
            // Every ordered pair is sent, the diagonal too, not only the pairs with i below j.
            for (int i = 0; i < All.Count; i++)
            {
                for (int j = 0; j < All.Count; j++)
                {
                    package.Write(States[i, j]);
                    package.Write(Since[i, j]);
                }
            }
            package.Write(Bands.Count);
            foreach (Band band in Bands)
            {
                // Band ends go out as centres, since clients place them by position.
                VillageLife.Place from = VillageLife.ByKeyOf(band.From);
                VillageLife.Place to = VillageLife.ByKeyOf(band.To);
                package.Write(band.Realm);
                package.Write(band.Against);
                package.Write(from != null ? from.Centre : Vector3.zero);
                package.Write(to != null ? to.Centre : Vector3.zero);
                package.Write(to != null ? VillageLore.Shown(to.Centre, to.Start) : "");
                package.Write(band.Live);
            }
        }

        private static void OnState(long sender, ZPackage package)
        {
            // A message of another version is ignored whole, keeping the last news heard.
            if (package.ReadInt() != Wire)
            {
                return;
            }
            bool on = package.ReadBool();
            bool hearth = package.ReadBool();
            // Realms off on the server: everything heard is dropped and the page and pins redraw.
            if (!on)
            {
                HeardOn = false;
                Heard.Clear();
                HeardBands.Clear();
                Version++;
                RealmPins.Dirty();
                return;
            }
            HeardOn = true;
            // On but away from a hearth: the switch is noted and the old news kept.
            if (!hearth)
            {
                return;
            }
            HeardDay = package.ReadInt();
            Heard.Clear();
            // The count read is capped at RealmMath.Most so the heard arrays stay in range.
            int count = Mathf.Min(package.ReadInt(), RealmMath.Most);
            for (int i = 0; i < count; i++)
            {
                // The id is the position in the list, which is the realm's id on the server.
                Seen side = new Seen
                {
                    Id = i,
                    Name = package.ReadString(),
                    Jarl = package.ReadString(),
                    Clan = package.ReadInt(),
                    SeatName = package.ReadString(),
                    Seat = package.ReadVector3(),
                    Fallen = package.ReadBool(),
                    Standing = package.ReadInt()
                };
                int villages = package.ReadInt();
                for (int v = 0; v < villages; v++)
                {
                    side.Keys.Add(package.ReadString());
                }
                side.Villages = side.Keys.Count;
                Heard.Add(side);
            }
            // Cleared first, so pairs beyond the new count read as 0.
            Array.Clear(HeardStates, 0, HeardStates.Length);
            Array.Clear(HeardSince, 0, HeardSince.Length);
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    HeardStates[i, j] = package.ReadInt();
                    HeardSince[i, j] = package.ReadInt();
                }
            }
            HeardBands.Clear();
            int bands = package.ReadInt();
            for (int i = 0; i < bands; i++)
            {
                HeardBands.Add(new SeenBand
                {
                    Realm = package.ReadInt(),
                    Against = package.ReadInt(),
                    From = package.ReadVector3(),
                    To = package.ReadVector3(),
                    Target = package.ReadString(),
                    Live = package.ReadBool()
                });
            }
            // Version and the pins are bumped only after every read.
            Version++;
            RealmPins.Dirty();
        }

        // ----------------------------------------------------------------- what was heard

        internal static Seen SeenOf(int id)
        {
            // Walks the list instead of indexing it, so an id that was never heard gives null.
            foreach (Seen side in Heard)
            {
                if (side.Id == id)
                {
                    return side;
                }
            }
            return null;
        }

        // The realm holding the village with this key, as last heard.
        internal static Seen SeenOwner(string key)
        {
            // Null for an empty key; fallen realms are passed over.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (Seen side in Heard)
            {
                if (!side.Fallen && side.Keys.Contains(key))
                {
                    return side;
                }
            }
            return null;
        }

        internal static int SeenState(int a, int b)
        {
            // Out-of-range or equal ids count as peace.
            if (a < 0 || b < 0 || a >= RealmMath.Most || b >= RealmMath.Most || a == b)
            {
                return RealmMath.Peace;
            }
            return HeardStates[a, b];
        }

        internal static int SeenSince(int a, int b)
        {
            // Out-of-range ids give the day the news was heard.
            if (a < 0 || b < 0 || a >= RealmMath.Most || b >= RealmMath.Most)
            {
                return HeardDay;
            }
            return HeardSince[a, b];
        }

        // ----------------------------------------------------------------- the record

        private static void EnsureLoaded()
        {
            // Nothing is done before a world is loaded, and the same world is not read twice.
            World world = ZNet.World;
            if (world == null || (world == _loadedFor && _path != null))
            {
                return;
            }
            // One record per world name, kept in the BepInEx config folder.
            string path = Path.Combine(Paths.ConfigPath, "cysara-realms-" + world.m_name + ".txt");
            _loadedFor = world;
            // A new world object with the same name keeps the state already in memory.
            if (path == _path)
            {
                return;
            }
            _path = path;
            // Only the server state is cleared; the heard news is left alone.
            All.Clear();
            Bands.Clear();
            Array.Clear(States, 0, States.Length);
            Array.Clear(Since, 0, Since.Length);
            Array.Clear(Losses, 0, Losses.Length);
            try
            {
                // With no file there are no realms, and the next look founds them afresh.
                if (!File.Exists(path))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    Read(line.Split('\t'));
                }
                Plugin.Log.LogInfo("Realms read " + All.Count + " realm(s) and " + Bands.Count + " band(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Realms could not read their record: " + e.Message);
            }
        }

        /// <summary>
        /// Text that is empty or not an integer gives 0.
        /// </summary>
        private static int Int(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static void Read(string[] parts)
        {
            if (parts.Length == 0)
            {
                return;
            }
            switch (parts[0])
            {
                // Flush ends realm lines with an empty field, so a trailing tab makes the eighth
                // part. The id comes from the order of lines, and lines beyond RealmMath.Most are
                // dropped. The sixth field lists village keys joined by ';'.
                case "realm" when parts.Length >= 8 && All.Count < RealmMath.Most:
                    Realm realm = new Realm
                    {
                        Id = All.Count,
                        Name = parts[1],
                        Jarl = parts[2],
                        Clan = Int(parts[3]),
                        Seat = parts[4],
                        Fallen = parts[5] == "1"
                    };
                    foreach (string village in parts[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        realm.Villages.Add(village);
                    }
                    All.Add(realm);
                    break;
                // One line sets both halves of the pair; ids out of range are dropped.
                case "pair" when parts.Length >= 6:
                    int a = Int(parts[1]);
                    int b = Int(parts[2]);
                    if (a >= 0 && b >= 0 && a < RealmMath.Most && b < RealmMath.Most)
                    {
                        States[a, b] = States[b, a] = Int(parts[3]);
                        Since[a, b] = Since[b, a] = Int(parts[4]);
                        Losses[a, b] = Losses[b, a] = Int(parts[5]);
                    }
                    break;
                // Band ids are not checked here; ById gives null for a bad one when it is used.
                case "band" when parts.Length >= 7:
                    Bands.Add(new Band { Realm = Int(parts[1]), Against = Int(parts[2]), From = parts[3], To = parts[4], Day = Int(parts[5]), Live = parts[6] == "1" });
                    break;
                // The realm must already be read, which holds because Flush writes favour lines
                // last.
                case "favour" when parts.Length >= 4:
                    Realm owner = ById(Int(parts[1]));
                    if (owner != null && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float favour))
                    {
                        owner.Favour[parts[2]] = favour;
                    }
                    break;
            }
        }

        /// <summary>
        /// The flag is cleared before writing and set again on failure, so a later save tries
        /// again.
        /// </summary>
        private static void Flush()
        {
            if (!_dirty || string.IsNullOrEmpty(_path))
            {
                return;
            }
            _dirty = false;
            try
            {
                List<string> lines = new List<string>();
                foreach (Realm realm in All)
                {
                    // The trailing empty field keeps realm lines at the eight parts Read requires.
                    lines.Add(string.Join("\t", "realm", realm.Name, realm.Jarl, realm.Clan.ToString(CultureInfo.InvariantCulture),
                        realm.Seat, realm.Fallen ? "1" : "0", string.Join(";", realm.Villages), ""));
                }
                // Only pairs with i below j are written; Read fills both halves from each line.
                for (int i = 0; i < All.Count; i++)
                {
                    for (int j = i + 1; j < All.Count; j++)
                    {
                        lines.Add(string.Join("\t", "pair", i.ToString(CultureInfo.InvariantCulture), j.ToString(CultureInfo.InvariantCulture),
                            States[i, j].ToString(CultureInfo.InvariantCulture), Since[i, j].ToString(CultureInfo.InvariantCulture),
                            Losses[i, j].ToString(CultureInfo.InvariantCulture)));
                    }
                }
                foreach (Band band in Bands)
                {
                    lines.Add(string.Join("\t", "band", band.Realm.ToString(CultureInfo.InvariantCulture), band.Against.ToString(CultureInfo.InvariantCulture),
                        band.From, band.To, band.Day.ToString(CultureInfo.InvariantCulture), band.Live ? "1" : "0"));
                }
                foreach (Realm realm in All)
                {
                    foreach (KeyValuePair<string, float> pair in realm.Favour)
                    {
                        // The "R" format keeps each float exact when read back.
                        lines.Add(string.Join("\t", "favour", realm.Id.ToString(CultureInfo.InvariantCulture), pair.Key,
                            pair.Value.ToString("R", CultureInfo.InvariantCulture)));
                    }
                }
                // The whole file is overwritten each time, as UTF-8 without a byte-order mark.
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // Set again so the next Flush tries the write once more.
                _dirty = true;
                Plugin.Log.LogWarning("Realms could not write their record: " + e.Message);
            }
        }
    }
}
