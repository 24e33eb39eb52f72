using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using HarmonyLib.Public.Patching;

namespace CysaRa
{
    /// Hooks each game method once, however many CysaRa classes patch it, and changes nothing in
    /// what the game ends up running.
    ///
    /// While it holds, Harmony's building of a patched method is held back: the method and the classes
    /// that patched it are remembered, and every such method is built once when the hooks have been
    /// read, on the main thread.
    ///
    /// A class whose hook breaks a method is left out: it is reported, its hooks on the other methods
    /// are taken off, and those methods are built again from what is left.
    internal static class HookBatch
    {
        internal const string Id = "cysara.hookbatch";
        internal const string Marker = "cysara.hook-each-class.txt";

        private static MethodInfo _update;
        private static MethodInfo _remember;
        private static object _locker;
        private static Harmony _self;
        private static string _owner;
        private static bool _active;
        private static Type _current;

        private static readonly List<MethodBase> Order = new List<MethodBase>();
        private static readonly Dictionary<MethodBase, List<Type>> Touched = new Dictionary<MethodBase, List<Type>>();

        /// Compares patches by reference.
        private sealed class Same : IEqualityComparer<Patch>
        {
            /// <summary>
            /// Patch may compare by value, so two distinct patches with equal fields would
            /// otherwise share one owner entry.
            /// </summary>
            public bool Equals(Patch a, Patch b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Patch p) { return RuntimeHelpers.GetHashCode(p); }
        }

        private static readonly Dictionary<Patch, Type> OwnerOf = new Dictionary<Patch, Type>(new Same());

        private static int _thread = -1;

        internal static bool Used { get; private set; }
        internal static string Why { get; private set; } = "";
        internal static int Deferred { get; private set; }
        internal static int Built { get; private set; }
        internal static int Again { get; private set; }
        internal static int Broken { get; private set; }
        internal static double GatherMs { get; private set; }
        internal static double BuildMs { get; private set; }
        internal static int Methods => Order.Count;

        /// Starts gathering the hooks of a batch of parts. Harmony's own internals are reached through
        /// reflection and are not part of its public API, so a version that does not have them leaves
        /// this out rather than break a session's hooks.
        internal static Session Begin(string owner, Action<Type, Exception> failed)
        {
            Start(owner);
            return new Session(failed);
        }
        internal static bool Start(string owner)
        {
            // Reset on every start, so Line reports only the latest batch.
            Used = false;
            try
            {
                string config = Paths.ConfigPath;
                // An admin can drop this file in the config folder to fall back to patching each
                // class directly.
                if (!string.IsNullOrEmpty(config) && File.Exists(Path.Combine(config, Marker)))
                {
                    Why = Marker + " is in the config folder";
                    return false;
                }
                Type process = typeof(Harmony).Assembly.GetType("HarmonyLib.PatchFunctions", false);
                _update = process != null ? AccessTools.Method(process, "UpdateWrapper", new[] { typeof(MethodBase), typeof(PatchInfo) }, null) : null;
                _remember = AccessTools.Method(typeof(PatchManager), "AddReplacementOriginal", new[] { typeof(MethodBase), typeof(MethodInfo) }, null);
                _locker = AccessTools.Field(typeof(PatchProcessor), "locker")?.GetValue(null);
                // All three internals must exist with the expected shape; any one missing leaves
                // batching off and Harmony patches normally.
                if (_update == null || _update.ReturnType != typeof(MethodInfo) || _remember == null || _locker == null)
                {
                    Why = "this Harmony has no way in for it";
                    return false;
                }
                _owner = owner;
                // Deferral applies only on this thread; builds Harmony runs from other threads go
                // through unchanged.
                _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                _self = new Harmony(Id);
                _self.Patch(_update,
                    prefix: new HarmonyMethod(typeof(HookBatch), nameof(Defer)));
                _active = true;
                Used = true;
                _started = Stopwatch.GetTimestamp();
                return true;
            }
            catch (Exception e)
            {
                _active = false;
                Why = e.Message;
                // Undoes the prefix if Patch itself got partway before throwing.
                Release();
                return false;
            }
        }

        private static long _started;

        /// Called by every class before its hooks are opened: which class the next hooks belong to,
        /// so a failure can be put back on the right one.
        internal static void Class(Type type)
        {
            _current = type;
        }

