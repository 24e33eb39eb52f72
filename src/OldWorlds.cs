using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A world made before these places existed will never generate them on its own,
/// because the game places locations once, when the world is new.
///
/// This gives an existing world the same thing: when you host a world that is already
/// made, the places it is missing are put into land nobody has been to yet.
///
///   - Only zones that nobody has generated, and that hold no place yet, get anything.
///     Zones you have explored, and buildings you have made, are never touched.
///   - Only on the host, and only once per world while you are there.
///   - Every place CysaRa adds goes through the same distance, biome, altitude and
///     terrain checks the game's own placement uses.
///   - The work is spread over several ticks, and a failure stops the seeding and leaves
///     the world as it was.
/// </summary>
internal static class OldWorlds
{
    /// <summary>
    /// Putting new places into a world afterwards changes a world that already exists,
    /// and that world is what the host and everyone with them knew.
    /// </summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// Upper bound on random spots tried for one place, so a place that fits nowhere ends after
    /// this many draws instead of looping forever.
    /// </summary>
    private const int Tries = 60000;

    private static ZoneDone _zoneDone;
    private static PutLocation _putLocation;
    private static bool _lookedUp;

    private static bool _done;
    private static float _next;
    private static float _waitingSince;
    private static bool _moaned;

    /// <summary>
    /// How long one piece of this is allowed to take.
    /// </summary>
    private const float SliceSeconds = 0.004f;

    /// <summary>
    /// True from the moment Seed fills Pending until StopSeeding; while it holds, Tick does nothing
    /// but Continue.
    /// </summary>
    private static bool _seeding;
    private static int _tries;
    private static int _placed;
    private static System.Random _dice;
    /// <summary>
    /// Places still to scatter, worked from the front; the head stays here until Scatter finishes
    /// it, so a place cut short by the clock resumes next tick.
    /// </summary>
    private static readonly List<ZoneSystem.ZoneLocation> Pending = new();
    /// <summary>
    /// One "prefab xN" entry per place that got at least one copy, for the closing log line.
    /// </summary>
    private static readonly List<string> Added = new();
    private static readonly Stopwatch Slice = new();

    /// <summary>
    /// Looks the game's own methods up by name, once.
    /// </summary>
    private static bool Ready()
    {
        // The lookup runs only once even when it fails, so a missing method gives one warning
        // rather than one every tick.
        if (!_lookedUp)
        {
            _lookedUp = true;

            _zoneDone = SafeAccess.Call<ZoneDone>(typeof(ZoneSystem), "IsZoneGenerated", typeof(Vector2s));

            _putLocation = SafeAccess.Call<PutLocation>(
                typeof(ZoneSystem), "RegisterLocation",
                typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool));

            if (_zoneDone == null || _putLocation == null)
            {
                Plugin.Log.LogWarning(
                    "CysaRa could not reach the game's own location placing, so new places cannot be put into an old world and it is left exactly as it was. Everything else still works.");
            }
        }

