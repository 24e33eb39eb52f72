using System;
using System.Diagnostics;
using System.Globalization;

namespace CysaRa
{
    /// <summary>
    /// Times the work this mod adds, and reports the call that was slow. Detailed
    /// logging turns it on; otherwise the code below only tests one flag.
    /// </summary>
    internal static class Timing
    {
        /// <summary>
        /// Stopwatch ticks to milliseconds; with a 10 MHz clock one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

        internal const double SlowMs = 50;
        // The limit for repeating work on a client; a dedicated server uses SlowMs.
        internal const double ClientSlowMs = 5;
        /// <summary>
        /// Stays at SlowMs until Refresh runs and finds a client or host.
        /// </summary>
        internal static double TickSlowMs = SlowMs;
        // Slow calls are reported one line per period and the rest summarised.
        private const float NoteGap = 5f;

        // Copied from On by Refresh, so hot callers read a plain static.
        internal static bool Active;

        private static float _nextNote;
        private static int _held;
        private static double _heldWorst;
        private static string _heldWorstName;
        private const string CollectedTail = " (a garbage collection ran in that frame, so part of this may be the collection)";

        // Named parts measured by hand and summed per frame.
        private const int MaxParts = 128;
        private static int _parts;
        private static readonly string[] PartNames = new string[MaxParts];
        private static readonly double[] PartMs = new double[MaxParts];
        private static readonly int[] PartCalls = new int[MaxParts];

        // Whole-frame statistics.
        private const float LongFrame = 0.25f;
        private const float LongFrameGap = 10f;
        private const float StatsEvery = 60f;
        private const int StatsMinFrames = 60;
        private const int StatBuckets = 200;
        private static readonly int[] FrameBuckets = new int[StatBuckets];
        private static float _statsSince = -1f;
        private static int _statFrames;
        private static int _statOver33;
        private static int _statOver50;
        private static int _statCollections;
        private static double _statTotal;
        private static double _statWorst;
        private static float _nextFrameNote;
        private static bool _lastCollected;
        private static int _collections = -1;

        internal static bool On
        {
            get { return Plugin.DetailedLog != null && Plugin.DetailedLog.Value; }
        }

        internal static void Refresh()
        {
            Active = On;
            TickSlowMs = ZNet.instance != null && ZNet.instance.IsDedicated() ? SlowMs : ClientSlowMs;
        }

        /// <summary>
        /// Timestamp when detailed logging is on, 0 when it is off.
        /// </summary>
        internal static long Start() { return On ? Stopwatch.GetTimestamp() : 0L; }

        /// <summary>
        /// Reads the cached Active rather than On, so it skips the config lookup; it lags On until
        /// Refresh is called.
        /// </summary>
        internal static long Begin() { return Active ? Stopwatch.GetTimestamp() : 0L; }

        internal static double Since(long start)
        {
            // Call only with a nonzero start; a 0 start would measure from the clock's origin.
            return (Stopwatch.GetTimestamp() - start) * TicksToMs;
        }

        /// <summary>Ends a measurement and reports it when it was slow. Start returns 0 when logging is off.</summary>
        internal static void Stop(long start, string name)
        {
            if (start == 0) return;
            double ms = Since(start);
            if (ms >= SlowMs) Report(name, ms, null);
        }

        /// <summary>A separate limit for work that repeats every cycle, reported through Note.</summary>
        internal static void Check(long start, string name)
        {
            if (start == 0) return;
            double ms = Since(start);
            if (ms >= TickSlowMs) Note(name, ms);
        }

        /// <summary>A reading measured elsewhere, reported at most once per period.</summary>
        internal static void Note(string name, double ms)
        {
            // Before the first Frame call there is no collection count yet, so no collection is
            // claimed.
            Note(name, ms, _collections < 0 ? false : System.GC.CollectionCount(0) != _collections);
        }

        private static void Note(string name, double ms, bool collected)
        {
            if (collected) name += CollectedTail;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Within the gap only the count and the worst call are kept; the next reported line
            // carries them.
            if (now < _nextNote)
            {
                _held++;
                if (ms > _heldWorst) { _heldWorst = ms; _heldWorstName = name; }
                return;
            }
            _nextNote = now + NoteGap;
            string more = null;
            if (_held > 0)
            {
                more = _held + " more slow call(s) since the last line were left out, the worst " + Ms(_heldWorst) +
                       " ms in " + (_heldWorstName != null ? _heldWorstName : "something");
            }
            _held = 0;
            _heldWorst = 0;
            _heldWorstName = null;
            Report(name, ms, more);
        }

        internal static void Report(string name, double ms, string more)
        {
            if (Plugin.Log == null) return;
            string where = Where();
            Plugin.Log.LogInfo("Slow: " + name + " took " + Ms(ms) + " ms on this " + where +
                (string.IsNullOrEmpty(more) ? "" : ", " + more) + ".");
        }

        private static string Where()
        {
            // A host is checked after a dedicated server, since IsServer is also true for the
            // latter.
            return ZNet.instance == null ? "no world" : ZNet.instance.IsDedicated() ? "dedicated server" : ZNet.instance.IsServer() ? "host" : "client";
        }