        /// Stands in for Harmony's building of a method while the hooks are being read: remembers the
        /// method and whose patches are on it, and leaves the building to Flush().
        private static bool Defer(MethodBase __0, PatchInfo __1, ref MethodInfo __result)
        {
            // Returning true lets Harmony build the method immediately as usual.
            if (!_active || __0 == null || __1 == null || System.Threading.Thread.CurrentThread.ManagedThreadId != _thread) return true;
            if (!Touched.TryGetValue(__0, out var types)) { types = new List<Type>(); Touched[__0] = types; Order.Add(__0); }
            // Classes are kept in the order they first touched the method; Replay relies on that
            // order to add them one at a time.
            if (_current != null && !types.Contains(_current)) types.Add(_current);
            foreach (var list in Lists(__1))
                foreach (var patch in list)
                    if (patch != null && !OwnerOf.ContainsKey(patch)) OwnerOf[patch] = patch.owner == _owner ? _current : null;
            Deferred++;
            // Null stands in for the built method until Flush builds it for real.
            __result = null;
            return false;
        }

        /// Builds every method that was asked of, once, on the main thread. A class whose hooks break a
        /// method is reported through failed, and its hooks on other methods are taken off and those
        /// methods built again.
        internal static void Flush(Action<Type, Exception> failed)
        {
            if (!_active) return; // Nothing was gathered.
            _active = false;
            _current = null;
            long start = Stopwatch.GetTimestamp();
            GatherMs = Ms(start - _started);

            var broken = new HashSet<Type>();
            var all = new List<MethodBase>(Order);
            var built = new HashSet<MethodBase>(Order);
            // The list grows while looping, as methods hit by a dropped class are added back, so
            // Count is read each pass.
            for (int q = 0; q < all.Count; q++)
            {
                MethodBase original = all[q];
                // Taken out of the pending set so a later broken class can queue this method
                // again.
                built.Remove(original);
                PatchInfo info = PatchManager.ToPatchInfo(original);
                // Entries past the first batch are rebuilds.
                if (q >= Order.Count) Again++;
                if (Build(original, out Exception error))
                {
                    Built++;
                    continue;
                }
                Dictionary<Type, Exception> blame = Replay(original, info, broken, error);
                Built++;
                if (blame.Count == 0) Plugin.Log?.LogWarning("Hooking " + original.DeclaringType?.Name + "." + original.Name +
                    " failed, and no CysaRa part on it was to blame. " + error);
                foreach (KeyValuePair<Type, Exception> part in blame)
                {
                    Broken++;
                    try { failed?.Invoke(part.Key, part.Value); } catch (Exception) { }
                    foreach (KeyValuePair<MethodBase, List<Type>> on in Touched)
                    {
                        // The failing method itself was already settled by Replay.
                        if (on.Key == original || !on.Value.Contains(part.Key)) continue;
                        Type gone = part.Key;
                        PatchInfo it = PatchManager.ToPatchInfo(on.Key);
                        // Removes only the dropped class's patches and keeps every other patch on
                        // that method.
                        Keep(it, Snapshot(it), p => Owner(p) != gone);
                        // Built again at the end of the list, unless it is still waiting for its turn.
                        if (built.Add(on.Key)) all.Add(on.Key);
                    }
                }
            }
            BuildMs = Ms(Stopwatch.GetTimestamp() - start);
            Release();
        }

