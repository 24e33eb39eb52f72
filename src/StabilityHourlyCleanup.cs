using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Every hour the game collects the resources that are no longer in use.
/// On a server this can freeze a frame.
///
/// This fix changes two things and leaves the collection itself alone.
/// First, while players are on a dedicated server, a collection that comes
/// due waits until the server has been empty for 2 minutes, for at most 12
/// hours. Second, every collection is watched, so the diagnostics can show
/// what it costs and how much memory it frees.
/// </summary>
[HarmonyPatch]
internal static class StabilityHourlyCleanup
{
    /// <summary>
    /// How long the server must be empty before a held collection runs.
    /// </summary>
    internal const double QuietSeconds = 120d;
    internal const double LongestHoldHours = 12d;

    /// <summary>
    /// The game's hourly interval, one second short, used to test whether a
    /// collection is due.
    /// </summary>
    internal const double DueSeconds = 300d * 12d - 1d;

    /// <summary>
    /// Null when the field cannot be found. The hold then stands aside and the game keeps its own
    /// schedule.
    /// </summary>
    private static readonly AccessTools.FieldRef<Game, DateTime>
        LastCollect = SafeAccess.FieldRef<Game, DateTime>("m_lastCollectResources");

    /// <summary>
    /// The last time somebody was on the server. It starts at boot.
    /// </summary>
    private static DateTime _lastSeenPlayers = DateTime.UtcNow;

    /// <summary>
    /// True while a due collection is held back. The game's check is skipped for as long as it
    /// stays true.
    /// </summary>
    private static bool _holding;
    private static DateTime _heldSince;
    /// <summary>
    /// Set while the held collection runs, so the prefix lets that one call through.
    /// </summary>
    private static bool _runningHeld;

    private const float WatchSeconds = 3f;

    /// <summary>When the current watch ends, or -1 when nothing is being watched.</summary>
    private static float _watchUntil = -1f;
    private static float _longest;
    private static long _managedBefore;
    private static long _nativeBefore;

    internal static int Holds;
    internal static int HeldRuns;
    internal static long LastManagedFreed;
    internal static long LastNativeFreed;
    /// <summary>
    /// Test switches. PilotDedicated acts like a dedicated server, and PilotPlayers, when 0 or
    /// more, stands in for the peer count.
    /// </summary>
    internal static bool PilotDedicated;
    private static string _why = "";
    internal static double LastStallMs = -1d;
    internal static int PilotPlayers = -1;

    internal static bool Holding => _holding;
    internal static bool Watching => _watchUntil > 0f;

    /// <summary>
    /// Applies only on a dedicated server, or when the pilot flag asks to
    /// act like one.
    /// </summary>
    internal static bool Applies
    {
        get
        {
            if (!StabilityFixes.On(StabilityFixes.HourlyCleanup) || ZNet.instance == null)
            {
                return false;
            }

            // The pilot flag lets a single-player test use the same gate as
            // a real dedicated server.
            return ZNet.instance.IsDedicated() || PilotDedicated;
        }
    }

    /// <summary>
    /// The hold rule. A collection waits while somebody is on, or while the
    /// server has been empty for less than the quiet time. It never waits
    /// past the longest hold.
    /// </summary>
    internal static bool Hold(int players, double quietSeconds, double heldHours)
    {
        // The longest-hold limit comes first, so a collection can run after 12 hours even while
        // players are on.
        if (heldHours >= LongestHoldHours)
        {
            return false;
        }

        return players > 0 || quietSeconds < QuietSeconds;
    }

    internal static int Players()
    {
        if (PilotPlayers >= 0)
        {
            return PilotPlayers;
        }

        var znet = ZNet.instance;
        return znet != null ? znet.GetPeers().Count : 0;
    }

    /// <summary>
    /// Every call with players on resets the empty time to zero. That means a player who passes
    /// through restarts the 2 minutes.
    /// </summary>
    private static double QuietFor()
    {
        if (Players() > 0)
        {
            _lastSeenPlayers = DateTime.UtcNow;
            return 0d;
        }

        return (DateTime.UtcNow - _lastSeenPlayers).TotalSeconds;
    }

    internal static bool Due(Game game)
    {
        if (game == null || LastCollect == null)
        {
            return false;
        }

        // LastCollect is compared against local time, DateTime.Now, unlike the hold timers, which
        // use UTC.
        return DateTime.Now - TimeSpan.FromSeconds(DueSeconds) > LastCollect(game);
    }

