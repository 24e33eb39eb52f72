using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace CysaRa
{
    /// <summary>
    /// The detailed log's clock: notes in the log when a tick or a part of CysaRa
    /// goes slow, and once a minute reports frame times and the garbage made. Only
    /// active with the detailed log on.
    /// </summary>
    internal static class Timing
    {
        internal const double SlowMs = 50;
        // Where the game is played, a tick counts as slow from this.
        internal const double ClientSlowMs = 5;
        // At most one line every this long, so a log of a game is still readable.
        private const float NoteGap = 5f;
        internal static bool Active;
        // Set in Refresh: SlowMs on a dedicated server, ClientSlowMs elsewhere.
        internal static double TickSlowMs = SlowMs;
        // The main thread, the only one whose heap growth is counted.
        private static int _main = -1;
        /// <summary>
        /// Keyed by the start timestamp from Begin, so Add can match its heap reading to the same
        /// call.
        /// </summary>
        private static readonly Dictionary<long, long> HeapAtStart = new Dictionary<long, long>();
        private static readonly Dictionary<string, long> TickBytes =
            new Dictionary<string, long>(System.StringComparer.Ordinal);

        private const string CollectedTail =
            " (a garbage collection ran in that frame, so part of this may be the collection)";
        private const int MaxParts = 128;
        private static readonly string[] PartNames = new string[MaxParts];
        private static readonly double[] PartMs = new double[MaxParts];
        private static readonly int[] PartCalls = new int[MaxParts];
        private static readonly long[] PartBytes = new long[MaxParts];
        // Garbage made per frame, only for the report (from Frame).
        private static long _lastHeap = -1;
        private static long _statGarbage;
        private static int _parts;

        internal static bool On => Plugin.DetailedLog != null && Plugin.DetailedLog.Value;

        internal static void Refresh()
        {
            Active = On;
            // A tick on a dedicated server must take 50 ms to be slow, elsewhere only 5 ms, where
            // it costs frames directly.
            TickSlowMs = ZNet.instance != null && ZNet.instance.IsDedicated() ? SlowMs : ClientSlowMs;
            // Refresh must be called on the main thread, since the calling thread becomes the one
            // whose heap growth is counted.
            _main = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>A timestamp, or 0 when not measuring. Cheap enough to sprinkle around.</summary>
        internal static long Start() => On ? Stopwatch.GetTimestamp() : 0;
        // Records the start, and on the main thread the heap size at it, for Add to count the growth.
        internal static long Begin()
        {
            if (!Active) return 0;
            var ts = Stopwatch.GetTimestamp();
            // The heap is measured only on the main thread; other threads would mix their
            // allocations into another's count.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == _main)
                HeapAtStart[ts] = System.GC.GetTotalMemory(false);
            return ts;
        }
        // For work that charges its garbage by name rather than to a part: the heap now,
        // and the growth since then added under the name.
        internal static long Heap() => System.GC.GetTotalMemory(false);
        internal static void Made(string name, long heap)
        {
            // A zero or negative heap means no reading was taken, so nothing is charged.
            if (name == null || heap <= 0) return;
            var grown = System.GC.GetTotalMemory(false) - heap;
            // A negative growth means a collection ran in between, so nothing is added rather than
            // subtracting.
            if (grown <= 0) return;
            long before;
            TickBytes.TryGetValue(name, out before);
            TickBytes[name] = before + grown;
        }
        internal static double Since(long start) =>
            (Stopwatch.GetTimestamp() - start) * TicksToMs;

        /// <summary>
        /// Reports a single thing that has just finished, with its start timestamp.
        /// </summary>
        internal static void Stop(long start, string name)
        {
            // A start of 0 comes from Start or Begin while measuring is off, so nothing is timed.
            if (start == 0) return;
            var ms = Since(start);
            if (ms >= SlowMs) Report(name, ms, null);
        }

        /// <summary>
        /// Reports this tick as a whole if it has taken long, however many things it has
        /// done with that timestamp (the toggles, which all share one).
        /// </summary>
        internal static void Check(long start, string name)
        {
            if (start == 0) return;
            var ms = Since(start);
            if (ms >= TickSlowMs) Note(name, ms);
        }

        // Notes whether a garbage collection finished since the last frame.
        internal static void Note(string name, double ms) =>
            Note(name, ms, _collections >= 0 && System.GC.CollectionCount(0) != _collections);

        /// <summary>Reports the parts that were slow this frame and resets their times.</summary>
        internal static void EndFrame()
        {
            // Readings of ticks begun this frame but never passed to Add are dropped so the
            // dictionary cannot grow frame after frame.
            HeapAtStart.Clear();  // the timestamps of ticks this frame, not yet measured
            for (var i = 0; i < _parts; i++)
            {
                var ms = PartMs[i];
                if (ms >= TickSlowMs)
                {
                    var calls = PartCalls[i];
                    // A part called several times in one frame is reported as its total, with the
                    // call count added to the name.
                    Note(calls > 1 ? PartNames[i] + " (" + calls + " calls in one frame)" : PartNames[i], ms, _lastCollected);
                }
                PartMs[i] = 0;
                PartCalls[i] = 0;
            }
        }

        /// <summary>Part of a tick, worth naming only when slow, into this frame's bucket.</summary>
        internal static int Part(string name)
        {
            // Past 128 parts, further parts get -1, which Add ignores, so they are never timed.
            if (_parts >= MaxParts) return -1;
            PartNames[_parts] = name;
            return _parts++;
        }

        /// <summary>Measures a part of a tick into its bucket, cheaply, for the report of the frame.</summary>
        internal static void Add(int part, long start)
        {
            if (start == 0 || part < 0) return;
            PartMs[part] += Since(start);
            ++PartCalls[part];
            long before;
            // Only the main thread's reading is used, and it is removed at once so one start is
            // never charged twice.
            if (HeapAtStart.Count > 0 && System.Threading.Thread.CurrentThread.ManagedThreadId == _main
                && HeapAtStart.TryGetValue(start, out before))
            {
                HeapAtStart.Remove(start);
                var grown = System.GC.GetTotalMemory(false) - before;
                if (grown > 0) PartBytes[part] += grown;
            }
        }

        /// <summary>Whether the last reported frame had a garbage collection in it, for a note.</summary>
        private static bool _lastCollected;

        private static void Note(string name, double ms, bool collected)
        {
            if (collected) name += CollectedTail;
            var t = UnityEngine.Time.realtimeSinceStartup;
            // Inside the 5 s gap a note is only counted, keeping the worst one, and summed up on
            // the next line written.
            if (t < _nextNote) { ++_held; if (ms > _heldWorst) { _heldWorst = ms; _heldWorstName = name; } return; }
            _nextNote = t + NoteGap;
            string more = null;
            if (_held > 0)
                more = _held + " more slow call(s) since the last line were left out, the worst "
                    + Ms(_heldWorst) + " ms in " + (_heldWorstName ?? "something");
            _held = 0; _heldWorst = 0; _heldWorstName = null;
            Report(name, ms, more);
        }

        internal static void Report(string name, double ms, string more = "")
        {
            if (Plugin.Log == null) return;
            var role = ZNet.instance == null ? "no world" : ZNet.instance.IsDedicated() ? "dedicated server" : ZNet.instance.IsServer() ? "host" : "client";
            Plugin.Log.LogInfo($"Slow: {name} took {Ms(ms)} ms on this {role}"
                + (string.IsNullOrEmpty(more) ? "" : ", " + more) + ".");
        }

        private static string Ms(double ms) =>
            (ms < 10 ? System.Math.Round(ms, 1) : System.Math.Round(ms)).ToString(CultureInfo.InvariantCulture);

        // Once a frame: the garbage made, the collections, the frame statistics, and a note on a long frame.
        internal static void Frame()
        {
            var bytes = System.GC.GetTotalMemory(false);
            if (_lastHeap >= 0 && bytes > _lastHeap) _statGarbage += bytes - _lastHeap;
            _lastHeap = bytes;
            var collections = System.GC.CollectionCount(0);
            // The first frame has no earlier count to compare with, so it counts as no collection.
            var collected = _collections < 0 ? 0 : collections - _collections;
            _collections = collections;
            _lastCollected = collected > 0;
            var frame = UnityEngine.Time.unscaledDeltaTime;
            var now = UnityEngine.Time.realtimeSinceStartup;
            Tally(frame, now, collected);
            // Its own limit for this, not the shared note gap, so it does not crowd out the slow-tick notes.
            if (frame < LongFrame || now < _nextFrameNote) return;
            _nextFrameNote = now + FrameNoteGap;
            var heapMb = System.Math.Round(System.GC.GetTotalMemory(false) / (1024.0 * 1024.0))
                .ToString(CultureInfo.InvariantCulture);
            var gc = collected > 0
                ? $"a garbage collection finished in it, managed memory in use {heapMb} MB"
                : $"no garbage collection finished in it, managed memory in use {heapMb} MB";
            Report("the last whole frame (CysaRa and everything else)",
                frame * 1000.0,
                gc + "; so the game stood still that long; a Slow line just above names CysaRa work, and none means the time went elsewhere");
        }

        // Start of the current statistics window, -1 before the first frame.
        private static float _statsSince = -1f;

        private static void Tally(float frame, float now, int collected)
        {
            if (_statsSince < 0) _statsSince = now;
            var ms = frame * 1000.0;
            // Frames of 199 ms and longer all land in the last bucket.
            ++FrameBuckets[WholeMs(frame)];
            ++_statFrames;
            _statTotal += ms;
            _statCollections += collected;
            if (ms > 33.0) ++_statOver33;
            if (ms > SlowMs) ++_statOver50;
            if (ms > _statWorst) _statWorst = ms;
            // Reports after 60 s and at least 60 frames; until then the window keeps growing.
            if (now - _statsSince < StatsEvery || _statFrames < StatsMinFrames || Plugin.Log == null) return;
            var role = ZNet.instance == null ? "no world" : ZNet.instance.IsDedicated() ? "dedicated server" : ZNet.instance.IsServer() ? "host" : "client";
            Plugin.Log.LogInfo($"Frames: {_statFrames} in the last {Ms(now - _statsSince)} s on this {role}, average {Ms(_statTotal / _statFrames)} ms, "
                + $"99th percentile {Ms(Percentile(FrameBuckets, _statFrames, 0.99))} ms, worst {Ms(_statWorst)} ms, "
                + $"{_statOver33} over 33 ms, {_statOver50} over 50 ms, {_statCollections} garbage collection(s). "
                + "This counts the whole game, not only CysaRa. " + Garbage(_statFrames));
            System.Array.Clear(FrameBuckets, 0, FrameBuckets.Length);
            _statsSince = now; _statFrames = 0; _statOver33 = 0; _statOver50 = 0; _statCollections = 0; _statTotal = 0; _statWorst = 0;
        }

        // Kilobytes, to one decimal.
        private static string Kb(double bytes) =>
            (System.Math.Round(bytes / 1024, 1)).ToString(CultureInfo.InvariantCulture);

        // The garbage line of the frame report, by part and by tick, reset with it.
        private static string Garbage(int frames)
        {
            // Guards the divisions per frame below against zero.
            if (frames <= 0) return "";
            var rows = new List<KeyValuePair<string, long>>();
            long mine = 0;
            for (var i = 0; i < _parts; i++)
            {
                if (PartBytes[i] > 0) { rows.Add(new KeyValuePair<string, long>(PartNames[i], PartBytes[i])); mine += PartBytes[i]; }
                // Part bytes are cleared as they are read, so each report covers only its own
                // window.
                PartBytes[i] = 0;
            }
            foreach (var tick in TickBytes)
                if (tick.Value > 0) { rows.Add(tick); mine += tick.Value; }
            TickBytes.Clear();
            var all = _statGarbage;
            _statGarbage = 0;
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            var tops = new List<string>();
            for (var i = 0; i < rows.Count && tops.Count < GarbageTops; ++i)
                tops.Add(rows[i].Key + " " + Kb(rows[i].Value / (double)frames));
            return "Garbage made per frame: about " + Kb(all / (double)frames) + " KB by the whole game"
                + ", of it about " + Kb(mine / (double)frames) + " KB in the CysaRa ticks and timed parts"
                + "; the most, in KB a frame: " + (tops.Count == 0 ? "none" : string.Join(", ", tops.ToArray())) + ".";
        }

        // The frame's bucket: its length in whole milliseconds, capped at the last bucket.
        internal static int WholeMs(float seconds) =>
            System.Math.Min(FrameBuckets.Length - 1, System.Math.Max(0, (int)(seconds * 1000f)));

        internal static double Percentile(int[] buckets, int total, double share)
        {
            if (total <= 0) return 0;
            // At least one frame is needed; with 150 frames and 0.99, need is ceil(148.5) = 149.
            var need = System.Math.Max(1, (int)System.Math.Ceiling(total * share));
            var seen = 0;
            for (var i = 0; i < buckets.Length; i++)
            {
                seen += buckets[i];
                // Returns the bucket's upper edge: a frame of 12.4 ms sits in bucket 12 and reads
                // as 13 ms.
                if (seen >= need) return i + 1;
            }
            // Reached only when the buckets hold fewer than total frames.
            return buckets.Length;
        }

        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
        private static float _nextNote;
        private static double _heldWorst;
        private static string _heldWorstName;
        private static int _held;
        private static int _collections = -1;
        private const float LongFrame = 0.25f;       // a frame slower than 4 FPS is noted
        private const float FrameNoteGap = 10f;      // at most one long-frame note every ten seconds
        private static float _nextFrameNote;
        private const float StatsEvery = 60f;        // the frame-rate report, once a minute
        private const int StatsMinFrames = 60;       // no report on a run of fewer frames than this
        private const int GarbageTops = 10;          // the most parts and ticks named in the garbage report
        private const int StatBuckets = 200;         // one per millisecond of frame length, 0 to 199 ms
        private static readonly int[] FrameBuckets = new int[StatBuckets];
        private static int _statFrames, _statOver33, _statOver50, _statCollections;
        private static double _statTotal, _statWorst;
    }
}
