/*
 * Generates world zones ahead of play on the hosting side by walking square rings of zone cells
 * outward from a chosen centre and keeping those whose centres fall inside a radius. Tick drives
 * the work. It follows world changes through Follow and polls a command file. For an active run,
 * it spends a clamped millisecond budget per call spawning ungenerated zones and destroying their
 * roots, and it holds off near players. Progress lives in static fields and is written to a
 * key=value text file, so Load can carry a run on after a restart. Command and Run start, stop,
 * resume and report a run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class WorldPregen
    {
        /// <summary>
        /// Edge length in metres the code treats as one zone cell. Rings and Inside both derive
        /// from it.
        /// </summary>
        private const float ZoneSize = 64f;
        /// <summary>
        /// XZ distance in metres within which any player holds back generation of a zone; see Near.
        /// </summary>
        private const float PlayerReach = 300f;
        /// <summary>
        /// Smallest radius Run accepts. Smaller or NaN requests get the bad-radius reply.
        /// </summary>
        private const float MinRadius = 64f;
        /// <summary>
        /// Real seconds between periodic saves while a run is active.
        /// </summary>
        private const float SaveEvery = 30f;
        /// <summary>
        /// Real seconds between polls of the command file.
        /// </summary>
        private const float FileEvery = 5f;
        /// <summary>
        /// Seconds after a world change before any zone is spawned. Until then Tick holds on
        /// Loading.
        /// </summary>
        private const float StartGrace = 20f;
        /// <summary>
        /// Most zones ahead of the cursor that Prefetch sends per call.
        /// </summary>
        private const int Ahead = 6;
        /// <summary>
        /// Cap on cells skipped or counted as already generated in one Tick. Past it the loop ends
        /// even with budget left.
        /// </summary>
        private const int ScanLimit = 4000;
        /// <summary>
        /// A smoothed frame time above BusyMs plus the budget puts the run on Hold.Busy. With a
        /// budget of 8, that means above 68 ms.
        /// </summary>
        private const double BusyMs = 60.0;
        /// <summary>
        /// Milliseconds of work per Tick. It is read through Value and clamped to 2..50, and 8 is
        /// used when the field is null.
        /// </summary>
        internal static Synced<int> Budget;
        /// <summary>
        /// Why an active run is not making zones. State turns it into status text.
        /// </summary>
        private enum Hold
        {
            None,
            Loading,
            Player,
            Busy
        }

        /// <summary>
        /// Matches ZoneSystem.SpawnZone as looked up in Look, with the zone root returned through
        /// the out parameter.
        /// </summary>
        private delegate bool SpawnZoneCall(ZoneSystem zones, Vector2s zone, ZoneSystem.SpawnMode mode, out GameObject root);
        /// <summary>
        /// Matches ZoneSystem.IsZoneGenerated as looked up in Look.
        /// </summary>
        private delegate bool ZoneDone(ZoneSystem zones, Vector2s zone);

        private static SpawnZoneCall _spawn;
        private static ZoneDone _done;
        /// <summary>
        /// Set on the first Look so the lookup runs once. If it found nothing, Look keeps returning
        /// false and an active run stays on Hold.Loading.
        /// </summary>
        private static bool _looked;

        /// <summary>
        /// Base path without extension. Save adds .txt and ReadCommandFile adds -command.txt.
        /// </summary>
        private static string _path;
        /// <summary>
        /// World the state belongs to, compared by reference in Follow.
        /// </summary>
        private static World _world;
        /// <summary>
        /// Real time of the last world change, measured against StartGrace.
        /// </summary>
        private static float _worldAt;

        /// <summary>
        /// _active means running, _have means a run exists in memory (started or loaded), and
        /// _finished means the sweep passed the last ring.
        /// </summary>
        private static bool _active;
        private static bool _have;
        private static bool _finished;

        /// <summary>
        /// Run radius in metres, with the centre's X and Z in world coordinates.
        /// </summary>
        private static float _radius;
        private static float _cx;
        private static float _cz;

        /// <summary>
        /// Cursor into the spiral: ring number and position within that ring; see Cell.
        /// </summary>
        private static int _ring;
        private static int _index;
        /// <summary>
        /// Number of inside zones, recomputed by Count on start and load rather than saved.
        /// </summary>
        private static int _total;
        /// <summary>
        /// Inside zones handled so far, made or already there. Cells outside the area move the
        /// cursor without counting.
        /// </summary>
        private static int _visited;
        private static int _made;
        private static int _already;
        /// <summary>
        /// Real seconds the run has been active, including time on hold.
        /// </summary>
        private static double _seconds;

        private static Hold _hold;
        /// <summary>
        /// Frame time in ms, smoothed in Tick. Zero means the next frame is taken as is.
        /// </summary>
        private static double _frameMs;
        /// <summary>
        /// Milliseconds of past overrun still to repay. Tick skips its work while this is positive.
        /// </summary>
        private static double _owed;
        /// <summary>
        /// Real-time deadlines. Both start at zero, so the first hosted Tick reads the command file
        /// and the first active one saves.
        /// </summary>
        private static float _nextSave;
        private static float _nextFile;
        /// <summary>
        /// Set on each active Tick and cleared by Save. Follow saves the old world only when it is
        /// set.
        /// </summary>
        private static bool _dirty;

        /// <summary>
        /// True only on the server side of a running network instance, where all generation
        /// happens.
        /// </summary>
        private static bool Hosting
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Highest ring the sweep visits. Radius 300 gives ceil(300/64)+1 = 6, so rings 0 to 6 are
        /// walked.
        /// </summary>
        private static int Rings
        {
            get { return Mathf.CeilToInt(_radius / ZoneSize) + 1; }
        }

        /// <summary>
        /// Kept at least one zone wide, so Inside and the cap in Run never work from zero or below.
        /// </summary>
        private static float WorldRadius
        {
            get { return Mathf.Max(WorldShape.Total, ZoneSize); }
        }

        /// <summary>
        /// Resolves the two ZoneSystem methods by name and parameter types through SafeAccess, and
        /// reports whether both were found.
        /// </summary>
        private static bool Look()
        {
            if (!_looked)
            {
                _looked = true;
                _spawn = SafeAccess.Call<SpawnZoneCall>(typeof(ZoneSystem), "SpawnZone", typeof(Vector2s), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType());
                _done = SafeAccess.Call<ZoneDone>(typeof(ZoneSystem), "IsZoneGenerated", typeof(Vector2s));
            }
            return _spawn != null && _done != null;
        }

        /// <summary>
        /// Ring r has 8r cells, split into four sides of 2r each: the low-Z edge with rising X, the
        /// high-X edge with rising Z, the high-Z edge with falling X, and the low-X edge with
        /// falling Z. For ring 1, indices 0..7 give (-1,-1), (0,-1), (1,-1), (1,0), (1,1), (0,1),
        /// (-1,1), (-1,0), so each neighbour appears once.
        /// </summary>
        private static Vector2s Cell(int ring, int index)
        {
            // The centre cell is worked out from _cx/_cz on every call, not cached.
            Vector2s centre = ZoneSystem.GetZone(new Vector3(_cx, 0f, _cz));
            if (ring <= 0)
            {
                return centre;
            }
            int side = index / (2 * ring);
            int at = index % (2 * ring);
            int dx;
            int dz;
            switch (side)
            {
                case 0: dx = -ring + at; dz = -ring; break;
                case 1: dx = ring; dz = -ring + at; break;
                case 2: dx = ring - at; dz = ring; break;
                default: dx = -ring; dz = ring - at; break;
            }
            return new Vector2s(centre.x + dx, centre.y + dz);
        }

        /// <summary>
        /// One cell for the centre, else 8r, matching the perimeter Cell walks.
        /// </summary>
        private static int Size(int ring)
        {
            return ring <= 0 ? 1 : 8 * ring;
        }

        /// <summary>
        /// A zone counts when its centre lies within radius plus half a zone of the run centre, and
        /// within WorldRadius plus half a zone of the origin. With radius 300 the edge is 332 m, so
        /// a centre 320 m away is in and one 352 m away is out.
        /// </summary>
        private static bool Inside(Vector2s zone)
        {
            Vector3 at = ZoneSystem.GetZonePos(zone);
            float dx = at.x - _cx;
            float dz = at.z - _cz;
            float edge = _radius + ZoneSize * 0.5f;
            if (dx * dx + dz * dz > edge * edge)
            {
                return false;
            }
            float world = WorldRadius + ZoneSize * 0.5f;
            return at.x * at.x + at.z * at.z <= world * world;
        }

        /// <summary>
        /// Applies the same Inside test Tick uses to every cell of rings 0..Rings, so _total
        /// matches what the sweep will visit. Radius 300 means 169 cells checked.
        /// </summary>
        private static int Count()
        {
            int total = 0;
            int rings = Rings;
            for (int ring = 0; ring <= rings; ring++)
            {
                int size = Size(ring);
                for (int i = 0; i < size; i++)
                {
                    if (Inside(Cell(ring, i)))
                    {
                        total++;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Moves one cell and rolls to index 0 of the next ring at a ring's end. Tick finishes once
        /// _ring passes Rings.
        /// </summary>
        private static void Advance()
        {
            _index++;
            if (_index >= Size(_ring))
            {
                _index = 0;
                _ring++;
            }
        }

        /// <summary>
        /// Percent of inside zones handled, rounded down and clamped, with an empty area reading
        /// 100. For example, 37 of 120 gives 30.
        /// </summary>
        private static int Percent()
        {
            if (_total <= 0)
            {
                return 100;
            }
            return Mathf.Clamp((int)Math.Floor(_visited * 100.0 / _total), 0, 100);
        }

        /// <summary>
        /// Whole-number text in invariant culture. Math.Round sends halves to the even number, so
        /// 2.5 prints 2.
        /// </summary>
        private static string N(double value)
        {
            return Math.Round(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Multiplies the share of visited zones that needed making by the seconds per made zone.
        /// With 1000 total, 200 visited, 50 made and 100 s: 800 × 0.25 × 2 s = 400 s, about 6.67
        /// minutes. Returns -1, shown as ?, before any zone is made or within the first second.
        /// </summary>
        private static double MinutesLeft()
        {
            int done = _made;
            if (done <= 0 || _seconds <= 1.0)
            {
                return -1.0;
            }
            int left = Math.Max(0, _total - _visited);
            double per = _visited > 0 ? (double)done / _visited : 1.0;
            return left * per * (_seconds / done) / 60.0;
        }

        /// <summary>
        /// A local save with a .db path gets .cysara-pregen in place of .db. Any other case uses
        /// the BepInEx config folder, with the world name cut down to letters, digits, - and _.
        /// Returns null with no world.
        /// </summary>
        private static string PathFor()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return null;
            }
            try
            {
                if (world.m_fileSource == FileHelpers.FileSource.Local)
                {
                    string db = world.GetDBPath();
                    if (!string.IsNullOrEmpty(db) && db.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        return db.Substring(0, db.Length - 3) + ".cysara-pregen";
                    }
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("World pregen: no world save path, using the config folder: " + error.Message);
            }
            // No save path, eg a server started straight into a map: keep it with the config.
            StringBuilder safe = new StringBuilder();
            string name = world.m_name ?? "world";
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(BepInEx.Paths.ConfigPath, "cysara-pregen-" + safe);
        }

        /// <summary>
        /// Clears progress and flags, and sets _logged back to -1. Radius, centre, paths,
        /// smoothing, debt and deadlines keep their values.
        /// </summary>
        private static void Forget()
        {
            _active = false;
            _have = false;
            _finished = false;
            _ring = 0;
            _index = 0;
            _total = 0;
            _visited = 0;
            _made = 0;
            _already = 0;
            _seconds = 0.0;
            _logged = -1;
            _hold = Hold.None;
            _dirty = false;
        }

        /// <summary>
        /// Lines split at the first = with keys and values trimmed, and later duplicates win. Every
        /// key but done must be present and parse in invariant culture; otherwise the catch clears
        /// everything through Forget.
        /// </summary>
        private static void Load()
        {
            Forget();
            if (_path == null)
            {
                return;
            }
            string file = _path + ".txt";
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                Dictionary<string, string> saved = new Dictionary<string, string>(StringComparer.Ordinal);
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int cut = line.IndexOf('=');
                    if (cut > 0)
                    {
                        saved[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
                    }
                }
                CultureInfo culture = CultureInfo.InvariantCulture;
                _radius = float.Parse(saved["radius"], culture);
                _cx = float.Parse(saved["x"], culture);
                _cz = float.Parse(saved["z"], culture);
                _ring = int.Parse(saved["ring"], culture);
                _index = int.Parse(saved["index"], culture);
                _visited = int.Parse(saved["visited"], culture);
                _made = int.Parse(saved["made"], culture);
                _already = int.Parse(saved["already"], culture);
                _seconds = double.Parse(saved["seconds"], culture);
                _active = saved["running"] == "1";
                _finished = saved.TryGetValue("done", out string done) && done == "1";
                // _total is not stored, so it comes from the loaded radius and centre.
                _total = Count();
                // Marks the current 2% step as logged, so Visit speaks only on the next one. At
                // 37% this sets 18.
                _logged = Percent() / 2;
                _have = true;
                Plugin.Log.LogInfo("World pregen: found " + Percent() + "% done of a radius " + N(_radius) + " m around " + N(_cx) + " " + N(_cz) + (_active ? ", carrying on once the world has loaded." : _finished ? ", finished." : ", stopped. cysara pregen resume carries on."));
            }
            catch (Exception error)
            {
                Forget();
                Plugin.Log.LogWarning("World pregen: could not read " + file + ", so nothing is carried on: " + error.Message);
            }
        }

        /// <summary>
        /// Clears _dirty even when nothing is written or the write fails. Floats use the R format
        /// so Load reads back the same values.
        /// </summary>
        private static void Save()
        {
            _dirty = false;
            if (_path == null || !_have)
            {
                return;
            }
            CultureInfo culture = CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder();
            text.Append("radius=").Append(_radius.ToString("R", culture)).Append('\n');
            text.Append("x=").Append(_cx.ToString("R", culture)).Append('\n');
            text.Append("z=").Append(_cz.ToString("R", culture)).Append('\n');
            text.Append("ring=").Append(_ring.ToString(culture)).Append('\n');
            text.Append("index=").Append(_index.ToString(culture)).Append('\n');
            text.Append("visited=").Append(_visited.ToString(culture)).Append('\n');
            text.Append("made=").Append(_made.ToString(culture)).Append('\n');
            text.Append("already=").Append(_already.ToString(culture)).Append('\n');
            text.Append("seconds=").Append(_seconds.ToString("R", culture)).Append('\n');
            text.Append("running=").Append(_active ? "1" : "0").Append('\n');
            text.Append("done=").Append(_finished ? "1" : "0").Append('\n');
            string file = _path + ".txt";
            try
            {
                // A failure while writing the .tmp leaves the existing file untouched. The old
                // file is deleted first because File.Move throws when the target exists.
                File.WriteAllText(file + ".tmp", text.ToString(), new UTF8Encoding(false));
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.Move(file + ".tmp", file);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("World pregen: could not save progress to " + file + ": " + error.Message);
            }
        }

        /// <summary>
        /// Saves pending progress for the old world while _path still points at it. Then it
        /// switches path and grace timer, and loads progress when hosting or clears it otherwise.
        /// </summary>
        private static void Follow()
        {
            World current = ZNet.World;
            if (current == _world)
            {
                return;
            }
            if (_world != null && _dirty)
            {
                Save();
            }
            _world = current;
            _worldAt = Time.realtimeSinceStartup;
            _path = current != null ? PathFor() : null;
            if (current != null && Hosting)
            {
                Load();
                return;
            }
            Forget();
        }

        /// <summary>
        /// Outside hosting it drops any world state. When hosting, it tracks world changes and
        /// polls the command file. For an active run it keeps time, saves on schedule, then
        /// generates zones within the budget unless held.
        /// </summary>
        internal static void Tick()
        {
            if (!Hosting)
            {
                if (_world != null)
                {
                    _world = null;
                    _path = null;
                    Forget();
                }
                return;
            }
            Follow();
            if (_world == null)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (now >= _nextFile)
            {
                _nextFile = now + FileEvery;
                ReadCommandFile();
            }
            if (!_active)
            {
                return;
            }
            double ms = Time.unscaledDeltaTime * 1000.0;
            // Exponential average that weights each new frame by 0.1. After a reset, the first
            // frame is taken directly.
            _frameMs = _frameMs <= 0.0 ? ms : _frameMs * 0.9 + ms * 0.1;
            _seconds += Time.unscaledDeltaTime;
            _dirty = true;
            if (now >= _nextSave)
            {
                _nextSave = now + SaveEvery;
                Save();
            }
            ZoneSystem zones = ZoneSystem.instance;
            // Missing systems, unplaced locations, the grace period or a failed lookup keep the
            // run on Loading without moving the cursor.
            if (zones == null || WorldGenerator.instance == null || HeightmapBuilder.instance == null || !zones.LocationsGenerated || now - _worldAt < StartGrace || !Look())
            {
                _hold = Hold.Loading;
                return;
            }
            int budget = Mathf.Clamp(Budget != null ? Budget.Value : 8, 2, 50);
            // Repays earlier overrun by skipping whole calls. With budget 8, a call that spent 30
            // ms leaves 22 owed, which falls to 14, 6 and 0 over three skipped calls.
            if (_owed > 0.0)
            {
                _owed = Math.Max(0.0, _owed - budget);
                return;
            }
            if (_frameMs > BusyMs + budget)
            {
                _hold = Hold.Busy;
                return;
            }
            // Player positions are captured once per call for Near.
            Gather();
            Clock.Reset();
            Clock.Start();
            int scanned = 0;
            bool prefetched = false;
            while (Clock.Elapsed.TotalMilliseconds < budget)
            {
                // Past the last ring, every inside cell has been handled.
                if (_ring > Rings)
                {
                    Finish();
                    break;
                }
                Vector2s zone = Cell(_ring, _index);
                // Outside cells move the cursor without counting towards _visited, matching Count.
                if (!Inside(zone))
                {
                    Advance();
                    if (++scanned > ScanLimit)
                    {
                        break;
                    }
                    continue;
                }
                if (_done(zones, zone))
                {
                    _already++;
                    Visit();
                    if (++scanned > ScanLimit)
                    {
                        break;
                    }
                    continue;
                }
                // The cursor stays put, so the sweep waits on this zone, and on all after it,
                // until no player is within PlayerReach.
                if (Near(ZoneSystem.GetZonePos(zone)))
                {
                    _hold = Hold.Player;
                    break;
                }
                _hold = Hold.None;
                // Terrain ahead is sent once per call, just before the first spawn. A failed spawn
                // ends the call anyway.
                if (!prefetched)
                {
                    Prefetch(zones);
                }
                // Spawns in Ghost mode. On failure the cursor stays, so the next call retries this
                // zone.
                if (!_spawn(zones, zone, ZoneSystem.SpawnMode.Ghost, out GameObject made))
                {
                    // Nothing was made, not finished: carry on from this zone.
                    break;
                }
                prefetched = true;
                if (made != null)
                {
                    // Only the spawned root is destroyed. The zone still counts as made.
                    UnityEngine.Object.Destroy(made);
                }
                _made++;
                Visit();
            }
            Clock.Stop();
            // Overrun beyond the budget becomes debt, capped at 2000 ms.
            double spent = Clock.Elapsed.TotalMilliseconds;
            if (spent > budget)
            {
                _owed = Math.Min(spent - budget, 2000.0);
            }
        }

        /// <summary>
        /// Counts a handled inside zone, moves the cursor and logs the status each time Percent
        /// reaches a new even step, giving at most fifty progress lines per run.
        /// </summary>
        private static void Visit()
        {
            _visited++;
            Advance();
            int step = Percent() / 2;
            if (step > _logged)
            {
                _logged = step;
                Plugin.Log.LogInfo("World pregen: " + Line());
            }
        }

        /// <summary>
        /// Forces _visited to _total so Percent reads 100, and saves with done=1.
        /// </summary>
        private static void Finish()
        {
            _active = false;
            _finished = true;
            _hold = Hold.None;
            _visited = _total;
            Save();
            Plugin.Log.LogInfo("World pregen: done, " + _made + " zones made and " + _already + " already there within " + N(_radius) + " m of " + N(_cx) + " " + N(_cz) + " in " + N(_seconds / 60.0) + " minutes. The world saves them on its next autosave.");
        }

        /// <summary>
        /// Works on local copies, so _ring and _index stay put. It checks up to 64 cells past the
        /// cursor and calls IsTerrainReady with the zone prefab's heightmap settings for up to
        /// Ahead cells that are inside and not generated. The result is not used, so the call
        /// matters only for what HeightmapBuilder does with it. With no heightmap on the prefab,
        /// nothing is sent.
        /// </summary>
        private static void Prefetch(ZoneSystem zones)
        {
            Heightmap trace = zones.m_zonePrefab != null ? zones.m_zonePrefab.GetComponentInChildren<Heightmap>() : null;
            if (trace == null)
            {
                return;
            }
            int ring = _ring;
            int index = _index;
            int sent = 0;
            int tried = 0;
            while (sent < Ahead && tried < 64 && ring <= Rings)
            {
                tried++;
                index++;
                if (index >= Size(ring))
                {
                    index = 0;
                    ring++;
                }
                Vector2s zone = Cell(ring, index);
                if (!Inside(zone) || _done(zones, zone))
                {
                    continue;
                }
                HeightmapBuilder.instance.IsTerrainReady(ZoneSystem.GetZonePos(zone), trace.m_width, trace.m_scale, trace.IsDistantLod, WorldGenerator.instance);
                sent++;
            }
        }

        /// <summary>
        /// Reused across calls; Gather clears it first.
        /// </summary>
        private static readonly List<Vector3> People = new List<Vector3>();

        /// <summary>
        /// Each ready peer adds its reference position, and the local player, when present, adds
        /// its transform position.
        /// </summary>
        private static void Gather()
        {
            People.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    People.Add(peer.GetRefPos());
                }
            }
            if (Player.m_localPlayer != null)
            {
                People.Add(Player.m_localPlayer.transform.position);
            }
        }

        /// <summary>
        /// Compares on the XZ plane, so height is ignored. An empty list never holds a zone.
        /// </summary>
        private static bool Near(Vector3 spot)
        {
            foreach (Vector3 at in People)
            {
                if (Utils.DistanceXZ(at, spot) < PlayerReach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finished outranks stopped, which outranks the hold reason.
        /// </summary>
        private static string State()
        {
            if (_finished)
            {
                return Loc.T("pregen_state_done");
            }
            if (!_active)
            {
                return Loc.T("pregen_state_stopped");
            }
            switch (_hold)
            {
                case Hold.Loading: return Loc.T("pregen_state_loading");
                case Hold.Player: return Loc.T("pregen_state_player");
                case Hold.Busy: return Loc.T("pregen_state_busy");
                default: return Loc.T("pregen_state_running");
            }
        }

        private static string Line()
        {
            double left = MinutesLeft();
            return Loc.T("pregen_status", State(), Percent(), _visited, _total, _made, _already, N(_radius), N(_cx), N(_cz), N(_seconds / 60.0), left < 0.0 ? "?" : N(left));
        }

        /// <summary>
        /// Running summary for appending to other text. It is empty unless a run is active.
        /// </summary>
        internal static string Pulse()
        {
            return _have && _active ? ", world pregen " + Percent() + "% (" + _made + " zones made)" : "";
        }

        /// <summary>
        /// Gates in order: a network instance, and a loaded world when this side is the server;
        /// then local admin rights; then pregen not turned off. The server calls Run directly,
        /// while a client hands the joined words to AdminTools.Forward.
        /// </summary>
        internal static List<string> Command(string[] args)
        {
            List<string> lines = new List<string>();
            ZNet net = ZNet.instance;
            if (net == null || ZNet.World == null && net.IsServer())
            {
                lines.Add(Loc.T("tabs_load_world"));
                return lines;
            }
            if (!AdminPanel.LocalAdmin())
            {
                lines.Add(Loc.T("pregen_admin"));
                return lines;
            }
            if (AdminTools.TurnedOff("pregen"))
            {
                lines.Add(Loc.T("admin_cmd_turned_off", "pregen"));
                return lines;
            }
            List<string> words = new List<string>(args ?? new string[0]);
            if (net.IsServer())
            {
                lines.Add(Run(words));
            }
            else
            {
                lines.Add(AdminTools.Forward(string.Join(" ", words.ToArray())));
            }
            return lines;
        }

        /// <summary>
        /// words[1] is the verb. Anything other than status, stop or resume is read as a radius for
        /// a new run, which replaces the existing one.
        /// </summary>
        internal static string Run(List<string> words)
        {
            if (!Hosting)
            {
                return Loc.T("tabs_load_world");
            }
            Follow();
            if (_world == null)
            {
                return Loc.T("tabs_load_world");
            }
            string verb = words.Count > 1 ? words[1].ToLowerInvariant() : "";
            switch (verb)
            {
                case "": return Loc.T("pregen_usage");
                case "status":
                    if (!_have)
                    {
                        return Loc.T("pregen_none");
                    }
                    return Line();
                case "stop":
                    if (!_active)
                    {
                        if (!_have)
                        {
                            return Loc.T("pregen_none");
                        }
                        return Line();
                    }
                    _active = false;
                    _hold = Hold.None;
                    Save();
                    Plugin.Log.LogInfo("World pregen: stopped at " + Percent() + "%.");
                    return Loc.T("pregen_stopped", Percent());
                case "resume":
                    if (!_have)
                    {
                        return Loc.T("pregen_none");
                    }
                    if (_finished)
                    {
                        return Loc.T("pregen_done_already");
                    }
                    _active = true;
                    _frameMs = 0.0;
                    _owed = 0.0;
                    Save();
                    Plugin.Log.LogInfo("World pregen: carries on from " + Percent() + "%.");
                    return Loc.T("pregen_resumed", Percent());
            }
            CultureInfo culture = CultureInfo.InvariantCulture;
            float radius;
            // Radius must parse in invariant culture and be at least MinRadius. It is later capped
            // at twice WorldRadius.
            if (!float.TryParse(words[1], NumberStyles.Float, culture, out radius) || float.IsNaN(radius) || radius < MinRadius)
            {
                return Loc.T("pregen_bad_radius", N(WorldRadius));
            }
            float x;
            float z;
            // An explicit centre needs both X and Z. With fewer than four words, Spawn supplies
            // the centre and a lone X is not used.
            if (words.Count >= 4)
            {
                if (!float.TryParse(words[2], NumberStyles.Float, culture, out x) || !float.TryParse(words[3], NumberStyles.Float, culture, out z) || float.IsNaN(x) || float.IsNaN(z))
                {
                    return Loc.T("pregen_usage");
                }
            }
            else
            {
                Vector3 spawn = Spawn();
                x = spawn.x;
                z = spawn.z;
            }
            // Clears the old run, and the new one is saved at once so a restart carries it on.
            Forget();
            _radius = Mathf.Min(radius, WorldRadius * 2f);
            _cx = x;
            _cz = z;
            _total = Count();
            _have = true;
            _active = true;
            _frameMs = 0.0;
            _owed = 0.0;
            // Starting at 0 rather than -1 keeps Visit from logging the 0% step.
            _logged = 0;
            Save();
            Plugin.Log.LogInfo("World pregen: started, " + _total + " zones within " + N(_radius) + " m of " + N(_cx) + " " + N(_cz) + ", " + Mathf.Clamp(Budget != null ? Budget.Value : 8, 2, 50) + " ms a frame.");
            return Loc.T("pregen_started", _total, N(_radius), N(_cx), N(_cz));
        }

        /// <summary>
        /// Centre used when none is given: the first StartTemple location found, else the world
        /// origin, also on any exception.
        /// </summary>
        private static Vector3 Spawn()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return Vector3.zero;
            }
            try
            {
                List<ZoneSystem.LocationInstance> on = new List<ZoneSystem.LocationInstance>();
                if (zones.FindLocations("StartTemple", ref on) && on.Count > 0)
                {
                    return on[0].m_position;
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("World pregen: could not find the spawn, starting from the middle: " + error.Message);
            }
            return Vector3.zero;
        }

        private static int _logged = -1;
        private static readonly Stopwatch Clock = new Stopwatch();

        /// <summary>
        /// Renames the command file to .taken before reading, removing a stale .taken first. It
        /// then reads and deletes that copy and hands the text to AdminTools.FileLines. Any file
        /// error logs a warning and skips the text.
        /// </summary>
        private static void ReadCommandFile()
        {
            if (_path == null)
            {
                return;
            }
            // Strips the .cysara-pregen suffix so the AdminTools calls get the base path. The
            // config-folder path has no suffix and is passed as is.
            string folder = _path.EndsWith(".cysara-pregen", StringComparison.Ordinal) ? _path.Substring(0, _path.Length - ".cysara-pregen".Length) : _path;
            AdminTools.FileOnline(folder, false);
            string file = _path + "-command.txt";
            string took = file + ".taken";
            string text;
            try
            {
                if (!File.Exists(file))
                {
                    return;
                }
                if (File.Exists(took))
                {
                    File.Delete(took);
                }
                File.Move(file, took);
                text = File.ReadAllText(took, Encoding.UTF8);
                File.Delete(took);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("World pregen: could not read " + file + ": " + error.Message);
                return;
            }
            AdminTools.FileLines(folder, text);
        }
    }
}
