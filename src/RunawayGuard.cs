using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps runaway item drops off the world.
    ///
    /// When an item drop wakes with no position given, at the centre of the
    /// world, or when copies of it keep appearing on the very same spot in
    /// many frames within a minute, the copy is woken with its network set-up
    /// held back. It then never reaches the world and is never saved.
    ///
    /// On the server, item drops already buried at the centre of the world
    /// are cleared now and then.
    /// </summary>
    [HarmonyPatch]
    internal static class RunawayGuard
    {
        private struct Spot
        {
            internal float Start;
            internal int Count;
            internal int Frame;
        }

        /// <summary>
        /// Set once anything inside the guard throws; from then on both the wake check and the
        /// server sweep do nothing for the rest of the session.
        /// </summary>
        private static bool _broken;
        internal static int Kept;
        internal static int Cleared;

        /// <summary>
        /// Keyed by RunawayMath.SpotKey, so two different prefabs on the same spot are counted
        /// apart.
        /// </summary>
        private static readonly Dictionary<long, Spot> Spots = new Dictionary<long, Spot>();
        /// <summary>
        /// Reused scratch list, since the dictionary cannot be changed while it is being walked.
        /// </summary>
        private static readonly List<long> Stale = new List<long>();
        /// <summary>
        /// Per prefab, when a log line was last written; a new line is only written once the
        /// earlier one is no longer fresh.
        /// </summary>
        private static readonly Dictionary<string, float> LastTold = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Per prefab, how many copies were held back this session; this keeps counting while the
        /// log line is being rate-limited.
        /// </summary>
        private static readonly Dictionary<string, int> Held = new Dictionary<string, int>(StringComparer.Ordinal);

        // ZNetView.m_ghostInit, read where it exists.
        private static readonly AccessTools.FieldRef<bool> GhostInit = SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_ghostInit");

        /// <summary>
        /// Reused buffer for the sector search, cleared before and after each sweep.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();
        /// <summary>
        /// Below zero means the first server tick has not yet been seen.
        /// </summary>
        private static float _nextClean = -1f;

        /// <summary>
        /// Runs before ZNetView.Awake. An item drop that woke at the centre
        /// of the world, or that is over the cap for its spot, is woken with
        /// ZNetView.m_forceDisableInit set, so it never gets a ZDO. Objects
        /// woken for an existing ZDO are left alone.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static void Before(ZNetView __instance, ref bool __state)
        {
            __state = false;
            // Skipped when another part already holds init back, when the object is being woken
            // for an existing ZDO (loaded or received), or during ghost init; in those cases a
            // copy is not being newly placed.
            if (_broken || __instance == null || !StabilityFixes.On(StabilityFixes.RunawayItems)
                || ZNetView.m_forceDisableInit || ZDOMan.instance == null || ZNetView.m_initZDO != null
                || (GhostInit != null && GhostInit()))
            {
                return;
            }

            // Any throw here sets _broken, so one bad object stops the guard instead of failing
            // every later wake.
            try
            {
                if (__instance.GetComponent<ItemDrop>() == null)
                {
                    return;
                }

                var position = __instance.transform.position;

                string why = null;
                var made = 0;

                if (RunawayMath.AtOrigin(position))
                {
                    why = "with no place given, so it landed at the centre of the world";
                }
                else
                {
                    // Only drops away from the centre are counted; a centre drop is held back at
                    // once without touching the spot table.
                    made = Count(Utils.GetPrefabName(__instance.gameObject).GetStableHashCode(), position);
                    if (RunawayMath.OverCap(made))
                    {
                        why = "on the very same spot in " + made + " frames within a minute";
                    }
                }

                if (why == null)
                {
                    return;
                }

                // Static flag read by ZNetView.Awake itself; After must clear it, or every object
                // woken later would also be left without a ZDO.
                ZNetView.m_forceDisableInit = true;
                // Tells the postfix that this wake set the flag, so it only clears a flag it set.
                __state = true;
                Kept++;
                Tell(__instance, position, why);
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning("Runaway guard stands down for this session, it tripped over an object: " + ex.Message);
            }
        }

        /// <summary>
        /// The counterpart of <see cref="Before" />. Clears the flag again and
        /// makes the held-back copy's body kinematic.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static void After(ZNetView __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }

            ZNetView.m_forceDisableInit = false;

            var body = __instance != null ? __instance.GetComponent<Rigidbody>() : null;
            if (body != null)
            {
                // With no ZDO the copy is never synced, so its physics is stopped from then on.
                body.isKinematic = true;
            }
        }

        private static int Count(int prefab, Vector3 at)
        {
            var now = Time.realtimeSinceStartup;
            var key = RunawayMath.SpotKey(prefab, at);

            Spot spot;
            // A missing entry or a window that is no longer fresh starts a new window with a count
            // of zero.
            if (!Spots.TryGetValue(key, out spot) || !RunawayMath.Fresh(spot.Start, now))
            {
                spot = new Spot { Start = now, Count = 0, Frame = -1 };
            }

            // Counted once per frame.
            var frame = Time.frameCount;
            // Several copies made in one frame add only one to the count; a spot has to keep
            // getting copies across many frames to reach the cap.
            if (spot.Frame != frame)
            {
                spot.Frame = frame;
                spot.Count++;
            }
            Spots[key] = spot;

            // Past a point, spots that are no longer fresh go.
            if (Spots.Count > 2048)
            {
                Stale.Clear();
                foreach (var kv in Spots)
                {
                    if (!RunawayMath.Fresh(kv.Value.Start, now))
                    {
                        Stale.Add(kv.Key);
                    }
                }

                foreach (var key2 in Stale)
                {
                    Spots.Remove(key2);
                }
                Stale.Clear();
            }

            return spot.Count;
        }

        /// <summary>
        /// One log line with the spot, its zone and who made the copy,
        /// rate-limited per prefab.
        /// </summary>
        private static void Tell(ZNetView view, Vector3 at, string why)
        {
            var name = Utils.GetPrefabName(view.gameObject);

            // A missing name reads as zero, so the first copy is stored as 1.
            int held;
            Held.TryGetValue(name, out held);
            Held[name] = held + 1;

            var now = Time.realtimeSinceStartup;
            float last;
            // The count is still raised above this point, so the next line that gets written
            // reports every copy held back while the log was quiet.
            if (LastTold.TryGetValue(name, out last) && RunawayMath.Fresh(last, now))
            {
                return;
            }
            LastTold[name] = now;

            var zone = ZoneSystem.GetZone(at);
            Plugin.Log.LogWarning("Runaway guard: something made " + name + " " + why + " ("
                + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.y) + ", " + Mathf.RoundToInt(at.z)
                + ", zone " + zone.x + ", " + zone.y + "), so the copies past the cap stay off the world and are never saved. Held back this session: "
                + (held + 1) + ". Made by: " + Caller());
        }

        /// <summary>
        /// Who made the copy: up to six stack frames, leaving out this class,
        /// UnityEngine, Harmony and System.
        /// </summary>
        private static string Caller()
        {
            try
            {
                // Skips the first three frames so the guard and the patched Awake are not shown;
                // the filter below drops any that remain.
                var frames = new System.Diagnostics.StackTrace(3, false).GetFrames();
                if (frames == null)
                {
                    return "unknown";
                }

                var line = new System.Text.StringBuilder();
                var shown = 0;
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    var type = method != null ? method.DeclaringType : null;
                    // Frames from this class, Unity, Harmony and System are left out so the chain
                    // shows game or mod code.
                    if (type == null || type == typeof(RunawayGuard) || type.Namespace == "UnityEngine"
                        || type.Namespace == "HarmonyLib" || type.FullName.StartsWith("System.", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (shown > 0)
                    {
                        line.Append(" < ");
                    }
                    line.Append(type.Assembly.GetName().Name).Append(':').Append(type.FullName).Append('.').Append(method.Name);

                    shown++;
                    // At most six frames, joined by " < " from innermost to outermost.
                    if (shown >= 6)
                    {
                        break;
                    }
                }

                return shown > 0 ? line.ToString() : "unknown";
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// On the server, looks at the centre of the world ten seconds after
        /// start and every thirty seconds after that.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void Tick(ZNet __instance)
        {
            if (_broken || __instance == null || !StabilityFixes.On(StabilityFixes.RunawayItems) || !__instance.IsServer()
                || ZDOMan.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            var now = Time.realtimeSinceStartup;
            // The first tick only schedules the sweep for ten seconds later, so the world has time
            // to load.
            if (_nextClean < 0f)
            {
                _nextClean = now + 10f;
                return;
            }

            if (now < _nextClean)
            {
                return;
            }
            // Scheduled before the sweep runs, so a sweep that throws is still retried thirty
            // seconds later instead of on every frame.
            _nextClean = now + 30f;

            try
            {
                ClearPile();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Runaway guard could not look at the centre of the world this time and tries again later: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the item drops buried in the pile at the centre of the
        /// world, taking ownership of each first.
        /// </summary>
        private static void ClearPile()
        {
            Near.Clear();
            // Only the sector at (0, 0) is searched, which holds the centre of the world.
            ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(0, 0, false), Near, null);

            if (Near.Count == 0)
            {
                return;
            }

            // Ground height at the centre, passed to InPile as the reference for "buried"; zero
            // when no world generator exists.
            var water = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(0f, 0f) : 0f;
            var owner = ZDOMan.GetSessionID();

            Dictionary<string, int> cleared = null;
            var kept = 0;

            foreach (var zdo in Near)
            {
                // Only ZDOs that InPile places in the buried pile are candidates; everything else
                // in the sector is left alone.
                if (zdo == null || !zdo.IsValid() || !RunawayMath.InPile(zdo.GetPosition(), water))
                {
                    continue;
                }

                // Only prefabs that ObjectDB knows as items are cleared, so buildings or creatures
                // in the pile stay.
                var prefab = ObjectDB.instance.GetItemPrefab(zdo.GetPrefab());
                if (prefab == null)
                {
                    continue;
                }

                // Ownership is taken first, so the destroy call acts on a ZDO this server owns.
                zdo.SetOwnerInternal(owner);

                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                // A loaded instance is destroyed through the scene, which also removes the
                // GameObject; otherwise only the ZDO is destroyed.
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }

                kept++;
                if (cleared == null)
                {
                    cleared = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                int at;
                cleared.TryGetValue(prefab.name, out at);
                cleared[prefab.name] = at + 1;
            }

            Near.Clear();

            if (kept == 0)
            {
                return;
            }

            Cleared += kept;
            var what = new System.Text.StringBuilder();
            // Lists each prefab with its count, e.g. "Wood x12, Stone x3".
            foreach (var kv in cleared)
            {
                if (what.Length > 0)
                {
                    what.Append(", ");
                }
                what.Append(kv.Key).Append(" x").Append(kv.Value);
            }

            Plugin.Log.LogWarning("Runaway guard: cleared " + kept + " item(s) buried at the centre of the world (" + what
                + "). Something made them with no place given, so they sat under the ground near the spawn stones and slowed the game to a crawl whenever a player came close.");
        }
    }
}
