/*
 * Keeps the registered add-ons, checks each one's API version when it registers, and patches the
 * game's add-on hooks once, on the first registration that passes those checks. Active turns true
 * after the first registration. Pump, RaiseReady and RaiseLeft call each add-on callback inside
 * its own try. A failure goes to Tripped, which logs each distinct description once. Tick handlers
 * live in an array that is replaced rather than changed in place, so Pump can walk a snapshot of
 * it.
 */
using System;
using System.Collections.Generic;

namespace CysaRa.Api
{
    /// <summary>
    /// The doorway an add-on comes through. An add-on that never registers sets
    /// nothing off, and settings cannot be bound for it.
    /// </summary>
    public static class MidgardApi
    {
        /// <summary>
        /// Major must match exactly, and Version is the highest minor an add-on may ask for. For
        /// example, an add-on asking for 1.5 is accepted, 1.8 is refused with "Update CysaRa", and
        /// 2.0 is refused as another major.
        /// </summary>
        public const int Major = 1;
        public const int Version = 7;

        public static string ModVersion => "1.63.0";
        public static bool Active => Guids.Count > 0;
        public static IReadOnlyList<string> Registered => Guids;

        private static readonly List<string> Guids = new List<string>();
        private static readonly List<string> Names = new List<string>();
        /// <summary>
        /// Keyed by the whole description, so tick failures from two different declaring types are
        /// each logged once.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        private static bool _hooked;

        public static event Action<Player> LocalPlayerReady;
        public static event Action WorldLeft;
        public static event Action<float> Tick
        {
            // Array.Resize builds a new array, so a Pump already holding the old array keeps
            // iterating it unchanged. Null handlers are dropped.
            add { if (value != null) { Array.Resize(ref _ticks, _ticks.Length + 1); _ticks[_ticks.Length - 1] = value; } }
            remove
            {
                // Removes only the last matching entry, one per remove, so [A, B, A] minus A
                // leaves [A, B]. A handler that was never added is ignored.
                int at = Array.LastIndexOf(_ticks, value);
                if (at < 0) return;
                var kept = new Action<float>[_ticks.Length - 1];
                Array.Copy(_ticks, 0, kept, 0, at);
                Array.Copy(_ticks, at + 1, kept, at, _ticks.Length - at - 1);
                _ticks = kept;
            }
        }
        private static Action<float>[] _ticks = new Action<float>[0];

        /// <summary>Adds the add-on, and returns false with a reason when the two cannot work together.</summary>
        public static bool Register(string guid, string name, int wantsMajor, int wantsVersion, out string problem)
        {
            problem = "";
            if (string.IsNullOrWhiteSpace(guid)) { problem = "An add-on has to give its plugin GUID to register with CysaRa."; return false; }
            if (wantsMajor != Major)
            {
                problem = "This add-on was made for CysaRa API " + wantsMajor + " and CysaRa " + ModVersion
                    + " carries API " + Major + ". Update whichever of the two is older.";
                return false;
            }
            if (wantsVersion > Version)
            {
                problem = "This add-on needs CysaRa API " + Major + "." + wantsVersion + " and CysaRa " + ModVersion
                    + " carries " + Major + "." + Version + ". Update CysaRa.";
                return false;
            }
            // A repeat GUID succeeds after the version checks, without adding a second entry or
            // logging again.
            if (Guids.Contains(guid)) return true;
            if (!_hooked)
            {
                // Set before patching and cleared on failure. Nothing is added to Guids then, so
                // Active stays false and the next registration tries the patch again.
                _hooked = true;
                if (!Plugin.PatchLate(typeof(ApiHooks)))
                {
                    _hooked = false;
                    problem = "CysaRa " + ModVersion + " could not hook the game for its add-ons, "
                        + "which usually means a Valheim update changed something it needs. Update CysaRa.";
                    return false;
                }
            }
            Guids.Add(guid);
            // Names stays index-aligned with Guids, which NameOf depends on.
            Names.Add(string.IsNullOrWhiteSpace(name) ? guid : name);
            Plugin.Log.LogInfo("Add-on registered: " + Names[Names.Count - 1] + " (" + guid + "), built for CysaRa API " + wantsMajor + "." + wantsVersion + ".");
            return true;
        }

        /// <summary>True when the player switched a row of ours off for themselves.</summary>
        public static bool IsSteppedAside(string settingKey)
            => !string.IsNullOrEmpty(settingKey) && StepAside.IsAside(settingKey);

        /// <summary>
        /// Runs a routine through CysaRa's own runner instead of asking the add-on
        /// to stand up a MonoBehaviour.
        /// </summary>
        public static void Run(System.Collections.IEnumerator routine)
        {
            if (routine != null) Content.Supporters.Run(routine);
        }

        internal static bool Knows(string guid) => Guids.Contains(guid);
        internal static string NameOf(int at) => Names[at] + " (" + Guids[at] + "), API " + Major + "." + Version;

        internal static void Tripped(string what, Exception ex)
        {
            if (!Told.Add(what)) return;
            Plugin.Log.LogError("An add-on tripped up on " + what
                + ". CysaRa keeps going, and this is said once. " + ex);
        }

        // Every callback is guarded on its own, so one add-on throwing is logged
        // and the rest still run.
        internal static void Pump()
        {
            // Until an add-on registers, ticks, bars and settings flushing are all skipped.
            if (Guids.Count == 0) return;
            var dt = UnityEngine.Time.deltaTime;
            // Handlers added or removed during this loop take effect from the next call.
            var ticks = _ticks;
            for (int i = 0; i < ticks.Length; i++)
            {
                try { ticks[i](dt); }
                catch (Exception ex) { Tripped("its tick (" + (ticks[i].Method.DeclaringType?.Name ?? "?") + ")", ex); }
            }
            Content.ApiBars.Tick();
            SettingsApi.Flush();
        }

        internal static void RaiseReady(Player player)
        {
            // Read once into a local so the invocation list cannot change between the null check
            // and the loop.
            var handlers = LocalPlayerReady;
            if (handlers == null || player == null) return;
            foreach (Action<Player> one in handlers.GetInvocationList())
                try { one(player); } catch (Exception ex) { Tripped("the local player spawning", ex); }
        }

        internal static void RaiseLeft()
        {
            // The bars are reset even when no WorldLeft handler is attached.
            Content.ApiBars.Reset();
            var handlers = WorldLeft;
            if (handlers == null) return;
            foreach (Action one in handlers.GetInvocationList())
                try { one(); } catch (Exception ex) { Tripped("leaving the world", ex); }
        }
    }
}
