using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix log spam hides what is said over and over for nothing.
    ///
    /// Nothing here changes what the game does, only what reaches the log file. A line that
    /// matches one of the rules below is held back and counted, and once a minute one line says
    /// how many of each were held back.
    /// </summary>
    [HarmonyPatch]
    internal static class StabilityLogSpam
    {
        /// <summary>
        /// A rule for holding back log lines. Held is reset every minute by Tick, while HeldTotal
        /// only grows.
        /// </summary>
        internal sealed class Quiet
        {
            public readonly string Start;
            public readonly string Inside;
            public readonly bool Whole;
            public readonly Kind Kind;
            public readonly string Plain;
            public int Held;
            public int HeldTotal;

            public Quiet(string start, string inside, bool whole, Kind kind, string plain)
            {
                Start = start;
                Inside = inside;
                Whole = whole;
                Kind = kind;
                Plain = plain;
            }

            public bool Matches(string text)
            {
                // Whole rules must equal the entire line exactly, so Inside is ignored for them.
                if (Whole) return string.Equals(text, Start, StringComparison.Ordinal);
                if (!text.StartsWith(Start, StringComparison.Ordinal)) return false;
                // Inside is searched for anywhere in the line, even inside the Start text itself.
                return Inside == null || text.IndexOf(Inside, StringComparison.Ordinal) >= 0;
            }
        }

        // Hide: kept back every time. FirstOfEach: kept back after the first of its text.
        // EveryTenSeconds: kept back until its text has not come again for ten seconds.
        internal enum Kind { Hide, FirstOfEach, EveryTenSeconds }

        /// <summary>
        /// Each memory is cleared completely once it reaches 512 texts, after which every text gets
        /// shown once more.
        /// </summary>
        private const int MostRemembered = 512;

        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.LogSpam); }
        }

        // Each rule is matched by the start of its text and, where given, what follows it.
        internal static readonly Quiet[] Rules =
        {
            new Quiet("Failed to send data ", null, false, Kind.EveryTenSeconds,
                "a connection could not send"),
            new Quiet("Missing prefab hash: ", null, false, Kind.FirstOfEach,
                "an object from a mod that is gone"),
            new Quiet("Destroying abandoned non persistent zdo ", null, false, Kind.Hide,
                "a temporary object left behind by a player who left"),
            new Quiet("Player ", " wants to open ", false, Kind.Hide, "someone opened a chest"),
            new Quiet("Player ", " wants to stack all in ", false, Kind.Hide,
                "someone stacked into a chest"),
            new Quiet("Player ", " wants to takeall from ", false, Kind.Hide,
                "someone took all from a chest"),
            new Quiet("  but im not the owner", null, true, Kind.Hide, "a chest request went to the wrong player"),
            new Quiet("  in use", null, true, Kind.Hide, "a chest was already open"),
            new Quiet("  not yours", null, true, Kind.Hide, "a private chest said no"),
            new Quiet("GetBiome error ", null, false, Kind.FirstOfEach,
                "the game checked the biome under the player twice and got two answers"),
        };

        // Started with the server; also the lock for everything counted here.
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // The texts of FirstOfEach lines already shown, capped so a long-running server does not
        // keep all of them.
        private static readonly HashSet<string> SeenOnce = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The rule this text is held back under, or null when it is a line the game meant.
        /// </summary>
        internal static Quiet Find(string text)
        {
            // Six characters is the shortest any rule's start text can be.
            if (text == null || text.Length < 6) return null;
            switch (text[0])
            {
                // These are the first characters of the rules' start texts, used for a quick exit.
                // A new rule must add its first character here.
                case 'F': case 'M': case 'D': case 'P': case ' ': case 'G': break;
                default: return null;
            }
            // Rules are checked in array order and the first match wins.
            foreach (Quiet rule in Rules) if (rule.Matches(text)) return rule;
            return null;
        }

        /// <summary>
        /// Decides whether a line is held back and counts it, given what it says.
        /// </summary>
        internal static bool Hold(string text)
        {
            Quiet rule = Find(text);
            if (rule == null) return false;
            // Clock doubles as the lock, and Tick and SweepEnds take it too.
            lock (Clock)
            {
                bool held;
                switch (rule.Kind)
                {
                    case Kind.Hide:
                        held = true;
                        break;
                    case Kind.FirstOfEach:
                        if (SeenOnce.Count >= MostRemembered) SeenOnce.Clear();
                        // HashSet.Add returns false for a repeat, so only the first line with a
                        // given text is shown.
                        held = !SeenOnce.Add(text);
                        break;
                    default:
                        double now = Clock.Elapsed.TotalSeconds;
                        double last;
                        // For example, a line shown at 100 s is held back again at 109 s and shown
                        // at 110 s, which resets its timer.
                        held = LastShown.TryGetValue(text, out last) && now - last < EveryTen;
                        if (!held)
                        {
                            if (LastShown.Count >= MostRemembered) LastShown.Clear();
                            LastShown[text] = now;
                        }
                        break;
                }
                if (held) { rule.Held++; rule.HeldTotal++; HeldAll++; }
                return held;
            }
        }

        // When each EveryTenSeconds text was last shown.
        private static readonly Dictionary<string, double> LastShown =
            new Dictionary<string, double>(StringComparer.Ordinal);
        private const double EveryTen = 10.0;
        internal static int HeldAll;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZLog), "Log")]
        private static bool QuietLog(object o)
        {
            string text = o as string;
            // Any object that is not a string is always passed through to the game.
            return text == null || !Applies || !Hold(text);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZLog), "LogWarning")]
        private static bool QuietWarning(object o)
        {
            string text = o as string;
            return text == null || !Applies || !Hold(text);
        }

        // The sweep deletes the abandoned objects (ZDOMan.RemoveOrphanNonPersistentZDOS), so the
        // lines it held back are counted here and reported in one line.
        private static int _orphansBefore;
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS")]
        private static void SweepStarts()
        {
            // Rules[2] is the abandoned-object rule, so reordering the Rules array breaks this
            // sweep count.
            _orphansBefore = Rules[2].HeldTotal;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS")]
        private static void SweepEnds()
        {
            int held = Rules[2].HeldTotal - _orphansBefore;
            if (held <= 0 || !Applies) return;
            // The lines are taken out of the minute's count because this single line already
            // reports them. HeldTotal stays as it was.
            lock (Clock) Rules[2].Held -= held;
            Plugin.Log.LogInfo("A player left and " + held + " temporary object(s) they left behind " +
                "were cleared. Fix log spam writes this one line instead of one line each.");
        }

        /// <summary>
        /// One line for what was held back in the last minute, then the counts start again.
        /// </summary>
        internal static void Tick()
        {
            if (!Applies) return;
            foreach (Quiet rule in Rules)
            {
                int had;
                // The count is read and reset under the lock, so no hold is lost between the two.
                lock (Clock) { had = rule.Held; rule.Held = 0; }
                if (had <= 0) continue;
                string note = rule.Kind == Kind.Hide ? "" : " The first one of each still shows.";
                Plugin.Log.LogInfo("Fix log spam held back " + had + " game log line(s) " +
                    "in the last minute, saying " + rule.Plain + "." + note);
            }
        }
    }
}
