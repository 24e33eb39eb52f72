using System;
using System.Collections.Generic;
using System.Linq;
using global::CysaRa.Content;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// Stops CysaRa's hooks into saving and loading worlds when the game on the machine is not one
    /// those hooks were checked against, so a new Valheim cannot corrupt a world.
    ///
    /// A CysaRa build names the Valheim builds it was tested against, and the game's own version
    /// is read from Version.CurrentVersion. If the running game is not in that list, or its version
    /// cannot be read, CysaRa still runs everything else and leaves the world hooks out. It says in
    /// the log which build this is and which ones are tested, and tells the local player once.
    /// A server admin can set Run world hooks on untested game versions in 6 - World to run them anyway.
    [HarmonyPatch]
    internal static class GameGuard
    {
        /// The Valheim versions CysaRa was tested against, written into every build of it.
        internal const string GameBuildTested = "1.0.30,1.0.31,1.0.32";

        /// <summary>
        /// The setting's name is also shown to admins in the log lines below, so renaming it here
        /// changes what they are told to look for.
        /// </summary>
        internal const string SettingKey = "Run world hooks on untested game versions";
        /// <summary>
        /// Null until the config is bound; Allowed then reads as false, so world hooks stay held.
        /// </summary>
        internal static Synced<bool> RunUntested;
        /// CysaRa's own test list, tests only; nothing in the release code fills it.
        internal static string TestedOverride;

        private static bool _holding;
        private static bool _listening;
        private static bool _warned;
        private static bool _told;
        private static string _running;

        internal static bool Holding => _holding;
        internal static IEnumerable<Type> HeldTypes
        {
            get { return Held; }
        }

        /// The Valheim version CysaRa is running against, in Version.CurrentVersion's own format, read
        /// once, because it is the same all through a session.
        internal static string Running
        {
            get
            {
                if (_running == null)
                {
                    // An unreadable version is stored as an empty string rather than left null, so
                    // the read is tried only once and Untested sees length zero.
                    try { _running = ReadVersion() ?? ""; }
                    // A version that cannot be read counts as untested.
                    catch (Exception) { _running = ""; }
                }
                return _running;
            }
        }

        internal static string[] Tested
        {
            get
            {
                string list = TestedOverride ?? GameBuildTested;
                // Blank entries are dropped, so a trailing comma or spaces in the list never match
                // a running version.
                return list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            }
        }

        internal static bool Untested
        {
            get
            {
                // A version that could not be read is treated as untested.
                string now = Running;
                return now.Length == 0 || Array.IndexOf(Tested, now) < 0;
            }
        }

        /// <summary>
        /// Reads the synced value, which can differ from the local one that SkipAtStart checks at
        /// startup.
        /// </summary>
        internal static bool Allowed => RunUntested != null && RunUntested.Value;

        /// The running game's version, in Version.CurrentVersion's own format.
        private static string ReadVersion()
        {
            return Version.CurrentVersion.ToString();
        }

        /// The classes whose hooks into world saving and loading stand down when the game is not one
        /// they were checked against.
        internal static readonly Type[] WorldHooks = new[]
        {
            typeof(HearthSave), typeof(StabilityPlayerChanges), typeof(StabilitySpawnerLinks),
            typeof(StabilityDoubledObjects), typeof(StabilityTerrainEdits),
            typeof(StabilityTeleportGhosts), typeof(StabilityLogSpam),
            typeof(ServerLimits), typeof(MapSharePatches), typeof(WornPaths), typeof(Patches.NetworkPacing),
        };

        /// <summary>
        /// Type must not be null for a match; a null type walks no levels and returns false.
        /// </summary>
        internal static bool IsWorldHook(Type type)
        {
            // Walks up through the enclosing types, so a nested class counts as its listed outer class.
            for (Type t = type; t != null; t = t.DeclaringType)
                if (Array.IndexOf(WorldHooks, t) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Holds top level types only, so a held part is put back whole by PatchLate.
        /// </summary>
        private static readonly HashSet<Type> Held = new HashSet<Type>();

        /// The part type a type belongs to: its own top level type.
        private static Type Top(Type type)
        {
            Type t = type;
            while (t.DeclaringType != null) t = t.DeclaringType;
            return t;
        }

        /// Whether a world hook's class should be left out of this game version, counting it if so. A
        /// nested class counts as its top level part.
        internal static bool SkipAtStart(Type type)
        {
            // Subscribes before any early return, so a later setting change can still hold or
            // release hooks even when nothing was skipped here.
            Listen();
            if (type == null || !IsWorldHook(type) || !Untested) return false;
            // Explicitly allowed: run it here.
            if (RunUntested != null && RunUntested.LocalValue) return false;
            Held.Add(Top(type));
            _holding = true;
            Warn();
            return true;
        }

        private static void Listen()
        {
            if (_listening) return;
            _listening = true;
            ConfigSync.Changed += Apply;
        }

        /// Takes the world hooks out, or puts them back, when the setting changes mid session.
        internal static void Apply()
        {
            // Nothing here is allowed to reach the server's tick or a client's frame.
            try
            {
                bool want = Untested && !Allowed;
                // Already in the wanted state: nothing is unpatched or patched twice.
                if (want == _holding) return;
                if (want) HoldNow();
                else ReleaseNow();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("CysaRa could not switch its world hooks for this game version: " + e.Message);
            }
        }

        /// Takes the world hooks off again, by Harmony's own list of what is patched.
        private static void HoldNow()
        {
            var harmony = new Harmony("cysara");
            // The patched method list is copied first, since Unpatch changes what Harmony reports
            // while it is walked.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // Copied to a list because unpatching alters the patch info being enumerated.
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
                {
                    var hook = patch.PatchMethod;
                    // Only this plugin's own world hooks are removed; other mods' patches on the
                    // same method stay.
                    if (patch.owner != "cysara" || hook == null || !IsWorldHook(hook.DeclaringType)) continue;
                    harmony.Unpatch(method, hook);
                    Held.Add(Top(hook.DeclaringType));
                }
            }
            _holding = true;
            // Reset so the local player is told again about this newly held state.
            _told = false;
            Warn();
            TellNow();
        }

        /// Puts the held hooks back.
        private static void ReleaseNow()
        {
            // Held is copied and cleared before re-patching, so a part held again during PatchLate
            // is not lost.
            var was = Held.ToArray();
            Held.Clear();
            _holding = false;
            int back = 0;
            foreach (var part in was)
                if (Plugin.PatchLate(part)) back++;
            Plugin.Log?.LogInfo("CysaRa runs its world save, world load and object data hooks on Valheim "
                + Running + " after all, because " + SettingKey + " is on: " + back + " of " + was.Length + " part(s) are back.");
        }

        private static string Names()
        {
            return Plugin.PartPlainNames_Join(Held.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        private static void Warn()
        {
            // A hold, release and hold again still warns only once.
            if (_warned) return; // Once per session.
            _warned = true;
            Plugin.Log?.LogWarning("This is Valheim " + (Running.Length > 0 ? Running : "of a version CysaRa cannot read") +
                ", and this CysaRa was tested on Valheim " + string.Join(", ", Tested) +
                ". To keep your world safe, CysaRa leaves its hooks into world saving, world loading and the " +
                "game's object data off this session: " + Names() + ". Everything else in CysaRa works. A CysaRa " +
                "update tested on this Valheim turns them back on. A server admin who is sure the update left " +
                "those parts alone can turn on Run world hooks on untested game versions in 6 - World.");
        }

        internal static string Note()
        {
            return Loc.T("gameguard_note", Running.Length > 0 ? Running : "?");
        }

        private static void TellNow()
        {
            var player = Player.m_localPlayer;
            // Without a local player, as on a dedicated server or before spawning, nothing is told
            // and _told stays false so TellOnSpawn can try later.
            if (_holding && !_told && player != null)
            {
                _told = true;
                player.Message(MessageHud.MessageType.TopLeft, Note());
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void TellOnSpawn(Player __instance)
        {
            // Other players' spawns reach this postfix too; only the local player is told.
            if (__instance != null && __instance == Player.m_localPlayer) TellNow();
        }

        /// Tests only: starts the once per test switches over again.
        internal static void ResetForTest()
        {
            _told = false;
            _warned = false;
        }
    }
}