        private static Dictionary<Type, Exception> Replay(MethodBase original, PatchInfo info, HashSet<Type> broken, Exception first)
        {
            var result = new Dictionary<Type, Exception>();
            // The full patch lists are copied once, so each trial can filter from the original
            // set.
            Patch[][] all = Snapshot(info);
            Touched.TryGetValue(original, out var types);
            types = types ?? new List<Type>();
            // A method that fails with none of the CysaRa classes on it puts no blame on any of them.
            Keep(info, all, p => Owner(p) == null);
            if (!Build(original, out _))
            {
                Keep(info, all, p => { Type owner = Owner(p); return owner == null || !broken.Contains(owner); });
                return result;
            }
            bool built = true;
            for (int i = 0; i < types.Count; i++)
            {
                Type part = types[i];
                if (broken.Contains(part)) continue;
                int upTo = i;
                Keep(info, all, p =>
                {
                    Type owner = Owner(p);
                    // Trial build with every class up to this one; the first class whose addition
                    // fails is the one blamed.
                    return owner == null || (!broken.Contains(owner) && types.IndexOf(owner) <= upTo);
                });
                if (Build(original, out Exception error))
                {
                    built = true;
                    continue;
                }
                broken.Add(part);
                // If the trial gave no error of its own, the first failure from Flush is used.
                result[part] = error ?? first;
                built = false;
            }
            Keep(info, all, p => { Type owner = Owner(p); return owner == null || !broken.Contains(owner); });
            // The info is always cut to the kept patches, but a fresh build runs only when the
            // last trial failed; after a success the last build already matches.
            if (!built) Build(original, out _);
            return result;
        }

        private static bool Build(MethodBase original, out Exception error)
        {
            error = null;
            // Harmony's own lock, so this build cannot interleave with patching from elsewhere.
            lock (_locker)
            {
                try
                {
                    var result = _update.Invoke(null, new object[] { original, PatchManager.ToPatchInfo(original) });
                    // Records the replacement so Harmony maps the built method back to its
                    // original.
                    _remember.Invoke(null, new object[] { original, result as MethodInfo });
                    return true;
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps the real exception; the inner one is what gets reported.
                    error = e.InnerException ?? e;
                    return false;
                }
                catch (Exception e)
                {
                    error = e;
                    return false;
                }
            }
        }

        private static Type Owner(Patch patch)
        {
            return patch != null && OwnerOf.TryGetValue(patch, out var type) ? type : null;
        }

        private static Patch[][] Lists(PatchInfo info)
        {
            return new[] { info.prefixes ?? new Patch[0], info.postfixes ?? new Patch[0], info.transpilers ?? new Patch[0], info.finalizers ?? new Patch[0], info.ilmanipulators ?? new Patch[0] };
        }

        private static Patch[][] Snapshot(PatchInfo info)
        {
            return Lists(info).Select(list => (Patch[])list.Clone()).ToArray();
        }

        private static void Keep(PatchInfo info, Patch[][] all, Func<Patch, bool> keep)
        {
            info.prefixes = all[0].Where(keep).ToArray();
            info.postfixes = all[1].Where(keep).ToArray();
            info.transpilers = all[2].Where(keep).ToArray();
            info.finalizers = all[3].Where(keep).ToArray();
            info.ilmanipulators = all[4].Where(keep).ToArray();
        }

        private static void Release()
        {
            try { _self?.UnpatchSelf(); }
            catch (Exception e) { Plugin.Log?.LogDebug("Hooking each game method once could not step back out of Harmony, which changes nothing in play: " + e.Message); }
            _self = null;
        }

        internal static string Line()
        {
            if (!Used) return "CysaRa hooked its parts one by one" + (Why.Length > 0 ? " (" + Why + ")" : "") + ".";
            return "CysaRa gathered " + Deferred.ToString(CultureInfo.InvariantCulture) + " hook builds from its parts and built " +
                Methods.ToString(CultureInfo.InvariantCulture) + " game methods once each in " +
                Math.Round(BuildMs).ToString(CultureInfo.InvariantCulture) + " ms, after " + Math.Round(GatherMs).ToString(CultureInfo.InvariantCulture) +
                " ms reading the parts" + (Again > 0 ? ", " + Again.ToString(CultureInfo.InvariantCulture) + " built again" : "") +
                (Broken > 0 ? ", " + Broken.ToString(CultureInfo.InvariantCulture) + " part(s) left out" : "") + ".";
        }

        private static double Ms(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        internal sealed class Session : IDisposable
        {
            private readonly Action<Type, Exception> _failed;

            internal Session(Action<Type, Exception> failed)
            {
                _failed = failed;
            }

            /// The hooks are written once, after every part in this batch has read its own.
            internal void Finish()
            {
                Class(null);
                // Nothing was gathered, as Start failed or the batch was already flushed, so hooks
                // were applied one by one.
                if (!_active)
                    return;
                StartupClock.Mark("hook parts read");
                Flush(_failed);
            }

            public void Dispose()
            {
                Finish();
            }
        }
    }
}
