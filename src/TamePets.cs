using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // A tame can be marked as a pet by its owner, up to a limit. The owner asks the server, the
    // server checks the count and whose tame it is, writes the mark on the object and answers.
    //
    // The server takes the marking straight away when it owns the object, or has nobody owning
    // it, so a single player world, where the server and the owner are the same person, works
    // without any ownership transfer.
    internal static class TamePets
    {
        // What the owner says to the server, what the server says back, and what changes the
        // marking on an object, which only the owner of it may do.
        internal const string AskRpc = "CysaRa_TamePetAsk";

        internal const string SayRpc = "CysaRa_TamePetSay";
        internal const string SetRpc = "MP_TamePetSet";
        internal const string PetKey = "MP_TamePet";
        /// <summary>
        /// This must hash the same string as PetKey, since both name the same field on the object.
        /// </summary>
        internal static readonly int PetHash = StringExtensionMethods.GetStableHashCode("MP_TamePet");

        /// <summary>
        /// These are the answer codes sent over the network, so their values must stay the same on
        /// both ends. Line shows any code it does not know as the Closed text.
        /// </summary>
        internal const int Marked = 0, Unmarked = 1, Full = 2, NotYours = 3, Gone = 4, Closed = 5;
        /// <summary>
        /// Both packages start with this number, and a package with any other value is ignored
        /// whole.
        /// </summary>
        private const int Format = 1;

        // How long a mark just put on is trusted before the sweep has to confirm it.
        private const float Fresh = 60f;

        // How often the server redoes its whole look, so a mark neither goes missing nor
        // hangs around once the tame has been moved or has gone.
        private const float Resweep = 600f;

        // How many asks can wait for the next answer at once.
        private const int MostWaiting = 64;

        // The cap the owner has set, synced from the server. The default of three is only here
        // for a moment before the settings arrive.
        internal static Synced<int> Limit;
        /// <summary>
        /// These keep the last answer for display. LastCode stays -1 until any answer comes.
        /// </summary>
        internal static int LastCount, LastLimit;
        internal static int LastCode = -1;
        internal static string LastText = "";
        internal static int LimitNow
        {
            // Before the synced setting arrives, 3 is used, passed through TameKnockoutMath.Limit
            // like the synced value.
            get { return TameKnockoutMath.Limit(Limit != null ? Limit.Value : 3); }
        }

        internal static bool IsPet(ZDO zdo)
        {
            return zdo != null && zdo.GetLong(PetHash, 0L) != 0L;
        }

        internal static bool IsPet(Character body)
        {
            return IsPet(TameKnockout.ZdoOf(body));
        }

        // Whether to offer the button. When no more marks are allowed, the button is still
        // offered on a tame that already carries one, so it can be taken off.
        internal static bool Offered(Character body, Player player)
        {
            if (!TameKnockout.On || body == null || player == null)
            {
                return false;
            }
            var zdo = TameKnockout.ZdoOf(body);
            // When the limit is 0 the button stays only on tames already marked, so their marks
            // can still come off.
            return zdo != null && TameControl.Yours(zdo, player) && (LimitNow > 0 || IsPet(zdo));
        }

        private static void Warn(string what, System.Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning(what + " tripped up and was skipped. This is only logged once. " + ex.Message);
            }
        }

        // ========== Owner side ==========

        private static long ServerTarget()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }
            if (ZNet.instance.IsServer())
            {
                return ZNet.GetUID();
            }
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null)
            {
                return 0L;
            }
            return peer.m_uid;
        }

        internal static bool Ask(Character body, bool want)
        {
            var zdo = TameKnockout.ZdoOf(body);
            var server = ServerTarget();
            if (zdo == null || server == 0L || ZRoutedRpc.instance == null)
            {
                return false;
            }
            // Only marking is refused locally when switched off. Unmarking always goes to the
            // server. The refusal is shown at once, with a count and limit of 0.
            if (want && (!TameKnockout.On || LimitNow <= 0))
            {
                Said(Closed, body.GetHoverName(), 0, 0);
                return false;
            }
            var name = body.GetHoverName() ?? "";
            // The name travels in every request and reply, so it is cut to 40 characters.
            if (name.Length > 40)
            {
                name = name.Substring(0, 40);
            }
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(zdo.m_uid);
            pkg.Write(want);
            pkg.Write(name);
            ZRoutedRpc.instance.InvokeRoutedRPC(server, AskRpc, new object[] { pkg });
            return true;
        }

        // ========== Books ==========

        // Requests heard from the network wait here until the next server tick answers them.
        private static readonly List<TamePets.Request> Waiting = new List<TamePets.Request>();

        // The book itself, keyed by owner and then by tame. It is rebuilt by reading the objects
        // themselves, because that is the only thing that ever knew the truth.
        private static readonly Dictionary<long, Dictionary<ZDOID, float>> Book = new Dictionary<long, Dictionary<ZDOID, float>>();

        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        private static readonly List<ZDOID> Drop = new List<ZDOID>();

        private static ZDOMan _world;
        private static bool _ready;
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static bool _sweeping;
        private static int _index;
        private static float _sweptAt = -1000f;
        private static bool _failed;

        internal static int Count(long id)
        {
            Dictionary<ZDOID, float> ids;
            // An owner with no book entry, or no world yet, counts as 0.
            if (!Book.TryGetValue(id, out ids) || ZDOMan.instance == null)
            {
                return 0;
            }
            // The book shrinks to what is true each time it is asked. A mark just put on still
            // counts while it is fresh, even before the object reads it back.
            Drop.Clear();
            foreach (var pair in ids)
            {
                var zdo = ZDOMan.instance.GetZDO(pair.Key);
                // A mark counts as fresh only for Fresh seconds after the stamp put on it by
                // Answer. Sweep entries carry -1 and are never fresh. The Time.time >= stamp test
                // stops a clock that has gone back from keeping a mark alive. For example, a mark
                // stamped at 100 is still fresh at 130 but not at 161.
                bool fresh = pair.Value >= 0f && Time.time - pair.Value < Fresh && Time.time >= pair.Value;
                // && binds tighter than ||, so an object that reads back another owner or none is
                // dropped only once it is no longer fresh. A missing or invalid object is always
                // dropped.
                if (zdo == null || !zdo.IsValid() || zdo.GetLong(PetHash, 0L) != id && !fresh)
                {
                    Drop.Add(pair.Key);
                }
            }
            foreach (var id2 in Drop)
            {
                ids.Remove(id2);
            }
            Drop.Clear();
            return ids.Count;
        }

        // ========== Server side ==========

        internal static void Tick()
        {
            var net = ZNet.instance;
            var zdos = ZDOMan.instance;
            if (net == null || zdos == null || !net.IsServer())
            {
                // A peer that stops being the server drops its book and its queued requests.
                if (_world != null)
                {
                    Restart(null);
                }
                return;
            }
            // A new ZDOMan means a new world. The book, the sweep and the queue from the old one
            // no longer apply.
            if (zdos != _world)
            {
                Restart(zdos);
            }
            if (Waiting.Count == 0)
            {
                return;
            }

            // Resweep when no sweep has finished for this world, when the last one is more than
            // Resweep seconds old, or when Time.time is below the sweep time, meaning the clock
            // went back.
            if (!_ready || Time.time - _sweptAt > Resweep || Time.time < _sweptAt)
            {
                // Only what is marked, never every tame in the world, walked a step at a time,
                // and the requests stay waiting until the walk is done.
                if (!_sweeping)
                {
                    _sweeping = true;
                    _index = 0;
                    Found.Clear();
                }
                // StepWhere returns false until the walk is complete. Returning here keeps every
                // request in Waiting for a later tick.
                if (!ZdoSweep.StepWhere(zdos, (z) => z.GetLong(PetHash, 0L) != 0L, Found, ref _index))
                {
                    return;
                }
                Rebuild();
            }

            // Waiting is copied and cleared first, so requests heard while answering go to the
            // next tick and not into this loop.
            var heard = new List<TamePets.Request>(Waiting);
            Waiting.Clear();
            foreach (var request in heard)
            {
                try
                {
                    Answer(request);
                }
                catch (System.Exception ex)
                {
                    Warn("Answering a pet request", ex);
                }
            }
        }

        private static void Restart(ZDOMan world)
        {
            _world = world;
            _ready = false;
            _sweeping = false;
            _index = 0;
            _sweptAt = -1000f;
            Found.Clear();
            Waiting.Clear();
            Book.Clear();
        }

        // Marks put on within the fresh window are kept over the rebuild, so one the sweep
        // has not seen yet is not forgotten straight away.
        private static void Rebuild()
        {
            // Fresh marks are lifted out before the book is cleared and laid back over the swept
            // ones. A fresh stamp therefore wins over the -1 of the same tame.
            var keep = new Dictionary<long, Dictionary<ZDOID, float>>();
            foreach (var pair in Book)
            {
                foreach (var id in pair.Value)
                {
                    if (id.Value >= 0f && Time.time - id.Value < Fresh)
                    {
                        Mine(keep, pair.Key)[id.Key] = id.Value;
                    }
                }
            }
            Book.Clear();
            foreach (var zdo in Found)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                var owner = zdo.GetLong(PetHash, 0L);
                if (owner != 0L)
                {
                    // -1 marks the entry as read from the object itself, so it never counts as
                    // fresh.
                    Mine(Book, owner)[zdo.m_uid] = -1f;
                }
            }

            foreach (var pair in keep)
            {
                foreach (var id in pair.Value)
                {
                    Mine(Book, pair.Key)[id.Key] = id.Value;
                }
            }
            Found.Clear();
            _sweeping = false;
            _ready = true;
            _sweptAt = Time.time;
        }

        private static Dictionary<ZDOID, float> Mine(Dictionary<long, Dictionary<ZDOID, float>> book, long id)
        {
            Dictionary<ZDOID, float> ids;
            if (!book.TryGetValue(id, out ids))
            {
                ids = new Dictionary<ZDOID, float>();
                book[id] = ids;
            }
            return ids;
        }

        private static void Answer(Request request)
        {
            long owner;
            Vector3 where;
            // A sender that cannot be matched to a player gets no reply at all.
            if (!TamerSteward.Who(request.Sender, out owner, out where))
            {
                return;
            }
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(request.Tame) : null;

            var limit = LimitNow;

            if (zdo == null || !zdo.IsValid() || !zdo.GetBool(ZDOVars.s_tamed))
            {
                Reply(request.Sender, Gone, request.Name, 0, limit);
                return;
            }
            // An owner id of 0 means the tame is recorded as nobody's, and any asker may change
            // it.
            var who = zdo.GetLong("MP_TW_OwnerId", 0L);
            var was = zdo.GetLong(PetHash, 0L);

            // A tame recorded as belonging to one player is theirs and not the next one's to
            // change, so nobody can move somebody else's on a shared world.
            if (who != 0L && who != owner)
            {
                Reply(request.Sender, NotYours, request.Name, 0, limit);
                return;
            }

            // Taking a mark off is allowed even when marking is switched off or the limit is 0.
            // The reply is Unmarked whether or not a mark was there.
            if (!request.Want)
            {
                if (was != 0L)
                {
                    Apply(zdo, 0L);
                    Dictionary<ZDOID, float> ids;
                    if (Book.TryGetValue(was, out ids))
                    {
                        ids.Remove(zdo.m_uid);
                    }
                    Plugin.Log.LogInfo("Player " + owner + " took the pet mark off " + request.Name + ".");
                }
                Reply(request.Sender, Unmarked, request.Name, Count(owner), limit);
                return;
            }

            if (!TameKnockout.On || limit <= 0)
            {
                Reply(request.Sender, Closed, request.Name, 0, limit);
                return;
            }

            var now = Count(owner);
            // Marking a tame this owner already marked answers Marked with the present count and
            // uses none of the limit.
            if (was == owner)
            {
                Reply(request.Sender, Marked, request.Name, now, limit);
                return;
            }
            if (!TameKnockoutMath.RoomFor(now, limit))
            {
                Reply(request.Sender, Full, request.Name, now, limit);
                return;
            }

            // On an object the server owns, or nobody does, it lands at once, which is exactly
            // what it does in a single player world where the server and the owner are the same.
            Apply(zdo, owner);
            // A mark taken over from another owner leaves that owner's book too, so it is not
            // counted twice.
            Dictionary<ZDOID, float> old;
            if (was != 0L && Book.TryGetValue(was, out old))
            {
                old.Remove(zdo.m_uid);
            }
            // The Time.time stamp keeps this mark counted while the object may not read it back
            // yet, for example after the write was sent to another peer.
            Mine(Book, owner)[zdo.m_uid] = Time.time;
            Plugin.Log.LogInfo("Player " + owner + " marked " + request.Name + " as a pet, " + (now + 1) + " of " + limit + ".");
            // now + 1 includes the mark just made. For example, with 2 of 3 marked, the reply says
            // 3 of 3.
            Reply(request.Sender, Marked, request.Name, now + 1, limit);
        }

        // Written by whoever owns the object, so when another peer owns it the write is sent
        // to them.
        private static void Apply(ZDO zdo, long value)
        {
            var mine = ZDOMan.GetSessionID();
            // Only the owner may write the object, so the value goes to that peer through SetRpc.
            // Listen there accepts it only from the server and only while it is still the owner.
            if (zdo.HasOwner() && zdo.GetOwner() != mine)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, SetRpc, new object[] { value });
                return;
            }
            // An object with no owner is taken just for the write and handed back to no owner in
            // finally, even if Set throws.
            var mineVal = !zdo.HasOwner();
            if (mineVal)
            {
                zdo.SetOwner(mine);
            }
            try
            {
                zdo.Set(PetHash, value);
            }
            finally
            {
                if (mineVal)
                {
                    zdo.SetOwner(0L);
                }
            }
        }

        private static void Reply(long sender, int code, string name, int count, int limit)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(code);
            pkg.Write(name ?? "");
            pkg.Write(count);
            pkg.Write(limit);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SayRpc, new object[] { pkg });
        }

        internal static void OnAsk(long sender, ZPackage pkg)
        {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return;
                }
                // The fields are read in the same order Ask writes them: format, tame id, want,
                // name.
                var request = new Request { Sender = sender, Tame = pkg.ReadZDOID(), Want = pkg.ReadBool(), Name = pkg.ReadString() };
                // A request inside the quarter second window, or one arriving while MostWaiting
                // are queued, is dropped with no reply.
                if (TooSoon(sender))
                {
                    return;
                }
                if (Waiting.Count >= MostWaiting)
                {
                    return;
                }
                Waiting.Add(request);
            }
            catch (System.Exception ex)
            {
                TamePets.Warn("A pet request", ex);
            }
        }

        private static bool TooSoon(long sender)
        {
            float last;
            // The Time.time >= last test keeps a clock that went back from blocking a sender for
            // good.
            if (LastAsk.TryGetValue(sender, out last) && Time.time >= last && Time.time - last < .25f)
            {
                return true;
            }
            // Past 512 senders the whole table is cleared rather than trimmed. Anyone cleared may
            // ask again at once.
            if (LastAsk.Count > 512)
            {
                LastAsk.Clear();
            }
            LastAsk[sender] = Time.time;
            return false;
        }

        internal static void OnSay(long sender, ZPackage pkg)
        {
            // Answers are only taken from the server, so another peer cannot put text on this
            // player's screen.
            if (pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return;
                }
                int code = pkg.ReadInt();
                string name = pkg.ReadString();
                int count = pkg.ReadInt();
                int limit = pkg.ReadInt();
                Said(code, name, count, limit);
            }
            catch (System.Exception ex)
            {
                TamePets.Warn("A pet answer from the server", ex);
            }
        }

        // The text in the local player's own tongue for an answer code.
        internal static string Line(int code, string name, int count, int limit)
        {
            switch (code)
            {
                case Marked: return Loc.T("tamecare_pet_marked", name, count, limit);
                case Unmarked: return Loc.T("tamecare_pet_unmarked", name);
                case Full: return Loc.T("tamecare_pet_full", limit);
                case NotYours: return Loc.T("tamecare_pet_not_yours", name);
                case Gone: return Loc.T("tamecare_pet_gone");
                default: return Loc.T("tamecare_pet_off");
            }
        }

        private static void Said(int code, string name, int count, int limit)
        {
            LastCount = count;
            LastLimit = limit;
            LastText = Line(code, name, count, limit);
            LastCode = code;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, LastText);
            }
        }

        // Takes the change on the owner of the object and puts it down, when the server asks.
        internal static void Listen(Tameable tame)
        {
            var view = tame != null ? tame.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            view.Register(SetRpc, (long sender, long value) =>
            {
                if (!ConfigSync.FromServer(sender) || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                view.GetZDO().Set(PetHash, value);
            });
        }

        internal static void RegisterRpcs()
        {
            // Each game start begins with empty books before the messages are registered.
            Restart(null);
            var router = ZRoutedRpc.instance;
            if (router == null)
            {
                return;
            }
            try
            {
                router.Register<ZPackage>(AskRpc, OnAsk);
                router.Register<ZPackage>(SayRpc, OnSay);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Could not set up the pet messages, so pets cannot be marked this session. " + ex.Message);
            }
        }

        private sealed class Request
        {
            internal long Sender;
            internal ZDOID Tame;
            internal bool Want;
            internal string Name = "";
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class TamePetsPatches
    {
        private static bool _failed;

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpcs()
        {
            TamePets.RegisterRpcs();
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Tameable), "Awake")]
        private static void Listen(Tameable __instance)
        {
            try
            {
                TamePets.Listen(__instance);
            }
            catch (System.Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("A tame could not listen for its pet mark. This is only logged once. " + ex.Message);
                }
            }
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")]
        private static void ServerTick()
        {
            try
            {
                TamePets.Tick();
            }
            catch (System.Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The pet count tripped up. The game carries on, and this is only logged once. " + ex);
                }
            }
        }
    }
}