    /// <summary>
    /// Runs before the game's periodic check. In the game, the check and the
    /// collection are one call, so this prefix decides whether the call may
    /// go ahead. A held collection is skipped here and then run later by
    /// Tick.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
    private static bool HoldWhilePeopleAreOn(Game __instance)
    {
        if (_runningHeld)
        {
            return true;
        }

        // If the game's timer field cannot be read, the game keeps its own
        // schedule.
        if (!Applies || LastCollect == null)
        {
            return true;
        }

        try
        {
            if (_holding)
            {
                // A collection is already waiting, so the game's own check
                // is skipped.
                return false;
            }

            if (!Due(__instance))
            {
                return true;
            }

            var players = Players();

            // When nobody is on, the collection runs normally.
            if (!Hold(players, QuietFor(), 0d))
            {
                _why = "the hourly check found the server empty";
                return true;
            }

            _holding = true;
            _heldSince = DateTime.UtcNow;
            Holds++;

            Plugin.Log.LogInfo(
                $"The hourly memory cleanup is due, but {players} player(s) are on, and it can freeze the " +
                "server for half a second. Fix hourly cleanup stall holds it until nobody has been on for " +
                "2 minutes, or 12 hours at most.");
            return false;
        }
        catch (Exception ex)
        {
            StabilityFixes.WarnOnce(
                "hourly",
                "Fix hourly cleanup stall could not read the game's cleanup timer, so the game cleans up on " +
                "its own schedule: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Called every few seconds by the stability timer. When the hold rule
    /// no longer applies, the held collection runs here.
    /// </summary>
    internal static void Tick()
    {
        if (!_holding)
        {
            return;
        }

        var game = Game.instance;

        // When the game is gone or the fix is turned off, the hold is dropped without running. The
        // game's own check then takes over again.
        if (game == null || !Applies)
        {
            _holding = false;
            return;
        }

        var heldHours = (DateTime.UtcNow - _heldSince).TotalHours;
        var quiet = QuietFor();

        if (Hold(Players(), quiet, heldHours))
        {
            return;
        }

        _holding = false;
        _why = heldHours >= LongestHoldHours
            ? $"it had waited {(int)LongestHoldHours} hours"
            : $"nobody had been on for {(int)quiet} seconds";

        // The game's own check is held back, so the collection runs here.
        RunHeld(game);
    }

    internal static void RunHeld(Game game)
    {
        _runningHeld = true;
        try
        {
            HeldRuns++;
            game.CollectResources(false);
        }
        finally
        {
            _runningHeld = false;
        }
    }

    /// <summary>
    /// Drops a hold that is still in force.
    /// </summary>
    internal static void Release() => _holding = false;

    /// <summary>
    /// The watch starts at every collection, held or not, so the cost can be measured on any
    /// server.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Game), nameof(Game.CollectResources))]
    private static void StartWatch()
    {
        // Every collection is measured, whether or not this server holds
        // collections back.
        if (!StabilityFixes.On(StabilityFixes.HourlyCleanup) && !PilotDedicated)
        {
            return;
        }

        _managedBefore = GC.GetTotalMemory(false);
        _nativeBefore = NativeMemory();
        _longest = 0f;
        _watchUntil = Time.realtimeSinceStartup + WatchSeconds;
    }

    internal static void EveryFrame()
    {
        if (_watchUntil <= 0f)
        {
            return;
        }

        // Unscaled time is used, so the stall shows in milliseconds even under time scaling.
        var frame = Time.unscaledDeltaTime * 1000f;
        if (frame > _longest)
        {
            _longest = frame;
        }

        if (Time.realtimeSinceStartup < _watchUntil)
        {
            return;
        }

        // Setting -1 ends the watch, so the summary is logged once for each collection.
        _watchUntil = -1f;
        LastStallMs = _longest;

        var managed = GC.GetTotalMemory(false);
        var native = NativeMemory();
        // A positive number means memory was freed. A negative one means the memory grew during
        // the watch.
        LastManagedFreed = _managedBefore - managed;
        LastNativeFreed = _nativeBefore - native;

        var why = _why.Length > 0 ? $" It ran because {_why}." : "";
        _why = "";

        Plugin.Log.LogInfo(
            $"Memory cleanup: the longest frame in the {WatchSeconds} seconds after it took {_longest:0} ms. " +
            $"Managed memory went from {Mb(_managedBefore)} to {Mb(managed)} MB, engine memory from " +
            $"{Mb(_nativeBefore)} to {Mb(native)} MB.{why}");
    }

    private static long NativeMemory()
    {
        try
        {
            return UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
        }
        catch (Exception)
        {
            // When the profiler call fails, the engine memory reads as 0, and the freed amount is
            // then not meaningful.
            return 0L;
        }
    }

    /// <summary>
    /// Bytes to mebibytes with one decimal, so 1572864 bytes shows as 1.5.
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0");
}
