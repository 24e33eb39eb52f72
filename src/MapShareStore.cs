using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    // The server's map of everywhere its people have been, and the markers they have set,
    // kept in a file of its own and put back when the world loads the next time.
    internal static class MapShareStore
    {
        /// <summary>
        /// Read first when loading; a file that does not start with it is refused.
        /// </summary>
        private const int FileMagic = 0x4D50534D;     // MPSM
        /// <summary>
        /// Loading refuses a version below 1 or above this one.
        /// </summary>
        private const int FileVersion = 1;
        /// <summary>
        /// A map size below MinSize or above MaxSize is refused, both from a message and from the
        /// file.
        /// </summary>
        private const int MinSize = 64;
        private const int MaxSize = 8192;
        /// <summary>
        /// A cap on all markers kept. Markers past it are not added, though ones already kept can
        /// still be changed.
        /// </summary>
        private const int MaxPins = 30000;
        /// <summary>
        /// Counted by owner in Upsert, so one player cannot fill the whole store.
        /// </summary>
        private const int MaxPinsPerOwner = 3000;
        /// <summary>
        /// When there are more than this, TrimTombs drops the oldest, from the front of the list.
        /// </summary>
        private const int MaxTombs = 3000;

        // The most markers read from one message.
        private const int MaxPinsPerMessage = 5000;

        // How long the host waits out a run of changes before writing the file.
        private const float SaveAfter = 60f;

        // How long a removed marker is remembered, so that players who join later take it off too.
        private static readonly TimeSpan TombLife = TimeSpan.FromDays(60);

        // The people met so far and the walk they have done, their names where a message has said
        // one.
        private static readonly Dictionary<long, Record> Players = new Dictionary<long, Record>();

        // The markers, in arrival order, and a small grid over them so that looking one up does not
        // mean going through the whole list.
        private static readonly List<MapShare.Mark> Pins = new List<MapShare.Mark>();
        /// <summary>
        /// Keyed by owner, type and rounded x and z; see Cell. It must be kept in step with Pins
        /// through Index and Unindex.
        /// </summary>
        private static readonly Dictionary<string, List<MapShare.Mark>> PinCells = new Dictionary<string, List<MapShare.Mark>>();
        private static readonly List<Tomb> Tombs = new List<Tomb>();

        private sealed class Record
        {
            public long Id;
            public string Name = "";
            public long Seen;
            /// <summary>
            /// Each bit marks one square of the map. The array's length is WordCount(_size).
            /// </summary>
            public int[] Words;                 // the walk, one bit a square; null until they have shared one

            // the exact bytes written to disk, so that saving later packs nothing it has already
            // packed - one compression a change, rather than one a save
            public byte[] Packed;
        }

        private sealed class Tomb
        {
            public long Owner;
            public Vector3 Pos;
            public int Type;
            public long At;
        }

        // The peers that have said hello this session, by uid: the player each one is, the scope
        // last sent to them, and when they last said hello.
        private static readonly Dictionary<long, long> Joined = new Dictionary<long, long>();
        /// <summary>
        /// The scope signature last sent to each peer. Tick sends a peer its full map again when
        /// this no longer matches.
        /// </summary>
        private static readonly Dictionary<long, string> Scopes = new Dictionary<long, string>();
        private static readonly Dictionary<long, float> HelloAt = new Dictionary<long, float>();

        // The one world's store, where it lives and whether it needs writing again, and its map
        // size: the first player's map sets it, and one of any other size is refused.
        private static string _path;
        /// <summary>
        /// Zero means no size has been set yet; the first usable map sets it.
        /// </summary>
        private static int _size;
        private static bool _dirty;
        /// <summary>
        /// The unscaled time at which a pending change is written; it is set once, by the first
        /// change of a run.
        /// </summary>
        private static float _saveAt;
        private static bool _sizeWarned;

        // How often the host looks for peers that have gone, and whether what each one may see
        // has changed since it was last sent.
        private const float ScopeEvery = 30f;
        private const float PeersEvery = 5f;
        private const float HelloGap = 10f;
        private static float _scopeAt, _peersAt;

        // Whether a file is being put out in the background, and what went wrong if it did not go.
        private static int _writing;
        /// <summary>
        /// Set on a pool thread and read on the main one, which is why it is volatile.
        /// </summary>
        private static volatile string _writeTrouble;
        #region State

        internal static void Reset()
        {
            // Saved before it is cleared, so what changed since the last save still reaches the
            // file.
            Save();
            Players.Clear();
            Pins.Clear();
            PinCells.Clear();
            Tombs.Clear();
            Joined.Clear();
            Scopes.Clear();
            HelloAt.Clear();
            _path = null;
            _size = 0;
            _dirty = false;
            _sizeWarned = false;
        }

        /// <summary>
        /// Called regularly. It saves when due, drops peers that have gone, and sends a peer
        /// everything again when what it may see has changed.
        /// </summary>
        internal static void Tick()
        {
            if (!MapShare.On)
            {
                // With sharing off, no peers are kept, but a pending change is still written
                // straight away.
                if (Joined.Count > 0) { Joined.Clear(); Scopes.Clear(); }
                if (_dirty) Save();
                return;
            }
            // Save(true) does the writing on a pool thread, so the frame is not held up by the
            // disk.
            if (_dirty && Time.unscaledTime >= _saveAt) Save(true);
            if (Joined.Count == 0) return;

            if (Time.unscaledTime >= _peersAt)
            {
                _peersAt = Time.unscaledTime + PeersEvery;
                var gone = new List<long>();
                foreach (var uid in Joined.Keys)
                    if (uid != ZNet.GetUID() && ZNet.instance.GetPeer(uid) == null) gone.Add(uid);
                foreach (var uid in gone) { Joined.Remove(uid); Scopes.Remove(uid); HelloAt.Remove(uid); }
            }
            if (Time.unscaledTime >= _scopeAt)
            {
                _scopeAt = Time.unscaledTime + ScopeEvery;
                foreach (var kv in new List<KeyValuePair<long, long>>(Joined))
                {
                    string last;
                    // A peer with no signature yet, or with one that differs, gets everything
                    // again.
                    if (!Scopes.TryGetValue(kv.Key, out last) || last != Signature(kv.Value))
                        SendFull(kv.Key, kv.Value);
                }
            }
        }

        internal static void Saved()
        {
            if (_dirty) Save();
        }
        #endregion
        #region Messages

        // The messages a peer sends the host.
        internal static void Handle(long uid, int kind, ZPackage body)
        {
            if (!MapShare.On || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            switch (kind)
            {
                // Only a hello adds a peer to Joined. Messages of kinds 2 to 4 from a peer that
                // has not said hello are ignored.
                case 1: OnHello(uid, body); break;
                case 2: OnExplore(uid, body); break;
                case 3: OnPins(uid, body); break;
                case 4: OnUnpin(uid, body); break;
                // A leaving peer is taken out of Joined and Scopes, but not out of HelloAt.
                case 5: Joined.Remove(uid); Scopes.Remove(uid); break;
            }
        }

        // The first map to arrive sets the size kept; one of any other size is left out.
        private static bool Usable(int size)
        {
            // Refused whatever the size kept: for example 32 or 16384.
            if (size < MinSize || size > MaxSize) return false;
            // The first usable map sets the size. With _size 2048, a map of 1024 is then refused.
            if (_size == 0) { _size = size; return true; }
            if (_size != size)
            {
                // The warning is logged only once per world, however many maps are refused.
                if (!_sizeWarned)
                {
                    _sizeWarned = true;
                    Plugin.Log.LogWarning("The server map share got a map of a different size from the one it keeps, so that player's map was left out. Their own map is untouched.");
                }
                return false;
            }
            return true;
        }

        private static Record Get(long id, string name)
        {
            Record record;
            if (!Players.TryGetValue(id, out record))
            {
                // _size has to be set before this runs, or the words array is sized for 0.
                record = new Record { Id = id, Words = new int[MapShare.WordCount(_size)] };
                Players[id] = record;
            }
            // A record loaded without a walk gets an empty one here, so every record that is
            // handed out has Words.
            if (record.Words == null) record.Words = new int[MapShare.WordCount(_size)];
            if (!string.IsNullOrEmpty(name)) record.Name = name;
            // The time last seen is kept in UTC ticks.
            record.Seen = DateTime.UtcNow.Ticks;
            return record;
        }

        private static void Dirty()
        {
            if (_dirty) return;
            _dirty = true;
            _saveAt = Time.unscaledTime + SaveAfter;
        }

        // A player joining: their whole map and markers are merged in, they are sent everything
        // they may see, and what was new is passed on to the others.
        private static void OnHello(long uid, ZPackage body)
        {
            float last;
            // A hello that comes within HelloGap seconds of the last one from the same peer is
            // dropped.
            if (HelloAt.TryGetValue(uid, out last) && Time.unscaledTime - last < HelloGap) return;
            HelloAt[uid] = Time.unscaledTime;

            long player;
            string name;
            if (!Parties.Identify(uid, out player, out name, out _)) return;
            EnsureLoaded();
            // With no world path, nothing can be kept, so the hello is ignored.
            if (_path == null) return;

            int size = body.ReadInt();
            var words = MapShare.ReadWords(body);
            // The words have to match the size the message gives, and that size has to be the one
            // the store keeps.
            if (!Usable(size) || words == null || words.Length != MapShare.WordCount(size)) return;
            var marks = MapShare.ReadMarks(body, MaxPinsPerMessage) ?? new List<MapShare.Mark>();

            var record = Get(player, name);
            var changed = new List<int>();
            for (int i = 0; i < words.Length; i++)
            {
                // Bits are only ever added, never cleared, so merging the same walk twice changes
                // nothing.
                int merged = record.Words[i] | words[i];
                if (merged != record.Words[i]) { record.Words[i] = merged; changed.Add(i); }
            }
            // The cached bytes are out of date once a word changes, so Pack has to compress again.
            if (changed.Count > 0) record.Packed = null;
            // Marked dirty even if nothing changed, because Get has updated Seen.
            Dirty();
            var added = MapShare.MarkersOn ? Upsert(player, name, marks) : new List<MapShare.Mark>();

            // The peer is added before SendFull, so it is already counted as a viewer.
            Joined[uid] = player;
            SendFull(uid, player);
            if (changed.Count > 0)
            {
                var package = new ZPackage();
                package.Write(12);
                package.Write(_size);
                MapShare.WriteSparse(package, changed, record.Words);
                // Only the words that changed are passed on, not the whole walk.
                Forward(uid, player, package);
            }
            if (added.Count > 0)
            {
                var package = new ZPackage();
                package.Write(13);
                MapShare.WriteMarks(package, added);
                Forward(uid, player, package);
            }
        }

        private static void OnExplore(long uid, ZPackage body)
        {
            long player;
            Record record;
            if (!Joined.TryGetValue(uid, out player) || !Players.TryGetValue(player, out record) || record.Words == null) return;
            // An exploration for a map size other than the one kept is ignored.
            if (body.ReadInt() != _size) return;

            var indices = new List<int>();
            var values = new List<int>();
            // A false result means the message was bad, and the whole message is then dropped.
            if (!MapShare.ReadSparse(body, record.Words.Length, indices, values)) return;

            var changed = new List<int>();
            for (int i = 0; i < indices.Count; i++)
            {
                int index = indices[i];
                int merged = record.Words[index] | values[i];
                if (merged != record.Words[index]) { record.Words[index] = merged; changed.Add(index); }
            }
            if (changed.Count == 0) return;
            record.Packed = null;
            record.Seen = DateTime.UtcNow.Ticks;
            Dirty();

            var package = new ZPackage();
            package.Write(12);
            package.Write(_size);
            MapShare.WriteSparse(package, changed, record.Words);
            Forward(uid, player, package);
        }

        private static void OnPins(long uid, ZPackage body)
        {
            long player;
            if (!MapShare.MarkersOn || !Joined.TryGetValue(uid, out player)) return;
            var marks = MapShare.ReadMarks(body, MaxPinsPerMessage);
            if (marks == null) return;

            Record record;
            string name = Players.TryGetValue(player, out record) ? record.Name : "";
            var changed = Upsert(player, name, marks);
            if (changed.Count > 0)
            {
                var package = new ZPackage();
                package.Write(13);
                MapShare.WriteMarks(package, changed);
                Forward(uid, player, package);
            }
        }

        // Markers taken off: each one found is removed and remembered as a tomb, so the others
        // take it off too.
        private static void OnUnpin(long uid, ZPackage body)
        {
            long player;
            if (!MapShare.MarkersOn || !Joined.TryGetValue(uid, out player)) return;
            var marks = MapShare.ReadMarks(body, MaxPinsPerMessage);
            if (marks == null) return;

            var removed = new List<MapShare.Mark>();
            foreach (var mark in marks)
            {
                bool found = false;
                MapShare.Mark pin;
                // Loops until none are left, so duplicates at the same place go too.
                while ((pin = Find(player, mark.Pos, mark.Type)) != null)
                {
                    Pins.Remove(pin);
                    Unindex(pin);
                    found = true;
                }
                if (found)
                {
                    // Only a marker that was found leaves a tomb, so removals of unknown markers
                    // are not passed on.
                    Tombs.Add(new Tomb { Owner = player, Pos = mark.Pos, Type = mark.Type, At = DateTime.UtcNow.Ticks });
                    removed.Add(new MapShare.Mark { Owner = player, Pos = mark.Pos, Type = mark.Type });
                }
            }
            if (removed.Count == 0) return;
            TrimTombs();
            Dirty();

            var package = new ZPackage();
            package.Write(14);
            MapShare.WriteMarks(package, removed);
            Forward(uid, player, package);
        }

        // Adds the markers not yet kept and renames or re-ticks the ones that are, answering with
        // what changed.
        private static List<MapShare.Mark> Upsert(long owner, string ownerName, List<MapShare.Mark> marks)
        {
            var changed = new List<MapShare.Mark>();
            int owned = 0;
            // A full pass over Pins for each call, to count what this owner already has.
            foreach (var pin in Pins) if (pin.Owner == owner) owned++;

            foreach (var mark in marks)
            {
                // The owner is taken from the sender, not from the message, so no one can set
                // markers under another player's id.
                mark.Owner = owner;
                mark.OwnerName = MapShare.Clip(ownerName, 64);
                var existing = Find(owner, mark.Pos, mark.Type);
                if (existing != null)
                {
                    if (existing.Name != mark.Name || existing.Checked != mark.Checked)
                    {
                        existing.Name = mark.Name;
                        existing.Checked = mark.Checked;
                        changed.Add(existing);
                    }
                }
                else if (Pins.Count < MaxPins && owned < MaxPinsPerOwner)
                {
                    Pins.Add(mark);
                    Index(mark);
                    owned++;
                    changed.Add(mark);
                    // A marker placed again within 1 unit of a tomb of the same owner and type
                    // brings it back to life, and the tomb is dropped.
                    for (int i = Tombs.Count - 1; i >= 0; i--)
                    {
                        var grave = Tombs[i];
                        if (grave.Owner == owner && grave.Type == mark.Type && Utils.DistanceXZ(grave.Pos, mark.Pos) < 1f)
                            Tombs.RemoveAt(i);
                    }
                }
            }
            if (changed.Count > 0) Dirty();
            return changed;
        }

        private static string Cell(long owner, int type, int x, int z)
        {
            // For example, owner 7, type 3, x 12, z -4 gives "7:3:12:-4".
            return owner + ":" + type + ":" + x + ":" + z;
        }

        private static void Index(MapShare.Mark mark)
        {
            // The key has to be built exactly as in Unindex and Find, or the marker cannot be
            // found again.
            string key = Cell(mark.Owner, mark.Type, Mathf.RoundToInt(mark.Pos.x), Mathf.RoundToInt(mark.Pos.z));
            List<MapShare.Mark> cell;
            if (!PinCells.TryGetValue(key, out cell))
            {
                cell = new List<MapShare.Mark>();
                PinCells[key] = cell;
            }
            cell.Add(mark);
        }

        private static void Unindex(MapShare.Mark mark)
        {
            string key = Cell(mark.Owner, mark.Type, Mathf.RoundToInt(mark.Pos.x), Mathf.RoundToInt(mark.Pos.z));
            List<MapShare.Mark> cell;
            if (PinCells.TryGetValue(key, out cell))
            {
                cell.Remove(mark);
                if (cell.Count == 0) PinCells.Remove(key);
            }
        }

        // The owner's marker of this type at this place, looked for in its grid cell and the ones
        // around it.
        private static MapShare.Mark Find(long owner, Vector3 pos, int type)
        {
            int x = Mathf.RoundToInt(pos.x);
            int z = Mathf.RoundToInt(pos.z);
            // The cells around are searched too, because two positions MapShare.Same takes as one
            // place can round to neighbouring cells.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<MapShare.Mark> cell;
                    if (!PinCells.TryGetValue(Cell(owner, type, x + dx, z + dz), out cell)) continue;
                    foreach (var mark in cell)
                        if (MapShare.Same(mark, owner, pos, type)) return mark;
                }
            }
            return null;
        }

        private static void TrimTombs()
        {
            // Tombs older than TombLife, which is 60 days, are dropped first, and then the cap
            // applies.
            long oldest = DateTime.UtcNow.Ticks - TombLife.Ticks;
            Tombs.RemoveAll(t => t.At < oldest);
            if (Tombs.Count > MaxTombs) Tombs.RemoveRange(0, Tombs.Count - MaxTombs);
        }

        // Passes a change on to every other peer allowed to see the owner's map.
        private static void Forward(long from, long owner, ZPackage body)
        {
            var targets = new List<long>();
            foreach (var kv in Joined)
                if (kv.Key != from && InScope(kv.Value, owner)) targets.Add(kv.Key);
            MapShare.Send(targets, body);
        }

        // Everything a viewer may see, in one message: the walks merged, the markers, and the
        // markers others have taken off.
        private static void SendFull(long uid, long viewer)
        {
            var words = new int[MapShare.WordCount(_size)];
            foreach (var record in Players.Values)
            {
                // Walks of another size, or of players outside the viewer's scope, are left out.
                if (record.Words == null || record.Words.Length != words.Length || !InScope(viewer, record.Id)) continue;
                for (int i = 0; i < words.Length; i++) words[i] |= record.Words[i];
            }

            var pins = new List<MapShare.Mark>();
            var graves = new List<MapShare.Mark>();
            if (MapShare.MarkersOn)
            {
                foreach (var pin in Pins)
                    if (InScope(viewer, pin.Owner)) pins.Add(pin);
                TrimTombs();
                foreach (var grave in Tombs)
                    if (grave.Owner != viewer && InScope(viewer, grave.Owner))
                        graves.Add(new MapShare.Mark { Owner = grave.Owner, Pos = grave.Pos, Type = grave.Type });
            }

            var package = new ZPackage();
            package.Write(11);
            package.Write(_size);
            MapShare.WriteWords(package, words);
            MapShare.WriteMarks(package, pins);
            MapShare.WriteMarks(package, graves);
            MapShare.Send(uid, package);
            // Recorded so that Tick sends everything again only when the scope changes.
            Scopes[uid] = Signature(viewer);
        }

        #endregion
        #region Scope

        // Whether a viewer should see what someone else has shared, which is the host's setting for
        // the markers as well as the walk.
        private static bool InScope(long viewer, long owner)
        {
            // Players always see their own walk and markers, whatever the setting.
            if (viewer == owner) return true;
            // The setting is compared as exact strings, so a value that is not spelled the same as
            // these shows only the player's own.
            var mode = MapShare.Mode.Value;
            if (mode == "Everyone") return true;
            var guild = (mode == "Guild" || mode == "Guild and party") && Guilds.SameGuild(viewer, owner);
            var party = (mode == "Party" || mode == "Guild and party") && Parties.SameParty(viewer, owner);
            return guild || party;
        }

        // The whole set of who a viewer should see, which is the same for the walk and the markers
        // and is what a guild or party changing moves. Everyone's answer is always the same
        // answer, so it never needs comparing.
        private static string Signature(long viewer)
        {
            // In Everyone mode the set is everyone, so a fixed string is enough.
            if (MapShare.Mode.Value == "Everyone") return "Everyone";
            var members = new List<long>();
            foreach (var kv in Players) if (InScope(viewer, kv.Key)) members.Add(kv.Key);
            // Sorted, so the same members always give the same string, whatever order the
            // dictionary holds them in.
            members.Sort();
            var sb = new StringBuilder(MapShare.Mode.Value);
            foreach (var member in members) sb.Append(',').Append(member);
            return sb.ToString();
        }
        #endregion
        #region Walk

        // Beside the world's own .db file for a local world; otherwise in the config folder, under
        // the world's name cut down to what a file name may hold.
        private static string PathFor()
        {
            var world = ZNet.World;
            if (world == null) return null;
            try
            {
                if (world.m_fileSource == FileHelpers.FileSource.Local)
                {
                    string db = world.GetDBPath();
                    if (!string.IsNullOrEmpty(db) && db.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                        return db.Substring(0, db.Length - 3) + ".cysara-map.dat";
                }
            }
            catch (Exception exception) { Plugin.Log.LogDebug("Server map share: no world save path, using the config folder: " + exception.Message); }

            var sb = new StringBuilder();
            string name = world.m_name ?? "world";
            // Any character other than a letter, a digit, '-' or '_' becomes '_', so the world's
            // name always makes a valid file name.
            for (int i = 0; i < name.Length; i++) { char c = name[i]; sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'); }
            return Path.Combine(Paths.ConfigPath, "cysara-map-" + sb + ".dat");
        }

        private static void EnsureLoaded()
        {
            string path = PathFor();
            // Does nothing while the same world stays loaded. The store is only reloaded when the
            // world's path changes.
            if (path == null || path == _path) return;

            Save();     // whatever arrived for the world just left is saved before it is dropped
            _path = path;
            Players.Clear(); Pins.Clear(); PinCells.Clear(); Tombs.Clear();
            _size = 0;
            _dirty = false;

            // A world with no file yet starts out empty.
            if (!File.Exists(path)) return;
            try { Load(File.ReadAllBytes(path)); Plugin.Log.LogInfo("Server map share: loaded the maps of " + Players.Count + " player(s) and " + Pins.Count + " marker(s) from " + path + "."); }
            catch (Exception exception)
            {
                // Set aside, never deleted outright.
                Players.Clear(); Pins.Clear(); PinCells.Clear(); Tombs.Clear(); _size = 0;
                // A copy is kept before the store starts again from empty, so the next save does
                // not lose what the unreadable file held.
                try { File.Copy(path, path + ".unreadable", true); }
                catch (Exception) { }
                Plugin.Log.LogWarning("Server map share: could not read " + path + ", so the shared map starts empty and fills again as players join. A copy was kept beside it as .unreadable. Everyone's own map is untouched. " + exception.Message);
            }
        }

        // Refuses anything that does not read as a file CysaRa wrote, and a map size outside
        // the bounds.
        private static void Load(byte[] data)
        {
            var package = new ZPackage(data);
            if (package.ReadInt() != FileMagic) throw new InvalidDataException("not a CysaRa map file");
            int version = package.ReadInt();
            // A version newer than FileVersion is refused rather than read wrongly.
            if (version < 1 || version > FileVersion) throw new InvalidDataException("made by a newer CysaRa");
            int size = package.ReadInt();
            if (size < MinSize || size > MaxSize) throw new InvalidDataException("map size " + size);
            _size = size;
            int words = MapShare.WordCount(size);

            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var record = new Record { Id = package.ReadLong(), Name = package.ReadString(), Seen = package.ReadLong() };
                var packed = package.ReadByteArray();
                var explored = Utils.Decompress(packed);
                // A player whose walk does not unpack to exactly words*4 bytes is skipped, not the
                // whole file.
                if (explored == null || explored.Length != words * 4) continue;
                record.Words = new int[words];
                System.Buffer.BlockCopy(explored, 0, record.Words, 0, explored.Length);
                // The bytes read are kept, so saving this record writes them again without
                // compressing it a second time.
                record.Packed = packed;
                Players[record.Id] = record;
            }
            var pins = MapShare.ReadMarks(package, MaxPins);
            if (pins != null) foreach (var mark in pins) { Pins.Add(mark); Index(mark); }
            int graves = package.ReadInt();
            // At most MaxTombs tombs are read. A file with more is cut short here.
            for (int i = 0; i < graves && i < MaxTombs; i++)
                Tombs.Add(new Tomb { Owner = package.ReadLong(), Pos = package.ReadVector3(), Type = package.ReadInt(), At = package.ReadLong() });
        }

        private static void Save() { Save(false); }

        private static void Save(bool later)
        {
            // What the writing thread found the last time it tried: the store is marked dirty
            // again so it is tried once more.
            string trouble = _writeTrouble;
            // Failures seen on the writing thread are only reported here, on the main thread.
            if (trouble != null)
            {
                _writeTrouble = null;
                if (!_dirty) { _dirty = true; _saveAt = Time.unscaledTime + SaveAfter; }
                Plugin.Log.LogWarning("Server map share: could not save " + _path + ", it will try again in a minute: " + trouble);
                if (later) return;
            }
            if (!_dirty || _path == null) return;
            // A background write still going puts this one off by a second.
            if (later && System.Threading.Interlocked.CompareExchange(ref _writing, 1, 0) != 0) { _saveAt = Time.unscaledTime + 1f; return; }
            // Cleared before packing, so a change made while the file is out marks the store dirty
            // again.
            _dirty = false;
            // The path is copied first, because _path can change while the background write is
            // still running.
            string path = _path;
            byte[] data;
            try { data = Pack(); }
            catch (Exception exception)
            {
                if (later) System.Threading.Interlocked.Exchange(ref _writing, 0);
                _dirty = true;
                _saveAt = Time.unscaledTime + SaveAfter;
                Plugin.Log.LogWarning("Server map share: could not save " + _path + ", it will try again in a minute: " + exception.Message);
                return;
            }
            // A save asked for now is written here; a later one is packed here and written on a
            // pool thread. The lock keeps two writes from putting the file out at once.
            if (!later) { try { lock (WriteLock) Write(path, data); } catch (Exception exception) { _dirty = true; _saveAt = Time.unscaledTime + SaveAfter; Plugin.Log.LogWarning("Server map share: could not save " + _path + ", it will try again in a minute: " + exception.Message); } return; }
            try
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { lock (WriteLock) Write(path, data); }
                    catch (Exception exception) { _writeTrouble = exception.Message; }
                    finally { System.Threading.Interlocked.Exchange(ref _writing, 0); }
                });
            }
            catch (Exception exception) { System.Threading.Interlocked.Exchange(ref _writing, 0); _dirty = true; _saveAt = Time.unscaledTime + SaveAfter; Plugin.Log.LogWarning("Server map share: could not save " + _path + ", it will try again in a minute: " + exception.Message); }
        }

        private static byte[] Pack()
        {
            var package = new ZPackage();
            package.Write(FileMagic);
            package.Write(FileVersion);
            package.Write(_size);
            int words = MapShare.WordCount(_size);

            var kept = new List<Record>();
            // Only walks of the size kept are saved; any other is dropped when the file is
            // written.
            foreach (var kv in Players) if (kv.Value.Words != null && kv.Value.Words.Length == words) kept.Add(kv.Value);
            package.Write(kept.Count);
            foreach (var record in kept)
            {
                if (record.Packed == null)
                {
                    var raw = new byte[words * 4];
                    System.Buffer.BlockCopy(record.Words, 0, raw, 0, raw.Length);
                    record.Packed = Utils.Compress(raw);
                }
                package.Write(record.Id);
                package.Write(record.Name ?? "");
                package.Write(record.Seen);
                package.Write(record.Packed);
            }
            MapShare.WriteMarks(package, Pins);
            package.Write(Tombs.Count);
            foreach (var grave in Tombs) { package.Write(grave.Owner); package.Write(grave.Pos); package.Write(grave.Type); package.Write(grave.At); }
            // The order written here has to match the order Load reads.
            return package.GetArray();
        }

        // The file put out as a whole or not at all: it is written beside itself and then moved
        // on, so a machine switched off while it is being written leaves what was there before
        // rather than half a file.
        private static readonly object WriteLock = new object();

        private static void Write(string path, byte[] data)
        {
            // The new file is written to .tmp first, so the old one stays whole until the new one
            // is complete.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            if (File.Exists(path))
            {
                // The file being replaced is kept one step back.
                try { File.Copy(path, path + ".old", true); } catch (Exception) { }
                // If File.Replace fails, the old file is deleted and the new one moved in. A
                // failure between those two steps leaves only .tmp and .old.
                try { File.Replace(temp, path, null); }
                catch (Exception) { File.Delete(path); File.Move(temp, path); }   // no Replace off Windows
            }
            else
            {
                File.Move(temp, path);
            }
        }
        #endregion
    }
}