        // One decimal below ten, a whole number above, always with a point.
        private static string Ms(double ms)
        {
            return (ms < 10 ? System.Math.Round(ms, 1) : System.Math.Round(ms))
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Registers a named part to measure by hand; -1 once all slots are taken.</summary>
        internal static int Part(string name)
        {
            // Slots are never freed, so registering a part on every call would use them all up;
            // register once and keep the index.
            if (_parts >= MaxParts) return -1;
            PartNames[_parts] = name;
            return _parts++;
        }

        internal static void Add(int part, long start)
        {
            if (start == 0 || part < 0) return;
            PartMs[part] += Since(start);
            PartCalls[part]++;
        }

        /// <summary>Reports each part that spent long in this frame and starts the next frame at zero.</summary>
        internal static void EndFrame()
        {
            for (int i = 0; i < _parts; i++)
            {
                double ms = PartMs[i];
                if (ms >= TickSlowMs)
                {
                    int calls = PartCalls[i];
                    string name = calls > 1 ? PartNames[i] + " (" + calls + " calls in one frame)" : PartNames[i];
                    // Uses the collection flag set by Frame for this frame, since parts are summed
                    // over the whole frame.
                    Note(name, ms, _lastCollected);
                }
                PartMs[i] = 0;
                PartCalls[i] = 0;
            }
        }

        internal static int WholeMs(float seconds)
        {
            // Clamped to 0 to 199, so any frame of 199 ms or more lands in the last bucket; 0.0427
            // s gives bucket 42.
            return System.Math.Min(StatBuckets - 1, System.Math.Max(0, (int)(seconds * 1000f)));
        }

        /// <summary>The upper edge in ms of the bucket where the given share of frames is reached.</summary>
        internal static double Percentile(int[] buckets, int total, double share)
        {
            if (total <= 0) return 0;
            // At least one frame is wanted, so a tiny total still finds a bucket; 150 frames at
            // 0.99 want 149.
            int wanted = System.Math.Max(1, (int)System.Math.Ceiling(total * share));
            int seen = 0;
            for (int i = 0; i < buckets.Length; i++)
            {
                seen += buckets[i];
                // Bucket i holds frames of i to just under i+1 ms, so its upper edge is i + 1.
                if (seen >= wanted) return i + 1;
            }
            return buckets.Length;
        }

        private static void Tally(float frame, float now, int collected)
        {
            if (_statsSince < 0f) _statsSince = now;
            double ms = frame * 1000.0;
            FrameBuckets[WholeMs(frame)]++;
            _statFrames++;
            _statTotal += ms;
            _statCollections += collected;
            if (ms > 33) _statOver33++;
            if (ms > SlowMs) _statOver50++;
            if (ms > _statWorst) _statWorst = ms;

            // A line needs both a minute and at least 60 frames, so a stalled game does not print
            // a line from a few long frames.
            if (now - _statsSince < StatsEvery || _statFrames < StatsMinFrames || Plugin.Log == null) return;

            Plugin.Log.LogInfo("Frames: " + _statFrames + " in the last " + Ms(now - _statsSince) + " s on this " + Where() +
                ", average " + Ms(_statTotal / _statFrames) + " ms, 99th percentile " + Ms(Percentile(FrameBuckets, _statFrames, 0.99)) +
                " ms, worst " + Ms(_statWorst) + " ms, " + _statOver33 + " over 33 ms, " + _statOver50 + " over 50 ms, " +
                _statCollections + " garbage collection(s). This counts the whole game, not only CysaRa.");

            Array.Clear(FrameBuckets, 0, FrameBuckets.Length);
            _statsSince = now;
            _statFrames = 0;
            _statOver33 = 0;
            _statOver50 = 0;
            _statCollections = 0;
            _statTotal = 0;
            _statWorst = 0;
        }

        /// <summary>Called once per frame: counts collections, keeps frame statistics and reports a frame that stood still.</summary>
        internal static void Frame()
        {
            int count = System.GC.CollectionCount(0);
            // The first call only records a baseline and counts no collection.
            int collected = _collections < 0 ? 0 : count - _collections;
            _collections = count;
            _lastCollected = collected > 0;

            float frame = UnityEngine.Time.unscaledDeltaTime;
            float now = UnityEngine.Time.realtimeSinceStartup;
            Tally(frame, now, collected);

            // Only frames of a quarter second or more, at most one line every ten seconds.
            if (frame < LongFrame || now < _nextFrameNote) return;
            _nextFrameNote = now + LongFrameGap;

            string memory = System.Math.Round(System.GC.GetTotalMemory(false) / (1024.0 * 1024.0)).ToString(CultureInfo.InvariantCulture);
            string gc = collected > 0
                ? "a garbage collection finished in it, managed memory in use " + memory + " MB"
                : "no garbage collection finished in it, managed memory in use " + memory + " MB";
            Report("the last whole frame (CysaRa and everything else)", frame * 1000.0,
                gc + "; so the game stood still that long; a Slow line just above names CysaRa work, and none means the time went elsewhere");
        }
    }
}
