/*
 * Shares explored map area and saved pins among players through the server, with every message
 * sent under one routed name. Outgoing messages are compressed and queued by Send, then split into
 * numbered parts by Pump under a per-pump byte budget. OnPart puts the parts back together, and
 * Deliver routes each body by its kind: to MapShareStore on the server, or to ClientHandle when it
 * came from the server. On the client, ClientTick sends a hello carrying the whole explored bit
 * array and the player's own pins, then each sync interval sends only changed 32-bit words, pin
 * changes and removals. What arrives is held as pending until Flush puts it on the map, either at
 * once or when the player reads a map table. Tick drives all timers and sending, and Reset clears
 * the shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <remarks>
    /// Shares the map between players who are on the same session.
    ///
    /// The server keeps the shared map. A player who joins sends what they have
    /// explored and their own markers, and gets the shared map back. After that
    /// only the changed words of the explored area go out.
    ///
    /// What others explored is added to the layer for other players' exploration
    /// and to the fog texture, only where it is new. Markers are sent whole each
    /// time they change, and a marker taken off by its owner is taken off for
    /// everyone. Anything that does not read as this mod is left out rather than
    /// believed.
    /// </remarks>
    internal static class MapShare
    {
        /// <summary>
        /// The routed message name every part of a map share message is sent under.
        /// </summary>
        internal const string PartRpc = "CysaRa_MapSharePart";

        /// <summary>
        /// Only the four values other than Off make On true, so Off or any unknown string turns
        /// sharing off.
        /// </summary>
        internal const string Off = "Off";
        internal const string Everyone = "Everyone";
        internal const string Guild = "Guild";
        internal const string Party = "Party";
        internal const string GuildAndParty = "Guild and party";

        // Kinds below KindFull go up to the server, the rest come down from it.
        internal const int KindHello = 1;
        internal const int KindUpExplore = 2;
        internal const int KindUpPins = 3;
        internal const int KindUpUnpin = 4;
        internal const int KindLeave = 5;
        /// <summary>
        /// Deliver treats any kind below this value as going up to the server, so upward kinds must
        /// stay below 11 and downward kinds at or above it.
        /// </summary>
        internal const int KindFull = 11;
        internal const int KindDownExplore = 12;
        internal const int KindDownPins = 13;
        internal const int KindDownUnpin = 14;

        /// <summary>Bumped if what these messages mean ever changes.</summary>
        private const int Proto = 1;

        /// <summary>The most bytes of a packed message sent in one part.</summary>
        private const int PartSize = 48000;

        /// <summary>The most parts a single message may have.</summary>
        private const int MaxParts = 400;

        /// <summary>
        /// Seconds on Time.time. The first hello waits FirstHelloDelay after a player and map are
        /// seen. Until joined, another hello goes out only after HelloRetry, with at most
        /// HelloTries hellos in all: at 5s, then after each further 30s gap, five in total.
        /// </summary>
        private const float SyncEvery = 20f;
        private const float FirstHelloDelay = 5f;
        private const float HelloRetry = 30f;
        private const int HelloTries = 5;

        /// <summary>
        /// Read here only through On and MarkersOn. Markers decides whether pins travel along with
        /// the explored area.
        /// </summary>
        internal static Synced<string> Mode;
        internal static Synced<bool> Markers;

        /// <summary>
        /// When true, OptedOut makes the client act as if sharing were off. If a hello had already
        /// gone out, it sends a leave and forgets its state.
        /// </summary>
        internal static ConfigEntry<bool> KeepMine;

        internal static bool On
        {
            get
            {
                return Mode != null && (Mode.Value == Everyone || Mode.Value == Guild
                    || Mode.Value == Party || Mode.Value == GuildAndParty);
            }
        }

        internal static bool MarkersOn { get { return On && Markers != null && Markers.Value; } }
        internal static bool OptedOut { get { return KeepMine != null && KeepMine.Value; } }

        // True while shared data is being put on the map, so those changes are not reported back.
        private static bool _applying;
        internal static bool Applying { get { return _applying; } }

        internal static bool Joined { get { return _joined; } }

        /// <summary>
        /// Does nothing without a routed RPC instance. If registration throws, the error is logged
        /// and parts from others are never received this session.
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
                rpc.Register<ZPackage>(PartRpc, OnPart);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the server map share message, so the shared map stays off this session. "
                    + "The rest of CysaRa is set up. " + e.Message);
            }
        }

        /// <summary>
        /// Unscaled-time deadlines for the next pump and the next prune.
        /// </summary>
        private static float _sendAt;
        private static float _pruneAt;
        /// <summary>
        /// The order is: send queued parts, drop stale partial messages, run the server store, then
        /// the client side. A server that is not dedicated runs both the store and the client side
        /// in the same tick.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (ZNet.instance == null)
                {
                    return;
                }
                Pump();
                Prune();
                if (ZNet.instance.IsServer())
                {
                    MapShareStore.Tick();
                }
                if (!ZNet.instance.IsDedicated())
                {
                    ClientTick();
                }
            }
            catch (Exception e)
            {
                // Logged once only, so an error that repeats on every tick does not flood the log.
                if (!_tickFailed)
                {
                    _tickFailed = true;
                    Plugin.Log.LogError("The server map share tripped up on its tick. Your own map is untouched and the rest keeps going. " + e);
                }
            }
        }
        private static bool _tickFailed;


        // Kill off all old state

        internal static void Reset()
        {
            // Drops unsent messages, partial incoming messages and pending map data. _seenAt goes
            // back to -1, so the first-hello delay starts over.
            Queue.Clear();
            Assembling.Clear();
            ResetClient();
            PendingPins.Clear();
            PendingUnpins.Clear();
            _pendingWords = null;
            _toldWaiting = false;
            _seenAt = -1f;
            MapShareStore.Reset();
        }

        // Forgets what was said to the server, so the next join starts over.
        private static void ResetClient()
        {
            // Leaves the send queue alone, so a leave message queued just before this call still
            // goes out.
            _helloSent = false;
            _helloAt = 0f;
            _tries = 0;
            _joined = false;
            _syncAt = 0f;

            _sent = null;
            OwnSent.Clear();
            OutUnpins.Clear();
        }

        // Multiple Messages

        // Each message is compressed and then split into parts of at most PartSize bytes.

        // Numbers each message, so its parts can be put back together on the other side.
        private static int _nextTransfer;
        /// <summary>
        /// A pin as carried in messages. Owner is a player ID, Type is a Minimap.PinType cast to
        /// int, and Author is the string form of a platform user ID, which AddMark parses back.
        /// </summary>
        internal sealed class Mark
        {
            public long Owner;
            public string OwnerName = "";
            public string Name = "";
            public Vector3 Pos;
            public int Type;
            public bool Checked;
            public string Author = "";
        }

        // A packed message waiting for its turn to be sent
        private sealed class Outgoing
        {
            /// <summary>
            /// Targets is the list given to Send, kept as given. Id comes from _nextTransfer, so
            /// the first message is 1.
            /// </summary>
            public List<long> Targets;
            public byte[] Packed;
            public int Id;
        }
        // The parts of one message received so far
        private sealed class Incoming
        {
            /// <summary>
            /// Parts is indexed by part number. Have counts filled slots, so a repeated part is not
            /// counted twice. At is the time the last part arrived, which Prune uses.
            /// </summary>
            public byte[][] Parts;
            public int Have;
            public float At;
        }

        /// <summary>
        /// First in, first out: Pump always takes from the front.
        /// </summary>
        private static readonly LinkedList<Outgoing> Queue = new LinkedList<Outgoing>();

        /// <summary>
        /// Keyed by "sender:id", so the same transfer number from two senders never mixes.
        /// </summary>
        private static readonly Dictionary<string, Incoming> Assembling = new Dictionary<string, Incoming>();

        // Roughly the most bytes sent per pump, the rest wait their turn rather than crowd the connection.
        private const int SendBudget = 96000;
        private const float SendGap = 0.1f;

        internal static void Send(long target, ZPackage body)
        {
            Send(new List<long> { target }, body);
        }

        /// <summary>
        /// Compresses now and queues for Pump. The part count rounds up: a 100000-byte packed body
        /// needs (100000+47999)/48000 = 3 parts. The 400-part cap allows about 19.2 MB packed.
        /// </summary>
        internal static void Send(List<long> targets, ZPackage body)
        {
            if (targets == null || targets.Count == 0 || body == null)
            {
                return;
            }

            byte[] packed = Utils.Compress(body.GetArray());
            if (packed == null || (packed.Length + PartSize - 1) / PartSize > MaxParts)
            {
                // Too many parts for the other side to accept, so it is left out whole
                // rather than sent in part.
                Plugin.Log.LogWarning("The server map share had a message too big to send, so it was left out. "
                    + "Nothing on anyone's map changes because of it.");
                return;
            }
            Queue.AddLast(new Outgoing { Targets = targets, Packed = packed, Id = ++_nextTransfer });
        }

        /// <summary>
        /// Runs at most once per SendGap. The budget is only checked between messages, so a message
        /// that is started is sent whole, all parts to all targets, even past the budget.
        /// </summary>
        private static void Pump()
        {
            if (Queue.Count == 0 || Time.unscaledTime < _sendAt || ZRoutedRpc.instance == null)
            {
                return;
            }
            _sendAt = Time.unscaledTime + SendGap;

            int budget = SendBudget;
            while (Queue.Count > 0 && budget > 0)
            {
                Outgoing item = Queue.First.Value;
                Queue.RemoveFirst();

                // Math.Max keeps an empty packed array as one empty part, so even that message
                // reaches OnPart.
                int total = Math.Max(1, (item.Packed.Length + PartSize - 1) / PartSize);
                for (int part = 0; part < total; part++)
                {
                    int offset = part * PartSize;
                    int len = Math.Min(PartSize, item.Packed.Length - offset);
                    // Math.Max guards the last part's length, which is the remainder, e.g. 100000
                    // - 96000 = 4000 bytes for part 2 of 3.
                    byte[] chunk = new byte[Math.Max(0, len)];
                    if (len > 0)
                    {
                        Buffer.BlockCopy(item.Packed, offset, chunk, 0, len);
                    }

                    foreach (long target in item.Targets)
                    {
                        ZPackage pkg = new ZPackage();
                        // The field order here must match the reads in OnPart: protocol, id, part
                        // index, part count, bytes.
                        pkg.Write(Proto);
                        pkg.Write(item.Id);
                        pkg.Write(part);
                        pkg.Write(total);
                        pkg.Write(chunk);
                        ZRoutedRpc.instance.InvokeRoutedRPC(target, PartRpc, new object[] { pkg });
                        // Each target's copy is charged its bytes plus 20 for the header. One full
                        // 48000-byte part sent to two targets costs 96040 and uses up the whole
                        // budget.
                        budget -= chunk.Length + 20;
                    }
                }
            }
        }

        /// <summary>
        /// Checks each part before storing it. A single-part message skips the assembly table and
        /// goes straight to Deliver.
        /// </summary>
        private static void OnPart(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || pkg.ReadInt() != Proto)
                {
                    return;
                }
                int id = pkg.ReadInt();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                byte[] chunk = pkg.ReadByteArray();

                // Rejects counts outside 1..MaxParts, an index outside the count, or a part longer
                // than PartSize. These are the same limits Send and Pump keep.
                if (count < 1 || count > MaxParts || index < 0 || index >= count || chunk == null || chunk.Length > PartSize)
                {
                    return;
                }

                if (count == 1)
                {
                    Deliver(sender, chunk);
                    return;
                }

                string key = sender + ":" + id;
                Incoming inc;
                if (!Assembling.TryGetValue(key, out inc))
                {
                    // At most 256 messages are held half-built at once. While full, each part of a
                    // new message is refused, so that message never completes.
                    if (Assembling.Count >= 256)
                    {
                        return;
                    }
                    inc = new Incoming { Parts = new byte[count][] };
                    Assembling[key] = inc;
                }
                // A part that claims a different part count than earlier parts with the same key
                // throws away the whole partial message.
                if (inc.Parts.Length != count)
                {
                    Assembling.Remove(key);
                    return;
                }

                inc.At = Time.unscaledTime;
                // A repeated part keeps the copy that came first.
                if (inc.Parts[index] == null)
                {
                    inc.Parts[index] = chunk;
                    inc.Have++;
                }
                if (inc.Have < count)
                {
                    return;
                }
                // Removed before joining. A late repeat of one of its parts would open a new entry
                // that never completes, and Prune drops it after 60s.
                Assembling.Remove(key);

                // The parts are joined in index order, so the order of arrival does not matter.
                int total = 0;
                foreach (byte[] p in inc.Parts)
                {
                    total += p.Length;
                }
                byte[] packed = new byte[total];
                int at = 0;
                foreach (byte[] p in inc.Parts)
                {
                    Buffer.BlockCopy(p, 0, packed, at, p.Length);
                    at += p.Length;
                }
                Deliver(sender, packed);
            }
            catch (Exception e)
            {
                // Left out rather than letting a broken packet throw out of the handler.
                Plugin.Log.LogWarning("The server map share could not read a message, so it was left out. "
                    + "Nothing on anyone's map changes because of it. " + e.Message);
            }
        }

        // Messages that never completed are dropped after a minute, so memory is only held
        // for messages that are still arriving.

        private static readonly List<string> Stale = new List<string>();

        /// <summary>
        /// Runs at most every 10 seconds and drops entries whose last part is over 60 seconds old.
        /// Keys are gathered in Stale first, because a Dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static void Prune()
        {
            if (Assembling.Count == 0 || Time.unscaledTime < _pruneAt)
            {
                return;
            }
            _pruneAt = Time.unscaledTime + 10f;

            Stale.Clear();
            foreach (KeyValuePair<string, Incoming> kv in Assembling)
            {
                if (Time.unscaledTime - kv.Value.At > 60f)
                {
                    Stale.Add(kv.Key);
                }
            }
            foreach (string key in Stale)
            {
                Assembling.Remove(key);
            }
        }


        // Message Routing

        private static void Deliver(long sender, byte[] packed)
        {
            // A null result means the bytes did not decompress, and the message is dropped. The
            // first int of the body is always its kind.
            byte[] raw = Utils.Decompress(packed);
            if (raw == null)
            {
                return;
            }
            ZPackage body = new ZPackage(raw);
            int kind = body.ReadInt();

            // Up to the server, or down to a client, but only when it came from the server.
            if (kind < KindFull)
            {
                // Upward kinds are only acted on by the server. Any other peer ignores them.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    MapShareStore.Handle(sender, kind, body);
                }
            }
            else if (FromServer(sender))
            {
                ClientHandle(kind, body);
            }
        }

        /// <summary>
        /// A dedicated server has no client side, so it never accepts downward kinds. On a host,
        /// its own messages arrive under its own UID.
        /// </summary>
        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                return false;
            }
            if (ZNet.instance.IsServer())
            {
                return sender == ZNet.GetUID();
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        // Looks up the UID of the players connection to the server.
        private static long ServerUid()
        {
            // Returns 0 when there is no server peer or it is not ready yet. Callers take 0 to
            // mean "wait".
            if (ZNet.instance == null)
            {
                return 0;
            }
            if (ZNet.instance.IsServer())
            {
                return ZNet.GetUID();
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.IsReady() ? server.m_uid : 0;
        }

        // Shared Utilities

        internal static int WordCount(int size)
        {
            // Words needed for a size by size cell grid, rounded up. The long keeps size*size from
            // overflowing an int. For example, 2048 gives 4194304 cells, which is 131072 words.
            return (int)(((long)size * size + 31L) / 32L);
        }

        // The bits of a bit array as 32 bit words, reusing the given buffer when it fits.
        private static int[] Words(BitArray bits, int[] reuse)
        {
            // BitArray.CopyTo into an int[] places bit i at bit i%32 of word i/32. ApplyWords
            // relies on this layout when it computes i = w*32 + b. The buffer is reused only when
            // its length matches exactly.
            int count = (bits.Length + 31) / 32;
            int[] words = reuse != null && reuse.Length == count ? reuse : new int[count];
            bits.CopyTo(words, 0);
            return words;
        }

        internal static void WriteWords(ZPackage pkg, int[] words)
        {
            // Buffer.BlockCopy copies the ints' bytes in memory order, and ReadWords copies them
            // back the same way.
            byte[] raw = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, raw, 0, raw.Length);
            pkg.Write(raw);
        }

        internal static int[] ReadWords(ZPackage pkg)
        {
            byte[] raw = pkg.ReadByteArray();
            // A byte count that is not a multiple of 4 cannot be whole words, so it is refused
            // with null.
            if (raw == null || raw.Length % 4 != 0)
            {
                return null;
            }
            int[] words = new int[raw.Length / 4];
            Buffer.BlockCopy(raw, 0, words, 0, raw.Length);
            return words;
        }

        /// <summary>
        /// Writes the count, then an (index, value) pair for each index. Each index must be valid
        /// in words.
        /// </summary>
        internal static void WriteSparse(ZPackage pkg, List<int> indices, int[] words)
        {
            pkg.Write(indices.Count);
            foreach (int i in indices)
            {
                pkg.Write(i);
                pkg.Write(words[i]);
            }
        }

        /// <summary>
        /// The count cannot exceed need, which is one entry per word. On the first index out of
        /// range it returns false with the lists partly filled, and the caller then drops them.
        /// </summary>
        internal static bool ReadSparse(ZPackage pkg, int need, List<int> indices, List<int> values)
        {
            int count = pkg.ReadInt();
            if (count < 0 || count > need)
            {
                return false;
            }
            for (int n = 0; n < count; n++)
            {
                int i = pkg.ReadInt();
                int value = pkg.ReadInt();
                if (i < 0 || i >= need)
                {
                    return false;
                }
                indices.Add(i);
                values.Add(value);
            }
            return true;
        }

        /// <summary>
        /// Null or empty gives "". Longer text is cut to its first max chars.
        /// </summary>
        internal static string Clip(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// The field order and types must match ReadMarks exactly, or every later field is misread.
        /// </summary>
        internal static void WriteMarks(ZPackage pkg, List<Mark> marks)
        {
            pkg.Write(marks.Count);
            foreach (Mark mark in marks)
            {
                pkg.Write(mark.Owner);
                pkg.Write(mark.OwnerName ?? "");
                pkg.Write(mark.Name ?? "");
                pkg.Write(mark.Pos);
                pkg.Write(mark.Type);
                pkg.Write(mark.Checked);
                pkg.Write(mark.Author ?? "");
            }
        }

        // Bounded in count, names are clipped and marks at positions that are not finite are left out.
        internal static List<Mark> ReadMarks(ZPackage pkg, int most)
        {
            // Returns null on a negative count or one over most. The list may end up shorter than
            // the count, because marks whose x or z is NaN or infinite are skipped. Height is not
            // checked.
            int count = pkg.ReadInt();
            if (count < 0 || count > most)
            {
                return null;
            }
            List<Mark> marks = new List<Mark>(count);
            for (int n = 0; n < count; n++)
            {
                Mark mark = new Mark();
                mark.Owner = pkg.ReadLong();
                mark.OwnerName = Clip(pkg.ReadString(), MaxNameLength);
                mark.Name = Clip(pkg.ReadString(), MaxNameLength);
                mark.Pos = pkg.ReadVector3();
                mark.Type = pkg.ReadInt();
                mark.Checked = pkg.ReadBool();
                mark.Author = Clip(pkg.ReadString(), MaxNameLength);

                if (!float.IsNaN(mark.Pos.x) && !float.IsNaN(mark.Pos.z)
                    && !float.IsInfinity(mark.Pos.x) && !float.IsInfinity(mark.Pos.z))
                {
                    marks.Add(mark);
                }
            }
            return marks;
        }

        // What decides a mark and a pin are the same: the same owner, the same kind of pin,
        // and closer than PinReach on the ground.
        internal const float PinReach = 1f;
        internal const int MaxNameLength = 64;
        /// <summary>
        /// Height is ignored. For example, two pins of the same owner and type 0.5 apart on XZ
        /// count as the same, even if they are far apart vertically.
        /// </summary>
        internal static bool Same(Mark mark, long owner, Vector3 pos, int type)
        {
            return mark.Owner == owner && mark.Type == type && Utils.DistanceXZ(mark.Pos, pos) < PinReach;
        }

        // Client state

        private static bool _helloSent;
        /// <summary>
        /// Time of the last hello, and how many hellos have been sent since the last ResetClient.
        /// </summary>
        private static float _helloAt;
        private static int _tries;
        private static int[] _sent;                 // What the server is already known to have
        private static int[] _now;                  // What the map holds now, reused every sync
        private static float _syncAt;
        private static bool _joined;
        /// <summary>
        /// -1 means a player and map have not been seen yet this session.
        /// </summary>
        private static float _seenAt = -1f;
        /// <summary>
        /// Maps Key(pos, type) of each own pin the server has been told about to the Checked value
        /// last sent.
        /// </summary>
        private static readonly Dictionary<string, bool> OwnSent = new Dictionary<string, bool>();
        /// <summary>
        /// Own pins removed by hand that are waiting to be sent up as removals.
        /// </summary>
        private static readonly List<Mark> OutUnpins = new List<Mark>();

        /// <summary>
        /// Rounds x and z to whole units. A type-3 pin at x 10.4, z -3.6 gives "10:-4:3", so two
        /// pins of one type that round to the same spot share a key.
        /// </summary>
        private static string Key(Vector3 pos, int type)
        {
            return Mathf.RoundToInt(pos.x) + ":" + Mathf.RoundToInt(pos.z) + ":" + type;
        }

        /// <summary>
        /// Read private Minimap fields by name. Each one is checked for null before use, and a null
        /// one keeps its step off.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOf =
            SafeAccess.FieldRef<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> OthersOf =
            SafeAccess.FieldRef<Minimap, BitArray>("m_exploredOthers");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogOf =
            SafeAccess.FieldRef<Minimap, Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsOf =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Client flow: leave if sharing was turned off, wait for a map, a player and a ready
        /// server, then hello until joined. After joining, apply any pending data and send changes
        /// every SyncEvery seconds.
        /// </summary>
        private static void ClientTick()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            if (!On || OptedOut)
            {
                if (_helloSent)
                {
                    // Tell the server we have left the share, then forget what was sent.
                    long owned = ServerUid();
                    if (owned != 0)
                    {
                        ZPackage bye = new ZPackage();
                        bye.Write(KindLeave);
                        Send(owned, bye);
                    }
                    ResetClient();
                }
                return;
            }

            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (map == null || player == null || ExploredOf == null || OthersOf == null
                || PinsOf == null || ExploredOf(map) == null)
            {
                return;
            }

            // The delay before the first hello starts once there is a player and a map to talk about.
            if (_seenAt < 0f)
            {
                // Uses Time.time, which is scaled, unlike Pump and Prune, which use unscaled time.
                _seenAt = Time.time;
            }

            long uid = ServerUid();
            if (uid == 0)
            {
                return;
            }

            if (!_joined)
            {
                if (Time.time - _seenAt < FirstHelloDelay)
                {
                    return;
                }
                // && binds tighter than ||. So the first hello always goes, and later ones need
                // both the retry gap and fewer than HelloTries tries.
                if (!_helloSent || Time.time - _helloAt > HelloRetry && _tries < HelloTries)
                {
                    SendHello(map, player, uid);
                }
                return;
            }

            // Data that was held back by the table gate or a carried map is applied here without a
            // message once neither holds.
            if (HasPending() && !MapAtTable.Gated && !CarriedMap.Showing)
            {
                Flush(map, player, false);
            }

            if (Time.time >= _syncAt)
            {
                _syncAt = Time.time + SyncEvery;
                SendChanges(map, player, uid);
            }
        }

        /// <summary>
        /// The body is Proto, whose value 1 equals KindHello, so Deliver routes it as a hello.
        /// After that come the texture size, every explored word and the own marks.
        /// </summary>
        private static void SendHello(Minimap map, Player player, long server)
        {
            _helloSent = true;
            _helloAt = Time.time;
            _tries++;

            // A fresh array, not _now, so _sent never shares a buffer with the array SendChanges
            // overwrites.
            int[] words = Words(ExploredOf(map), null);

            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(map.m_textureSize);
            WriteWords(pkg, words);

            // With markers off, an empty list is still written, so the layout of the message is
            // the same either way.
            List<Mark> pins = MarkersOn ? OwnMarks(map, player) : new List<Mark>();
            WriteMarks(pkg, pins);
            Send(server, pkg);

            // From here on only changes against this are sent.
            _sent = words;
            OwnSent.Clear();
            foreach (Mark mark in pins)
            {
                OwnSent[Key(mark.Pos, mark.Type)] = mark.Checked;
            }
        }
        /// <summary>
        /// Collects this player's saved pins, skipping null pins, unsaved pins, death pins, pins
        /// owned by others and automatic pins. Returns none while a carried map is showing.
        /// </summary>
        private static List<Mark> OwnMarks(Minimap map, Player player)
        {
            List<Mark> marks = new List<Mark>();
            List<Minimap.PinData> pins = PinsOf(map);
            if (pins == null || CarriedMap.Showing)
            {
                return marks;
            }
            long me = player.GetPlayerID();
            string name = Clip(player.GetPlayerName(), MaxNameLength);
            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null || !pin.m_save || pin.m_type == Minimap.PinType.Death)
                {
                    continue;
                }
                // Owner 0 counts as this player's. The mark is sent with Owner set to this
                // player's ID.
                if (pin.m_ownerID != 0 && pin.m_ownerID != me)
                {
                    continue;
                }
                // Automatic pins are not shared as this player's own.
                if (AutoPins.Owns(pin))
                {
                    continue;
                }
                marks.Add(new Mark
                {
                    Owner = me,
                    OwnerName = name,
                    Name = Clip(pin.m_name, MaxNameLength),
                    Pos = pin.m_pos,
                    Type = (int)pin.m_type,
                    Checked = pin.m_checked,
                    Author = pin.m_author.IsValid ? pin.m_author.ToString() : ""
                });
            }
            return marks;
        }
        /// <summary>
        /// Sends the changed explored words, then changed own pins, then pending removals, each as
        /// its own message.
        /// </summary>
        private static void SendChanges(Minimap map, Player player, long server)
        {
            // They are carrying another map on the screen, so what these calls see belongs to that
            // map, not to yours. Skipped until it is shut again.
            if (CarriedMap.Showing)
            {
                return;
            }

            _now = Words(ExploredOf(map), _now);

            // On the first sync, or when the map size changed, this only sets a baseline and sends
            // nothing this round.
            if (_sent == null || _sent.Length != _now.Length)
            {
                _sent = (int[])_now.Clone();
            }
            else
            {
                List<int> changed = new List<int>();
                // Whole words are compared. If one new bit appears in word 5, only index 5 and its
                // full current value are sent.
                for (int w = 0; w < _now.Length; w++)
                {
                    if (_now[w] != _sent[w])
                    {
                        changed.Add(w);
                    }
                }
                if (changed.Count > 0)
                {
                    // Swapped rather than copies, so the buffer last sent is reused instead of replaced.
                    ZPackage pkg = new ZPackage();
                    pkg.Write(KindUpExplore);
                    pkg.Write(map.m_textureSize);
                    WriteSparse(pkg, changed, _now);
                    Send(server, pkg);

                    // After the swap, _now holds the older buffer, which Words overwrites on the
                    // next sync because the lengths match.
                    int[] keep = _sent;
                    _sent = _now;
                    _now = keep;
                }
            }

            if (!MarkersOn)
            {
                return;
            }

            // A pin is resent when its key is new or its Checked value changed. A change of name
            // alone does not change the key, so it is not resent.
            List<Mark> moved = new List<Mark>();
            foreach (Mark mark in OwnMarks(map, player))
            {
                string key = Key(mark.Pos, mark.Type);
                bool was;
                if (!OwnSent.TryGetValue(key, out was) || was != mark.Checked)
                {
                    moved.Add(mark);
                    OwnSent[key] = mark.Checked;
                }
            }
            if (moved.Count > 0)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(KindUpPins);
                WriteMarks(pkg, moved);
                Send(server, pkg);
            }
            // Removals are queued after pin updates and cleared once queued.
            if (OutUnpins.Count > 0)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(KindUpUnpin);
                WriteMarks(pkg, OutUnpins);
                Send(server, pkg);
                OutUnpins.Clear();
            }
        }
        /// <summary>
        /// Reads a downward message into the pending lists, then applies it unless the table gate
        /// or a carried map holds it back. Does nothing while sharing is off or opted out.
        /// </summary>
        private static void ClientHandle(int kind, ZPackage body)
        {
            if (!On || OptedOut)
            {
                return;
            }

            Minimap map = Minimap.instance;
            if (map == null || ExploredOf == null || ExploredOf(map) == null)
            {
                return;
            }

            // Word count of this client's own explored array. Every incoming word set must match
            // it.
            int need = (ExploredOf(map).Length + 31) / 32;

            switch (kind)
            {
                case KindFull:
                {
                    // All parts of the body are read before the size check. _joined is set even on
                    // a mismatch, so the hello retries stop either way.
                    int size = body.ReadInt();
                    int[] words = ReadWords(body);
                    List<Mark> marks = ReadMarks(body, 100000);
                    List<Mark> gone = ReadMarks(body, 100000);
                    if (size != map.m_textureSize || words == null || words.Length != need)
                    {
                        // Refuse it rather than clip it, a clipped map would be taken as the truth.
                        Plugin.Log.LogWarning("The server's shared map is a different size from yours, so it was left off your map. Your own map is untouched.");
                        _joined = true;
                        return;
                    }
                    _joined = true;
                    // Removals are queued before pins. Flush uses the same order: removals first,
                    // then additions.
                    PendWords(words, need);
                    if (gone != null)
                    {
                        PendingUnpins.AddRange(gone);
                    }
                    if (marks != null)
                    {
                        PendingPins.AddRange(marks);
                    }
                    break;
                }

                case KindDownExplore:
                {
                    if (body.ReadInt() != map.m_textureSize)
                    {
                        return;
                    }
                    List<int> at = new List<int>();
                    List<int> values = new List<int>();
                    if (!ReadSparse(body, need, at, values))
                    {
                        return;
                    }
                    // Down exploration is ORed into pending words, starting from an all-clear
                    // array when nothing is pending.
                    if (_pendingWords == null || _pendingWords.Length != need)
                    {
                        _pendingWords = new int[need];
                    }
                    for (int n = 0; n < at.Count; n++)
                    {
                        _pendingWords[at[n]] |= values[n];
                    }
                    break;
                }

                case KindDownPins:
                {
                    List<Mark> marks = ReadMarks(body, 100000);
                    if (marks != null)
                    {
                        PendingPins.AddRange(marks);
                    }
                    break;
                }

                case KindDownUnpin:
                {
                    List<Mark> gone = ReadMarks(body, 100000);
                    if (gone != null)
                    {
                        PendingUnpins.AddRange(gone);
                    }
                    break;
                }

                default:
                    return;
            }

            Player player = Player.m_localPlayer;
            if (!HasPending() || player == null)
            {
                return;
            }

            // While gated, the waiting message is shown once, until the next Flush clears
            // _toldWaiting.
            if (MapAtTable.Gated)
            {
                if (!_toldWaiting)
                {
                    _toldWaiting = true;
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("mapshare_waiting"));
                }
            }
            else if (!CarriedMap.Showing)
            {
                // Only a full map from the server asks for a message when it lands.
                Flush(map, player, kind == KindFull);
            }
        }

        // Waiting data

        private static int[] _pendingWords;
        private static bool _toldWaiting;
        /// <summary>
        /// The first array received becomes the pending array itself. Later ones are ORed into it.
        /// </summary>
        private static void PendWords(int[] words, int need)
        {
            if (_pendingWords == null || _pendingWords.Length != need)
            {
                _pendingWords = words;
                return;
            }
            for (int w = 0; w < need; w++)
            {
                _pendingWords[w] |= words[w];
            }
        }

        private static bool HasPending()
        {
            return _pendingWords != null || PendingPins.Count > 0 || PendingUnpins.Count > 0;
        }


        private static readonly List<Mark> PendingPins = new List<Mark>();
        private static readonly List<Mark> PendingUnpins = new List<Mark>();

       
        /// <summary>
        /// Only the local player's own table use applies data. Any other user is ignored.
        /// </summary>
        internal static void ReadAtTable(Humanoid user)
        {
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (user == null || player == null || user != player || map == null)
            {
                return;
            }
            if (!On || OptedOut || !HasPending() || CarriedMap.Showing)
            {
                return;
            }
            // The local player is at the table, so what is waiting is put on their map now.
            Flush(map, player, true);
        }


        /// <summary>
        /// Applies pending words, then removals by other owners, then new pins. Each list is
        /// cleared after use. PinRemoved returns early while _applying is set, so removals made
        /// here are not taken as the player's own.
        /// </summary>
        private static void Flush(Minimap map, Player player, bool tell)
        {
            int uncovered = 0;
            int landed = 0;
            _applying = true;
            try
            {
                if (_pendingWords != null)
                {
                    uncovered = ApplyWords(map, _pendingWords);
                }
                _pendingWords = null;

                long me = player.GetPlayerID();
                foreach (Mark gone in PendingUnpins)
                {
                    // Removals of this player's own pins are never applied here, only those owned
                    // by others.
                    if (gone.Owner != me)
                    {
                        RemoveMatching(map, gone);
                    }
                }
                PendingUnpins.Clear();

                foreach (Mark pin in PendingPins)
                {
                    if (AddMark(map, player, me, pin))
                    {
                        landed++;
                    }
                }
                PendingPins.Clear();
            }
            finally
            {
                _applying = false;
                _toldWaiting = false;
            }

            // Told only when asked to and when something actually changed on the map.
            if (tell && (uncovered > 0 || landed > 0))
            {
                // The count wins over the area message. If any pin landed, the pin message is
                // shown, even if area was also uncovered.
                player.Message(MessageHud.MessageType.TopLeft, landed > 0
                    ? Loc.T("mapshare_landed_pins", landed)
                    : Loc.T("mapshare_landed"));
            }
        }

        /// <summary>
        /// Returns how many new cells were marked in the others layer and cleared in the fog. It
        /// returns 0 without changes when any array is missing or the sizes disagree.
        /// </summary>
        private static int ApplyWords(Minimap map, int[] words)
        {
            BitArray explored = ExploredOf(map);
            BitArray others = OthersOf(map);
            Texture2D fog = FogOf != null ? FogOf(map) : null;
            if (explored == null || others == null || fog == null || explored.Length != others.Length)
            {
                return 0;
            }
            int len = (explored.Length + 31) / 32;
            if (words.Length != len)
            {
                return 0;
            }

            // Only what is genuinely new. A word is masked against your own map and what others
            // already showed you, so only bits neither of them has are applied.
            int[] mine = Words(explored, null);
            int[] seen = Words(others, null);
            int uncovered = 0;
            for (int w = 0; w < len; w++)
            {
                // Example: incoming 1110, own 0010 and others' 0100 in binary leave 1000, so one
                // new cell. The pending array is overwritten with these fresh bits.
                int fresh = words[w] & ~(mine[w] | seen[w]);
                words[w] = fresh;
                while (fresh != 0)
                {
                    // Clears the lowest set bit on each pass, so the loop counts the set bits.
                    fresh &= fresh - 1;
                    uncovered++;
                }
            }
            if (uncovered == 0)
            {
                return 0;
            }

            int size = map.m_textureSize;
            int cells = explored.Length;
            // The fog must have exactly one pixel per cell, or nothing is drawn.
            if (fog.width * fog.height != cells)
            {
                return 0;
            }

            // For a large update the texture is read once and written once at the end,
            // instead of a call to read and another to write for every new pixel.
            const int BulkPixels = 40000;
            // At 40000 or more new cells, the whole pixel array is read and written once. Below
            // that, single pixels are used.
            Color[] pixels = uncovered >= BulkPixels ? fog.GetPixels() : null;

            for (int w = 0; w < len; w++)
            {
                int word = words[w];
                if (word == 0)
                {
                    continue;
                }
                for (int b = 0; b < 32; b++)
                {
                    // At b = 31, 1 << b is the sign bit, which the AND test still handles
                    // correctly.
                    if ((word & (1 << b)) == 0)
                    {
                        continue;
                    }
                    int i = w * 32 + b;
                    // The last word can hold padding bits past the final cell. These are skipped.
                    if (i >= cells)
                    {
                        break;
                    }
                    others[i] = true;

                    if (pixels != null)
                    {
                        // Only the green channel is cleared, and the other channels keep their
                        // values.
                        pixels[i].g = 0f;
                    }
                    else
                    {
                        // Rows are size cells wide. With size 2048, i = 4097 gives x 1 and y 2.
                        int x = i % size;
                        int y = i / size;
                        Color p = fog.GetPixel(x, y);
                        p.g = 0f;
                        fog.SetPixel(x, y, p);
                    }
                }
            }

            if (pixels != null)
            {
                fog.SetPixels(pixels);
            }
            // Apply sends the changed pixels to the GPU. Without it, the texture on screen would
            // not change.
            fog.Apply();
            if (map.m_sharedMapHint != null)
            {
                map.m_sharedMapHint.SetActive(true);
            }
            return uncovered;
        }

        //----------------------------------------------
        // Adding Shared Markers
        // A mark is only added where no saved pin already sits. Your own marks come back as
        // yours, others' marks keep their owner.

        private static bool NearAny(List<Minimap.PinData> pins, Vector3 pos)
        {
            // Any saved pin counts, whatever its owner or type.
            foreach (Minimap.PinData seen in pins)
            {
                if (seen != null && seen.m_save && Utils.DistanceXZ(seen.m_pos, pos) < PinReach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a pin was added. It refuses when a saved pin already sits within
        /// PinReach.
        /// </summary>
        private static bool AddMark(Minimap map, Player player, long me, Mark mark)
        {
            List<Minimap.PinData> pins = PinsOf(map);
            if (pins == null || NearAny(pins, mark.Pos))
            {
                return false;
            }

            Splatform.PlatformUserID author = Splatform.PlatformUserID.None;
            if (!string.IsNullOrEmpty(mark.Author))
            {
                Splatform.PlatformUserID.TryParse(mark.Author, out author);
            }

            if (mark.Owner == me)
            {
                // A pin of ours that was taken off and not yet reported to the server stays off.
                foreach (Mark gone in OutUnpins)
                {
                    if (Same(gone, me, mark.Pos, mark.Type))
                    {
                        return false;
                    }
                }
                // Added with owner 0L, so it shows as the player's own pin again.
                map.AddPin(mark.Pos, (Minimap.PinType)mark.Type, mark.Name, true, mark.Checked, 0L, author);
                // Not sent back, the store already has it and would only have to tidy it out again.
                OwnSent[Key(mark.Pos, mark.Type)] = mark.Checked;
                return true;
            }

            // Others' marks only when they are taken at all, and not dismissed by this player.
            if (!MapTablePins.TakeOthers || Dismissed(player, mark.Owner, mark.Pos, mark.Type))
            {
                return false;
            }
            map.AddPin(mark.Pos, (Minimap.PinType)mark.Type, mark.Name, true, mark.Checked, mark.Owner, author);
            return true;
        }

        /// <summary>
        /// Matching pins are collected first and removed afterward, because removing from the list
        /// during the foreach would break the enumeration.
        /// </summary>
        private static void RemoveMatching(Minimap map, Mark tomb)
        {
            List<Minimap.PinData> pins = PinsOf(map);
            if (pins == null)
            {
                return;
            }
            List<Minimap.PinData> gone = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in pins)
            {
                if (pin != null && pin.m_save && pin.m_ownerID == tomb.Owner
                    && (int)pin.m_type == tomb.Type && Utils.DistanceXZ(pin.m_pos, tomb.Pos) < PinReach)
                {
                    gone.Add(pin);
                }
            }
            foreach (Minimap.PinData pin in gone)
            {
                map.RemovePin(pin);
            }
        }

        /// <summary>
        /// Owner 42 with the type-3 pin at x 10.4, z -3.6 gives "42:10:-4:3".
        /// </summary>
        private static string DismissKey(long owner, Vector3 pos, int type)
        {
            return owner.ToString() + ":" + Key(pos, type);
        }

        /// <summary>
        /// Kept in the player's custom data as one semicolon-joined string, holding at most
        /// MaxDismissed keys.
        /// </summary>
        private const string DismissedKey = "CysaRa_MapShareDismissed";
        private const int MaxDismissed = 400;

        private static bool Dismissed(Player player, long owner, Vector3 pos, int type)
        {
            string stored;
            if (player == null || !player.m_customData.TryGetValue(DismissedKey, out stored) || string.IsNullOrEmpty(stored))
            {
                return false;
            }
            string key = DismissKey(owner, pos, type);
            string[] keys = stored.Split(new char[] { ';' });
            foreach (string saved in keys)
            {
                if (saved == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips keys already stored. When over the limit, the oldest keys at the front are dropped
        /// first.
        /// </summary>
        private static void Dismiss(Player player, Minimap.PinData pin)
        {
            string key = DismissKey(pin.m_ownerID, pin.m_pos, (int)pin.m_type);
            List<string> keys = new List<string>();
            string stored;
            if (player.m_customData.TryGetValue(DismissedKey, out stored) && !string.IsNullOrEmpty(stored))
            {
                keys.AddRange(stored.Split(new char[] { ';' }));
            }
            if (keys.Contains(key))
            {
                return;
            }
            keys.Add(key);
            while (keys.Count > MaxDismissed)
            {
                keys.RemoveAt(0);
            }
            player.m_customData[DismissedKey] = string.Join(";", keys);
        }

        // A pin the player took off the map by hand. Their own is reported to the server so it
        // goes for everyone, someone else's is only dismissed for this player.
        internal static void PinRemoved(Minimap.PinData pin)
        {
            // Ignores removals made by this code, removals during table use, unsaved, death or
            // automatic pins, and anything done while a carried map shows.
            if (_applying || _tableDepth > 0 || pin == null || !pin.m_save || pin.m_type == Minimap.PinType.Death
                || CarriedMap.Showing || AutoPins.Owns(pin))
            {
                return;
            }

            // Nothing is reported before a hello has gone out.
            if (!MarkersOn || OptedOut || !_helloSent)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            long me = player.GetPlayerID();
            if (pin.m_ownerID == 0 || pin.m_ownerID == me)
            {
                // Their own pin. The server's copy is taken off with it, every other client as well.
                OutUnpins.Add(new Mark
                {
                    Owner = me,
                    Pos = pin.m_pos,
                    Type = (int)pin.m_type
                });
                // Forgetting the key means a pin placed again at the same spot is sent as new.
                OwnSent.Remove(Key(pin.m_pos, (int)pin.m_type));
                return;
            }

            Dismiss(player, pin);
        }

        //----------------------------------------------
        // Map table pin protection
        // Before the table is used, the pins of other players are noted, and afterwards any
        // of them that went missing are put back. Pins removed while at the table are not
        // reported as removed by the player.
        internal static List<Minimap.PinData> BeforeTable()
        {
            // The depth is raised even when returning null, so every call must be paired with
            // TableFinished.
            _tableDepth++;

            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (!MarkersOn || OptedOut || !_joined || map == null || player == null || PinsOf == null || PinsOf(map) == null)
            {
                return null;
            }
            long me = player.GetPlayerID();
            List<Minimap.PinData> others = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in PinsOf(map))
            {
                if (pin != null && pin.m_save && pin.m_ownerID != 0 && pin.m_ownerID != me)
                {
                    others.Add(pin);
                }
            }
            return others;
        }
        /// <summary>
        /// Nesting count of table use. PinRemoved ignores removals while it is above zero.
        /// </summary>
        private static int _tableDepth;
        internal static void TableFinished()
        {
            // Clamped so an extra call cannot push it below zero.
            _tableDepth = Math.Max(0, _tableDepth - 1);
        }


        /// <summary>
        /// A noted pin is put back only if that object is gone from the map and no saved pin sits
        /// within PinReach. It keeps its owner, name, checked state and author.
        /// </summary>
        internal static void AfterTable(List<Minimap.PinData> kept)
        {
            Minimap map = Minimap.instance;
            if (kept == null || kept.Count == 0 || map == null || PinsOf == null)
            {
                return;
            }
            List<Minimap.PinData> now = PinsOf(map);
            if (now == null)
            {
                return;
            }
            // A set for fast lookup of the same pin objects by reference.
            HashSet<Minimap.PinData> kept_pins = new HashSet<Minimap.PinData>(now);

            _applying = true;
            try
            {
                foreach (Minimap.PinData pin in kept)
                {
                    if (!kept_pins.Contains(pin) && !NearAny(now, pin.m_pos))
                    {
                        map.AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, pin.m_author);
                    }
                }
            }
            finally
            {
                _applying = false;
            }
        }
    }
}