        return _zoneDone != null && _putLocation != null;
    }

    /// <summary>
    /// False when Enabled was never assigned as well as when it is off.
    /// </summary>
    internal static bool On => Enabled is { Value: true };

    /// <summary>
    /// Clears every per-world flag so the next world hosted in the same session is checked afresh.
    /// </summary>
    internal static void Forget()
    {
        _done = false;
        _waitingSince = 0f;
        _moaned = false;
        StopSeeding();
    }

    /// <summary>
    /// Put the seeding back the way a world waits for it: alone.
    /// </summary>
    private static void StopSeeding()
    {
        _seeding = false;
        Pending.Clear();
        Added.Clear();
        _dice = null;
        _tries = 0;
        _placed = 0;
    }

    /// <summary>
    /// Called on a timer from the tick loop while a host is there.
    /// </summary>
    internal static void Tick()
    {
        // An unfinished scatter goes ahead on every call, skipping the two-second wait that only
        // paces the check for whether seeding is needed.
        if (_seeding)
        {
            Continue();
            return;
        }

        if (!On || _done || Time.time < _next) return;
        // The readiness checks below run at most every two seconds.
        _next = Time.time + 2f;

        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || ZNet.instance == null) return;

        // Marks the first tick spent waiting, measured from the start of the host's wait, for the
        // five-minute warning below.
        if (_waitingSince <= 0f) _waitingSince = Time.time;

        if (!ZNet.instance.IsServer())
        {
            // A client never seeds, so it stops asking for the rest of the session.
            _done = true;
            Plugin.Log.LogInfo(
                "New places for an old world are decided by whoever hosts, so this client leaves it alone. Ask the host to turn it on.");
            return;
        }

        // The game works out where every location goes once, for a world that is new.
        // Before that is done the map is empty, so there is no way to tell which places
        // this world is missing yet. Trying again a little later is cheaper than guessing.
        if (!zones.LocationsGenerated)
        {
            // 300 seconds; the warning is given once, and the check keeps running after it.
            if (Time.time - _waitingSince > 300f && !_moaned)
            {
                _moaned = true;
                Plugin.Log.LogWarning(
                    "Five minutes waiting for the game to finish working out where places go, so no new places have been put into this world yet. It will still happen the moment the game is done.");
            }
            return;
        }

        SeedIfOld(zones);
    }

    internal static void SeedIfOld(ZoneSystem zones)
    {
        try { Seed(zones); }
        catch (Exception ex)
        {
            _done = true;
            Plugin.Log.LogWarning(
                "Could not put new places into this old world, so it stays exactly as it was and everything else still works. " + ex.Message);
        }
    }

    private static void Seed(ZoneSystem zones)
    {
        // Repeats the Tick checks because this entry point is internal and may be called on its
        // own.
        if (!On || _done || zones == null || !zones.LocationsGenerated) return;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (!Ready()) return;

        // Set before the work begins, so a throw below still counts as done and is not retried
        // every tick.
        _done = true;

        // What this world already has, counted once.
        Dictionary<string, int> have = new();
        foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> it in zones.m_locationInstances)
        {
            // Instances with no location or no prefab name are not counted.
            string prefab = it.Value.m_location?.m_prefabName ?? "";
            if (prefab.Length == 0) continue;

            have[prefab] = have.TryGetValue(prefab, out int n) ? n + 1 : 1;
        }

        // Clears anything left over from an earlier run before the list is filled again.
        StopSeeding();
        foreach (ZoneSystem.ZoneLocation place in zones.m_locations)
        {
            if (place == null || !place.m_enable || place.m_prefabName == null) continue;
            // Only this mod's own places, marked by the prefix; the game's places are never added.
            if (!place.m_prefabName.StartsWith("MP_")) continue;
            // Any single copy already in the world counts as present, so a world that has some of
            // a place's quantity gets none added.
            if (have.ContainsKey(place.m_prefabName)) continue;

            Pending.Add(place);
        }

        // Set even when Pending is empty, so the next tick logs that nothing was needed and clears
        // state.
        _seeding = true;
    }

    /// <summary>
    /// Places what is missing, for as long as the frame allows.
    /// </summary>
    /// <remarks>
    /// The same _dice and _tries are kept across calls, so a scatter stopped by the clock
    /// picks up exactly where it left off, and the places it puts are the same ones it
    /// was going to put.
    /// </remarks>
    private static void Continue()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (!On || zones == null || WorldGenerator.instance == null
            || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            // The host or world went away mid-scatter: the work is dropped, and _done is reset so
            // it can be started again later.
            StopSeeding();
            _done = false; // a world that is gone can still be thought about again
            return;
        }

        try
        {
            // Restarted every tick rather than kept running: the stopwatch should only be
            // running while the work is.
            Slice.Reset();
            Slice.Start();

            while (Pending.Count > 0 && Slice.Elapsed.TotalSeconds < SliceSeconds)
            {
                ZoneSystem.ZoneLocation place = Pending[0];
                // False means the clock ran out inside this place; it stays at the head of Pending
                // with its dice and counters kept.
                if (!Scatter(zones, place, Slice)) break; // clock up, carry on next tick

                if (_placed > 0) Added.Add(place.m_prefabName + " x" + _placed);
                Pending.RemoveAt(0);
                // Reset only after a place is finished, which keeps its random sequence unbroken
                // across ticks.
                _dice = null; // the next place starts its own dice again
                _tries = 0;
                _placed = 0;
            }
            Slice.Stop();

            // More places remain, so the report waits until the list is empty.
            if (Pending.Count > 0) return;

            if (Added.Count > 0)
            {
                Plugin.Log.LogInfo(
                    "This world was made before these places existed, so they were put into land nobody has walked yet: " +
                    string.Join(", ", Added.ToArray()) +
                    ". Ground you have already explored or built on is untouched, and nothing already standing was moved.");
            }
            else
            {
                Plugin.Log.LogInfo("Nothing new to put into this world: every place CysaRa adds is already in its map.");
            }
            StopSeeding();
        }
        catch (Exception ex)
        {
            StopSeeding();
            Plugin.Log.LogWarning(
                "Could not put new places into this old world, so it stays exactly as it was and everything else still works. " + ex.Message);
        }
    }

    /// <summary>
    /// Whether a copy of this place is already close to the spot, so scattered places do
    /// not pile up the way one prefab with many copies is spread on a new world.
    /// </summary>
    private static bool Similar(ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 spot)
    {
        float d = location.m_minDistanceFromSimilar;
        // A zero or negative spacing puts no limit on neighbours.
        if (d <= 0f) return false;

        string group = location.m_group ?? "";
        foreach (ZoneSystem.LocationInstance it in zones.m_locationInstances.Values)
        {
            ZoneSystem.ZoneLocation theirs = it.m_location;
            if (theirs == null) continue;
            bool same = theirs.m_prefabName == location.m_prefabName;
            // An empty group is never matched, so places with no group are compared by prefab name
            // only.
            bool sameGroup = group.Length > 0 && theirs.m_group == group;
            if (!same && !sameGroup) continue;
            // Horizontal distance only, so height differences do not count.
            if (Utils.DistanceXZ(it.m_position, spot) < d) return true;
        }
        return false;
    }

    /// <summary>
    /// Scatters one place the way the game does when it fills a zone.
    /// </summary>
    /// <remarks>
    /// The same rules the game's own placement applies (distance from the centre,
    /// distance from similar places, biome, altitude, terrain), with the distances
    /// scaled to the world's shape.
    /// </remarks>
    private static bool Scatter(ZoneSystem zones, ZoneSystem.ZoneLocation location, Stopwatch slice)
    {
        // A negative quantity counts as zero and the place finishes at once.
        int wanted = Mathf.Max(0, location.m_quantity);
        if (wanted == 0) return true;

        if (_dice == null)
        {
            // The same seed every time, so a given world gets the same result every
            // time this is run.
            _dice = new System.Random(location.m_prefabName.GetStableHashCode());
            _tries = 0;
            _placed = 0;
        }

        System.Random rnd = _dice;

        float range = WorldShape.Layout;
        // The game's distances adjusted for the world shape; a max of zero or less means no outer
        // limit, as in the test below.
        float min = WorldShapeMath.Scaled(location.m_minDistance, WorldShape.PlaceScale);
        float max = WorldShapeMath.Scaled(location.m_maxDistance, WorldShape.PlaceScale);

        while (_tries < Tries && _placed < wanted)
        {
            // The clock is read only every 64 tries to keep its cost out of the loop.
            if ((_tries & 63) == 0 && slice.Elapsed.TotalSeconds >= SliceSeconds)
                return false; // what remains is worked through on a later tick

            // Both coordinates are uniform over the square from -range to +range; spots outside
            // the distance ring are thrown away below.
            float ax = (float)(rnd.NextDouble() * 2.0 - 1.0) * range;
            float az = (float)(rnd.NextDouble() * 2.0 - 1.0) * range;

            Vector3 pos = new(ax, 0f, az);
            float dist = pos.magnitude;

            if (dist >= min && !(max > 0f && dist > max))
            {
                Vector2s zone = ZoneSystem.GetZone(pos);

                // A zone that has been generated, or one that already has a place in it
                // from this same world, is never touched.
                if (!_zoneDone(zones, zone) && !zones.m_locationInstances.ContainsKey(zone))
                {
                    Heightmap.Biome biome =
                        WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);

                    if ((location.m_biome & biome) != 0)
                    {
                        float height = WorldGenerator.instance.GetHeight(pos.x, pos.z);
                        // Altitude is measured from sea level, which is what the minimum and
                        // maximum altitude mean.
                        float alt = height - zones.m_waterLevel;

                        if (alt >= location.m_minAltitude && alt <= location.m_maxAltitude)
                        {
                            WorldGenerator.instance.GetTerrainDelta(
                                pos, location.m_exteriorRadius, out float delta, out Vector3 slope);

                            bool flat = delta <= location.m_maxTerrainDelta &&
                                        delta >= location.m_minTerrainDelta;

                            if (flat && VillageSite.Fits(location.m_prefabName, pos)
                                && !Similar(zones, location, pos))
                            {
                                if (!BossAltarSpacing.Crowded(zones, location.m_prefabName, pos, out _))
                                {
                                    // The game's own placement of one location: the spot
                                    // takes the ground's height and the method records it.
                                    pos.y = height;
                                    // Registered only after every check passes; false marks it as
                                    // not yet generated, so the zone builds it when a player first
                                    // gets there.
                                    _putLocation(zones, location, pos, false);

                                    // Counted only when the zone now really holds this location,
                                    // since the register call may not have recorded it.
                                    if (zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance put)
                                        && put.m_location == location)
                                    {
                                        _placed++;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A successful spot counts as a try too, so Tries limits all draws.
            _tries++;
        }

        return true;
    }

    private delegate bool ZoneDone(ZoneSystem zones, Vector2s zone);

    private delegate void PutLocation(
        ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated);
}

/// <summary>
/// Forgets the seeding state when a session ends.
/// </summary>
[HarmonyPatch]
internal static class OldWorldsPatches
{
    /// <summary>
    /// Runs after every session ends, host or client, so a later world starts clean.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static void ForgetOnLeaving() => OldWorlds.Forget();
}
